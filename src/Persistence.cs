/*
 * Save records with public get/set properties. NodeSave keeps a long key, hit points and a respawn
 * countdown. PieceSave keeps a world object's id, type, position, rotation, state and owner.
 */
using System;
using Godot;

namespace ZaltaNia;

public sealed class NodeSave
{
	public long Key { get; set; }
	public float Hp { get; set; }
	public double RespawnIn { get; set; }
}

public sealed class PieceSave
{
	public long Id { get; set; }
	public int Type { get; set; }
	public float X { get; set; }
	public float Y { get; set; }
	public float Z { get; set; }
	public int Rot { get; set; }
	public int State { get; set; }
	public long Owner { get; set; }
}
