/*
 * Keeps a compact month-by-month replay of a campaign: Record appends one YearFrame per month with
 * the player's figures, active wars and province ownership, while palette holds every distinct
 * nation look seen so far. Ownership is stored as pairs of province id and 1-based palette index,
 * full in key frames and as differences in the rest, and Owners replays them back into a full map.
 * previous and latest are runtime caches that are not serialized, so Restore rebuilds previous
 * after loading and Record rebuilds latest from palette on first use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    [System.Serializable]
    public sealed class YearFrame
    {
        public long month;
        public int day;
        public int land;
        public int army;
        public int wars;
        public int research;
        public string country;
        public string conflicts;
        public double treasury;
        public double income;
        public double population;
        /// <summary>
        /// Flat pairs of province id then palette index plus one, where 0 means no owner; key
        /// frames list every owned province, other frames only provinces whose value changed since
        /// the frame before.
        /// </summary>
        public int[] changes;
        public bool key;
    }

    [System.Serializable]
    public sealed class PastNation
    {
        public string tag;
        public string name;
        public string banner;
        public Color32 color;
    }

    [System.Serializable]
    public sealed class CampaignReplay
    {
        public List<YearFrame> frames = new List<YearFrame>();
        public List<PastNation> palette = new List<PastNation>();
        /// <summary>
        /// Palette value per province id as of the last recorded frame, which the next non-key
        /// frame is diffed against.
        /// </summary>
        [System.NonSerialized] private int[] previous;
        /// <summary>
        /// Nation tag to its newest palette index plus one; when rebuilt in order, later entries
        /// for a tag overwrite earlier ones.
        /// </summary>
        [System.NonSerialized] private Dictionary<string, int> latest;

        public static CampaignReplay Restore(CampaignReplay data, GameState s)
        {
            // Starts a fresh history when the saved one is missing, empty, does not begin with a
            // key frame, or ends after the current date; otherwise restores previous from the last
            // frame so the next frame diffs correctly.
            if (data == null || data.frames == null || data.palette == null || data.frames.Count == 0 ||
                !data.frames[0].key || data.frames[data.frames.Count - 1].month > s.Time.TotalMonths)
            { data = new CampaignReplay(); data.Record(s); }
            else data.previous = data.Owners(data.frames.Count - 1, s.Map.ById.Length);
            return data;
        }

        public CampaignReplay WithPresent(GameState s)
        {
            // New lists keep Record's appends off this instance, though frame objects are shared;
            // previous and latest are not copied, so the present frame is recorded as a key frame.
            var copy = new CampaignReplay { frames = new List<YearFrame>(frames), palette = new List<PastNation>(palette) };
            var now = s.Time;
            // A loaded campaign may briefly revisit its preserved date.
            if (copy.frames.Count > 0)
            {
                var old = copy.frames[copy.frames.Count - 1];
                // Only an exact month and day match is dropped; a same-month frame with another
                // day stays and makes Record skip, since it records at most one frame per month.
                if (old.month == now.TotalMonths && old.day == now.Day) copy.frames.RemoveAt(copy.frames.Count - 1);
            }
            copy.Record(s);
            return copy;
        }

        public int[] Owners(int index, int size)
        {
            var result = new int[size];
            int key = index;
            while (key > 0 && !frames[key].key) key--;
            for (int i = key; i <= index; i++)
            {
                var changes = frames[i].changes;
                if (changes == null) continue;
                for (int j = 0; j + 1 < changes.Length; j += 2)
                    if ((uint)changes[j] < (uint)size && (uint)changes[j + 1] <= (uint)palette.Count) result[changes[j]] = changes[j + 1];
            }
            return result;
        }

        public void Record(GameState s)
        {
            var player = s.Player;
            if (!s.IsObserver && player == null) return;
            // Keeps frames in strictly increasing month order.
            if (frames.Count > 0 && frames[frames.Count - 1].month >= s.Time.TotalMonths) return;
            if (latest == null)
            {
                latest = new Dictionary<string, int>();
                for (int i = 0; i < palette.Count; i++) latest[palette[i].tag] = i + 1;
            }

            var frame = new YearFrame
            {
                month = s.Time.TotalMonths,
                day = s.Time.Day,
                key = previous == null || frames.Count % 100 == 0,
                country = player?.NameZh,
                land = player?.ProvinceCount ?? 0,
                army = player != null ? player.Army : 0,
                research = player != null ? player.TechMask.Count : 0,
                treasury = player != null ? player.Treasury : 0,
                income = player != null ? player.Income : 0,
            };
            if (previous == null) previous = new int[s.Map.ById.Length];

            var changes = new List<int>();
            var seen = new Dictionary<string, int>();
            foreach (int id in s.Map.LandProvinceIds)
            {
                string owner = s.Map.ById[id].OwnerId;
                int color = 0;
                if (!string.IsNullOrEmpty(owner) && !seen.TryGetValue(owner, out color))
                {
                    var nation = s.Map.GetNation(owner);
                    if (nation != null)
                    {
                        // A new palette entry is made for an unseen tag or when the nation's name
                        // or banner differs from its newest entry, so earlier frames keep the look
                        // they had.
                        if (!latest.TryGetValue(owner, out color) || palette[color - 1].name != nation.NameZh ||
                            palette[color - 1].banner != nation.BannerTag)
                        { palette.Add(new PastNation { tag = owner, name = nation.NameZh, banner = nation.BannerTag, color = nation.Color }); latest[owner] = color = palette.Count; }
                    }
                    // Caches the result per owner for this pass, including 0 when the nation
                    // lookup failed; an empty owner id keeps 0 without a lookup.
                    seen[owner] = color;
                }
                if ((frame.key ? color != 0 : previous[id] != color)) { changes.Add(id); changes.Add(color); }
                previous[id] = color;
                // Population sums the player's provinces only.
                if (player != null && owner == player.Id) frame.population += s.Civilians.PopulationIndex(id);
            }
            frame.changes = changes.ToArray();

            var names = new List<string>();
            foreach (var war in s.Diplomacy.Wars)
                if (!war.Ended && (player == null || war.Involves(player.Id)))
                { frame.wars++; names.Add(s.Diplomacy.Name(war.Attacker) + " / " + s.Diplomacy.Name(war.Defender)); }
            frame.conflicts = string.Join("    ", names);
            frames.Add(frame);
        }
    }
}
