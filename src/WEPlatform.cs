using UnityEngine;

/// <summary>Resolution requests: on mobile they fall back to the display's
/// native landscape resolution; on the desktop they pass straight through.</summary>
public static class WEScreen {
    public static void SetResolution(int w, int h, FullScreenMode mode) {
        // On mobile the requested size and mode are ignored.
        if (Application.isMobilePlatform) { Native(); return; }
        Screen.SetResolution(w, h, mode);
    }

    public static void SetResolution(int w, int h, bool full) {
        // true maps to FullScreenWindow and false maps to Windowed.
        SetResolution(w, h, full ? FullScreenMode.FullScreenWindow
            : FullScreenMode.Windowed);
    }

    public static void SetResolution(int w, int h, FullScreenMode mode, int hz) {
        SetResolution(w, h, mode); // the refresh rate is ignored
    }

    /// <summary>Mobile: the display's native resolution in landscape. Only
    /// acts when the resolution is actually different.</summary>
    public static void Native() {
        // The system size may be reported in portrait. Max and min make it landscape: 1080x2400
        // becomes 2400x1080.
        int sw = Display.main.systemWidth, sh = Display.main.systemHeight;
        int l = Mathf.Max(sw, sh), s = Mathf.Min(sw, sh);
        // Does nothing when the display reports a zero or negative size.
        if (l <= 0 || s <= 0) return;
        if (Screen.width != l || Screen.height != s)
            Screen.SetResolution(l, s, FullScreenMode.FullScreenWindow);
    }
}

/// <summary>Cursor state wrapper: remembers the lock state and visibility
/// and passes them on to UnityEngine.Cursor.</summary>
public static class WECursor {
    /// <summary>
    /// The getters return the last value set here. A change made directly on UnityEngine.Cursor is
    /// not seen.
    /// </summary>
    private static CursorLockMode _lock = CursorLockMode.None;
    private static bool _visible = true;

    /// <summary>Settable + readable on every platform. The value is kept here
    /// and handed to UnityEngine.Cursor; any error there is ignored.</summary>
    public static CursorLockMode lockState {
        get { return _lock; }
        // The value is stored first, so the getter reflects the request even if Cursor throws.
        set { _lock = value; try { Cursor.lockState = value; } catch { } }
    }

    public static bool visible {
        get { return _visible; }
        set { _visible = value; try { Cursor.visible = value; } catch { } }
    }

    /// <summary>SetCursor is fine on mobile; the wrapper just keeps the name
    /// shimmable.</summary>
    public static void SetCursor(Texture2D texture, Vector2 hotspot,
        CursorMode cursorMode) {
        try { Cursor.SetCursor(texture, hotspot, cursorMode); } catch { }
    }
}
