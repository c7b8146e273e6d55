/*
 * Holds the fixed weapon table and each gun's stats. Of finds a gun by ItemId through a dictionary
 * built from All on the first call, and DamageAt scales a gun's Damage by distance using its
 * falloff fields.
 */
using Godot;

namespace ZaltaNia;

/// <summary>Weapon definition: damage, fire rate, spread, recoil, sound and falloff values per gun.</summary>
public sealed class GunDef
{
	/// <summary>
	/// Of indexes this table by Id, so each Id should appear once here.
	/// </summary>
	public static readonly GunDef[] All = new GunDef[]
	{
		// Pocket round: light, fast, weak on distance.
		new GunDef { Id = ItemId.Wren, Name = "Wren", Damage = 24, Rpm = 420, Mag = 12, Auto = false, Reload = 1.4f,
			Spread = 0.30f, SpreadGrow = 0.30f, SpreadMax = 2.0f, Kick = 1.0f, AimFov = 70, Pitch = 1.35f, Boom = 0.6f, Crack = 1.0f, Tail = 0.09f,
			Size = new Vector3(0.035f, 0.13f, 0.20f), HeadMult = 2.0f, FalloffStart = 30, FalloffEnd = 80,   FalloffMin = 0.70f, MovePenalty = 0.60f },
		// Heavy hitter, slow rhythm, big spread growth while firing.
		new GunDef { Id = ItemId.Deadwood, Name = "Deadwood", Damage = 65, Rpm = 140, Mag = 6, Auto = false, Reload = 2.3f,
			Spread = 0.20f, SpreadGrow = 1.20f, SpreadMax = 3.5f, Kick = 3.8f, AimFov = 68, Pitch = 0.8f, Boom = 1.25f, Crack = 1.1f, Tail = 0.20f,
			Size = new Vector3(0.04f, 0.15f, 0.30f), HeadMult = 2.2f, FalloffStart = 40, FalloffEnd = 100,  FalloffMin = 0.75f, MovePenalty = 1.00f },
		// Primary battle rifle, ~600 RPM.
		new GunDef { Id = ItemId.Wolfram, Name = "Wolfram", Damage = 30, Rpm = 600, Mag = 30, Auto = true, Reload = 2.4f,
			Spread = 0.20f, SpreadGrow = 0.20f, SpreadMax = 2.8f, Kick = 0.85f, AimFov = 62, Pitch = 1.0f, Boom = 1.0f, Crack = 1.2f, Tail = 0.14f,
			Size = new Vector3(0.05f, 0.20f, 0.78f), HeadMult = 2.2f, FalloffStart = 60, FalloffEnd = 150,  FalloffMin = 0.85f, MovePenalty = 1.40f },
		// Carbine cousin: higher cyclic rate, lower per-shot spread growth than Wolfram.
		new GunDef { Id = ItemId.Hornet, Name = "Hornet", Damage = 19, Rpm = 900, Mag = 30, Auto = true, Reload = 1.9f,
			Spread = 0.70f, SpreadGrow = 0.10f, SpreadMax = 2.6f, Kick = 0.50f, AimFov = 68, Pitch = 1.5f, Boom = 0.55f, Crack = 0.9f, Tail = 0.07f,
			Size = new Vector3(0.05f, 0.20f, 0.48f), HeadMult = 1.8f, FalloffStart = 25, FalloffEnd = 60,   FalloffMin = 0.60f, MovePenalty = 0.50f },
		// Scoped rifle, very slow rate of fire.
		new GunDef { Id = ItemId.Longwatch, Name = "Longwatch", Damage = 90, Rpm = 40, Mag = 5, Auto = false, Reload = 3.0f,
			Spread = 0.02f, SpreadGrow = 0.00f, SpreadMax = 0.02f, HipPenalty = 4.5f, Kick = 5.5f, AimFov = 15, Scope = true, Pitch = 0.6f, Boom = 1.5f, Crack = 1.3f, Tail = 0.32f,
			Size = new Vector3(0.05f, 0.18f, 1.15f), HeadMult = 2.5f, MovePenalty = 2.50f },
	};

	/// <summary>
	/// Filled from All on the first Of call.
	/// </summary>
	private static System.Collections.Generic.Dictionary<ItemId, GunDef> _by;

	/// <summary>
	/// E.g. Wolfram (30 damage, falloff 60 to 150, min 0.85): at 105 m t = 0.5, so 30 * 0.925 =
	/// 27.75. At 150 m or more it gives 25.5.
	/// </summary>
	public float DamageAt(float metres)
	{
		// Longwatch leaves both falloff fields at 0, so this returns its full 90 at any distance.
		if (FalloffEnd <= FalloffStart || metres <= FalloffStart) return Damage;
		return Damage * Mathf.Lerp(1f, FalloffMin,
			Mathf.Clamp((metres - FalloffStart) / (FalloffEnd - FalloffStart), 0f, 1f));
	}

	public static GunDef Of(ItemId id)
	{
		// If two entries share an Id, the later one wins.
		if (_by == null) { _by = new(); foreach (var d in All) _by[d.Id] = d; }
		// Returns null for an id with no gun in the table.
		return _by.TryGetValue(id, out var r) ? r : null;
	}

	public ItemId Id;
	public string Name = "";
	public int Damage, Rpm, Mag;
	public bool Auto;
	public float Reload;
	/// <summary>Base spread and its growth per shot, capped at SpreadMax.</summary>
	public float Spread;
	public float SpreadGrow;
	public float SpreadMax;
	/// <summary>Extra spread while not aiming.</summary>
	public float HipPenalty;
	/// <summary>Recoil per shot.</summary>
	public float Kick;
	public float AimFov;
	public bool Scope;
	public float Pitch = 1f, Boom = 1f, Crack = 1f, Tail = .12f;
	/// <summary>Damage multiplier on a head hit.</summary>
	public float HeadMult = 2f;
	/// <summary>No damage falloff inside FalloffStart; linear to FalloffMin at FalloffEnd. Set start=end=0 for flat damage.</summary>
	public float FalloffStart = 0f, FalloffEnd = 0f;
	/// <summary>
	/// With the default of 1, damage stays flat even when a falloff range is set.
	/// </summary>
	public float FalloffMin = 1f;
	/// <summary>Movement penalty while this weapon is held; larger on heavier guns.</summary>
	public float MovePenalty = 1f;
	public Vector3 Size;
}
