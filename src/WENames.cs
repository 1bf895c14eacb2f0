/*
 * Draws name labels above living team-mates during networked play. After the first scene loads, a
 * static boot method creates one persistent object carrying the component, except in batch mode.
 * On each repaint, and only when no full-screen view such as the map, phone or death screen is
 * open, OnGUI builds its styles once. It then projects each qualifying soldier's head to the
 * screen and draws a shadowed label that fades with distance.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

// Floating player names over living team-mates.
public class WENames : MonoBehaviour {
  static WENames inst;
  GUIStyle sName, sShadow, sMate;

  void Awake() { useGUILayout = false; }

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot() {
    // Skips headless runs, and skips when an instance already exists so that repeated boots never
    // stack objects.
    if (Application.isBatchMode || inst) return;
    var go = new GameObject("DordaLin Names");
    DontDestroyOnLoad(go);
    inst = go.AddComponent<WENames>();
  }

  // A player's soldier: its name begins with a bracket.
  public static bool IsPlayer(WEBrain b) {
    // Only the name prefix decides this, so a destroyed brain or a null name gives false.
    return b && b.name != null && b.name.StartsWith("[");
  }

  void OnGUI() {
    if (WEGameMaster.On) return;
    if (!WENet.Active || Event.current.type != EventType.Repaint ||
        WERealism.DeadScreen || WEMap.Open || WEMap.TabletOn || WEPhone.Open) return;
    var bat = WEBattle.Instance;
    var me = bat && bat.Possessed ? bat.Possessed : null;
    var cam = bat ? bat.View : null;
    if (!me || !cam) return;
    float h = Screen.height;
    // Font size is fixed from the screen height at the first draw, so 1080 pixels gives
    // round(22.68) = 23.
    if (sName == null) {
      sName   = new GUIStyle { fontSize = Mathf.RoundToInt(h * 0.021f),
                  fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter,
                  normal = { textColor = new Color(0.55f, 0.85f, 1f) } };
      sShadow = new GUIStyle (sName) { normal = { textColor = new Color(0,0,0,0.8f) } };
      sMate   = new GUIStyle (sName) { normal = { textColor = Color.white } };
    }
    foreach (var b in WEBrain.All) {
      if (!b || b == me || !b.Alive || b.Team != me.Team || !IsPlayer(b)) continue;
      if (!b.Body || !b.Body.Body || !b.Body.Body.Head) continue;
      Vector3 at = b.Body.Body.Head.transform.position + Vector3.up * 0.42f;
      Vector3 sc = WEBodycam.OnScreen(cam.WorldToScreenPoint(at));
      // Points too close, behind the camera or beyond 120 units deep get no label.
      if (sc.z <= 0.5f || sc.z > 120f) continue;
      // Alpha stays fully opaque up to 24 units, is 0.7 at 60 units and drops to 0.2 at 120.
      float a = Mathf.Clamp01(1.2f - sc.z / 120f);
      // GUI space counts y from the top, so the screen y is flipped; the 320 by 36 box centres on
      // the point.
      Rect r = new Rect(sc.x - 160f, h - sc.y - 18f, 320f, 36f);
      var wp = WESquads.PlayerOf(b);
      var mine = WENet.Me;
      int sq = wp != null ? wp.SquadNo : 0;
      // Squad 0 means no squad, so only a shared non-zero squad number turns the label green.
      bool mate = sq > 0 && mine != null && mine.SquadNo == sq;
      string who = (sq > 0 ? "(" + sq + ")  " : "") + b.name.Trim();
      GUI.color = new Color(1f, 1f, 1f, a);
      GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), who, sShadow);
      GUI.color = mate ? new Color(0.45f, 1f, 0.45f, a) : new Color(1f, 1f, 1f, a);
      GUI.Label(r, who, mate ? sMate : sName);
    }
    // GUI.color is global, so it is reset to keep later GUI drawing untinted.
    GUI.color = Color.white;
  }
}
