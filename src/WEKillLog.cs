/*
 * On a dedicated server, Kill writes each death involving at least one human player as a single
 * JSON object on its own line. The file is kills-<port>.log, two folders above the data folder.
 * Esc and NameOf supply the escaped names and the player flags. Past about 4 MB the file is
 * renamed to one .1 backup, and any error is logged as a warning instead of thrown.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

// Journal des éliminations (serveur dédié).
// Chaque mort impliquant un joueur est écrite en une ligne JSON dans un fichier
// à part (kills-<port>.log), deux niveaux au-dessus du dossier de données.
public static class WEKillLog
{
    /// <summary>
    /// Prefixes quotes and backslashes with a backslash and turns control characters below 32 into
    /// spaces, so a name stays inside one JSON string on one line; null yields an empty string.
    /// </summary>
    static string Esc(string s)
    {
        StringBuilder b = new StringBuilder();
        string t = s == null ? "" : s;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
            else if (c < 32) b.Append(' ');
            else b.Append(c);
        }
        return b.ToString();
    }
    // Nom affichable d'un cerveau : joueur humain (compte déclaré) ou bot.
    static string NameOf(DordaLin.WEBrain b, out bool player)
    {
        player = false;
        if (!b) return "?";
        // A brain is human only if it is the Soldier of some entry in WENet.Players; otherwise its
        // trimmed object name is used.
        foreach (WEPlayer pl in WENet.Players)
            if (pl.Soldier == b) { player = true; return pl.Name; }
        return ((b.name ?? "bot").Trim());
    }
    public static void Kill(DordaLin.WEBrain victim, DordaLin.WEBrain killer)
    {
        if (!WENet.Dedicated || !victim) return;
        try
        {
            bool kp = false, vp;
            string killerName = killer ? NameOf(killer, out kp) : "-";
            string victimName = NameOf(victim, out vp);
            if (!killer) kp = false;
            if (!kp && !vp) return; // IA vs IA : rien d'utile à noter
            string weapon = "";
            // Guarded separately so a failed rifle lookup leaves the weapon empty without losing
            // the whole entry.
            try
            {
                if (killer && killer.Body && killer.Body.Rifle && killer.Body.Rifle.Def != null)
                    weapon = killer.Body.Rifle.Def.Name;
            } catch { }
            if (killer && killer.Drone) weapon = "drone";
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"t\":").Append(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            sb.Append(",\"killer\":\"").Append(Esc(killerName)).Append("\",\"kteam\":")
              .Append(killer ? Mathf.Clamp(killer.Team, -1, 1) : -1)
              .Append(",\"kplayer\":").Append(kp ? "true" : "false");
            sb.Append(",\"victim\":\"").Append(Esc(victimName)).Append("\",\"vteam\":")
              .Append(Mathf.Clamp(victim.Team, -1, 1))
              .Append(",\"vplayer\":").Append(vp ? "true" : "false");
            // A self-kill is never marked as an ally kill.
            sb.Append(",\"ally\":").Append((killer && killer != victim && killer.Team == victim.Team) ? "true" : "false");
            sb.Append(",\"weapon\":\"").Append(Esc(weapon)).Append("\"}\n");
            string path = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..")),
                "kills-" + WEStatusFile.Port + ".log");
            File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            // Garde léger (~4 Mo) : un seul .1 conservé.
            if (new FileInfo(path).Length > 4000000L)
            {
                string old = path + ".1";
                // File.Move throws if the target exists, hence the delete first.
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
            }
        }
        catch (Exception e) { Debug.LogWarning("[WE] journal des éliminations : " + e.Message); }
    }
}
