using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Billing;

// The player's account with the billing and sign-in service: the Discord link, VIP, the
// Bravouane payments and the cloud save. The service answers through its client; nothing here
// decides on its own that a payment went through.
public static class WEAccount
{
    /// <summary>The VIP price, in euros.</summary>
    const int VipEuros = 10;
    /// <summary>The VIP's one-time gift.</summary>
    const int VipBonus = 3000;

    public static bool Linked { get; private set; }
    public static string DiscordName { get; private set; } = "";
    public static bool Vip { get; private set; }
    public static bool HasCloudSave { get; private set; }
    public static string LastError { get; private set; } = "";
    public static Dictionary<int, string> ServerNames { get; private set; } = new Dictionary<int, string>();

    /// <summary>The product whose payment page was opened, until the payment shows up.</summary>
    static string paying;

    public static string Price { get { return VipEuros + " €"; } }

    /// <summary>This install's tag for the service: 16 hex characters made once and kept.</summary>
    public static string Device
    {
        get
        {
            string d = PlayerPrefs.GetString("we.device", "");
            if (d.Length != 16)
            {
                var sb = new StringBuilder();
                var rng = new System.Random();
                for (int i = 0; i < 16; i++) sb.Append("0123456789abcdef"[rng.Next(16)]);
                d = sb.ToString();
                PlayerPrefs.SetString("we.device", d);
                PlayerPrefs.Save();
            }
            return d;
        }
    }

    // The account is asked once at start, so the lobby knows a VIP before any page is opened.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() { Refresh(); }

    /// <summary>Asks the service for the account again and hands over what was paid: the VIP
    /// (and its gift, once) and the Bravouane packs.</summary>
    public static void Refresh()
    {
        Linked = BillingClient.Linked;
        DiscordName = Linked ? BillingClient.UserName ?? "" : "";
        Vip = BillingClient.Paid("vip");
        HasCloudSave = Linked && BillingClient.HasSave;
        ServerNames = new Dictionary<int, string>(BillingClient.ServerNames());
        if (Vip && PlayerPrefs.GetInt("we.vip.bonus", 0) == 0)
        {
            PlayerPrefs.SetInt("we.vip.bonus", 1);
            WEBravo.Add(VipBonus, "VIP bonus");
        }
        foreach (var p in WEShop.Packs)
        {
            string product = WEShop.Product(p.Key);
            if (!BillingClient.Consume(product)) continue;
            WEBravo.Add(p.Key, "Purchase: " + p.Key + " BRV");
            if (paying == product) paying = null;
        }
        if (paying == "vip" && Vip) paying = null;
        if (paying == null) LastError = "";
        PlayerPrefs.Save();
    }

    /// <summary>Opens the Discord sign-in in the browser.</summary>
    public static void Connect()
    {
        string err;
        string url = BillingClient.SignIn(Device, out err);
        if (url == null) { LastError = err; return; }
        LastError = "";
        Application.OpenURL(url);
    }

    /// <summary>The pay button's label: it says so while a payment page is open.</summary>
    public static string PayLabel(string text)
    {
        return paying != null ? WELang.T("PAYMENT OPEN: TAP REFRESH WHEN DONE") : text;
    }

    /// <summary>Opens the payment page for a product (amount in euros). Payments are kept on the
    /// Discord account, so it has to be linked first.</summary>
    public static void OpenPay(string product, int amount)
    {
        if (!Linked) { LastError = WELang.T("Connect with Discord first: your purchases are kept on your account."); return; }
        string err;
        string url = BillingClient.Checkout(Device, product, amount, out err);
        if (url == null) { LastError = err; return; }
        paying = product;
        LastError = "";
        Application.OpenURL(url);
    }

    /// <summary>Checks an admin gift code with the service.</summary>
    public static bool Redeem(string code, int amount)
    {
        string err;
        bool ok = BillingClient.Redeem(Device, code, amount, out err);
        if (!ok) LastError = err;
        return ok;
    }

    // ------------------------------------------------------------------ cloud save

    /// <summary>The progress that follows the account: XP and stats, Bravouanes and what they
    /// bought, the key bindings.</summary>
    static IEnumerable<string> IntKeys()
    {
        foreach (string k in WEXp.SaveKeys()) yield return k;
        foreach (string k in WEBravo.SaveKeys()) yield return k;
        foreach (string k in WEKeys.SaveKeys()) yield return k;
    }

    /// <summary>Sends the progress to the account. Held back while a cloud save found on the
    /// account has not been loaded or merged yet, so it is never overwritten unseen.</summary>
    public static void SaveNow()
    {
        if (!Linked || (HasCloudSave && PlayerPrefs.GetInt("we.cloud.ok", 0) == 0)) return;
        var sb = new StringBuilder();
        foreach (string k in IntKeys())
            if (PlayerPrefs.HasKey(k)) sb.Append(k).Append("\ti\t").Append(PlayerPrefs.GetInt(k, 0)).Append('\n');
        foreach (string k in WEBravo.SaveTextKeys())
            if (PlayerPrefs.HasKey(k)) sb.Append(k).Append("\ts\t").Append(PlayerPrefs.GetString(k, "")).Append('\n');
        string err;
        if (BillingClient.Save(sb.ToString(), out err)) { HasCloudSave = true; PlayerPrefs.SetInt("we.cloud.ok", 1); }
        else LastError = err;
    }

    /// <summary>Replaces this install's progress with the account's.</summary>
    public static void LoadCloud() { Restore(false); }

    /// <summary>Keeps the best of both: the higher number of each count, anything owned on
    /// either side, the account's choice only where this install has none.</summary>
    public static void MergeCloud() { Restore(true); }

    static void Restore(bool merge)
    {
        if (!Linked) { LastError = WELang.T("Connect with Discord first: your purchases are kept on your account."); return; }
        string err;
        string data = BillingClient.LoadSave(out err);
        if (data == null) { LastError = err; return; }
        // A plain load starts from a clean slate for the keys the save owns.
        if (!merge) foreach (string k in IntKeys()) PlayerPrefs.DeleteKey(k);
        foreach (string line in data.Split('\n'))
        {
            string[] f = line.Split('\t');
            if (f.Length != 3) continue;
            if (f[1] == "i")
            {
                int v;
                if (!int.TryParse(f[2], out v)) continue;
                PlayerPrefs.SetInt(f[0], merge ? Mathf.Max(v, PlayerPrefs.GetInt(f[0], 0)) : v);
            }
            else if (!merge || !PlayerPrefs.HasKey(f[0])) PlayerPrefs.SetString(f[0], f[2]);
        }
        PlayerPrefs.SetInt("we.cloud.ok", 1);
        PlayerPrefs.Save();
        LastError = "";
        // The merged progress goes back to the account at once.
        if (merge) SaveNow();
    }
}
