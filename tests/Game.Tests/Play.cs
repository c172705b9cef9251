// Starts the game as the program does (the player's frame loop calling GameBootstrap), on a fresh settings folder,
// and reads back what the screen shows and what the game holds.
using System;
using System.Globalization;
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

        /// <summary>From the start screen: the era when one is named, the nation, 开始游戏, and 暂停 when asked.</summary>
        public Play StartSandbox(string nation = "岱", string era = null, bool pause = false)
        {
            Click("沙盒乱斗模式");
            if (era != null) Click(era);
            Click(nation);
            Click("开始游戏");
            if (pause) Click("暂停");
            return this;
        }

        /// <summary>Clicks a screen point (button 0 left, 1 right) and lets two more frames run.</summary>
        public void At(float x, float y, int button = 0)
        {
            Host.Click(x, y, button);
            Host.Frames(2);
        }

        /// <summary>Clicks the first (or last) drawn enabled control whose text is exactly the text (null: any), of the
        /// kind when one is named (row labels sit on blank buttons, so any kind may be a label).</summary>
        public void ClickExact(string text, bool first = false, string kind = null)
        {
            var hits = Host.Screen.Select(l => l.Split('\t', 4)).Where(f => (kind == null || f[0] == kind) && f[2] == "enabled" && (text == null || f[3] == text));
            float[] r = (first ? hits.First() : hits.Last())[1].Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            At(r[0] + r[2] / 2, r[1] + r[3] / 2);
        }

        /// <summary>Escape, then the frames to let run.</summary>
        public void Escape(int frames = 1)
        {
            Host.Key("Escape");
            Host.Frames(frames);
        }

        /// <summary>Closes panels (and lets the frames run), lets the months pass at top speed, pauses again.</summary>
        public void Months(int months, int frames = 0)
        {
            Escape(frames);
            long target = State.Time.TotalMonths + months;
            Click("极速");
            for (int i = 0; i < 40 * months && State.Time.TotalMonths < target; i++) Host.Frame();
            Click("暂停");
            Assert.True(State.Time.TotalMonths >= target);
        }

        /// <summary>Where the province is drawn on the screen, from the top left: its anchor, or a sea's centre cell.</summary>
        public Vector2 ProvincePoint(int id)
        {
            var map = Get<WorldMap>(Game, "_map");
            Province p = map.GetProvinceById(id);
            if (!map.TryProvinceAnchor(id, out Vector2 w)) w = new Vector2(map.WorldXOfGrid(p.Cx + 0.5f), map.WorldYOfGrid(p.Cy + 0.5f));
            Vector3 s = Get<Camera>(Game, "_cam").WorldToScreenPoint(new Vector3(w.x, w.y, 0f));
            return new Vector2(s.x, Screen.height - s.y);
        }

        /// <summary>Clicks (button 0 left, 1 right) where the province is drawn; selects: it has an anchor and the
        /// click selects it.</summary>
        public void ClickProvince(int id, int button = 0, bool selects = false)
        {
            if (selects) Assert.True(State.Map.TryProvinceAnchor(id, out _));
            Vector2 at = ProvincePoint(id);
            At(at.x, at.y, button);
            if (selects) Assert.Equal(id, Get<int>(Game, "_selProvId"));
        }
    }
}
