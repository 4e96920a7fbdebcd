/*
 * A hidden MonoBehaviour that survives scene loads, so the director, the events, the intercom and
 * the bounty tracker have somewhere to run their coroutines. Each frame it also draws the
 * on-screen tier readout in the configured corner while the director has one to show.
 */
using UnityEngine;

namespace ChaosMoons
{
    internal class ChaosRunner : MonoBehaviour
    {
        private static ChaosRunner _instance;

        /// <summary>
        /// Creates the runner's GameObject on first use, hidden and kept across scene loads as
        /// Intercom does with its own, and returns the same runner afterwards.
        /// </summary>
        internal static ChaosRunner Get()
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("ChaosMoonsRunner");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ChaosRunner>();
            }
            return _instance;
        }

        /// <summary>
        /// Draws ChaosDirector.ReadoutText, when there is one, 10 pixels in from the corner named
        /// by OnScreenCorner (TopRight, TopLeft, BottomRight or BottomLeft).
        /// </summary>
        private void OnGUI()
        {
            string text = ChaosDirector.ReadoutText();
            if (text == null) return;
            const float width = 220f, height = 24f, margin = 10f;
            string corner = ChaosPlugin.OnScreenCorner.Value;
            float x = corner.EndsWith("Left") ? margin : Screen.width - width - margin;
            float y = corner.StartsWith("Top") ? margin : Screen.height - height - margin;
            GUI.Label(new Rect(x, y, width, height), text);
        }
    }
}
