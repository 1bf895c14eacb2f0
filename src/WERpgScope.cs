/*
 * A single persistent sight object is created before the first scene loads and then works in two
 * steps each frame. LateUpdate checks whether the possessed soldier is holding a launcher in first
 * person and aiming down sights. It hides that launcher's renderers while aiming, restores them
 * afterwards, and publishes the result as Active. OnGUI reads Active and draws the overlay on
 * repaint: black bars outside a centred lens, a vignette texture built once, then chevrons,
 * horizon ticks and a distance scale, all sized in units of the lens radius.
 */
using UnityEngine;
using DordaLin;

// The antitank launcher's iron sights.
//
// While the launcher is aimed in first person its body is hidden and a round
// eyepiece with a ranging card is drawn over the screen.
public class WERpgScope : MonoBehaviour
{
    public const float Zoom = 2.7f;

    // True while the launcher is up in front of the eye.
    public static bool Active { get; private set; }

    /// <summary>
    /// Guards Boot so only one sight object is ever created.
    /// </summary>
    private static WERpgScope inst;
    /// <summary>
    /// The launcher whose renderers are currently forced off; it is kept so they can be switched
    /// back on even after the soldier changes weapons.
    /// </summary>
    private WEGun hidden;
    private Texture2D eyepiece;
    private Texture2D white;
    private GUIStyle sNum;

    /// <summary>
    /// When set, Active stays true with no launcher aimed, so the overlay still draws.
    /// </summary>
    public static bool ForceVehicle;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        // Batch mode has no window to draw in.
        if (inst || Application.isBatchMode)
        {
            return;
        }
        GameObject o = new GameObject("DordaLin RPG sight");
        DontDestroyOnLoad(o);
        inst = o.AddComponent<WERpgScope>();
    }

    private static WEGun Launcher(out WEBattle b)
    {
        b = WEBattle.Instance;
        // Returns null outside first person or without a possessed body; b is assigned either way,
        // so the caller can read AimingDownSights.
        if (!b || !b.FirstPerson || !b.Possessed || !b.Possessed.Body)
        {
            return null;
        }
        WEGun g = b.Possessed.Body.Rifle;
        return g && g.Held && g.Launcher ? g : null;
    }

    private void Show(WEGun r, bool on)
    {
        if (!r)
        {
            return;
        }
        Renderer[] rs = r.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            // forceRenderingOff stops drawing without deactivating anything, so the launcher keeps
            // moving and updating unseen.
            rs[i].forceRenderingOff = !on;
        }
    }

    private void Awake()
    {
        useGUILayout = false;
    }

    // After WEGun has moved the rifle this frame.
    private void LateUpdate()
    {
        WEBattle b;
        WEGun g = Launcher(out b);
        bool on = g && b.AimingDownSights;
        // Restoring runs before hiding, so switching straight from one launcher to another
        // re-shows the old one and hides the new one in the same frame.
        if (hidden && (hidden != g || !on))
        {
            Show(hidden, true);
            hidden = null;
        }
        if (on && hidden != g)
        {
            Show(g, false);
            hidden = g;
        }
        Active = on || ForceVehicle;
    }

    private void OnGUI()
    {
        if (WEGameMaster.On)
        {
            return;
        }
        // OnGUI runs for several events per frame; drawing only on Repaint draws the overlay once.
        if (!Active || Event.current.type != EventType.Repaint)
        {
            return;
        }

        float w = Screen.width;
        float h = Screen.height;
        // The vignette is built only once and kept for later frames.
        if (!eyepiece)
        {
            eyepiece = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            eyepiece.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // r is the pixel centre's distance from the middle, divided by the radius: 0
                    // at the centre and 1 at the inscribed circle, above 1 in the corners.
                    float r = new Vector2(x - 128f + 0.5f, y - 128f + 0.5f).magnitude / 128f;
                    // Alpha is 0 inside r 0.9 and fully black from r 1 outwards; at r 0.95, f is
                    // 0.5 and so alpha is 0.5.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.90f) / 0.10f));
                    eyepiece.SetPixel(x, y, new Color(0f, 0f, 0f, a));
                }
            }
            eyepiece.Apply();
            white = Texture2D.whiteTexture;
        }

        // The field, and the lens inside it.
        float rad = h * 0.47f;
        float cx = w * 0.5f;
        float cy = h * 0.5f;
        // For a 1080 pixel tall screen, rad is 507.6 and the lens is a 1015.2 pixel square.
        Rect lens = new Rect(cx - rad, cy - rad, 2f * rad, 2f * rad);

        GUI.color = Color.black;
        // These four bars blacken everything outside the lens square, each overlapping it by one
        // pixel so no seam shows.
        GUI.DrawTexture(new Rect(0f, 0f, lens.x + 1f, h), white);
        GUI.DrawTexture(new Rect(lens.xMax - 1f, 0f, w - lens.xMax + 1f, h), white);
        GUI.DrawTexture(new Rect(lens.x, 0f, lens.width, lens.y + 1f), white);
        GUI.DrawTexture(new Rect(lens.x, lens.yMax - 1f, lens.width, h - lens.yMax + 1f), white);
        GUI.color = Color.white;
        GUI.DrawTexture(lens, eyepiece);

        // The card, drawn on the window so it sits on the glass rather than on
        // the world.
        GUI.color = new Color(0.02f, 0.02f, 0.02f, 0.92f);
        // The line thickness is never below 2 pixels; at 1080 it is about 3.
        float th = Mathf.Max(2f, h * 0.0028f);
        // Every card mark below is measured in step, a tenth of the lens radius.
        float step = rad / 10f;
        for (int i = 0; i < 5; i++)
        {
            // Chevrons stack downwards from the centre, 0.95 step apart.
            float y = cy + i * step * 0.95f;
            float s = i == 0 ? step * 0.75f : step * 0.45f;
            Chevron(cx, y, s, th);
            if (i > 0)
            {
                Rect t = new Rect(cx + step * 0.7f, y - step * 0.25f, step * 1.4f, step * 0.5f);
                // The lower chevrons are numbered 2 to 5; the centre chevron has no number.
                Label(t, (i + 1).ToString(), step * 0.42f);
            }
        }
        // The horizon, broken either side of the centre, with its ticks.
        GUI.DrawTexture(new Rect(cx - 6f * step, cy - th * 0.5f, 4.6f * step, th), white);
        // The horizon has a gap of 1.4 step on each side of centre.
        GUI.DrawTexture(new Rect(cx + 1.4f * step, cy - th * 0.5f, 4.6f * step, th), white);
        for (int i = 1; i <= 5; i++)
        {
            // Ticks sit at 1.4, 2.32, 3.24 and so on, in steps; odd ones are longer.
            float d = (1.4f + (i - 1) * 0.92f) * step;
            float l = i % 2 == 1 ? step * 0.45f : step * 0.25f;
            // Each tick rises from the horizon upwards, since GUI y grows downwards.
            GUI.DrawTexture(new Rect(cx - d - 0.55f * step - th * 0.5f, cy - l, th, l), white);
            GUI.DrawTexture(new Rect(cx + d + 0.55f * step - th * 0.5f, cy - l, th, l), white);
        }
        // The 2 4 6 8 10 scale.
        float lx = cx - 6.2f * step;
        // The scale sits down and to the left of centre.
        float ly = cy + 6.2f * step;
        GUI.DrawTexture(new Rect(lx, ly, 4.2f * step, th), white);
        for (int i = 0; i <= 8; i++)
        {
            float x = lx + i * 0.5f * step;
            // Each mark is a small square lifted t above the line; t falls from 2.6 step at i 0 to
            // about 0.6 step at i 8.
            float t = 2.6f / (1f + i * 0.42f) * step;
            GUI.DrawTexture(new Rect(x, ly - t, th, th * 1.2f), white);
        }
        Label(new Rect(lx - 0.4f * step, ly + 0.2f * step, 4.8f * step, 0.6f * step),
            "2   4   6   8   10", step * 0.38f);

        // Resets the tint so later GUI drawing is not darkened.
        GUI.color = Color.white;
    }

    // The apex up.
    private void Chevron(float x, float y, float s, float t)
    {
        // The dot count is about one per thickness along each arm, so dots touch; it is never
        // below 6.
        int n = Mathf.Max(6, Mathf.RoundToInt(s / t));
        for (int i = 0; i <= n; i++)
        {
            float f = (float)i / n;
            // Both arms fall away from (x, y) with a slope of 0.6, which leaves the apex at the
            // top on screen.
            GUI.DrawTexture(new Rect(x - f * s - t * 0.5f,
                y + f * s * 0.6f - t * 0.5f, t, t), white);
            GUI.DrawTexture(new Rect(x + f * s - t * 0.5f,
                y + f * s * 0.6f - t * 0.5f, t, t), white);
        }
    }

    private void Label(Rect r, string text, float size)
    {
        // The style is built once; only the font size changes per call.
        if (sNum == null)
        {
            sNum = new GUIStyle
            {
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.02f, 0.02f, 0.02f, 0.92f) },
            };
        }
        sNum.fontSize = Mathf.Max(10, Mathf.RoundToInt(size));
        GUI.Label(r, text, sNum);
    }
}
