namespace DordaLin
{
    /// <summary>What kind of weapon a definition is: it picks the menus' class name, the heat a
    /// shot adds, the view's sight zoom and which list (primaries, pistols) the weapon is in.</summary>
    public enum WEWeaponClass
    {
        Rifle,
        Marksman,
        Pistol,
        Launcher,
        MachineGun,
    }
}
