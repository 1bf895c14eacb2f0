using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>The car tent's panel: the vehicle kinds the player's team fields, one button each.
/// A pick asks the host for that vehicle (WECarTent.TakeKind), which seats the player at its
/// wheel. The host opens it for the player who pressed USE by his tent (message 172 for a
/// client). It closes on a pick, on CLOSE or Escape, and when the player dies or walks off.</summary>
public static class WEVehPanel
{
    public static bool Open { get; private set; }

    /// <summary>Opens the panel on this screen.</summary>
    public static void Show()
    {
        if (!Me()) return;
        Open = true;
        WECursor.lockState = CursorLockMode.None;
        WECursor.visible = true;
        if (!runner)
        {
            GameObject go = new GameObject("DordaLin vehicle panel");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
    }

    static void Close()
    {
        Open = false;
        WECursor.lockState = CursorLockMode.Locked;
        WECursor.visible = false;
    }

    static WEBrain Me()
    {
        WEBrain me = WENet.Active ? WENet.MySoldier : null;
        if (!me && WEBattle.Instance) me = WEBattle.Instance.Possessed;
        return me && me.Alive ? me : null;
    }

    static void Take(string kind)
    {
        WEBrain me = Me();
        Close();
        if (!me) return;
        if (WENet.Active && !WENet.IsHost) WENet.Request(57, w => w.Write(kind));
        else WECarTent.TakeKind(me, kind);
    }

    static Runner runner;

    class Runner : MonoBehaviour
    {
        GUIStyle title, button;

        void Update()
        {
            if (!Open) return;
            WEBrain me = Me();
            // Gone from the tent, dead, or back in the menus: the panel goes.
            if (!me || (WENet.Active && WENet.State != WEState.InGame) || WECar.CarOf(me)
                || !WECarTent.Near(me.Here, WECarTent.Reach * 2f) || WETouch.GetKeyDown(KeyCode.Escape))
                Close();
        }

        void OnGUI()
        {
            if (!Open) return;
            WEBrain me = Me();
            if (!me) return;
            GUI.depth = -30;
            float h = Screen.height, w = Screen.width, u = h / 100f;
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                button = new GUIStyle(GUI.skin.button);
            }
            title.fontSize = Mathf.RoundToInt(u * 4.5f);
            button.fontSize = Mathf.RoundToInt(u * 3.2f);
            var kinds = new List<WEVehKind>();
            foreach (WEVehKind k in WEVehKind.All) if (k.For(me.Team)) kinds.Add(k);
            float bw = u * 60f, bh = u * 8f, gap = u * 1.5f;
            float ph = u * 12f + (kinds.Count + 1) * (bh + gap);
            Rect panel = new Rect((w - bw - u * 6f) * 0.5f, (h - ph) * 0.5f, bw + u * 6f, ph);
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(panel.x, panel.y + u * 2f, panel.width, u * 7f), WELang.T("Vehicles"), title);
            float y = panel.y + u * 11f;
            foreach (WEVehKind k in kinds)
            {
                string id = k.Id;
                WETap.Button(new Rect(panel.x + u * 3f, y, bw, bh), k.Name + "  ·  " + k.Seats + " " + WELang.T("seats"), button, () => Take(id));
                y += bh + gap;
            }
            WETap.Button(new Rect(panel.x + u * 3f, y, bw, bh), "CLOSE", button, Close);
        }
    }
}
