/*
 * Show creates one persistent page object, asks the account service for a refresh and blocks the
 * menus behind. Each OnGUI frame draws a card for every entry of Packs; its pay button hands the
 * pack's product name and price to WEAccount.OpenPay. Balance and any account error are read back
 * from WEBravo and WEAccount, and the bottom buttons refresh, switch to the VIP page or hide.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// The shop: Bravouane packs bought with real money through the account service. What is paid
// arrives with REFRESH (WEAccount.Refresh hands the packs over), and the armory spends it.
public class WEShop : MonoBehaviour
{
    /// <summary>The packs on sale: Bravouanes and their price in euros.</summary>
    public static readonly KeyValuePair<int, int>[] Packs =
    {
        new KeyValuePair<int, int>(1000, 2), new KeyValuePair<int, int>(3000, 5),
        new KeyValuePair<int, int>(7000, 10), new KeyValuePair<int, int>(16000, 20),
    };

    /// <summary>The service's product name of a pack.</summary>
    public static string Product(int bravouanes) { return "brv" + bravouanes; }

    /// <summary>
    /// Static, so Hide can run while the page is closed or before any instance exists, and one page
    /// serves every scene.
    /// </summary>
    static WEShop inst;
    static bool open;
    GameObject blocker;
    GUIStyle sTitle, sText, sGold, sBtn, sSmall;

    public static void Show()
    {
        if (!inst)
        {
            var go = new GameObject("DordaLin Shop");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEShop>();
        }
        open = true;
        // Refreshing on every opening lets purchases paid outside the game show up without
        // pressing REFRESH.
        WEAccount.Refresh();
        inst.Blocker(true);
        try { WEUiSound.Open(); } catch { }
    }

    static void Hide()
    {
        open = false;
        if (inst) inst.Blocker(false);
        try { WEUiSound.Back(); } catch { }
    }

    // The menus behind the page get no clicks while it is open.
    void Blocker(bool on) => WEUi.InputBlocker(ref blocker, "Shop input blocker", on);

    void OnGUI()
    {
        if (!open) return;
        float h = Screen.height, w = Screen.width;
        // Built lazily inside OnGUI because GUI.skin is only usable there.
        if (sTitle == null)
        {
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.95f, 0.78f, 0.25f) } };
            sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { textColor = Color.white } };
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.78f) } };
            sGold = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.95f, 0.78f, 0.25f) } };
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle, wordWrap = true };
        }
        sTitle.fontSize = Mathf.RoundToInt(h * 0.05f); sText.fontSize = Mathf.RoundToInt(h * 0.03f);
        sSmall.fontSize = Mathf.RoundToInt(h * 0.024f); sGold.fontSize = Mathf.RoundToInt(h * 0.032f); sBtn.fontSize = Mathf.RoundToInt(h * 0.028f);
        GUI.depth = -80;
        GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
        Rect page = new Rect(w * 0.5f - h * 0.95f, h * 0.06f, h * 1.9f, h * 0.88f);
        GUI.color = new Color(0.07f, 0.075f, 0.06f, 0.98f); GUI.DrawTexture(page, Texture2D.whiteTexture);
        GUI.color = new Color(0.95f, 0.78f, 0.25f); GUI.DrawTexture(new Rect(page.x, page.y, page.width, h * 0.006f), Texture2D.whiteTexture);
        GUI.color = Color.white;

        float x = page.x + h * 0.05f, y = page.y + h * 0.03f, inner = page.width - h * 0.1f;
        GUI.Label(new Rect(x, y, inner * 0.6f, h * 0.08f), WELang.T("SHOP  ·  BRAVOUANES"), sTitle);
        GUI.Label(new Rect(x, y, inner - h * 0.25f, h * 0.08f), WEBravo.Balance.ToString("N0").Replace(",", " ") + " BRV", sGold);
        y += h * 0.1f;
        GUI.Label(new Rect(x, y, inner, h * 0.05f), WELang.T("Spend them in the Armory: weapons, sights, uniforms, gear and drones."), sText);
        y += h * 0.08f;

        // One card per pack, side by side.
        float gap = h * 0.03f, cw = (inner - gap * (Packs.Length - 1)) / Packs.Length, ch = h * 0.3f;
        for (int i = 0; i < Packs.Length; i++)
        {
            var p = Packs[i];
            Rect card = new Rect(x + i * (cw + gap), y, cw, ch);
            GUI.color = new Color(0.12f, 0.13f, 0.1f, 1); GUI.DrawTexture(card, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(card.x + 14, card.y + 10, cw - 28, h * 0.07f), p.Key.ToString("N0").Replace(",", " ") + " BRV", sText);
            GUI.Label(new Rect(card.x + 14, card.y + h * 0.08f, cw - 28, h * 0.05f), p.Value + " €", sTitle);
            // Declared in the loop body, so each button's lambda keeps its own pack: the 3000 pack
            // opens payment for "brv3000" at 5 €.
            int brv = p.Key, eur = p.Value;
            WETap.Button(new Rect(card.x + 14, card.yMax - h * 0.1f, cw - 28, h * 0.08f),
                WEAccount.PayLabel("PAY " + eur + " €"), sBtn, () => WEAccount.OpenPay(Product(brv), eur));
        }
        y += ch + h * 0.03f;
        // The line is drawn only when the account service reports an error, but its space is
        // always kept so the layout below does not move.
        if (!string.IsNullOrEmpty(WEAccount.LastError)) GUI.Label(new Rect(x, y, inner, h * 0.05f), WEAccount.LastError, sSmall);
        y += h * 0.06f;
        GUI.Label(new Rect(x, y, inner, h * 0.1f),
            WELang.T("Purchases are kept on your Discord account: connect it on the VIP page, pay, then tap REFRESH."), sSmall);
        y += h * 0.12f;
        // Three equal buttons with two gaps of 0.03h between them across the inner width.
        float bw = (inner - h * 0.06f) / 3f;
        WETap.Button(new Rect(x, y, bw, h * 0.09f), "REFRESH", sBtn, WEAccount.Refresh);
        // The shop hides first so the VIP page opens alone, without both pages drawn and blocking
        // at once.
        WETap.Button(new Rect(x + bw + h * 0.03f, y, bw, h * 0.09f), "GET VIP", sBtn, () => { Hide(); WEVip.Show(); });
        WETap.Button(new Rect(x + 2f * (bw + h * 0.03f), y, bw, h * 0.09f), "CLOSE", sBtn, Hide);
    }
}
