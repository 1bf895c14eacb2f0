using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Bravouanes (BRV), the game's own currency, and the catalogue they buy: weapons and their
// attachments, uniforms, field gear, drones and the character looks. Everything is kept in
// PlayerPrefs: the balance under "we.brv", what is owned under "we.own.<id>" (the key the
// server's item rewards write too), what is equipped under "we.eq.*" and "we.gear.*".
public static class WEBravo
{
    /// <summary>One thing the armory sells. Id prefixes: "w:" weapon, "m:&lt;weapon&gt;:&lt;letter&gt;"
    /// attachment, "uni:"/"hel:"/"vst:" &lt;side&gt;:&lt;squad&gt; uniform pieces, "g:" field gear,
    /// "d:" drone kind; the looks use WELook.ItemId.</summary>
    public class Item
    {
        public string Id, Cat, Name, Weapon;
        public int Team = -1, Squad, Price;
    }

    /// <summary>Awards shown in the armory: an enemy killed is worth 25 BRV.</summary>
    const int KillReward = 25;

    /// <summary>The reason of the last failed Buy, for the player.</summary>
    public static string FailText { get; private set; } = "";

    /// <summary>Raised on the side that runs the battle each time a soldier earns Bravouanes.</summary>
    public static event Action<WEBrain, int, string> Granted;

    public static int Balance { get { return Mathf.Max(0, PlayerPrefs.GetInt("we.brv", 0)); } }

    // ------------------------------------------------------------------ catalogue

    static List<Item> catalog;

    public static List<Item> Catalog { get { if (catalog == null) catalog = Build(); return catalog; } }

    static readonly string[] ModLetters = { "s", "l", "g", "b", "r", "h", "a", "q", "i" };
    static readonly int[] ModPrices = { 150, 60, 100, 100, 120, 180, 250, 450, 600 };
    static readonly string[] ModNames = { "Silencer", "Flashlight", "Vertical grip", "Muzzle brake", "Red dot", "Holographic sight", "ACOG scope", "Thermal holo sight", "REAP-IR thermal scope" };
    static readonly string[] GearIds = { "g:rpg7", "g:nvg", "g:pack", "g:phone", "g:jammer" };
    static readonly string[] GearNames = { "RPG-7 launcher", "Night vision goggles", "Assault backpack", "Smartphone", "Drone jammer" };
    static readonly int[] GearPrices = { 600, 400, 300, 150, 450 };
    static readonly string[] DroneNames = { "FPV anti-vehicle", "FPV infantry", "Thermal fibre-optic FPV", "DJI grenade dropper" };
    static readonly int[] DronePrices = { 0, 300, 800, 500 };

    /// <summary>The Russian soldier's issue rifle, free like the Ukrainian default.</summary>
    const string RussianIssue = "ak74p";

    static List<Item> Build()
    {
        var l = new List<Item>();
        foreach (WEWeaponDef d in WEWeaponList.All)
        {
            if (d.Class == WEWeaponClass.Launcher) continue;
            bool free = d.Id == WEWeaponList.DefaultPrimary || d.Id == WEWeaponList.DefaultPistol || d.Id == RussianIssue;
            int price = d.Pistol ? 150 : d.Class == WEWeaponClass.Marksman ? 650 : d.Class == WEWeaponClass.MachineGun ? 750 : 450;
            l.Add(new Item { Id = "w:" + d.Id, Cat = "RIFLES", Name = d.Name, Weapon = d.Id, Price = free ? 0 : price });
            if (d.Pistol) continue;
            // Every long gun takes the common attachments; the Kalashnikovs add their side rail,
            // the 1P29 and the Aimpoint, the 5.56 carbines the SOCOM scope, scoped rifles the
            // thermal mode of their own scope.
            var letters = new List<string>(ModLetters); var prices = new List<int>(ModPrices); var names = new List<string>(ModNames);
            if (d.Id.StartsWith("ak")) { letters.AddRange(new[] { "c", "p", "k" }); prices.AddRange(new[] { 60, 220, 150 }); names.AddRange(new[] { "AK Picatinny rail", "1P29 scope", "Aimpoint red dot" }); }
            if (d.Caliber == "5.56×45 mm") { letters.Add("o"); prices.Add(500); names.Add("SOCOM thermal scope"); }
            if (d.Sight == WESight.Scope) { letters.Add("t"); prices.Add(400); names.Add("Thermal scope mode"); }
            for (int i = 0; i < letters.Count; i++)
                l.Add(new Item { Id = "m:" + d.Id + ":" + letters[i], Cat = "MODS", Name = d.Name + " · " + names[i], Weapon = d.Id, Price = prices[i] });
        }
        for (int t = 0; t < 2; t++)
            for (int s = 0; s < WEFactions.Squads[t].Length; s++)
            {
                string sq = WEFactions.Squads[t][s].Name;
                l.Add(new Item { Id = "uni:" + t + ":" + s, Cat = "UNIFORMS", Name = sq + " uniform", Team = t, Squad = s, Price = 200 });
                l.Add(new Item { Id = "hel:" + t + ":" + s, Cat = "UNIFORMS", Name = sq + " helmet", Team = t, Squad = s, Price = 120 });
                l.Add(new Item { Id = "vst:" + t + ":" + s, Cat = "UNIFORMS", Name = sq + " vest", Team = t, Squad = s, Price = 150 });
            }
        for (int i = 0; i < GearIds.Length; i++)
            l.Add(new Item { Id = GearIds[i], Cat = GearIds[i] == "g:jammer" ? "DRONES" : "EQUIPMENT", Name = GearNames[i],
                Weapon = GearIds[i] == "g:rpg7" ? WEWeaponList.Launcher : null, Price = GearPrices[i] });
        for (int k = 0; k < DroneNames.Length; k++)
            l.Add(new Item { Id = "d:" + k, Cat = "DRONES", Name = DroneNames[k], Price = DronePrices[k] });
        // The paid character looks: one item per look option that costs something.
        for (int t = 0; t < 2; t++)
            foreach (var s in WELook.Slots(t))
                for (int v = 0; v < s.Labels.Length; v++)
                    if (s.Cost(v) > 0)
                        l.Add(new Item { Id = WELook.ItemId(t, s.Key, v), Cat = "LOOKS", Name = s.Title + " · " + s.Labels[v], Team = t, Price = s.Cost(v) });
        return l;
    }

    public static Item Find(string id) { return id == null ? null : Catalog.Find(i => i.Id == id); }

    // ------------------------------------------------------------------ owning and buying

    /// <summary>Free items are owned by everyone; the rest once bought or given.</summary>
    public static bool Owns(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        if (PlayerPrefs.GetInt("we.own." + id, 0) == 1) return true;
        Item it = Find(id);
        return it != null && it.Price <= 0;
    }

    public static bool OwnsWeapon(string weaponId) { return Owns("w:" + weaponId); }

    public static bool OwnsUniform(int team, int uniform) { return Owns("uni:" + team + ":" + uniform); }

    /// <summary>True when the weapon belongs to that side (side 1 is Ukraine, 2 Russia, 0 both).</summary>
    public static bool ForTeam(string weaponId, int team)
    {
        WEWeaponDef d = WEWeaponList.Get(weaponId);
        return d != null && (d.Side == 0 || d.Side == Mathf.Clamp(team, 0, 1) + 1);
    }

    public static string PriceLabel(Item it)
    {
        string p = it.Price <= 0 ? "FREE" : it.Price.ToString("N0").Replace(",", " ") + " BRV";
        return WEXp.Unlocked(it) ? p : WELang.T("Level") + " " + WEXp.Required(it) + "  ·  " + p;
    }

    public static bool Buy(Item it)
    {
        if (it == null) { FailText = "Unknown item"; return false; }
        if (Owns(it.Id)) { FailText = it.Name + " is already yours"; return false; }
        if (!WEXp.Unlocked(it)) { FailText = WELang.T("Level") + " " + WEXp.Required(it) + " needed for " + it.Name; return false; }
        int bal = Balance;
        if (bal < it.Price) { FailText = "Not enough Bravouanes: " + (it.Price - bal).ToString("N0").Replace(",", " ") + " BRV missing"; return false; }
        PlayerPrefs.SetInt("we.brv", bal - it.Price);
        PlayerPrefs.SetInt("we.own." + it.Id, 1);
        PlayerPrefs.Save();
        FailText = "";
        WEAccount.SaveNow();
        return true;
    }

    /// <summary>Adds Bravouanes given with an admin code, once the account service accepts it.</summary>
    public static bool Admin(string code, int amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(code) || !WEAccount.Redeem(code, amount)) return false;
        Add(amount, "Gift (admin)");
        return true;
    }

    // ------------------------------------------------------------------ earning

    /// <summary>Credits an award or a purchase. VIP players earn half as much again in battle;
    /// battle awards also bring XP and count for the daily quests.</summary>
    public static void Add(int amount, string why)
    {
        if (amount == 0) return;
        why = why ?? "";
        bool battle = !(why.StartsWith("Gift") || why.StartsWith("VIP") || why.StartsWith("Purchase") || why.StartsWith("quest"));
        if (amount > 0 && battle && WEAccount.Vip) amount += amount / 2;
        PlayerPrefs.SetInt("we.brv", Mathf.Max(0, Balance + amount));
        WESaveLater.Mark();
        Popup((amount > 0 ? "+" : "") + amount + " BRV" + (why.Length > 0 ? "  ·  " + WELang.T(why) : ""));
        WEXp.Gain(amount, why, !WENet.Active);
        WEQuests.Count(why);
    }

    /// <summary>A soldier earned Bravouanes: raised for the battle's own side (the host online);
    /// offline the possessed soldier's gains go straight to the balance.</summary>
    static void Grant(WEBrain soldier, int amount, string why)
    {
        Granted?.Invoke(soldier, amount, why);
        var b = WEBattle.Instance;
        if (!WENet.Active && b && b.Possessed == soldier) Add(amount, why);
    }

    // ------------------------------------------------------------------ equipping

    public static bool IsEquipped(Item it, int team)
    {
        if (it == null) return false;
        string id = it.Id;
        if (id.StartsWith("w:")) return EquippedWeapon(team, !IsPistol(it.Weapon)) == it.Weapon;
        if (id.StartsWith("m:")) return WEMods.Has(it.Weapon, id[id.Length - 1]);
        if (id.StartsWith("uni:")) return EquippedUniform(it.Team) == it.Squad + 1;
        if (id.StartsWith("hel:")) return EquippedHelmet(it.Team) == it.Squad + 1;
        if (id.StartsWith("vst:")) return EquippedVest(it.Team) == it.Squad + 1;
        if (id.StartsWith("g:")) return EquippedGear(id);
        if (id.StartsWith("d:")) return EquippedDrone().ToString() == id.Substring(2);
        return false;
    }

    /// <summary>Weapons and drones are chosen; attachments, uniform pieces and gear switch on
    /// and off.</summary>
    public static void Equip(Item it, int team)
    {
        if (it == null || !Owns(it.Id)) return;
        string id = it.Id;
        team = Mathf.Clamp(team, 0, 1);
        if (id.StartsWith("w:")) PlayerPrefs.SetString("we.eq." + team + (IsPistol(it.Weapon) ? ".pist" : ".prim"), it.Weapon);
        else if (id.StartsWith("m:")) WEMods.SetOn(it.Weapon, id[id.Length - 1], !WEMods.Has(it.Weapon, id[id.Length - 1]));
        else if (id.StartsWith("uni:") || id.StartsWith("hel:") || id.StartsWith("vst:"))
        {
            string key = "we.eq." + it.Team + "." + id.Substring(0, 3);
            PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) == it.Squad + 1 ? 0 : it.Squad + 1);
        }
        else if (id.StartsWith("g:")) PlayerPrefs.SetInt("we.gear." + id, EquippedGear(id) ? 0 : 1);
        else if (id.StartsWith("d:")) PlayerPrefs.SetInt("we.eq.drone", int.Parse(id.Substring(2)));
        PlayerPrefs.Save();
    }

    static bool IsPistol(string weaponId) { WEWeaponDef d = WEWeaponList.Get(weaponId); return d != null && d.Pistol; }

    /// <summary>The weapon a side goes out with: the chosen one while it is owned and of that
    /// side, else the side's issue weapon.</summary>
    public static string EquippedWeapon(int team, bool primary)
    {
        team = Mathf.Clamp(team, 0, 1);
        string id = PlayerPrefs.GetString("we.eq." + team + (primary ? ".prim" : ".pist"), "");
        if (id.Length > 0 && OwnsWeapon(id) && (ForTeam(id, team) || !primary)) return id;
        if (!primary) return WEWeaponList.DefaultPistol;
        return team == 1 && WEWeaponList.Get(RussianIssue) != null ? RussianIssue : WEWeaponList.DefaultPrimary;
    }

    /// <summary>0 = the squad's own piece, n = the piece of squad n-1 (owned only).</summary>
    public static int EquippedUniform(int team) { return Piece(team, "uni"); }
    public static int EquippedVest(int team) { return Piece(team, "vst"); }
    public static int EquippedHelmet(int team) { return Piece(team, "hel"); }

    static int Piece(int team, string kind)
    {
        team = Mathf.Clamp(team, 0, 1);
        int n = PlayerPrefs.GetInt("we.eq." + team + "." + kind, 0);
        return n > 0 && Owns(kind + ":" + team + ":" + (n - 1)) ? n : 0;
    }

    public static bool EquippedGear(string id) { return Owns(id) && PlayerPrefs.GetInt("we.gear." + id, 0) == 1; }

    public static int EquippedDrone()
    {
        int k = PlayerPrefs.GetInt("we.eq.drone", 0);
        return Owns("d:" + k) ? k : 0;
    }

    /// <summary>Field gear as sent to the server: 1 launcher, 2 jammer, 4 backpack, 8 night vision.</summary>
    public static int GearBits()
    {
        return (EquippedGear("g:rpg7") ? 1 : 0) | (EquippedGear("g:jammer") ? 2 : 0)
            | (EquippedGear("g:pack") ? 4 : 0) | (EquippedGear("g:nvg") ? 8 : 0);
    }

    /// <summary>Every PlayerPrefs key the currency and the armory own, for the cloud save.</summary>
    public static IEnumerable<string> SaveKeys()
    {
        yield return "we.brv";
        yield return "we.eq.drone";
        foreach (Item it in Catalog) { yield return "we.own." + it.Id; if (it.Id.StartsWith("g:")) yield return "we.gear." + it.Id; }
        for (int t = 0; t < 2; t++)
            foreach (string k in new[] { "uni", "hel", "vst" }) yield return "we.eq." + t + "." + k;
    }

    /// <summary>The weapon choices are the only text values among the save keys.</summary>
    public static IEnumerable<string> SaveTextKeys()
    {
        for (int t = 0; t < 2; t++) { yield return "we.eq." + t + ".prim"; yield return "we.eq." + t + ".pist"; }
    }

    // ------------------------------------------------------------------ popups and awards

    static readonly List<KeyValuePair<string, float>> popups = new List<KeyValuePair<string, float>>();
    static Host host;

    /// <summary>A short line over the screen for a few seconds: awards, levels, trophies.</summary>
    public static void Popup(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        popups.Add(new KeyValuePair<string, float>(text, Time.unscaledTime + 3f));
        if (popups.Count > 5) popups.RemoveAt(0);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (host) return;
        var go = new GameObject("DordaLin Bravouanes");
        UnityEngine.Object.DontDestroyOnLoad(go);
        host = go.AddComponent<Host>();
    }

    /// <summary>Watches the battle for kills to reward and draws the popups.</summary>
    sealed class Host : MonoBehaviour
    {
        readonly Dictionary<WEBrain, int> kills = new Dictionary<WEBrain, int>();
        WEBattle battle;
        GUIStyle style;

        void Update()
        {
            var b = WEBattle.Instance;
            // A new battle starts its count from what each soldier already has.
            if (b != battle) { battle = b; kills.Clear(); }
            if (!b) return;
            foreach (WEBrain s in WEBrain.All)
            {
                if (!s) continue;
                int had;
                if (!kills.TryGetValue(s, out had)) { kills[s] = s.Kills; continue; }
                if (s.Kills <= had) continue;
                kills[s] = s.Kills;
                for (int i = had; i < s.Kills; i++) Grant(s, KillReward, "enemy killed");
            }
            WEQuests.Tick(b.Possessed);
        }

        void OnGUI()
        {
            popups.RemoveAll(p => p.Value < Time.unscaledTime);
            if (popups.Count == 0 || Event.current.type != EventType.Repaint) return;
            float h = Screen.height;
            if (style == null) style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = WEUiSkin.BoldStyle };
            style.fontSize = Mathf.RoundToInt(h * 0.028f);
            style.normal.textColor = new Color(0.86f, 0.9f, 0.5f);
            GUI.depth = -150;
            for (int i = 0; i < popups.Count; i++)
                GUI.Label(new Rect(0f, h * (0.2f + 0.045f * i), Screen.width, h * 0.045f), popups[i].Key, style);
        }
    }
}
