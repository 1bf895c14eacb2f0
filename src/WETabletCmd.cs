using UnityEngine;
using DordaLin;

// Support called from the map tablet: the supply crate lands where it was
// asked for and serves its side as a base crate does (WEBaseCrate).
public static class WETabletCmd
{
    // The host drops it and sends it on (message 141); each client drops the same crate.
    public static void Crate(Vector3 at, byte team)
    {
        int side = Mathf.Clamp(team, 0, 1);
        if (WETrenchField.Active) at.y = WETrenchField.HeightAt(at);
        Transform crate = WEBaseCrate.Make("WE dropped crate " + side, at);
        WEBaseCrate.Dropped(side, crate);
        WEBattle d = WEBattle.Instance;
        WEBrain me = d ? d.Possessed : null;
        // The side it is meant for hears where it is.
        if (me && me.Team == side && !WENet.Dedicated && d.Notice != null)
            d.Notice(WELang.T("Supply crate dropped") + " : " + Mathf.RoundToInt((me.Here - at).magnitude) + " m");
    }
}
