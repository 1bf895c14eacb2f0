/*
 * Runs a full-screen IMGUI shop where the player browses the WEBravo catalogue by category, buys
 * and equips items for each side, fits weapon attachments, dresses the soldier and views stats.
 * One persistent instance is created by Open and drawn by OnGUI on a virtual canvas 1080 units
 * high. OnGUI picks one of four screens in order (stats, hub, weapon setup, category view) from
 * the stats, hub, setup and cat fields. Weapons, drones and gear are built on a hidden stage far
 * below the world and filmed into a RenderTexture by a camera that sees only layer 30, while
 * soldiers are drawn through WEPreview. OnGUI stores each scrollable or rotatable area in screen
 * pixels so Update can turn touch and mouse drags into scrolling or rotation, and Update frees the
 * stage once 0.4 s pass without a preview being drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DordaLin;

/// <summary>
/// Bunker in full screen: everything that can also be bought in the boutique,
/// with a live preview of the weapon. Rifles, uniforms, equipment and drones.
/// </summary>
public class WEArmory : MonoBehaviour
{
    static string[] Cats = { "RIFLES", "UNIFORMS", "EQUIPMENT", "DRONES" };
    /// <summary>
    /// Single instance, created by Open and kept across scene loads; every static entry point goes
    /// through it.
    /// </summary>
    static WEArmory inst;
    /// <summary>
    /// Master switch: while false OnGUI draws nothing and Update skips its open-only work.
    /// </summary>
    bool open;
    GameObject blocker;
    string cat = "RIFLES";
    /// <summary>
    /// Item highlighted in the category list; cleared on side and category changes so OnGUI picks
    /// the first listed item again.
    /// </summary>
    WEBravo.Item sel;
    Vector2 scroll;
    string msg = "";
    float msgUntil;
    /// <summary>
    /// When true and no setup is active, OnGUI shows the hub with its four section cards instead of
    /// an item list.
    /// </summary>
    bool hub = true;
    bool stats;
    /// <summary>
    /// Set only by OpenAt; makes BACK and the header button close the armoury instead of returning
    /// to the hub.
    /// </summary>
    bool direct;
    /// <summary>
    /// Side index, 0 or 1, since it indexes WEFactions.TeamNames and TeamColors and the two sides
    /// in browse.
    /// </summary>
    int team;
    /// <summary>
    /// Weapon id whose attachment panel is shown; non-null overrides both the hub and the list
    /// screen.
    /// </summary>
    string setup;
    string adminCode = "";
    string adminAmount = "1000";
    /// <summary>
    /// adminTaps counts taps on the title and adminTapAt holds the time of the last one; see the
    /// title button in OnGUI.
    /// </summary>
    int adminTaps;
    float adminTapAt;

    /// <summary>True while the armoury is shown.</summary>
    public static bool IsOpen { get { return inst && inst.open; } }

    /// <summary>Opens the armoury straight on one category for one side.</summary>
    public static void OpenAt(int t, string c)
    {
        // Open must run first: it creates inst and resets hub, setup, stats and direct, which the
        // lines below then override.
        Open();
        // Clamped so any caller value lands on a valid side, e.g. 5 becomes 1 and -2 becomes 0.
        inst.team = Mathf.Clamp(t, 0, 1);
        inst.hub = false; inst.cat = c;
        inst.setup = null; inst.sel = null;
        inst.direct = true; inst.scroll = Vector2.zero;
    }

    public static void Open()
    {
        // The GameObject and component are made once; later calls reuse inst and only reset its
        // view state.
        if (!inst)
        {
            var go = new GameObject("DordaLin Armory");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEArmory>();
        }
        inst.open = true;
        // Each Open lands on the hub with no weapon setup or stats page, whatever was shown when
        // it was last closed.
        inst.hub = true; inst.setup = null; inst.stats = false; inst.direct = false;
        inst.Blocker(true);
        // Starts WEPreview's warm-up as a coroutine on this component when the preview isn't warm
        // yet.
        if (!WEPreview.Warm) inst.StartCoroutine(WEPreview.Prewarm());
        // A sound failure is swallowed so it can't stop the armoury from opening.
        try { WEUiSound.Open(); } catch { }
    }

    /// <summary>Test harness.</summary>
    public static void TestOpen(int t, string c, string item, string slot, float yaw)
    {
        Open();
        inst.team = t;
        // The pseudo-category HUB opens the hub and leaves cat on RIFLES.
        inst.hub = c == "HUB"; inst.cat = c == "HUB" ? "RIFLES" : c;
        inst.setup = null; inst.soldierYaw = yaw;
        // An id that isn't in the catalogue leaves sel null, and the list screen then falls back
        // to its first item.
        inst.sel = item != null ? WEBravo.Catalog.Find(i => i.Id == item) : null;
        // A null slot keeps the current character slot; SoldierView replaces an unknown one with
        // the first slot.
        if (slot != null) inst.soldierCat = slot;
    }

    public static void TestClose()
    {
        // Does nothing when the armoury was never opened.
        if (inst) inst.Close();
    }

    void Close()
    {
        // Hides the armoury but keeps inst, the styles and the stage; the stage is freed later by
        // Update after 0.4 s without a draw.
        open = false;
        setup = null;
        Blocker(false);
        // Puts the shared preview back to the yaw and zoom the list screen also uses, and drops
        // any try-on in progress so it doesn't outlive the armoury.
        WEPreview.Yaw = float.NaN;
        WEPreview.Zoom = 1f;
        WELook.TryKey = null; WELook.TryVal = -1;
    }

    /// <summary>
    /// Full-screen overlay canvas at sort order 900 with a raycaster and a stretched 60% black
    /// image, so uGUI pointer events under the armoury land on the shade instead of the game's UI;
    /// built once, then only shown or hidden.
    /// </summary>
    void Blocker(bool on)
    {
        if (on && !blocker)
        {
            blocker = new GameObject("Armory input blocker");
            DontDestroyOnLoad(blocker);
            var c = blocker.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 900;
            blocker.AddComponent<GraphicRaycaster>();
            var img = new GameObject("Shade").AddComponent<Image>();
            img.transform.SetParent(blocker.transform, false);
            img.color = new Color(0, 0, 0, 0.6f);
            // Anchors 0..1 with zero offsets stretch the shade over the whole canvas at any
            // resolution.
            var r = img.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
        }
        // Guarded because Blocker(false) can run before any blocker exists.
        if (blocker) blocker.SetActive(on);
    }

    /// <summary>
    /// Makes a 1x1 texture of one colour for style backgrounds; HideAndDontSave keeps it out of the
    /// hierarchy and out of unused-asset unloading, so the styles keep their backgrounds across
    /// scenes.
    /// </summary>
    static Texture2D Tex(Color c)
    {
        var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply();
        t.hideFlags = HideFlags.HideAndDontSave; return t;
    }

    GUIStyle sPanel, sTitle, sLabel, sSmall, sBtn, sAccent, sTab, sTabOn, sRow, sRowOn, sGold, sGoldL, sGoldR, sSmallR;

    void Styles()
    {
        // Styles are built lazily inside OnGUI on the first draw, with sPanel as the built marker,
        // and then reused for the life of the instance.
        if (sPanel != null) return;
        // If the skin font can't be read, f stays null and the styles fall back to the default GUI
        // font.
        Font f = null; try { f = WEUiSkin.FontBold; } catch { }
        sPanel = new GUIStyle { normal = { background = Tex(new Color(0.06f, 0.07f, 0.06f, 0.97f)) }, padding = new RectOffset(28, 28, 20, 20) };
        sTitle = new GUIStyle { font = f, fontSize = 44, fontStyle = WEUiSkin.BoldStyle, normal = { textColor = Color.white } };
        sGold = new GUIStyle(sTitle) { fontSize = 34, alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.86f, 0.9f, 0.5f) } };
        sLabel = new GUIStyle { font = f, fontSize = 26, fontStyle = WEUiSkin.BoldStyle, normal = { textColor = Color.white }, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        sSmall = new GUIStyle { font = f, fontSize = 21, normal = { textColor = new Color(0.72f, 0.74f, 0.7f) }, wordWrap = true };
        sSmallR = new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight, wordWrap = false };
        sGoldL = new GUIStyle { font = f, fontSize = 26, fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.86f, 0.9f, 0.5f) } };
        sGoldR = new GUIStyle(sGoldL) { alignment = TextAnchor.MiddleRight };
        sBtn = new GUIStyle { font = f, fontSize = 26, fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter, normal = { background = Tex(new Color(0.16f, 0.185f, 0.14f)), textColor = Color.white }, active = { background = Tex(new Color(0.30f, 0.32f, 0.30f)), textColor = Color.white } };
        // Copies sBtn, pressed look included, and swaps only the normal background to the accent
        // colour with black text.
        sAccent = new GUIStyle(sBtn) { normal = { background = Tex(WEUi.Accent), textColor = Color.black } };
        sTab = new GUIStyle(sBtn) { fontSize = 22 };
        sTabOn = new GUIStyle(sTab) { normal = { background = Tex(new Color(0.30f, 0.37f, 0.14f)), textColor = Color.white } };
        sRow = new GUIStyle(sBtn) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(18, 18, 6, 6), fontSize = 23 };
        sRowOn = new GUIStyle(sRow) { normal = { background = Tex(new Color(0.23f, 0.29f, 0.12f)), textColor = Color.white } };
    }

    void Update()
    {
        // Closes by itself when the bunker isn't active and the player is in battle or the network
        // state is anything but offline.
        if (open && !WEBunker.On && (WENet.InBattle || WENet.State != WEState.Offline)) Close();
        // lastDraw is stamped by every screen that draws a preview, so 0.4 s without one (armoury
        // closed, or a screen with no 3D view) frees the stage, the RenderTexture and the cached
        // model; ShowWeapon rebuilds them on demand.
        if (Time.unscaledTime - lastDraw >= 0.4f && stage)
        {
            UnityEngine.Object.Destroy(stage); stage = null; gun = null; shown = null;
            // Releasing before destroying returns the texture's GPU memory at once; rt null makes
            // ShowWeapon create a new one.
            if (rt) { rt.Release(); UnityEngine.Object.Destroy(rt); rt = null; }
        }
        // Touch positions count y from the bottom of the screen while IMGUI rects count from the
        // top, hence the flip; the delta is rescaled to the 1080-unit canvas, e.g. a 40 px drag on
        // a 2160 px tall screen scrolls 20 units. Only a lower bound of 0 is applied here.
        for (int i = 0; i < WETouch.touchCount; i++)
        {
            var t = WETouch.GetTouch(i);
            if (t.phase != TouchPhase.Moved) continue;
            if (listRect.Contains(new Vector2(t.position.x, Screen.height - t.position.y)))
                scroll.y = Mathf.Max(0f, scroll.y + t.deltaPosition.y * (1080f / Screen.height));
        }
        // the boutique lists scroll with a finger drag
        for (int i = 0; i < WETouch.touchCount; i++)
        {
            var t = WETouch.GetTouch(i);
            // Only the character screen has these two panels; each touch is tested first against
            // the slot list and then against the option list.
            if (t.phase != TouchPhase.Moved || !open || cat != "UNIFORMS") continue;
            Vector2 gp = new Vector2(t.position.x, Screen.height - t.position.y);
            float dy = t.deltaPosition.y * (1080f / Screen.height);
            if (catScreen.Contains(gp)) catScroll.y = Mathf.Max(0f, catScroll.y + dy);
            else if (optScreen.Contains(gp)) optScroll.y = Mathf.Max(0f, optScroll.y + dy);
        }
        // Soldier turning is live on the hub and character screens but not while a weapon setup is
        // open: each touch pixel moved sideways turns 0.4 degrees, a held mouse 8 degrees per unit
        // of Mouse X.
        if (open && (cat == "UNIFORMS" || hub) && setup == null)
        {
            for (int i = 0; i < WETouch.touchCount; i++)
            {
                var t = WETouch.GetTouch(i);
                if (t.phase != TouchPhase.Moved) continue;
                if (soldierRect.Contains(new Vector2(t.position.x, Screen.height - t.position.y)))
                    soldierYaw -= t.deltaPosition.x * 0.4f;
            }
            if (WETouch.GetMouseButton(0) && soldierRect.Contains(new Vector2(WETouch.mousePosition.x, Screen.height - WETouch.mousePosition.y)))
                soldierYaw -= WETouch.GetAxis("Mouse X") * 8f;
        }
        // gun exists only after ShowWeapon has run and until Update frees the stage.
        if (gun)
        {
            // a drag in the 3D view turns the piece, otherwise it turns slowly by itself
            bool drag = false;
            for (int i = 0; i < WETouch.touchCount; i++)
            {
                var t = WETouch.GetTouch(i);
                if (t.phase != TouchPhase.Moved || !viewRect.Contains(new Vector2(t.position.x, Screen.height - t.position.y))) continue;
                // Sideways drag spins and vertical drag tilts; pitch stays between -40 and 50
                // degrees so the piece can't flip over.
                yaw -= t.deltaPosition.x * 0.35f; pitch = Mathf.Clamp(pitch + t.deltaPosition.y * 0.2f, -40f, 50f);
                drag = true;
            }
            // The mouse is read only when no touch dragged inside the view this frame.
            if (!drag && WETouch.GetMouseButton(0) && viewRect.Contains(new Vector2(WETouch.mousePosition.x, Screen.height - WETouch.mousePosition.y)))
            {
                yaw -= WETouch.GetAxis("Mouse X") * 6f; drag = true;  // sur PC
            }
            // Idle spin uses unscaled time so it keeps going while the game is paused: 18 degrees
            // a second, a full turn every 20 s.
            if (!drag) yaw += Time.unscaledDeltaTime * 18f;
            // Rotation is rebuilt from yaw and pitch each frame rather than accumulated on the
            // transform.
            gun.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
        }
    }

    /// <summary>
    /// stage holds the preview camera, its lights and the current gun; Update drops them all
    /// together.
    /// </summary>
    GameObject stage, gun;
    Camera cam;
    RenderTexture rt;
    /// <summary>
    /// ModKey of the model now on the stage; set to null to force ShowWeapon to rebuild.
    /// </summary>
    string shown;
    float lastDraw;
    /// <summary>
    /// Kept between pieces, so a newly shown weapon starts at the angle the last one was left at.
    /// </summary>
    float yaw = 30f, pitch = 8f;
    /// <summary>
    /// Screen-pixel rects written by OnGUI and read by Update for its drag hit tests.
    /// </summary>
    Rect viewRect, listRect;

    // what the armoury shows: the weapon plus its fitted extras (silencer, sights…)
    static string ModKey(string wid)
    {
        // commande : clé sur les accessoires éventuellement posés
        if (wid.StartsWith("drone:") || wid == "jammer" || wid == "phone" || wid == "pack" || wid == "nvg") return wid;
        // Appends one letter per fitted attachment in a fixed order, so the key changes whenever
        // an attachment is mounted or removed, e.g. a weapon with s and o fitted gives "id|so" and
        // with none "id|". Drones and the four gear ids take no attachments and keep their id as
        // the key.
        return wid + "|" + (WEMods.Has(wid, 's') ? "s" : "") + (WEMods.Has(wid, 'r') ? "r" : "") + (WEMods.Has(wid, 'o') ? "o" : "") + (WEMods.Has(wid, 'h') ? "h" : "")
            + (WEMods.Has(wid, 'q') ? "q" : "") + (WEMods.Has(wid, 'l') ? "l" : "") + (WEMods.Has(wid, 'a') ? "a" : "") + (WEMods.Has(wid, 'g') ? "g" : "")
            + (WEMods.Has(wid, 'b') ? "b" : "") + (WEMods.Has(wid, 'i') ? "i" : "") + (WEMods.Has(wid, 'k') ? "k" : "") + (WEMods.Has(wid, 'p') ? "p" : "") + (WEMods.Has(wid, 'c') ? "c" : "");
    }

    /// <summary>
    /// Builds the model for a weapon, drone or gear id on the hidden stage, creating stage, camera,
    /// RenderTexture and lights the first time; it returns at once when the same key is already
    /// built, so OnGUI can call it every frame.
    /// </summary>
    void ShowWeapon(string wid)
    {
        string key = ModKey(wid);
        if (shown == key && gun) return;
        // Recorded before building: if the build fails or the id is unknown, later frames see the
        // same key and don't retry.
        shown = key;
        if (!stage)
        {
            stage = new GameObject("WE armory stage");
            DontDestroyOnLoad(stage);
            // The stage sits 950 units below the origin, away from the game's scene.
            stage.transform.position = new Vector3(0, -950, 0);   // hors de vue
            // 960x540 matches the 16:9 letterbox OnGUI draws; 16-bit depth buffer and 2x MSAA.
            rt = new RenderTexture(960, 540, 16) { antiAliasing = 2 };
            cam = new GameObject("Armory camera").AddComponent<Camera>();
            cam.transform.SetParent(stage.transform, false);
            // Camera 1.6 units in front of the stage centre, facing along +z at the gun, with a
            // 0.05..8 clip range that only covers the stage.
            cam.transform.localPosition = new Vector3(0f, 0.05f, -1.6f);
            cam.fieldOfView = 32f; cam.nearClipPlane = 0.05f; cam.farClipPlane = 8f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.10f, 0.11f, 0.10f);
            cam.cullingMask = 1 << 30;   // layer 30: no interference with the game
            cam.targetTexture = rt;
            // Three point lights, front right, front left and behind, limited to layer 30 so they
            // light only the preview.
            Vector3[] light = { new Vector3(1.2f, 1.4f, -1.4f), new Vector3(-1.5f, 0.4f, -0.8f), new Vector3(0f, 1f, 1.5f) };
            foreach (var lp in light)
            {
                var l = new GameObject("Armory light").AddComponent<Light>();
                l.transform.SetParent(stage.transform, false);
                l.transform.localPosition = lp;
                l.type = LightType.Point; l.range = 6f; l.intensity = 1.6f;
                l.cullingMask = 1 << 30;
            }
        }
        // The previous model is destroyed and a fresh parent made; Update rotates gun while
        // framing offsets go on its model child.
        if (gun) Destroy(gun);
        gun = new GameObject("Armory weapon");
        gun.transform.SetParent(stage.transform, false);
        var model = new GameObject("model").transform;
        model.SetParent(gun.transform, false);
        if (wid.StartsWith("drone:"))
        {
            // The characters after the six-character prefix "drone:" are parsed as the drone
            // index; a non-numeric suffix throws FormatException here.
            WEDrones.DroneModel(model, int.Parse(wid.Substring(6)));
        }
        else if (wid == "jammer")
        {
            WEDrones.JammerPack(model);
        }
        else if (wid == "phone")
        {
            WEPhone.Model(model);
        }
        else if (wid == "pack")
        {
            // Uses the skin's backpack preview for the current side when it reports success,
            // otherwise the built-in pack model.
            if (!WESkin.PackPreview(model, team)) WEMods.PackModel(model);
        }
        else if (wid == "nvg")
        {
            // the addon NVG when installed, otherwise the DordaLin head-mounted pair
            if (!WESkin.NvgPreview(model)) WENvg.Model(model);
        }
        else
        {
            var def = WEWeaponList.Get(wid);
            // the RPG-7 comes from its own kit, with its round
            var kit = wid == "rpg7" ? Resources.Load<WEWeaponKit>("DordaLin/Weapons/rpg7we") : null;
            // Only rpg7 loads a kit from Resources, and its round mesh is added at the kit's
            // RoundPosition; errors are logged and the build carries on with whatever was made.
            if (kit)
            {
                try { WEWeaponModel.Build(model, kit); if (kit.Round) { var rg = new GameObject("Grenade"); rg.transform.SetParent(model, false); rg.transform.localPosition = kit.RoundPosition; rg.AddComponent<MeshFilter>().sharedMesh = kit.Round; rg.AddComponent<MeshRenderer>().sharedMaterials = kit.RoundMaterials; } }
                catch (Exception e) { Debug.LogWarning("[WE] armurerie RPG-7 : " + e.Message); }
            }
            // Nothing to build when the id is neither in the weapon list nor rpg7; gun stays as an
            // empty object.
            if (def == null && kit == null) return;
            // the measured model kit when there is one, otherwise the default build
            if (!kit) try
            {
                // def.Kit is used only when marked Measured, otherwise Build gets no kit; failures
                // are swallowed and the attachment step still runs.
                if (def.Kit && def.Kit.Measured) WEWeaponModel.Build(model, def.Kit);
                else WEWeaponModel.Build(model, null, null);
            }
            catch { }
            if (def != null) try
            {
                // Flags are read from WEMods; the last argument is true when the rail c or the
                // optic a or i is fitted, per the trailing note.
                WEMods.Dress(model, def, WEMods.Has(wid, 's'), WEMods.Has(wid, 'r'), WEMods.Has(wid, 'o'),
                    WEMods.Has(wid, 'l'), WEMods.Has(wid, 'l'), WEMods.Has(wid, 'h'), WEMods.Has(wid, 'q'),
                    WEMods.Has(wid, 'c') || WEMods.Has(wid, 'a') || WEMods.Has(wid, 'i'));   // l'optique se monte sur le rail
                // ACOG, grip, muzzle brake, REAP-IR, 1P29 and Aimpoint
                WEMods.DressExtra(model, def, WEMods.Has(wid, 'a'), WEMods.Has(wid, 'g'), WEMods.Has(wid, 'b'),
                    WEMods.Has(wid, 'i'), WEMods.Has(wid, 'p'), WEMods.Has(wid, 'k'));
            }
            catch (Exception e) { Debug.LogWarning("[WE] accessoires : " + e.Message); }
        }
        // cadrage à partir des renderers réels
        var rs = model.GetComponentsInChildren<Renderer>(true);
        // Frames the renderers actually built: the combined bounds are centred on the gun pivot
        // and the longest side is scaled to 0.9 units, e.g. a model 1.8 units long gets scale 0.5.
        // Sizes of 0.01 or less keep scale 1, and with no renderers the model stays as built.
        if (rs.Length > 0)
        {
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // World-space shift that moves the bounds centre onto the gun origin, the point Update
            // rotates around.
            model.position -= (b.center - gun.transform.position);
            float mx = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            if (mx > 0.01f) gun.transform.localScale = Vector3.one * (0.9f / mx);
        }
        // everything must render on the preview camera only, not in the game
        foreach (var t in gun.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = 30;
    }

    /// <summary>
    /// Lists the catalogue entries of the current category; uniforms only for the current side, and
    /// rifles only when they carry no weapon id or WEBravo.ForTeam accepts that weapon for the
    /// side. Other categories aren't filtered by side.
    /// </summary>
    List<WEBravo.Item> Items()
    {
        return WEBravo.Catalog.FindAll(i => i.Cat == cat
            && (i.Cat != "UNIFORMS" || i.Team == team)
            && (i.Cat != "RIFLES" || string.IsNullOrEmpty(i.Weapon) || WEBravo.ForTeam(i.Weapon, team)));
    }

    void OnGUI()
    {
        // Everything below is skipped while closed, the style build included.
        if (!open) return;
        Styles();
        // Negative depth draws this GUI over OnGUI calls with a higher depth.
        GUI.depth = -120;
        // Layout uses a canvas 1080 units high whose width follows the aspect ratio, e.g. a
        // 2400x1080 screen gives scale 1 and vw 2400, a 1280x720 screen scale 0.667 and vw 1920.
        float scale = Screen.height / 1080f;
        float vw = Screen.width / scale, vh = 1080f;
        // Every exit path below restores this matrix before returning.
        Matrix4x4 old = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));

        // The panel is at most 1820 units wide, centred, with at least 20 units of margin each
        // side; on a 1920-wide canvas it starts at x 50.
        Rect panel = new Rect(Mathf.Max(20f, (vw - 1820f) / 2f), 24f, Mathf.Min(1820f, vw - 40f), vh - 48f);
        GUI.Box(panel, GUIContent.none, sPanel);
        float x = panel.x + 28f, y = panel.y + 20f, w = panel.width - 56f;
        GUI.Label(new Rect(x, y, 300f, 60f), WELang.T("ARMORY"), sTitle);
        // 5 taps on the title open the admin console (code required)
        WETap.Button(new Rect(x, y, 260f, 60f), "", new GUIStyle(), () =>
        {
            // A gap over 3 s since the previous tap restarts the count, so five taps must each
            // follow the last within 3 s; the fifth toggles the admin panel and resets the count.
            if (Time.unscaledTime - adminTapAt > 3f) adminTaps = 0;
            adminTapAt = Time.unscaledTime;
            if (++adminTaps >= 5) { adminTaps = 0; adminOpen = !adminOpen; }
        });
        for (int i = 0; i < 2; i++)
        {
            // Copies i so each lambda keeps its own side.
            int tt = i;
            Rect tb = new Rect(x + 300f + i * 250f, y + 4f, 240f, 54f);
            var c0 = GUI.color;
            GUI.color = (i == team ? WEFactions.TeamColors[i] : new Color(0.6f, 0.6f, 0.6f));
            // Switching side on the character screen clears sel, as the uniform list depends on
            // the side.
            WETap.Button(tb, WEFactions.TeamNames[i] + " LOADOUT", i == team ? sTabOn : sTab, () => { team = tt; if (cat == "UNIFORMS") sel = null; });
            GUI.color = c0;
        }
        // N0 with commas swapped for spaces, e.g. 12345 shows as "12 345" under a culture that
        // groups with commas.
        GUI.Label(new Rect(x + w - 700f, y, 700f, 60f), WEBravo.Balance.ToString("N0").Replace(",", " ") + " BRV  ·  Bravouanes", sGold);
        y += 74f;
        GUI.Label(new Rect(x, y, w, 34f), WELang.T("Earn Bravouanes in battle: kill +") + 25 + ", vehicle +"
            + 100 + ", point captured +" + 50
            + ". What you unlock is available in the lobby and at the crates.", sSmall);
        y += 50f;

        // Screen order: stats first, then the hub unless a setup is open, then weapon setup, then
        // the category view; each branch draws its own BACK button and returns.
        if (stats)
        {
            StatsView(new Rect(x, y, w, panel.yMax - y - 110f));
            // From the stats page BACK closes the armoury outright.
            WETap.Button(new Rect(x, panel.yMax - 96f, 260f, 72f), "BACK", sBtn, Close);
            GUI.matrix = old; return;
        }

        if (hub && setup == null)
        {
            HubView(new Rect(x, y, w, panel.yMax - y - 110f), scale);
            WETap.Button(new Rect(x, panel.yMax - 96f, 260f, 72f), "BACK", sBtn, Close);
            GUI.matrix = old; return;
        }

        if (setup != null)
        {
            SetupView(new Rect(x, y, w, panel.yMax - y - 120f), scale);
            // BACK from setup only clears setup, which brings back the list of the current
            // category.
            WETap.Button(new Rect(x, panel.yMax - 96f, 260f, 72f), "BACK", sBtn, () => { setup = null; });
            GUI.matrix = old; return;
        }

        // purchase room: drag to turn the piece, list to change it
        string title = cat == "UNIFORMS" ? "CHARACTER" : cat == "RIFLES" ? "LOADOUT" : cat;
        string sub = cat == "UNIFORMS" ? "Uniform · helmet · vest · camo"
            : cat == "RIFLES" ? "Weapons · sights · attachments"
            : cat == "EQUIPMENT" ? "Grenades · night vision · backpack · phone"
            : "FPV · fibre · grenade dropper · jammer";
        // en-tête style RV30 : bandeau sombre, filet vert à gauche, couleur de l'équipe à droite
        Rect head = new Rect(x, y, w, 62f);
        Color cc = GUI.color;
        GUI.color = new Color(0.1f, 0.12f, 0.09f, 0.9f);
        GUI.DrawTexture(head, Texture2D.whiteTexture);
        GUI.color = WEUi.Accent;
        GUI.DrawTexture(new Rect(head.x, head.y, 8f, head.height), Texture2D.whiteTexture);
        GUI.color = WEFactions.TeamColors[team];
        GUI.DrawTexture(new Rect(head.xMax - 8f, head.y, 8f, head.height), Texture2D.whiteTexture);
        GUI.color = cc;
        // Goes back to the hub, or closes the armoury when it was opened straight on a category.
        WETap.Button(new Rect(head.x + 16f, head.y + 4f, 200f, 54f), direct ? "‹  BUNKER" : "‹  ARMORY", sTab, ToHub);
        GUI.Label(new Rect(head.x + 236f, head.y, 360f, head.height), WELang.T(title), sLabel);
        GUI.Label(new Rect(head.x + 520f, head.y, w - 900f, head.height), WELang.T(sub), sSmall);
        GUI.Label(new Rect(head.xMax - 360f, head.y, 340f, head.height), "▸ " + WEFactions.TeamNames[team], sGoldR ?? sSmall);
        y += 80f;

        // The character category has its own three-panel layout and no item list.
        if (cat == "UNIFORMS")
        {
            SoldierView(new Rect(x, y, w, panel.yMax - y - 110f), scale);
            WETap.Button(new Rect(x, panel.yMax - 96f, 260f, 72f), "BACK", sBtn, ToHub);
            GUI.matrix = old; return;
        }
        // Outside the soldier screens the shared preview's yaw and zoom go back to the values
        // Close sets.
        WEPreview.Yaw = float.NaN; WEPreview.Zoom = 1f;
        var items = Items();
        // Falls back to the first item when nothing is chosen or the choice belongs to another
        // category; with an empty list sel stays null and no detail is drawn.
        if (sel == null || sel.Cat != cat) sel = items.Count > 0 ? items[0] : null;
        float LW = w * 0.4f;
        const float RowH = 76f;
        float avail = panel.yMax - y - 120f;
        Rect listR = new Rect(x, y, LW, avail);
        // Screen-pixel copy for Update's touch scroll and for ButtonScreen's clip test.
        listRect = new Rect(listR.x * scale, listR.y * scale, listR.width * scale, listR.height * scale);
        // Content height is one 76-unit row plus an 8-unit gap per item, so 10 items scroll over
        // 840 units.
        scroll = GUI.BeginScrollView(listR, scroll, new Rect(0, 0, LW - 24, items.Count * (RowH + 8)));
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            bool owned = WEBravo.Owns(it.Id);
            // EQUIPPED takes precedence over OWNED, which takes precedence over the price.
            string price = WEBravo.IsEquipped(it, team) ? "EQUIPPED" : owned ? "OWNED" : WEBravo.PriceLabel(it);
            Rect r = new Rect(0, i * (RowH + 8), LW - 24, RowH);
            var cap = it;
            // The row in screen pixels, moved by the scroll offset, so taps are matched against
            // where the row is drawn now.
            Rect row = new Rect((listR.x + r.x - scroll.x) * scale, (listR.y + r.y - scroll.y) * scale, r.width * scale, r.height * scale);
            // cap is copied per row so each tap selects its own item.
            WETap.ButtonScreen(r, row, listRect, it.Name, it == sel ? sRowOn : sRow, () => sel = cap);
            GUI.Label(new Rect(r.xMax - 220f, r.y, 200f, RowH), price, owned ? sSmall : sLabel);
        }
        GUI.EndScrollView();
        // The preview leaves 150 units below it for the name, the buy or equip button and the
        // message.
        Rect view = new Rect(x + LW + 30f, y, w - LW - 30f, avail - 150f);
        // en pixels écran, pour le glisser dans Update
        viewRect = new Rect(view.x * scale, view.y * scale, view.width * scale, view.height * scale);
        GUI.color = new Color(0.10f, 0.11f, 0.10f, 1f);
        GUI.DrawTexture(view, Texture2D.whiteTexture);
        GUI.color = Color.white;
        if (sel != null)
        {
            // Stamps the draw time that keeps Update from freeing the stage.
            lastDraw = Time.unscaledTime;
            if (sel.Weapon != null)
            {
                ShowWeapon(sel.Weapon);
                // Drawn only in the Repaint event, fitted at 16:9 and centred, e.g. a 1000x700
                // view gets a 1000x562.5 image.
                if (rt && Event.current.type == EventType.Repaint)
                {
                    // 16:9, centrée dans la vue
                    float ih = view.height, iw = ih * 16f / 9f;
                    if (iw > view.width) { iw = view.width; ih = iw * 9f / 16f; }
                    GUI.DrawTexture(new Rect(view.x + (view.width - iw) * 0.5f, view.y + (view.height - ih) * 0.5f, iw, ih), rt);
                }
                GUI.Label(new Rect(view.x + 16f, view.yMax - 40f, view.width, 34f), WELang.T("Drag to turn the weapon"), sSmall);
                // les boutiques d'accessoires s'ouvrent depuis la vue 3D
                if (sel.Id.StartsWith("w:") && WEBravo.Owns(sel.Id))
                {
                    // Only owned catalogue weapons (ids starting with w:) get the setup button;
                    // wid is copied so the lambda keeps this weapon, and clearing shown makes
                    // ShowWeapon rebuild for the setup screen.
                    string wid = sel.Weapon;
                    WETap.Button(new Rect(view.xMax - 330f, view.y + 16f, 310f, 72f), "SETUP WEAPON", sAccent, () =>
                    {
                        // same 3D scene for the equip panel
                        setup = wid; shown = null;
                    });
                }
            }
            else if (sel.Team >= 0)
            {
                // uniform / gear for the side, shown on a posed soldier
                int eu = WEBravo.EquippedUniform(sel.Team);
                // Packs Squad+1 into both the low and high four bits, e.g. Squad 1 gives 2 | 32 =
                // 34, and pv and pn take Squad+1. Helmet items replace ph and pv with the side's
                // equipped uniform and vest, vest items replace ph and pn with the equipped
                // uniform and helmet; the value not replaced keeps Squad+1.
                int ph = sel.Squad + 1 | (sel.Squad + 1) << 4, pv = sel.Squad + 1, pn = sel.Squad + 1;
                if (sel.Id.StartsWith("hel:")) { ph = eu | (eu << 4); pv = WEBravo.EquippedVest(sel.Team); }
                else if (sel.Id.StartsWith("vst:")) { ph = eu | (eu << 4); pn = WEBravo.EquippedHelmet(sel.Team); }
                WEPreview.Draw(view, sel.Team, sel.Squad, ph, pv, pn, "ak74");
            }
            else if (sel.Id.StartsWith("d:") || sel.Id == "g:jammer" || sel.Id == "g:phone" || sel.Id == "g:pack" || sel.Id == "g:nvg")
            {
                // the drone / jammer / phone / backpack / NVG, turnable like a weapon
                ShowWeapon(sel.Id.StartsWith("d:") ? "drone:" + sel.Id.Substring(2)
                    : sel.Id == "g:phone" ? "phone" : sel.Id == "g:pack" ? "pack" : sel.Id == "g:nvg" ? "nvg" : "jammer");
                if (rt && Event.current.type == EventType.Repaint)
                {
                    float ih = view.height, iw = ih * 16f / 9f;
                    if (iw > view.width) { iw = view.width; ih = iw * 9f / 16f; }
                    GUI.DrawTexture(new Rect(view.x + (view.width - iw) * 0.5f, view.y + (view.height - ih) * 0.5f, iw, ih), rt);
                }
                GUI.Label(new Rect(view.x + 20f, view.y + 16f, view.width - 40f, 140f), Describe(sel), sSmall);
            }
            else GUI.Label(new Rect(view.x + 30f, view.y + 30f, view.width - 60f, view.height - 60f), Describe(sel), sLabel);

            float by = view.yMax + 20f;
            GUI.Label(new Rect(view.x, by, view.width * 0.6f, 50f), sel.Name, sLabel);
            bool ownedIt = WEBravo.Owns(sel.Id);
            Rect btn = new Rect(view.xMax - 380f, by, 380f, 90f);
            if (ownedIt)
            {
                var it = sel;
                bool eqd = WEBravo.IsEquipped(it, team);
                // For ids starting with g:, m:, uni:, hel: or vst: an equipped item still gets an
                // UNEQUIP button; for any other prefix it shows a plain EQUIPPED label.
                bool notToggle = it.Id.StartsWith("g:") || it.Id.StartsWith("m:") || it.Id.StartsWith("uni:") || it.Id.StartsWith("hel:") || it.Id.StartsWith("vst:");
                if (eqd && !notToggle) GUI.Label(btn, WELang.T("✔ EQUIPPED"), sGold);
                else WETap.Button(btn, eqd ? "UNEQUIP" : "EQUIP", eqd ? sBtn : sAccent, () =>
                {
                    if (it.Team >= 0) team = it.Team;   // uniforms/gear are per side
                    WEBravo.Equip(it, team);
                    // Equip is called both to equip and to remove; the message reads the state
                    // back afterwards to say which happened.
                    msg = it.Name + (WEBravo.IsEquipped(it, team) ? " equipped" : " removed") + ((it.Team >= 0 || it.Id.StartsWith("w:")) ? " (" + WEFactions.TeamNames[team] + ")" : "");
                    msgUntil = Time.unscaledTime + 3f;
                });
            }
            else
            {
                var it = sel;
                // Accent style when the balance covers the price or for the special id "-"; the
                // button is tappable either way and Buy decides.
                WETap.Button(btn, "BUY  " + WEBravo.PriceLabel(it), WEBravo.Balance >= it.Price || it.Id == "-" ? sAccent : sBtn, () =>
                {
                    if (WEBravo.Buy(it))
                    {
                        if (it.Team >= 0) team = it.Team;
                        // A new purchase is equipped unless it already is, after switching to the
                        // item's side for side-bound items.
                        if (!WEBravo.IsEquipped(it, team)) WEBravo.Equip(it, team);
                        msg = it.Name + " unlocked and equipped!"; try { WEUiSound.Open(); } catch { }
                    }
                    else msg = WEBravo.FailText;
                    msgUntil = Time.unscaledTime + 3f;
                });
            }
            // Messages stay for 3 s after they are set.
            if (Time.unscaledTime < msgUntil) GUI.Label(new Rect(view.x, by + 54f, view.width - 400f, 40f), msg, sSmall);
        }
        WETap.Button(new Rect(x, panel.yMax - 96f, 260f, 72f), "BACK", sBtn, ToHub);
        if (adminOpen)
        {
            // code admin masqué + montant + bouton ajouter
            Rect r = new Rect(x + 580, panel.yMax - 104f, w - 580, 88f);
            GUI.color = new Color(0.25f, 0.05f, 0.05f, 0.95f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + 14, r.y, 140, 88), WELang.T("ADMIN"), sLabel);
            // Field style built once on first use.
            if (sField == null) sField = new GUIStyle(sBtn) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4) };
            // The code field masks with * and takes at most 32 characters; the amount field takes
            // at most 7.
            adminCode = GUI.PasswordField(new Rect(r.x + 140, r.y + 14, 380, 60), adminCode ?? "", '*', 32, sField);
            adminAmount = GUI.TextField(new Rect(r.x + 540, r.y + 14, 200, 60), adminAmount ?? "", 7, sField);
            WETap.Button(new Rect(r.x + 760, r.y + 14, 260, 60), "ADD BRV", sAccent, () =>
            {
                // An amount that doesn't parse becomes 0.
                int n; int.TryParse(adminAmount, out n);
                msg = WEBravo.Admin(adminCode, n) ? "+" + n + " BRV added" : "Wrong admin code";
                msgUntil = Time.unscaledTime + 3f;
            });
            // Shown here only when no item is selected, since the item panel already prints the
            // same message.
            if (Time.unscaledTime < msgUntil && sel == null) GUI.Label(new Rect(r.x + 1040, r.y + 14, 400, 60), msg, sSmall);
        }
        GUI.matrix = old;
    }
    bool adminOpen;
    GUIStyle sField;

    /// <summary>RV30 debrief: open the record straight on the stats page.</summary>
    public static void OpenStats() { Open(); inst.stats = true; }

    /// <summary>Headless check of the stats page.</summary>
    public static void TestStats() { OpenStats(); }

    /// <summary>
    /// Level, XP bar, eight counters, trophies and up to six upcoming unlocks, all read from WEXp
    /// and WEBravo.
    /// </summary>
    void StatsView(Rect r)
    {
        int lvl = WEXp.Level;
        // Adds (MAX) from level 50 up.
        GUI.Label(new Rect(r.x, r.y, 600f, 60f), WELang.T("LEVEL") + " " + lvl + (lvl >= 50 ? "  (MAX)" : ""), sTitle);
        // barre d'XP
        Rect bar = new Rect(r.x, r.y + 70f, r.width, 34f);
        var c0 = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.5f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        GUI.color = WEUi.Accent;
        // Fill width is the bar width times Progress.
        GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * WEXp.Progress, bar.height), Texture2D.whiteTexture);
        GUI.color = c0;
        GUI.Label(new Rect(bar.x, bar.yMax + 6f, bar.width, 40f), WEXp.ProgressText + "   ·   " + WELang.T("Total") + " " + WEXp.Xp.ToString("N0") + " XP", sSmall);

        // compteurs
        float gy = bar.yMax + 64f;
        float cw = (r.width - 60f) / 4f;
        string[][] counters = {
            new[] { "KILLS", WEXp.Stat("kills").ToString("N0") },
            new[] { "HEADSHOTS", WEXp.Stat("heads").ToString("N0") },
            new[] { "VEHICLES DESTROYED", WEXp.Stat("vehicles").ToString("N0") },
            new[] { "POINTS CAPTURED", WEXp.Stat("points").ToString("N0") },
            new[] { "WAR TROPHIES", WEXp.Trophies + " / " + WEXp.TrophyNames.Length },
            new[] { "XP EARNED", WEXp.Stat("xp").ToString("N0") },
            new[] { "QUESTS DONE", WEXp.Stat("quests").ToString("N0") },
            new[] { "BRAVOUANES", WEBravo.Balance.ToString("N0") }
        };
        for (int i = 0; i < counters.Length; i++)
        {
            // Four per row: i%4 picks the column and i/4 the row, e.g. counter 5 sits in column 1
            // of row 1; rows are 130 units apart, and gy then skips 276 units past both.
            Rect c = new Rect(r.x + (i % 4) * (cw + 20f), gy + (i / 4) * 130f, cw, 116f);
            GUI.Box(c, GUIContent.none, sRow);
            GUI.Label(new Rect(c.x + 20f, c.y + 12f, c.width - 30f, 34f), WELang.T(counters[i][0]), sSmall);
            GUI.Label(new Rect(c.x + 20f, c.y + 48f, c.width - 30f, 60f), counters[i][1], sTitle);
        }
        gy += 276f;
        // trophées
        float half = (r.width - 20f) / 2f;
        GUI.Label(new Rect(r.x, gy, half, 40f), WELang.T("WAR TROPHIES"), sLabel);
        for (int i = 0; i < WEXp.TrophyNames.Length; i++)
        {
            bool got = WEXp.Trophy(i);
            // Trophies run in two columns across the left half, each half*0.5 wide, 40 units per
            // row.
            Rect t = new Rect(r.x + (i % 2) * (half * 0.5f), gy + 46f + (i / 2) * 40f, half * 0.5f - 10f, 38f);
            GUI.color = got ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 1f, 1f, 0.35f);
            GUI.Label(t, (got ? "🏆 " : "·  ") + WELang.T(WEXp.TrophyNames[i]), sSmall);
            // c0 is the colour saved before the XP bar, so each trophy line restores it.
            GUI.color = c0;
        }
        // prochains déblocages
        GUI.Label(new Rect(r.x + half + 20f, gy, half, 40f), WELang.T("NEXT UNLOCKS"), sLabel);
        var next = WEXp.Next(6);
        for (int i = 0; i < next.Count; i++)
            GUI.Label(new Rect(r.x + half + 20f, gy + 46f + i * 40f, half, 38f),
                WELang.T("Level") + " " + WEXp.Required(next[i]) + "  ·  " + WELook.Describe(next[i]), sSmall);
        // Shown only when Next returns nothing.
        if (next.Count == 0) GUI.Label(new Rect(r.x + half + 20f, gy + 46f, half, 38f), WELang.T("Everything is unlocked"), sSmall);
    }

    void ToHub()
    {
        // Opened straight on a category with OpenAt, so there is no hub to return to.
        if (direct) { Close(); return; }
        hub = true; sel = null; scroll = Vector2.zero;
        // Leaving a category also drops any try-on left by the character screen.
        WELook.TryKey = null; WELook.TryVal = -1;
    }

    /// <summary>
    /// RV63 entrée de l'armurerie : votre camp (sélecteur d'équipe) à gauche,
    /// un soldat en rotation 360° au centre, et les quatre volets style RV30
    /// (kit individuel, perso, matériel, drones) à droite.
    /// </summary>
    void HubView(Rect r, float scale)
    {
        // Card styles built once here.
        if (sCard == null)
        {
            sCard = new GUIStyle(sRow) { alignment = TextAnchor.UpperLeft, padding = new RectOffset(26, 20, 18, 14), fontSize = 34 };
            sCardT = new GUIStyle(sLabel) { fontSize = 34 };
            sCardS = new GUIStyle(sSmall) { fontSize = 22 };
        }
        // Side column 400 wide on the left, section column 560 on the right, 26-unit gaps; the
        // soldier gets the width left in the middle.
        float teamW = 400f, colW = 560f, gap = 26f;

        // ---- équipe : carte à gauche ----
        GUI.Label(new Rect(r.x, r.y, teamW, 40f), WELang.T("YOUR SIDE"), sSmall);
        for (int i = 0; i < 2; i++)
        {
            int tt = i;
            Rect tr = new Rect(r.x, r.y + 46f + i * 196f, teamW, 180f);
            var c0 = GUI.color;
            GUI.color = (i == team ? WEFactions.TeamColors[i] : new Color(0.45f, 0.47f, 0.44f));
            GUI.DrawTexture(new Rect(tr.x, tr.y, 10f, tr.height), Texture2D.whiteTexture);
            GUI.color = c0;
            WETap.Button(new Rect(tr.x + 14f, tr.y, tr.width - 14f, tr.height), "",
                i == team ? sRowOn : sRow, () => { team = tt; sel = null; });
            GUI.Label(new Rect(tr.x + 40f, tr.y + 24f, tr.width - 60f, 60f), (i == team ? "✓ " : "") + WEFactions.TeamNames[i], sCardT);
            GUI.Label(new Rect(tr.x + 40f, tr.y + 88f, tr.width - 60f, 80f),
                WELang.T(i == 0 ? "AK-74 and Western rifles, Ukrainian uniforms" : "Modern AKs and Russian kit"), sCardS);
        }
        GUI.Label(new Rect(r.x, r.y + 46f + 2 * 196f + 10f, teamW, 200f),
            WELang.T("Weapons, uniform and gear are set for each side: you fight with the kit of the side you join."), sSmall);

        // ---- le soldat, au centre ----
        Rect loc = new Rect(r.x + teamW + gap, r.y, r.width - teamW - colW - 2f * gap, r.height);
        // Screen-pixel area Update uses to turn the soldier.
        soldierRect = new Rect(loc.x * scale, loc.y * scale, loc.width * scale, loc.height * scale);
        lastDraw = Time.unscaledTime;
        WEPreview.Yaw = soldierYaw; WEPreview.Zoom = 1f;
        // Side 0 is drawn with squad 2 and side 1 with squad 1; a failing preview is logged so the
        // rest of the hub still draws.
        try { WEPreview.Draw(loc, team, team == 0 ? 2 : 1, 0, 0, 0, null); }
        catch (Exception e) { Debug.LogWarning("[WE] aperçu : " + e.Message); }
        GUI.Label(new Rect(loc.x + 16f, loc.y + 10f, loc.width, 50f), WEFactions.TeamNames[team] + " SOLDIER", sLabel);
        GUI.Label(new Rect(loc.x + 16f, loc.yMax - 40f, loc.width, 34f), WELang.T("Drag to turn your soldier (360°)"), sSmall);

        // ---- les quatre volets à droite ----
        string weapon = "";
        try
        {
            // Equipped weapon name for the side, left blank when the lookup throws or finds
            // nothing.
            var w = WEWeaponList.Get(WEBravo.EquippedWeapon(team, true));
            weapon = w != null ? w.Name : "";
        }
        catch { }
        string drone = "";
        // Index clamped into WEDrones.Kinds; any failure leaves the drone line blank.
        try { drone = WEDrones.Kinds[Mathf.Clamp(WEBravo.EquippedDrone(), 0, WEDrones.Kinds.Length - 1)]; } catch { }
        string[][] sections = {
            new[] { "LOADOUT", "Weapons · sights · attachments", weapon, "RIFLES" },
            new[] { "CHARACTER", "Uniform · helmet · vest · camo", WEFactions.TeamNames[team], "UNIFORMS" },
            new[] { "EQUIPMENT", "Grenades · night vision · backpack · phone", "", "EQUIPMENT" },
            new[] { "DRONES", "FPV · fibre · grenade dropper · jammer", drone, "DRONES" }
        };
        // Four rows with three 16-unit gaps fill the height exactly: the last row starts at 3 ×
        // rowH + 48 and ends at 4 × rowH + 48 = r.height.
        float rowH = (r.height - 48f) / 4f;
        for (int i = 0; i < sections.Length; i++)
        {
            var s = sections[i];
            Rect row = new Rect(r.xMax - colW, r.y + i * (rowH + 16f), colW, rowH);
            string go = s[3];
            // Opens the section's category as a list, from the first item and scrolled to the top.
            WETap.Button(row, "", sRow, () => { hub = false; cat = go; sel = null; scroll = Vector2.zero; });
            // filet d'accent sur la rangée, flèche à droite
            var c0 = GUI.color;
            GUI.color = WEUi.Accent;
            GUI.DrawTexture(new Rect(row.x, row.y, 8f, row.height), Texture2D.whiteTexture);
            GUI.color = c0;
            GUI.Label(new Rect(row.x + 30f, row.y + 14f, row.width - 80f, 50f), WELang.T(s[0]), sCardT);
            GUI.Label(new Rect(row.x + 30f, row.y + 64f, row.width - 80f, 34f), WELang.T(s[1]), sCardS);
            if (!string.IsNullOrEmpty(s[2])) GUI.Label(new Rect(row.x + 30f, row.yMax - 46f, row.width - 80f, 36f), "▸ " + s[2], sGoldL);
            GUI.Label(new Rect(row.xMax - 60f, row.y, 50f, row.height), "›", sCardT);
        }
    }
    GUIStyle sCard, sCardT, sCardS;

    int soldierPage;
    static readonly string[] SoldierPages = { "OUTFIT", "STYLE", "TAPE" };

    // base drag angle for the soldier that renders in the shared scene
    float soldierYaw = 180f;
    /// <summary>
    /// Set by the hub and character screens, read by Update.
    /// </summary>
    Rect soldierRect;
    /// <summary>
    /// Key of the WELook slot chosen on the character screen; replaced by the first slot when null
    /// or unknown for the side.
    /// </summary>
    string soldierCat;

    /// <summary>Setup panel for one weapon: silencer, sight, attachments, with the weapon turning in hand.</summary>
    void SetupView(Rect r, float scale)
    {
        // setup is cleared when the weapon isn't in the list, so the next frame shows the category
        // list again.
        var def = WEWeaponList.Get(setup);
        if (def == null) { setup = null; return; }
        float listW = 620f;
        Rect viewR = new Rect(r.x, r.y, r.width - listW - 30f, r.height);
        // Screen-pixel view so Update's drag turns the weapon here too.
        viewRect = new Rect(viewR.x * scale, viewR.y * scale, viewR.width * scale, viewR.height * scale);
        GUI.color = new Color(0.10f, 0.11f, 0.10f, 1f);
        GUI.DrawTexture(viewR, Texture2D.whiteTexture);
        GUI.color = Color.white;
        lastDraw = Time.unscaledTime;
        ShowWeapon(setup);
        if (rt && Event.current.type == EventType.Repaint)
        {
            float ih = viewR.height, iw = ih * 16f / 9f;
            if (iw > viewR.width) { iw = viewR.width; ih = iw * 9f / 16f; }
            GUI.DrawTexture(new Rect(viewR.x + (viewR.width - iw) * 0.5f, viewR.y + (viewR.height - ih) * 0.5f, iw, ih), rt);
        }
        GUI.Label(new Rect(viewR.x + 20, viewR.y + 12, viewR.width, 56), WELang.T("SETUP · ") + def.Name, sTitle);
        GUI.Label(new Rect(viewR.x + 20, viewR.yMax - 44, viewR.width, 34), WELang.T("Drag to turn the weapon"), sSmall);

        float lx = viewR.xMax + 30f, ly = r.y;
        // Attachments are catalogue items whose id starts with m:<weapon>: and whose last
        // character is the attachment letter used by WEMods.
        var acc = WEBravo.Catalog.FindAll(i => i.Id.StartsWith("m:" + setup + ":"));
        if (acc.Count == 0) GUI.Label(new Rect(lx, ly, listW, 80f), WELang.T("No attachment for this weapon."), sLabel);
        foreach (var it in acc)
        {
            // More than six attachments switch every row to the compact 84-unit height with
            // 92-unit steps, instead of 120 and 132.
            bool two = acc.Count > 6;          // plus de 6 accessoires -> rangées compactes
            float rowH = two ? 84f : 120f;
            Rect rr = new Rect(lx, ly, listW, rowH);
            GUI.color = new Color(0.14f, 0.15f, 0.14f, 1f);
            GUI.DrawTexture(rr, Texture2D.whiteTexture);
            GUI.color = Color.white;
            char comp = it.Id[it.Id.Length - 1];
            // Any letter not listed falls through to the last scope text.
            string name = comp == 's' ? "SILENCER" : comp == 'h' ? "HOLOGRAPHIC SIGHT"
                : comp == 'q' ? "THERMAL HOLO SIGHT" : comp == 'r' ? "RED DOT" : comp == 't' ? "THERMAL SCOPE MODE"
                : comp == 'l' ? "FLASHLIGHT" : comp == 'a' ? "ACOG SCOPE" : comp == 'g' ? "VERTICAL GRIP"
                : comp == 'b' ? "MUZZLE BRAKE" : comp == 'i' ? "REAP-IR THERMAL SCOPE" : comp == 'k' ? "AIMPOINT RED DOT"
                : comp == 'p' ? "1P29 SCOPE (x4)" : comp == 'c' ? "AK PICATINNY RAIL" : "SCOPE (SOCOM x4 thermal)";
            string desc = comp == 's' ? "SOCOM sound, quieter shots" : comp == 'h' ? "Holographic reticle, no zoom"
                : comp == 'q' ? "Thermal view when aiming: hot = yellow" : comp == 'r' ? "Small red dot reflex sight"
                : comp == 't' ? "Thermal view in the weapon's own scope" : comp == 'l' ? "Weapon light, LIGHT button to switch on"
                : comp == 'a' ? "4x magnified combat scope" : comp == 'g' ? "Foregrip under the handguard" : comp == 'b' ? "Muzzle brake (not with silencer)"
                : comp == 'i' ? "3x thermal scope: hot = white on black" : comp == 'k' ? "Tube red dot from the AK-74 pack, no zoom"
                : comp == 'p' ? "Russian 4x scope on the AK side rail" : comp == 'c' ? "Side mount rail: needed for red dot, holo, ACOG, REAP-IR"
                : "Real URG-I SOCOM scope: zoom + thermal";
            GUI.Label(new Rect(lx + 18, ly + (two ? 4 : 10), listW - 260, 44), name, sLabel);
            GUI.Label(new Rect(lx + 18, ly + (two ? 42 : 56), listW - 260, two ? 40 : 60), desc, sSmall);
            Rect bb = two ? new Rect(rr.xMax - 230, ly + 10, 210, 64) : new Rect(rr.xMax - 230, ly + 22, 210, 76);
            var cap = it;
            if (!WEBravo.Owns(it.Id))
            {
                // Highlighted only when affordable and unlocked by level; on success the
                // attachment is mounted at once.
                WETap.Button(bb, WEBravo.PriceLabel(it), WEBravo.Balance >= it.Price && WEXp.Unlocked(it) ? sAccent : sBtn, () =>
                {
                    if (WEBravo.Buy(cap)) { WEMods.SetOn(cap.Weapon, comp, true); msg = name + " bought and mounted"; try { WEUiSound.Open(); } catch { } }
                    else msg = WEBravo.FailText;
                    // shown = null forces the model to be rebuilt with the new attachment set.
                    msgUntil = Time.unscaledTime + 3f; shown = null;
                });
            }
            else
            {
                // Owned attachments toggle; on is read when drawn and captured by the lambda.
                bool on = WEMods.Has(setup, comp);
                WETap.Button(bb, on ? "REMOVE" : "MOUNT", on ? sBtn : sAccent, () =>
                {
                    WEMods.SetOn(cap.Weapon, comp, !on); shown = null;
                });
            }
            ly += two ? 92f : 132f;
        }
        ly += 10f;
        // The weapon's own catalogue item, when there is one, drives the equip button for the
        // current side.
        var equipIt = WEBravo.Catalog.Find(i => i.Id == "w:" + setup);
        if (equipIt != null)
        {
            bool eqd = WEBravo.IsEquipped(equipIt, team);
            Rect er = new Rect(lx, ly, listW, 90f);
            if (eqd) GUI.Label(er, WELang.T("✔ EQUIPPED (") + WEFactions.TeamNames[team] + ")", sGold);
            else WETap.Button(er, "EQUIP FOR " + WEFactions.TeamNames[team], sAccent, () =>
            {
                WEBravo.Equip(equipIt, team); msg = def.Name + " equipped"; msgUntil = Time.unscaledTime + 3f;
            });
            ly += 100f;
        }
        GUI.Label(new Rect(lx, ly, listW, 34), WEBravo.Balance.ToString("N0").Replace(",", " ") + " BRV", sGold);
        if (Time.unscaledTime < msgUntil) GUI.Label(new Rect(lx, ly + 44, listW, 60), msg, sSmall);
    }
    Vector2 catScroll, optScroll;
    // the two panels of the boutiques, in screen coordinates for the finger drag
    Rect catScreen, optScreen;

    /// <summary>
    /// For k above 0 returns the name of squad k-1 of side t, clamped into that side's squad list;
    /// k of 0 or below returns zero as given.
    /// </summary>
    static string SquadName(int t, int k, string zero)
    {
        if (k > 0) return WEFactions.Squads[t][Mathf.Clamp(k - 1, 0, WEFactions.Squads[t].Length - 1)].Name;
        return zero;
    }

    /// <summary>
    /// Character screen: slot list on the left, the chosen slot's options in the middle, the
    /// soldier on the right. Tapping an owned option sets it; tapping one not owned stores it as a
    /// try-on in WELook.TryKey, TryVal and TryTeam and adds a buy button under the options.
    /// </summary>
    void SoldierView(Rect r, float scale)
    {
        int t = team;
        // trois grands panneaux sous le bandeau :
        // gauche catégories, milieu options, droite le soldat
        float listW = 450f, optW = 520f, gap = 20f;
        Rect catR = new Rect(r.x, r.y, listW, r.height);
        Rect optR = new Rect(catR.xMax + gap, r.y, optW, r.height);
        Rect loc = new Rect(optR.xMax + gap, r.y, r.width - listW - optW - 2f * gap, r.height);
        var slots = WELook.Slots(t);
        // Falls back to the first slot, so Slots must return at least one entry.
        if (soldierCat == null || WELook.Find(t, soldierCat) == null) soldierCat = slots[0].Key;
        var cur = WELook.Find(t, soldierCat);
        // A try-on left from the other side or another slot is dropped.
        if (WELook.TryTeam != t || WELook.TryKey != soldierCat) { WELook.TryKey = null; WELook.TryVal = -1; }
        soldierRect = new Rect(loc.x * scale, loc.y * scale, loc.width * scale, loc.height * scale);
        lastDraw = Time.unscaledTime;
        WEPreview.Yaw = soldierYaw; WEPreview.Zoom = 1f;
        try { WEPreview.Draw(loc, t, t == 0 ? 2 : 1, 0, 0, 0, null); }
        catch (Exception e) { Debug.LogWarning("[WE] aperçu : " + e.Message); }
        GUI.Label(new Rect(loc.x + 16f, loc.yMax - 40f, loc.width, 34f), WELang.T("Drag to turn your soldier (360°)"), sSmall);
        GUI.Label(new Rect(loc.x + 16f, loc.y + 10f, loc.width, 50f), WEFactions.TeamNames[t] + " SOLDIER", sLabel);

        const float RowH = 92f, GroupH = 46f;
        float catH = 0f; string g0 = null;
        // Content height is 46 per group header plus 98 per row, e.g. two groups and five slots
        // give 2 × 46 + 5 × 98 = 582; slots of one group must be adjacent to share a header.
        foreach (var s in slots) { if (s.Group != g0) { catH += GroupH; g0 = s.Group; } catH += RowH + 6f; }
        catScreen = new Rect(catR.x * scale, catR.y * scale, catR.width * scale, catR.height * scale);
        GUI.color = new Color(0.10f, 0.11f, 0.10f, 1f);
        GUI.DrawTexture(catR, Texture2D.whiteTexture);
        GUI.color = Color.white;
        catScroll = GUI.BeginScrollView(catR, catScroll, new Rect(0, 0, listW - 24, catH));
        {
            float ry = 0f; g0 = null;
            foreach (var s in slots)
            {
                if (s.Group != g0) { g0 = s.Group; GUI.Label(new Rect(14f, ry + 8f, listW - 40f, GroupH - 8f), s.Group, sGoldL); ry += GroupH; }
                Rect row = new Rect(0f, ry, listW - 24f, RowH);
                Rect rowA = new Rect((catR.x + row.x - catScroll.x) * scale, (catR.y + row.y - catScroll.y) * scale, row.width * scale, row.height * scale);
                string key = s.Key;
                // Changing slot scrolls the options back to the top and drops the try-on.
                WETap.ButtonScreen(row, rowA, catScreen, "", key == soldierCat ? sRowOn : sRow, () => { soldierCat = key; optScroll = Vector2.zero; WELook.TryKey = null; WELook.TryVal = -1; });
                GUI.Label(new Rect(row.x + 18f, row.y + 6f, row.width - 30f, 34f), s.Title, sSmall);
                // Labels is indexed by the slot's current value, so WELook.Value must stay within
                // the label count.
                GUI.Label(new Rect(row.x + 18f, row.y + 38f, row.width - 30f, RowH - 44f), WELang.T(s.Labels[WELook.Value(t, s.Key)]), sLabel);
                ry += RowH + 6f;
            }
        }
        GUI.EndScrollView();

        // ---- milieu : les options de la pièce sélectionnée ----
        GUI.color = new Color(0.12f, 0.13f, 0.12f, 1f);
        GUI.DrawTexture(optR, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(optR.x + 16f, optR.y + 6f, optR.width - 32f, 50f), cur.Title, sLabel);
        // The buy button shows only for a try-on of this slot that the player doesn't own yet; the
        // option list then gives up 110 units for it.
        bool canTry = WELook.TryKey == cur.Key && WELook.TryVal >= 0 && !WELook.Owns(t, cur, WELook.TryVal);
        Rect rowsR = new Rect(optR.x, optR.y + 60f, optR.width, optR.height - 60f - (canTry ? 110f : 0f));
        optScreen = new Rect(rowsR.x * scale, rowsR.y * scale, rowsR.width * scale, rowsR.height * scale);
        const float OptH = 76f;
        int cv = WELook.Value(t, cur.Key);
        optScroll = GUI.BeginScrollView(rowsR, optScroll, new Rect(0, 0, optW - 24f, cur.Labels.Length * (OptH + 6f)));
        {
            for (int i = 0; i < cur.Labels.Length; i++)
            {
                Rect row = new Rect(0f, i * (OptH + 6f), optW - 24f, OptH);
                Rect rowA = new Rect((rowsR.x + row.x - optScroll.x) * scale, (rowsR.y + row.y - optScroll.y) * scale, row.width * scale, row.height * scale);
                int i2 = i; var keyL = cur;
                bool owns = WELook.Owns(t, cur, i);
                bool on = i == cv;
                bool tryMark = WELook.TryKey == cur.Key && WELook.TryVal == i && !on;
                // Highlighted when it is the set option or the one being tried on.
                WETap.ButtonScreen(row, rowA, optScreen, (on ? "✔  " : "") + cur.Labels[i], on || tryMark ? sRowOn : sRow, () =>
                {
                    if (WELook.Owns(t, keyL, i2)) { WELook.Set(t, keyL.Key, i2); WELook.TryKey = null; WELook.TryVal = -1; }
                    else { WELook.TryKey = keyL.Key; WELook.TryVal = i2; WELook.TryTeam = t; }
                });
                // The set option shows EQUIPPED; owned ones show OWNED when they have a cost, FREE
                // when the slot has a price or a price list, or nothing; unowned ones show their
                // cost.
                string price = on ? "EQUIPPED" : owns ? (cur.Cost(i) > 0 ? "OWNED" : cur.Price > 0 || cur.Prices != null ? "FREE" : "") : cur.Cost(i) + " BRV";
                GUI.Label(new Rect(row.xMax - 170f, row.y, 160f, OptH), price, owns ? sSmallR : sGoldR);
            }
        }
        GUI.EndScrollView();
        // option non possédée choisie en aperçu -> bouton ACHETER (inline, au lieu de NÉCESSITE)
        if (canTry)
        {
            int pick = WELook.TryVal; var keyL = cur;
            int c2 = cur.Cost(pick);
            WETap.Button(new Rect(optR.x + 10f, optR.yMax - 100f, optW - 20f, 90f),
                "BUY " + cur.Labels[pick] + "  ·  " + c2 + " BRV",
                WEBravo.Balance >= c2 ? sAccent : sBtn, () =>
                {
                    // The purchase goes through the catalogue item WELook.ItemId names; a missing
                    // item reports WEBravo.FailText like a failed buy.
                    var it = WEBravo.Find(WELook.ItemId(t, keyL.Key, pick));
                    if (it != null && WEBravo.Buy(it)) { WELook.Set(t, keyL.Key, pick); WELook.TryKey = null; WELook.TryVal = -1; msg = keyL.Labels[pick] + " bought and equipped!"; try { WEUiSound.Open(); } catch { } }
                    else msg = WEBravo.FailText;
                    msgUntil = Time.unscaledTime + 3f;
                });
        }
        // le compte est dans l'en-tête : on ne le répète pas ici
        if (Time.unscaledTime < msgUntil) GUI.Label(new Rect(optR.x, optR.yMax + 4f, optW + 400f, 40f), msg, sSmall);
    }

    /// <summary>
    /// Chosen index per side (rows) and per slot (three columns) for Row's arrows; -1 before any
    /// step.
    /// </summary>
    readonly int[,] browse = { { -1, -1, -1 }, { -1, -1, -1 } };

    /// <summary>
    /// Arrow selector over nsq choices plus a "none" entry at 0, saved under the PlayerPrefs key
    /// we.eq.&lt;side&gt;.&lt;kind&gt;, with a buy button when itemId names a catalogue item.
    /// </summary>
    void Row(Rect rr, string title, string value, string kind, int slot, int nsq, string itemId)
    {
        int t = team;
        Arrows(rr, title, value, d =>
        {
            // Wraps both ways over nsq+1 values: with nsq 3, a step of -1 from 0 gives ((-1 % 4) +
            // 4) % 4 = 3, and +1 from the initial -1 gives 0.
            int n = ((browse[t, slot] + d) % (nsq + 1) + (nsq + 1)) % (nsq + 1);
            browse[t, slot] = n;
            string id = n > 0 ? kind + ":" + t + ":" + (n - 1) : null;
            // Saved only for "none" or an owned item, so browsing unowned ones leaves the saved
            // choice alone.
            if (id == null || WEBravo.Owns(id)) PlayerPrefs.SetInt("we.eq." + t + "." + kind, n);
            PlayerPrefs.Save();
        });
        if (itemId == null) return;
        var it = WEBravo.Find(itemId);
        Rect buy = new Rect(rr.xMax - 250, rr.y + 50f, 240, 60);
        if (it == null) return;
        if (WEBravo.Owns(itemId)) GUI.Label(buy, WELang.T("✔ EQUIPPED"), sSmall);
        else WETap.Button(buy, "BUY " + WEBravo.PriceLabel(it), WEBravo.Balance >= it.Price || it.Id == "-" ? sAccent : sBtn, () =>
        {
            if (WEBravo.Buy(it))
            {
                // After buying, the browsed choice is saved.
                PlayerPrefs.SetInt("we.eq." + t + "." + kind, browse[t, slot]);
                PlayerPrefs.Save();
                msg = it.Name + " unlocked and equipped!"; try { WEUiSound.Open(); } catch { }
            }
            else msg = WEBravo.FailText;
            msgUntil = Time.unscaledTime + 3f;
        });
    }

    /// <summary>
    /// Draws a titled bar with ◀ and ▶ buttons that call step with -1 and +1, and the value between
    /// them.
    /// </summary>
    void Arrows(Rect rr, string title, string value, Action<int> step)
    {
        GUI.color = new Color(0.14f, 0.15f, 0.14f, 1f);
        GUI.DrawTexture(rr, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(rr.x + 18, rr.y + 6, rr.width - 36, 40), title, sSmall);
        float ah = 90f, abh = Mathf.Min(66f, rr.height - 52f);   // flèches ◀ ▶
        float ay = rr.y + 46f;                                   // sous le titre, ne cache plus la valeur
        WETap.Button(new Rect(rr.x + 10, ay, ah, abh), "◀", sBtn, () => step(-1));
        GUI.Label(new Rect(rr.x + 20 + ah, ay, rr.width - 2 * ah - 290f, abh), value, sLabel);
        WETap.Button(new Rect(rr.xMax - 260 - ah - 10, ay, ah, abh), "▶", sBtn, () => step(1));
    }

    /// <summary>
    /// Fixed descriptions for the gear and drone items; any other id falls back to the item name.
    /// </summary>
    static string Describe(WEBravo.Item it)
    {
        switch (it.Id)
        {
            case "g:pack": return "Assault backpack\n\nCarry more: +2 grenades, +2 bandages, +1 tourniquet and +1 painkiller every time you deploy. Everyone sees it on your back.";
            case "g:nvg": return "Night vision goggles\n\nMounted on your helmet, seen by everyone. NVG button: lower them and see in the dark (green image).";
            case "g:phone": return "Smartphone\n\nTake photos in battle: selfie mode with your emotes, or rear camera. Use it from the backpack (SAC). Photos go to your phone's gallery.";
            case "g:jammer": return "Drone jammer\n\nCuts enemy radio drones around you for 20 s (static from 90 m, NO SIGNAL inside 35 m). Fibre-optic drones are immune.";
            case "d:0": return "FPV anti-vehicle (heavy RPG)\n\nHeavy drone carrying an RPG anti-tank warhead under its frame: two hits destroy an armoured vehicle.";
            case "d:1": return "FPV infantry\n\nRPG fragmentation round (OG-7): wide blast against infantry and trenches, weak against armour.";
            case "d:3": return "DJI grenade dropper\n\nAssisted flight (hovers by itself), stabilised camera (D-pad), zoom up to 8x, thermal view, 4 grenades to drop on the enemy.";
            case "d:2": return "Thermal fibre-optic FPV\n\nFibre spool at the back: never loses signal, cannot be jammed. Thermal camera, RPG warhead mounted on top. Everyone sees the thin cable behind it.";
        }
        return it.Name;
    }
}
