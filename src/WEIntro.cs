/*
 * Shows a full-screen studio intro after the first scene loads and runs WEPreview.Prewarm behind
 * it. Boot builds an overlay canvas with a logo, a progress bar and a rotating tip, then hands it
 * to the Play coroutine. Play fades the logo in, steps the warm-up through Run, and drives the bar
 * from WEPreview.WarmProgress with a time-based fallback. It ends after the warm-up finishes or
 * after 90 seconds, with a minimum screen time and a fade-out. The static Active flag stays true
 * from Boot until the fade ends or the object is destroyed, and EndedAt records when that
 * happened.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class WEIntro : MonoBehaviour
{
    static readonly string[] Tips = {
        "Loading can take a moment: please don't restart the game.",
        "The game is optimised a little more every day.",
        "The Flank mode is removed for now: it is in development.",
        "Support the game: become VIP or buy Bravouanes in the Shop.",
        "Found a bug? Report it on our Discord (check #bug-report first).",
        "Read #announcements and #updates on Discord for all the news.",
        "Customise every piece of your soldier in the Armory.",
        "Tape is free: choose its place and colour for each side.",
        "Link your Discord account to keep your progress safe."
    };
    /// <summary>true while the studio intro still hides the game.</summary>
    public static bool Active { get; private set; }
    /// <summary>
    /// If the object is destroyed before Play reaches its end, Active still drops and EndedAt is
    /// still stamped, but only once.
    /// </summary>
    void OnDestroy()   // close the gate no matter who destroyed it.
    {
        if (Active) { Active = false; EndedAt = Time.unscaledTime; }
    }
    static bool shown;
    static Image bar;
    static Text tipText;

    /// <summary>
    /// Steps the enumerator by hand so that an exception thrown by MoveNext is logged and treated
    /// as the end of the work. The end callback therefore runs on success and on failure alike, so
    /// a failing warm-up cannot leave Play waiting for the full 90 seconds.
    /// </summary>
    static IEnumerator Run(IEnumerator e, System.Action end)
    {
        while (true)
        {
            bool more;
            try { more = e.MoveNext(); }
            catch (System.Exception ex) { Debug.LogWarning("[WE] chargement : " + ex.Message); more = false; }
            if (!more) break;
            yield return e.Current;
        }
        end();
    }
    /// <summary>
    /// The fill width is stored as the bar's anchorMax.x, so this reads back the 0..1 progress. It
    /// returns 1 once the bar is gone.
    /// </summary>
    static float Fill() => bar ? bar.rectTransform.anchorMax.x : 1f;
    static void Fill(float v) { if (bar) bar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(v), 1); }
    /// <summary>
    /// Stays at -100 until the first intro ends.
    /// </summary>
    public static float EndedAt = -100f;

    /// <summary>Intro studio DordaLin : se montre dès le premier écran et pré-charge
    /// le jeu derrière une barre de progression.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Guards against running twice in one session, and skips batch mode entirely.
        if (shown || Application.isBatchMode) return;
        shown = true;
        Active = true;
        var logo = Resources.Load<Texture2D>("dordalin_studio");
        // With no logo resource the intro is skipped and the gate opens at once.
        if (!logo) { Active = false; return; }
        // Qualité d'affichage : ces textures ignorent la limite de mipmaps et sont
        // filtrées en trilinéaire.
        foreach (var n in new[] { "dordalin_studio", "dordalin_menu", "dordalin_notice" })
        {
            // The logo already loaded above is reused rather than loaded a second time.
            var t = n == "dordalin_studio" ? logo : Resources.Load<Texture2D>(n);
            if (t) { t.ignoreMipmapLimit = true; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4; }
        }

        var go = new GameObject("DordaLin studio intro");
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order keeps this overlay above canvases that use lower orders.
        canvas.sortingOrder = 32000;
        go.AddComponent<GraphicRaycaster>();
        var group = go.AddComponent<CanvasGroup>();

        var bg = new GameObject("Black").AddComponent<Image>();
        bg.transform.SetParent(go.transform, false);
        bg.color = Color.black;
        var bgRt = bg.rectTransform;
        bgRt.anchorMin = Vector2.zero;
        bgRt.anchorMax = Vector2.one;
        bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;

        // Image non rognée, proportions d'origine
        var img = new GameObject("Logo").AddComponent<RawImage>();
        img.transform.SetParent(go.transform, false);
        img.texture = logo;
        var imgRt = img.rectTransform;
        imgRt.anchorMin = Vector2.zero;
        imgRt.anchorMax = Vector2.one;
        imgRt.offsetMin = imgRt.offsetMax = Vector2.zero;
        var fit = img.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // Keeps the logo's own shape inside the screen. For example, a 1920×1080 texture gives
        // 1.78.
        fit.aspectRatio = (float)logo.width / logo.height;

        // Barre de chargement
        var track = new GameObject("Bar").AddComponent<Image>();
        track.transform.SetParent(go.transform, false);
        track.color = new Color(1, 1, 1, 0.12f);
        var trackRt = track.rectTransform;
        // The track spans 30% to 70% of the screen width at 7% height and is 8 units tall.
        trackRt.anchorMin = new Vector2(0.3f, 0.07f);
        trackRt.anchorMax = new Vector2(0.7f, 0.07f);
        trackRt.sizeDelta = new Vector2(0, 8); trackRt.anchoredPosition = Vector2.zero;

        bar = new GameObject("Fill").AddComponent<Image>();
        bar.transform.SetParent(track.transform, false);
        bar.color = new Color(0.62f, 0.75f, 0.3f, 1f);
        var fillRt = bar.rectTransform;
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = new Vector2(0, 1);   // la largeur EST la valeur (Fill())
        fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;

        // Astuce défilante
        tipText = new GameObject("Tip").AddComponent<Text>();
        tipText.transform.SetParent(go.transform, false);
        tipText.font = WEUiSkin.Font ? WEUiSkin.Font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        tipText.fontSize = 30; tipText.alignment = TextAnchor.MiddleCenter;
        tipText.color = new Color(1, 1, 1, 0.8f);
        var tipRt = tipText.rectTransform;
        tipRt.anchorMin = new Vector2(0.1f, 0.1f);
        tipRt.anchorMax = new Vector2(0.9f, 0.1f);
        tipRt.sizeDelta = new Vector2(0, 60); tipRt.anchoredPosition = new Vector2(0, 20);

        // The coroutine is hosted on a component of the intro object itself, so Destroy(go) stops
        // it and fires OnDestroy.
        go.AddComponent<WEIntro>().StartCoroutine(Play(go, group, img));
    }

    static IEnumerator Play(GameObject go, CanvasGroup group, RawImage img)
    {
        group.alpha = 1f;
        float t = 0;
        // fondu du logo ; la barre démarre une fois le logo bien visible.
        while (t < 0.6f)
        {
            img.color = new Color(1, 1, 1, t / 0.6f);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        img.color = Color.white;

        // Pré-chargement (WEPreview.Prewarm). La barre et les astuces restent animées
        // pendant tout ce travail ; seul un garde-fou de 90 s — ou la fin du
        // préchauffe — met fin à l'écran.
        float t0 = Time.realtimeSinceStartup;
        bool done = false;
        // Run sets done whether the warm-up completes or throws.
        go.GetComponent<WEIntro>().StartCoroutine(Run(WEPreview.Prewarm(), () => done = true));
        float tipAt = 0;
        // Astuce de départ au hasard
        for (int tip = Random.Range(0, Tips.Length); Time.realtimeSinceStartup - t0 < 90 && !done;)
        {
            // La barre suit le travail réel sans jamais reculer.
            float real = Time.realtimeSinceStartup - t0;
            // Runs from 0 toward 0.97 but never reaches it. For example, at 16 s it gives 0.97 ×
            // (1 − e⁻¹) ≈ 0.61.
            float eased = 0.97f * (1 - Mathf.Exp(-real / 16f));   // filet de temps si aucun progrès n'est déclaré
            float target = Mathf.Max(WEPreview.WarmProgress * 0.95f, eased);
            // The step toward the target is limited to max(0.01, dt × 0.5) per frame. At 60 fps
            // that is 0.01, because 0.0083 is smaller. The outer Max keeps the bar from ever
            // moving backwards.
            Fill(Mathf.Max(Fill(), Mathf.Min(target, Fill() + Mathf.Max(0.01f, Time.unscaledDeltaTime * 0.5f))));
            if (Time.unscaledDeltaTime > 0.25f)   // plus de 250 ms = l'écran a gelé
                Debug.Log("[WE] chargement : écran gelé " + Mathf.RoundToInt(Time.unscaledDeltaTime * 1000)
                          + " ms (étape : " + WEPreview.WarmStage + ")");
            // tipAt starts at 0, so the first tip appears on the first frame. Each tip is then
            // held for 3.5 s, and the modulo wraps the index past the last entry.
            if (Time.realtimeSinceStartup > tipAt)
            {
                tipAt = Time.realtimeSinceStartup + 3.5f;
                if (tipText) tipText.text = WELang.T(Tips[tip % Tips.Length]);
                tip++;
            }
            yield return null;
        }
        // temps MINI = 1.2 s
        while (Time.realtimeSinceStartup - t0 < 1.2f)
        {
            // Fills at 0.4 per second while waiting out the minimum time, but stays capped at 0.95
            // so the final sweep still has room.
            Fill(Mathf.Min(0.95f, Fill() + Time.unscaledDeltaTime * 0.4f));
            yield return null;
        }
        // anime la barre jusqu'en haut
        t = 0;
        while (t < 0.35f)
        {
            // Lerping from the current value each frame gives an eased approach. Because t/0.35
            // stays below 1 inside the loop, the Fill(1f) after it is what guarantees a full bar.
            Fill(Mathf.Lerp(Fill(), 1, t / 0.35f));
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        Fill(1f);
        yield return new WaitForSecondsRealtime(0.3f);

        t = 0;
        while (t < 0.6f)
        {
            group.alpha = 1 - t / 0.6f;
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        // The gate opens only after the fade-out. Clearing Active first lets OnDestroy see it as
        // already closed, so EndedAt is not stamped a second time.
        Active = false; EndedAt = Time.unscaledTime;
        Destroy(go);
    }
}
