using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DordaLin
{
    /// <summary>
    /// Loads a scene behind a blank screen, so the match never opens on a half-built
    /// level or a shader still compiling.
    /// </summary>
    public sealed class WELoader : MonoBehaviour
    {
        static WELoader current;
        static string next;

        public static bool Busy => current != null;

        public static void Load(string scene, bool full)
        {
            // While a load runs, a new request only replaces the queued scene, so the last caller
            // wins.
            if (current != null) { next = scene; current.full |= full; return; }
            // Batch mode has no screen to cover, so the load happens at once.
            if (Application.isBatchMode) { SceneManager.LoadScene(scene); return; }
            var go = new GameObject("Loading screen");
            // The cover must outlive the scene it hides.
            DontDestroyOnLoad(go);
            current = go.AddComponent<WELoader>();
            current.scene = scene; current.full = full;
            current.Build();
        }

        string scene;
        bool full;   // a battle: its shaders are warmed behind the cover
        CanvasGroup group;

        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 900;
            group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = true;
            // A flat black background covering the whole screen.
            var back = new GameObject("Background").AddComponent<Image>();
            back.transform.SetParent(transform, false);
            back.color = Color.black;
            RectTransform rt = back.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        IEnumerator Start()
        {
            float a = 0f;
            // The fade-in runs at 4 per second of unscaled time, about 0.25 s, so it still works
            // while the game is paused.
            while (a < 1f)
            {
                group.alpha = a;
                yield return null;
                a += Time.unscaledDeltaTime * 4f;
            }
            group.alpha = 1f;
            // Time and audio are restored only once the screen is fully black, so a paused scene's
            // state is not carried into the next one.
            Time.timeScale = 1f;
            AudioListener.pause = false;

            // A caller can hand over the next scene while the cover is still up:
            // going in to play from the briefing, for one.
            if (next != null) { scene = next; next = null; }

            // Loading yields to the running frame until it is set back to Normal after the
            // warm-up.
            Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
            WEHitch.Mark("scène " + scene + " : chargement");
            AsyncOperation op = SceneManager.LoadSceneAsync(scene);
            while (op != null && !op.isDone) yield return null;
            WEHitch.Mark("scène " + scene + " : premières images");
            for (int i = 0; i < 20; i++) yield return null;
            // Another leg queued while the frames were being pushed: go now, not after.
            for (int i = 0; next != null && i < 3; i++)
            {
                scene = next; next = null;
                WEHitch.Mark("scène " + scene + " : chargement (enchaînée)");
                op = SceneManager.LoadSceneAsync(scene);
                while (op != null && !op.isDone) yield return null;
                WEHitch.Mark("scène " + scene + " : premières images");
                for (int k = 0; k < 20; k++) yield return null;
            }

            // Shaders compile the first time each is drawn and each costs a visible
            // hitch. Warming the materials the new scene already holds, while the cover
            // is up, avoids that.
            string prepared = scene + "/" + WEScenes.CurrentMap;
            if (full && !warmed.Contains(prepared) && !Application.isBatchMode)
            {
                warmed.Add(prepared);
                WEHitch.Mark("shaders : préparation");
                yield return null;
                var variants = new ShaderVariantCollection();
                var done = new HashSet<Material>();
                // Materials stop being added past 600 variants, to keep the warm-up short.
                int added = 0;
                // done.Add runs before the limit test, so materials past the limit still count in
                // the logged total. The limit is checked per material, so the last one can take
                // the count to 602.
                foreach (Renderer r in Object.FindObjectsOfType<Renderer>())
                    foreach (Material m in r.sharedMaterials)
                        if (m && m.shader && done.Add(m) && added < 600)
                            foreach (PassType pass in new[] { PassType.ForwardBase, PassType.Normal, PassType.ShadowCaster })
                                try { if (variants.Add(new ShaderVariantCollection.ShaderVariant(m.shader, pass, m.shaderKeywords))) added++; }
                                catch (System.Exception) { }
                float t0 = Time.realtimeSinceStartup;
                try { variants.WarmUp(); }
                catch (System.Exception e) { Debug.LogWarning("[WE] shaders : " + e.Message); }
                Debug.Log("[WE] shaders préparés : " + added + " variantes, " + done.Count +
                          " matériaux, " + (int)((Time.realtimeSinceStartup - t0) * 1000) + " ms");
                yield return null;
            }
            Application.backgroundLoadingPriority = ThreadPriority.Normal;

            WEHitch.Mark("scène " + scene + " : ouverture");
            a = 1f;
            // The fade-out runs at 2 per second, about 0.5 s.
            while (a > 0f)
            {
                group.alpha = a;
                yield return null;
                a -= Time.unscaledDeltaTime * 2f;
            }
            Destroy(gameObject);
            // A scene can queue the next one before its own fade is done, the briefing
            // hands over to the battle at once: never leave the last word standing.
            if (next != null)
            {
                // current is cleared by hand because OnDestroy only runs at the end of the frame.
                // Without that, Load would just queue the scene again.
                string go = next; next = null; current = null;
                if (SceneManager.GetActiveScene().name != go) Load(go, full);
            }
        }

        /// <summary>
        /// Only the loader on duty clears the slot.
        /// </summary>
        void OnDestroy() { if (current == this) current = null; }

        /// <summary>Shaders already warmed, per map: the next entry onto the same terrain starts warm.</summary>
        static readonly HashSet<string> warmed = new HashSet<string>();
    }
}
