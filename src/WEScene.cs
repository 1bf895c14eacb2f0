/*
 * The contents of each scene are built in code. On every sceneLoaded event a new object gets a
 * WEScene whose Kind comes from the scene name, and Awake builds the boot, menu or battle setup
 * for that Kind. The static properties give the two sides' field and base positions for the
 * current map, chosen by its name. Boot shows a black camera, loads prefs and routes onward after
 * a short real time wait. Menu adds a poster, an event system, game state and bunker routing.
 * Battle creates lighting, a camera, the simulation host, base transforms and a battle director.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DordaLin;

/// <summary>
/// Makes its event functions run ahead of components that have a higher execution order.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class WEScene : MonoBehaviour
{
    public enum Kind
    {
        Boot,
        Menu,
        Battle,
    }

    public Kind Scene;

    /// <summary>
    /// These are the half distances along z to each side on Marnivka and Serebryanka.
    /// </summary>
    public const float MarniHalf = 115f;
    public const float SerebHalf = 170f;
    private static bool Strip { get { return DordaLin.WEScenes.CurrentMap == "Andriivka"; } }

    private static bool Hosto { get { return DordaLin.WEScenes.CurrentMap == "Hostomel"; } }

    /// <summary>
    /// Marni also covers Serebryanka, so that map takes the Marni branch with SerebHalf.
    /// </summary>
    private static bool Marni { get { return DordaLin.WEScenes.CurrentMap == "Marnivka" || Sereb; } }

    // Same layout as Marni, with wider extents.
    private static bool Sereb { get { return DordaLin.WEScenes.CurrentMap == "Serebryanka"; } }

    // The shooting range and home bunker.
    private static bool Bunker
    { get { return DordaLin.WEScenes.CurrentMap == "Bunker"; } }

    // Where each map keeps its two sides.
    public static Vector3 FieldUA
    {
        get
        {
            // The first match wins: Bunker, Hostomel, Andriivka, Marnivka or Serebryanka, then a
            // default of ±150 on z. In the Bunker both sides sit at y -200.
            return Bunker ? new Vector3(0f, -200f, -600f)
                : Hosto ? new Vector3(925f, 0f, 0f)
                : Strip ? new Vector3(415.5f, 0f, 0f)
                : Marni ? new Vector3(0f, 0f, Sereb ? -SerebHalf : -MarniHalf)
                : new Vector3(0f, 0f, -150f);
        }
    }

    public static Vector3 FieldRU
    {
        get
        {
            return Bunker ? new Vector3(0f, -200f, 600f)
                : Hosto ? new Vector3(-925f, 0f, 0f)
                : Strip ? new Vector3(-415.5f, 0f, 0f)
                : Marni ? new Vector3(0f, 0f, Sereb ? SerebHalf : MarniHalf)
                : new Vector3(0f, 0f, 150f);
        }
    }

    // The main bases.
    public static Vector3 BaseUA
    {
        get
        {
            // The base matches the field position on Bunker, Marnivka and Serebryanka; it differs
            // on the other maps.
            return Bunker ? new Vector3(0f, -200f, -600f)
                : Hosto ? new Vector3(919f, 0f, 0f)
                : Strip ? new Vector3(409.5f, 0f, 93f)
                : Marni ? new Vector3(0f, 0f, Sereb ? -SerebHalf : -MarniHalf)
                : new Vector3(150f, 0f, -150f);
        }
    }

    public static Vector3 BaseRU
    {
        get
        {
            return Bunker ? new Vector3(0f, -200f, 600f)
                : Hosto ? new Vector3(-919f, 0f, 0f)
                : Strip ? new Vector3(-409.5f, 0f, 18f)
                : Marni ? new Vector3(0f, 0f, Sereb ? SerebHalf : MarniHalf)
                : new Vector3(-150f, 0f, 150f);
        }
    }

    // Each scene gets its WEScene as it loads; the first scene loads after BeforeSceneLoad.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Place() => SceneManager.sceneLoaded += (s, m) => { GameObject o = new GameObject("Scene"); o.SetActive(false);
        // The object starts inactive so Scene is set before Awake runs on SetActive(true);
        // otherwise Awake would read the default, Boot. Names other than the boot and menu scenes
        // become Battle.
        o.AddComponent<WEScene>().Scene = s.name == WEScenes.BootScene ? Kind.Boot : s.name == WEScenes.MenuScene ? Kind.Menu : Kind.Battle; o.SetActive(true); };

    private void Awake()
    {
        switch (Scene)
        {
            case Kind.Boot:
                Boot();
                break;
            case Kind.Menu:
                Menu();
                break;
            default:
                Battle();
                break;
        }
    }

    private static Camera MakeCamera(string name, Vector3 at, Quaternion rot)
    {
        // The MainCamera tag lets Camera.main find it, as WESafeZone does.
        GameObject o = new GameObject(name) { tag = "MainCamera" };
        o.transform.SetPositionAndRotation(at, rot);
        Camera c = o.AddComponent<Camera>();
        c.nearClipPlane = 0.08f;
        c.farClipPlane = 1400.0f;
        o.AddComponent<AudioListener>();
        return c;
    }

    private static void Events()
    {
        // Only one event system.
        if (Object.FindFirstObjectByType<EventSystem>())
        {
            return;
        }
        GameObject o = new GameObject("Event system");
        o.AddComponent<EventSystem>();
        o.AddComponent<StandaloneInputModule>();
    }

    private void Boot()
    {
        // A pure black camera under whatever the next scene puts on top.
        Camera c = MakeCamera("Camera", Vector3.zero, Quaternion.identity);
        c.clearFlags = CameraClearFlags.SolidColor;
        c.backgroundColor = Color.black;
        // Prefs are loaded before any later scene runs.
        WEPrefs.Load();
        StartCoroutine(ToMenu());
    }

    private System.Collections.IEnumerator ToMenu()
    {
        yield return null;
        // Real time through the handoff.
        yield return new WaitForSecondsRealtime(Application.isBatchMode ? 0f : 0.30f);
        // Batch mode skips the cinematic picker, the bunker and the loader.
        if (Application.isBatchMode)
        {
            SceneManager.LoadScene("MainMenu");
        }
        else if (WECine.On)
        {
            WECine.ShowPicker();
        }
        else if (!WEBunker.StartHome())
        {
            WELoader.Load("MainMenu", false);
        }
    }

    private void Menu()
    {
        Camera menu = MakeCamera("Camera", new Vector3(0f, 1.6f, -4f), Quaternion.identity);
        menu.clearFlags = CameraClearFlags.SolidColor;
        // A touch above black.
        menu.backgroundColor = new Color(0.040f, 0.045f, 0.035f);
        Events();

        // A frameless poster laid under everything, cropped to fill.
        Texture2D poster = Resources.Load<Texture2D>("dordalin_menu");
        // The poster is skipped in batch mode or when the resource is missing.
        if (poster && !Application.isBatchMode)
        {
            Canvas pc = WEUi.Canvas(transform, "Menu poster", 10);
            RawImage img = new GameObject("Poster").AddComponent<RawImage>();
            img.transform.SetParent(pc.transform, false);
            img.texture = poster;
            img.raycastTarget = false;
            RectTransform pr = img.rectTransform;
            pr.anchorMin = Vector2.zero;
            pr.anchorMax = Vector2.one;
            pr.offsetMin = pr.offsetMax = Vector2.zero;
            AspectRatioFitter fit = img.gameObject.AddComponent<AspectRatioFitter>();
            // EnvelopeParent covers the whole canvas and keeps the poster's aspect, cropping the
            // overflow; a square poster on a 16:9 screen loses its top and bottom.
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // The float cast avoids integer division of the pixel sizes.
            fit.aspectRatio = (float)poster.width / poster.height;
        }

        new GameObject("Menu").AddComponent<WEGameState>();
        if (!Application.isBatchMode)
        {
            StartCoroutine(BunkerRoute());
        }
    }

    private System.Collections.IEnumerator BunkerRoute()
    {
        yield return null;
        // Routing waits two frames, so the WEGameState made in Menu has already started.
        yield return null;

        // A page requested earlier is opened; otherwise the default route is taken.
        if (WEBunker.MenuPage != WEBunker.Page.Main)
        {
            WEBunker.OpenRequestedPage();
        }
        else
        {
            WEBunker.RouteFromMenu();
        }
    }

    private void Battle()
    {
        Light sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.rotation = Quaternion.Euler(34.0f, 140.0f, 0);
        sun.intensity = 1.15f;
        sun.color = new Color(1f, 0.95f, 0.86f);
        sun.shadows = LightShadows.Soft;
        sun.shadowStrength = 0.8f;
        // This registers the light as the scene's sun for rendering.
        RenderSettings.sun = sun;

        // The view camera, placed above the Ukrainian base.
        Camera view = MakeCamera("Battle camera", BaseUA + new Vector3(0, 14, -14),
            Quaternion.Euler(30, 0, 0));

        // The walkable area object is placed at y -8.
        new GameObject("Walkable area").AddComponent<WENavArea>().transform.position
            = new Vector3(0, -8, 0);

        GameObject sim = new GameObject("Simulation");
        WECombat combat = sim.AddComponent<WECombat>();
        combat.View = view;
        // The combat host starts with input switched off.
        combat.AcceptInput = false;

        Transform bases = new GameObject("Bases").transform;
        Transform ua = new GameObject("Ukraine base").transform;
        ua.SetParent(bases, false);
        ua.position = BaseUA;
        Transform ru = new GameObject("Russia base").transform;
        ru.SetParent(bases, false);
        // The base transforms take the current map's BaseUA and BaseRU.
        ru.position = BaseRU;

        GameObject director = new GameObject("Battle director");
        // The director stays inactive until Host, Teams, SoldierPrefab and WESky are set, so its
        // components wake fully configured at the SetActive(true) below.
        director.SetActive(false);
        WEBattle b = director.AddComponent<WEBattle>();
        b.Host = combat;
        b.Teams = new WEBattle.TeamSetup[]
        {
            new WEBattle.TeamSetup
            {
                // Team index 0 uses the UA colour and base, index 1 the RU ones, matching the 0
                // and 1 teams that WESafeZone checks.
                Name = WEFactions.TeamNames[0],
                Color = WEUiSkin.UA,
                Base = ua,
                Attack = true,
            },
            new WEBattle.TeamSetup
            {
                Name = WEFactions.TeamNames[1],
                Color = WEUiSkin.RU,
                Base = ru,
                Attack = true,
            },
        };
        b.SoldierPrefab = WESoldierTemplate.Template;
        director.AddComponent<WESky>();
        director.SetActive(true);
    }
}
