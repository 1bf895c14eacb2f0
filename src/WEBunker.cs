using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// The home bunker: the map "Bunker", where each side has its own bunker under its base, a hall
/// with the bunks and the terminal, and a shooting range where fire is allowed only from the
/// firing line. The game starts at home; from the terminal the player goes to the menu pages
/// (online, offline, shop), and the menu's "Bunker" row brings him back.
/// </summary>
/// <remarks>
/// Going home goes through the menu scene, where the games are hosted: StartHome loads the menu
/// with a route pending, the menu stays hidden (HiddenMenu), and RouteFromMenu hosts the bunker,
/// or shows the menu again if that fails. A page asked for at the terminal is opened by
/// OpenRequestedPage when the menu comes up.
/// </remarks>
public static class WEBunker
{
    /// <summary>The menu pages the terminal can send the player to; Main opens none.</summary>
    public enum Page { Main, Online, Offline, Shop }

    /// <summary>The page the menu opens on arrival.</summary>
    public static Page MenuPage { get; private set; } = Page.Main;

    /// <summary>A route home waits for the menu scene.</summary>
    public static bool RoutePending { get; private set; }

    /// <summary>The menu hidden while the route is pending, shown again if it fails.</summary>
    public static GameObject HiddenMenu;

    /// <summary>The home bunker needs someone at the controls: never in batch mode.</summary>
    public static bool Enabled => !Application.isBatchMode;

    /// <summary>This battle is the bunker map and its bunkers are built.</summary>
    public static bool On => root && WEScenes.CurrentMap == WEScenes.BunkerMap;

    /// <summary>The terminal's menu is up.</summary>
    public static bool MenuOpen => desk && desk.open;

    /// <summary>A bunker panel is open: escape closes it rather than pausing.</summary>
    public static bool PanelOpen => MenuOpen;

    /// <summary>
    /// The side whose bunker the player goes to: in a friend's bunker the leader's side, otherwise
    /// the side chosen for offline play.
    /// </summary>
    public static int Side
    {
        get
        {
            if (WENet.InFriendBunker)
                foreach (WEPlayer p in WENet.Players)
                    if (p.Id == WENet.LeaderId) return Mathf.Clamp(p.Team, 0, 1);
            return Mathf.Clamp(PlayerPrefs.GetInt("we.off.team", 0), 0, 1);
        }
    }

    class Room
    {
        public int Team;
        public Matrix4x4 ToLocal;
        public Vector3 Terminal;
        public readonly List<Vector3> Bunks = new List<Vector3>();
        public Quaternion Face;
    }

    class Target
    {
        public Transform Pivot;
        public float Dist;
        public float DownAt = -1f;
    }

    static GameObject root;
    static Desk desk;
    static readonly List<Room> rooms = new List<Room>();
    static readonly Dictionary<Collider, Target> targets = new Dictionary<Collider, Target>();
    static readonly Dictionary<int, KeyValuePair<Vector3, Quaternion>> spots = new Dictionary<int, KeyValuePair<Vector3, Quaternion>>();
    static int hits;

    // Room layout, in metres on the room's own axes (z toward the targets, floor at y 0).
    const float HallBack = -10f, RangeEnd = 62f, HalfHall = 8f, HalfRange = 6f, Ceiling = 3.2f;
    /// <summary>The firing line: fire is allowed from behind it, in the bay.</summary>
    const float FiringLine = 5.1f;
    static readonly float[] TargetRows = { 15f, 30f, 55f };
    static readonly float[] TargetLanes = { -4.5f, -1.5f, 1.5f, 4.5f };

    /// <summary>Goes home at start-up: the menu scene loads hidden and hosts the bunker. False
    /// when the bunker is off, and the caller loads the menu itself.</summary>
    public static bool StartHome()
    {
        if (!Enabled) return false;
        RoutePending = true;
        MenuPage = Page.Main;
        WELoader.Load(WEScenes.MenuScene, false);
        return true;
    }

    /// <summary>The menu's "Bunker" row: back home from the menu.</summary>
    public static void BackHome()
    {
        if (WELoader.Busy) return;
        if (!HostHome()) WENet.Status = "Could not open the bunker. Try again.";
    }

    /// <summary>Runs the route home the menu scene came up for; a failed route brings the hidden
    /// menu back as it was.</summary>
    public static void RouteFromMenu()
    {
        if (!RoutePending) return;
        RoutePending = false;
        bool ok = false;
        try { ok = HostHome(); }
        catch (System.Exception e) { Debug.LogWarning("[WE] bunker : " + e.Message); }
        if (!ok && HiddenMenu) HiddenMenu.SetActive(true);
        HiddenMenu = null;
    }

    /// <summary>Opens the page the terminal asked for, once.</summary>
    public static void OpenRequestedPage()
    {
        Page p = MenuPage;
        MenuPage = Page.Main;
        switch (p)
        {
            case Page.Online: WEMultiplayer.Open(); break;
            case Page.Offline: WEMultiplayer.OpenOffline(); break;
            case Page.Shop: WEShop.Show(); break;
        }
    }

    /// <summary>Hosts the bunker map for the player alone, on his side, without bots.</summary>
    static bool HostHome()
    {
        string name = PlayerPrefs.GetString("we.name", "").Trim();
        return WENet.HostOffline(name.Length > 0 ? name : "Soldier", WEScenes.BunkerMap, false, Side, 0, 0);
    }

    public static void ClosePanels()
    {
        if (desk) desk.Close();
    }

    /// <summary>Sends the lobby the kit worn on a side: the weapons, uniform, helmet, vest and
    /// gear equipped for it in the armoury.</summary>
    public static void SendKit(int side)
    {
        int t = Mathf.Clamp(side, 0, 1);
        string prim = WEBravo.EquippedWeapon(t, true), pist = WEBravo.EquippedWeapon(t, false);
        int jacket = WESkin.PackJacket(WEBravo.EquippedUniform(t), t);
        int vest = WESkin.PackVest(WEBravo.EquippedVest(t), t);
        int helmet = WEBravo.EquippedHelmet(t);
        int bits = WEBravo.GearBits();
        WENet.Request(4, w => { w.Write("Rifleman"); w.Write(prim); w.Write(pist); w.Write((byte)jacket); w.Write((byte)helmet); w.Write((byte)vest); w.Write((byte)bits); });
    }

    /// <summary>The host keeps where a player's soldier stands as his post: he comes back there.</summary>
    public static void KeepSpot(int playerId, WEBrain b)
    {
        if (!b) return;
        spots[playerId] = new KeyValuePair<Vector3, Quaternion>(b.Here, Quaternion.Euler(0f, b.transform.eulerAngles.y, 0f));
    }

    /// <summary>Where a player comes out: his kept post, else a bunk of his side's bunker.</summary>
    public static Vector3 SpawnAt(int playerId, out Quaternion face)
    {
        KeyValuePair<Vector3, Quaternion> kept;
        if (spots.TryGetValue(playerId, out kept)) { face = kept.Value; return kept.Key; }
        int team = Side;
        foreach (WEPlayer p in WENet.Players)
            if (p.Id == playerId) { team = Mathf.Clamp(p.Team, 0, 1); break; }
        Room room = null;
        foreach (Room r in rooms) if (r.Team == team) room = r;
        if (room == null && rooms.Count > 0) room = rooms[0];
        if (room == null || room.Bunks.Count == 0)
        {
            face = Quaternion.identity;
            return team == 0 ? WEScene.BaseUA : WEScene.BaseRU;
        }
        face = room.Face;
        return room.Bunks[Mathf.Abs(playerId) % room.Bunks.Count];
    }

    /// <summary>Fire is free outside the bunker; inside it, only from the firing line.</summary>
    public static bool CanFire(Vector3 at)
    {
        if (!On) return true;
        foreach (Room r in rooms)
        {
            Vector3 l = r.ToLocal.MultiplyPoint3x4(at);
            if (Mathf.Abs(l.x) <= HalfRange && l.z >= -1f && l.z <= FiringLine && l.y > -0.5f && l.y < Ceiling) return true;
        }
        return false;
    }

    /// <summary>A round struck a collider: a standing target falls, the hit is called out, and it
    /// stands up again a moment later.</summary>
    public static void Struck(Collider c)
    {
        Target t;
        if (!On || !c || !targets.TryGetValue(c, out t) || t.DownAt >= 0f || !t.Pivot) return;
        // It falls back, away from the firing line.
        t.Pivot.localRotation = Quaternion.Euler(80f, 0f, 0f);
        t.DownAt = Time.time;
        hits++;
        WEBattle b = WEBattle.Instance;
        if (b && b.Notice != null) b.Notice(WELang.T("Hit") + " · " + Mathf.RoundToInt(t.Dist) + " m · " + hits);
    }

    /// <summary>Builds the bunker under each base, its range turned toward the other base.</summary>
    public static void Build(WEBattle battle)
    {
        if (root) Object.Destroy(root);
        rooms.Clear();
        targets.Clear();
        spots.Clear();
        hits = 0;
        root = new GameObject("WE bunker");
        desk = root.AddComponent<Desk>();
        if (!battle || battle.Teams == null) return;
        for (int team = 0; team < battle.Teams.Length && team < 2; team++)
        {
            Transform b = battle.Teams[team].Base;
            if (!b) continue;
            Transform o = battle.Teams[1 - team].Base;
            Vector3 fwd = o ? o.position - b.position : Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            BuildRoom(team, b.position, Quaternion.LookRotation(fwd.normalized, Vector3.up));
        }
        Debug.Log("[WE] bunker : " + rooms.Count + " abris, " + targets.Count + " cibles au stand de tir");
    }

    static void BuildRoom(int team, Vector3 at, Quaternion rot)
    {
        var t = new GameObject("WE bunker " + (team == 0 ? "UA" : "RU")).transform;
        t.SetParent(root.transform, false);
        t.SetPositionAndRotation(at, rot);
        bool show = !Application.isBatchMode;
        Material concrete = show ? Mat(new Color(0.46f, 0.46f, 0.44f), 0.1f) : null;
        Material floor = show ? Mat(new Color(0.34f, 0.33f, 0.31f), 0.15f) : null;
        Material wood = show ? Mat(new Color(0.42f, 0.31f, 0.2f), 0.05f) : null;
        Material paper = show ? Mat(new Color(0.88f, 0.86f, 0.78f), 0.02f) : null;
        float len = RangeEnd - HallBack, mid = (RangeEnd + HallBack) * 0.5f;
        // Shell: floor, ceiling, outer walls.
        Box(t, "WE bunker floor", new Vector3(0f, -0.25f, mid), new Vector3(HalfHall * 2f, 0.5f, len), floor);
        Box(t, "WE bunker ceiling", new Vector3(0f, Ceiling + 0.25f, mid), new Vector3(HalfHall * 2f, 0.5f, len), concrete);
        Box(t, "WE bunker wall", new Vector3(0f, Ceiling * 0.5f, HallBack - 0.25f), new Vector3(HalfHall * 2f + 0.5f, Ceiling, 0.5f), concrete);
        Box(t, "WE bunker wall", new Vector3(0f, Ceiling * 0.5f, RangeEnd + 0.25f), new Vector3(HalfHall * 2f + 0.5f, Ceiling, 0.5f), concrete);
        foreach (float s in new[] { -1f, 1f })
        {
            Box(t, "WE bunker wall", new Vector3(s * (HalfHall + 0.25f), Ceiling * 0.5f, mid), new Vector3(0.5f, Ceiling, len), concrete);
            // The range is narrower than the hall: its side walls start at the hall's front.
            Box(t, "WE bunker wall", new Vector3(s * (HalfRange + 0.25f), Ceiling * 0.5f, (2f + RangeEnd) * 0.5f), new Vector3(0.5f, Ceiling, RangeEnd - 2f), concrete);
            Box(t, "WE bunker wall", new Vector3(s * (HalfRange + HalfHall + 0.5f) * 0.5f, Ceiling * 0.5f, 2f), new Vector3(HalfHall - HalfRange, Ceiling, 0.5f), concrete);
        }
        // The firing line's counter and the earth bank behind the targets.
        Box(t, "WE bunker counter", new Vector3(0f, 0.5f, FiringLine + 0.2f), new Vector3(HalfRange * 2f, 1f, 0.4f), wood);
        Box(t, "WE bunker bank", new Vector3(0f, 1.2f, RangeEnd - 1.5f), new Vector3(HalfRange * 2f, 2.4f, 2f), floor);
        // The targets: a board on a pivot at the foot of its stand.
        foreach (float z in TargetRows)
            foreach (float x in TargetLanes)
            {
                var pivot = new GameObject("WE bunker target").transform;
                pivot.SetParent(t, false);
                pivot.localPosition = new Vector3(x, 0f, z);
                Box(pivot, "WE bunker stand", new Vector3(0f, 0.2f, 0f), new Vector3(0.08f, 0.4f, 0.08f), wood);
                var board = Box(pivot, "WE bunker target board", new Vector3(0f, 1f, 0f), new Vector3(0.6f, 1.2f, 0.05f), paper);
                targets[board.GetComponent<Collider>()] = new Target { Pivot = pivot, Dist = z - FiringLine };
            }
        var room = new Room { Team = team, ToLocal = t.worldToLocalMatrix, Face = rot };
        // Seven bunks along the back wall, the terminal by the hall's left wall.
        for (int k = 0; k < 7; k++) room.Bunks.Add(t.TransformPoint(new Vector3(-6f + 2f * k, 0.05f, HallBack + 1.2f)));
        Box(t, "WE bunker terminal", new Vector3(-HalfHall + 0.9f, 0.45f, -1f), new Vector3(1.2f, 0.9f, 0.7f), wood);
        room.Terminal = t.TransformPoint(new Vector3(-HalfHall + 0.9f, 0f, -1f));
        rooms.Add(room);
        if (show)
            foreach (float z in new[] { -4f, 20f, 45f })
            {
                var l = new GameObject("WE bunker light").AddComponent<Light>();
                l.transform.SetParent(t, false);
                l.transform.localPosition = new Vector3(0f, Ceiling - 0.3f, z);
                l.type = LightType.Point;
                l.range = 18f;
                l.intensity = 1.2f;
                l.color = new Color(1f, 0.9f, 0.75f);
            }
    }

    static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size, Material m)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
        o.name = name;
        o.transform.SetParent(parent, false);
        o.transform.localPosition = at;
        o.transform.localScale = size;
        var r = o.GetComponent<MeshRenderer>();
        if (m) r.sharedMaterial = m; else r.enabled = false;
        o.isStatic = true;
        return o;
    }

    static Material Mat(Color c, float gloss)
    {
        var m = new Material(Shader.Find("Standard")) { color = c };
        m.SetFloat("_Glossiness", gloss);
        return m;
    }

    /// <summary>
    /// The bunker's own behaviour: the fallen targets stand up again, and the terminal, opened
    /// with the use key next to it, offers the armoury and the settings here, and the menu pages.
    /// </summary>
    sealed class Desk : MonoBehaviour
    {
        internal bool open;
        GUIStyle title, button;

        void Update()
        {
            foreach (Target t in targets.Values)
                if (t.DownAt >= 0f && Time.time - t.DownAt > 2.5f && t.Pivot)
                {
                    t.Pivot.localRotation = Quaternion.identity;
                    t.DownAt = -1f;
                }
            if (open || WEGameState.Current != WEGameState.State.Playing) return;
            if (Near() && WETouch.GetKeyDown(KeyCode.E))
            {
                open = true;
                WECursor.lockState = CursorLockMode.None;
                WECursor.visible = true;
            }
        }

        /// <summary>The player's soldier stands at a terminal.</summary>
        static bool Near()
        {
            WEBattle d = WEBattle.Instance;
            WEBrain me = d ? d.Possessed : null;
            if (!me || !me.Alive) return false;
            foreach (Room r in rooms)
                if ((r.Terminal - me.Here).sqrMagnitude < 2.2f * 2.2f) return true;
            return false;
        }

        internal void Close()
        {
            if (!open) return;
            open = false;
            WEBattle d = WEBattle.Instance;
            if (d && d.Possessed && WEGameState.Current == WEGameState.State.Playing)
            {
                WECursor.lockState = CursorLockMode.Locked;
                WECursor.visible = false;
            }
        }

        /// <summary>Leaves the bunker for a menu page.</summary>
        void Go(Page p)
        {
            MenuPage = p;
            open = false;
            if (WENet.Active) WENet.Leave("");
            if (!WELoader.Busy) WEScenes.ToMenu();
        }

        bool Pressed(Rect at, string text) => GUI.Button(at, text, button);

        void OnGUI()
        {
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter };
                button = new GUIStyle(GUI.skin.button) { fontSize = 22 };
            }
            if (!open)
            {
                if (Near() && WEGameState.Current == WEGameState.State.Playing)
                    GUI.Label(new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.62f, 400f, 30f), "[E]  " + WELang.T("Terminal"), title);
                return;
            }
            float w = 420f, h = 470f;
            var r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Box(r, "", GUI.skin.box);
            GUI.Label(new Rect(r.x, r.y + 12f, w, 40f), WELang.T("BUNKER"), title);
            float y = r.y + 64f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Armory"))) { Close(); WEArmory.Open(); }
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Play online"))) Go(Page.Online);
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Offline"))) Go(Page.Offline);
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Shop"))) Go(Page.Shop);
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Settings"))) { Close(); WESettings.Show(); }
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Main menu"))) Go(Page.Main);
            y += 56f;
            if (Pressed(new Rect(r.x + 30f, y, w - 60f, 48f), WELang.T("Close"))) Close();
        }
    }
}
