/*
 * A WEVehicle with a Gunner constant; its overrides are empty and Model yields no wheels or
 * steering.
 */
using UnityEngine;
namespace DordaLin
{
public sealed class WEBtr : WEVehicle
{
public const int Gunner=2;
protected override void Describe(){}
protected override void Update(){}
protected override void Colliders(){}
protected override void Model(out Transform[] wheelModels,out Transform steering){wheelModels=null;steering=null;}
}}
