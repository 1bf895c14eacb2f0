using UnityEngine;

// Hold breath while aiming down sights: holding the key steadies the aim and drains a short
// breath stock bar. When the stock runs out you gasp for a few seconds and the aim wobbles hard.
// Releasing the key lets the stock refill. SwayK scales the aim wobble.
public class WEBreath : MonoBehaviour
{
    public const KeyCode Key = KeyCode.F7;
    static WEBreath inst;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot()
    {
        if (inst || Application.isBatchMode) return;
        var go = new GameObject("DordaLin breath"); Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<WEBreath>();
    }

    public static bool Aiming
    {
        get
        {
            var b = DordaLin.WEBattle.Instance;
            return b && b.Possessed && b.Possessed.Alive && b.AimingDownSights && !WECarCam.Gunner && !WENet.MeSeated;
        }
    }

    public static float Stock = 1f;
    public static bool Holding { get; private set; }
    public static float SwayK { get; private set; } = 1f;   // multiplier on aim sway
    const float HoldTime = 6f, Refill = 4f, Gasp = 3f;      // 6s breath, 4s to refill, 3s gasp
    /// <summary>
    /// Starting below zero keeps the first frames out of a gasp.
    /// </summary>
    static float gaspUntil = -10f;
    Texture2D px;

    void Update()
    {
        float dt = UnityEngine.Time.deltaTime;
        if (Aiming && WETouch.GetKey(Key) && Stock > 0f && UnityEngine.Time.time > gaspUntil)
        {
            Holding = true;
            // A full stock lasts 6 s, draining 1/6 per second.
            Stock = Mathf.Max(0f, Stock - dt / HoldTime);
            if (Stock <= 0f) { gaspUntil = UnityEngine.Time.time + Gasp; Holding = false; }
        }
        else
        {
            Holding = false;
            // The stock does not refill during a gasp. Refill takes 4 s from empty to full, so a
            // stock of 0.5 fills in 2 s.
            if (UnityEngine.Time.time > gaspUntil) Stock = Mathf.Min(1f, Stock + dt / Refill);
        }
        // sway: breath-hold = almost no wobble; gasping = wild; otherwise normal
        float target = Holding ? 0.12f : UnityEngine.Time.time < gaspUntil ? 2.2f : 1f;
        // SwayK eases rather than jumps. It moves 5 per second toward the steady 0.12, so from 1
        // it takes about 0.18 s. Otherwise it moves 2 per second.
        SwayK = Mathf.MoveTowards(SwayK, target, dt * (Holding ? 5f : 2f));
    }

    void OnGUI()
    {
        // Drawing only on Repaint avoids drawing the bar again for each layout or input event.
        if (Event.current.type != EventType.Repaint || WEGameMaster.On || WETouchControls.VehicleHud) return;
        // A full, idle bar stays hidden.
        if (!Aiming || (Stock >= 0.999f && !Holding)) return;
        if (!px) { px = new Texture2D(1, 1); px.SetPixel(0, 0, Color.white); px.Apply(); }
        float w = Screen.width, h = Screen.height, bw = h * 0.16f, bh = Mathf.Max(3f, h * 0.006f);
        var r = new Rect((w - bw) * 0.5f, h * 0.62f, bw, bh);
        GUI.color = new Color(0, 0, 0, 0.45f); GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), px);
        GUI.color = Time.time < gaspUntil ? new Color(0.9f, 0.35f, 0.25f, 0.85f)
                : Holding ? new Color(0.75f, 0.9f, 1f, 0.9f) : new Color(1f, 1f, 1f, 0.6f);
        GUI.DrawTexture(new Rect(r.x, r.y, r.width * Stock, r.height), px);
        GUI.color = Color.white;
    }
}
