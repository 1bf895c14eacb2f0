using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DordaLin
{
// Shell casings and spent magazines. Every piece is one mesh and one material, and every
// settled piece waits in a bucket drawn by DrawMeshInstanced.
// Only the few still in the air are actual bodies.
[DisallowMultipleComponent]
public sealed class WECasings : MonoBehaviour
{
public float SettleAfter=6f;
[Range(32,600)] public int ActiveLimit=60;
[Range(1000,60000)] public int SettledLimit=3000;
public Color Brass=new Color(.78f,.57f,.24f);

public static WECasings Instance{get;set;}
public int Settled=>settled;
public int Flying=>flying.Count;
readonly List<Flyer> flying=new List<Flyer>();
readonly List<Batch> batches=new List<Batch>();
readonly Queue<GameObject> mags=new Queue<GameObject>(), pool=new Queue<GameObject>();
int settled;
const int MaxMagazines=24;
/// <summary>
/// DrawMeshInstanced takes at most 1023 instances per call, so larger batches are drawn in chunks
/// of this size.
/// </summary>
readonly Matrix4x4[] buffer=new Matrix4x4[1023];

/// <summary>
/// The first instance stays as Instance.
/// </summary>
void Awake(){if(!Instance)Instance=this;}
void OnDestroy(){if(Instance==this)Instance=null;}

// A brass case leaves the port with the muzzle's own spin on it.
public void Eject(Vector3 port,Transform rifle,Vector3 inherit){Eject(port,rifle,inherit,null);}
public void Eject(Vector3 port,Transform weapon,Vector3 inherit,WEWeaponDef def)
{
// The weapon's own shell if it has one, else the default one.
if(!WEArsenal.ShellFor(def,out Mesh mesh,out Material mat,out Vector3 scale)
&&!WEArsenal.DefaultShell(def,out mesh,out mat,out scale))return;
Launch(port,weapon,inherit,mesh,mat,scale);
}

// The link that just ran off a belt. Same flight, same resting.
public void EjectLink(Vector3 port,Transform weapon,Vector3 inherit,WEWeaponDef def,
Mesh mesh,Material material)
{
if(!mesh||!material)return;
// DrawMeshInstanced needs instancing enabled on the material.
material.enableInstancing=true;
Launch(port,weapon,inherit,mesh,material,Vector3.one);
}

void Launch(Vector3 port,Transform weapon,Vector3 inherit,Mesh mesh,Material mat,Vector3 scale)
{
// Batch mode spawns nothing.
if(Application.isBatchMode||!weapon)return;
// Over the limit, the oldest flyer (index 0, since launches append) is frozen where it is, even
// mid-air.
if(flying.Count>=ActiveLimit)Settle(0);
GameObject o=pool.Count>0?pool.Dequeue():Make();
o.transform.SetPositionAndRotation(port,weapon.rotation*Quaternion.Euler(0,90,
Random.Range(-20f,20f)));
o.transform.localScale=scale;
o.GetComponent<MeshFilter>().sharedMesh=mesh;
o.GetComponent<MeshRenderer>().sharedMaterial=mat;
var bc=o.GetComponent<BoxCollider>();
// Pooled objects carry a different mesh on each launch, so the box is refitted every time.
bc.size=mesh.bounds.size;bc.center=mesh.bounds.center;
o.SetActive(true);
var b=o.GetComponent<Rigidbody>();
b.velocity=inherit+weapon.right*Random.Range(1.8f,2.7f)+weapon.up*Random.Range(.7f,1.4f)
-weapon.forward*Random.Range(0f,.4f);
b.angularVelocity=Random.insideUnitSphere*25f;
flying.Add(new Flyer{Body=b,Mesh=mesh,Mat=mat,Scale=scale,Born=Time.time});
}

GameObject Make()
{
var o=new GameObject("WE casing");
// The Ignore Raycast layer keeps casings out of default raycasts.
o.transform.SetParent(transform,false);o.layer=LayerMask.NameToLayer("Ignore Raycast");
o.AddComponent<MeshFilter>();
o.AddComponent<MeshRenderer>().shadowCastingMode=ShadowCastingMode.Off;
o.AddComponent<BoxCollider>();
var b=o.AddComponent<Rigidbody>();
b.mass=.012f;b.drag=.1f;b.angularDrag=.4f;b.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
return o;
}

void Settle(int i)
{
var f=flying[i];flying.RemoveAt(i);
// A body destroyed elsewhere is dropped without a batch entry.
if(!f.Body)return;
var t=f.Body.transform;
Batch into=null;
// Batches are keyed by mesh and material only. Scale is baked into each matrix, so different
// scales share a batch.
foreach(var x in batches)if(x.Mesh==f.Mesh&&x.Mat==f.Mat){into=x;break;}
if(into==null){into=new Batch{Mesh=f.Mesh,Mat=f.Mat};batches.Add(into);}
into.Items.Add(Matrix4x4.TRS(t.position,t.rotation,f.Scale));
settled++;
f.Body.gameObject.SetActive(false);pool.Enqueue(f.Body.gameObject);
while(settled>SettledLimit)Trim(.1f);
}

void Update()
{
// Backwards, because Settle and RemoveAt delete index i. A piece settles at SettleAfter seconds,
// or after 1.2 s once its body sleeps.
for(int i=flying.Count-1;i>=0;i--)
{
Flyer f=flying[i];
if(!f.Body)flying.RemoveAt(i);
else if(Time.time-f.Born>SettleAfter||(Time.time-f.Born>1.2f&&f.Body.IsSleeping()))Settle(i);
}
foreach(Batch bt in batches)
{
// A batch whose mesh or material is gone is skipped, but its items still count in settled.
if(!bt.Mat||!bt.Mesh)continue;
for(int i=0;i<bt.Items.Count;i+=buffer.Length)
{
int n=Mathf.Min(buffer.Length,bt.Items.Count-i);
bt.Items.CopyTo(i,buffer,0,n);
Graphics.DrawMeshInstanced(bt.Mesh,0,bt.Mat,buffer,n,null,ShadowCastingMode.Off,false);
}
}
}

// A spent magazine leaves with its own real geometry, gets a box collider and its
// own bounded pile. Unlike a brass link it is a solid object on a map.
public void DropMagazine(Transform magazine,Vector3 inherit,WESkeleton owner=null,AudioClip landing=null)
{
if(Application.isBatchMode||!magazine)return;
var src=magazine.gameObject;
var o=Object.Instantiate(src,magazine.position,magazine.rotation);
o.name="WE empty magazine";
o.transform.localScale=magazine.lossyScale;
// Strip everything but the shape.
foreach(var c in o.GetComponentsInChildren<Component>(true))
if(!(c is Transform||c is MeshFilter||c is MeshRenderer))Object.Destroy(c);
o.SetActive(true);
o.layer=LayerMask.NameToLayer("Ignore Raycast");
var mr=o.GetComponentInChildren<Renderer>();
var box=o.AddComponent<BoxCollider>();
if(mr)
{
var mf=mr.GetComponent<MeshFilter>();
// Mesh bounds fit only when the renderer sits on the root; otherwise an 8 cm cube is used.
if(mf&&mf.sharedMesh&&mr.transform==o.transform)
{box.center=mf.sharedMesh.bounds.center;box.size=mf.sharedMesh.bounds.size;}
else box.size=Vector3.one*0.08f;
}
var rb=o.AddComponent<Rigidbody>();
rb.mass=0.35f;
rb.velocity=inherit+Vector3.down*0.5f;
rb.angularVelocity=Random.insideUnitSphere*3f;
StartCoroutine(Freeze(rb,landing));
mags.Enqueue(o);
// Only 24 magazines are kept, and the oldest are destroyed first.
while(mags.Count>MaxMagazines){var old=mags.Dequeue();if(old)Destroy(old);}
}

IEnumerator Freeze(Rigidbody rb,AudioClip landing)
{
// The landing sounds when the magazine stops falling; after SettleAfter seconds the physics is
// removed, leaving a static mesh.
float t=0f;
while(landing&&rb&&t<SettleAfter&&(t<.1f||rb.velocity.y<-.5f)){t+=Time.deltaTime;yield return null;}
if(landing&&rb&&t<SettleAfter&&WEAudio.Instance)WEAudio.Instance.Foley(rb.position,landing,.8f,20f);
yield return new WaitForSeconds(SettleAfter-t);
if(!rb)yield break;
var col=rb.GetComponent<Collider>();
Destroy(rb);
if(col)Destroy(col);
}

public void Trim(float share)
{
foreach(Batch b in batches)
{
// Items are appended in settle order, so this drops the oldest first. Ceil removes at least one
// from any non-empty batch: 3000 items at .1 lose 300.
int n=Mathf.Min(b.Items.Count,Mathf.CeilToInt(b.Items.Count*Mathf.Clamp01(share)));
b.Items.RemoveRange(0,n);settled-=n;
}
}

public void Clear()
{
foreach(var f in flying)if(f.Body){f.Body.gameObject.SetActive(false);pool.Enqueue(f.Body.gameObject);}
flying.Clear();
foreach(Batch b in batches)b.Items.Clear();
settled=0;
while(mags.Count>0){var o=mags.Dequeue();if(o)Destroy(o);}
}

sealed class Flyer{public Rigidbody Body;public Mesh Mesh;public Material Mat;public Vector3 Scale;public float Born;}
sealed class Batch{public Mesh Mesh;public Material Mat;public readonly List<Matrix4x4> Items=new List<Matrix4x4>();}
}
}
