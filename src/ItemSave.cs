/*
 * A plain settable record of one dropped world item for the save: its id, its item type as an int,
 * its count and its position.
 */
namespace ZaltaNia;

/// <summary>One item lying in the world, as it is written to the save.</summary>
public sealed class ItemSave
{
    public long Id { get; set; }
    public int Item { get; set; }
    public int Count { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
