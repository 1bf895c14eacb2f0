using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using DordaLin;

// VIP slots: the server keeps the list of VIP device tags up to date and, when it is full, kicks a non-VIP player to make room for a VIP.
public static class WEVipSlots
{
    /// <summary>
    /// Replaced as a whole on each successful fetch.
    /// </summary>
    static readonly HashSet<string> tags = new HashSet<string>();   // latest known VIP device tags (16 characters)
    static float nextFetch; static bool busy;

    public static bool IsVip(string tag) { return !string.IsNullOrEmpty(tag) && tags.Contains(tag); }

    // Refreshes the tag list, at most once a minute and one request at a time.
    public static void Tick(MonoBehaviour host)
    {
        if (busy || !host || Time.unscaledTime < nextFetch) return;
        // The next time is set before the request, so a failure also waits a full minute.
        nextFetch = Time.unscaledTime + 60;
        busy = true;
        host.StartCoroutine(Fetch());
    }

    static IEnumerator Fetch()
    {
        using (UnityWebRequest r = UnityWebRequest.Get(WEConfig.Site("https://vip.example/api/vip_tags")))
        {
            r.timeout = 10; yield return r.SendWebRequest();
            // Cleared before the result check, so a failed request does not block later fetches.
            busy = false;
            if (r.result != UnityWebRequest.Result.Success) yield break;   // keep the previous list
            string[] lines = (r.downloadHandler.text ?? "").Split('\n');
            // Cleared only after success; an empty reply empties the list.
            tags.Clear();
            foreach (string line in lines) { string t = line.Trim(); if (t.Length == 16) tags.Add(t); }
        }
    }

    // The server is full and a VIP wants in: kicks the connected non-VIP player with the lowest id.
    // False if there is no one to kick or the kick failed.
    public static bool MakeRoom()
    {
        WEPlayer victim = null;
        foreach (WEPlayer p in WENet.Players)
        {
            // Players with closed connections and VIPs are skipped; an empty or unknown device tag
            // counts as non-VIP.
            if (p == null || p.Conn == null || p.Conn.Closed || IsVip(p.Device)) continue;
            // Ties on Id keep the first player found.
            if (victim == null || p.Id < victim.Id) victim = p;
        }
        if (victim == null) return false;
        Debug.Log("[WE] place VIP : " + victim.Name + " #" + victim.Pid + " renvoyé (serveur plein)");
        try { WENet.AdminKick(victim, "KICKED: a VIP player took your place on this full server.\nThanks for playing! Join another server now, or become VIP (main menu → GET VIP) to keep your place."); }
        catch (System.Exception e) { Debug.LogWarning("[WE] place VIP : " + e.Message); return false; }
        return true;
    }
}
