using UnityEngine;

// The box that tells a player why the server sent him away (a kick, a ban, a VIP taking his
// place): it stays up over the menus until he closes it, when the status line has long moved on.
public class WEKickBox : MonoBehaviour
{
    static WEKickBox inst;
    static string text = "";
    GUIStyle sBox, sText, sBtn;

    /// <summary>Every line the host sends (109); the kick and one-life reasons open the box.</summary>
    public static void Seen(string status)
    {
        if (string.IsNullOrEmpty(status) || !(status.StartsWith("KICKED") || status.StartsWith("ONE LIFE")) || Application.isBatchMode) return;
        text = status;
        if (!inst)
        {
            GameObject go = new GameObject("DordaLin kick box");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEKickBox>();
        }
    }

    void OnGUI()
    {
        if (text.Length == 0) return;
        GUI.depth = -2000;
        float sw = Screen.width, sh = Screen.height;
        if (sBox == null)
        {
            sBox = new GUIStyle(GUI.skin.box);
            sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color.white } };
            sBtn = new GUIStyle(GUI.skin.button);
        }
        sText.fontSize = Mathf.RoundToInt(sh * 0.03f);
        sBtn.fontSize = Mathf.RoundToInt(sh * 0.03f);
        Rect r = new Rect(sw * 0.2f, sh * 0.3f, sw * 0.6f, sh * 0.4f);
        GUI.Box(r, GUIContent.none, sBox);
        GUI.Label(new Rect(r.x + r.width * 0.05f, r.y + r.height * 0.05f, r.width * 0.9f, r.height * 0.65f), text, sText);
        if (GUI.Button(new Rect(r.x + r.width * 0.35f, r.y + r.height * 0.75f, r.width * 0.3f, r.height * 0.18f), "OK", sBtn)) text = "";
    }
}
