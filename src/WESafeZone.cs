/*
 * Each team's base is a flat circle of Radius around a point drawn between the team's base marker
 * and its hamlet. Blocks applies these circles, plus the bunker and base guard states, to veto
 * hits. A persistent instance created before the first scene load uses Update to warn the
 * possessed player through Say while fire is held. OnGUI shows a banner inside the player's own
 * base and a countdown inside the enemy's, then draws whichever msg has not expired. msg and
 * msgUntil are shared between Say, the countdown and the drawing.
 */
using UnityEngine;
using DordaLin;

// The main bases are not a battlefield : you do not fight there, and the other
// side does not fight you there.
public class WESafeZone : MonoBehaviour
{
    public const float Radius = 38f;

    public static bool InBase(Vector3 p, int team)
    {
        Vector3 t;
        if (!BaseOf(team, out t))
        {
            return false;
        }
        float dx = p.x - t.x;
        float dz = p.z - t.z;
        // Only horizontal distance counts, and height is ignored; a point exactly 38 away is
        // outside.
        return dx * dx + dz * dz < Radius * Radius;
    }

    public static bool BaseOf(int team, out Vector3 at)
    {
        at = Vector3.zero;
        WEBattle d = WEBattle.Instance;
        // Returns false, with at left at zero, when there is no battle, the team index is out of
        // range, or the base transform is missing.
        if (!d || d.Teams == null || team < 0 || team >= d.Teams.Length || !d.Teams[team].Base)
        {
            return false;
        }
        // Pulled from the base marker towards the team's hamlet, where there is one.
        Vector3? piece = WETrenchField.HamletCentre(team);
        // The point is 0.6 of the way to the hamlet: a marker at (0,0,0) and a hamlet at (10,0,0)
        // give (6,0,0).
        at = piece.HasValue ? Vector3.Lerp(d.Teams[team].Base.position, piece.Value, 0.6f)
            : d.Teams[team].Base.position;
        return true;
    }

    // A shot, a round or a transport sitter whose victim is standing inside
    // their own team's base.
    public static bool Blocks(WEBrain shooter, WEBrain victim, bool bullet)
    {
        if (!victim)
        {
            return false;
        }
        // In the bunker every hit on a real victim is blocked, self hits included.
        if (WEBunker.On)
        {
            return true;
        }
        if (shooter == victim)
        {
            return false;
        }
        // A victim inside their own base is protected whoever shoots.
        if (InOwnBase(victim))
        {
            return true;
        }
        if (shooter && WEBaseGuard.Flying(shooter))
        {
            return true;
        }
        // A bullet fired from inside your own base only hits inside it.
        if (bullet && shooter && InOwnBase(shooter) && !InBase(Where(victim), shooter.Team))
        {
            return true;
        }
        return false;
    }

    // Here may throw; the transform is the fallback.
    private static Vector3 Where(WEBrain b)
    {
        try
        {
            return b.Here;
        }
        catch
        {
            return b.transform.position;
        }
    }

    public static bool InOwnBase(WEBrain b)
    {
        // Only teams 0 and 1 have bases here; a brain without a body never counts as inside.
        if (!b || !b.Body || (b.Team != 0 && b.Team != 1))
        {
            return false;
        }
        return InBase(Where(b), b.Team);
    }

    private static WESafeZone inst;
    private float msgUntil;
    private string msg = "";
    private float nextMsg;
    private GUIStyle sBanner;
    private GUIStyle sMsg;

    private void Awake()
    {
        useGUILayout = false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (inst || Application.isBatchMode)
        {
            return;
        }
        GameObject o = new GameObject("DordaLin safe zones");
        DontDestroyOnLoad(o);
        inst = o.AddComponent<WESafeZone>();
    }

    private void Say(string text, float secs)
    {
        // While the same line is still up, keep it up for as long as the
        // finger stays down, without handing the throttle a fresh message
        // every frame.
        if (Time.unscaledTime < nextMsg && msg == text)
        {
            // The same text within 0.5 s of its last fresh start only has its expiry pushed back.
            msgUntil = Time.unscaledTime + secs;
        }
        else
        {
            msg = text;
            msgUntil = Time.unscaledTime + secs;
            nextMsg = Time.unscaledTime + 0.5f;
        }
    }

    private void Update()
    {
        WEBattle b = WEBattle.Instance;
        if (!b)
        {
            return;
        }
        WEBrain d = b.Possessed;
        if (!d || !d.Alive || (d.Team != 0 && d.Team != 1))
        {
            return;
        }
        // Warnings are raised only while fire is held, and re-sent each frame, which keeps them on
        // screen.
        if (!d.Input.Fire)
        {
            return;
        }
        if (WEBunker.On)
        {
            // In the bunker, the only rule is the firing range.
            if (!WEBunker.CanFire(d.Here))
            {
                Say(WELang.T("Shoot only at the firing range"), 2f);
            }
            return;
        }
        if (InOwnBase(d))
        {
            Say(WELang.T("Leave the main base to shoot"), 2.5f);
            return;
        }
        // Where the camera looks, stopping on the first solid thing.
        Camera cam = Camera.main;
        if (!cam)
        {
            return;
        }
        RaycastHit hit;
        // The ray starts 0.6 m ahead of the camera and reaches 400 m. It skips layer 2, Unity's
        // Ignore Raycast layer, and triggers. Since the team is 0 or 1, 1 - d.Team is the other
        // side.
        if (Physics.Raycast(cam.transform.position + cam.transform.forward * 0.6f,
                cam.transform.forward, out hit, 400f, ~(1 << 2), QueryTriggerInteraction.Ignore)
            && InBase(hit.point, 1 - d.Team))
        {
            Say(WELang.T("Do not shoot at the enemy main base"), 2.5f);
        }
    }

    private void OnGUI()
    {
        if (WEGameMaster.On)
        {
            return;
        }
        // Nothing is drawn behind the death screen or the open map.
        if (Event.current.type != EventType.Repaint || WERealism.DeadScreen || WEMap.Open)
        {
            return;
        }
        WEBattle b = WEBattle.Instance;
        if (!b || WENet.State != WEState.InGame)
        {
            return;
        }
        WEBrain d = b.Possessed;
        if (!d || !d.Alive)
        {
            return;
        }
        // The layout is scaled against a 1080 pixel height; at 720, sc is about 0.67.
        float sc = Screen.height / 1080f;
        if (sBanner == null)
        {
            sBanner = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = WEUiSkin.BoldStyle,
                normal = { textColor = new Color(0.55f, 0.9f, 0.55f) },
            };
            sMsg = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = WEUiSkin.BoldStyle,
                normal = { textColor = new Color(1f, 0.35f, 0.25f) },
            };
        }
        if (InOwnBase(d))
        {
            sBanner.fontSize = Mathf.RoundToInt(20f * sc);
            Rect r = new Rect(Screen.width * 0.5f - 300f * sc, 132f * sc, 600f * sc, 30f * sc);
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(r, WELang.T("MAIN BASE - protected zone, leave it to fight"), sBanner);
        }
        else if (WEBaseGuard.InEnemyZone(d))
        {
            // A countdown to get out of the enemy base.
            if (zoneEnter < 0f)
            {
                // The first frame inside the enemy zone starts the clock.
                zoneEnter = Time.unscaledTime;
            }
            // The countdown runs from 6 to 0: 2.3 s in, it shows ceil(3.7), which is 4, and it
            // never goes below 0.
            int left = Mathf.Max(0, Mathf.CeilToInt(6f - (Time.unscaledTime - zoneEnter)));
            msg = WELang.T("ENEMY MAIN BASE - turn back or you die") + "  " + left.ToString();
            // The countdown is refreshed each repaint, overwriting any Say line, and it lapses 0.3
            // s after the player leaves.
            msgUntil = Time.unscaledTime + 0.3f;
        }
        // A fresh entry starts the clock again.
        if (!WEBaseGuard.InEnemyZone(d))
        {
            zoneEnter = -1f;
        }
        if (Time.unscaledTime < msgUntil && msg.Length > 0)
        {
            sMsg.fontSize = Mathf.RoundToInt(30f * sc);
            Rect r = new Rect(Screen.width * 0.5f - 450f * sc, Screen.height * 0.3f,
                900f * sc, 44f * sc);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(r, msg, sMsg);
        }
        GUI.color = Color.white;
    }

    /// <summary>
    /// -1 marks that the player is not in the enemy zone.
    /// </summary>
    private float zoneEnter = -1f;
}
