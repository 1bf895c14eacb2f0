using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Touch controls for the shimmed input names (WEKeys): virtual sticks
/// drive "Horizontal"/"Vertical" (move) and "Mouse X"/"Mouse Y" (look),
/// plus a pointer, soft key buttons and virtual mouse buttons, each merged
/// with the real Input reads.
/// </summary>
public static class WETouch {
    /// <summary>left stick: -1..1 movement.</summary>
    internal static Vector2 move;
    /// <summary>vehicle drive stick (VEHICLE axes): steering on X, drive +
    /// reverse on Y - a tank rides the move stick when this one is at rest.</summary>
    internal static Vector2 drive;
    /// <summary>the FPS-Turret axis, -1..1: + traverses right, - left.</summary>
    internal static float turret;
    /// <summary>right stick: look/swipe deltas (scaled to mouse counts).</summary>
    internal static Vector2 look;
    /// <summary>swipe scroll during the frame.</summary>
    internal static float scroll;
    /// <summary>last fingertip position (Input.mousePosition substitute).</summary>
    internal static Vector3 pointer;
    /// <summary>a finger went down this frame (anyKeyDown substitute).</summary>
    internal static bool anyDown;
    /// <summary>true while this frame's press was an on-screen button: Mouse0
    /// stays silent so firing a gun never also clicks the UI.</summary>
    public static bool BlockFire;
    // Test input added to the look and move axes.
    public static Vector2 TestLook;
    public static Vector2 TestMove;

    // ---- device-read substitutes ----
    public static Vector2 Stick { get { return move; } }
    /// <summary>
    /// Uses the stick pushed further. On a tie the move stick wins.
    /// </summary>
    public static Vector2 Drive { get { return drive.sqrMagnitude > move.sqrMagnitude ? drive : move; } }
    public static float Turret { get { return turret; } }

    // Any of these may be called on a frame where Input is unusable;
    // degrade to "no input" instead of throwing into those call sites.
    private static bool Real(System.Func<bool> f){ try { return f(); } catch { return false; } }

    /// <summary>
    /// Mouse0 to Mouse2 route to the mouse shims so BlockFire and the virtual mouse apply. Soft
    /// keys match the game code k, while real input goes through Phys(k).
    /// </summary>
    public static bool GetKey(KeyCode k){ if((int)k>=(int)KeyCode.Mouse0 && (int)k<=(int)KeyCode.Mouse2) return GetMouseButton((int)k-(int)KeyCode.Mouse0); return held.Contains(k)||Real(()=>Input.GetKey(WEKeys.Phys(k))); }
    public static bool GetKeyDown(KeyCode k){ if((int)k>=(int)KeyCode.Mouse0 && (int)k<=(int)KeyCode.Mouse2) return GetMouseButtonDown((int)k-(int)KeyCode.Mouse0); return down.Contains(k)||Real(()=>Input.GetKeyDown(WEKeys.Phys(k))); }
    public static bool GetKeyUp(KeyCode k){ if((int)k>=(int)KeyCode.Mouse0 && (int)k<=(int)KeyCode.Mouse2) return GetMouseButtonUp((int)k-(int)KeyCode.Mouse0); return up.Contains(k)||Real(()=>Input.GetKeyUp(WEKeys.Phys(k))); }

    // String-keyed variants of the same shims.
    public static bool GetKey(string name){ return GetKey(ParseKey(name)); }
    public static bool GetKeyDown(string name){ return GetKeyDown(ParseKey(name)); }
    public static bool GetKeyUp(string name){ return GetKeyUp(ParseKey(name)); }
    /// <summary>
    /// A null name becomes "", which fails to parse and returns None.
    /// </summary>
    private static KeyCode ParseKey(string name){
        // KeyCode.ToString() spells some keys unlike the Input names
        // ("Return", not "Enter"); the rest parse by enum name.
        string n=(name??"").ToLowerInvariant();
        switch(n){
            case "space":return KeyCode.Space; case "escape":return KeyCode.Escape;
            case "return": case "enter":return KeyCode.Return; case "tab":return KeyCode.Tab;
            case "left shift":return KeyCode.LeftShift; case "right shift":return KeyCode.RightShift;
            case "left ctrl":return KeyCode.LeftControl; case "right ctrl":return KeyCode.RightControl;
            case "left alt":return KeyCode.LeftAlt; case "up":return KeyCode.UpArrow;
            case "down":return KeyCode.DownArrow; case "left":return KeyCode.LeftArrow; case "right":return KeyCode.RightArrow;
        }
        // Parses the original name, ignoring case. Enum.Parse also accepts numeric strings.
        if(n.Length==1 && n[0]>='0' && n[0]<='9') return (KeyCode)((int)KeyCode.Alpha0 + (n[0]-'0'));
        // Anything unparseable is None.
        try{ return (KeyCode)System.Enum.Parse(typeof(KeyCode),name,true); }catch{ return KeyCode.None; }
    }

    /// <summary>
    /// Names that are not mapped check only real Input. A throw for an undefined button name reads
    /// as false.
    /// </summary>
    public static bool GetButton(string b){ return Map(b,GetKey)||(!(b=="Fire1"&&(BlockFire||virtualMouse))&&Real(()=>Input.GetButton(b))); }
    public static bool GetButtonDown(string b){ return Map(b,GetKeyDown)||(!(b=="Fire1"&&(BlockFire||virtualMouse))&&Real(()=>Input.GetButtonDown(b))); }
    public static bool GetButtonUp(string b){ return Map(b,GetKeyUp)||(!(b=="Fire1"&&virtualMouse)&&Real(()=>Input.GetButtonUp(b))); }
    /// <summary>
    /// Fire1 goes through GetKey(Mouse0) and then GetMouseButton(0), so BlockFire suppresses it.
    /// </summary>
    private static bool Map(string b,System.Func<KeyCode,bool> f){ switch(b){ case "Fire1":return f(KeyCode.Mouse0); case "Fire2":return f(KeyCode.Mouse1); case "Jump":return f(KeyCode.Space); case "Submit":return f(KeyCode.Return); case "Cancel":return f(KeyCode.Escape); }return false; }

    /// <summary>this frame's new press: a finger landing, a soft key, or a
    /// real key.</summary>
    public static bool anyKeyDown { get { return anyDown || down.Count>0 || Real(()=>Input.anyKeyDown); } }
    /// <summary>something is held right now: a soft key, a virtual mouse
    /// button, or a real key.</summary>
    public static bool anyKey { get { return held.Count>0 || mHeld[0] || mHeld[1] || Real(()=>Input.anyKey); } }

    /// <summary>a fire press this frame (the virtual or the real left mouse
    /// button).</summary>
    public static bool FireDown { get { return mDown[0] || (!virtualMouse && Real(()=>Input.GetMouseButtonDown(0))); } }

    // ---- input state (virtual pointer substitute) ----
    public static bool GetMouseButton(int b){ if(b<0||b>2) return false; if(b==0 && BlockFire) return false; return mHeld[b] || (!virtualMouse && Real(()=>Input.GetMouseButton(b))); }
    public static bool GetMouseButtonDown(int b){ if(b<0||b>2) return false; if(b==0 && BlockFire) return false; return mDown[b] || (!virtualMouse && Real(()=>Input.GetMouseButtonDown(b))); }
    /// <summary>
    /// BlockFire is not checked here, so releases are always reported.
    /// </summary>
    public static bool GetMouseButtonUp(int b){ if(b<0||b>2) return false; return mUp[b] || (!virtualMouse && Real(()=>Input.GetMouseButtonUp(b))); }
    /// <summary>
    /// With the virtual mouse and a locked cursor, the position is the screen centre. Otherwise it
    /// is the last fingertip.
    /// </summary>
    public static Vector3 mousePosition { get { if(!virtualMouse) return Input.mousePosition; if(WECursor.lockState==CursorLockMode.Locked) return new Vector3(Screen.width*0.5f,Screen.height*0.5f,0); return pointer; } }
    /// <summary>
    /// Touch scroll is scaled by 10: a swipe of 0.1 reads as 1. The real wheel is added only when
    /// the virtual mouse is off.
    /// </summary>
    public static Vector2 mouseScrollDelta { get { return new Vector2(0, scroll*10f) + (virtualMouse ? Vector2.zero : Input.mouseScrollDelta); } }
    public static bool mousePresent { get { return Input.mousePresent; } }
    public static float GetAxis(string axis){ return Axis(axis,false); }
    public static float GetAxisRaw(string axis){ return Axis(axis,true); }
    /// <summary>
    /// An unknown axis name that throws leaves the device value at 0.
    /// </summary>
    private static float Axis(string axis,bool raw){ float v=0f; try { v = raw?Input.GetAxisRaw(axis):Input.GetAxis(axis); } catch{}
        // rebound move keys replace the keyboard move axes
        if(axis=="Horizontal"||axis=="Vertical") { if(WEKeys.MoveCustom) v=WEKeys.MoveAxis(axis=="Vertical"); }
        // t is the touch value. On equal magnitude the touch value is returned.
        float t;
        switch(axis)
        {
            // no movement while the phone is open (text entry)
            case "Horizontal": if(WEPhone.Open) return 0f; t=move.x + TestMove.x; break;
            case "Vertical": if(WEPhone.Open) return 0f; t=move.y + TestMove.y; break;
            // TestLook is a per-second rate, scaled by unscaled time so it ignores timeScale. The
            // device delta is dropped under the virtual mouse or while WEPc.Free is set.
            case "Mouse X": t=look.x + TestLook.x*Time.unscaledDeltaTime; if(virtualMouse||WEPc.Free) v=0f; break;
            case "Mouse Y": t=look.y + TestLook.y*Time.unscaledDeltaTime; if(virtualMouse||WEPc.Free) v=0f; break;
            case "Mouse ScrollWheel": t=scroll; if(virtualMouse) v=0f; break;
            default: return v;
        }
        // whichever is larger wins: the device axis or the touch push
        return Mathf.Abs(v)>Mathf.Abs(t)? v : t;
    }

    // ---- misc passthroughs the source YAML may call ----
    public static int touchCount { get { return Input.touchCount; } }
    public static Touch GetTouch(int i){ return Input.GetTouch(i); }
    public static Touch[] touches { get { return Input.touches; } }
    public static bool touchSupported { get { return Input.touchSupported; } }
    public static bool multiTouchEnabled { get { return Input.multiTouchEnabled; } set { Input.multiTouchEnabled=value; } }
    public static string inputString { get { return Input.inputString; } }
    public static Vector3 acceleration { get { return Input.acceleration; } }
    public static IMECompositionMode imeCompositionMode { get { return Input.imeCompositionMode; } set { Input.imeCompositionMode=value; } }
    public static string compositionString { get { return Input.compositionString; } }
    public static Vector2 compositionCursorPos { get { return Input.compositionCursorPos; } set { Input.compositionCursorPos=value; } }
    public static bool simulateMouseWithTouches { get { return Input.simulateMouseWithTouches; } set { Input.simulateMouseWithTouches=value; } }
    /// <summary>
    /// Clears move, look and scroll only. Drive, turret and the virtual button sets keep their
    /// values.
    /// </summary>
    public static void ResetInputAxes(){ Input.ResetInputAxes(); move=Vector2.zero; look=Vector2.zero; scroll=0f; }
    public static string[] GetJoystickNames(){ return Input.GetJoystickNames(); }

    // virtual key and mouse button state
    internal readonly static HashSet<KeyCode> held=new HashSet<KeyCode>(), down=new HashSet<KeyCode>(), up=new HashSet<KeyCode>();
    /// <summary>
    /// The index is the mouse button number, 0 to 2, matching the range checks above.
    /// </summary>
    internal readonly static bool[] mHeld=new bool[3], mDown=new bool[3], mUp=new bool[3];
    /// <summary>
    /// Set once when the type initialises. On desktop the real mouse is read.
    /// </summary>
    internal static bool virtualMouse = Application.isMobilePlatform;
}
