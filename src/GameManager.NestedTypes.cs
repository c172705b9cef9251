/*
 * Declares the game manager's nested enumerations for development screen pages, strategy map
 * layers and troop art styles, plus a four-edge integer rectangle struct; enum members take
 * integer values from zero in declaration order, so reordering them changes those values.
 */
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        private enum DevelopmentPage
        {
            Buildings,
            Routes,
            Welfare,
            Classes,
            Treasury,
            Policies,
            Events,
            Reforms,
            Annual,
            Districts,
            Dynasty,
            People
        }

        private enum TroopArt
        {
            Portrait,
            Mounted,
            Model
        }

        /// <summary>
        /// Edges are stored as integers in left, top, right, bottom order.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
