using System;
using UnityEngine;

// Cinema mode, for filming the game: started with the "-wecine" launch flag. The menus stay out
// of the picture and, instead of the main menu, a plain picker sends the camera to a map.
public class WECine : MonoBehaviour
{
    static int on = -1;

    public static bool On
    {
        get
        {
            if (on < 0) on = Array.IndexOf(Environment.GetCommandLineArgs(), "-wecine") >= 0 ? 1 : 0;
            return on == 1;
        }
    }

    static WECine picker;
    GUIStyle sBtn, sTitle;

    /// <summary>Shows the map picker over whatever is on screen.</summary>
    public static void ShowPicker()
    {
        if (picker) return;
        var go = new GameObject("DordaLin cinema picker");
        DontDestroyOnLoad(go);
        picker = go.AddComponent<WECine>();
        WECursor.lockState = CursorLockMode.None;
        WECursor.visible = true;
    }

    void OnGUI()
    {
        float h = Screen.height, w = Screen.width;
        if (sBtn == null)
        {
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle };
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        }
        sBtn.fontSize = Mathf.RoundToInt(h * 0.03f); sTitle.fontSize = Mathf.RoundToInt(h * 0.04f);
        GUI.depth = -200;
        GUI.color = new Color(0, 0, 0, 0.8f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture); GUI.color = Color.white;
        var maps = DordaLin.WEScenes.Maps;
        float bh = h * 0.08f, y = h * 0.5f - (maps.Length + 1) * bh * 0.6f;
        GUI.Label(new Rect(0, y - bh * 1.2f, w, bh), "CINEMA  ·  " + WELang.T("CHOOSE A MAP"), sTitle);
        foreach (var m in maps)
        {
            string map = m.scene;
            WETap.Button(new Rect(w * 0.5f - h * 0.3f, y, h * 0.6f, bh), m.name, sBtn, () =>
            {
                Destroy(gameObject);
                DordaLin.WEScenes.ToBattle(map);
            });
            y += bh * 1.2f;
        }
        WETap.Button(new Rect(w * 0.5f - h * 0.3f, y, h * 0.6f, bh), "QUIT", sBtn, Application.Quit);
    }
}
