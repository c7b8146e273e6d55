/*
 * Shared enums, collision-layer bit constants and plain data structs that other simulation code
 * passes around; nothing here holds logic. Most enums are byte-backed, so each value takes one
 * byte.
 */
namespace ZaltaNia;

/// <summary>
/// None sits first with value 0, so a default ItemId means no item; values follow declaration
/// order, so inserting an entry renumbers every later one.
/// </summary>
public enum ItemId : byte
{
	None,
	Wood,
	Stone,
	MetalOre,
	Hatchet,
	Pickaxe,
	Hammer,
	Wren,
	Deadwood,
	Wolfram,
	Hornet,
	Longwatch,
	Ammo,
	Bow,
	Arrow,
}

/// <summary>Physics collision layer bits.</summary>
public static class Layers
{
	public const uint Terrain = 1u;
	public const uint Props = 2u;
	public const uint Players = 4u;
	public const uint Buildings = 8u;
	public const uint Items = 16u;
	public const uint Water = 32u;
	/// <summary>
	/// Solid is 1|2|8 = 11, so Players, Items and Water are left out.
	/// </summary>
	public const uint Solid = Terrain | Props | Buildings;
	/// <summary>
	/// Interact is 2|8|16 = 26.
	/// </summary>
	public const uint Interact = Props | Buildings | Items;
}

public enum LotKind : byte
{
	Shop,
	Saloon,
	Hotel,
	Cabin,
	Church,
	Barn,
	WaterTower,
	Windmill,
	ClockTower,
	Well,
	Lodge,
	Observatory,
	Lighthouse,
	Warehouse,
	Deck,
	DeckCabin,
	Lantern,
	Pier,
	Sign,
	House,
	Stall,
	Fountain,
	Gate,
	Mill,
	Smithy,
	Stable,
	Ship,
	Boat,
	Crane,
	MineHead,
	Corral,
	Bathhouse,
	Cart,
	Bunting,
	Yard,
	Paving,
	Quay,
	Rail,
}

/// <summary>
/// Each button is a distinct bit, so several combine in one byte, e.g. Jump|Sprint = 3.
/// </summary>
[System.Flags]
public enum MoveButtons : byte
{
	None = 0,
	Jump = 1,
	Sprint = 2,
	Crouch = 4,
	Primary = 8,
	Aim = 16,
	Roll = 32,
}

/// <summary>
/// All eight bits of the byte are used, with Mounted on the top bit, so another flag would need a
/// wider underlying type.
/// </summary>
[System.Flags]
public enum MoveFlags : byte
{
	None = 0,
	OnFloor = 1,
	Crouched = 2,
	Sliding = 4,
	Mantling = 8,
	JumpHeld = 16,
	CrouchHeld = 32,
	Sprinting = 64,
	Mounted = 128,
}

public enum PieceType : byte
{
	Foundation,
	Wall,
	Doorway,
	Door,
	Floor,
	Roof,
	Chest,
}

/// <summary>
/// A default Placement has Ok false and Reason null.
/// </summary>
public struct Placement
{
	public bool Ok;
	public string Reason;
	public PieceType Type;
	public Godot.Vector3 Pos;
	public int Rot;
}

public enum PlayerRole
{
	Local,
	Remote,
	ServerSim,
}

public enum PropKind : byte
{
	Tree,
	Bush,
	Rock,
	Ore,
	Cactus,
	Monolith,
	SnowTree,
	DryBush,
	BroadTree,
	GiantTree,
	DryRock,
}

/// <summary>
/// One placed prop, stored by value. Trees, stones and ore can be gathered; bushes stand no
/// collider, everything else does.
/// </summary>
public struct PropInstance
{
	public PropKind Kind;
	public Godot.Vector3 Pos;
	public float Yaw;
	public float Scale;
	public readonly bool IsTree => Kind is PropKind.Tree or PropKind.SnowTree or PropKind.BroadTree or PropKind.GiantTree;
	public readonly bool Solid => Kind is not (PropKind.Bush or PropKind.DryBush);
	public readonly bool Gatherable => IsTree || Kind is PropKind.Rock or PropKind.DryRock or PropKind.Ore;
}

public struct RiverHit
{
	public River River;
	public int Index;
	public float T;
	public float Dist;
	public float Surface;
	public float HalfWidth;
	public float Depth;
	public float Top;
	public Godot.Vector2 Dir;
	public float Fall;
}

public enum ScorpionKind : byte
{
	Worker,
	Soldier,
	Queen,
	Pale,
}

public enum ScorpionLoad : byte
{
	None,
	Egg,
	Bone,
	Cactus,
	Rock,
	Resin,
	Lizard,
}

/// <summary>
/// None is the default value 0.
/// </summary>
public enum SessionMode { None, DedicatedServer, Host, Client }

/// <summary>What a witch-city statue is (Statue.Kind is an int): 0 a petrified goblin, 2 a dragon.</summary>
public static class StatueKind
{
	public const int Goblin = 0, Dragon = 2;
}

public enum ToolKind : byte
{
	None,
	Hatchet,
	Pickaxe,
	Hammer,
	Gun,
}

public enum TownKind : byte
{
	South,
	North,
	Summit,
	Desert,
	Lake,
}

public enum Weather : byte
{
	Clear,
	Overcast,
	Rain,
}

public enum WolfAct
{
	Trot,
	Stand,
	Alert,
	Sit,
	Sleep,
}
