using DordaLin;

// The jobs a player can take, named after the soldiers' roles (WEBrain.Role);
// the id travels in WEPlayer.Role.
public static class WEClasses
{
    public static readonly string[] Jobs = System.Enum.GetNames(typeof(WEBrain.Role));

    // The job's name on screen.
    public static string Name(string job)
    {
        switch (job)
        {
            case "Gunner": return WELang.T("Machine gunner");
            case "Operator": return WELang.T("Drone operator");
            case "Grenadier": return WELang.T("Grenadier (RPG)");
            default: return WELang.T(job ?? "");
        }
    }
}
