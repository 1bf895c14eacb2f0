namespace DordaLin
{
    /// <summary>
    /// The family of report a weapon makes. The numbers line up with WECombat.WeaponKind
    /// {Pistol, AK74, Rifle, Shotgun, Grenade}, which WECombat.Report casts by number: the AK is
    /// the rifle report and a bolt rifle the sniper's.
    /// </summary>
    public enum WEGunSound
    {
        Pistol = 0,
        Rifle = 1,
        Sniper = 2,
        Shotgun = 3,
        Suppressed = 4,
    }
}
