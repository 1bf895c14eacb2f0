/*
 * Builds the main menu under a caller-supplied parent. It hides the parent's other children,
 * creates a full-stretch "WE menu" panel, and fills it with title text, a level and XP readout, a
 * column of action cards and a row of top-right utility buttons. Build passes a running y cursor
 * by reference into Row, which places each card and moves the cursor down. The version label is
 * placed from the final cursor, so it always sits under the last row added. Tile builds a card the
 * same way but advances a horizontal x cursor instead.
 */
using UnityEngine;
using UnityEngine.UI;
using DordaLin;

// Main menu built from the warfare UI kit. Everything lives on one "WE menu"
// panel so it is cheap to show/hide.
public static class WEMainMenu
{
  public static void Build(RectTransform parent, System.Action settings, System.Action quit, string version)
  {
    // Hide everything under the parent except our own panel.
    foreach (Transform child in parent)
    {
      // Any child already named "WE menu" is left active, and every other child is deactivated.
      if (child.name != "WE menu")
      {
        child.gameObject.SetActive(false);
      }
    }

    var root = WEUi.Node(parent, "WE menu");
    root.gameObject.SetActive(true);
    // All four zeros stretch the panel edge to edge over the parent.
    WEUi.Fill(root, 0, 0, 0, 0);

    // Left-weighted scrim keeps the copy and buttons readable over the map.
    var scrim = WEUi.Box(root, "Fade", new Color(0.04f, 0.05f, 0.035f, 0.94f),
      WEUi.GradientLeft);
    scrim.type = Image.Type.Simple;
    scrim.rectTransform.anchorMin = Vector2.zero;
    // The scrim covers only the left 55% of the width, at full height, behind the text column.
    scrim.rectTransform.anchorMax = new Vector2(0.55f, 1);
    scrim.rectTransform.offsetMin = Vector2.zero;
    scrim.rectTransform.offsetMax = Vector2.zero;
    // It does not take raycasts, so clicks pass through to the buttons and map.
    scrim.raycastTarget = false;

    // The anchor is the left edge at mid-height, so the y values below are measured from the
    // vertical centre, with positive values above it.
    var anchorLeftBottom = new Vector2(0, 0.5f);
    WEUi.Place(WEUi.Label(root, "W A R E A S T   W A R F A R E", 30, Color.white, TextAnchor.MiddleLeft, true).rectTransform,
      anchorLeftBottom, new Vector2(64, 430), new Vector2(800, 44));
    WEUi.Place(WEUi.Label(root, "P E R S I S T E N T   W A R   ·   U K R A I N E   v s   R U S S I A",
      16, WEUiSkin.Accent, TextAnchor.MiddleLeft, true).rectTransform,
      anchorLeftBottom, new Vector2(64, 392), new Vector2(800, 26));

    // Level + XP bar.
    int level = 1; float prog = 0; string ptext = "";
    // If any XP read throws, the defaults stay: level 1, empty progress text and a zero-width
    // fill.
    try
    {
      level = WEXp.Level;
      prog = WEXp.Progress;
      ptext = WEXp.ProgressText;
    }
    catch { }
    WEUi.Place(WEUi.Label(root, WELang.T("LEVEL") + " " + level
      + "   ·   " + ptext, 20, Color.white,
      TextAnchor.MiddleLeft, true).rectTransform,
      anchorLeftBottom, new Vector2(64, 352), new Vector2(620, 28));
    var xpBack = WEUi.Box(root, "XpBack", new Color(0, 0, 0, 0.55f), null);
    xpBack.raycastTarget = false;
    WEUi.Place(xpBack.rectTransform, anchorLeftBottom, new Vector2(64, 328), new Vector2(620, 10));
    // The pivot is moved to the left edge, and the position is assigned again so the bar grows
    // rightward from x=64.
    xpBack.rectTransform.pivot = new Vector2(0, 0.5f);
    xpBack.rectTransform.anchoredPosition = new Vector2(64, 328);
    var xpFill = WEUi.Box(root, "XpFill", WEUiSkin.Accent, null);
    xpFill.raycastTarget = false;
    // The fill width scales with progress but never drops below 2 px. For example, prog 0.5 gives
    // 310 px out of 620, and prog 0 gives 2 px.
    WEUi.Place(xpFill.rectTransform, anchorLeftBottom, new Vector2(64, 328),
      new Vector2(Mathf.Max(2, 620 * prog), 10));
    xpFill.rectTransform.pivot = new Vector2(0, 0.5f);
    xpFill.rectTransform.anchoredPosition = new Vector2(64, 328);

    // This is the cursor for the top edge of the next card. Play online (h 120) is centred at 248,
    // and the cursor becomes 178. Offline is centred at 135, and the cursor becomes 82. Each later
    // 86-high row lowers it by 96.
    float y = 308;
    float gap = 10;

    // Primary: launch matchmaking.
    Row(root, "Play online", "Ukraine vs Russia · live war",
      "team", WEUiSkin.Accent, WEMultiplayer.Open, ref y, 120, gap, true);

    Row(root, "Offline", "Solo vs bots · choose map and bots", "team", WEUiSkin.Accent,
      WEMultiplayer.OpenOffline, ref y, 86, gap, false);

    Row(root, "Armory", "Side · loadout · character · drones", "rifle", WEUiSkin.Sand,
      WEArmory.Open, ref y, 86, gap, false);

    Row(root, "Shop", "Bravouanes", "crown", new Color(0.95f, 0.78f, 0.25f),
      WEShop.Show, ref y, 86, gap, false);

    Row(root, "Get VIP", "Support the game", "crown", new Color(0.86f, 0.68f, 0.2f),
      WEVip.Show, ref y, 86, gap, false);

    Row(root, "Settings", "Graphics · controls · sound", "gear", WEUiSkin.Muted,
      settings, ref y, 86, gap, false);

    // Shown only when the bunker feature is enabled.
    if (WEBunker.Enabled)
    {
      Row(root, "Bunker", "Back to your bunker", "team", WEUiSkin.Sand,
        WEBunker.BackHome, ref y, 86, gap, false);
    }

    // Version label under the rows.
    WEUi.Place(WEUi.Label(root, version, 17, WEUiSkin.Muted, TextAnchor.MiddleLeft, false).rectTransform,
      anchorLeftBottom, new Vector2(64, y - 10), new Vector2(600, 26));

    // Corner utilities, top-right.
    var discord = WEUi.MakeButton(root, "Discord", "team", new Color(0.4f, 0.45f, 0.95f),
      delegate
      {
        Application.OpenURL("https://game.example/discord");
      }, 20, false);
    // Anchored top-right, the utility buttons step left in 216-unit steps from -196: each is 200
    // wide, plus 16 of spacing.
    WEUi.Place(discord.Button.transform as RectTransform, new Vector2(1, 1), new Vector2(-196, -28), new Vector2(200, 56));

    var quests = WEUi.MakeButton(root, "Quests", "crown", WEUiSkin.Accent, WEQuests.Open, 20, false);
    WEUi.Place(quests.Button.transform as RectTransform, new Vector2(1, 1), new Vector2(-412, -28), new Vector2(200, 56));

    var social = WEUi.MakeButton(root, "Friends", "team", WEUiSkin.Accent, WESocial.Open, 20, false);
    WEUi.Place(social.Button.transform as RectTransform, new Vector2(1, 1), new Vector2(-628, -28), new Vector2(200, 56));

    var statsBtn = WEUi.MakeButton(root, "Stats", "crown", new Color(0.55f, 0.75f, 0.95f), WEArmory.OpenStats, 20, false);
    WEUi.Place(statsBtn.Button.transform as RectTransform, new Vector2(1, 1), new Vector2(-844, -28), new Vector2(200, 56));

    var exit = WEUi.MakeButton(root, "Quit", "exit", WEUi.Bad, quit, 20, false);
    // Quit holds the rightmost slot, at -28, and is narrower than the others.
    WEUi.Place(exit.Button.transform as RectTransform, new Vector2(1, 1), new Vector2(-28, -28), new Vector2(156, 56));
  }

  // Vertical card: icon + label, caption along the top.
  private static void Tile(RectTransform root, string text, string caption, string icon,
    Color accent, System.Action act, ref float x, float w, float h, float y, float gap, bool primary)
  {
    // The primary card gets a larger font size, 34 instead of 27.
    var parts = WEUi.MakeButton(root, text, icon, accent, act,
      primary ? 34 : 27, true);
    var btn = parts.Button.transform as RectTransform;
    // Anchored bottom-centre, the card is centred at x + w/2 on the caller's baseline y.
    WEUi.Place(btn, new Vector2(0.5f, 0), new Vector2(x + w * 0.5f, y), new Vector2(w, h));
    btn.pivot = new Vector2(0.5f, 0);
    btn.anchoredPosition = new Vector2(x + w * 0.5f, y);

    // Back may be absent, in which case the caption is parented to the button rect instead.
    if (parts.Back)
    {
      parts.Back.color = primary
        ? new Color(0.20f, 0.26f, 0.12f, 0.97f)
        : WEUiSkin.Panel;
    }

    // Little caption along the top of the card.
    var cap = WEUi.Label(parts.Back ? parts.Back.transform : btn, WELang.T(caption).ToUpperInvariant(), 15,
      WEUiSkin.Muted, TextAnchor.UpperLeft, true);
    cap.rectTransform.anchorMin = new Vector2(0, 1);
    cap.rectTransform.anchorMax = new Vector2(1, 1);
    cap.rectTransform.pivot = new Vector2(0, 1);
    cap.rectTransform.offsetMin = new Vector2(22, -40);
    cap.rectTransform.offsetMax = new Vector2(-12, -14);
    cap.raycastTarget = false;
    // This advances the cursor past the card and the gap. For example, x=0, w=200 and gap=10 give
    // a centre of 100 and a next x of 210.
    x += w + gap;
  }

  // A full-width card: accent bar on the left, icon + label, caption along the top.
  private static void Row(RectTransform root, string text, string caption, string icon,
    Color accent, System.Action act, ref float y, float h, float gap, bool primary)
  {
    // The primary row is 60 wider than the others.
    float w = primary ? 620f : 560f;

    var parts = WEUi.MakeButton(root, text, icon, accent, act, primary ? 36 : 28, true);
    var btn = parts.Button.transform as RectTransform;
    // The card is positioned by its vertical centre, half its height below the cursor, so its top
    // edge lands on y.
    WEUi.Place(btn, new Vector2(0, 0.5f), new Vector2(64, y - h * 0.5f), new Vector2(w, h));
    btn.pivot = new Vector2(0, 0.5f);
    btn.anchoredPosition = new Vector2(64, y - h * 0.5f);

    if (parts.Back)
      parts.Back.color = primary ? new Color(0.20f, 0.26f, 0.12f, 0.97f) : new Color(WEUiSkin.Panel.r, WEUiSkin.Panel.g, WEUiSkin.Panel.b, 0.86f);

    // Accent bar down the left edge.
    var bar = WEUi.Box(parts.Back ? (RectTransform)parts.Back.transform : btn, "Bar", accent, null);
    bar.rectTransform.anchorMin = new Vector2(0, 0);
    bar.rectTransform.anchorMax = new Vector2(0, 1);
    bar.rectTransform.pivot = new Vector2(0, 0.5f);
    bar.rectTransform.offsetMin = Vector2.zero;
    // Anchored to the left edge at full height, an offsetMax x of 8 makes the bar an 8-unit strip.
    bar.rectTransform.offsetMax = new Vector2(8, 0);
    bar.raycastTarget = false;

    // Caption along the top of the card.
    var cap = WEUi.Label(parts.Back ? parts.Back.transform : btn, WELang.T(caption).ToUpperInvariant(), 14,
      WEUiSkin.Muted, TextAnchor.UpperLeft, true);
    cap.rectTransform.anchorMin = new Vector2(0, 1);
    cap.rectTransform.anchorMax = new Vector2(1, 1);
    cap.rectTransform.pivot = new Vector2(0, 1);
    // The caption starts 24 in from the left, clearing the 8-unit bar, and occupies the band from
    // 10 to 34 below the top edge.
    cap.rectTransform.offsetMin = new Vector2(24, -34);
    cap.rectTransform.offsetMax = new Vector2(-12, -10);
    cap.raycastTarget = false;

    // This moves the cursor below this card plus the gap, ready for the next Row call.
    y -= h + gap;
  }
}
