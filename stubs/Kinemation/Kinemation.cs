// Stand-in for the KINEMATION FPS Animation Pack, Procedural Recoil Animation System and
// KAnimationCore that WEKinView and WEFpsFeel call: the members they use, holding their state.
// The pack's rig prefab is not in this repository, so the rig itself is never loaded here.
using System.Collections.Generic;
using UnityEngine;
using KINEMATION.FPSAnimationPack.Scripts.Camera;
using KINEMATION.FPSAnimationPack.Scripts.Sounds;
using KINEMATION.FPSAnimationPack.Scripts.Weapon;
using KINEMATION.ProceduralRecoilAnimationSystem.Runtime;

namespace KINEMATION.Shared.KAnimationCore.Runtime.Core
{
    public struct VectorSpring
    {
        public Vector3 speed, damping, stiffness, scale;
    }

    public struct VectorSpringState
    {
        public Vector3 velocity;
        public void Reset() { velocity = Vector3.zero; }
    }

    public static class KSpringMath
    {
        // A damped spring per axis: stiffness pulls toward the scaled target, damping slows it.
        public static Vector3 VectorSpringInterp(Vector3 current, ref Vector3 target, VectorSpring spring, ref VectorSpringState state, float deltaTime)
        {
            Vector3 result = current, v = state.velocity;
            for (int i = 0; i < 3; i++)
            {
                float w = spring.speed[i] * 2f * Mathf.PI;
                float k = spring.stiffness[i] * w * w;
                float c = 2f * spring.damping[i] * w;
                v[i] += (k * (target[i] * spring.scale[i] - current[i]) - c * v[i]) * deltaTime;
                result[i] = current[i] + v[i] * deltaTime;
            }
            state.velocity = v;
            return result;
        }
    }
}

namespace KINEMATION.ProceduralRecoilAnimationSystem.Runtime
{
    public enum FireMode { Semi, Burst, Auto }

    public class RecoilAnimData : ScriptableObject { }

    public class RecoilAnimation : MonoBehaviour
    {
        public bool isAiming;
        internal int shots;
        internal float lastShot = -1f;

        public void Init(RecoilAnimData data, float fireRate, FireMode fireMode) { shots = 0; }

        public void Play()
        {
            shots++;
            lastShot = Time.time;
        }
    }
}

namespace KINEMATION.FPSAnimationPack.Scripts.Camera
{
    public class FPSCameraShake : ScriptableObject { }

    public class FPSCameraAnimator : MonoBehaviour
    {
        internal FPSCameraShake lastShake;
        public void PlayCameraShake(FPSCameraShake shake) { lastShake = shake; }
    }
}

namespace KINEMATION.FPSAnimationPack.Scripts.Sounds
{
    public class FPSPlayerSound : MonoBehaviour
    {
        internal bool aimSoundAiming;
        public void PlayAimSound(bool isAiming) { aimSoundAiming = isAiming; }
    }
}

namespace KINEMATION.FPSAnimationPack.Scripts.Weapon
{
    public class FPSWeaponSettings : ScriptableObject
    {
        public RecoilAnimData recoilAnimData;
        public float fireRate = 600f;
        public int ammo = 30;
        public FPSCameraShake cameraShake;
        public bool useFireClip;
        public bool hasFireOut;
        public Vector3 aimPointOffset;
    }

    public class FPSWeapon : MonoBehaviour
    {
        public FPSWeaponSettings weaponSettings;
        public Transform aimPoint;
        int _activeAmmo;
        bool _isReloading;
        Animator characterAnimator;
        Animator weaponAnimator;
        FPSCameraAnimator cameraAnimator;

        public void OnReload()
        {
            if (weaponSettings == null || _activeAmmo >= weaponSettings.ammo) return;
            _isReloading = true;
            _activeAmmo = weaponSettings.ammo;
        }
    }
}

namespace KINEMATION.FPSAnimationPack.Scripts.Player
{
    public class IkMotion : ScriptableObject { }

    public class FPSPlayerSettings : ScriptableObject
    {
        public IkMotion aimingMotion;
        public float aimSpeed = 1f;
    }

    // The pack's animation job; the motion it plays is kept.
    public struct FPSPlayerJob
    {
        internal IkMotion motion;
        public void PlayIkMotion(IkMotion motion) { this.motion = motion; }
    }

    public class FPSPlayer : MonoBehaviour
    {
        public FPSPlayerSettings playerSettings;
        bool _isAiming;
        Vector2 _moveInput;
        bool _bSprinting;
        bool _bTacSprinting;
        Vector2 _lookInput;
        int _activeWeaponIndex;
        List<FPSWeapon> _prefabComponents = new List<FPSWeapon>();
        List<FPSWeapon> _weapons = new List<FPSWeapon>();
        FPSPlayerJob _job;
        RecoilAnimation _recoilAnimation;
        FPSPlayerSound _playerSound;

        // Shows the weapon at _activeWeaponIndex and hides the others.
        void EquipWeapon(bool fast, bool first)
        {
            for (int i = 0; i < _weapons.Count; i++)
                if (_weapons[i]) _weapons[i].gameObject.SetActive(i == _activeWeaponIndex);
        }
    }
}
