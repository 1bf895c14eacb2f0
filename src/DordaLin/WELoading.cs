using System;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Chargement DordaLin : l'écran natif du jeu (écran sombre, drapeaux, « ENTERING
    /// THE COMBAT ZONE ») nous gênait. On réutilise son
    /// GameObject et on reconstruit l'affichage.
    /// </summary>
    public class WELoading : MonoBehaviour
    {
        /// <summary>
        /// Single instance for the whole session; Boot skips creation once it is set.
        /// </summary>
        static WELoading inst;
        void Awake() { useGUILayout = false; }
        GameObject styled;
        CanvasGroup group;
        Texture2D disc;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Runs before the first scene loads. Headless batch runs get no loading screen, and an
            // existing instance is never duplicated.
            if (Application.isBatchMode || inst) { return; }
            var go = new GameObject("DordaLin Loading");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WELoading>();
        }

        void Update()
        {
            // Logs any frame longer than 250 ms while a map is loading, for example "1400 ms" for
            // a 1.4 s hitch.
            if (WELoader.Busy && Time.unscaledDeltaTime > 0.25f)
            {
                Debug.Log("[WE] chargement de carte : écran gelé "
                    + Mathf.RoundToInt(Time.unscaledDeltaTime * 1000f) + " ms");
            }
            // Clearing the reference when loading ends makes the next load search for and restyle
            // its own fresh screen.
            if (!WELoader.Busy) { styled = null; return; }
            if (styled) { return; }
            // L'écran n'existe qu'au moment du changement : on le cherche tant que le
            // chargement dure, et on ne le restyle qu'une fois.
            var go = GameObject.Find("Loading screen");
            if (!go) { return; }
            // Set before Restyle so a screen whose restyle throws is not retried every frame.
            styled = go;
            try { Restyle(go); } catch (Exception e) { Debug.LogWarning("[WE] écran de chargement : " + e.Message); }
        }

        void Restyle(GameObject go)
        {
            // OnGUI reads this alpha so the drawn soldier fades with the native screen; without a
            // group it draws at full opacity.
            group = go.GetComponentInChildren<CanvasGroup>(true);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Spinner") { t.gameObject.SetActive(false); }
            }
            foreach (var img in go.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (img.name == "Line") { img.enabled = false; }
                if (img.name != "Background") { continue; }
                // Image plein cadre derrière le loader : un plan posé derrière l'écran, cadré comme en splash.
                var tex = Resources.Load<Texture2D>("dordalin_studio");
                // Without the texture, the native background stays as it is.
                if (!tex) { continue; }
                var go2 = new GameObject("WE backdrop");
                var ri = go2.AddComponent<UnityEngine.UI.RawImage>();
                ri.transform.SetParent(img.transform.parent, false);
                // One index above the Background, so the backdrop covers it but stays behind the
                // later children.
                ri.transform.SetSiblingIndex(img.transform.GetSiblingIndex() + 1);
                ri.texture = tex;
                ri.raycastTarget = false;
                ri.color = new Color(0.85f, 0.85f, 0.85f);
                var r0 = ri.rectTransform;
                r0.anchorMin = Vector2.zero; r0.anchorMax = Vector2.one;
                r0.offsetMin = r0.offsetMax = Vector2.zero;
                // EnvelopeParent fills the parent while keeping the texture's ratio and crops the
                // overflow. A 1920x1080 texture gives a ratio of 1.78.
                var arf = ri.gameObject.AddComponent<UnityEngine.UI.AspectRatioFitter>();
                arf.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.EnvelopeParent;
                arf.aspectRatio = (float)tex.width / tex.height;
            }
            // Les textes natifs (titre, « ENTERING THE COMBAT ZONE », « LOADING ») sont masqués.
            foreach (var tx in go.GetComponentsInChildren<UnityEngine.UI.Text>(true))
            {
                var s = tx.text ?? "";
                // The title and banner match on a substring, but "LOADING" must match exactly.
                if (!s.Contains("DORDALIN") && !s.Contains("ENTERING THE COMBAT ZONE")
                    && s != "LOADING") { continue; }
                tx.enabled = false;
            }
        }

        // Un disque blanc pour les points.
        Texture2D Disc()
        {
            if (disc) { return disc; }
            disc = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            disc.wrapMode = TextureWrapMode.Clamp;
            // Kept across scene loads and never saved with a scene. It is built once, then cached.
            disc.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Alpha is 1 out to a radius of 15 px and falls to 0 at 16 px, giving a soft
                    // edge. The corners, about 21.9 px out, come out fully transparent.
                    float r = new Vector2(x - 15.5f, y - 15.5f).magnitude;
                    disc.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(16f - r)));
                }
            }
            disc.Apply();
            return disc;
        }

        // Un segment articulé : retourne l'extrémité, utilisable pour la suite.
        static Vector2 Limb(Vector2 a, float angle, float len, float w)
        {
            // Angle is in degrees, with 0 pointing down the screen. Rotating by -angle makes a
            // rect drawn downward from a follow that direction. The matrix is restored so later
            // draws are not rotated.
            var m = GUI.matrix;
            GUIUtility.RotateAroundPivot(-angle, a);
            // Un poil plus long pour la jointure.
            GUI.DrawTexture(new Rect(a.x - w * 0.5f, a.y - w * 0.5f, w, len + w * 0.5f), Texture2D.whiteTexture);
            GUI.matrix = m;
            float r = angle * Mathf.Deg2Rad;
            // The end point uses the same convention: 90 degrees gives a + (len, 0), and 180
            // points straight up.
            return a + new Vector2(Mathf.Sin(r), Mathf.Cos(r)) * len;
        }

        void OnGUI()
        {
            // Drawn only on Repaint, and only while a screen has been restyled.
            if (!styled || Event.current.type != EventType.Repaint) { return; }
            float a = group ? group.alpha : 1f;
            if (a <= 0.01f) { return; }
            float H = Screen.height, t = Time.unscaledTime;
            // One body unit is 1.2% of screen height, about 13 px at 1080p. The figure is anchored
            // near the bottom-right corner.
            float u = H * 0.012f;
            Vector2 c = new Vector2(Screen.width - H * 0.2f, H - H * 0.13f);
            // The stride phase advances 11 rad/s, so one full stride takes about 0.57 s.
            float g = t * 11f;
            var ink = new Color(1f, 1f, 1f, 0.92f * a);
            GUI.color = ink; GUI.depth = -1000;

            // --- Des rochers qui défilent au niveau du sol (parallaxe).
            for (int i = 0; i < 6; i++)
            {
                // Each rock slides left at 0.25H per second and wraps within a 0.27H strip. The
                // sine fade makes it vanish at both ends of the strip.
                float x = Mathf.Repeat(-t * H * 0.25f + i * H * 0.045f, H * 0.27f);
                GUI.color = new Color(1, 1, 1, 0.35f * a * Mathf.Sin(x / (H * 0.27f) * Mathf.PI));
                GUI.DrawTexture(new Rect(c.x - H * 0.135f + x, c.y + u * 0.6f, H * 0.022f, u * 0.35f),
                    Texture2D.whiteTexture);
            }
            GUI.color = ink;

            // Le bobbing du personnage entier.
            float bob = Mathf.Abs(Mathf.Sin(g)) * u * 0.6f;
            // The hip sits 7.2u up, just under the two 3.7u leg segments, so the feet brush the
            // ground line as the body bobs.
            Vector2 hip = c + new Vector2(0f, -u * 7.2f - bob);
            float th = u * 1.15f;

            // --- Jambes (avant puis arrière).
            for (int s = 0; s < 2; s++)
            {
                // The second leg runs half a cycle behind the first. The knee bends 25 degrees,
                // plus up to 55 more during the back half of the swing.
                float ph = g + s * Mathf.PI;
                float hipA = Mathf.Sin(ph) * 42f;
                float kneeA = hipA - (25f + 55f * Mathf.Max(0f, -Mathf.Cos(ph)));
                GUI.color = s == 0 ? ink : new Color(0.75f, 0.75f, 0.75f, ink.a);
                Limb(Limb(hip, hipA, u * 3.7f, th), kneeA, u * 3.7f, th * 0.9f);
            }
            // --- Torse, tête, et un bras qui brandit le canon.
            GUI.color = ink;
            // At 164 degrees the torso points almost straight up, leaning slightly toward +x.
            float spine = 164f;
            Vector2 shoulder = Limb(hip, spine, u * 4.4f, th * 1.5f);
            var head = new Rect(shoulder.x - u * 1.25f + u * 0.3f, shoulder.y - u * 2.4f, u * 2.5f, u * 2.5f);
            GUI.DrawTexture(head, Disc());
            // Le bras : épaule -> coude -> main, et un canon dépassant en avant.
            Vector2 chest = Vector2.Lerp(hip, shoulder, 0.85f);
            float arm = Mathf.Sin(g) * 6f;
            Vector2 wrist = Limb(Limb(chest, 30f + arm, u * 2f, th * 0.85f), 100f + arm, u * 1.9f, th * 0.75f);
            // Canon : part un peu en arrière de la main, dans l'axe de l'arme.
            float rr = (108f + arm * 0.5f) * Mathf.Deg2Rad;
            // The barrel starts 3.4u behind the wrist and is 7.2u long, so it sticks out 3.8u
            // ahead of the hand.
            Vector2 muzzle = wrist - new Vector2(Mathf.Sin(rr), Mathf.Cos(rr)) * u * 3.4f;
            GUI.color = new Color(0.82f, 0.82f, 0.82f, ink.a);
            Limb(muzzle, 108f + arm * 0.5f, u * 7.2f, u * 0.6f);
            GUI.color = ink;

            // --- Le libellé du loader, à gauche du personnage.
            if (sLoad == null)
            {
                sLoad = new GUIStyle(GUI.skin.label)
                    { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleRight };
            }
            // Size and colour are refreshed every frame because screen height and fade alpha both
            // change.
            sLoad.fontSize = Mathf.RoundToInt(H * 0.03f);
            sLoad.normal.textColor = ink;
            var text = new Rect(c.x - H * 0.62f, c.y - H * 0.05f, H * 0.38f, H * 0.05f);
            GUI.Label(text, WELang.T("LOADING"), sLoad);
            // Des petits points qui pulsent l'un après l'autre.
            for (int i = 0; i < 3; i++)
            {
                // Each dot lags the previous one by 0.9 rad, and its alpha swings between 0.25 and
                // 1.
                float p = Mathf.Clamp01(Mathf.Sin(t * 5f - i * 0.9f) * 0.5f + 0.5f);
                GUI.color = new Color(1, 1, 1, (0.25f + 0.75f * p) * a);
                float ds = H * 0.011f;
                GUI.DrawTexture(new Rect(text.xMax + H * 0.012f + i * ds * 1.9f, text.center.y - ds * 0.5f + H * 0.006f,
                    ds, ds), Disc());
            }
            // Resets the tint so later OnGUI code is not drawn faded.
            GUI.color = Color.white;
        }
        GUIStyle sLoad;
    }
}
