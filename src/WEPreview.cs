using System.Collections;
using UnityEngine;
using DordaLin;

// The soldier shown in the menus (armory, lobby, crate loadout): one posed soldier on a stage far
// below the world, seen only by its own camera on layer 30, rendered into whatever rect asks for
// it, dressed as asked and holding the asked weapon. Prewarm builds it behind the studio intro.
public static class WEPreview
{
    /// <summary>True once Prewarm has run to its end.</summary>
    public static bool Warm { get; private set; }
    /// <summary>How far Prewarm has come, 0 to 1.</summary>
    public static float WarmProgress { get; private set; }
    /// <summary>What Prewarm is doing now.</summary>
    public static string WarmStage { get; private set; } = "";
    /// <summary>The soldier's facing in degrees; NaN faces the camera.</summary>
    public static float Yaw = float.NaN;
    /// <summary>Camera zoom: 1 shows the whole soldier, more comes closer.</summary>
    public static float Zoom = 1f;

    const int Layer = 30;
    static readonly Vector3 StageAt = new Vector3(0f, -1250f, 0f);

    static GameObject stage, soldier, gun;
    static Camera cam;
    static RenderTexture rt;
    static SkinnedMeshRenderer body, head;
    static int helmSlot;
    static bool tried;
    static string dressed, held;
    static float dressedAt;

    /// <summary>Builds the soldier, dresses him for each side and loads the issue weapons, a step
    /// a frame, so the first armory visit does not stall.</summary>
    public static IEnumerator Prewarm()
    {
        if (Warm) yield break;
        WarmStage = "soldier"; WarmProgress = 0f;
        yield return null;
        Stage();
        WarmProgress = 0.4f;
        for (int t = 0; t < 2; t++)
        {
            WarmStage = "uniforms " + WEFactions.TeamNames[t];
            yield return null;
            Dress(t, 0, 0, 0, 0);
            WarmProgress = 0.4f + 0.2f * (t + 1);
        }
        for (int t = 0; t < 2; t++)
        {
            WarmStage = "weapon " + WEFactions.TeamNames[t];
            yield return null;
            Hold(WEBravo.EquippedWeapon(t, true));
            WarmProgress = 0.8f + 0.1f * (t + 1);
        }
        WarmStage = "done"; WarmProgress = 1f;
        Warm = true;
    }

    static void Stage()
    {
        if (stage) return;
        stage = new GameObject("WE preview stage");
        Object.DontDestroyOnLoad(stage);
        stage.transform.position = StageAt;
        cam = new GameObject("Preview camera").AddComponent<Camera>();
        cam.transform.SetParent(stage.transform, false);
        cam.enabled = false;
        cam.fieldOfView = 30f; cam.nearClipPlane = 0.05f; cam.farClipPlane = 12f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.10f, 0.11f, 0.10f, 0f);
        cam.cullingMask = 1 << Layer;
        foreach (var lp in new[] { new Vector3(1.5f, 2.4f, -2f), new Vector3(-1.8f, 1.2f, -1.2f), new Vector3(0f, 2f, 2f) })
        {
            var l = new GameObject("Preview light").AddComponent<Light>();
            l.transform.SetParent(stage.transform, false);
            l.transform.localPosition = lp;
            l.type = LightType.Point; l.range = 7f; l.intensity = 1.5f;
            l.cullingMask = 1 << Layer;
        }
        // The model is asked for once: without the soldier art there is nothing to show.
        if (tried) return;
        tried = true;
        soldier = WESkin.PreviewModel(out body, out head, out helmSlot);
        if (!soldier) return;
        soldier.transform.SetParent(stage.transform, false);
        soldier.transform.localPosition = Vector3.zero;
        SetLayer(soldier);
    }

    static void SetLayer(GameObject go) { foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer; }

    static void Dress(int team, int squad, int jacket, int vest, int helmet)
    {
        if (!soldier) return;
        WESkin.DressPreview(body, head, helmSlot, team, squad, jacket, vest, helmet);
        WESkin.PreviewTapes(soldier, team, squad, WESkin.TapeMask, WESkin.HelmStyle);
        SetLayer(soldier);
    }

    // The weapon in the right hand, barrel down along the leg.
    static void Hold(string primary)
    {
        if (!soldier || held == primary) return;
        held = primary;
        if (gun) Object.Destroy(gun);
        gun = null;
        WEWeaponDef def = string.IsNullOrEmpty(primary) ? null : WEWeaponList.Get(primary);
        if (def == null) return;
        Transform hand = null;
        foreach (Transform t in soldier.GetComponentsInChildren<Transform>(true))
        {
            string n = t.name; int q = n.LastIndexOf(':'); if (q >= 0) n = n.Substring(q + 1);
            if (n == "RightHand" || n == "hand_r") { hand = t; break; }
        }
        gun = new GameObject("Preview weapon");
        gun.transform.SetParent(hand ? hand : soldier.transform, false);
        gun.transform.localPosition = Vector3.zero;
        gun.transform.rotation = soldier.transform.rotation * Quaternion.Euler(90f, 0f, 0f);
        try
        {
            if (def.Kit) WEWeaponModel.Build(gun.transform, def.Kit);
            else WEWeaponModel.Build(gun.transform, null, null);
        }
        catch (System.Exception e) { Debug.LogWarning("[WE] aperçu (arme) : " + e.Message); }
        SetLayer(gun);
    }

    /// <summary>Draws the soldier into r (GUI space), dressed for that side and squad with the
    /// jacket, vest and helmet choices (0 = the squad's own) and the primary in hand (none when
    /// null). Only the Repaint pass renders.</summary>
    public static void Draw(Rect r, int team, int squad, int jacket, int vest, int helmet, string primary)
    {
        if (Event.current == null || Event.current.type != EventType.Repaint || r.width < 2f || r.height < 2f) return;
        Stage();
        if (!soldier) return;
        team = Mathf.Clamp(team, 0, 1);
        // A new outfit dresses at once; the same one is dressed again now and then, so the looks
        // and tape picked meanwhile show too.
        string key = team + "|" + squad + "|" + jacket + "|" + vest + "|" + helmet;
        if (key != dressed || Time.unscaledTime - dressedAt > 0.5f) { dressed = key; dressedAt = Time.unscaledTime; Dress(team, squad, jacket, vest, helmet); }
        Hold(primary);
        soldier.transform.localRotation = Quaternion.Euler(0f, float.IsNaN(Yaw) ? 180f : Yaw, 0f);
        WESkin.PreviewIdle(soldier.transform, Time.unscaledTime);

        // The texture keeps the rect's shape, at most 1024 pixels high.
        Vector2 px = ScreenSize(r);
        int th = Mathf.Clamp(Mathf.RoundToInt(px.y), 64, 1024), tw = Mathf.Clamp(Mathf.RoundToInt(th * r.width / r.height), 32, 2048);
        if (rt && (rt.width != tw || rt.height != th)) { rt.Release(); Object.Destroy(rt); rt = null; }
        if (!rt) rt = new RenderTexture(tw, th, 16) { antiAliasing = 2 };
        // Zoom brings the camera in toward the chest; at 1 the whole 1.8 m soldier fits.
        float z = Mathf.Clamp(Zoom, 0.5f, 4f);
        Vector3 look = new Vector3(0f, Mathf.Lerp(0.95f, 1.45f, Mathf.InverseLerp(1f, 4f, z)), 0f);
        cam.transform.localPosition = look + new Vector3(0f, 0.15f, -4.2f / z);
        cam.transform.LookAt(stage.transform.TransformPoint(look));
        cam.aspect = (float)tw / th;
        cam.targetTexture = rt;
        try { cam.Render(); } catch { }
        GUI.DrawTexture(r, rt, ScaleMode.StretchToFill);
    }

    // The rect's size in screen pixels under the current GUI matrix.
    static Vector2 ScreenSize(Rect r)
    {
        Matrix4x4 m = GUI.matrix;
        return new Vector2(r.width * new Vector3(m.m00, m.m10, 0f).magnitude, r.height * new Vector3(m.m01, m.m11, 0f).magnitude);
    }
}
