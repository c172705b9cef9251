/*
 * Draws an immediate-mode restore-window button at a rectangle supplied by the manager and
 * switches display mode when it is clicked. A zero-width rectangle hides it. The button is handled
 * on every GUI event, so clicks register, but the icon is drawn only on repaint, from filled
 * one-pixel strips.
 */
using UnityEngine;

namespace RiverOfHistory
{
    public sealed class FullscreenRestoreButton : MonoBehaviour
    {
        /// <summary>
        /// Empty text with a tooltip: the visible icon is drawn separately below.
        /// </summary>
        private static readonly GUIContent Restore = new GUIContent("", "还原窗口 (F11)");

        /// <summary>
        /// Must be assigned before the first OnGUI call, because the rectangle and the toggle both
        /// come from it.
        /// </summary>
        internal GameManager Manager;

        private void OnGUI()
        {
            var r = Manager.FullscreenRestoreRect;
            if (r.width <= 0f) return;
            GUI.depth = -1000;   // above the resident main panel
            if (GUI.Button(r, Restore)) Manager.ToggleDisplayMode();
            if (Event.current.type != EventType.Repaint) return;

            // The generic font has no stable glyphs for CJK or the markers formerly
            // used by this button, so the 14x12 geometry is drawn directly.
            float x = Mathf.Round(r.center.x - 7f), y = Mathf.Round(r.center.y - 6f);
            // The strips outline two offset rectangles: a partial back frame (top at y, right edge
            // at x + 13) and a full 11x9 front box starting at (x, y + 3).
            var white = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(x + 3, y, 11, 1), white);
            GUI.DrawTexture(new Rect(x + 13, y, 1, 9), white);
            GUI.DrawTexture(new Rect(x + 11, y + 8, 3, 1), white);
            GUI.DrawTexture(new Rect(x + 3, y, 1, 3), white);
            GUI.DrawTexture(new Rect(x, y + 3, 11, 1), white);
            GUI.DrawTexture(new Rect(x, y + 3, 1, 9), white);
            GUI.DrawTexture(new Rect(x + 10, y + 3, 1, 9), white);
            GUI.DrawTexture(new Rect(x, y + 11, 11, 1), white);
        }
    }
}
