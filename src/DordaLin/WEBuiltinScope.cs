/*
 * Fit places a WEScope just behind the kit's rear lens and attaches this component to it.
 * ChangeZoom rescales that lens's zoom, while the static Magnifying follows the last instance seen
 * live and returns to 1 when that instance stops or is disabled.
 */
using UnityEngine;

namespace DordaLin
{
// A weapon's own sights, wired through the same path as a fitted scope:
// aiming reads Zoom; LateUpdate raises Magnifying once someone is actually looking.
public sealed class WEBuiltinScope : MonoBehaviour
{
public WEGun Rifle;
public WEScope Lens;
public static float Magnifying { get; private set; } = 1f;
static WEBuiltinScope looking;
public bool Live => (bool)Lens && Lens.Live;
public float Zoom => Lens ? Lens.Zoom : 1f;

public static WEBuiltinScope Fit(WEGun rifle)
{
WEWeaponKit k=rifle?rifle.Kit:null;
if(!k||!k.HasOptic)return null;
WEWeaponDef d=rifle.Def;
// Without a weapon definition, the lens starts at 4x zoom with 0.075 eye relief.
float min=d!=null?Mathf.Max(1f,d.MinZoom):4f;
float rel=d!=null&&d.EyeRelief>.01f?d.EyeRelief:.075f;
WEScope s=WEScope.Make(rifle.transform,k.LensRear-Vector3.forward*.004f,rifle,k.LensRear,k.LensFront,k.LensRadius,rel,min,false);
if(!s)return null;
var b=s.gameObject.AddComponent<WEBuiltinScope>();
b.Rifle=rifle;
b.Lens=s;
return b;
}
public void ChangeZoom(float steps)
{
if(!Lens||Rifle==null||Rifle.Def==null)return;
float min=Mathf.Max(1f,Rifle.Def.MinZoom),max=Mathf.Max(min,Rifle.Def.MaxZoom);
// Each step multiplies zoom by 1.2, so two steps from 4 give 5.76, which is then clamped to the
// definition's range.
Lens.Zoom=Mathf.Clamp(Lens.Zoom*Mathf.Pow(1.2f,steps),min,max);
}
void LateUpdate()
{
if(Live){Magnifying=Mathf.Max(1f,Zoom);looking=this;}
else if(looking==this){Magnifying=1f;looking=null;}
}
void OnDisable(){if(looking==this){Magnifying=1f;looking=null;}}
}
}
