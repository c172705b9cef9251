/*
 * Raises and resolves small local events for the player nation, paced by both game months and real
 * seconds. The host calls AdvanceMonth each game month and AdvanceAttention with elapsed real
 * time. An event appears only after the quiet seconds run out and the month reaches nextMonth, and
 * it must then be shown for ReadingSeconds before it can expire into automatic resolution. Resolve
 * applies the effects, clears the event and starts the next quiet period; all schedule state lives
 * in one SandboxEventSave.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RiverOfHistory {
    [Serializable] public sealed class SandboxEvent { public int id, province; public string nation; public SandboxEventKind kind; public long created, expires; }
    [Serializable] public sealed class SandboxEventSave {
        // A false paced flag marks schedules saved before attention pacing.
        public uint random; public int serial, previous = -1; public long nextMonth, lastMonth = long.MinValue;
        public SandboxEvent pending; public int cadence; public int reserve; public bool paced;
        public float quietSeconds, readingSeconds;
        public bool autoInvest; public string[] history;
    }
    public sealed class SandboxEvents {
        readonly GameState _state;
        public SandboxEvent Pending => _data.pending;
        public const int ReadingSeconds = 30;
        public int Cadence => _data.cadence;
        public int Reserve { get => _data.reserve; set => _data.reserve = Mathf.Clamp(value, 0, 1000); }
        public bool AutoInvest { get => _data.autoInvest; set => _data.autoInvest = value; }
        /// <summary>
        /// The unsigned cast rejects negative paces as well as paces past PaceNames. A real change
        /// restarts both the quiet seconds and the month countdown.
        /// </summary>
        public void SetCadence(int pace) { if ((uint)pace >= PaceNames.Length || pace == Cadence) return; _data.cadence = pace; StartQuietPeriod(); }
        /// <summary>
        /// Months until the next event: pace 1 waits 24 to 36, pace 2 waits 4 to 8, and any other
        /// pace waits 9 to 18. For example, Next() % 10 = 3 at standard pace gives 12.
        /// </summary>
        int NextInterval() { return Cadence == 1 ? 24 + (int)(Next() % 13) : Cadence == 2 ? 4 + (int)(Next() % 5) : 9 + (int)(Next() % 10); }
        // Set while the decision dialog is open.
        public bool DecisionOpen { get; set; }
        SandboxEventSave _data = NewSchedule();
        readonly List<string> _history = new List<string>();
        public IReadOnlyList<string> History => _history;
        public SandboxEvents(GameState state) { _state = state; }
        static SandboxEventSave NewSchedule() { return new SandboxEventSave { paced = true, quietSeconds = ReadingSeconds }; }
        public int QuietInterval { get { return Cadence == 1 ? 180 : Cadence == 2 ? 45 : 90; } }
        public int ReadingRemaining { get { return Mathf.CeilToInt(_data.readingSeconds); } }
        // Reading time only elapses while the notice is visible and no decision is open.
        public void AdvanceAttention(float seconds, bool noticeVisible) {
            if (seconds <= 0 || _state.HistoricalMode || _state.IsObserver) return;
            // Quiet time always runs down while no event is waiting, whether or not anything is on
            // screen.
            if (Pending == null) { _data.quietSeconds = Mathf.Max(0, _data.quietSeconds - seconds); return; }
            if (noticeVisible && !DecisionOpen) _data.readingSeconds = Mathf.Max(0, _data.readingSeconds - seconds);
        }
        void StartQuietPeriod() { _data.quietSeconds = QuietInterval; _data.nextMonth = _state.Time.TotalMonths + NextInterval(); }
        public void Clear() { _data = NewSchedule(); _history.Clear(); DecisionOpen = false; }
        /// <summary>
        /// Round-tripping through JSON hands back a separate copy, so later play does not alter the
        /// exported record.
        /// </summary>
        public SandboxEventSave Export() { _data.history = _history.ToArray(); return JsonUtility.FromJson<SandboxEventSave>(JsonUtility.ToJson(_data)); }
        public void Restore(SandboxEventSave save) {
            Clear(); if (save == null) return; _data = JsonUtility.FromJson<SandboxEventSave>(JsonUtility.ToJson(save));
            _data.cadence = Mathf.Clamp(_data.cadence, 0, PaceNames.Length - 1); Reserve = _data.reserve;
            // Records written before pacing get full reading time for a waiting event, or a short
            // quiet period if none is waiting. This way a loaded game does not raise or expire an
            // event at once.
            if (!_data.paced) { _data.paced = true; if (Pending == null) _data.quietSeconds = ReadingSeconds; else _data.readingSeconds = ReadingSeconds; }
            foreach (var r in _data.history ?? Array.Empty<string>()) if (!string.IsNullOrEmpty(r)) _history.Add(r);
            while (_history.Count > 8) _history.RemoveAt(0);
            // A waiting event whose kind lies outside 0 to 4, or which no longer passes Valid, is
            // dropped without a history entry.
            if (Pending != null && ((int)Pending.kind < 0 || (int)Pending.kind > 4 || !Valid(Pending))) _data.pending = null;
        }
        /// <summary>
        /// Xorshift32 step. The state must not be zero, because zero maps to zero forever.
        /// </summary>
        uint Next() { var x = _data.random; x ^= x << 13; x ^= x >> 17; x ^= x << 5; return _data.random = x; }
        /// <summary>
        /// An event stays valid only while its province is owned by the current player nation it
        /// was raised for.
        /// </summary>
        bool Valid(SandboxEvent e) { return !_state.HistoricalMode && !_state.IsObserver && e.nation == _state.PlayerNationId && _state.Map.GetProvinceById(e.province)?.OwnerId == e.nation; }
        public void AdvanceMonth() {
            if (_state.HistoricalMode || _state.IsObserver || _state.Player?.IsAlive != true || _data.lastMonth >= _state.Time.TotalMonths) return; _data.lastMonth = _state.Time.TotalMonths;
            // A zero state means the generator is unseeded. The seed comes from the current month
            // and player id, is forced to 1 if it hashes to zero, and at standard pace the first
            // event is due in 3 months.
            if (_data.random == 0) {
                uint x = unchecked((uint)_state.Time.TotalMonths ^ 0x9E3779B9u); foreach (char c in _state.PlayerNationId) x = unchecked((x * 16777619u) ^ c);
                _data.random = x == 0 ? 1 : x; _data.nextMonth = _state.Time.TotalMonths + (Cadence == 0 ? 3 : NextInterval());
            }
            if (Pending != null) {
                if (!Valid(Pending)) { Record($"局势变化 · {Title(Pending.kind)} 已失效"); _data.pending = null; StartQuietPeriod(); return; }
                // Auto-resolution waits until reading time is used up, no dialog is open and 18
                // months have passed. It invests only if AutoInvest is on, nothing blocks, and
                // paying leaves at least Reserve. For example, treasury 50, cost 20 and reserve 40
                // leave 30, so it takes the free choice.
                if (_data.readingSeconds <= 0 && !DecisionOpen && _state.Time.TotalMonths >= Pending.expires) Resolve(Pending.id, AutoInvest && Blocker(true) == null && _state.Player.Treasury - Cost(Pending.kind) >= Reserve, true);
                return;
            }
            // Pace 3 turns off new events; a waiting event is still handled above.
            if (Cadence == 3 || _data.quietSeconds > 0 || _state.Time.TotalMonths < _data.nextMonth) return;
            var eligible = new List<int>(); foreach (int id in _state.Player.OwnedProvinceIds) if (!_state.Armies.BattleProvince(id) && !_state.Conflict.IsHeld(id)) eligible.Add(id);
            if (eligible.Count == 0) return; eligible.Sort(); int p = eligible[(int)(Next() % (uint)eligible.Count)]; var s = _state.Civilians.Snapshot(p);
            var candidates = new List<SandboxEventKind> { SandboxEventKind.Harvest, SandboxEventKind.Caravan, SandboxEventKind.Scholars };
            // Adding Drought twice doubles its weight in hungry or distressed provinces.
            if (s.grain < 3 || s.distress > 15) { candidates.Add(SandboxEventKind.Drought); candidates.Add(SandboxEventKind.Drought); }
            if (_state.Diplomacy.WarsOf(_state.PlayerNationId).Count > 0 || s.distress > 25) candidates.Add(SandboxEventKind.Refugees);
            // Removing the previous kind prevents back-to-back repeats. At least two base kinds
            // always remain, so the draw list is never empty.
            candidates.RemoveAll(k => (int)k == _data.previous); var kind = candidates[(int)(Next() % (uint)candidates.Count)]; _data.previous = (int)kind;
            _data.pending = new SandboxEvent { id = ++_data.serial, nation = _state.PlayerNationId, province = p, kind = kind, created = _state.Time.TotalMonths, expires = _state.Time.TotalMonths + 18 };
            _data.readingSeconds = ReadingSeconds;
        }
        public static string Title(SandboxEventKind kind) { switch (kind) { case SandboxEventKind.Harvest: return "丰年余粮"; case SandboxEventKind.Drought: return "旱情求援"; case SandboxEventKind.Caravan: return "商旅来访"; case SandboxEventKind.Scholars: return "学者献策"; default: return "流民求安置"; } }
        public static int Cost(SandboxEventKind kind) { switch (kind) { case SandboxEventKind.Harvest: return 10; case SandboxEventKind.Scholars: return 30; default: return 20; } }
        public static string Description(SandboxEventKind kind) { switch (kind) { case SandboxEventKind.Harvest: return "本季余粮充足。地方官建议扩充粮储，商人则愿意收购余粮。"; case SandboxEventKind.Drought: return "井渠水量减少，乡里请求粮食与赈济。地方自筹可以节省国库，但会加重居民负担。"; case SandboxEventKind.Caravan: return "商旅队伍来到当地市镇。可以收取市税，或拨款整修商站、吸引工匠与劳力留下。"; case SandboxEventKind.Scholars: return "学者带来与当前研究有关的经验。资助传授能推进研究，也可赠书答谢、维持地方声望。"; default: return "受动荡影响的居民请求安置。拨款可帮助他们定居，临时收容则需要动用当地粮储。"; } }
        public string Choice(bool invest) { if (Pending == null) return ""; switch (Pending.kind) { case SandboxEventKind.Harvest: return invest ? "扩充储粮 · 10 金；当地粮储 +2、民困 −5" : "出售余粮 · 国库 +15 金"; case SandboxEventKind.Drought: return invest ? "组织赈济 · 20 金；当地粮储 +1、民困 −8" : "地方自筹 · 当地粮储 −1、民困 +6"; case SandboxEventKind.Caravan: return invest ? "修整商站 · 20 金；稳定 +2、人力 +3" : "收取市税 · 国库 +12 金"; case SandboxEventKind.Scholars: return invest ? "资助传授 · 30 金；当前研究增加 1 个月基础进度" : "赠书答谢 · 稳定 +1"; default: return invest ? "拨款安置 · 20 金；人力 +6、当地民困 −5" : "临时收容 · 人力 +2、当地粮储 −1"; } }
        public string Blocker(bool invest) { if (Pending == null || !Valid(Pending)) return "事件已失效"; if (!invest) return null; if (_state.Player.Treasury < Cost(Pending.kind)) return "国库不足"; return Pending.kind == SandboxEventKind.Scholars && TechnologyTree.Active(_state.Player) == null ? "当前没有研究项目" : null; }
        /// <summary>
        /// The id check makes stale or repeated clicks harmless. A blocker string is returned
        /// before anything changes.
        /// </summary>
        public string Resolve(int id, bool invest, bool expired = false) {
            if (Pending == null || Pending.id != id) return "事件已处理"; string blocker = Blocker(invest); if (blocker != null) return blocker;
            var e = Pending; var n = _state.Player; string detail = Choice(invest); if (invest) n.Treasury -= Cost(e.kind);
            float grain = 0, distress = 0;
            switch (e.kind) {
            case SandboxEventKind.Harvest: if (invest) { grain = 2; distress = -5; } else n.Treasury += 15; break;
            case SandboxEventKind.Drought: grain = invest ? 1 : -1; distress = invest ? -8 : 6; break;
            case SandboxEventKind.Caravan: if (invest) { n.Stability += 2; n.Manpower += 3; } else n.Treasury += 12; break;
            case SandboxEventKind.Scholars: if (invest) { var finished = TechnologyTree.AdvanceProgress(n, 100); if (finished != null) detail += " · 完成「" + finished.Name + "」"; }
                else { n.Stability += 1; } break;
            case SandboxEventKind.Refugees: n.Manpower += invest ? 6 : 2; grain = invest ? 0 : -1; distress = invest ? -5 : 0; break;
            }
            // Clamping once after all effects keeps stability within 0 to 100 and manpower within
            // 0 to ManpowerMax.
            n.Stability = Mathf.Clamp(n.Stability, 0, 100); n.Manpower = Mathf.Clamp(n.Manpower, 0, n.ManpowerMax);
            // Clearing the event and closing the dialog here lets AdvanceMonth raise the next one
            // after the new quiet period.
            _state.Civilians.ApplyEvent(e.province, grain, distress); _state.RecomputeResources(n); _data.pending = null; DecisionOpen = false; StartQuietPeriod();
            string result = (expired ? "到期按设置处理 · " : "") + $"{Title(e.kind)} · {detail}";
            Record(result); _state.LastNotice = result; return result;
        }
        void Record(string result) { _history.Add($"{_state.Time.Year} 年 {_state.Time.MonthIndex + 1} 月 · {result}"); if (_history.Count > 8) _history.RemoveAt(0); }
        public static readonly string[] PaceNames = { "标准", "稀少", "频繁", "关闭" };
    }
}
