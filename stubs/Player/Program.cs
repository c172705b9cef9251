// Stand-in for the Unity player: starts the game with the given switches, then reads one command a line from
// standard input (frames N, move X Y, click X Y, rclick X Y, mclick X Y, click TEXT, drag/mdrag X1 Y1 X2 Y2,
// scroll X Y N, key NAME, type TEXT, screen, quit) until quit or the end of input.
using System;

namespace Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            host.Start(args);
            for (string line; (line = Console.ReadLine()) != null;)
            {
                try { if (!host.Run(line)) break; }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                { Console.Error.WriteLine("bad command: " + line + " (" + e.Message + ")"); }
            }
            host.Quit();
        }
    }
}
