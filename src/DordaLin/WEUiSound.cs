using UnityEngine;

namespace DordaLin
{
    // Interface sounds, through their own source, scaled by the interface volume.
    public static class WEUiSound
    {
        public static float Volume = 1.0f; // Overall volume multiplier.

        static AudioSource src;
        static AudioClip tick, back, confirm;
        static float last;

        // A single throttle for every sound.
        static void Play(ref AudioClip clip, string name, float level)
        {
            // Nothing is played in batch mode.
            if (Application.isBatchMode) return;
            // While a value is dragged the clicks would come every frame, so they are throttled to
            // how fast you can click, not how fast the cursor goes.
            if (Time.unscaledTime - last < 0.04f) return;
            // The mark is set before the clip is checked, so even a missing clip holds off every
            // other sound for 0.04 s.
            last = Time.unscaledTime;

            // The result is stored through the ref into the clip's field; a clip that is not found
            // is looked up again on every call.
            if (!clip) clip = Resources.Load<AudioClip>("DordaLin/Sounds/Ui/" + name);
            if (!clip) return;

            if (!src)
            {
                var go = new GameObject("DordaLin UI sound");
                // The source survives scene loads and is reused from then on.
                Object.DontDestroyOnLoad(go);
                src = go.AddComponent<AudioSource>();
                src.spatialBlend = 0;
                src.playOnAwake = false;
                src.ignoreListenerPause = true; // Still plays when the game is paused.
            }
            float mix = level * Volume;
            // If the preference cannot be read, the sound plays at level × Volume.
            try { mix *= WEPrefs.InterfaceVolume; } catch { }
            src.PlayOneShot(clip, mix);
        }

        public static void Hover() { /* Hover is deliberately silent. */ }
        public static void Click() => Play(ref tick, "ui_tick", 0.8f);
        public static void Confirm() => Play(ref confirm, "ui_confirm", 0.8f);
        public static void Back() => Play(ref back, "ui_back", 0.8f);
        /// <summary>
        /// True plays Confirm, false plays Back.
        /// </summary>
        public static void Toggle(bool value) => (value ? (System.Action)Confirm : Back)();

        public static void Open() => Click();
        public static void Tick() => Click();
    }
}
