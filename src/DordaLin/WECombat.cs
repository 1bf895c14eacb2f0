/*
 * Routes all combat through one scene-wide hub. Soldiers are collected in Awake or passed to
 * Register, and go into one list that shot sensing, explosions and Unregister all walk. Each shot
 * goes through a Report overload, which plays the sound, stores the shooter in the attacker field
 * and raises ShotFired. ApplyShot then passes hits to Strike in that shooter's name, so a Report
 * must come before the hits it owns. Strike checks safe zones, records the last attacker and
 * forwards to WEHealth. Blow serves both explosion entry points: effects and knockback run on
 * every peer, while vehicle, squad, dismemberment and wound damage run only when this peer is not
 * a network client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DordaLin
{
    /// <summary>The field's combat hub: every soldier registers here, and every gunshot, hit and
    /// explosion is routed through it.</summary>
    public sealed class WECombat : MonoBehaviour
    {
        /// <summary>Every man in the world registers here: soldiers built at runtime, and any
        /// prefab the scene dropped in.</summary>
        private readonly List<WESoldierBody> targets = new List<WESoldierBody>();

        /// <summary>Fires whenever a man is added to the field.</summary>
        public Action<WESoldierBody> Registered;

        /// <summary>Whether a shot from one man should spare another - the same squad, say.
        /// Unset, nobody is protected from anyone.</summary>
        public Func<WESoldierBody, WESoldierBody, bool> Friendly;

        /// <summary>Every shot or blast that carries at bystanders, wherever it came from.</summary>
        public Action<Vector3, WESoldierBody> ShotFired;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the instance that holds it.
        /// </summary>
        public static WECombat Instance { get; private set; }

        public bool AcceptInput = true;

        /// <summary>
        /// Awake points this at the first registered man's skeleton. When that man is unregistered,
        /// Unregister moves it to the next remaining man, or to null.
        /// </summary>
        public WESkeleton Body;
        /// <summary>Every shootable thing in the scene. Populated by Awake.</summary>
        public WESoldierBody[] SceneTargets;
        public Camera View;
        public CharacterController Player;
        public Transform Weapon;

        [NonSerialized]
        public bool ShowHud;

        [Serializable]
        public sealed class WeaponSpec
        {
            public string Name;
            /// <summary>
            /// Not serialized, so it is empty after loading until runtime code assigns it.
            /// </summary>
            [NonSerialized]
            public Transform Model;
        }
        public WeaponSpec[] Weapons = new WeaponSpec[0];

        /// <summary>
        /// A read-only view of the live list, not a copy. It reflects later Register and Unregister
        /// calls.
        /// </summary>
        public IReadOnlyList<WESoldierBody> Targets => targets;

        /// <summary>The fragments a grenade throws outward.</summary>
        [Range(50, 600)]
        public int GrenadeFragments = 280;

        /// <summary>The tracers, impacts and muzzle lights every weapon shares.</summary>
        public WEShotFx Effects => WEShotFx.Instance;

        /// <summary>Explosions so far.</summary>
        public int ExplosionCount { get; private set; }

        /// <summary>
        /// Created once, on the first rifle Register has to build, then shared by every soldier
        /// armed that way.
        /// </summary>
        private Material rifleMetal;
        private Material rifleWood;

        public enum WeaponKind { Pistol, AK74, Rifle, Shotgun, Grenade }

        /// <summary>Raised after every blow delivered through <see cref="Strike"/>.</summary>
        public static event Action<WESoldierBody, WEBone> Hit;

        /// <summary>The man whose weapon last sounded: the shots ApplyShot delivers are his.</summary>
        private WESoldierBody attacker;
        /// <summary>
        /// One static buffer for every Covered query. A ray that crosses more than 16 colliders
        /// only reports 16 of them.
        /// </summary>
        private static readonly RaycastHit[] coverHits = new RaycastHit[16];

        /// <summary>Give a man's weapon its sound, wherever the weapon lives.</summary>
        public void Report(Vector3 muzzle, WeaponKind kind, WESoldierBody shooter)
        {
            // Any later ApplyShot charges its hits to this man until the next Report replaces him.
            attacker = shooter;
            if (WEAudio.Instance)
            {
                // A grenade has no gunshot of its own; it sounds like the AK.
                WEAudio.Instance.Gunshot(
                    muzzle,
                    (WEGunSound)(kind == WeaponKind.Grenade ? WeaponKind.AK74 : kind),
                    1f,
                    shooter ? shooter.GetInstanceID() : 1,
                    1f,
                    null);
            }

            // ShotFired is raised even when no audio component exists, so listeners still learn of
            // the shot.
            ShotFired?.Invoke(muzzle, shooter);
        }

        /// <summary>Hand a man to the field at runtime, arming him if he carries a rifle but
        /// has none yet.</summary>
        public void Register(WESoldierBody target)
        {
            // Skips null men, men with no skeleton and men already in the list, so calling
            // Register twice has no further effect.
            if (!target || !target.Body || targets.Contains(target))
            {
                return;
            }

            targets.Add(target);

            // A gun already placed under the man is adopted and linked both ways before any new
            // rifle is built.
            if (!target.Rifle)
            {
                var gun = target.GetComponentInChildren<WEGun>();
                if (gun)
                {
                    gun.Owner = target; target.Rifle = gun;
                }
            }

            // A rifle is only built for men flagged CarryRifle that found no gun in their
            // children.
            if (target.CarryRifle && !target.Rifle)
            {
                if (!rifleMetal)
                {
                    rifleMetal = new Material(Shader.Find("Standard")) { color = new Color(0.07f, 0.075f, 0.08f) };
                    rifleMetal.SetFloat("_Glossiness", 0.45f);
                    rifleWood = new Material(Shader.Find("Standard")) { color = new Color(0.3f, 0.15f, 0.07f) };
                    rifleWood.SetFloat("_Glossiness", 0.3f);
                }

                WEGun.Equip(target, rifleMetal, rifleWood);
            }

            // Initialize runs only after any rifle has been attached, and Registered fires last,
            // so listeners see a fully set-up man.
            target.Initialize(target.Body, target.transform.position);
            Registered?.Invoke(target);
        }

        public void Unregister(WESoldierBody target)
        {
            targets.Remove(target);
            // If the removed man owned the tracked skeleton, Body falls back to the first
            // remaining man. It becomes null when none is left.
            if (target && Body == target.Body)
            {
                Body = targets.Count > 0 ? targets[0].Body : null;
            }
        }

        /// <summary>Give a man's weapon its sound, as the mods' sound definition for it says.</summary>
        public void Report(Vector3 muzzle, WEWeaponDef weapon, WESoldierBody shooter)
        {
            attacker = shooter;
            // Counts as recoiling if the shooter's rifle fired within 1.7 intervals. For example,
            // with Interval 0.1 a shot 0.15 s after the last one is recoiling, and one after 0.2 s
            // is not.
            bool recoiling = shooter && shooter.Rifle && Time.time - shooter.Rifle.LastShotAt <
                weapon.Interval * 1.7f;
            var asFired = weapon;
            // asFired keeps the weapon actually fired. weapon becomes the definition whose sound
            // is played, and the two differ only when WEMods substitutes one.
            weapon = WEMods.SoundDef(weapon, shooter);
            // Picks one of 64 clip variants at random, from 0 to 63, because the int Range
            // excludes its upper bound.
            var cut = WEGunSounds.ShotOf(weapon, UnityEngine.Random.Range(0, 64), recoiling);

            // A weapon whose sound was replaced plays its silenced clip when it has one.
            if (weapon != asFired)
            {
                cut = WESounds.SilencedClip(asFired) ?? cut;
            }

            if (WEAudio.Instance)
            {
                // When a clip was found, loudness is scaled by that weapon's level; otherwise it
                // is used as it stands. Pitch always comes from the fired weapon, flagged when its
                // sound was replaced.
                WEAudio.Instance.Gunshot(
                    muzzle,
                    weapon.Sound,
                    weapon.Loudness * (cut ? WEGunSounds.LevelOf(weapon) : 1f),
                    shooter ? shooter.GetInstanceID() : 1,
                    WESounds.PitchOf(asFired, weapon != asFired),
                    cut);
            }

            ShotFired?.Invoke(muzzle, shooter);
        }

        /// <summary>Deliver a harmful blow from anywhere - a bullet, a splinter, a grenade.</summary>
        public void Strike(WESoldierBody shooter, WEBone zone, Vector3 point,
            Vector3 normal, Vector3 direction, float energy, bool exits)
        {
            // A blow with no bone to land on is dropped before any safe-zone check or attacker
            // bookkeeping.
            if (!zone)
            {
                return;
            }

            // Remember who last hurt the man.
            var owner = zone.Owner ? zone.Owner.GetComponent<WESoldierBody>() : null;
            // If the safe zone blocks the blow, it has no effect at all: no attacker is recorded,
            // WEHealth is not called and Hit is not raised.
            if (WESafeZone.Blocks(shooter ? shooter.Brain : null, owner ? owner.Brain : null, true)) return;
            // Self-inflicted blows and blows with no shooter leave the victim's last attacker
            // unchanged.
            if (owner && shooter && shooter != owner)
            {
                owner.LastAttacker = shooter;
                owner.LastAttackTime = Time.time;
            }

            WEHealth.Hit(shooter, zone, point, normal, direction, energy, exits, false);
            Hit?.Invoke(shooter, zone);
        }

        /// <summary>
        /// Charges the hit to whoever last called Report, at energy 1 and with the round passing
        /// through.
        /// </summary>
        public void ApplyShot(WEBone zone, Vector3 point, Vector3 normal, Vector3 direction)
        {
            Strike(attacker, zone, point, normal, direction, 1f, true);
        }

        public void ApplyShot(
            WEBone zone, Vector3 point, Vector3 normal, Vector3 direction, float energy, bool exits = true)
        {
            Strike(attacker, zone, point, normal, direction, energy, exits);
        }

        /// <summary>A round striking the world rather than a man.</summary>
        public void SurfaceHit(RaycastHit hit, Vector3 direction, bool sound = true)
        {
            // WEVfx.Impact returning true means it handled the hit, so the shared shot effects are
            // only a fallback.
            if (WEVfx.Impact(hit, direction, sound))
            {
                return;
            }

            if (WEShotFx.Instance)
            {
                WEShotFx.Instance.Impact(hit, direction);
            }
        }

        /// <summary>Let every man but the shooter and his friends sense a round passing.</summary>
        public void Sense(WESoldierBody shooter, Vector3 from, Vector3 to)
        {
            foreach (var target in targets)
            {
                if (!target || target == shooter)
                {
                    continue;
                }

                // With no Friendly rule, every man except the shooter senses the round.
                if (Friendly == null || !Friendly(shooter, target))
                {
                    target.SenseShot(from, to);
                }
            }
        }

        public void Explode(Vector3 centre)
        {
            // Unattributed blast at power 1. It is silent when WEMortar.Quiet is set, and its
            // visuals are sized 1.5 regardless of power.
            Blow(centre, null, 1f, !WEMortar.Quiet, 1.5f);
        }

        public void Detonate(Vector3 centre, WESoldierBody thrower, float power = 1f)
        {
            // Always audible and charged to the thrower. A look of -1 makes the visuals follow
            // power.
            Blow(centre, thrower, power, true, -1f);
        }

        private void Blow(Vector3 centre, WESoldierBody thrower, float power, bool loud, float look = -1f)
        {
            ExplosionCount++;
            if (WECine.On)
            {
                Debug.Log("[WE] CINÉ explosion à " + centre);
            }

            WEBodyGuard.Blast(centre, power);
            // A positive look overrides power for the visual size only; damage and push still use
            // power.
            WEVfx.Explosion(centre, look > 0f ? look : power);
            if (loud && WEAudio.Instance)
            {
                // Blasts above power 1.2 take the heavier explosion sound.
                WEAudio.Instance.Explosion(centre, power > 1.2f);
            }

            ShotFired?.Invoke(centre, thrower);
            if (WEBattle.Instance)
            {
                WEBattle.Instance.Shake(centre, power);
            }

            // Clients only show the blast; the host decides what it does.
            bool client = WENet.IsClient;
            if (!client)
            {
                WECar.Blast(centre, power, thrower ? thrower.GetComponentInParent<WEBrain>() : null);
                // Team -1 is passed when there is no thrower or he has no brain.
                WESquadField.Blast(centre, power, thrower && thrower.Brain ? thrower.Brain.Team : -1);
            }

            // Iterates a snapshot, so if anything reached from here changes the target list, the
            // loop is not disrupted.
            foreach (var target in targets.ToArray())
            {
                var body = target ? target.Body : null;
                if (!body || !body.Chest || !body.Chest.Body)
                {
                    continue;
                }

                var chest = body.Chest.Body.position;
                float distance = Vector3.Distance(chest, centre);
                // Men beyond 25 m per unit of power are skipped entirely: they get no sense, push
                // or damage.
                if (distance > 25f * power)
                {
                    continue;
                }

                target.SenseShot(centre, centre);
                // Cover is tested from 0.1 m above the centre to the chest. When it is covered,
                // shock and limb push are cut to 30% and no limbs are torn off and no wounds
                // dealt.
                bool covered = Covered(centre + Vector3.up * 0.1f, chest, target);
                // Shock fades to zero at 4.5 m per unit of power. At power 1 and 2.25 m: (1 -
                // 0.5)^1.8 ≈ 0.287, or about 0.086 behind cover. The man then receives 85% of
                // that.
                float shock = Mathf.Pow(Mathf.Clamp01(1f - distance / (4.5f * power)), 1.8f) * (covered ? 0.3f : 1f);
                if (shock > 0.01f)
                {
                    if (thrower && thrower != target)
                    {
                        target.LastAttacker = thrower;
                        target.LastAttackTime = Time.time;
                    }

                    target.Blast(centre, shock * 0.85f);
                }

                foreach (var part in body.Parts)
                {
                    if (!part || !part.Body || part.Lost)
                    {
                        continue;
                    }

                    // Distance is measured to the closest point of the limb's collider when it has
                    // one, so a large limb nearer the blast is pushed harder.
                    float reach = Vector3.Distance(part.Shape ? part.Shape.ClosestPoint(centre) : part.Body.position, centre);
                    var push = (part.Body.worldCenterOfMass - centre).normalized;
                    float falloff = Mathf.Pow(Mathf.Clamp01(1f - reach / (3.5f * power)), 2f) * (covered ? 0.3f : 1f);
                    // Push fades to zero at 3.5 m per unit of power, and lighter limbs are pushed
                    // faster. At power 1 and reach 0, a 2.5 kg limb gets 1.8; a 1 kg limb would
                    // get about 2.43, but the 2.2 cap holds it there. Masses below 0.3 are treated
                    // as 0.3.
                    float speed = Mathf.Min(2.2f * Mathf.Sqrt(power),
                        1.8f * Mathf.Sqrt(power) * falloff * Mathf.Pow(2.5f / Mathf.Max(0.3f, part.Body.mass), 0.33f));
                    if (speed > 0.01f)
                    {
                        // A quarter of the speed is added upward, so limbs lift as well as fly
                        // outward.
                        part.Body.AddForce(push * speed + Vector3.up * speed * 0.25f, ForceMode.VelocityChange);
                    }
                }

                // Tearing and wounding decide outcomes, so only the host runs them, and only for
                // men in the open.
                if (!client && !covered)
                {
                    Sever(target, centre, power, thrower);
                    BlastWounds(target, centre, distance, power, thrower);
                }
            }

            if (WEBullets.Instance)
            {
                // Fragment count grows with the square root of power: 280 at power 1 and 560 at
                // power 4, with the default setting.
                int count = Mathf.RoundToInt(GrenadeFragments * Mathf.Sqrt(power));
                for (int i = 0; i < count; i++)
                {
                    var dir = UnityEngine.Random.onUnitSphere;
                    // Directions pointing steeply down are folded upward and flattened. For
                    // example, y = -0.8 becomes 0.28 before renormalizing, so few fragments are
                    // spent straight into the ground.
                    if (dir.y < -0.25f)
                    {
                        dir.y = -dir.y * 0.35f;
                    }

                    dir.Normalize();
                    // Each fragment starts 4 cm out along its direction, with random speed and
                    // mass in the given ranges.
                    WEBullets.Instance.Fragment(thrower, centre + dir * 0.04f, dir,
                        UnityEngine.Random.Range(1000f, 1500f), UnityEngine.Random.Range(0.0002f, 0.0012f));
                }
            }
        }

        /// <summary>Is there solid, static ground or wall between the blast and the man?</summary>
        private static bool Covered(Vector3 from, Vector3 to, WESoldierBody target)
        {
            var delta = to - from;
            float length = delta.magnitude;
            // A blast practically at the chest is never considered covered.
            if (length < 0.05f)
            {
                return false;
            }

            int count = Physics.RaycastNonAlloc(from, delta / length, coverHits, length,
                ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = coverHits[i].collider;
                if (!collider)
                {
                    continue;
                }

                // The man's own colliders never shield him.
                if (target && collider.transform.IsChildOf(target.transform))
                {
                    continue;
                }

                var rigidbody = collider.attachedRigidbody;
                // Loose physics objects do not count as cover; static colliders and kinematic ones
                // do.
                if (rigidbody && !rigidbody.isKinematic)
                {
                    continue;
                }

                // Guns, bones and other soldiers' bodies are also excluded, so only world geometry
                // gives cover.
                if (!collider.GetComponentInParent<WEGun>() && !collider.GetComponentInParent<WEBone>() &&
                    !collider.GetComponentInParent<WESoldierBody>())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Kill a man right at the blast, and wound those a little further out.</summary>
        private void BlastWounds(WESoldierBody target, Vector3 centre, float dist, float power, WESoldierBody thrower)
        {
            var body = target.Body;
            // Men already dead, or without a living brain, take no further blast wounds.
            if (!body || body.Dead || !target.Brain || !target.Brain.Alive)
            {
                return;
            }
            if (WESafeZone.Blocks(thrower ? thrower.Brain : null, target.Brain, false))
            {
                return;
            }

            // Radii grow as power^0.6, with power floored at 0.3. Power 1 gives scale 1; power 2
            // gives about 1.52, pushing the instant-kill radius to about 3.79 m.
            float scale = Mathf.Pow(Mathf.Max(0.3f, power), 0.6f);
            if (dist < 2.5f * scale)
            {
                WEHealth.KillNow(target, thrower);
                return;
            }

            int wounds;
            // At scale 1: under 2.5 m kills outright and 2.5 to 4 m deals two wounds. From 4 to
            // 6.5 m, one wound is dealt with a chance that falls linearly; at 5 m it is 1 - 1/2.5
            // = 0.6.
            if (dist < 4f * scale)
            {
                wounds = 2;
            }
            else if (dist < 6.5f * scale && UnityEngine.Random.value < 1f - (dist - 4f * scale) / (2.5f * scale))
            {
                wounds = 1;
            }
            else
            {
                wounds = 0;
            }

            // Stops early once a wound has killed the man.
            for (int i = 0; i < wounds && target.Brain && target.Brain.Alive; i++)
            {
                WEBone nearest = null;
                float best = 1e9f;
                foreach (var part in body.Parts)
                {
                    if (!part || !part.Body || part.Lost)
                    {
                        continue;
                    }

                    // The closest limb is favoured, with up to 0.6 of random jitter on the squared
                    // distance. The head gets a 1.5 penalty, so it is hit only when clearly
                    // nearest.
                    float score = (part.Body.position - centre).sqrMagnitude + UnityEngine.Random.value * 0.6f;
                    if (part.Region == WEBodyPart.Head)
                    {
                        score += 1.5f;
                    }

                    if (score < best)
                    {
                        best = score;
                        nearest = part;
                    }
                }

                if (!nearest)
                {
                    return;
                }

                var dir = (nearest.Body.position - centre).normalized;
                // Each wound is a fixed 600-energy hit at the limb's own centre, aimed away from
                // the blast.
                WEHealth.Hit(thrower, nearest, nearest.Body.position, -dir, dir, 600f, false, true);
            }
        }

        /// <summary>Tear off the limbs nearest the blast, at most two or three.</summary>
        private void Sever(WESoldierBody target, Vector3 centre, float power, WESoldierBody thrower)
        {
            // Nothing is torn off while dismemberment is disabled.
            if (!WEGore.Dismember)
            {
                return;
            }

            var body = target.Body;
            var candidates = new List<KeyValuePair<float, WEBone>>();
            foreach (var part in body.Parts)
            {
                // Only jointed limbs can be torn off; the chest and pelvis never are.
                if (!part || !part.Body || part.Lost || !part.Joint || part == body.Chest || part == body.Pelvis)
                {
                    continue;
                }

                var nearest = part.Shape ? part.Shape.ClosestPoint(centre) : part.Body.position;
                // Strength is 1 at the limb and falls to 0 at WEGore.Reach scaled by power^0.8.
                // The head is 0.12 harder to sever.
                float strength = Mathf.Clamp01(1f - Vector3.Distance(nearest, centre) / (WEGore.Reach * Mathf.Pow(power, 0.8f)));
                bool extremity = part.Region == WEBodyPart.Hand || part.Region == WEBodyPart.Foot ||
                    part.Region == WEBodyPart.Forearm || part.Region == WEBodyPart.Shin;
                if (part.Region == WEBodyPart.Head)
                {
                    strength -= 0.12f;
                }

                // Only limbs above the severing threshold are candidates, each with a chance that
                // grows with its excess strength. Hands, feet, forearms and shins are 1.2 times as
                // likely; other limbs 0.55.
                if (strength > WEGore.Sever &&
                    UnityEngine.Random.value < (strength - WEGore.Sever) * WEGore.Chance * (extremity ? 1.2f : 0.55f))
                {
                    candidates.Add(new KeyValuePair<float, WEBone>(strength, part));
                }
            }

            if (candidates.Count == 0)
            {
                return;
            }

            // Sorted strongest first, so the limbs most exposed to the blast are torn off before
            // the limit is reached.
            candidates.Sort((x, y) => y.Key.CompareTo(x.Key));
            // Power 1.4 or more allows three limbs; anything less allows two.
            int limit = power >= 1.4f ? 3 : 2;
            int torn = 0;
            foreach (var candidate in candidates)
            {
                if (torn >= limit)
                {
                    return;
                }

                // Candidates already lost by the time they are reached are skipped and do not
                // count toward the limit.
                if (!candidate.Value.Lost)
                {
                    TearOff(target, candidate.Value, centre, power, thrower);
                    torn++;
                }
            }
        }

        public static void TearOff(WESoldierBody target, WEBone torn, Vector3 centre, float power, WESoldierBody thrower)
        {
            if (!target || !torn || torn.Lost || !torn.Joint)
            {
                return;
            }

            var body = target.Body;
            // The socket and outward direction are taken before the limb is severed, and the blood
            // spray at the end uses them.
            var socket = torn.transform.TransformPoint(torn.Joint.anchor);
            var away = (torn.Body.worldCenterOfMass - centre).normalized;
            WEDismember.Blast(torn, centre, power);
            body.Sever(torn);
            WEHealth.SeverNet(target, torn, centre, power);
            // LimbLost is only reported while the man is still alive after the sever.
            if (!body.Dead)
            {
                WEHealth.LimbLost(target, torn, thrower);
            }

            WEVfx.Blood(socket, away, away);
        }

        public void TrimDebris(float share)
        {
        }

        private void Awake()
        {
            // The most recently woken hub becomes the shared instance.
            Instance = this;
            // Companion systems are added to this object when missing, so a scene needs only this
            // component.
            if (!GetComponent<WEAudio>()) gameObject.AddComponent<WEAudio>();
            if (!GetComponent<WECasings>()) gameObject.AddComponent<WECasings>();
            if (!GetComponent<WEBullets>()) gameObject.AddComponent<WEBullets>();
            if (!GetComponent<WEFrameGuard>()) gameObject.AddComponent<WEFrameGuard>();
            if (!WEShotFx.Instance) new GameObject("Shot effects").AddComponent<WEShotFx>().transform.SetParent(transform, false);

            // Every man in the world becomes a target: the ones assigned in the Inspector and
            // any the scene carries.
            var found = new List<WESoldierBody>();
            if (SceneTargets != null)
            {
                foreach (var body in SceneTargets)
                {
                    if (body && !found.Contains(body))
                    {
                        found.Add(body);
                    }
                }
            }
            // The scene search is ordered by instance ID, and men already listed in the Inspector
            // are not added twice.
            foreach (var body in UnityEngine.Object.FindObjectsByType<WESoldierBody>(FindObjectsSortMode.InstanceID))
            {
                if (body && !found.Contains(body))
                {
                    found.Add(body);
                }
            }

            // Men without a skeleton are dropped here, since Register would ignore them anyway.
            SceneTargets = found.FindAll(t => t && t.Body).ToArray();
            foreach (var target in SceneTargets)
            {
                Register(target);
            }

            if (targets.Count > 0)
            {
                Body = targets[0].Body;
            }
        }

        private void OnDestroy()
        {
            // Only the hub that still holds the slot clears it, so destroying an older hub leaves
            // a newer one in place.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
