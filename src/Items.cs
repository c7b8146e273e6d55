/*
 * Maps each item id to one fixed definition, built once in a static table, and answers lookups
 * against it. Get returns null for any id without an entry. The name and tool helpers turn that
 * null into "?" and ToolKind.None, so callers can ask about ItemId.None or an unknown id without
 * checking first.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>The definition of every item: its name, how many fit in a stack, the tool it
/// acts as, its colour and its short label.</summary>
public static class Items
{
    /// <summary>
    /// A stack size of 1000 marks bulk resources and ammunition, while 1 marks tools and weapons,
    /// which never stack. Each key is the same id as its definition's first argument.
    /// </summary>
    private static readonly Dictionary<ItemId, ItemDef> _defs = new()
    {
        [ItemId.Wood] = new ItemDef(ItemId.Wood, "Wood", 1000, ToolKind.None, new Color(0.55f, 0.38f, 0.2f, 1f), "WD"),
        [ItemId.Stone] = new ItemDef(ItemId.Stone, "Stone", 1000, ToolKind.None, new Color(0.55f, 0.55f, 0.52f, 1f), "ST"),
        [ItemId.MetalOre] = new ItemDef(ItemId.MetalOre, "Metal Ore", 1000, ToolKind.None, new Color(0.78f, 0.5f, 0.26f, 1f), "ORE"),
        [ItemId.Hatchet] = new ItemDef(ItemId.Hatchet, "Hatchet", 1, ToolKind.Hatchet, new Color(0.75f, 0.75f, 0.8f, 1f), "AXE"),
        [ItemId.Pickaxe] = new ItemDef(ItemId.Pickaxe, "Pickaxe", 1, ToolKind.Pickaxe, new Color(0.65f, 0.7f, 0.8f, 1f), "PCK"),
        [ItemId.Hammer] = new ItemDef(ItemId.Hammer, "Building Hammer", 1, ToolKind.Hammer, new Color(0.85f, 0.7f, 0.35f, 1f), "HMR"),
        [ItemId.Wren] = new ItemDef(ItemId.Wren, "Wren", 1, ToolKind.Gun, new Color(0.35f, 0.37f, 0.42f, 1f), "WRN"),
        [ItemId.Deadwood] = new ItemDef(ItemId.Deadwood, "Deadwood", 1, ToolKind.Gun, new Color(0.55f, 0.57f, 0.62f, 1f), "DWD"),
        [ItemId.Wolfram] = new ItemDef(ItemId.Wolfram, "Wolfram", 1, ToolKind.Gun, new Color(0.3f, 0.32f, 0.36f, 1f), "WLF"),
        [ItemId.Hornet] = new ItemDef(ItemId.Hornet, "Hornet", 1, ToolKind.Gun, new Color(0.28f, 0.3f, 0.34f, 1f), "HRN"),
        [ItemId.Longwatch] = new ItemDef(ItemId.Longwatch, "Longwatch", 1, ToolKind.Gun, new Color(0.45f, 0.33f, 0.22f, 1f), "LNG"),
        [ItemId.Ammo] = new ItemDef(ItemId.Ammo, "Rounds", 1000, ToolKind.None, new Color(0.78f, 0.62f, 0.25f, 1f), "RND"),
        [ItemId.Bow] = new ItemDef(ItemId.Bow, "Longbow", 1, ToolKind.Gun, new Color(0.5f, 0.34f, 0.2f, 1f), "BOW"),
        [ItemId.Arrow] = new ItemDef(ItemId.Arrow, "Arrows", 1000, ToolKind.None, new Color(0.72f, 0.62f, 0.45f, 1f), "ARW"),
    };

    public static ItemDef Get(ItemId id)
    {
        // TryGetValue is used instead of the indexer, so a missing id yields null rather than
        // throwing.
        if (!_defs.TryGetValue(id, out var def)) return null;
        return def;
    }

    /// <summary>
    /// Unknown ids read as "?". For example, NameOf(ItemId.None) gives "?" because None has no
    /// entry.
    /// </summary>
    public static string NameOf(ItemId id) => Get(id)?.Name ?? "?";

    /// <summary>
    /// Falls back to ToolKind.None, the same kind the resource entries carry, so an unknown id
    /// behaves like a plain item.
    /// </summary>
    public static ToolKind ToolOf(ItemId id) => Get(id)?.Tool ?? ToolKind.None;
}
