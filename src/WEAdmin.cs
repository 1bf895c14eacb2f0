using System;
using System.Collections.Generic;
using UnityEngine;

// Server bans. A cheat kick bars the player for some minutes (his player id and device,
// his address when neither is known); every hello and every naming by the site is checked
// against them.
public static class WEAdmin
{
    struct Ban { public DateTime Until; public string Reason; }

    static readonly Dictionary<string, Ban> bans = new Dictionary<string, Ban>();

    /// <summary>Is any of the address, device or player id barred? The reason says for how long.</summary>
    public static bool Banned(string ip, string device, out string why, string pid)
    {
        why = "";
        DateTime now = DateTime.UtcNow;
        foreach (string key in new[] { Key("p:", pid), Key("d:", device), Key("i:", ip) })
        {
            Ban b;
            if (key == null || !bans.TryGetValue(key, out b)) continue;
            if (now >= b.Until) { bans.Remove(key); continue; }
            int left = Mathf.Max(1, Mathf.CeilToInt((float)(b.Until - now).TotalMinutes));
            why = "KICKED: " + b.Reason + "\nYou can come back in " + left + " min.";
            return true;
        }
        return false;
    }

    /// <summary>Bars the player for the given minutes and sends him away.</summary>
    public static void CheatKick(WEPlayer p, string reason, int minutes)
    {
        if (p == null) return;
        Ban b = new Ban { Until = DateTime.UtcNow.AddMinutes(minutes), Reason = reason ?? "" };
        string pid = Key("p:", p.Pid), device = Key("d:", p.Device);
        if (pid != null) bans[pid] = b;
        if (device != null) bans[device] = b;
        if (pid == null && device == null && Key("i:", p.Ip) != null) bans[Key("i:", p.Ip)] = b;
        Debug.Log("[WE] exclu " + minutes + " min : " + p.Name + " (" + b.Reason + ")");
        WENet.AdminKick(p, "KICKED: " + b.Reason + "\nYou can come back in " + minutes + " min.");
    }

    static string Key(string kind, string id) { return string.IsNullOrEmpty(id) ? null : kind + id.TrimStart('#'); }
}
