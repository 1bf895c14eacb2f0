/*
 * Shows an on-screen loadout panel while the possessed soldier stands by a crate of their own
 * team. One instance is created after the first scene load and kept across scenes. Update checks
 * crate proximity every frame and closes the panel when the player walks away. It opens the panel
 * on L, a long Y hold, OpenNow or the on-screen button, and while open it turns pad input into row
 * moves and value changes. Show copies the current equipment into the working fields, Change
 * cycles them, and Apply sends or applies them before closing. OnGUI draws the notice banner, the
 * open button or the full panel.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Caisse d'arme : au sol, elle propose une tenue et un fusil.
    /// </summary>
    public class WELoadout : MonoBehaviour
    {
        static WELoadout inst;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Skipped in batch mode and when an instance already exists, so only one loadout
            // object lives for the whole run.
            if (Application.isBatchMode || inst) { return; }
            var go = new GameObject("DordaLin Loadout");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WELoadout>();
        }

        public static bool Open { get; private set; }
        string notice = "";
        string prim, pist;
        /// <summary>
        /// top and pants are 4-bit outfit indices packed into one jacket value; for every outfit
        /// index, 0 means the player's own squad and i &gt; 0 means squad i-1 of the team.
        /// </summary>
        int team, squad, top, pants, vest, helmet;
        /// <summary>
        /// Values 0 to 7 select an editable row; the value Rows (8) selects the EQUIP bar.
        /// </summary>
        int row;
        bool rpg, jammer;
        // Dernier choix confirmé de lance-roquettes et de brouilleur, repris à l'ouverture
        // chez un client (l'hôte ne renvoie pas cet état).
        static bool lastRpg, lastJammer;
        /// <summary>
        /// Time Y has been held while the panel is closed; it is set to -100 once the panel opens,
        /// so a Y still held after closing cannot reopen it until it is released and the count
        /// resets.
        /// </summary>
        float yHold;
        float noticeUntil;
        /// <summary>
        /// Previous-frame input, used so that a held stick or button acts only once per press.
        /// </summary>
        Vector2 prevNav;
        bool prevA, prevB;
        /// <summary>
        /// Cached by Update so OnGUI draws nothing crate-related away from a crate.
        /// </summary>
        bool near;
        GUIStyle sTitle, sLabel, sSmall, sBtn, sAccent, sRow;
        const int Rows = 8;

        static WEBrain Me()
        {
            var b = WEBattle.Instance;
            // Null when there is no battle or no possessed brain; NearCrate then returns false.
            return b ? b.Possessed : null;
        }

        /// <summary>
        /// On se change contre une caisse marquée du camp du joueur : pas de tenue
        /// « gratuite » dans un quartier adverse. Ni la carte, ni la mort, ni le bunker.
        /// </summary>
        static bool NearCrate(WEBrain b)
        {
            if (!b || !b.Alive || !b.Body) { return false; }
            if (WEGameState.Current != WEGameState.State.Playing) { return false; }
            if (WERealism.DeadScreen || WEMap.Open) { return false; }
            if (WEBunker.On) { return false; }
            // Any exception from the crate lookup counts as not near; the search radius is 2.8.
            try { return WEBaseCrate.Near(b.Team, b.Here, 2.8f); }
            catch { return false; }
        }

        void Update()
        {
            var b = Me();
            near = NearCrate(b);
            if (!near)
            {
                if (Open) { Close(); }
                yHold = 0f;
                return;
            }
            // Ouverture : touche L, ou Y appuyé longtemps.
            if (!Open)
            {
                if (WETouch.GetKeyDown(KeyCode.L)) { Show(b); }
                // A hold longer than 0.6 seconds opens the panel; a release resets the count.
                if (WETouchControls.PadY) { yHold += Time.unscaledDeltaTime; if (yHold > 0.6f) { yHold = -100f; Show(b); } }
                else { yHold = 0f; }
                return;
            }
            // Ouvert : L ou Escape ferme sans appliquer.
            if (WETouch.GetKeyDown(KeyCode.L) || WETouch.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // The D-pad is summed with the left stick only past 0.6 magnitude, then each axis is
            // reduced to -1, 0 or 1 at the 0.5 threshold. A move counts only when it differs from
            // the previous frame's reduced value, so holding never repeats.
            var nav = WETouchControls.PadDpad;
            if (WETouchControls.PadL.magnitude > 0.6f) { nav += WETouchControls.PadL; }
            int dy = nav.y > 0.5f ? 1 : nav.y < -0.5f ? -1 : 0;
            int dx = nav.x > 0.5f ? 1 : nav.x < -0.5f ? -1 : 0;
            int py = prevNav.y > 0.5f ? 1 : prevNav.y < -0.5f ? -1 : 0;
            int px = prevNav.x > 0.5f ? 1 : prevNav.x < -0.5f ? -1 : 0;
            // Up (dy = 1) lowers the row, and the modulo over Rows+1 wraps between row 0 and the
            // EQUIP bar. From row 2, up gives 1, which is skipped, then 0; from row 0, up gives
            // (0-1+9)%9 = 8, the bar. The loop always ends because row 0 is never skipped.
            if (dy != 0 && dy != py)
            {
                // La ligne 1 est sautée à la navigation, la 6 aussi quand elle n'est pas affichée.
                do { row = (row - dy + Rows + 1) % (Rows + 1); } while (row == 1 || (row == 6 && !WEWeapons.OurRpg));
            }
            // Left and right change values only on editable rows, never on the bar.
            if (dx != 0 && dx != px && row < Rows) { Change(row, dx); }
            prevNav = nav;
            bool a = WETouchControls.PadA;
            bool bb = WETouchControls.PadB;
            // A applies on the bar and steps the value forward on any other row.
            if (a && !prevA) { if (row == Rows) { Apply(); } else { Change(row, 1); } }
            if (bb && !prevB) { Close(); }
            prevA = a; prevB = bb;
            // While open on non-mobile platforms, the free cursor is set again every frame.
            if (Open && !Application.isMobilePlatform) { WECursor.lockState = CursorLockMode.None; WECursor.visible = true; }
        }

        public static void OpenNow()
        {
            // External entry point with the same proximity check as the L key.
            if (!inst || Open) { return; }
            var b = Me();
            if (NearCrate(b)) { inst.Show(b); }
        }

        void Show(WEBrain b)
        {
            // En réseau, on lit son équipement depuis son joueur réseau plutôt que depuis le corps.
            WEPlayer mine = WENet.Active ? WENet.Me : null;
            if (mine != null)
            {
                prim = mine.Primary; pist = mine.Pistol;
                team = mine.Team; squad = mine.Squad;
                top = mine.Jacket & 15; pants = (mine.Jacket >> 4) & 15;
                vest = mine.Vest; helmet = mine.Helmet;
            }
            else
            {
                // Outfit array order as read here: team, squad, jacket, helmet, vest; missing
                // weapons fall back to the ids ak74 and g17.
                int[] o = WESkin.OutfitOf(b);
                team = o[0]; squad = o[1];
                top = o[2] & 15; pants = (o[2] >> 4) & 15;
                helmet = o[3]; vest = o[4];
                prim = b.Primary && b.Primary.Def != null ? b.Primary.Def.Id : "ak74";
                pist = b.Sidearm && b.Sidearm.Def != null ? b.Sidearm.Def.Id : "g17";
            }
            // En réseau hors hôte, le corps local ne reflète pas encore le lance-roquettes
            // ni le brouilleur : on reprend le dernier choix confirmé par « EQUIP ».
            if (WENet.Active && !WENet.IsHost) { rpg = lastRpg; jammer = lastJammer; }
            else { rpg = b.Launcher != null; jammer = WEDrones.HasJammer(b); }
            row = 0;
            // Marking the buttons and stick as already held stops the press that opened the panel
            // from also acting inside it.
            prevA = prevB = true; prevNav = Vector2.one;
            Open = true;
        }

        void Close()
        {
            Open = false;
            // Sur mobile le pas est libre (pan tactile) : pas de verrou de curseur sur un téléphone.
            if (!Application.isMobilePlatform) { WECursor.lockState = CursorLockMode.Locked; WECursor.visible = false; }
        }

        string[] PrimIds()
        {
            // The team is clamped to 0 or 1; only weapons owned and allowed for that team are
            // listed.
            int mine = Mathf.Clamp(team, 0, 1);
            return WEWeaponList.Primaries.Where(d => WEBravo.OwnsWeapon(d.Id) && WEBravo.ForTeam(d.Id, mine)).Select(d => d.Id).ToArray();
        }
        static string[] PistIds() { return WEWeaponList.Pistols.Where(d => WEBravo.OwnsWeapon(d.Id)).Select(d => d.Id).ToArray(); }

        /// <summary>
        /// Pas dans les tenues : la tenue de son unité (0) reste toujours proposée, les autres
        /// seulement une fois débloquées.
        /// </summary>
        int StepOutfit(int cur, int dir, int n)
        {
            // Tries up to n steps in direction dir and returns the first index that is 0 or an
            // owned uniform. With n = 5, cur = 0, dir = -1, the first try is ((0-1)%5+5)%5 = 4;
            // the double modulo keeps negative sums in range.
            for (int k = 1; k <= n; k++)
            {
                int i = ((cur + dir * k) % n + n) % n;
                if (i == 0 || WEBravo.OwnsUniform(Mathf.Clamp(team, 0, 1), i - 1)) { return i; }
            }
            return 0;
        }
        /// <summary>
        /// Shows the raw id when the weapon is unknown or has no name.
        /// </summary>
        static string WName(string id) { var d = WEWeaponList.Get(id); return d == null || string.IsNullOrEmpty(d.Name) ? id : d.Name; }

        /// <summary>
        /// Entrées de tenue : son unité, puis les unités de son camp.
        /// </summary>
        string[] OutfitNames()
        {
            // The list length is squads+1, the same n that Change passes to StepOutfit.
            var squads = WEFactions.Squads[Mathf.Clamp(team, 0, 1)];
            var l = new string[squads.Length + 1];
            l[0] = "My squad (" + WEFactions.Squad(team, squad).Name + ")";
            for (int i = 0; i < squads.Length; i++) { l[i + 1] = squads[i].Name; }
            return l;
        }
        static string Step(string[] ids, string cur, int dir)
        {
            // An empty list keeps the current value, and a value not in the list jumps to the
            // first entry; otherwise the index wraps in either direction.
            if (ids.Length == 0) { return cur; }
            int i = Array.IndexOf(ids, cur);
            i = i < 0 ? 0 : (i + dir + ids.Length) % ids.Length;
            return ids[i];
        }
        void Change(int r, int dir)
        {
            // Fait défiler la valeur de la ligne r dans le sens dir.
            int n = OutfitNames().Length;
            switch (r)
            {
                case 0: prim = Step(PrimIds(), prim, dir); break;
                case 1: pist = Step(PistIds(), pist, dir); break;
                case 2: top = StepOutfit(top, dir, n); break;
                case 3: pants = StepOutfit(pants, dir, n); break;
                case 4: vest = StepOutfit(vest, dir, n); break;
                case 5: helmet = StepOutfit(helmet, dir, n); break;
                // The launcher and jammer rows only toggle when that gear is owned.
                case 6: if (WEBravo.Owns("g:rpg7")) { rpg = !rpg; } break;
                case 7: if (WEBravo.Owns("g:jammer")) { jammer = !jammer; } break;
                // 8 = barre, Apply() à part
            }
        }

        void Apply()
        {
            var b = Me();
            if (!NearCrate(b)) { Close(); return; }
            // For example, top 3 and pants 5 give 3 | (5 << 4) = 83, which fits the byte sent
            // below.
            int jacket = (top & 15) | ((pants & 15) << 4);
            // Gear bits are 1 for the launcher, 2 for the jammer and 4 for the pack, and the night
            // vision (8) and parachute (16) stay as equipped. Launcher plus pack gives 5.
            int gear = (rpg ? 1 : 0) | (jammer ? 2 : 0) | (WEBravo.EquippedGear("g:pack") ? 4 : 0) | (WEBravo.GearBits() & (8 | 16));
            // Stored before sending, so the next Show on a client starts from this choice.
            lastRpg = rpg; lastJammer = jammer;
            if (WENet.Active)
            {
                // Le réequipement est décidé par l'hôte (armes, tenue) : la demande
                // y est relayée et rejouée.
                string p1 = prim, p2 = pist; int h = helmet, v = vest;
                // Payload: primary and pistol ids as strings, then jacket, helmet, vest and gear
                // as single bytes.
                WENet.Request(41, w => { w.Write(p1); w.Write(p2); w.Write((byte)jacket); w.Write((byte)h); w.Write((byte)v); w.Write((byte)gear); });
                // A client sets its jammer flag locally at once.
                if (!WENet.IsHost) { WEDrones.LocalJammer = jammer; }
                // Optimiste : l'écran local change sans attendre l'aller-retour.
                var me = WENet.Me;
                if (me != null)
                {
                    me.Primary = prim; me.Pistol = pist;
                    me.Jacket = jacket; me.Helmet = helmet; me.Vest = vest;
                }
                // Mémorisé à part : au chargement suivant on repart de ceci.
                PlayerPrefs.SetString("we.primary", prim); PlayerPrefs.SetString("we.pistol", pist);
                PlayerPrefs.SetInt("we.mix.body", jacket); PlayerPrefs.SetInt("we.mix.helmet", helmet); PlayerPrefs.SetInt("we.mix.vest", vest);
                PlayerPrefs.Save();
            }
            else
            {
                // Without an active network the body is re-equipped and its gear set directly.
                WENet.Reequip(b, prim, pist, team, squad, jacket, helmet, vest);
                WENet.Gear(b, gear);
            }
            // The banner below shows this text for three seconds after the panel closes.
            notice = "Re-equipped: " + WName(prim);
            noticeUntil = Time.unscaledTime + 3f;
            Close();
        }

        void Styles()
        {
            // Styles are built once; font sizes are reset in every OnGUI call.
            if (sTitle != null) { return; }
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            sLabel = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.78f, 0.8f, 0.76f) } };
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle };
            sAccent = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle, normal = { textColor = new Color(1f, 0.85f, 0.3f) } };
            sRow = new GUIStyle();
        }

        void OnGUI()
        {
            if (Event.current == null) { return; }
            Styles();
            float H = Screen.height, W = Screen.width;
            // Sizes follow screen height: at 1080 pixels the title is 45 points.
            sTitle.fontSize = Mathf.RoundToInt(H * 0.042f);
            sLabel.fontSize = Mathf.RoundToInt(H * 0.032f);
            sSmall.fontSize = Mathf.RoundToInt(H * 0.027f);
            sBtn.fontSize = sAccent.fontSize = Mathf.RoundToInt(H * 0.034f);

            // Simple bandeau d'avis quand une caisse vient de servir.
            if (Time.unscaledTime < noticeUntil && !Open)
            {
                GUI.color = new Color(0, 0, 0, 0.6f);
                var nr = new Rect(W * 0.3f, H * 0.2f, W * 0.4f, H * 0.06f);
                GUI.DrawTexture(nr, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(nr, notice, sLabel);
            }

            if (!near) { return; }
            // Caméra drone engagée : pas de bouton de caisse par-dessus son image.
            if (!Open && WEDroneCam.Busy) { return; }

            if (!Open)
            {
                var br = new Rect(W * 0.5f - H * 0.24f, H * 0.64f, H * 0.48f, H * 0.085f);
                string lbl = WETouchControls.PadRecent ? "LOADOUT  (hold Y)" : (Application.isMobilePlatform ? "LOADOUT" : "LOADOUT  (L)");
                // The button label follows the most recent input kind: pad, mobile or keyboard.
                WETap.Button(br, lbl, sAccent, () => Show(Me()));
                return;
            }

            // Panneau complet.
            GUI.color = new Color(0, 0, 0, 0.78f);
            GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Panneau centré, de largeur bornée sur écran large.
            float w = Mathf.Min(W * 0.92f, H * 2f), hh = H * 0.86f;
            var panel = new Rect((W - w) * 0.5f, (H - hh) * 0.5f, w, hh);
            GUI.Label(new Rect(panel.x, panel.y, w, H * 0.07f), WELang.T("SUPPLY CRATE — LOADOUT"), sTitle);

            // Aperçu du soldat.
            var prev = new Rect(panel.x, panel.y + H * 0.08f, w * 0.36f, hh - H * 0.1f);
            int jacket = (top & 15) | ((pants & 15) << 4);
            // Any error from the preview is ignored, so the panel still draws.
            try { WEPreview.Draw(prev, team, squad, jacket, vest, helmet, prim); } catch { }
            string[] sq = OutfitNames();
            var labels = new[] { "Weapon", "Sidearm", "Top", "Pants", "Vest & gear", "Helmet", "Launcher", "Drone jammer" };
            var vals = new[]
            {
                WName(prim), WName(pist),
                sq[Mathf.Clamp(top, 0, sq.Length - 1)], sq[Mathf.Clamp(pants, 0, sq.Length - 1)],
                sq[Mathf.Clamp(vest, 0, sq.Length - 1)], sq[Mathf.Clamp(helmet, 0, sq.Length - 1)],
                !WEBravo.Owns("g:rpg7") ? "Locked (Armory)" : (rpg ? "RPG-7 (anti-tank)" : "None"),
                !WEBravo.Owns("g:jammer") ? "Locked (Armory)" : (jammer ? "Yes (J / D-pad ↓)" : "No"),
            };
            float rx = prev.xMax + w * 0.03f;
            float rw = panel.xMax - rx;
            float rh = H * 0.077f;
            float ry = panel.y + H * 0.08f;
            float bw = rh * 1.1f;
            // The sidearm row is never drawn, and the launcher row only with OurRpg, matching the
            // rows Update skips.
            int[] vis = WEWeapons.OurRpg
                ? new[] { 0, 2, 3, 4, 5, 6, 7 }
                : new[] { 0, 2, 3, 4, 5, 7 };
            for (int k = 0; k < vis.Length; k++)
            {
                int r = vis[k];
                var rec = new Rect(rx, ry, rw, rh * 0.9f);
                if (r == row && WETouchControls.PadRecent)
                {
                    GUI.color = new Color(1f, 0.85f, 0.3f, 0.22f);
                    GUI.DrawTexture(rec, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                GUI.Label(new Rect(rx + 8, ry, rw * 0.26f, rh * 0.9f), labels[r], sSmall);
                float bx = rx + rw * 0.27f;
                // Copied so each button's callback keeps its own row.
                int ri = r;
                // Tapping an arrow also moves the pad selection to that row.
                WETap.Button(new Rect(bx, ry + rh * 0.05f, bw, rh * 0.8f), "<", sBtn, () => { row = ri; Change(ri, -1); });
                GUI.Label(new Rect(bx + bw, ry, rw - (bx - rx) - bw * 2, rh * 0.9f), vals[r], sLabel);
                WETap.Button(new Rect(rx + rw - bw, ry + rh * 0.05f, bw, rh * 0.8f), ">", sBtn, () => { row = ri; Change(ri, 1); });
                ry += rh;
            }
            // Boutons d'action.
            ry += rh * 0.2f;
            float hw = (rw - 16) * 0.5f;
            var eq = new Rect(rx, ry, hw, rh);
            // The EQUIP bar is highlighted only when selected with a recently used pad.
            if (row == Rows && WETouchControls.PadRecent)
            {
                GUI.color = new Color(1f, 0.85f, 0.3f, 0.35f);
                GUI.DrawTexture(new Rect(eq.x - 4, eq.y - 4, eq.width + 8, eq.height + 8), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            WETap.Button(eq, "EQUIP", sAccent, Apply);
            WETap.Button(new Rect(rx + hw + 16, ry, hw, rh), "CLOSE", sBtn, Close);
            if (WETouchControls.PadRecent)
            {
                GUI.Label(new Rect(rx, ry + rh * 1.1f, rw, rh * 0.6f), WELang.T("D-pad: choose · A: change / equip · B: close"), sSmall);
            }
        }
    }
}
