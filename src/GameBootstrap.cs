/*
 * Once the first scene loads, adds a GameManager on a new GameObject unless one already exists.
 */
using UnityEngine;

namespace RiverOfHistory
{
    public static class GameBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Returning early avoids adding a second GameManager when Instance is already set.
            if (GameManager.Instance != null) return;
            new GameObject("RiverOfHistory").AddComponent<GameManager>();
        }
    }
}
