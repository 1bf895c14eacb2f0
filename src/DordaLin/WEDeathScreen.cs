/*
 * Tracks which death effect is playing and when it ends, using unscaled time so pauses and slow
 * motion do not stretch it. One persistent instance is created on demand and survives scene loads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DordaLin
{
    /// <summary>The player's end-of-round screen: tracks which effect plays and for how long.</summary>
    public sealed partial class WEDeathScreen : MonoBehaviour
    {
        public enum Kind { None, Headshot, FadeOut, Dark }

        private Kind playing;
        private float start;
        private float length;

        /// <summary>Seconds left in whatever is playing.</summary>
        public float Remaining => playing == Kind.None ? 0f : Mathf.Max(0f, start + length - Time.unscaledTime);
        public bool Playing => playing != Kind.None;

        public static WEDeathScreen Instance { get; private set; }

        public static WEDeathScreen Ensure()
        {
            if (!Instance)
            {
                var go = new GameObject("DordaLin death view");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<WEDeathScreen>();
            }

            return Instance;
        }

        public void Play(Kind kind)
        {
            // Replaying restarts the timer from now. FadeOut lasts 1.8 s, Headshot 2 s and any
            // other kind 1.1 s.
            playing = kind;
            start = Time.unscaledTime;
            length = kind == Kind.FadeOut ? 1.8f
                   : kind == Kind.Headshot ? 2.0f
                   : 1.1f;
        }

        public void Stop() { playing = Kind.None; }
        public void Drowsy(float level) { }
    }
}
