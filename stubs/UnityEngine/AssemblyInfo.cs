// Stand-in for the Unity engine: lets the player and the tests reach the engine's internal hooks.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Player")]
[assembly: InternalsVisibleTo("Game.Tests")]
