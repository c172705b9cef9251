/*
 * Gathers military data and presentation helpers. TroopCatalog holds a fixed profile table indexed
 * by TroopKind; the first three kinds are open to every nation, and each later kind only to the
 * nation tag mapped to it once it has the matching tech. WarFatigue, WarOccupation, RebelCell and
 * PeaceTerms are serializable records that ConflictSave bundles for saving. AssetProvider loads
 * flags, icons, the panel and event pictures from Resources with caching and drawn fallbacks,
 * AudioManager plays clips only through sources that pass its liveness check, and Synth builds
 * clips in code or reads WAV files.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    // 兵种参数的唯一来源：征兵、建军、作战界面与结算按兵种差异共用。
    public static class TroopCatalog
    {
        /// <summary>
        /// Kinds with an index below this need no tech and any non-null nation may recruit them, so
        /// the first three rows of Profiles must stay the common troops.
        /// </summary>
        public const int StandardCount = 3;
        public readonly struct Profile
        {
            public readonly string Name, Mark, Role;
            public readonly int Cost;
            public readonly bool Mounted;
            public readonly float Speed, Reach, Power, Armor;
            /// <summary>
            /// Anything reaching beyond 2 counts as ranged: bows, horse archers, crossbows and
            /// longbows qualify, the melee rows at 1.36 or 1.42 do not.
            /// </summary>
            public bool Ranged => Reach > 2f;
            public Profile(string name, string mark, string role, int cost, bool mounted, float speed, float reach, float power, float armor)
            {
                Name = name; Mark = mark; Role = role; Cost = cost; Mounted = mounted;
                Speed = speed; Reach = reach; Power = power; Armor = armor;
            }
        }
        /// <summary>
        /// Row order must follow the TroopKind values because Get indexes by (int)kind; the
        /// arguments are name, mark, role, cost, mounted, speed, reach, power and armor.
        /// </summary>
        static readonly Profile[] Profiles =
        {
            new("长枪兵","枪","克制骑兵",20,false,3.45f,1.36f,.35f,1f),
            new("弓兵","弓","远程支援",25,false,3.45f,5.8f,.2f,1f),
            new("骑兵","骑","开阔地机动",35,true,5.5f,1.36f,.39f,1f),
            new("唐军骑兵","唐骑","耐战的近战骑兵",42,true,5.25f,1.42f,.43f,1.16f),
            new("蒙古骑射手","骑射","可边移动边射击",43,true,5.4f,4.75f,.2f,.94f),
            new("宋军弩手","宋弩","远射，对护甲伤害较高",32,false,3.1f,6.65f,.21f,1f),
            new("英格兰长弓兵","长弓","射程最长，持续支援",33,false,3.3f,7.4f,.22f,1f),
            new("罗马军团步兵","军团","盾甲减伤，近战稳固",30,false,3.2f,1.36f,.38f,1.26f),
        };
        public static int Count => Profiles.Length;
        /// <summary>
        /// No bounds check here; CanRecruit is the method that checks the range.
        /// </summary>
        public static Profile Get(TroopKind kind) => Profiles[(int)kind];
        /// <summary>
        /// Each tag maps to at most one specialty, two tags share the horse archers, and unknown
        /// tags give null.
        /// </summary>
        public static TroopKind? Specialty(string nation) => nation switch
        {
            "TANG" => TroopKind.TangCavalry,
            "MONGOL" or "YUAN" => TroopKind.MongolHorseArchers,
            "SONG" => TroopKind.SongCrossbow,
            "ENGLA" => TroopKind.EnglishLongbow,
            "ROMANEMP" => TroopKind.RomanLegionary,
            _ => null,
        };
        public static TechId? RequiredTech(TroopKind? kind) => kind switch
        {
            TroopKind.TangCavalry => TechId.CavalryDoctrine,
            TroopKind.MongolHorseArchers => TechId.MountedArchery,
            TroopKind.SongCrossbow => TechId.CrossbowDrill,
            TroopKind.EnglishLongbow => TechId.LongbowDrill,
            TroopKind.RomanLegionary => TechId.ProfessionalArmy,
            _ => null,
        };
        public static bool CanRecruit(TroopKind kind, Nation nation)
        {
            int value = (int)kind;
            if (nation == null || value < 0 || value >= Count) return false;
            // Standard kinds pass with no tech check.
            if (value < StandardCount) return true;
            var specialty = Specialty(nation.Id);
            // RequiredTech(kind).Value is only reached when kind equals the nation's specialty,
            // and every specialty has a tech mapping, so it is non-null there.
            return specialty == kind && TechnologyTree.Has(nation, RequiredTech(kind).Value);
        }
    }

    [Serializable]
    public sealed class WarFatigue
    {
        public string nation;
        public float value, duration, losses, land, fiscal, recovery;
        public float pendingLosses, pendingLand;
    }
    [Serializable]
    public sealed class WarOccupation { public int war, province; public string original, occupier; }
    // 叛军须在省内坚持满三个月才算据守。
    [Serializable]
    public sealed class RebelCell
    {
        public int province, strength, months, cooldown;
        public float risk;
        public string owner, former;
        public RebelFaction faction;
        /// <summary>
        /// Needs positive strength and at least three months; strength 5 with months 2 is not held
        /// yet.
        /// </summary>
        public bool Held => strength > 0 && months >= 3;
    }

    [Serializable]
    public sealed class PeaceTerms
    {
        public int war;
        public int gold, years;
        public string proposer, recipient;
        public int[] cede, returnLand;
        public string[] attackers, defenders, broken;
        public long signed, expires;
        public bool separate;
        public bool payGold, tradeCharter;
        public string campaignResult;
        // 会议席位份额快照，随存档保存。
        public ConferenceShare[] awards;
    }

    /// <summary>
    /// Plain container of arrays for saving; treaties and offers share the PeaceTerms shape.
    /// </summary>
    [Serializable]
    public sealed class ConflictSave
    {
        public WarFatigue[] fatigue;
        public WarOccupation[] occupations;
        public RebelCell[] rebels;
        public PeaceTerms[] treaties;
        public PeaceTerms[] offers;
    }

    // 只读资产提供器：优先读取 Resources，缺失时回退到程序化生成。
    public static class AssetProvider
    {
        /// <summary>
        /// The icon cache also stores procedural fallbacks, so each name goes to Resources at most
        /// once.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Texture2D> _iconCache = new();
        static readonly System.Collections.Generic.Dictionary<string, Texture2D> _flagCache = new();
        /// <summary>
        /// Tags whose flag came from Resources rather than the fallback; ExternalFlagCount reports
        /// its size.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> _external = new();

        public static Texture2D FlagFor(string tag, Color color, Func<Texture2D> fallback)
        {
            // An empty or null tag skips the cache and calls fallback directly, outside the try
            // that guards it further down.
            if (string.IsNullOrEmpty(tag)) return fallback();
            tag = tag.Trim();
            // The trimmed tag is the key; a cached texture that Unity reports as null after being
            // destroyed is treated as missing and loaded again.
            if (_flagCache.TryGetValue(tag, out var cached) && cached != null) return cached;
            Texture2D tex = LoadExternalFlag(tag);
            if (tex != null)
            {
                _external.Add(tag);
            }
            else
            {
                // A throwing or null fallback ends in FlagGenerator.Blank, and that result is
                // cached like any other.
                try { tex = fallback(); } catch { tex = null; }
                if (tex == null) tex = FlagGenerator.Blank;
            }
            _flagCache[tag] = tex;
            return tex;
        }

        static Texture2D LoadExternalFlag(string tag)
        {
            try
            {
                // Tries a Texture2D first, then a Sprite at the same path and uses its texture;
                // any exception counts as not found.
                var tex = Resources.Load<Texture2D>("flags/" + tag);
                if (tex != null) return tex;
            }
            catch { }
            try
            {
                var spr = Resources.Load<Sprite>("flags/" + tag);
                if (spr != null) return spr.texture;
            }
            catch { }
            return null;
        }
        public static int ExternalFlagCount => _external.Count;

        static Texture2D _panel;
        static bool _panelProbed;
        public static Texture2D PanelTexture(Texture2D fallback)
        {
            // The probe runs once; a missing panel is remembered, so later calls return the given
            // fallback without loading again.
            if (!_panelProbed)
            {
                _panelProbed = true;
                try { _panel = Resources.Load<Texture2D>("ui/panel"); } catch { _panel = null; }
            }
            return _panel != null ? _panel : fallback;
        }
        public static Texture2D Icon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_iconCache.TryGetValue(name, out var t)) return t;
            try { t = Resources.Load<Texture2D>("icons/" + name); } catch { t = null; }
            if (t == null) t = ProceduralIcon(name);
            _iconCache[name] = t;
            return t;
        }
        public static Texture2D EventPicture(string title)
        {
            if (string.IsNullOrEmpty(title) || title.Length < 2) return null;
            // Keyed by the title's first two characters, so titles sharing them share a picture;
            // titles shorter than two give null.
            try { return Resources.Load<Texture2D>("events/" + title.Substring(0, 2)); } catch { return null; }
        }

        // 16px 程序化图标。
        static Texture2D ProceduralIcon(string name)
        {
            const int s = 16;
            // Draws opaque white on a fully transparent white background.
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color32[s * s];
            var clear = new Color32(255, 255, 255, 0);
            var ink = new Color32(255, 255, 255, 255);
            for (int i = 0; i < px.Length; i++) px[i] = clear;

            // 简易字符风格图形：用线条与点拼出各自领域的符号。
            switch (name)
            {
                case "army": // 旗
                    for (int y = 3; y < 14; y++) { px[Idx(7, y)] = ink; px[Idx(8, y)] = ink; }
                    for (int x = 4; x < 12; x++) px[Idx(x, 3)] = ink;
                    break;
                case "tech":
                    // A ring of radius 5 around the centre plus one dot near the middle of each
                    // edge.
                    Ring(px, s, 8, 8, 5, ink);
                    px[Idx(8, 1)] = ink; px[Idx(8, 15)] = ink;
                    px[Idx(1, 8)] = ink; px[Idx(15, 8)] = ink;
                    break;
                case "stability":
                    for (int y = 3; y < 12; y++)
                    {
                        // Narrows by one pixel per side every two rows: y = 3 spans x 3 to 13, and
                        // y = 11 spans 7 to 9.
                        int span = 5 - (y - 3) / 2;
                        for (int x = 8 - span; x <= 8 + span; x++) px[Idx(x, y)] = ink;
                    }
                    break;
                case "diplo":
                    // Two crossing diagonals, one rising and one falling.
                    for (int i = 0; i < 8; i++) { px[Idx(3 + i, 9 - i)] = ink; }
                    for (int i = 0; i < 8; i++) { px[Idx(5 + i, 6 + i)] = ink; }
                    break;
                case "form":
                    for (int x = 4; x < 13; x++) px[Idx(x, 4)] = ink;
                    px[Idx(3, 3)] = ink; px[Idx(3, 2)] = ink; px[Idx(8, 2)] = ink;
                    px[Idx(12, 3)] = ink; px[Idx(12, 2)] = ink;
                    break;
                case "book":
                    // Outline of a box with columns 3 and 12 and rows 3 and 13.
                    for (int y = 3; y < 14; y++) { px[Idx(3, y)] = ink; px[Idx(s - 4, y)] = ink; }
                    for (int x = 3; x < s - 3; x++) { px[Idx(x, 3)] = ink; px[Idx(x, s - 3)] = ink; }
                    break;
                case "help": // ?
                    Ring(px, s, 8, 5, 3, ink);
                    for (int y = 7; y < 11; y++) px[Idx(8, y)] = ink;
                    px[Idx(8, s - 3)] = ink;
                    break;
                case "center": // 十字指针
                    for (int y = 3; y < s - 3; y++) px[Idx(8, y)] = ink;
                    for (int x = 3; x < s - 3; x++) px[Idx(x, 8)] = ink;
                    break;
                case "music": // 音符
                    for (int y = 3; y < 11; y++) px[Idx(10, y)] = ink;
                    Ring(px, s, 7, 11, 2, ink);
                    for (int x = 5; x < 11; x++) px[Idx(x, 3)] = ink;
                    break;
                default:
                    // Unknown names get a filled square from 4 to 11 on both axes.
                    for (int y = 4; y < s - 4; y++)
                        for (int x = 4; x < s - 4; x++) px[Idx(x, y)] = ink;
                    break;
            }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }
        /// <summary>
        /// Flips y so that 0 is the top row, because SetPixels32 fills from the bottom row up;
        /// Idx(0, 0) = 15 * 16 = 240 is the first pixel of the top row.
        /// </summary>
        static int Idx(int x, int y, int size = 16) { return (size - 1 - y) * size + x; }
        static void Ring(Color32[] px, int size, int cx, int cy, int r, Color32 col)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int dx = x - cx, dy = y - cy, d2 = dx * dx + dy * dy;
                    // Paints a band where (r-2)² ≤ d² ≤ r², which for r = 5 means 9 to 25; for r =
                    // 2 the inner bound is 0, so the band becomes a filled disc.
                    if (d2 <= r * r && d2 >= (r - 2) * (r - 2)) px[Idx(x, y, size)] = col;
                }
        }
    }

    // 音频（只读资产提供，可用自有 Resources/audio 覆盖）
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init; later Init calls return early and keep the first instance.
        /// </summary>
        public static AudioManager Instance;
        AudioSource _music;
        AudioSource _sfx;
        AudioClip _menuMusic, _gameMusic, _click, _chime, _drum;
        bool _inGameMusic;
        bool _musicOn = true;
        // AudioSource 会随关卡卸载而变成 Unity fake-null；再访问会抛出并拖垮返回菜单。
        static bool Ok(AudioSource s) => s != null && s.enabled && s.gameObject != null && s.gameObject.activeInHierarchy;
        public bool MusicOn
        {
            get => _musicOn;
            set
            {
                // The flag is stored before the source check, so it is kept even when the source
                // is unusable.
                _musicOn = value;
                if (!Ok(_music)) return;
                if (_musicOn) { if (!_music.isPlaying) _music.Play(); }
                else _music.Pause();
            }
        }
        bool _musicOk = true;
        public static void Init(GameObject host)
        {
            if (Instance != null) return;
            // Adds the component to host and builds it at once, so Instance is ready when Init
            // returns.
            Instance = host.AddComponent<AudioManager>();
            Instance.Build();
        }

        void Build()
        {
            // 诊断：关闭音频播放（排查启动阶段对启用 AudioSource 的实现缺陷）
            _music = null; _sfx = null;
            _menuMusic = null; _gameMusic = null;
            _click = null; _chime = null; _drum = null;
            Debug.Log("[AUDIO] 初始化完成 music=" + (_musicOk ? "有" : "无") + " menu=" + (_menuMusic != null) + " game=" + (_gameMusic != null));
        }

        AudioClip Load(string name)
        {
            try { var c = Resources.Load<AudioClip>("audio/" + name); if (c != null) return c; } catch { }
            try
            {
                var path = System.IO.Path.Combine(Application.streamingAssetsPath, "audio", name + ".wav");
                if (System.IO.File.Exists(path)) return Synth.LoadWav(path);
            }
            catch { }
            return null;
        }

        public void PlayMenuMusic()
        {
            _inGameMusic = false;
            if (!Ok(_music)) return;
            // Restarts only when switching clips; if the menu clip is already set it resumes only
            // when music is on.
            if (_music.clip != _menuMusic) { _music.clip = _menuMusic; if (_musicOn) _music.Play(); }
            else if (!_music.isPlaying && _musicOn) _music.Play();
        }
        public void PlayGameMusic()
        {
            // Repeated calls return here until PlayMenuMusic clears the flag.
            if (_inGameMusic) return;
            _inGameMusic = true;
            if (!Ok(_music)) return;
            Debug.Log("[AUDIO] 已跳过游戏内音乐切换（诊断性修复）");
        }
        public void Click() => Play(_click, 0.5f);
        public void Chime() => Play(_chime, 0.6f);
        public void Drum() => Play(_drum, 0.7f);
        void Play(AudioClip c, float vol)
        {
            // A missing clip or an unusable source makes this a no-op; PlayOneShot lets
            // overlapping effects play together.
            if (c == null || !Ok(_sfx)) return;
            _sfx.PlayOneShot(c, vol);
        }
    }

    // 程序化合成的音乐与音效。
    public static class Synth
    {
        /// <summary>
        /// Sample rate shared by every generated clip; all clips are mono.
        /// </summary>
        const int Rate = 22050;
        public static AudioClip Music(int mood)
        {
            float seconds = 5f;
            // Mood 0 picks the first sequence of four root frequencies and any other value the
            // second; each root fills one five-second part.
            float[] root = mood == 0 ? new[] { 110f, 87.31f, 130.81f, 98f } : new[] { 98f, 116.54f, 87.31f, 130.81f };
            // 5 × 22050 = 110250 samples per part and 441000 in all for four roots.
            int part = (int)(seconds * Rate);
            int total = part * root.Length;
            var data = new float[total];
            for (int n = 0; n < root.Length; n++)
            {
                float f = root[n];
                // Each root gets partials at 1.5, 2 and 3 times its frequency with falling
                // amplitudes.
                float[] h = { f, f * 1.5f, f * 2f, f * 3f };
                float[] amp = { 0.5f, 0.28f, 0.2f, 0.07f };
                for (int i = 0; i < part; i++)
                {
                    float t = i / (float)Rate;
                    // Fades in over 0.8 s and out over the last 1.2 s of each part, so consecutive
                    // parts meet at silence; at i = 0 the envelope is 0.
                    float env = Mathf.Min(1f, i / (Rate * 0.8f)) * Mathf.Min(1f, (part - i) / (Rate * 1.2f));
                    float v = 0f;
                    for (int k = 0; k < h.Length; k++)
                    {
                        v += Mathf.Sin(2 * Mathf.PI * h[k] * t) * amp[k];
                        // A copy 0.3% sharp at 35% level beats slowly against each partial.
                        v += Mathf.Sin(2 * Mathf.PI * h[k] * 1.003f * t) * amp[k] * 0.35f;
                    }
                    // A slow 0.7 Hz swell of ±4%.
                    v *= 1f + 0.04f * Mathf.Sin(2 * Mathf.PI * 0.7f * t);
                    // The peak stays near 1.05 × 1.35 × 1.04 × 0.22 ≈ 0.32.
                    data[n * part + i] = v * env * 0.22f;
                }
            }
            var clip = AudioClip.Create("synth_music_" + mood, total, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip Click()
        {
            int len = 551;
            var data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 90f);
                // The noise comes from UnityEngine.Random, so each call returns a slightly
                // different clip.
                data[i] = (Mathf.Sin(2 * Mathf.PI * 1400 * t) * 0.6f + (UnityEngine.Random.value - 0.5f) * 0.4f) * env * 0.5f;
            }
            return Make("synth_click", data);
        }

        public static AudioClip Chime()
        {
            int len = 24255;
            var data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 2.6f);
                // Three partials at 880, 1320 and 1760 Hz under a slow exponential decay.
                data[i] = (Mathf.Sin(2 * Mathf.PI * 880 * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 1320 * t) * 0.3f + Mathf.Sin(2 * Mathf.PI * 1760 * t) * 0.15f) * env * 0.35f;
            }
            return Make("synth_chime", data);
        }

        public static AudioClip Drum()
        {
            int len = 245 * 63;
            var data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 7f);
                // The frequency term falls from 90 to 60 over the first third of a second and then
                // holds; the noise burst decays faster (rate 22) than the tone (rate 7).
                float tone = Mathf.Sin(2 * Mathf.PI * (90f - 30f * Mathf.Min(1f, t * 3f)) * t);
                data[i] = (tone * 0.8f + (UnityEngine.Random.value - 0.5f) * 0.5f * Mathf.Exp(-t * 22f)) * env * 0.55f;
            }
            return Make("synth_drum", data);
        }

        static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // 读取 16 位 PCM WAV 文件（只取第一声道）。
        public static AudioClip LoadWav(string path)
        {
            try
            {
                var raw = System.IO.File.ReadAllBytes(path);
                // A file shorter than the 44-byte canonical header has no header to read.
                if (raw.Length < 44) return null;
                // Channels, rate and bit depth are read little-endian from the fixed canonical
                // header offsets, not from a located fmt chunk.
                int ch = raw[22] | (raw[23] << 8);
                int rate = raw[24] | (raw[25] << 8) | (raw[26] << 16) | (raw[27] << 24);
                int bits = raw[34] | (raw[35] << 8);
                int pos = 12;
                while (pos + 8 < raw.Length)
                {
                    var chunk = "" + (char)raw[pos] + (char)raw[pos + 1] + (char)raw[pos + 2] + (char)raw[pos + 3];
                    int size = raw[pos + 4] | (raw[pos + 5] << 8) | (raw[pos + 6] << 16) | (raw[pos + 7] << 24);
                    if (chunk == "data") { pos += 8; break; }
                    pos += 8 + size;
                }
                if (bits != 16 || ch < 1) return null;
                // Frames are the bytes after pos divided by 2 bytes per sample and by the channel
                // count; 8000 bytes of stereo give 2000 frames.
                int n = (raw.Length - pos) / 2 / ch;
                var data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // Steps a whole frame each time and reads only its first sample, so other
                    // channels are dropped.
                    int off = pos + i * 2 * ch;
                    short s = (short)(raw[off] | (raw[off + 1] << 8));
                    // Maps a signed 16-bit value into [-1, 1); -32768 becomes -1.
                    data[i] = s / 32768f;
                }
                // A zero or negative header rate falls back to 44100.
                var clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), n, 1, rate > 0 ? rate : 44100, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch { return null; }
        }
    }
}
