using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>Parachutes. A soldier who leaves a helicopter in the air opens a chute if he carries a
/// pack (a player picks it in his gear; bots always jump with one): his body then falls at a
/// steady glide (WESoldierBody.Chute) until he is down. The host decides; the clients see the
/// canopy open and close (message 179) and the pack on the soldier's back.</summary>
public static class WEChute
{
    /// <summary>
    /// Height over the ground under the exit from which the chute opens.
    /// </summary>
    const float OpenAbove = 6f;
    /// <summary>
    /// The chute closes once the pelvis is this near the ground.
    /// </summary>
    const float Down = 1.3f;

    static readonly HashSet<WEBrain> packs = new HashSet<WEBrain>();
    // Open chutes: the soldier and when it opened.
    static readonly Dictionary<WEBrain, float> open = new Dictionary<WEBrain, float>();
    static readonly Dictionary<WEBrain, Transform> canopies = new Dictionary<WEBrain, Transform>();
    static readonly Dictionary<WEBrain, Transform> packModels = new Dictionary<WEBrain, Transform>();

    /// <summary>Host: the soldier carries a parachute pack, or no longer does.</summary>
    public static void Give(WEBrain b, bool on)
    {
        if (!b) return;
        if (on) packs.Add(b); else packs.Remove(b);
        ShowPack(b, on);
    }

    /// <summary>The pack on the soldier's back, shown or taken off.</summary>
    public static void ShowPack(WEBrain b, bool on)
    {
        if (!b) return;
        Transform m;
        packModels.TryGetValue(b, out m);
        if (!on || WENet.Dedicated)
        {
            if (m) Object.Destroy(m.gameObject);
            packModels.Remove(b);
            return;
        }
        if (m || !b.Body || !b.Body.Body || !b.Body.Body.Chest) return;
        GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(p.GetComponent<Collider>());
        p.name = "WE chute pack";
        p.transform.SetParent(b.Body.Body.Chest.transform, false);
        p.transform.localPosition = new Vector3(0f, 0f, -0.2f);
        p.transform.localScale = new Vector3(0.32f, 0.42f, 0.16f);
        p.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.25f, 0.28f, 0.2f) };
        packModels[b] = p.transform;
    }

    /// <summary>Client: the host says this soldier's chute opened (0) or came down (1).</summary>
    public static void Show(WEBrain b, int state)
    {
        if (!b) return;
        if (state == 0) Opened(b); else Closed(b);
    }

    /// <summary>Host: a soldier just got out of a helicopter at this point. High enough, and with
    /// a pack, his chute opens.</summary>
    public static void OnHeliExit(WEBrain b, Vector3 exit)
    {
        if (!b || !b.Alive || !b.Body || open.ContainsKey(b)) return;
        if (!packs.Contains(b) && b.PlayerControlled) return;
        float h;
        if (HeightOver(exit, out h) && h < OpenAbove) return;
        packs.Remove(b);
        open[b] = Time.time;
        Opened(b);
        WENet.ChuteEvent(b, 0);
        Debug.Log("[WE] parachute : " + b.name + " saute à " + Mathf.RoundToInt(h) + " m");
    }

    static void Opened(WEBrain b)
    {
        if (b.Body) b.Body.Chute = true;
        ShowPack(b, false);
        if (WENet.Dedicated || canopies.ContainsKey(b)) return;
        GameObject c = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(c.GetComponent<Collider>());
        c.name = "WE chute canopy";
        c.transform.localScale = new Vector3(6f, 1.6f, 4.5f);
        c.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.36f, 0.4f, 0.3f) };
        canopies[b] = c.transform;
        Follow(b, c.transform);
        Keep();
    }

    static void Closed(WEBrain b)
    {
        if (b && b.Body) b.Body.Chute = false;
        Transform c;
        if (canopies.TryGetValue(b, out c) && c) Object.Destroy(c.gameObject);
        canopies.Remove(b);
    }

    static void Follow(WEBrain b, Transform canopy)
    {
        if (!b.Body || !b.Body.Body || !b.Body.Body.Pelvis) return;
        canopy.position = b.Body.Body.Pelvis.transform.position + Vector3.up * 5.5f;
        canopy.rotation = Quaternion.Euler(0f, b.Body.Body.Pelvis.transform.eulerAngles.y, 0f);
    }

    /// <summary>Height of p over the first solid thing below it that is not a soldier's part;
    /// false when nothing is found within 400 m.</summary>
    static bool HeightOver(Vector3 p, out float h)
    {
        h = 400f;
        bool any = false;
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 0.2f, Vector3.down, 400f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore))
        {
            Rigidbody rb = hit.collider.attachedRigidbody;
            if (rb && (rb.GetComponent<WEBone>() || rb.GetComponentInParent<WECar>())) continue;
            if (hit.distance - 0.2f < h) { h = hit.distance - 0.2f; any = true; }
        }
        return any;
    }

    // ---- open chutes, followed each frame ----

    static Runner runner;

    static void Keep()
    {
        if (runner) return;
        GameObject go = new GameObject("DordaLin chutes");
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();
    }

    class Runner : MonoBehaviour
    {
        readonly List<WEBrain> done = new List<WEBrain>();

        void LateUpdate()
        {
            foreach (var kv in canopies) if (kv.Key && kv.Value) Follow(kv.Key, kv.Value);
            // Host: a chute closes on the ground, on death, or after 90 s at the latest.
            done.Clear();
            foreach (var kv in open)
            {
                WEBrain b = kv.Key;
                float h;
                if (!b || !b.Alive || !b.Body || !b.Body.Body || !b.Body.Body.Pelvis || Time.time - kv.Value > 90f
                    || (HeightOver(b.Body.Body.Pelvis.transform.position, out h) && h < Down))
                    done.Add(b);
            }
            foreach (WEBrain b in done)
            {
                open.Remove(b);
                Closed(b);
                if (b) WENet.ChuteEvent(b, 1);
            }
            // Soldiers gone with their canopy still up.
            done.Clear();
            foreach (var kv in canopies) if (!kv.Key) done.Add(kv.Key);
            foreach (WEBrain b in done) Closed(b);
        }
    }
}
