/*
 * Keeps a per-item texture cache, keyed by item id, for the icons shown in inventory slots.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>Top-down icons of the items and resources, for the inventory slots.</summary>
public static partial class ItemIcons
{
    private static readonly Dictionary<ItemId, Texture2D> _cache = new();

    /// <summary>The item's icon, or null where none is made (callers then draw its colour and short name).</summary>
    public static Texture2D Get(ItemId id) => _cache.GetValueOrDefault(id);
}
