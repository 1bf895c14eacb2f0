/*
 * A WEVehicle with Shooter and Gunner constants, a default flag mount and zero flag length; its
 * overrides are empty and Model yields no wheels or steering.
 */
using UnityEngine;
namespace DordaLin
{
public sealed class WEBuggy : WEVehicle
{
public const int Shooter=1,Gunner=4;
protected override Vector3 FlagMount=>default;
protected override float FlagLength=>0f;
protected override void Describe(){}
protected override void Colliders(){}
protected override void Model(out Transform[] wheelModels,out Transform steering){wheelModels=null;steering=null;}
}}
