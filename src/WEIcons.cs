/*
 * Keeps one static cache of icon textures shared by two lookups: Weapon renders a weapon model
 * into a texture, and Get decodes an image stored in Resources. Weapon keys carry a "w:" prefix,
 * while Get uses the bare name. Failed lookups are cached as null, so a missing icon is not
 * retried.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Cached icon textures for the combat UI: image files loaded from resources
/// by name, and weapon icons rendered once from the weapon's own model.
/// </summary>
public static class WEIcons
{
    /// <summary>
    /// Maps keys to textures, including null entries for failures; nothing here removes entries.
    /// </summary>
    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    /// <summary>Icon for a weapon id, rendered once from that weapon's own rig and cached.</summary>
    public static Texture2D Weapon(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        Texture2D hit;
        string key = "w:" + id;
        if (cache.TryGetValue(key, out hit)) return hit;
        // A null entry is stored before building, so any failure or repeated request returns null
        // instead of building again.
        cache[key] = null;

        GameObject holder = null;
        Camera cam = null;
        Light lamp = null;
        RenderTexture rt = null;
        RenderTexture prev = RenderTexture.active;
        try
        {
            var def = WEWeaponList.Get(id);
            if (def == null) return null;
            holder = new GameObject("WE icon " + id);
            // The model is built far below the scene, and every part moves to layer 31, which is
            // the only layer the icon camera and light see.
            holder.transform.position = new Vector3(0, -800f, 0);   // off every camera but ours
            if (def.Kit != null && def.Kit.Measured)
                WEWeaponModel.Build(holder.transform, def.Kit);
            else
                WEWeaponModel.Build(holder.transform, null, null);
            foreach (var t in holder.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 31;
            var rs = holder.GetComponentsInChildren<Renderer>();
            // A model with no renderers leaves the cached null in place.
            if (rs.Length == 0) return null;
            var b = rs[0].bounds;
            // Bounds start at the first renderer and grow to enclose all of them.
            foreach (var r in rs) b.Encapsulate(r.bounds);

            // 2:1 target with 4× multisampling.
            rt = new RenderTexture(320, 160, 16, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            var camGo = new GameObject("WE icon camera");
            cam = camGo.AddComponent<Camera>();
            // Disabled so the camera draws only when Render is called below.
            cam.enabled = false;
            cam.cullingMask = 1 << 31;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear gives the icon an alpha background.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.orthographic = true;
            // Orthographic size is half the view height, and the width is twice that. Extents of
            // 0.1 in y and 0.6 in z give max(0.115, 0.33) = 0.33, a half-width of 0.66 that covers
            // the 0.6 with a margin.
            cam.orthographicSize = Mathf.Max(b.extents.y * 1.15f, b.extents.z * 0.5f * 1.1f);
            // The camera sits 3 units along +x looking back at the centre, well inside the 10-unit
            // far plane.
            cam.transform.position = b.center + Vector3.right * 3f;
            cam.transform.LookAt(b.center);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 10f;
            cam.targetTexture = rt;
            var lightGo = new GameObject("WE icon light");
            lamp = lightGo.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.cullingMask = 1 << 31;
            lamp.intensity = 1.3f;
            lamp.transform.rotation = Quaternion.LookRotation(new Vector3(-1f, -0.6f, 0.3f));
            cam.Render();

            // ReadPixels copies from whichever render texture is active, so rt is made active
            // first.
            RenderTexture.active = rt;
            hit = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false) { name = "icon " + id };
            hit.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            hit.Apply();
            cache[key] = hit;
            return hit;
        }
        catch (System.Exception e)
        {
            // On an exception the warning is logged and the cache keeps its null entry.
            Debug.LogWarning("[WE] icône " + id + " : " + e.Message);
            return hit;
        }
        finally
        {
            // Runs on success, early return or exception, restoring the previous active render
            // texture and destroying every temporary object.
            RenderTexture.active = prev;
            if (holder) Object.Destroy(holder);
            if (cam) Object.Destroy(cam.gameObject);
            if (lamp) Object.Destroy(lamp.gameObject);
            if (rt) { rt.Release(); Object.Destroy(rt); }
        }
    }

    /// <summary>
    /// Loads the icon as a TextAsset of raw bytes and decodes it with LoadImage; a missing asset or
    /// failed decode caches null under the bare name.
    /// </summary>
    public static Texture2D Get(string name)
    {
        Texture2D hit;
        if (cache.TryGetValue(name, out hit)) return hit;
        // Icons are stored as raw image bytes under the resources folder.
        var asset = UnityEngine.Resources.Load<TextAsset>("DordaLin/Icons/" + name);
        hit = null;
        if (asset != null)
        {
            // The 2×2 size is a placeholder that LoadImage replaces with the image's own size;
            // mipmaps are enabled.
            hit = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "icon " + name };
            if (!hit.LoadImage(asset.bytes)) hit = null;
        }
        cache[name] = hit;
        return hit;
    }
}
