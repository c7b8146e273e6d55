/*
 * Pairs an item id with a count. A stack is empty when the id is None or the count is zero or
 * less.
 */
namespace ZaltaNia;

/// <summary>An amount of one item, as held in a slot.</summary>
public struct ItemStack
{
    public ItemId Id;
    public int Count;

    public static readonly ItemStack Empty;

    public bool IsEmpty => Id == ItemId.None || Count <= 0;

    public ItemStack(ItemId id, int count)
    {
        Id = id;
        Count = count;
    }
}
