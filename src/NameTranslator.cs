/*
 * Converts an English place or polity name into a Chinese display string by trying looser and
 * looser strategies, and returns an empty string when it cannot produce anything. Translate
 * normalizes the input and loads the dictionaries once on first use. It then tries an exact
 * dictionary hit, parenthetical and slash splits, an "X of Y" split and finally a word-by-word
 * pass, calling itself recursively on the pieces. Words the dictionaries do not cover go through
 * WordZh to Translit, which strips known suffixes before TranslitCore cuts the letters into
 * onset-plus-final syllables looked up in the Base, Tail, VPair and DiphV tables. All lookups
 * share the four static dictionaries filled by EnsureLoaded and the read-only tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RiverOfHistory
{
    /// <summary>把英文地名/政体名译成中文显示串。
    ///
    /// 优先级：① 词典精确匹配（data/name_dict_zh.tsv）
    ///         ② 括注与 "/" 并列名拆开逐个翻译
    ///         ③ "X of Y" 组合：归属部分在前，类型部分在后
    ///         ④ 逐词：前置词、地形词、介词按词典处理，其余按音节规则音译
    /// 目的是覆盖面，不是正确——中古地名本就不存在权威音译。</summary>
    public static class NameTranslator
    {
        /// <summary>
        /// EnsureLoaded fills these from the dictionary file's third column: "prefix" rows go to
        /// _prefix, "particle" rows to _particle and every other kind to _names. _particleHy holds
        /// only the hyphen keys below. All four compare keys case-insensitively, and keys are
        /// stored in Normalize form.
        /// </summary>
        static Dictionary<string, string> _names, _prefix, _particle, _particleHy;
        /// <summary>
        /// This flag is set before loading starts, so a missing file or an exception while reading
        /// leaves the dictionaries as far as they got, and loading is never retried.
        /// </summary>
        static bool _loaded;

        /// <summary>
        /// Particles in this list get a hyphen before their translation when other text precedes
        /// them in the word-by-word pass. Only membership matters; the empty values are never read.
        /// </summary>
        static readonly string[] ParticleHyphenKeys =
            { "da", "das", "de", "del", "della", "den", "der", "des", "di", "do", "dos", "du",
              "el", "il", "la", "las", "le", "les", "los", "ter", "van", "von" };

        /// <summary>
        /// Must run before any dictionary lookup. Translate, WordZh and IsCurated each call it, so
        /// callers need no separate setup.
        /// </summary>
        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _names    = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _prefix   = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _particle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _particleHy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in ParticleHyphenKeys) _particleHy[k] = "";
            try
            {
                // When the file is absent the method returns with empty dictionaries, and every
                // name then falls back to transliteration.
                string p = Path.Combine(WorldMap.DataDir, "name_dict_zh.tsv");
                if (!File.Exists(p)) return;
                var lines = File.ReadAllLines(p);
                // Starts at index 1 to skip the header row. Each row needs at least three
                // tab-separated columns: English key, Chinese text and kind. Rows with an empty
                // key or empty text are ignored, and a later row with the same normalized key
                // overwrites an earlier one.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    var c = lines[i].Split('\t');
                    if (c.Length < 3) continue;
                    if (c[0].Length == 0 || c[1].Length == 0) continue;
                    // Keys are normalized the same way as lookups, so "Liège" in the file matches
                    // "liege" at query time.
                    string k = Normalize(c[0]);
                    if (k.Length == 0) continue;
                    if (c[2] == "prefix") _prefix[k] = c[1];
                    else if (c[2] == "particle") _particle[k] = c[1];
                    else _names[k] = c[1];
                }
            }
            catch { /* 没有词典就退回音译，不至致命 */ }
        }

        /// <summary>把一个英文地名变成中文显示串。返回空串=不翻译（调用方照旧显示英文）。</summary>
        public static string Translate(string en)
        {
            // Null or empty input, or input that normalizes to nothing (only punctuation), yields
            // "", which tells the caller to keep the English text.
            if (string.IsNullOrEmpty(en)) return "";
            string n = Normalize(en);
            if (n.Length == 0) return "";

            // Loading happens only after the emptiness checks, so empty input never touches the
            // file.
            EnsureLoaded();

            // 1) 词典：国名 / 文化-政治实体（data/name_dict_zh.tsv）
            if (_names.TryGetValue(n, out string hit)) return hit;

            // 1b) 括注：正文与括号内容分别翻译
            int lp = n.IndexOf('(');
            // The full-width bracket is looked for only when there is no ASCII one.
            if (lp < 0) lp = n.IndexOf('（');
            // lp > 0 requires text before the bracket, so a name that starts with "(" skips this
            // step. The closing bracket is the last one in the string, so nested brackets stay
            // inside the note. For example, "Prussia (Kingdom)" translates "Prussia" and "Kingdom"
            // separately.
            if (lp > 0)
            {
                int rp = n.LastIndexOf(')');
                if (rp < 0) rp = n.LastIndexOf('）');
                if (rp > lp)
                {
                    string body = Translate(n.Substring(0, lp).Trim());
                    string note = Translate(n.Substring(lp + 1, rp - lp - 1).Trim());
                    // An empty note drops the brackets entirely and returns only the body.
                    return note.Length == 0 ? body : body + "（" + note + "）";
                }
            }

            // 1c) 并列国名 "Germany/Russia/Belgium"：拆开逐个翻译，而不是整串音译。
            if (n.IndexOf('/') > 0)
            {
                // Each part is translated on its own, and empty results are skipped without
                // leaving a stray separator. If every part comes back empty, the whole string
                // falls through to the later steps.
                var parts = n.Split('/');
                var sb = new System.Text.StringBuilder();
                for (int pi = 0; pi < parts.Length; pi++)
                {
                    string t = Translate(parts[pi].Trim());
                    if (t.Length > 0) { if (sb.Length > 0) sb.Append('/'); sb.Append(t); }
                }
                if (sb.Length > 0) return sb.ToString();
            }

            // 2) "X of Y" 组合（"Duchy of Orléans"）：归属部分在前，类型部分在后。
            //    归属部分解析不出来时只用类型部分。
            int ofIdx = n.IndexOf(" of ", StringComparison.OrdinalIgnoreCase);
            // Splits at the first " of " only, so "Duchy of Bar of Lorraine" gets head "Duchy" and
            // recurses on "Bar of Lorraine".
            if (ofIdx > 0)
            {
                string head = n.Substring(0, ofIdx).Trim();
                // +4 skips the four characters of " of ". The head is looked up or transliterated
                // as one unit through WordZh, while the tail goes through the full Translate
                // pipeline.
                string tail = n.Substring(ofIdx + 4).Trim();
                string headZh = WordZh(head);
                string tailZh = Translate(tail);
                // head 是单个标题词（Kingdom/Duchy）：用词典译名
                if (head.IndexOf(' ') < 0 && IsTitleWord(Fold(head)) && _names.TryGetValue(Fold(head), out string hz))
                    return tailZh + hz;
                // Chinese order puts the owner before the type, so "Duchy of Orléans" yields the
                // Orléans text followed by the Duchy text. If either side is empty, only the other
                // side is returned.
                if (headZh.Length > 0 && tailZh.Length > 0) return tailZh + headZh;
                if (tailZh.Length > 0) return tailZh;
                return headZh;
            }

            // 3) 逐词：词典条目优先，否则逐词音译，绝不丢词
            string[] words = n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting drops empty entries; a single word goes straight to WordZh.
            if (words.Length == 0) return "";
            if (words.Length == 1) return WordZh(words[0]);

            var sb2 = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                // Fold lowercases and strips accents; the dictionaries are case-insensitive
                // anyway.
                string k = Fold(words[i]);

                // A prefix word swallows everything after it: the remaining words are rejoined and
                // translated as one name, and the prefix text is put in front of that result.
                if (_prefix.TryGetValue(k, out string pz))
                {
                    // 前置词：大汤加(Greater Tonga)、新荷兰(New Holland)——其后部分整体翻译
                    var tail = new System.Text.StringBuilder();
                    for (int j = i + 1; j < words.Length; j++)
                    {
                        if (tail.Length > 0) tail.Append(' ');
                        tail.Append(words[j]);
                    }
                    string t = tail.Length > 0 ? Translate(tail.ToString()) : "";
                    if (t.Length > 0) return pz + t;
                    // If the rest translates to nothing, the prefix text is kept and the loop
                    // continues with the following words.
                    sb2.Append(pz); // 后面没内容了，前置词仍保留
                }
                else if (_names.TryGetValue(k, out string vz) && sb2.Length > 0 && IsFeatureWord(k))
                {
                    // A dictionary word is appended here only when it is in FeatureKeys and is not
                    // the first word. "Yellow Sea" therefore gets the dictionary text for "sea",
                    // while a leading "Sea" is handled by the particle or WordZh branch.
                    sb2.Append(vz); // 地形/政体类型词：Yellow Sea
                }
                else if (_particle.TryGetValue(k, out string zz))
                {
                    if (zz.Length > 0)
                    {
                        // A listed particle in the middle of a name is joined as "-" plus its
                        // text, while at the start of a name it is appended bare. Particles whose
                        // text is empty contribute nothing.
                        bool hy = sb2.Length > 0 && _particleHy.ContainsKey(k);
                        if (hy) sb2.Append('-');
                        sb2.Append(zz);
                    }
                    // 译名为空的介词（de/von/van）在中文里不表达
                }
                else sb2.Append(WordZh(words[i]));
            }
            // Every other word goes through WordZh, so no word is dropped unless it normalizes to
            // empty.
            return sb2.ToString();
        }

        // "X of Y" 中可作类型后缀的标题词
        static readonly HashSet<string> TitleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "archduchy","caliphate","chiefdom","colony","commonwealth","confederation","county","despotate","duchy","electorate","emirate","empire","federation","free city","grand duchy","horde","khanate","kingdom","league","margraviate","order","papacy","patriarchate","principality","republic","sultanate","tribe","tribes","tsardom"
        };
        // 逐词翻译时按词典译名接在后面的地形/政体类型词（Red Sea、North Sea）
        static readonly HashSet<string> FeatureKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "altiplano","archduchy","archipelago","atoll","banks","basin","bay","caliphate","canal","canyon","cape","chiefdom","city","coast","colony","commonwealth","confederation","cordillera","county","delta","desert","despotate","duchy","east-central","electorate","emirate","empire","falls","federation","fjord","forest","free city","front","grand duchy","gulf","gulf of","high","highlands","hills","horde","island","islands","isle","isles","khanate","kingdom","lake","league","low","lowlands","margraviate","massif","mesa","mount","mountain","mountains","oasis","order","papacy","patriarchate","peak","peninsula","plain","plains","plateau","port","princedom","principality","puna","range","reef","region","republic","ridge","ridges","river","sea","shoals","sierra","sound","springs","state","states","steppe","strait","sultanate","territories","territory","tribe","tribes","tsardom","uplands","valley","west-central"
        };

        /// <summary>
        /// Both sets only gate lookups, and the text always comes from _names. TitleKeys decides
        /// which single head words in "X of Y" use their dictionary text; FeatureKeys decides which
        /// non-leading words in the word pass do.
        /// </summary>
        static bool IsTitleWord(string k) { return TitleKeys.Contains(k); }
        static bool IsFeatureWord(string k) { return FeatureKeys.Contains(k); }

        /// <summary>单个英文词组 → 中文：先查词典（国名、前置词、介词），查不到再音译。</summary>
        static string WordZh(string w)
        {
            // _names is checked first, then _prefix, then _particle, so a word listed in several
            // tables takes its _names text. Transliteration runs only when none of them has the
            // word.
            EnsureLoaded();
            string k = Normalize(w);
            if (k.Length == 0) return "";
            if (_names.TryGetValue(k, out string d)) return d;
            if (_prefix.TryGetValue(k, out d)) return d;    // "regno"、"saint"
            if (_particle.TryGetValue(k, out d)) return d;  // du/von/af/van（独立词时）
            return Translit(k);
        }

        /// <summary>en 是否有词典收录的译法（与组合/音译回退区分）。</summary>
        public static bool IsCurated(string en)
        {
            // Counts only an exact _names entry for the whole normalized string; prefix and
            // particle entries and any composed result do not count.
            if (string.IsNullOrEmpty(en)) return false;
            EnsureLoaded();
            return _names.ContainsKey(Normalize(en));
        }

        // ---------------- 音译：拼写尽量读出来（Londonium→伦多内乌姆）
        //
        // 查表再组合的音节系统：每个声母对应 a/e/i/o/u 五个字，
        // 复韵母（ai/an/ang…）另有一张表，辅音丛首字母与词尾辅音单独成字。
        // 不输出"莫"及任何生硬符：中古地名本就不存在权威音译，能读的比格式对的重要。
        static readonly Dictionary<string, string> Base = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "",   "阿埃伊奥乌" }, { "b", "巴贝比博布" }, { "c", "卡塞西科库" },
            { "ch", "查切奇乔丘" }, { "d", "达德迪多杜" }, { "f", "法费菲福富" },
            { "g",  "加格吉戈古" }, { "gh", "加格吉戈古" }, { "h", "哈赫希霍胡" },
            { "j",  "贾杰吉乔朱" }, { "k", "卡凯基科库" }, { "kh", "哈赫希霍胡" },
            { "l",  "拉莱利洛卢" }, { "m", "马梅米莫穆" }, { "n", "纳内尼诺努" },
            { "p",  "帕佩皮波普" }, { "ph", "法费菲福富" }, { "q", "卡凯基科库" },
            { "qu", "夸奎基阔库" }, { "r", "拉雷里罗鲁" }, { "s", "萨塞西索苏" },
            { "sch","沙舍希肖舒" }, { "sh","沙谢希肖舒" }, { "t", "塔特蒂托图" },
            { "v",  "瓦韦维沃武" }, { "w", "瓦韦维沃武" }, { "x", "扎泽济佐祖" },
            { "y",  "亚耶伊约尤" }, { "z", "扎泽济佐祖" }, { "zh","扎泽日若朱" },
        };
        /// <summary>
        /// The position in this array is the column index into every Tail row: index 0 is "ai", 7
        /// is "on" and 12 is "ong". Each Tail array must keep 13 entries in this order.
        /// </summary>
        static readonly string[] TailKeys =
            { "ai","ei","au","ou","an","en","in","on","un","ang","eng","ing","ong" };
        /// <summary>
        /// Rows are keyed by onset like Base, and Syllable consults them first. An onset without a
        /// Tail row, such as "qu", "ph" or "sch", falls through to the Base-based paths.
        /// </summary>
        static readonly Dictionary<string, string[]> Tail = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "",   new[] { "艾","埃","奥","欧","安","恩","因","翁","温","昂","恩","英","翁"} },
            { "b",  new[] { "拜","贝","鲍","布","班","本","宾","邦","本","邦","本","宾","邦"} },
            { "c",  new[] { "凯","塞","考","库","坎","森","辛","孔","昆","康","森","辛","孔"} },
            { "ch", new[] { "柴","切","乔","楚","钱","陈","秦","琼","春","昌","陈","秦","冲"} },
            { "d",  new[] { "戴","德","道","杜","丹","登","丁","东","敦","当","登","丁","东"} },
            { "f",  new[] { "法","费","福","富","范","芬","芬","丰","丰","方","丰","芬","丰"} },
            { "g",  new[] { "盖","格","高","古","甘","根","金","贡","贡","冈","根","金","贡"} },
            { "h",  new[] { "海","赫","豪","胡","汉","亨","欣","洪","洪","杭","亨","欣","洪"} },
            { "j",  new[] { "斋","杰","焦","朱","詹","詹","金","琼","琼","江","詹","金","琼"} },
            { "k",  new[] { "凯","凯","考","库","坎","肯","金","孔","昆","康","肯","金","孔"} },
            { "l",  new[] { "莱","莱","劳","卢","兰","伦","林","隆","伦","朗","伦","林","隆"} },
            { "m",  new[] { "迈","梅","毛","穆","曼","门","明","蒙","蒙","芒","门","明","蒙"} },
            { "n",  new[] { "奈","内","瑙","努","南","嫩","宁","农","农","南","嫩","宁","农"} },
            { "p",  new[] { "派","佩","保","普","潘","彭","平","蓬","蓬","庞","彭","平","蓬"} },
            { "q",  new[] { "凯","凯","考","库","坎","肯","金","孔","昆","康","肯","金","孔"} },
            { "r",  new[] { "赖","雷","劳","鲁","兰","伦","林","龙","伦","朗","伦","林","龙"} },
            { "s",  new[] { "赛","塞","绍","苏","桑","森","辛","松","孙","桑","森","辛","松"} },
            { "sh", new[] { "沙","谢","绍","舒","山","申","辛","顺","顺","尚","申","辛","顺"} },
            { "t",  new[] { "泰","特","陶","图","坦","滕","廷","通","通","唐","滕","廷","通"} },
            { "v",  new[] { "瓦","韦","沃","武","万","文","温","翁","文","旺","文","温","翁"} },
            { "w",  new[] { "瓦","韦","沃","武","万","文","温","翁","文","旺","文","温","翁"} },
            { "x",  new[] { "宰","泽","曹","祖","赞","曾","津","尊","尊","藏","曾","津","尊"} },
            { "y",  new[] { "亚","耶","尧","尤","扬","延","因","永","云","扬","延","因","永"} },
            { "z",  new[] { "宰","泽","曹","祖","赞","曾","津","尊","尊","藏","曾","津","尊"} },
            { "zh", new[] { "扎","泽","曹","祖","赞","曾","津","尊","尊","藏","曾","津","尊"} },
        };
        // 3 辅音丛
        static readonly string[] Clusters3 =
            { "sch","scr","shr","sph","spl","spr","squ","str","thr" };

        // 2 辅音丛：在单辅音之前匹配
        static readonly string[] Clusters2 =
        {
            "bl","br","ch","cl","cr","dr","dw","fl","fr","gl","gn","gr","kl","kn","kr","kw",
            "ph","pl","pr","ps","qu","sc","sh","sk","sl","sm","sn","sp","st","sv","sw","th",
            "tr","ts","tw","vl","vr","wh","wr","zh",
        };

        // 丛首字母单独成字时的读法
        static readonly Dictionary<char, string> ClusterFirst = new Dictionary<char, string>
        {
            { 'b',"布" }, { 'c',"克" }, { 'd',"德" }, { 'f',"弗" }, { 'g',"格" },
            { 'h',"赫" }, { 'j',"吉" }, { 'k',"克" }, { 'l',"勒" }, { 'm',"姆" },
            { 'n',"恩" }, { 'p',"普" }, { 'r',"尔" }, { 's',"斯" }, { 't',"特" },
            { 'v',"弗" }, { 'w',"伍" }, { 'z',"兹" },
        };
        // 不接元音的单辅音字母
        static readonly Dictionary<char, string> Coda = new Dictionary<char, string>
        {
            { 'b',"布" }, { 'c',"克" }, { 'd',"德" }, { 'f',"夫" }, { 'g',"格" },
            { 'h',"赫" }, { 'j',"日" }, { 'k',"克" }, { 'l',"尔" }, { 'm',"姆" },
            { 'n',"恩" }, { 'p',"普" }, { 'q',"克" }, { 'r',"尔" }, { 's',"斯" },
            { 't',"特" }, { 'v',"夫" }, { 'w',"夫" }, { 'x',"克斯" }, { 'y',"伊" }, { 'z',"兹" },
        };

        // 读作单元音的二合元音
        static readonly Dictionary<string, string> DiphV = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "ae","e" }, { "ai","a" }, { "au","o" }, { "aw","o" }, { "ay","e" },
            { "ea","i" }, { "eau","o" }, { "ee","i" }, { "ei","e" }, { "eu","i" }, { "ew","i" }, { "ey","e" },
            { "ie","i" }, { "oa","o" }, { "oe","o" }, { "oi","o" }, { "oo","u" }, { "ou","u" }, { "ow","o" }, { "oy","o" },
            { "ya","a" }, { "ye","e" }, { "yo","o" }, { "yu","u" },
        };
        // 分读的二合元音：前元音接基础格，后元音单独成字
        static readonly Dictionary<string, string[]> VPair = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "ea", new[] { "e","亚" } }, { "eo", new[] { "e","奥" } },
            { "ia", new[] { "i","亚" } }, { "io", new[] { "i","奥" } }, { "iu", new[] { "i","乌" } },
            { "oa", new[] { "o","阿" } }, { "ua", new[] { "u","阿" } }, { "ue", new[] { "u","埃" } },
            { "ui", new[] { "u","伊" } }, { "uo", new[] { "u","奥" } },
        };
        /// <summary>
        /// Order matters because TranslitCore takes the first final that matches: three-letter
        /// finals come before two-letter ones, which come before single vowels, so "ang" wins over
        /// "an" and "an" over "a". Every single vowel, including y, is present, which guarantees a
        /// final whenever the cursor sits on a vowel.
        /// </summary>
        static readonly string[] Finals =
        {
            "eau","iou","ang","eng","ing","ong","ai","ay","ei","ey","au","aw","ou","ow","eu","ew","oo","ee","ea","ie","oa","oi","oy","ua","ue","ui","uo","io","iu","ia","eo","ya","ye","yo","yu","ae","oe","an","en","in","on","un","a","e","i","o","u","y"
        };
        /// <summary>
        /// y counts as a vowel, so "ng" followed by y is also treated as ng plus vowel.
        /// </summary>
        const string Vowels = "aeiouy";
        const string Consonants = "bcdfghjklmnpqrstvwxyz";

        // 词尾后缀(Winchester→…切斯特、Hamburg→…堡)。
        // 去掉后缀后主体至少 3 个字母才拆。
        static readonly string[][] SuffixRules =
        {
            new[]{ "chester","切斯特" }, new[]{ "caster","卡斯特" }, new[]{ "cester","斯特" },
            new[]{ "borough","伯勒" }, new[]{ "burgh","堡" }, new[]{ "burg","堡" }, new[]{ "berg","贝格" },
            new[]{ "shire","郡" }, new[]{ "ford","福德" }, new[]{ "field","菲尔德" }, new[]{ "holm","霍尔姆" },
            new[]{ "stadt","施塔特" }, new[]{ "statt","施塔特" }, new[]{ "stein","施泰因" }, new[]{ "ville","维尔" },
            new[]{ "mark","马克" }, new[]{ "land","兰" }, new[]{ "gard","戈德" },
        };

        /// <summary>英文地名 → 尽量源语拼读的中文（替代"莫"）。
        /// 例：Londonium→伦多内乌姆。</summary>
        static string Translit(string w)
        {
            // After Fold and OnlyLetters only a-z and apostrophes remain; hyphens, digits and
            // spaces are dropped, so "East-Central" is read as one run of letters.
            string s = OnlyLetters(Fold(w));
            if (s.Length == 0) return "";
            // 词尾后缀：主体至少 3 个字母才拆
            for (int r = 0; r < SuffixRules.Length; r++)
            {
                string suf = SuffixRules[r][0];
                // Rules are tried in order and the first match wins, so "chester" is checked
                // before "cester" and "burgh" before "burg". For example, "hamburg" has 7 letters
                // and "burg" has 4; since 7 > 6, "ham" is transliterated and the suffix text is
                // appended, whereas "burg" alone (4 > 6 is false) is transliterated whole.
                if (s.Length > suf.Length + 2 && s.EndsWith(suf, StringComparison.Ordinal))
                    return TranslitCore(s.Substring(0, s.Length - suf.Length)) + SuffixRules[r][1];
            }
            return TranslitCore(s);
        }

        // 连续重复辅音只留一个：double l/t/s/n/r 在英语里收敛为单音
        static string CollapseDoubles(string s)
        {
            // Only the listed consonants collapse, and doubled vowels stay, so "oo" and "ee" can
            // still match as finals. For example, "marseille" becomes "marseile".
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
                if (i <= 0 || s[i] != s[i - 1] || "bcdfglmnprstz".IndexOf(s[i]) < 0) sb.Append(s[i]);
            return sb.ToString();
        }

        // 相邻重复字去重
        static string Dedup(string s)
        {
            // Runs on the Chinese output: "tata" produces the same Base character twice, and it is
            // kept once.
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) if (i <= 0 || s[i] != s[i - 1]) sb.Append(s[i]);
            return sb.ToString();
        }

        /// <summary>
        /// For example, "londonium" splits into l+on, d+on, iu and m. The first two syllables use
        /// Tail column 7, "iu" goes through VPair, and the trailing m has no final, so it takes its
        /// Coda reading.
        /// </summary>
        static string TranslitCore(string w)
        {
            w = CollapseDoubles(w);
            w = w.Replace("ck", "k"); // ck 读作 k
            var sb = new StringBuilder();
            // Each pass consumes at least one character: an apostrophe is skipped, a consonant
            // yields an onset of length one or more, and a vowel always matches a single-vowel
            // final, so the loop ends.
            for (int i = 0; i < w.Length;)
            {
                char c = w[i];
                if (c == '\'') { i++; continue; }
                // 声母：先试 3 辅音丛，避免 thr/str/spr 被 2 丛 th/st 吞掉；再试 2 丛
                string co = "";
                // When the syllable starts with a vowel, co stays empty and the syllable is
                // final-only.
                if (Consonants.IndexOf(c) >= 0)
                {
                    for (int k3 = 0; k3 < Clusters3.Length; k3++)
                        if (StartsWith(w, i, Clusters3[k3])) { co = Clusters3[k3]; break; }
                    if (co.Length == 0)
                        for (int k2 = 0; k2 < Clusters2.Length; k2++)
                            if (StartsWith(w, i, Clusters2[k2])) { co = Clusters2[k2]; break; }
                    if (co.Length == 0) co = c.ToString(); // 否则取单个辅音
                }
                // j marks where the final must start.
                int j = i + co.Length;
                // 韵母：按 Finals 顺序取第一个匹配
                string fin = "";
                for (int k = 0; k < Finals.Length; k++)
                {
                    string f = Finals[k];
                    if (StartsWith(w, j, f))
                    {
                        // For example, in "bangor" at j=1, "ang" matches but is followed by 'o',
                        // so it is skipped and "an" is taken, leaving "g" to start the next
                        // syllable with "o".
                        if (f.EndsWith("ng") && j + f.Length < w.Length && Vowels.IndexOf(w[j + f.Length]) >= 0)
                            continue; // 词中 ng + 元音：ng 放掉
                        fin = f; break;
                    }
                }
                // 基础格里没有的辅音丛：首字母单独成字，其余与韵母拼合
                if (co.Length > 0 && !Base.ContainsKey(co) && (InArr(Clusters3, co) || InArr(Clusters2, co)))
                {
                    // This branch handles a cluster with no Base row, such as "th" or "str". Its
                    // first letter becomes a ClusterFirst character, and the remaining letters go
                    // to OnsetZh with the final, or to CodaOf when no vowel follows. Clusters like
                    // "ch", "sh", "sch", "ph", "qu" and "zh" have Base rows and skip this branch.
                    string pre = ClusterFirst.ContainsKey(co[0]) ? ClusterFirst[co[0]] : "";
                    if (fin.Length > 0) { sb.Append(pre).Append(OnsetZh(co.Substring(1), fin)); i = j + fin.Length; }
                    else { sb.Append(pre).Append(CodaOf(co.Substring(1))); i = j; }
                }
                else if (fin.Length > 0)
                {
                    // When OnsetZh yields nothing, the onset's coda reading is written instead.
                    string s2 = OnsetZh(co, fin);
                    sb.Append(s2.Length > 0 ? s2 : CodaOf(co)); i = j + fin.Length;
                }
                else { sb.Append(CodaOf(co)); i = j; }
            }
            // Adjacent identical characters are removed from the whole result, not per syllable.
            return Dedup(sb.ToString());
        }

        // 声母 + 韵母 → 音节；基础格里没有的声母拆出首字母
        static string OnsetZh(string onset, string final)
        {
            // An empty onset uses the vowel-initial row keyed by "".
            if (onset.Length == 0)
            {
                string z0 = Syllable("", final);
                return z0 ?? "";
            }
            if (Base.ContainsKey(onset))
            {
                string z1 = Syllable(onset, final);
                return z1 ?? "";
            }
            // For an onset not in Base, such as "hr" left from "thr", the ClusterFirst text for
            // 'h' is written and the method recurses with "r". Each recursion shortens the onset
            // by one letter until it reaches a Base key.
            string first = ClusterFirst.ContainsKey(onset[0]) ? ClusterFirst[onset[0]] : "";
            string rest = onset.Substring(1);
            if (rest.Length == 0) return CodaOf(onset[0].ToString());
            return first + OnsetZh(rest, final);
        }

        /// <summary>
        /// Gives the reading for consonants with no following vowel. A multi-letter Base key such
        /// as "sh" takes the first (a-column) character of its row. Otherwise the result is the
        /// first letter's Coda text plus, for longer onsets, the last letter's Coda text, with
        /// middle letters dropped; "tr" gives Coda t followed by Coda r.
        /// </summary>
        static string CodaOf(string onset)
        {
            if (onset.Length == 0) return "";
            if (Base.ContainsKey(onset) && onset.Length > 1) return Base[onset].Substring(0, 1);
            string cs;
            if (Coda.TryGetValue(onset[0], out cs)) { return onset.Length == 1 ? cs : cs + (Coda.ContainsKey(onset[onset.Length-1]) ? Coda[onset[onset.Length-1]] : ""); }
            return "";
        }

        /// <summary>
        /// Attempts run in this order: the Tail row for compound finals, then VPair for split vowel
        /// pairs, then DiphV for pairs read as one vowel, then final "y" read as "i", and finally a
        /// plain vowel from Base; null means none applied. Because VPair comes before DiphV, "ea"
        /// and "oa" use the split reading. Because Tail comes first, "ai" after "b" uses Tail,
        /// while "ai" after "ph" reaches DiphV and is read as "a".
        /// </summary>
        static string Syllable(string onset, string final)
        {
            string[] tail;
            if (Tail.TryGetValue(onset, out tail))
                for (int n = 0; n < TailKeys.Length; n++) if (TailKeys[n] == final) return tail[n];
            string[] vp;
            if (VPair.TryGetValue(final, out vp))
            {
                var prev = BaseOf(onset, vp[0]);
                return (prev ?? "") + vp[1];
            }
            string dv;
            if (DiphV.TryGetValue(final, out dv))
            {
                if (onset.Length == 0) { var z = BaseOf("", dv); return z ?? ""; }
                if (final == "ew" || final == "eu") // ew/eu 接 n 读作 纽
                {
                    if (onset == "n") return "纽";
                }
                string r3 = BaseOf(onset, dv);
                // An onset with no Base row falls back to the bare vowel.
                return r3 ?? BaseOf("", dv);
            }
            if (final == "y") { var r = BaseOf(onset, "i"); return r ?? "伊"; }
            return BaseOf(onset, final);
        }

        /// <summary>
        /// Maps a, e, i, o and u to columns 0 to 4 of the onset's Base row. Any other vowel or a
        /// missing row gives null, which callers replace with "" or a fallback.
        /// </summary>
        static string BaseOf(string onset, string vowel)
        {
            string row;
            if (!Base.TryGetValue(onset, out row)) return null;
            int v = vowel == "a" ? 0 : vowel == "e" ? 1 : vowel == "i" ? 2
                   : vowel == "o" ? 3 : vowel == "u" ? 4 : -1;
            if (v < 0 || v >= row.Length) return null;
            return row.Substring(v, 1);
        }
        /// <summary>
        /// Ordinal comparison at an offset; returns false instead of going out of range when t
        /// would run past the end.
        /// </summary>
        static bool StartsWith(string s, int at, string t)
        {
            if (at + t.Length > s.Length) return false;
            return string.CompareOrdinal(s, at, t, 0, t.Length) == 0;
        }
        static bool InArr(string[] a, string v) { foreach (var x in a) if (x == v) return true; return false; }

        /// <summary>
        /// Runs after Fold, so the input is already lowercase, and letters from other scripts are
        /// dropped.
        /// </summary>
        static string OnlyLetters(string s)
        {
            // 只保留 [a-z] 和撇号
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) if ((c >= 'a' && c <= 'z') || c == '\'') sb.Append(c);
            return sb.ToString();
        }

        // 带重音/连字的拉丁字母→近等价的无重音拉丁字母：Liège→liege、Łódź→lodz、Alençon→alencon
        static string Fold(string s)
        {
            // Lowercasing uses the invariant culture, so results do not depend on the device
            // locale. The curly apostrophe and en and em dashes are turned into ASCII before the
            // per-character mapping.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            string t = s.Replace("’", "'").Replace("–", "-").Replace("—", "-");
            foreach (char ch in t)
            {
                char l = char.ToLowerInvariant(ch);
                switch (l)
                {
                    case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'å': case 'ā': l = 'a'; break;
                    case 'è': case 'é': case 'ê': case 'ë': case 'ē': case 'ę': l = 'e'; break;
                    case 'ì': case 'í': case 'î': case 'ï': l = 'i'; break;
                    case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': case 'ø': case 'ō': l = 'o'; break;
                    case 'ù': case 'ú': case 'û': case 'ü': case 'ū': l = 'u'; break;
                    case 'ñ': l = 'n'; break;
                    case 'ç': l = 'c'; break;
                    case 'ł': l = 'l'; break;
                    case 'đ': l = 'd'; break;
                    case 'ý': case 'ÿ': l = 'y'; break;
                    // Ligatures and ß and þ expand to two letters, so the output can be longer
                    // than the input; continue skips the single-character append.
                    case 'æ': sb.Append("ae"); continue;
                    case 'œ': sb.Append("oe"); continue;
                    case 'ß': sb.Append("ss"); continue;
                    case 'þ': sb.Append("th"); continue;
                    case 'ð': l = 'd'; break;
                }
                sb.Append(l);
            }
            // Characters outside the mapping, including non-Latin letters, pass through
            // lowercased.
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Produces the key form for every dictionary lookup: the folded text with everything
        /// removed except letters, digits, space, hyphen, apostrophe, slash and both kinds of
        /// parentheses, which Translate's splitting steps rely on. Runs of inner spaces are kept.
        /// </summary>
        static string Normalize(string s)
        {
            string f = Fold(s);
            var sb = new StringBuilder(f.Length);
            foreach (char ch in f)
            {
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '\'' || ch == '/' || ch == '(' || ch == ')' || ch == '（' || ch == '）')
                    sb.Append(ch);
            }
            return sb.ToString().Trim();
        }
    }
}
