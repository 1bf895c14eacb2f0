using System;
using System.Collections.Generic;
using UnityEngine;

// IMGUI buttons for the game's own screens, fingers and mouse alike. Each button drawn is kept
// with its screen rect for one frame, so the gamepad cursor (WETouchControls) can jump from
// button to button and press the one it is on.
public static class WETap
{
    struct Shown { public Rect Screen; public Action Click; }

    // The buttons of the frame being drawn; the last frame's stay readable until the next paint.
    static readonly List<Shown> buttons = new List<Shown>();
    static int frame = -10;

    /// <summary>A button at r in the current GUI space (GUI.matrix applies); the label is
    /// translated.</summary>
    public static void Button(Rect r, string label, GUIStyle style, Action onClick)
    {
        Matrix4x4 m = GUI.matrix;
        Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        Draw(r, new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)), label, style, onClick);
    }

    /// <summary>A button inside a scroll view: r in the view's own space, clip the same button in
    /// screen pixels and screen the visible part of the view, also in screen pixels. Only the part
    /// of the button that shows can be reached with the pad.</summary>
    public static void ButtonScreen(Rect r, Rect clip, Rect screen, string label, GUIStyle style, Action onClick)
    {
        float x0 = Mathf.Max(clip.xMin, screen.xMin), y0 = Mathf.Max(clip.yMin, screen.yMin);
        Rect seen = new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(clip.xMax, screen.xMax) - x0), Mathf.Max(0f, Mathf.Min(clip.yMax, screen.yMax) - y0));
        Draw(r, seen, label, style, onClick);
    }

    static void Draw(Rect r, Rect onScreen, string label, GUIStyle style, Action onClick)
    {
        if (Event.current != null && Event.current.type == EventType.Repaint && GUI.enabled && onScreen.width > 0f && onScreen.height > 0f)
        {
            // The first button painted in a new frame starts the new list.
            if (frame != Time.frameCount) { frame = Time.frameCount; buttons.Clear(); }
            buttons.Add(new Shown { Screen = onScreen, Click = onClick });
        }
        if (GUI.Button(r, new GUIContent { text = WELang.T(label) }, style ?? GUIStyle.none) && onClick != null) onClick();
    }

    /// <summary>The buttons on screen now: those of this frame or the last one painted.</summary>
    static List<Shown> Current { get { if (frame < Time.frameCount - 1) buttons.Clear(); return buttons; } }

    /// <summary>The centre of the first button on screen, if there is one.</summary>
    public static bool FirstButton(out Vector2 at)
    {
        var l = Current;
        at = l.Count > 0 ? l[0].Screen.center : Vector2.zero;
        return l.Count > 0;
    }

    /// <summary>True when a button on screen covers this point (screen pixels, top-left origin).</summary>
    public static bool OnButton(Vector2 at)
    {
        foreach (var s in Current) if (s.Screen.Contains(at)) return true;
        return false;
    }

    /// <summary>The centre of the nearest button in that direction (dir in screen space, y down);
    /// from itself when there is none. Buttons off the line cost twice their distance.</summary>
    public static Vector2 NextButton(Vector2 from, Vector2 dir)
    {
        dir = dir.normalized;
        Vector2 best = from; float score = float.MaxValue;
        foreach (var s in Current)
        {
            Vector2 v = s.Screen.center - from;
            float along = Vector2.Dot(v, dir);
            if (along < 1f || s.Screen.Contains(from)) continue;
            float off = (v - dir * along).magnitude;
            float sc = along + 2f * off;
            if (sc < score) { score = sc; best = s.Screen.center; }
        }
        return best;
    }

    /// <summary>Presses the button under the point: the one painted last, which is on top.</summary>
    public static void ClickAt(Vector2 at)
    {
        var l = Current;
        for (int i = l.Count - 1; i >= 0; i--)
            if (l[i].Screen.Contains(at)) { if (l[i].Click != null) l[i].Click(); return; }
    }
}
