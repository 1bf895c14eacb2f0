using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Gestures: a soldier waves, salutes, points, cheers, swings a spade or holds his phone. While
/// a gesture runs his weapon stays down (no aiming, no viewmodel) and his body stands still. The local player picks one
/// from the picker (the emote key, or the phone's button); every other player sees it through
/// the host (request 49, message 134). Also draws the two sides' flags.
/// </summary>
public static class WEEmote
{
    public enum Kind { None, Phone, Wave, Salute, Point, Cheer, Dig }

    /// <summary>Seconds each gesture lasts; the phone is held until put away.</summary>
    static readonly float[] Length = { 0f, float.PositiveInfinity, 2.5f, 2.5f, 2f, 3f, 1.2f };
    static readonly string[] Names = { "", "Phone", "Wave", "Salute", "Point", "Cheer", "Dig" };

    struct Playing { public Kind Kind; public float Since; }
    static readonly Dictionary<WEBrain, Playing> playing = new Dictionary<WEBrain, Playing>();
    static readonly List<WEBrain> scratch = new List<WEBrain>();
    static readonly Texture2D[] flags = new Texture2D[2];
    static Runner runner;
    static GameObject phone;

    /// <summary>Where the live phone face is this frame, set by the phone while it is out.</summary>
    public static Vector3 PhoneAt { get; set; }
    public static Quaternion PhoneRot { get; set; } = Quaternion.identity;

    /// <summary>The gesture picker is open.</summary>
    public static bool PickerOpen
    {
        get => pickerOpen;
        set
        {
            pickerOpen = value;
            if (value) Ensure();
        }
    }
    static bool pickerOpen;

    public static Kind Current(WEBrain b)
    {
        if (!b || !playing.TryGetValue(b, out Playing p)) return Kind.None;
        return Time.time - p.Since < Length[(int)p.Kind] ? p.Kind : Kind.None;
    }

    /// <summary>The weapon is kept down for a gesture. Asked every frame for the possessed soldier,
    /// it also keeps the picker's key listened to.</summary>
    public static bool Holstering(WEBrain b)
    {
        Ensure();
        return Current(b) != Kind.None;
    }

    /// <summary>The local player's gesture, shown here and sent to the others.</summary>
    public static void Play(Kind k)
    {
        WEBattle battle = WEBattle.Instance;
        WEBrain me = battle ? battle.Possessed : null;
        if (!me || !me.Alive) return;
        Apply(me, k);
        WENet.EmoteRequest((byte)k);
    }

    /// <summary>A soldier starts a gesture, or stops it with None.</summary>
    public static void Apply(WEBrain b, Kind k)
    {
        if (!b) return;
        Ensure();
        if (k == Kind.None || (int)k >= Length.Length)
        {
            playing.Remove(b);
            return;
        }
        playing[b] = new Playing { Kind = k, Since = Time.time };
    }

    /// <summary>Someone dug here: the man standing at the spot swings his spade.</summary>
    public static void SwingNear(Vector3 at)
    {
        WEBrain best = null;
        float bestD = 2.5f;
        foreach (WEBrain b in WEBrain.All)
        {
            if (!b || !b.Alive) continue;
            float d = (b.Here - at).magnitude;
            if (d < bestD) { bestD = d; best = b; }
        }
        if (best) Apply(best, Kind.Dig);
    }

    /// <summary>The flag of a side: Ukraine blue over yellow, Russia white, blue and red.</summary>
    public static Texture2D FlagTex(int team)
    {
        int t = Mathf.Clamp(team, 0, 1);
        if (flags[t]) return flags[t];
        const int w = 48, h = 32;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "WE flag " + WEFactions.TeamNames[t], wrapMode = TextureWrapMode.Clamp };
        Color32[] stripes = t == 0
            ? new[] { new Color32(255, 213, 0, 255), new Color32(0, 91, 187, 255) }
            : new[] { new Color32(213, 43, 30, 255), new Color32(0, 57, 166, 255), new Color32(255, 255, 255, 255) };
        var px = new Color32[w * h];
        // Rows run bottom to top, so the first stripe is the lowest.
        for (int y = 0; y < h; y++)
        {
            Color32 c = stripes[Mathf.Min(stripes.Length - 1, y * stripes.Length / h)];
            for (int x = 0; x < w; x++) px[y * w + x] = c;
        }
        tex.SetPixels32(px);
        tex.Apply();
        return flags[t] = tex;
    }

    static void Ensure()
    {
        if (!runner) runner = new GameObject("WE emotes").AddComponent<Runner>();
    }

    /// <summary>Ends gestures that ran out, keeps the phone in hand, draws the picker.</summary>
    sealed class Runner : MonoBehaviour
    {
        GUIStyle style;

        void Update()
        {
            scratch.Clear();
            foreach (KeyValuePair<WEBrain, Playing> kv in playing)
                if (!kv.Key || !kv.Key.Alive || Time.time - kv.Value.Since >= Length[(int)kv.Value.Kind]) scratch.Add(kv.Key);
            foreach (WEBrain b in scratch) playing.Remove(b);

            WEBattle battle = WEBattle.Instance;
            WEBrain me = battle ? battle.Possessed : null;
            if (me && me.Alive && WETouch.GetKeyDown(KeyCode.Comma)) pickerOpen = !pickerOpen;
            if (!me || !me.Alive) pickerOpen = false;
            if (pickerOpen && Input.GetKeyDown(KeyCode.Escape)) pickerOpen = false;

            // The phone sits in the hand where the phone screen says it is.
            bool held = me && Current(me) == Kind.Phone;
            if (held && !phone)
            {
                phone = new GameObject("WE phone");
                phone.AddComponent<MeshFilter>().sharedMesh = PhoneMesh();
                phone.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.06f, 0.06f, 0.07f) };
            }
            if (phone)
            {
                phone.SetActive(held);
                if (held) phone.transform.SetPositionAndRotation(PhoneAt, PhoneRot);
            }
        }

        void OnDestroy()
        {
            if (runner != this) return;
            runner = null;
            playing.Clear();
            pickerOpen = false;
            if (phone) Destroy(phone);
        }

        void OnGUI()
        {
            if (!pickerOpen) return;
            if (style == null) style = new GUIStyle(GUI.skin.button) { fontSize = 16 };
            float w = 180f, h = 38f;
            float x = (Screen.width - w) * 0.5f, y = Screen.height * 0.5f - Names.Length * h * 0.5f;
            for (int i = 2; i < Names.Length; i++)
            {
                if (GUI.Button(new Rect(x, y, w, h - 3f), WELang.T(Names[i]), style))
                {
                    pickerOpen = false;
                    Play((Kind)i);
                }
                y += h;
            }
            if (GUI.Button(new Rect(x, y, w, h - 3f), WELang.T("Close"), style)) pickerOpen = false;
        }

        /// <summary>A flat box the size of a phone.</summary>
        static Mesh PhoneMesh()
        {
            Vector3 s = new Vector3(0.036f, 0.075f, 0.004f);
            var v = new List<Vector3>();
            var tri = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = axes[a] * sign, u = axes[(a + 1) % 3], t = axes[(a + 2) % 3];
                    int i0 = v.Count;
                    foreach (Vector2 c in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                        v.Add(Vector3.Scale(n + u * c.x + t * c.y, s));
                    if (sign > 0) tri.AddRange(new[] { i0, i0 + 2, i0 + 1, i0, i0 + 3, i0 + 2 });
                    else tri.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
                }
            var m = new Mesh { name = "WE phone" };
            m.SetVertices(v);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
