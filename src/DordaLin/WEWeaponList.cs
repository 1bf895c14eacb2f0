/*
 * Builds the full weapon catalog once, when the class is first initialised, and answers lookups
 * against it. Small factory helpers supply shared baselines: a Kalashnikov rifle, the 5.45 family
 * built on it, 5.56 carbines, bolt-action snipers and handguns. Build then adjusts individual
 * copies and passes the list through fixed stages in order: reload times from a table, sides for
 * weapons still without one, removal of weapons whose kit does not load from Resources, and a
 * fallback to iron sights when there is no optic. Each surviving id is reported to
 * WEWeapons.Present. Get and GetOr remap an id through WEWeapons.Remap and then scan the resulting
 * array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Every small arm available in the East, as its own definition. Adding a gun is
    /// a line here and a kit in the resources; weapons whose kit is missing are dropped.
    /// </summary>
    public static class WEWeaponList
    {
        /// <summary>Ids of the default primary weapon and pistol.</summary>
        public const string DefaultPrimary = "akm";
        public const string DefaultPistol = "g17";
        /// <summary>The heavy assault rifle.</summary>
        public const string MachineGun = "acwi";
        /// <summary>The launcher.</summary>
        public const string Launcher = "rpg7";
        /// <summary>Resource path of the hand grenade kit.</summary>
        public const string GrenadeKit = "DordaLin/Grenade/rgd5";
        public const int MaxGrenades = 5;
        public const int Rockets = 5;

        // The Kalashnikov baseline the 7.62 rifles and their derivatives start from.
        static WEWeaponDef Kalash(string id, string name, string caliber, string blurb)
        {
            // KitPath is always "DordaLin/Weapons/" plus the id, so a weapon built here is dropped
            // unless a kit sits at exactly that path.
            return new WEWeaponDef
            {
                Id = id, Name = name, Caliber = caliber, Blurb = blurb,
                Class = WEWeaponClass.Rifle, KitPath = "DordaLin/Weapons/" + id,
                MuzzleVelocity = 715f, BulletMass = 0.0079f, Drag = 0.00117f,
                Rpm = 600f, Magazine = 30, Reload = 2.3f, Auto = true,
                Recoil = 1.25f, Dispersion = 2.2f, Mass = 3.6f,
                Zero = 100f, TracerEvery = 5, Tracer = Red, CaseKit = "ak74m",
                Sight = WESight.Iron, EyeRelief = 0.09f,
                Burst = new Vector2Int(3, 6), EffectiveRange = 500f
            };
        }

        // The 5.45 family: lighter, faster round, faster cyclic, less kick.
        static WEWeaponDef Ak74(string id, string name, string blurb, int side)
        {
            // Only the ballistic and handling fields are overwritten here. Magazine 30, Reload
            // 2.3, the Red tracer, the ak74m case kit and iron sights all carry over from the
            // Kalash baseline. This is the only helper that sets Side, so these rifles are skipped
            // by the side switch in Build.
            WEWeaponDef d = Kalash(id, name, "5.45×39 mm", blurb);
            d.MuzzleVelocity = 880f;
            d.BulletMass = 0.0034f;
            d.Drag = 0.00105f;
            d.Rpm = 650f;
            d.Recoil = 1.0f;
            d.Dispersion = 2.0f;
            d.Mass = 3.4f;
            d.Side = side;
            return d;
        }

        // 5.56 NATO rifles and carbines.
        static WEWeaponDef Carbine(string id, string name, float velocity, float recoil, float rpm, string blurb)
        {
            // Only muzzle velocity, recoil and cyclic rate vary between calls. Every carbine
            // shares bullet mass, drag, the Nato tracer colour and the urgi case kit, so a change
            // here moves all 5.56 weapons at once.
            return new WEWeaponDef
            {
                Id = id, Name = name, Caliber = "5.56×45 mm", Blurb = blurb,
                Class = WEWeaponClass.Rifle, KitPath = "DordaLin/Weapons/" + id,
                MuzzleVelocity = velocity, BulletMass = 0.004f, Drag = 0.00108f,
                Rpm = rpm, Magazine = 30, Reload = 2.4f, Auto = true,
                Recoil = recoil, Dispersion = 1.6f, Mass = 3.9f,
                Zero = 100f, TracerEvery = 5, Tracer = Nato, CaseKit = "urgi", Pitch = 1.06f,
                Sight = WESight.Iron, EyeRelief = 0.09f,
                Burst = new Vector2Int(3, 6), EffectiveRange = 500f
            };
        }

        /// <summary>
        /// Marksman baseline with a fixed 6× scope, since MinZoom and MaxZoom are equal. It has no
        /// tracers and one-shot bursts. The Scope sight is not final: Build turns it back to iron
        /// sights at 1× when the weapon's kit has no optic.
        /// </summary>
        static WEWeaponDef Sniper(string id, string name, string caliber, float velocity,
            float mass, float recoil, float rpm, string blurb)
        {
            return new WEWeaponDef
            {
                Id = id, Name = name, Caliber = caliber, Blurb = blurb,
                Class = WEWeaponClass.Marksman, KitPath = "DordaLin/Weapons/" + id,
                MuzzleVelocity = velocity, BulletMass = mass, Drag = 0.0005f,
                Rpm = rpm, Magazine = 5, Reload = 3f, Auto = false,
                Recoil = recoil, Dispersion = 0.6f, Mass = 7f,
                Zero = 200f, TracerEvery = 0, CaseKit = "ak74m", Sound = WEGunSound.Sniper,
                Loudness = 1.2f, Flash = 1.2f,
                Sight = WESight.Scope, Reticle = Reticle.Razor,
                MinZoom = 6f, MaxZoom = 6f, EyeRelief = 0.08f,
                Burst = new Vector2Int(1, 1), EffectiveRange = 1200f
            };
        }

        /// <summary>
        /// Every handgun has Semi set to true. The auto argument decides full-auto, as for g18,
        /// which passes true with 1100 rpm. Pistols are absent from the side switch in Build, so
        /// they keep whatever Side they were created with.
        /// </summary>
        static WEWeaponDef Handgun(string id, string name, string caliber, float velocity,
            float mass, int mag, float rpm, bool auto, float recoil, float weight, string blurb)
        {
            return new WEWeaponDef
            {
                Id = id, Name = name, Caliber = caliber, Blurb = blurb,
                Class = WEWeaponClass.Pistol, KitPath = "DordaLin/Weapons/" + id,
                MuzzleVelocity = velocity, BulletMass = mass, Drag = 0.0024f,
                Rpm = rpm, Magazine = mag, Reload = 2.4f, Auto = auto, Semi = true,
                Recoil = recoil, Dispersion = 3f, Mass = weight, Zero = 25f, TracerEvery = 0,
                CaseKit = "ak74m", Sound = WEGunSound.Pistol, Pitch = 1.1f,
                Sight = WESight.Iron, EyeRelief = 0.35f,
                Burst = new Vector2Int(1, 3), EffectiveRange = 50f,
                CaseScale = new Vector3(0.8f, 0.8f, 0.6f)
            };
        }
        /// <summary>
        /// Reload and empty-reload times per weapon id. Rows with five entries also give
        /// the start, per-round and end times of a round-by-round reload.
        /// </summary>
        static Dictionary<string, float[]> ReloadTimes()
        {
            // Each row must hold either two entries or at least five. Build reads indices 2 to 4
            // whenever a row is longer than two, so a three- or four-entry row would throw. A
            // duplicate key also throws in this initializer. Both failures happen while All is
            // being built, so they surface as a type-initialisation error on first use of the
            // class. Ids with no row keep the Reload their helper gave them: the light-wood ak74l
            // keeps 2.3 from Kalash.
            return new Dictionary<string, float[]>
            {
                { DefaultPrimary, new[] { 2.53f, 3.07f } },
                { "ak12", new[] { 2.53f, 3.07f } },
                { "ak200", new[] { 2.53f, 3.07f } },
                { "m4a1", new[] { 2.67f, 3.17f } },
                { "m4b2", new[] { 2.67f, 3.17f } },
                { "mk18", new[] { 2.67f, 3.17f } },
                { "acr", new[] { 2.67f, 3.17f } },
                { MachineGun, new[] { 2.67f, 3.17f } },
                { "m16a4", new[] { 2.67f, 3.17f } },
                { "cm2000", new[] { 3.33f, 4.67f } },
                { "scb750", new[] { 3.33f, 4.67f } },
                { "l96", new[] { 3.33f, 4.67f } },
                // Pump shotguns load shell by shell.
                { "m890", new[] { 4f, 0f, 0.8f, 0.77f, 1.17f } },
                { "ksg12", new[] { 4f, 0f, 0.8f, 0.77f, 1.17f } },
                { "kar98k", new[] { 4.67f, 4.67f, 1.27f, 0.77f, 2.00f } },
                { Launcher, new[] { 4.17f, 4.17f } },
                { "asval", new[] { 2.83f, 3.50f } },
                { "g3", new[] { 2.62f, 3.87f } },
                { "mk14", new[] { 2.67f, 3.32f } },
                { "svdm", new[] { 3.17f, 3.50f } },
                { "mp5", new[] { 3.00f, 4.00f } },
                { "p90", new[] { 3.25f, 3.68f } },
                { "vector", new[] { 3.00f, 4.33f } },
                { "mg5", new[] { 6.15f, 6.85f } },
                { "pkm", new[] { 6.15f, 6.85f } },
                { "rpk", new[] { 2.53f, 3.07f } },
                { "drake12", new[] { 2.83f, 3.33f } },
                // Pistols.
                { "colt1911", new[] { 2.5f, 2.7f } },
                { "g18", new[] { 2.32f, 2.58f } },
                { "python", new[] { 7.33f, 7.33f } },
                { "deagle", new[] { 2.67f, 3.67f } }
            };
        }

        /// <summary>
        /// The order of the stages matters. Reload values set in the per-weapon blocks are replaced
        /// by the table wherever an id has a row. Sides are filled only where still 0. The kit
        /// filter runs before the scope check, and only survivors reach WEWeapons.Present.
        /// </summary>
        static WEWeaponDef[] Build()
        {
            // Entries are appended in catalog order, and All keeps that order, so Primaries and
            // Pistols enumerate in the same order.
            List<WEWeaponDef> list = new List<WEWeaponDef>();
            // The launcher, only when its kit is in the resources.
            if (Resources.Load<WEWeaponKit>("DordaLin/Weapons/rpg7we"))
            {
                // The launcher's KitPath ends in rpg7we rather than its id. The later kit filter
                // loads that same path, so a launcher added here also survives that filter.
                list.Add(new WEWeaponDef
                {
                    Id = Launcher, Name = "RPG-7", Caliber = "PG-7V 85 mm",
                    Class = WEWeaponClass.Launcher, KitPath = "DordaLin/Weapons/rpg7we",
                    Blurb =
                        "Shoulder-fired grenade launcher. The PG-7V leaves at 115 m/s, its " +
                        "rocket lights 11 m out and drives it to 295 m/s. Twenty metres " +
                        "behind the tube are no place to stand.",
                    MuzzleVelocity = 115f, BulletMass = 2.2f, Drag = 0f,
                    Rpm = 6f, Magazine = 1, Reload = 4.6f, Auto = false,
                    Recoil = 0.45f, Dispersion = 10f, Mass = 8.5f,
                    Zero = 200f, Sound = WEGunSound.Sniper, Loudness = 1.6f, Flash = 0f,
                    Sight = WESight.Iron, EyeRelief = 0.075f,
                    Burst = new Vector2Int(1, 1), EffectiveRange = 300f
                });
                // The flag is raised only inside this branch. When the kit is absent, nothing in
                // this method touches it.
                WEWeapons.OurRpg = true;
            }
            // The 5.45 family. Side: 1 = Ukrainian, 2 = Russian.
            list.Add(Ak74(DefaultPrimary, "AK-74",
                "The Ukrainian soldier's rifle: wooden furniture, bakelite magazine, 5.45 that shoots flat and kicks little. Iron sights, takes optics.", 1));
            list.Add(Ak74("ak74l", "AK-74 (light wood)",
                "Older AK-74 with pale wooden furniture and a bakelite magazine, straight out of the depot. Iron sights, takes optics.", 1));
            list.Add(Ak74("ak74b", "AK-74M (brown)",
                "AK-74M with brown polymer furniture and a folding stock: handy in trenches and vehicles. Iron sights, takes optics.", 1));
            list.Add(Ak74("ak74z", "AK-74 wz.96",
                "Field-upgraded AK-74 with a telescopic stock, side rail and wooden grip: the Ukrainian frontline mix. Iron sights, takes optics.", 1));
            list.Add(Ak74("ak74n", "AK-74M",
                "Russian Army AK-74M with black polymer furniture and a folding stock. Iron sights, takes optics.", 2));
            list.Add(Ak74("ak74p", "AK-74M (plum)",
                "The Russian soldier's rifle: AK-74M with the classic plum polymer furniture. Iron sights, takes optics.", 2));
            list.Add(Ak74("ak74t", "AK-74M Tactical",
                "Modernised AK-74M with a railed handguard, tactical grip and modern stock: Russian special forces kit. Iron sights, takes optics.", 2));
            // The 5.56 family.
            list.Add(Carbine("m4a1", "M4A1", 880f, 0.85f,
                800f, "Western-supplied 5.56 carbine: light, fast and accurate. Iron sights, takes optics."));
            list.Add(Carbine("acr", "ACR", 900f, 0.80f,
                700f, "Modular 5.56 rifle with a long rail: steady in bursts, precise at range. Iron sights, takes optics."));
            list.Add(Carbine("m4b2", "M4 Block II", 890f, 0.80f,
                820f, "Modernised M4 with a free-float rail: light, fast and steady. Iron sights, takes optics."));
            list.Add(Carbine(MachineGun, "ACWI", 900f, 0.75f,
                750f, "Heavy assault rifle with an under-barrel launcher rail: very stable in bursts. Iron sights, takes optics."));
            // Sniper rifles.
            WEWeaponDef cm2000 = Sniper("cm2000", "CM-2000", ".408 CheyTac", 900f, 0.0272f, 2.4f, 40f,
                "Long-range bolt-action sniper rifle with a 6× scope. One shot, one kill, out to 1500 m.");
            // The Reload of 3.4 here does not last. The table pass runs later and has a cm2000
            // row, so Reload becomes 3.33 and ReloadEmpty 4.67.
            cm2000.Magazine = 7; cm2000.Reload = 3.4f; cm2000.Dispersion = 0.5f;
            cm2000.Mass = 12f; cm2000.Drag = 0.00045f; cm2000.EffectiveRange = 1500f;
            cm2000.Loudness = 1.3f; cm2000.Flash = 1.4f;
            cm2000.CaseScale = new Vector3(1.8f, 1.8f, 1.7f);
            list.Add(cm2000);
            WEWeaponDef scb750 = Sniper("scb750", "SCB-750", ".338 Lapua", 880f, 0.0162f, 2f, 45f,
                "Bolt-action precision rifle with a 6× scope: lighter than the CM-2000, deadly to 1200 m.");
            // Apart from the larger case scale, scb750 keeps every Sniper default, including the
            // 5-round magazine and the 3 s reload that the table later replaces.
            scb750.CaseScale = new Vector3(1.6f, 1.6f, 1.55f);
            list.Add(scb750);

            // Variants built on the Kalashnikov baseline.
            WEWeaponDef m890 = Kalash("m890", "M890 Shotgun", "12 gauge",
                "Pump-action 12 gauge: six buckshot pellets per shot, devastating in trenches and houses, and the best answer to drones.");
            // The shotgun keeps the Kalash Class of Rifle, so it is listed under Primaries and
            // ClassName reports it as an assault rifle. Its five-entry table row later adds the
            // shell-by-shell start, per-round and end times.
            m890.MuzzleVelocity = 420f; m890.BulletMass = 0.0048f; m890.Recoil = 2.2f;
            m890.Rpm = 80f; m890.Auto = false; m890.Semi = true; m890.Magazine = 8;
            m890.Reload = 4f; m890.Dispersion = 3f; m890.Drag = 0.0060f;
            m890.EffectiveRange = 40f; m890.Zero = 25f; m890.TracerEvery = 0;
            m890.Sound = WEGunSound.Shotgun; m890.Loudness = 1.25f; m890.Flash = 1.5f;
            m890.Burst = new Vector2Int(1, 2);
            m890.CaseScale = new Vector3(2.2f, 2.2f, 1.6f); m890.EjectSpeed = 2.4f;
            list.Add(m890);

            // The ballistics match the Ak74 helper, but the weapon is built through Kalash, so
            // Side is still unset here. The side switch later gives it 2.
            WEWeaponDef ak12 = Kalash("ak12", "AK-12", "5.45×39 mm",
                "Modern 5.45 Kalashnikov with a full top rail: flat-shooting and controllable, the Russian army's standard rifle. Iron sights, takes optics.");
            ak12.MuzzleVelocity = 880f; ak12.BulletMass = 0.0034f; ak12.Drag = 0.00105f;
            ak12.Rpm = 700f; ak12.Recoil = 0.95f; ak12.Dispersion = 1.8f; ak12.Mass = 3.5f;
            ak12.CaseKit = "ak74m";
            list.Add(ak12);

            list.Add(Carbine("mk18", "Mk18 CQBR", 840f, 0.85f,
                850f, "Short-barrelled 5.56 carbine for trenches and houses: handy, fast-firing. Iron sights, takes optics."));

            WEWeaponDef ak200 = Kalash("ak200", "AK-200", "5.45×39 mm",
                "Latest Kalashnikov with a full rail and polymer furniture: 5.45, fast and flat. Iron sights, takes optics.");
            ak200.MuzzleVelocity = 880f; ak200.BulletMass = 0.0034f; ak200.Drag = 0.00105f;
            ak200.Rpm = 700f; ak200.Recoil = 0.95f; ak200.Dispersion = 1.8f; ak200.Mass = 3.6f;
            list.Add(ak200);

            list.Add(Carbine("m16a4", "M16A4", 950f, 0.85f,
                800f, "Full-length 5.56 rifle: long barrel, flat trajectory, accurate far out. Iron sights, takes optics."));

            // Suppressed is set alongside the suppressed sound, and loudness and flash drop to
            // 0.35 and 0.15 of the baseline. Tracers are off, and the range falls to 300 m.
            WEWeaponDef asval = Kalash("asval", "AS Val", "9×39 mm",
                "Integrally suppressed assault rifle: heavy subsonic bullets, almost no sound or flash. Deadly up close, quiet at night.");
            asval.MuzzleVelocity = 295f; asval.BulletMass = 0.016f; asval.Drag = 0.0021f;
            asval.Rpm = 900f; asval.Magazine = 20; asval.Recoil = 0.7f; asval.Dispersion = 2.2f; asval.Mass = 2.6f;
            asval.Sound = WEGunSound.Suppressed; asval.Suppressed = true;
            asval.Loudness = 0.35f; asval.Flash = 0.15f; asval.TracerEvery = 0;
            asval.EffectiveRange = 300f;
            list.Add(asval);

            // Unlike the Kalash default, the G3 uses the Nato tracer colour. Its magazine is 20,
            // and its reload comes from the g3 table row: 2.62 s, or 3.87 s when empty.
            WEWeaponDef g3 = Kalash("g3", "G3A3", "7.62×51 mm",
                "Heavy 7.62 NATO battle rifle: hits like a hammer and reaches far, kicks hard in full auto. Iron sights, takes optics.");
            g3.MuzzleVelocity = 800f; g3.BulletMass = 0.0095f; g3.Drag = 0.00095f;
            g3.Rpm = 550f; g3.Magazine = 20; g3.Recoil = 1.6f; g3.Dispersion = 1.6f; g3.Mass = 4.4f;
            g3.Tracer = Nato; g3.EffectiveRange = 600f;
            list.Add(g3);

            WEWeaponDef mk14 = Kalash("mk14", "Mk 14 EBR", "7.62×51 mm",
                "Semi-automatic 7.62 marksman rifle in an aluminium chassis: precise fire out to 800 m. Iron sights, takes optics.");
            // Marksman weapons built from Kalash keep its iron sight, so the scope fallback in
            // Build never touches mk14 or svdm.
            mk14.Class = WEWeaponClass.Marksman;
            mk14.MuzzleVelocity = 850f; mk14.BulletMass = 0.0095f; mk14.Drag = 0.00092f;
            mk14.Rpm = 600f; mk14.Auto = false; mk14.Magazine = 20; mk14.Recoil = 1.7f;
            mk14.Dispersion = 1.0f; mk14.Mass = 5.1f; mk14.Zero = 200f;
            mk14.Tracer = Nato; mk14.Burst = new Vector2Int(1, 2); mk14.EffectiveRange = 800f;
            mk14.Sound = WEGunSound.Sniper;
            list.Add(mk14);

            WEWeaponDef svdm = Kalash("svdm", "SVD Dragunov", "7.62×54R mm",
                "Soviet semi-automatic marksman rifle: the long arm of every squad, accurate to 800 m. Iron sights, takes optics.");
            svdm.Class = WEWeaponClass.Marksman;
            svdm.MuzzleVelocity = 830f; svdm.BulletMass = 0.0096f; svdm.Drag = 0.00090f;
            svdm.Rpm = 300f; svdm.Auto = false; svdm.Magazine = 10; svdm.Recoil = 1.9f;
            svdm.Dispersion = 1.0f; svdm.Mass = 4.3f; svdm.Zero = 200f;
            svdm.Burst = new Vector2Int(1, 2); svdm.EffectiveRange = 800f;
            svdm.Sound = WEGunSound.Sniper;
            list.Add(svdm);

            // The magazine of 10 overrides the 5 from Sniper.
            WEWeaponDef l96 = Sniper("l96", "L96A1", "7.62×51 mm", 850f, 0.0095f, 2.1f, 45f,
                "British bolt-action precision rifle: robust, accurate, five-shot magazine.");
            l96.Magazine = 10; l96.Mass = 6.5f;
            list.Add(l96);

            WEWeaponDef kar98k = Sniper("kar98k", "Kar98k", "7.92×57 mm", 760f, 0.0128f, 2.2f, 40f,
                "Old bolt-action rifle, still found in every storeroom: five rounds loaded from a stripper clip, one heavy bullet at a time.");
            // The sight and zoom are reset by hand here, so the scope check in Build passes this
            // rifle by whatever optic its kit has.
            kar98k.Magazine = 5; kar98k.Mass = 4f; kar98k.Sight = WESight.Iron;
            kar98k.MinZoom = kar98k.MaxZoom = 1f;
            kar98k.EffectiveRange = 700f;
            list.Add(kar98k);

            // Submachine guns and machine guns.
            WEWeaponDef mp5 = Kalash("mp5", "MP5", "9×19 mm",
                "Classic 9 mm submachine gun: light, fast, very controllable, made for houses and trenches.");
            // The SMGs reuse the Kalash frame but switch to the pistol sound, 50 m zero and no
            // tracers. They stay in the Rifle class.
            mp5.MuzzleVelocity = 400f; mp5.BulletMass = 0.0080f; mp5.Drag = 0.0025f;
            mp5.Rpm = 800f; mp5.Recoil = 0.45f; mp5.Dispersion = 2.6f; mp5.Mass = 3.0f;
            mp5.EffectiveRange = 150f; mp5.Zero = 50f; mp5.Sound = WEGunSound.Pistol;
            mp5.TracerEvery = 0;
            list.Add(mp5);

            WEWeaponDef p90 = Kalash("p90", "P90", "5.7×28 mm",
                "Bullpup personal defence weapon: 50-round magazine on top, very fast and steady.");
            p90.MuzzleVelocity = 715f; p90.BulletMass = 0.0020f; p90.Drag = 0.0018f;
            p90.Rpm = 900f; p90.Magazine = 50; p90.Recoil = 0.4f; p90.Dispersion = 2.4f; p90.Mass = 3.0f;
            p90.EffectiveRange = 200f; p90.Zero = 50f; p90.Sound = WEGunSound.Pistol;
            p90.TracerEvery = 0;
            list.Add(p90);

            WEWeaponDef vector = Kalash("vector", "Vector", ".45 ACP",
                "Futuristic .45 submachine gun: blistering rate of fire with almost no muzzle climb.");
            vector.MuzzleVelocity = 290f; vector.BulletMass = 0.0150f; vector.Drag = 0.0024f;
            vector.Rpm = 1100f; vector.Magazine = 25; vector.Recoil = 0.55f; vector.Dispersion = 2.6f; vector.Mass = 3.2f;
            vector.EffectiveRange = 120f; vector.Zero = 50f; vector.Sound = WEGunSound.Pistol;
            vector.TracerEvery = 0;
            list.Add(vector);

            WEWeaponDef mg5 = Kalash("mg5", "MG5", "7.62×51 mm",
                "Belt-fed 7.62 machine gun: 100-round belt, suppressive fire that pins a whole trench down. Long to reload.");
            // Machine guns get longer bursts: 5 to 12 rounds here, against 3 to 6 on the baseline.
            // Every fourth round is a tracer.
            mg5.Class = WEWeaponClass.MachineGun;
            mg5.MuzzleVelocity = 820f; mg5.BulletMass = 0.0095f; mg5.Drag = 0.00095f;
            mg5.Rpm = 800f; mg5.Magazine = 100; mg5.Recoil = 1.3f; mg5.Dispersion = 2.5f; mg5.Mass = 11f;
            mg5.Tracer = Nato; mg5.TracerEvery = 4;
            mg5.Burst = new Vector2Int(5, 12); mg5.EffectiveRange = 800f;
            list.Add(mg5);

            // The RPK keeps the Kalash bullet mass, drag and Red tracer. Its table row is the same
            // as the akm row, 2.53 s and 3.07 s.
            WEWeaponDef rpk = Kalash("rpk", "RPK", "7.62×39 mm",
                "Kalashnikov light machine gun: long heavy barrel, bipod and a 45-round magazine. Reloads like an AK.");
            rpk.Class = WEWeaponClass.MachineGun;
            rpk.Rpm = 600f;
            rpk.Magazine = 45;
            rpk.Recoil = 1.15f;
            rpk.Dispersion = 2.0f;
            rpk.Mass = 5.0f;
            rpk.MuzzleVelocity = 745f;
            rpk.TracerEvery = 4;
            rpk.Burst = new Vector2Int(4, 9);
            rpk.EffectiveRange = 600f;
            list.Add(rpk);

            WEWeaponDef pkm = Kalash("pkm", "PKM", "7.62×54 mmR",
                "The Kalashnikov belt-fed machine gun: 100-round box, heavy 7.62×54R that keeps a whole sector down. Long to reload.");
            pkm.Class = WEWeaponClass.MachineGun;
            pkm.MuzzleVelocity = 825f;
            pkm.BulletMass = 0.0096f;
            pkm.Drag = 0.00095f;
            pkm.Rpm = 650f;
            pkm.Magazine = 100;
            pkm.Recoil = 1.35f;
            pkm.Dispersion = 2.4f;
            pkm.Mass = 9.0f;
            pkm.TracerEvery = 4;
            pkm.Burst = new Vector2Int(5, 12);
            pkm.EffectiveRange = 800f;
            // PKM is the only weapon here that sets Eject. Every other weapon keeps the value
            // WEWeaponDef starts with.
            pkm.Eject = new Vector3(1f, 0.35f, -0.05f);
            list.Add(pkm);

            // The KSG-12 has the same five-entry reload row as the M890: reload 4, empty reload 0,
            // start 0.8, per round 0.77, end 1.17.
            WEWeaponDef ksg12 = Kalash("ksg12", "KSG-12", "12 gauge",
                "Bullpup pump shotgun with twin tubes: twelve shells, reloaded one by one.");
            ksg12.MuzzleVelocity = 420f; ksg12.BulletMass = 0.0048f; ksg12.Recoil = 2.1f;
            ksg12.Rpm = 70f; ksg12.Auto = false; ksg12.Semi = true; ksg12.Magazine = 12;
            ksg12.Dispersion = 3f; ksg12.Drag = 0.006f; ksg12.EffectiveRange = 40f; ksg12.Zero = 25f;
            ksg12.TracerEvery = 0; ksg12.Sound = WEGunSound.Shotgun; ksg12.Loudness = 1.25f;
            ksg12.Flash = 1.5f; ksg12.Burst = new Vector2Int(1, 2);
            ksg12.CaseScale = new Vector3(2.2f, 2.2f, 1.6f); ksg12.EjectSpeed = 2.4f;
            list.Add(ksg12);

            // The Drake-12 has a plain two-entry row, 2.83 s and 3.33 s, so it gets no
            // round-by-round reload times.
            WEWeaponDef drake12 = Kalash("drake12", "Drake-12", "12 gauge",
                "Magazine-fed semi-automatic shotgun: eight fast shots, swapped in one go.");
            drake12.MuzzleVelocity = 420f; drake12.BulletMass = 0.0048f; drake12.Recoil = 2.0f;
            drake12.Rpm = 300f; drake12.Auto = false; drake12.Semi = true; drake12.Magazine = 8;
            drake12.Dispersion = 3f; drake12.Drag = 0.006f; drake12.EffectiveRange = 40f; drake12.Zero = 25f;
            drake12.TracerEvery = 0; drake12.Sound = WEGunSound.Shotgun; drake12.Loudness = 1.25f;
            drake12.Flash = 1.5f; drake12.Burst = new Vector2Int(1, 3);
            drake12.CaseScale = new Vector3(2.2f, 2.2f, 1.6f); drake12.EjectSpeed = 2.4f;
            list.Add(drake12);

            // Pistols.
            list.Add(Handgun("colt1911", "M1911", ".45 ACP", 250f, 0.015f, 7, 400f, false, 0.8f, 1.1f,
                "The old .45: seven heavy rounds, a solid kick."));
            list.Add(Handgun("g18", "X18", "9×19 mm", 375f, 0.008f, 17, 1100f, true, 0.5f, 0.9f,
                "Select-fire 9 mm pistol: empties its magazine in a second."));
            list.Add(Handgun("deagle", "DGL-50", ".50 AE", 470f, 0.019f, 7, 180f, false, 1.8f, 2f,
                "Huge .50 calibre pistol: one hit, one drop - if you can hold it."));

            // Reload times from the table.
            Dictionary<string, float[]> times = ReloadTimes();
            // For example, akm starts with Reload 2.3 from Kalash and leaves this loop with Reload
            // 2.53 and ReloadEmpty 3.07.
            foreach (WEWeaponDef w in list)
            {
                float[] t;
                // Weapons without a row keep their Reload, and their ReloadEmpty stays untouched.
                if (!times.TryGetValue(w.Id, out t)) continue;
                w.Reload = t[0];
                w.ReloadEmpty = t[1];
                // Only longer rows set the round-by-round fields, so for two-entry weapons those
                // fields keep their initial values.
                if (t.Length > 2)
                {
                    w.ReloadStart = t[2];
                    w.ReloadRound = t[3];
                    w.ReloadEnd = t[4];
                }
            }

            // Sides for the weapons that were given none.
            foreach (WEWeaponDef w in list)
            {
                // The Ak74 family already carries a side from its helper and is skipped. Ids
                // missing from both lists below also keep their Side: the launcher, shotguns,
                // SMGs, machine guns, cm2000, scb750, kar98k and the pistols.
                if (w.Side != 0) continue;
                switch (w.Id)
                {
                    case "m4a1":
                    case "acr":
                    case "m4b2":
                    case MachineGun:
                    case "mk18":
                    case "m16a4":
                    case "g3":
                    case "mk14":
                    case "l96":
                        w.Side = 1;
                        break;
                    case "ak12":
                    case "ak200":
                    case "asval":
                    case "svdm":
                        w.Side = 2;
                        break;
                }
            }

            // Only weapons whose kit is in the resources are offered.
            list.RemoveAll(d => !Resources.Load<WEWeaponKit>(d.KitPath));

            // A scope needs an optic on the kit; otherwise the weapon falls back to irons.
            foreach (WEWeaponDef w in list)
            {
                // The test relies on Unity's object truth check, so a Kit that is null or
                // destroyed counts as missing. For example, cm2000 with a kit that lacks an optic
                // leaves this loop with iron sights and 1× zoom.
                if (w.Sight == WESight.Scope && (!w.Kit || !w.Kit.HasOptic))
                {
                    w.Sight = WESight.Iron;
                    w.MinZoom = w.MaxZoom = 1f;
                }
            }

            // Only ids that passed the kit filter are reported, so a weapon dropped for a missing
            // kit is never passed to WEWeapons.Present.
            foreach (WEWeaponDef w in list)
                WEWeapons.Present(w.Id);
            return list.ToArray();
        }

        /// <summary>
        /// Static field initializers run in textual order. These colours are declared above All, so
        /// they are set before Build reads them as tracer colours. Moving All above them would give
        /// those weapons the default Color.
        /// </summary>
        static readonly Color Red = new Color(1f, 0.22f, 0.1f);
        static readonly Color Nato = new Color(1f, 0.42f, 0.14f);

        /// <summary>
        /// Computed once, on the first use of any non-constant static member. That first use runs
        /// every Resources.Load in Build. The constant ids do not trigger it.
        /// </summary>
        public static readonly WEWeaponDef[] All = Build();

        /// <summary>Every weapon that is neither a pistol nor a launcher.</summary>
        public static IEnumerable<WEWeaponDef> Primaries
        {
            // The iterator re-scans All on every enumeration. The launcher is left out by class,
            // so shotguns, SMGs, marksman rifles and machine guns all count as primaries.
            get { foreach (WEWeaponDef d in All) if (!d.Pistol && d.Class != WEWeaponClass.Launcher) yield return d; }
        }

        /// <summary>Every sidearm.</summary>
        public static IEnumerable<WEWeaponDef> Pistols
        {
            // This uses the same Pistol test that excludes sidearms from Primaries.
            get { foreach (WEWeaponDef d in All) if (d.Pistol) yield return d; }
        }

        /// <summary>
        /// The id is remapped first, and then matched against each Id with an exact, case-sensitive
        /// comparison. The scan is linear, returns the first match, and yields null when nothing
        /// matches, including any weapon removed by the kit filter.
        /// </summary>
        public static WEWeaponDef Get(string id)
        {
            id = WEWeapons.Remap(id);
            foreach (WEWeaponDef d in All) if (d.Id == id) return d;
            return null;
        }

        /// <summary>The definition, or <paramref name="fallback"/> if <paramref name="id"/> is unknown.</summary>
        public static WEWeaponDef GetOr(string id, string fallback)
        {
            // The fallback goes through Get too, so it is also remapped. When neither id resolves,
            // the result is null.
            return Get(id) ?? Get(fallback);
        }

        /// <summary>
        /// Rifle and any value not listed fall to the default branch. That is why shotguns and SMGs
        /// built from Kalash show as "Assault rifle".
        /// </summary>
        public static string ClassName(WEWeaponClass c)
        {
            switch (c)
            {
                case WEWeaponClass.Launcher:
                    return "Grenade launcher";
                case WEWeaponClass.Pistol:
                    return "Pistol";
                case WEWeaponClass.Marksman:
                    return "Marksman rifle";
                case WEWeaponClass.MachineGun:
                    return "Machine gun";
                default:
                    return "Assault rifle";
            }
        }
    }
}
