/*
 * Keeps player display options, the historical-mode flag and a save slot number in Unity
 * PlayerPrefs so they last between sessions. Apply copies the four stored toggles into a GameState
 * and Capture writes them back; the other three settings are read and written directly through
 * their properties.
 */
using UnityEngine;

namespace RiverOfHistory
{
    public static class GameSettings
    {
        public static bool ShowNationNames
        {
            get { return GetBool(K_Names, true); }
            set { PlayerPrefs.SetInt(K_Names, value ? 1 : 0); }
        }

        private const string K_Foreign = "roh_showForeignInfo";
        private const string K_Notices = "roh_showGlobalNotices";
        private const string K_Events = "roh_showHistoryEvents";
        private const string K_Reports = "roh_autoBattleReports";
        private const string K_Mode = "roh_historicalMode";
        private const string K_Slot = "roh_saveSlot";
        private const string K_Names = "roh_showNationNames";

        public static void Apply(GameState st)
        {
            if (st == null) return;
            st.ShowForeignInfo = GetBool(K_Foreign, true);
            st.ShowGlobalNotices = GetBool(K_Notices, true);
            st.ShowHistoryEvents = GetBool(K_Events, true);
            // Unlike the other toggles, battle reports default to off.
            st.AutoBattleReports = GetBool(K_Reports, false);
        }
        public static void Capture(GameState st)
        {
            if (st == null) return;
            PlayerPrefs.SetInt(K_Foreign, st.ShowForeignInfo ? 1 : 0);
            PlayerPrefs.SetInt(K_Notices, st.ShowGlobalNotices ? 1 : 0);
            PlayerPrefs.SetInt(K_Events, st.ShowHistoryEvents ? 1 : 0);
            PlayerPrefs.SetInt(K_Reports, st.AutoBattleReports ? 1 : 0);
        }
        public static bool HistoricalMode
        {
            get { return GetBool(K_Mode, true); }
            set { PlayerPrefs.SetInt(K_Mode, value ? 1 : 0); }
        }
        public static int SaveSlot
        {
            // The slot is clamped to 1..9 on both read and write: setting 12 stores 9, and a
            // stored 0 reads back as 1.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(K_Slot, 1), 1, 9); }
            set { PlayerPrefs.SetInt(K_Slot, Mathf.Clamp(value, 1, 9)); }
        }
        /// <summary>
        /// Booleans are stored as 1 or 0; any stored value other than 1 reads as false, and a
        /// missing key gives the default.
        /// </summary>
        private static bool GetBool(string key, bool def) { return PlayerPrefs.GetInt(key, def ? 1 : 0) == 1; }
    }
}
