/*
 * Closed value sets for biomes, bow elements, goblin activities and carried items; BowElement and
 * GoblinCarry use None as their zero default.
 */
namespace ZaltaNia;

public enum Biome : byte { Meadow, Forest, Rocky, Water, Desert, Snow }

public enum BowElement : byte { None, Fire, Ice, Electric, Magic }


public enum GoblinAct { Walk, Stand, Stir, Sit, Sleep, Drum, Hatchet }

public enum GoblinCarry
{
	None, MoneyBag, BigSack, PotInHands, Basket, FishStick, Torch, Barrel,
	BoneClub, Buckets, Spear, Ladle, Barrow, GoldPot, BigMushroom, Jug, Drumsticks, Hammer, Bundle
}
