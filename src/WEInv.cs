using System.IO;
using UnityEngine;
using DordaLin;

// A soldier's bag: spare rounds, smoke and frag grenades, bandages. The host sends each player
// his own once a second (message 118), since a client's puppet does not count them; and a
// soldier may take from a dead man's bag (request 46).
public static class WEInv
{
    public struct Bag
    {
        /// <summary>Spare rounds for the rifle; -1 not counted yet (a full load).</summary>
        public int Spare;
        public int Smokes, Grenades, Bandages;
    }

    static Bag mine;
    static bool hasMine;

    /// <summary>What the HUD shows: on a client his own bag as the host last sent it, else the
    /// soldier's own counts.</summary>
    public static Bag Current(WEBrain b)
    {
        if (hasMine && WENet.IsClient && b && b == WENet.MySoldier) return mine;
        return Read(b);
    }

    public static Bag Read(WEBrain b)
    {
        if (!b) return new Bag { Spare = -1 };
        return new Bag { Spare = b.SpareRounds, Smokes = b.Smokes, Grenades = b.Grenades, Bandages = b.Bandages };
    }

    // Message 118: [i32 spare][u8 smokes][u8 grenades][u8 bandages].
    public static void Write(BinaryWriter w, Bag bag)
    {
        w.Write(bag.Spare);
        w.Write((byte)Mathf.Clamp(bag.Smokes, 0, 255));
        w.Write((byte)Mathf.Clamp(bag.Grenades, 0, 255));
        w.Write((byte)Mathf.Clamp(bag.Bandages, 0, 255));
    }

    public static void Receive(BinaryReader r)
    {
        mine = new Bag { Spare = r.ReadInt32(), Smokes = r.ReadByte(), Grenades = r.ReadByte(), Bandages = r.ReadByte() };
        hasMine = true;
    }

    /// <summary>Body search: the taker, within reach of the dead man, takes "ammo" (up to his
    /// five magazines), a "grenade", a "smoke", a "bandage", or his "primary" or "pistol" (the
    /// taker's own goes). False when there was nothing to take.</summary>
    public static bool Loot(WEBrain taker, WEBrain dead, string item)
    {
        if (!taker || !taker.Alive || !taker.Body || !dead || dead.Alive || !dead.Body) return false;
        if ((taker.Here - dead.Here).magnitude > 2.5f) return false;
        switch (item)
        {
            case "ammo":
            {
                int have = dead.SpareRounds < 0 ? dead.SpareFull : dead.SpareRounds;
                int own = taker.SpareRounds < 0 ? taker.SpareFull : taker.SpareRounds;
                int take = Mathf.Min(have, taker.SpareFull - own);
                if (take <= 0) return false;
                taker.SpareRounds = own + take;
                dead.SpareRounds = have - take;
                return true;
            }
            case "grenade":
                if (dead.Grenades <= 0) return false;
                dead.Grenades--; taker.Grenades++;
                return true;
            case "smoke":
                if (dead.Smokes <= 0) return false;
                dead.Smokes--; taker.Smokes++;
                return true;
            case "bandage":
                if (dead.Bandages <= 0) return false;
                dead.Bandages--; taker.Bandages++;
                return true;
            case "primary":
            {
                if (!dead.Primary || dead.Primary.Def == null || !taker.Primary || taker.Primary.Def == null
                    || dead.Primary.Def.Id == taker.Primary.Def.Id) return false;
                int spare = dead.SpareRounds;
                Swap(taker, dead.Primary.Def.Id, Id(taker.Sidearm));
                // His rounds come with his rifle.
                taker.SpareRounds = spare < 0 ? taker.SpareFull : spare;
                dead.SpareRounds = 0;
                return true;
            }
            case "pistol":
            {
                if (!dead.Sidearm || dead.Sidearm.Def == null || !taker.Primary || taker.Primary.Def == null
                    || dead.Sidearm.Def.Id == Id(taker.Sidearm)) return false;
                int spare = taker.SpareRounds;
                Swap(taker, taker.Primary.Def.Id, dead.Sidearm.Def.Id);
                taker.SpareRounds = spare;
                return true;
            }
        }
        return false;
    }

    static string Id(WEGun g) { return g && g.Def != null ? g.Def.Id : ""; }

    // New weapons, the grenades he carries unchanged.
    static void Swap(WEBrain b, string primary, string pistol)
    {
        int grenades = b.Grenades, smokes = b.Smokes;
        b.Equip(primary, pistol, grenades);
        b.Grenades = grenades;
        b.Smokes = smokes;
    }
}
