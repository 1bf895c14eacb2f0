using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// The soldier's chosen looks: the pieces of the AAA kit a player picks in the armory (the
/// slots of each side, what each option costs), the option worn in each slot, the option being
/// tried on, and the look codes ("v=1,key=value,...") every soldier's skin reads back.
/// Choices are kept in PlayerPrefs under "we.look.&lt;team&gt;.&lt;key&gt;"; a paid option is owned
/// once its armory item ("look:&lt;team&gt;:&lt;key&gt;:&lt;value&gt;") is bought.
/// </summary>
public static class WELook
{
    /// <summary>One choice of the soldier's look: a key of the look code and its options.</summary>
    public class Slot
    {
        public string Key, Group, Title;
        public string[] Labels;
        /// <summary>Price of every option but the first, when the options have no own prices.</summary>
        public int Price;
        /// <summary>Price of each option, or null.</summary>
        public int[] Prices;
        /// <summary>The option worn when none is chosen (and when a look code lacks this key).</summary>
        public int Base;

        /// <summary>What an option costs: its own price, or the slot's price for all but the first.</summary>
        public int Cost(int value)
        {
            if (value < 0 || value >= Labels.Length) return 0;
            if (Prices != null) return value < Prices.Length ? Prices[value] : 0;
            return value == 0 ? 0 : Price;
        }
    }

    // ---- the pieces, as ApplyAAA names them ----

    /// <summary>The Ukrainian pouch sets: module "VestPreset" + letter (and its patch, "_AKMag" mags).</summary>
    public static readonly string[] UaPouchLetters = { "A", "B", "C", "D" };
    /// <summary>The Ukrainian headgear: '+'-joined modules, the first one the shell.</summary>
    public static readonly string[] UaHelmMods = { "HelmetPresetA", "HelmetPresetB", "HelmetPresetC", "HelmetA", "HatA", "HatB" };
    static readonly string[] UaHelmNames = { "Helmet with cover", "Helmet with cover and mounts", "Helmet, full kit", "Bare helmet", "Boonie hat", "Cap" };
    /// <summary>Limb tape masks (1 left arm, 2 right arm, 4 left leg, 8 right leg); the first is the default.</summary>
    public static readonly int[] MaskPresets = { 15, 3, 12, 2, 1 };
    // Tape colours each side may pick; the first is the side's own.
    static readonly Color[][] tapeColors = {
        new[] { new Color(0.95f, 0.80f, 0.12f), new Color(0.20f, 0.68f, 0.25f), new Color(0.15f, 0.40f, 0.95f), new Color(0.92f, 0.92f, 0.90f) },
        new[] { new Color(0.85f, 0.12f, 0.10f), new Color(0.90f, 0.90f, 0.87f), new Color(0.95f, 0.55f, 0.12f) } };
    static readonly string[][] tapeNames = {
        new[] { "Yellow", "Green", "Blue", "White" },
        new[] { "Red", "White", "Orange" } };
    // Helmet tape looks each side may pick, as WESkin's tape styles (0 band, 1 cross, 2 H, 3 none).
    static readonly int[][] helmStyles = { new[] { 0, 1, 2, 3 }, new[] { 0, 1, 3 } };

    // ---- the try-on in the armory ----

    /// <summary>The slot being tried on (not owned yet), or null.</summary>
    public static string TryKey { get; set; }
    /// <summary>The option being tried on, -1 none.</summary>
    public static int TryVal { get; set; } = -1;
    /// <summary>The side the try-on was picked for.</summary>
    public static int TryTeam { get; set; }

    static Slot[][] slots;

    /// <summary>The slots of a side, in the order the armory lists them.</summary>
    public static Slot[] Slots(int team)
    {
        if (slots == null) slots = new[] { BuildUa(), BuildRu() };
        return slots[Mathf.Clamp(team, 0, 1)];
    }

    public static Slot Find(int team, string key)
    {
        if (key == null) return null;
        foreach (Slot s in Slots(team)) if (s.Key == key) return s;
        return null;
    }

    static string Pref(int team, string key) { return "we.look." + Mathf.Clamp(team, 0, 1) + "." + key; }

    /// <summary>The option worn in a slot: the chosen one, else the slot's base.</summary>
    public static int Value(int team, string key)
    {
        Slot s = Find(team, key);
        if (s == null) return 0;
        int v = PlayerPrefs.GetInt(Pref(team, key), s.Base);
        return v >= 0 && v < s.Labels.Length ? v : Mathf.Clamp(s.Base, 0, s.Labels.Length - 1);
    }

    /// <summary>Wears an option; the player's look code follows at once.</summary>
    public static void Set(int team, string key, int value)
    {
        Slot s = Find(team, key);
        if (s == null) return;
        PlayerPrefs.SetInt(Pref(team, key), Mathf.Clamp(value, 0, s.Labels.Length - 1));
        PlayerPrefs.Save();
    }

    /// <summary>The armory item that sells an option.</summary>
    public static string ItemId(int team, string key, int value)
    {
        return "look:" + Mathf.Clamp(team, 0, 1) + ":" + key + ":" + value;
    }

    /// <summary>Free options belong to everyone, the others once their item is bought.</summary>
    public static bool Owns(int team, Slot slot, int value)
    {
        if (slot == null || value < 0 || value >= slot.Labels.Length) return false;
        return slot.Cost(value) <= 0 || WEBravo.Owns(ItemId(team, slot.Key, value));
    }

    /// <summary>A catalogue item in a line: what it is and for which side.</summary>
    public static string Describe(WEBravo.Item item)
    {
        if (item == null) return "";
        string side = item.Team == 0 || item.Team == 1 ? " (" + WELang.T(WEFactions.TeamNames[item.Team]) + ")" : "";
        string what;
        switch (item.Cat)
        {
            case "LOOKS": what = "Look"; break;
            case "RIFLES": what = "Weapon"; break;
            case "UNIFORMS": what = "Uniform"; break;
            case "DRONES": what = "Drone"; break;
            case "EQUIPMENT": what = "Gear"; break;
            default: what = item.Cat ?? ""; break;
        }
        return (what.Length > 0 ? WELang.T(what) + ": " : "") + item.Name + side;
    }

    // ---- look codes ----

    static readonly Dictionary<string, Dictionary<string, int>> cache = new Dictionary<string, Dictionary<string, int>>();

    /// <summary>
    /// A look code read into its entries, the same dictionary for the same code. An empty code
    /// (a soldier without a look of his own) gives null.
    /// </summary>
    public static Dictionary<string, int> Cached(string lookCode)
    {
        if (string.IsNullOrEmpty(lookCode)) return null;
        Dictionary<string, int> d;
        if (cache.TryGetValue(lookCode, out d)) return d;
        // Codes from every player pass here; a long game keeps at most a few hundred.
        if (cache.Count > 256) cache.Clear();
        d = new Dictionary<string, int>();
        foreach (string raw in lookCode.Split(','))
        {
            int eq = raw.IndexOf('=');
            if (eq <= 0) continue;
            int v;
            if (int.TryParse(raw.Substring(eq + 1).Trim(), out v)) d[raw.Substring(0, eq).Trim()] = v;
        }
        cache[lookCode] = d;
        return d;
    }

    /// <summary>The look shown on the armory's soldier: what the player wears, with the option
    /// being tried on in its slot.</summary>
    public static Dictionary<string, int> PreviewLook(int team)
    {
        team = Mathf.Clamp(team, 0, 1);
        var sb = new StringBuilder("v=1");
        foreach (Slot s in Slots(team))
        {
            int v = TryTeam == team && TryKey == s.Key && TryVal >= 0 && TryVal < s.Labels.Length ? TryVal : Value(team, s.Key);
            sb.Append(',').Append(s.Key).Append('=').Append(v);
        }
        return Cached(sb.ToString());
    }

    /// <summary>The tape colour of an option of the "tc" slot.</summary>
    public static Color TapeColorFor(int team, int slot)
    {
        Color[] c = tapeColors[Mathf.Clamp(team, 0, 1)];
        return c[Mathf.Clamp(slot, 0, c.Length - 1)];
    }

    /// <summary>The helmet tape style of an option of the "th" slot.</summary>
    public static int HelmStyleOf(int team, int t)
    {
        int[] s = helmStyles[Mathf.Clamp(team, 0, 1)];
        return s[Mathf.Clamp(t, 0, s.Length - 1)];
    }

    // ---- the slots of each side ----

    static Slot S(string key, string group, string title, string[] labels, int price = 0, int[] prices = null)
    {
        return new Slot { Key = key, Group = group, Title = title, Labels = labels, Price = price, Prices = prices };
    }

    static string[] Numbered(string prefix, int from, int count)
    {
        var l = new string[count];
        for (int i = 0; i < count; i++) l[i] = prefix + " " + (from + i).ToString("00");
        return l;
    }

    static string[] TapeMasks()
    {
        var l = new string[MaskPresets.Length];
        for (int i = 0; i < l.Length; i++) l[i] = WESkin.MaskName(MaskPresets[i]);
        return l;
    }

    static string[] HelmTapes(int team)
    {
        int[] s = helmStyles[team];
        var l = new string[s.Length];
        for (int i = 0; i < l.Length; i++) l[i] = s[i] == 0 ? "Band" : s[i] == 1 ? "Cross" : s[i] == 2 ? "H" : "No helmet tape";
        return l;
    }

    // The option counts follow what ApplyAAA reads for each key.
    static Slot[] BuildUa()
    {
        string[] camo4 = { "MM-14", "Multicam", "Khaki", "Snow" }, camo3 = { "MM-14", "Multicam", "Khaki" };
        return new[]
        {
            S("cam_top", "UNIFORM", "Jacket camouflage", camo4, 0, new[] { 0, 300, 200, 450 }),
            S("top", "UNIFORM", "Jacket", new[] { "Combat shirt", "Field jacket" }, 200),
            S("cam_pants", "UNIFORM", "Trousers camouflage", camo4, 0, new[] { 0, 250, 150, 400 }),
            S("pants", "UNIFORM", "Trousers", new[] { "Field trousers", "Combat trousers", "Knee pads", "Cargo trousers" }, 150),
            S("gloves", "UNIFORM", "Gloves", new[] { "Combat gloves", "Fingerless gloves", "Assault gloves", "Bare hands" }, 100),
            S("vest", "GEAR", "Vest", new[] { "Plate carrier", "Chest rig only" }),
            S("cam_vest", "GEAR", "Vest camouflage", camo3, 0, new[] { 0, 250, 150 }),
            S("pouch", "GEAR", "Pouches", new[] { "Rifleman set", "Assault set", "Medic set", "Radio set", "No pouches" }, 150),
            S("akmag", "GEAR", "Magazines", new[] { "NATO magazines", "AK magazines" }),
            S("belt", "GEAR", "War belt", new[] { "War belt A", "War belt B", "War belt C", "War belt D", "Plain belt", "No belt" }, 120),
            S("groin", "GEAR", "Drop pouch", new[] { "None", "Drop pouch" }, 100),
            S("radio", "GEAR", "Radio", new[] { "None", "Radio speaker" }, 150),
            S("helm", "HEAD", "Headgear", UaHelmNames, 0, new[] { 0, 300, 600, 0, 200, 150 }),
            S("cam_helm", "HEAD", "Helmet camouflage", camo3, 0, new[] { 0, 250, 150 }),
            S("bala", "HEAD", "Face", new[] { "Balaclava A", "Balaclava B", "Balaclava C", "Balaclava D", "Bare face" }, 100),
            S("cam_bala", "HEAD", "Balaclava camouflage", camo3, 0, new[] { 0, 150, 100 }),
            S("headset", "HEAD", "Headset", new[] { "None", "Headset A", "Headset B", "Headset C", "Headset D" }, 250),
            S("glasses", "HEAD", "Eyewear", new[] { "None", "Ballistic glasses A", "Ballistic glasses B", "Ballistic glasses C", "Ballistic glasses D", "Tactical goggles" }, 150),
            S("patch", "PATCHES", "Patch", new[] { "Ukraine", "Azov", "International Legion", "No patch" }),
            S("patch_arm", "PATCHES", "Sleeve patch", new[] { "Shown", "Hidden" }),
            S("patch_vest", "PATCHES", "Vest patch", new[] { "Shown", "Hidden" }),
            S("patch_helm", "PATCHES", "Helmet patch", new[] { "Shown", "Hidden" }),
            S("tc", "TAPE", "Tape colour", tapeNames[0]),
            S("tm", "TAPE", "Limb tape", TapeMasks()),
            S("th", "TAPE", "Helmet tape", HelmTapes(0)),
        };
    }

    static Slot[] BuildRu()
    {
        string[] piece4 = { "Side camouflage", "EMR", "Moss", "Snow" }, piece3 = { "Side camouflage", "EMR", "Moss" };
        var front = new string[23];
        Numbered("Front rig", 1, 12).CopyTo(front, 0);
        Numbered("Unloading rig", 1, 10).CopyTo(front, 12);
        front[22] = "None";
        var back = new string[13];
        back[0] = "None";
        Numbered("Back rig", 1, 12).CopyTo(back, 1);
        return new[]
        {
            S("cam", "UNIFORM", "Camouflage", new[] { "EMR", "Moss" }, 250),
            S("cam_top", "UNIFORM", "Jacket camouflage", piece4, 0, new[] { 0, 0, 250, 450 }),
            S("top", "UNIFORM", "Jacket", new[] { "Jacket 01", "Jacket 02" }, 200),
            S("cam_pants", "UNIFORM", "Trousers camouflage", piece4, 0, new[] { 0, 0, 200, 400 }),
            S("pants", "UNIFORM", "Trousers", Numbered("Trousers", 1, 4), 150),
            S("gloves", "UNIFORM", "Gloves", new[] { "Gloves", "Light gloves", "Winter gloves", "Bare hands" }, 100),
            S("vest", "GEAR", "Vest", new[] { "Vest D 01", "Vest D 02", "Body armour", "Unloading A 01", "Unloading A 02", "No vest" }, 200),
            S("cam_vest", "GEAR", "Vest camouflage", piece3, 0, new[] { 0, 0, 200 }),
            S("front", "GEAR", "Front", front, 120),
            S("back", "GEAR", "Back", back, 120),
            S("groin", "GEAR", "Groin", new[] { "None", "Groin guard", "Drop pouch 1", "Drop pouch 2", "Drop pouch 3" }, 100),
            S("helmet", "HEAD", "Helmet", new[] { "Helmet with cover", "Green helmet", "No helmet" }, 0, new[] { 0, 200, 0 }),
            S("cam_helm", "HEAD", "Helmet camouflage", piece3, 0, new[] { 0, 0, 200 }),
            S("bala", "HEAD", "Face", new[] { "Balaclava 01", "Balaclava 02", "Balaclava 03", "Balaclava 04", "Balaclava 05", "Bare face" }, 100),
            S("headset", "HEAD", "Headset", new[] { "None", "Headset" }, 250),
            S("patch", "PATCHES", "Patch", new[] { "VDV", "Army", "No patch" }),
            S("patch_arm", "PATCHES", "Sleeve patch", new[] { "Shown", "Hidden" }),
            S("patch_vest", "PATCHES", "Vest patch", new[] { "Shown", "Hidden" }),
            S("tc", "TAPE", "Tape colour", tapeNames[1]),
            S("tm", "TAPE", "Limb tape", TapeMasks()),
            S("th", "TAPE", "Helmet tape", HelmTapes(1)),
        };
    }
}
