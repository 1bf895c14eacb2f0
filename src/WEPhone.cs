/*
 * A single component, created before the first scene loads, renders the possessed soldier's phone
 * camera into the shared RenderTexture rt on each LateUpdate and draws it full screen with touch
 * controls in OnGUI. Update toggles the phone through SetOpen, which also sets the phone emote,
 * the full-detail skin and rifle hiding. LateUpdate closes the phone again as soon as the soldier
 * or his head is missing. The same rt feeds the viewfinder, the photos taken in Shoot and the
 * frames passed to the WEVideo recorder, so video frames are only added while the phone is open
 * and rendering. Model builds the handheld mesh from primitives, and CaptureView takes a separate
 * static snapshot of the battle camera.
 */
using System;
using UnityEngine;
using DordaLin;

/// Smartphone carried by the possessed soldier: selfie orbit or rear camera with zoom,
/// flash, photos and video recording. Emotes are triggered while it is out.
public partial class WEPhone : MonoBehaviour
{
    /// <summary>
    /// Static so other code can read the phone state without a reference; only SetOpen assigns it.
    /// </summary>
    public static bool Open { get; private set; }
    private static WEPhone inst;
    /// <summary>
    /// selfie starts true, so the first time the phone opens it shows the orbit camera.
    /// </summary>
    private bool flashOn, video, selfie = true;
    /// <summary>
    /// Index into Zooms, cycled 0→1→2→0 by the zoom disc.
    /// </summary>
    private int zoom;
    /// <summary>
    /// recSince holds the unscaled time when recording started, or -1 when idle; the code tests it
    /// with &lt; 0 and &gt;= 0 to mean not recording and recording.
    /// </summary>
    private float recSince = -1, nextFrame;
    private int frames;
    private string recDir;
    /// <summary>
    /// Selfie camera distance from the head, kept between 0.6 and 4 by LateUpdate.
    /// </summary>
    private float dist = .85f;
    private Vector2 arm;
    private float orbit;            // extra orbit angle around the soldier
    /// <summary>
    /// Unscaled-time deadlines: OnGUI draws the flash overlay or the message only while the current
    /// time is before them.
    /// </summary>
    private float flashUntil = -1, msgUntil = -1;
    private string msg = "";
    private Camera cam;
    private RenderTexture rt;
    private GUIStyle sBtn, sSmall;
    private Texture2D bg;
    /// <summary>
    /// Renderers that HideGun disabled, kept so they can be re-enabled later.
    /// </summary>
    private Renderer[] hiddenGun;
    public const string ItemId = "g:phone";

    /// <summary>
    /// Skipped in batch mode, and the inst check stops a second phone from being created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (Application.isBatchMode || inst) return;
        var g = new GameObject("DordaLin Phone");
        // DontDestroyOnLoad keeps this one phone alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(g);
        inst = g.AddComponent<WEPhone>();
    }
    public static bool Owned { get { return WEBravo.EquippedGear(ItemId); } }

    public static void Model(Transform parent)
    {
        // Builds a Standard-shader material with colour c and glossiness g; emissive materials
        // glow at 90% of their own colour.
        Func<Color, float, bool, Material> M = (c, g, emit) =>
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", g);
            if (emit) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 0.9f); }
            return m;
        };
        // Adds a primitive under parent with the given local pose and removes its collider, so the
        // phone model takes no part in physics.
        Action<PrimitiveType, Vector3, Vector3, Vector3, Material> P =
            (t, pos, sc, rot, m) =>
            {
                var o = GameObject.CreatePrimitive(t);
                Destroy(o.GetComponent<Collider>());
                o.transform.SetParent(parent, false);
                o.transform.localPosition = pos;
                o.transform.localScale = sc;
                o.transform.localEulerAngles = rot;
                o.GetComponent<Renderer>().sharedMaterial = m;
            };

        // Slim smartphone with a camera island at the top
        // (width x height x depth in metres, back of the phone faces the soldier).
        var body = M(new Color(.08f, .08f, .09f), .6f, false);
        // The screen uses the emissive material so it reads as lit.
        var eye  = M(new Color(.12f, .2f, .32f), .95f, true);
        var glass = M(new Color(.02f, .02f, .03f), .95f, false);
        var ring = M(new Color(.45f, .46f, .48f), .8f, false);
        P(PrimitiveType.Cube, Vector3.zero, new Vector3(.075f, .155f, .008f), Vector3.zero, body);
        // glass screen
        P(PrimitiveType.Cube, new Vector3(0, 0, -.0042f), new Vector3(.069f, .147f, .0005f), Vector3.zero, eye);
        // camera island: one block with three lens rings
        P(PrimitiveType.Cube, new Vector3(-.016f, .05f, .0048f), new Vector3(.03f, .036f, .0018f), Vector3.zero, body);
        // Lens centres in phone space. Each gets a metal ring, then a smaller glass disc 0.6 mm
        // further out, so the glass sits on top of the ring.
        Vector2[] lens = { new Vector2(-.024f, .06f), new Vector2(-.024f, .042f), new Vector2(-.008f, .051f) };
        foreach (var l in lens)
        {
            // Rotating 90° about x turns the cylinder's axis to point along z, out of the phone's
            // back, so the y scale becomes the lens thickness.
            P(PrimitiveType.Cylinder, new Vector3(l.x, l.y, .0062f), new Vector3(.011f, .0008f, .011f), new Vector3(90, 0, 0), ring);
            P(PrimitiveType.Cylinder, new Vector3(l.x, l.y, .0068f), new Vector3(.007f, .0006f, .007f), new Vector3(90, 0, 0),
              glass);
        }
        // side button
        P(PrimitiveType.Cube, new Vector3(.0385f, .03f, 0f), new Vector3(.0015f, .02f, .004f), Vector3.zero, ring);

        // Natural pose
        parent.localRotation = Quaternion.Euler(0, 160, 0);
    }

    public static void Toggle()
    {
        // Does nothing if Boot made no instance, as happens in batch mode.
        if (inst) inst.SetOpen(!Open);
    }

    void SetOpen(bool on)
    {
        var b = WEBattle.Instance;
        // Opening is refused without a battle or a living possessed soldier, so Open stays false.
        if (on) { if (!b || !b.Possessed || !b.Possessed.Alive) on = false; }
        Open = on;
        // Full-detail skin is forced only while the phone is open in selfie mode.
        WESkin.ForceFull = on && selfie;
        // Emote on open/close
        if (b && b.Possessed && b.Possessed.Alive)
        {
            // The Phone emote only starts when no emote is playing, and closing only clears the
            // Phone emote, so other emotes are not cut off.
            var now = WEEmote.Current(b.Possessed);
            if (on && now == WEEmote.Kind.None) WEEmote.Play(WEEmote.Kind.Phone);
            else if (!on && now == WEEmote.Kind.Phone) WEEmote.Play(WEEmote.Kind.None);
        }
        // Closing always ends any recording in progress.
        if (!on) StopRec();
        // The camera is kept disabled and draws only through explicit Render calls into rt, never
        // straight to the screen.
        if (cam) cam.enabled = false;
        if (!on) HideGun(null);
    }

    /// <summary>
    /// First restores any renderers hidden earlier, then hides every renderer under r, inactive
    /// children included; a null r only restores.
    /// </summary>
    void HideGun(WEGun r)
    {
        if (hiddenGun != null)
            foreach (var x in hiddenGun) if (x) x.enabled = true;
        hiddenGun = null;
        if (!r) return;
        hiddenGun = r.GetComponentsInChildren<Renderer>(true);
        foreach (var x in hiddenGun) if (x) x.enabled = false;
    }

    void Update()
    {
        // The Open || Owned test lets the phone be closed even when the gear is not equipped,
        // while opening needs Owned.
        if ((WETouch.GetKeyDown(KeyCode.F5) || WETouch.GetKeyDown(KeyCode.F8)) && (Open || Owned)) Toggle();   // manual PC trigger, or the Phone control (TEL)
    }

    void LateUpdate()
    {
        if (!Open) return;
        var b = WEBattle.Instance;
        var S = b ? b.Possessed : null;
        // The camera pose is derived from the head transform, so a break anywhere in this chain
        // closes the phone.
        if (!S || !S.Alive || !S.Body || !S.Body.Body || !S.Body.Body.Head)
        {
            SetOpen(false);
            return;
        }
        // The character stays full-detail in selfie mode and in the phone preview.
        WESkin.ForceFull = selfie;
        // With the rear camera the soldier's rifle is hidden so it does not block the view.
        var pGun = (!selfie && S.Body) ? S.Body.Rifle : null;
        // HideGun runs only when the state has to change: on the rear camera when nothing is
        // hidden yet or the hidden renderers belong to a different rifle, and in selfie mode when
        // something is still hidden. This saves a GetComponentsInChildren call on every frame.
        if (pGun ? (hiddenGun == null || hiddenGun.Length == 0 || !hiddenGun[0] ||
                    !hiddenGun[0].transform.IsChildOf(pGun.transform))
                 : hiddenGun != null)
            HideGun(pGun);

        // Width is capped at 1920 and height keeps the screen's aspect ratio: a 2560x1440 screen
        // gives 1920x1080. The Max(1, …) term avoids division by zero.
        int w = Mathf.Min(Screen.width, 1920), h = Mathf.RoundToInt(w * (float)Screen.height / Mathf.Max(1, Screen.width));
        // After a resolution change the old texture is released here and rebuilt on the next line.
        if (rt)
            { if (rt.width != w || rt.height != h) { rt.Release(); UnityEngine.Object.Destroy(rt); rt = null; } }
        if (!rt) rt = new RenderTexture(w, h, 24) { name = "WE phone", antiAliasing = 2 };

        // Orbit: right-stick horizontal spins the camera around the soldier,
        // vertical changes the distance. Strictly camera motion,
        // the soldier never moves or rotates.
        Vector2 stk = WETouch.Stick;
        // Uses unscaled time so the orbit still works under time scaling. Full stick turns 90°/s
        // and changes distance by 1.5 m/s, with positive y moving the camera closer.
        orbit += stk.x * Time.unscaledDeltaTime * 90f;
        dist = Mathf.Clamp(dist - stk.y * Time.unscaledDeltaTime * 1.5f, 0.6f, 4.0f);

        if (!cam)
        {
            var go = new GameObject("WE phone camera"); go.transform.SetParent(transform, false);
            cam = go.AddComponent<Camera>(); cam.enabled = false;
        }
        var view = b ? b.View : null;
        if (view)
        {
            // Copying the battle view's mask, clear settings and far plane makes the phone see the
            // same layers and background.
            cam.cullingMask = view.cullingMask; cam.clearFlags = view.clearFlags;
            cam.backgroundColor = view.backgroundColor; cam.farClipPlane = view.farClipPlane;
        }
        // A small near plane lets the camera sit close to the head without clipping it.
        cam.nearClipPlane = .05f;
        cam.targetTexture = rt;

        Vector3 head = S.Body.Body.Head.transform.position;
        Vector3 ride = view ? view.transform.forward : S.transform.forward;
        // The forward direction is flattened so the orbit stays level. If the view points straight
        // up or down, world forward is used instead.
        Vector3 fl = new Vector3(ride.x, 0, ride.z);
        if (fl.sqrMagnitude < .0001f) fl = Vector3.forward; fl.Normalize();

        if (selfie)
        {
            // Selfie orbit: the soldier stays centred,
            // the camera circles around him, aimed at the face.
            Vector3 ex = Quaternion.Euler(0, orbit, 0) * fl;
            // Camera height rises with distance: at 0.85 m it sits 0.05 + 0.068 = 0.118 m above
            // the head.
            Vector3 pos = head + ex * dist + Vector3.up * (0.05f + dist * 0.08f);
            cam.transform.position = pos;
            // Aims below the head by min(0.35, 0.14·dist): 0.119 m at dist 0.85, and capped at
            // 0.35 from dist 2.5 upward.
            cam.transform.rotation = Quaternion.LookRotation(head - Vector3.up * Mathf.Min(0.35f, dist * 0.14f) - pos, Vector3.up);
            cam.fieldOfView = 62f;
        }
        else
        {
            // rear camera, zoom, exact battle framing straight along the ride
            cam.transform.position = head + ride * .72f;
            cam.transform.rotation = view ? view.transform.rotation : Quaternion.LookRotation(ride);
            // Zoom divides the field of view: 58°, 29° or 14.5°. The clamp keeps the index inside
            // Zooms.
            cam.fieldOfView = 58f / Zooms[Mathf.Clamp(zoom, 0, 2)];
        }
        // Live phone face moves with the selfie position so the emote lines up with the head view
        WEEmote.PhoneAt = selfie
            ? cam.transform.position - cam.transform.forward * 0.03f
            : head + ride * 0.3f - Vector3.up * 0.08f;
        WEEmote.PhoneRot = cam.transform.rotation;
        try { cam.Render(); } catch { }

        // Each rendered frame and its audio go to the recorder, and recording stops by itself once
        // rec.Elapsed passes 180.
        if (recSince >= 0 && rec != null)
        {
            rec.Frame(rt); rec.FlushAudio();
            if (rec.Elapsed > 180f) StopRec();
        }
    }

    /// <summary>
    /// Copies rt into a CPU texture and writes it as JPEG at quality q. The previous active
    /// RenderTexture is restored after ReadPixels.
    /// </summary>
    void Save(string path, int q)
    {
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); tex.Apply();
        RenderTexture.active = prev;
        System.IO.File.WriteAllBytes(path, tex.EncodeToJPG(q));
        Destroy(tex);
    }

    WEVideo rec;

    void StartRec()
    {
        string msg;
        rec = WEVideo.Begin("phone", out msg, 768, 432, 15);
        // When Begin fails it returns null; its message is then shown for 3 seconds and the state
        // stays not recording.
        if (rec == null) { recSince = -1; this.msg = msg; msgUntil = Time.unscaledTime + 3; return; }
        recSince = Time.unscaledTime; rec.EnableAudio(); Ears.Hear(rec);
    }

    void StopRec()
    {
        // The guard makes repeated calls harmless, which matters because SetOpen calls this on
        // every close.
        if (recSince < 0) return;
        recSince = -1;
        // The text returned by End becomes the on-screen message for 4 seconds.
        msg = rec != null ? rec.End() : "";
        rec = null;
        msgUntil = Time.unscaledTime + 4f;
    }

    void Shoot()
    {
        if (!rt || !cam) return;
        Light l = null;
        try
        {
            // The flash is a temporary point light 10 cm in front of the lens that exists only for
            // this render and is destroyed afterwards.
            if (flashOn)
            {
                l = new GameObject("WE phone flash").AddComponent<Light>();
                l.type = LightType.Point; l.range = 14; l.intensity = 3.2f;
                l.color = new Color(1f, .97f, .92f);
                l.transform.position = cam.transform.position + cam.transform.forward * .1f;
            }
            // Renders again so the flash light shows in the captured image.
            cam.Render();
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); tex.Apply();
            RenderTexture.active = prev;
            byte[] jpg = tex.EncodeToJPG(92);
            // The new texture is kept as the gallery thumbnail, and the previous thumbnail is
            // destroyed so only one is held.
            if (thumb) Destroy(thumb);
            thumb = tex;
            string name = "DordaLin_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
            string pth = System.IO.Path.Combine(Application.persistentDataPath, name);
            System.IO.File.WriteAllBytes(pth, jpg);
            bool g = ToGallery(pth, name);
            msg = g ? "Photo saved to the gallery" : "Photo saved: " + pth;
            Debug.Log("[WE] photo : " + pth + (g ? " (galerie)" : ""));
        }
        catch (Exception ex) { msg = "Photo failed"; Debug.LogWarning("[WE] photo : " + ex.Message); }
        if (l) Destroy(l.gameObject);
        // The white flash overlay and the message are shown even when the capture failed.
        flashUntil = Time.unscaledTime + .15f;
        msgUntil = Time.unscaledTime + 2.5f;
    }

    /// Captures exactly what the battle camera sees, even when the phone is not open.
    public static string CaptureView()
    {
        var b = WEBattle.Instance;
        var cam = b ? b.View : Camera.main;
        if (!cam) return "No camera";
        RenderTexture tmp = null;
        // The battle camera's own target is saved and put back here, and again in the catch block,
        // so the camera keeps rendering normally; the finally block always releases the temporary
        // texture.
        RenderTexture prev = cam.targetTexture;
        try
        {
            int w = Mathf.Min(Screen.width, 1920), h = Mathf.RoundToInt(w * (float)Screen.height / Mathf.Max(1, Screen.width));
            tmp = RenderTexture.GetTemporary(w, h, 24);
            cam.targetTexture = tmp;
            cam.Render();
            cam.targetTexture = prev;
            var old = RenderTexture.active;
            RenderTexture.active = tmp;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = old;
            string name = "DordaLin_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
            string path = System.IO.Path.Combine(Application.persistentDataPath, name);
            System.IO.File.WriteAllBytes(path, tex.EncodeToJPG(92));
            Destroy(tex);
            // The returned string is a user-facing status text.
            return ToGallery(path, name) ? (WELang.French ? "Photo enregistrée dans la galerie" : "Photo saved to the gallery") : "Photo: " + path;
        }
        catch (Exception e) { cam.targetTexture = prev; return "Photo failed: " + e.Message; }
        finally { if (tmp) RenderTexture.ReleaseTemporary(tmp); }
    }

    static bool ToGallery(string path, string name)
    {
        return false;
    }

    Texture2D thumb;
    /// <summary>
    /// Shared circle textures, built once by the first OnGUI call.
    /// </summary>
    static Texture2D disc, ringTex;
    static readonly float[] Zooms = { 1f, 2f, 4f };

    static Texture2D Circle(bool hollow)
    {
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // d is the distance from the texture centre (63.5, 63.5). Alpha is 1 up to d = 62
                // and falls to 0 at d = 63. The hollow version is also transparent below about d =
                // 54, which leaves a ring roughly 9 px wide.
                float d = Mathf.Sqrt((x - 63.5f) * (x - 63.5f) + (y - 63.5f) * (y - 63.5f));
                float a = Mathf.Clamp01(63f - d); // 1px antialias
                if (hollow) a *= Mathf.Clamp01(d - (63f - 8.96f));
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        t.Apply();
        return t;
    }

    void OnGUI()
    {
        if (!Open || !rt) return;
        // Sizes are fractions of the screen height u so the layout scales with resolution;
        // horizontal positions are anchored on W.
        float u = Screen.height, W = Screen.width;
        bool fr = WELang.French;
        // Styles are built lazily on the first draw. The 1x1 transparent bg texture means buttons
        // show only their text.
        if (sBtn == null)
        {
            bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(0, 0, 0, 0)); bg.Apply();
            sBtn = new GUIStyle { fontSize = Mathf.RoundToInt(u * .030f), fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white, background = bg } };
            sSmall = new GUIStyle { fontSize = Mathf.RoundToInt(u * .026f), alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        }
        if (!disc) { disc = Circle(false); ringTex = Circle(true); }
        // The negative depth draws this GUI in front of GUI with a higher depth value.
        GUI.depth = -70;

        // Viewfinder
        var full = new Rect(0, 0, W, u);
        // rt has the screen's aspect ratio, so ScaleAndCrop fills the screen with little or no
        // cropping.
        GUI.DrawTexture(full, rt, ScaleMode.ScaleAndCrop, false);
        if (Time.unscaledTime < flashUntil) { GUI.color = new Color(1, 1, 1, 0.85f); GUI.DrawTexture(full, Texture2D.whiteTexture); GUI.color = Color.white; }

        // Top bar: flash toggle, record indicator
        float topH = u * .10f;
        GUI.color = new Color(0, 0, 0, 0.55f); GUI.DrawTexture(new Rect(0, 0, W, topH), Texture2D.whiteTexture); GUI.color = Color.white;
        // Yellow text marks the active state; this style is created anew on each OnGUI call.
        var styleOn = new GUIStyle(sBtn) { normal = { textColor = new Color(1f, .83f, .2f), background = bg } };
        WETap.Button(new Rect(u * .02f, 0, u * .30f, topH), flashOn ? "⚡ FLASH ON" : "⚡ FLASH OFF", flashOn ? styleOn : sBtn, () => { flashOn = !flashOn; });
        if (recSince >= 0)
        {
            GUI.color = new Color(.9f, .1f, .1f, .9f);
            GUI.DrawTexture(new Rect(W * .5f - u * .09f, topH * .2f, u * .18f, topH * .6f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Elapsed seconds shown as mm:ss, for example 75 s shows as "01:15".
            int s = Mathf.FloorToInt(Time.unscaledTime - recSince);
            GUI.Label(new Rect(W * .5f - u * .09f, topH * .2f, u * .18f, topH * .6f), (s / 60).ToString("00") + ":" + (s % 60).ToString("00"), sBtn);
        }
        WETap.Button(new Rect(W - u * .22f, 0, u * .20f, topH), fr ? "FERMER" : "CLOSE", sBtn, () => SetOpen(false));

        // Bottom bar: zoom, mode, shutter
        float botH = u * .28f, botY = u - botH;
        GUI.color = new Color(0, 0, 0, .55f); GUI.DrawTexture(new Rect(0, botY, W, botH), Texture2D.whiteTexture); GUI.color = Color.white;
        float rowY = botY + u * .01f, smallH = u * .060f;
        // Mode first and left of centre so it never overlaps the shutter circle
        WETap.Button(new Rect(W * .5f - u * .27f, rowY, u * .22f, smallH), fr ? "VIDÉO" : "VIDEO", video ? styleOn : sBtn, () => video = true);
        // Switching to photo mode stops any recording first.
        WETap.Button(new Rect(W * .5f + u * .05f, rowY, u * .22f, smallH), "PHOTO", video ? sBtn : styleOn, () => { if (video) StopRec(); video = false; });
        // Zoom only when the rear camera is showing.
        if (!selfie)
        {
            // zoom disc
            var zr = new Rect(W * .5f - u * .045f, botY - u * .11f, u * .09f, u * .09f);
            GUI.color = new Color(0, 0, 0, .5f); GUI.DrawTexture(zr, disc); GUI.color = Color.white;
            // Cycles 1x, 2x, 4x and is highlighted above 1x.
            WETap.Button(zr, Zooms[zoom].ToString("0") + "x", zoom > 0 ? styleOn : sBtn, () => zoom = (zoom + 1) % 3);
        }
        // Shutter
        float shutR = u * .15f;
        var ring = new Rect(W * .5f - shutR * .5f, rowY + smallH + u * .015f, shutR, shutR);
        GUI.DrawTexture(ring, ringTex);
        // While recording, the inner button shrinks to 42% and turns into a red square; otherwise
        // it is a disc at 80% of the ring, red in video mode.
        float btnR = shutR * (video && recSince >= 0 ? .42f : .8f);
        GUI.color = video ? new Color(.92f, .15f, .12f) : Color.white;
        GUI.DrawTexture(new Rect(ring.center.x - btnR * .5f, ring.center.y - btnR * .5f, btnR, btnR),
                        video && recSince >= 0 ? Texture2D.whiteTexture : disc);
        GUI.color = Color.white;
        // In photo mode the shutter takes a picture; in video mode it starts or stops recording.
        WETap.Button(ring, "", GUIStyle.none, () => { if (!video) Shoot(); else if (recSince < 0) StartRec(); else StopRec(); });
        // Gallery thumbnail
        var thr = new Rect(W * .5f - u * .42f, ring.y + shutR * .15f, shutR * .7f, shutR * .7f);
        GUI.color = new Color(1, 1, 1, .9f); GUI.DrawTexture(new Rect(thr.x - 2, thr.y - 2, thr.width + 4, thr.height + 4), Texture2D.whiteTexture); GUI.color = Color.white;
        if (thumb) GUI.DrawTexture(thr, thumb, ScaleMode.ScaleAndCrop);
        else { GUI.color = new Color(.15f, .15f, .15f); GUI.DrawTexture(thr, Texture2D.whiteTexture); GUI.color = Color.white; }
        // Selfie / rear flip
        var flr = new Rect(W * .5f + u * .28f, ring.y + shutR * .12f, shutR * .76f, shutR * .76f);
        GUI.color = new Color(1, 1, 1, .25f); GUI.DrawTexture(flr, disc); GUI.color = Color.white;
        // Flipping the camera updates the full-detail skin at once instead of waiting for the next
        // LateUpdate, and resets arm.
        WETap.Button(flr, "⟲", sBtn, () => { selfie = !selfie; WESkin.ForceFull = selfie;
                                              arm = Vector2.zero; });
        GUI.Label(new Rect(flr.x - shutR * .3f, flr.yMax, flr.width + shutR * .6f, u * .035f),
                  selfie ? "SELFIE" : (fr ? "ARRIÈRE" : "REAR"), sSmall);

        // Feedback message
        if (Time.unscaledTime < msgUntil)
            GUI.Label(new Rect(0, botY - u * .17f, W, u * .05f), msg, sSmall);

        // Selfie joystick hint
        if (selfie)
            GUI.Label(new Rect(u * .02f, botY + u * .02f, W * .25f, u * .06f),
                      fr ? "Joystick : tourner / rapprocher" : "Joystick: orbit / distance", sSmall);

        // Emote picker button
        var eb = new Rect(W * .5f - u * .72f, ring.y + shutR * .2f, u * .22f, shutR * .6f);
        // Only sets the picker flag.
        WETap.Button(eb, "EMOTES", sBtn, () => WEEmote.PickerOpen = true);
    }
}
