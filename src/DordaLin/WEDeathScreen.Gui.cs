/*
 * Each GUI pass draws a full-screen black overlay whose strength follows the class's playing,
 * start and length fields, adds a fading red flash early in a headshot, and, only while
 * WERealism.DeadScreen holds, lays the death title, the kill line and, when WESpawnPick is
 * showing, one button per deploy choice over it.
 */
using UnityEngine;

namespace DordaLin
{
    public sealed partial class WEDeathScreen
    {
        /// <summary>
        /// Built on the first dead frame, since GUI.skin is only read inside OnGUI; font sizes are
        /// reset every pass to follow screen height.
        /// </summary>
        GUIStyle sBig, sText, sButton;

        /// <summary>
        /// The fade as it plays (dark, fading out, or the headshot's sudden black with a red
        /// flash), then, while the player is dead, his death screen: how he died and, online, where
        /// to deploy next.
        /// </summary>
        void OnGUI()
        {
            if (Event.current == null) { return; }
            bool dead = WERealism.DeadScreen;
            if (playing == Kind.None && !dead) { return; }
            float W = Screen.width, H = Screen.height;
            GUI.depth = -900;
            // How far the effect has gone, 0 at the start to 1 at its end.
            float k = playing == Kind.None || length <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / length);
            // Dead holds 0.88, a headshot is black at once, otherwise alpha follows k: halfway
            // through, 0.5.
            float black = dead ? 0.88f : playing == Kind.Headshot ? 1f : k;
            GUI.color = new Color(0f, 0f, 0f, black);
            GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture);
            if (playing == Kind.Headshot && k < 0.35f)
            {
                // The red flash lasts the first 35% of the effect: at k = 0.175 its alpha is 0.3.
                GUI.color = new Color(0.55f, 0f, 0f, 0.6f * (1f - k / 0.35f));
                GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture);
            }
            // Reset so the labels and buttons below are not tinted.
            GUI.color = Color.white;
            if (!dead) { return; }

            if (sBig == null)
            {
                sBig = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.85f, 0.2f, 0.16f) } };
                sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
                sButton = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            }
            // At 1080 px tall the title is 97 px.
            sBig.fontSize = Mathf.RoundToInt(H * 0.09f);
            sText.fontSize = Mathf.RoundToInt(H * 0.034f);
            sButton.fontSize = Mathf.RoundToInt(H * 0.03f);
            GUI.Label(new Rect(0, H * 0.26f, W, H * 0.12f), WELang.T("KILLED IN ACTION"), sBig);
            GUI.Label(new Rect(0, H * 0.39f, W, H * 0.06f), WERealism.KilledLine, sText);
            if (!WESpawnPick.Showing) { return; }
            GUI.Label(new Rect(0, H * 0.52f, W, H * 0.05f), WELang.T("Deploy at"), sText);
            var choices = WESpawnPick.Choices();
            float bw = H * 0.3f, bh = H * 0.07f, gap = H * 0.02f;
            // Centres the row: H = 1000, W = 1600 and two choices give 300 px buttons, a 20 px gap
            // and x = 490.
            float x = (W - choices.Count * bw - (choices.Count - 1) * gap) * 0.5f;
            foreach (var c in choices)
            {
                string label = (c.Value == WESpawnPick.Picked ? "✔ " : "") + c.Key;
                // Clicking a button hands its choice to WESpawnPick; the tick marks the current
                // pick.
                if (GUI.Button(new Rect(x, H * 0.58f, bw, bh), new GUIContent { text = label }, sButton)) { WESpawnPick.Pick(c.Value); }
                x += bw + gap;
            }
        }
    }
}
