// Starts the game as the program does (the player's frame loop calling GameBootstrap), on a fresh settings folder,
// and reads back what the screen shows and what the game holds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Player;
using RiverOfHistory;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public sealed class Play
    {
        public readonly Host Host = new Host();

        public Play(params string[] args)
        {
            Environment.SetEnvironmentVariable("RIVER_PERSISTENT_DATA", Directory.CreateTempSubdirectory("river").FullName);
            SceneRuntime.Reset();
            Host.Start(args);
            Host.Frames(3);
        }

        public GameManager Game => GameManager.Instance;
        public GameState State => Get<GameState>(Game, "_state");

        public static T Get<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);

        public bool Shows(string text) => Host.Screen.Any(l => l.Contains(text));

        /// <summary>Clicks the control showing the text and lets two more frames run.</summary>
        public void Click(string text)
        {
            Assert.True(Host.ClickText(text), "no enabled control shows " + text);
            Host.Frames(2);
        }

        /// <summary>From the start screen: the first nation of the list, then 开始游戏.</summary>
        public Play StartSandbox(string nation = "岱")
        {
            Click("沙盒乱斗模式");
            Click(nation);
            Click("开始游戏");
            return this;
        }
    }
}
