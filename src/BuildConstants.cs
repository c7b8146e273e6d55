/*
 * Holds the grid cell size, wall height and placement reach shared by the building code, and one
 * name, wood and stone cost and hint record per piece type.
 */
using System;
using Godot;

namespace ZaltaNia;

public sealed record BuildDef(PieceType Type, string Name, int Wood, int Stone, string Hint);

public static class BuildDefs
{
    public const float Cell = 3.0f;
    public const float WallHeight = 3.0f;
    public const float PlaceRange = 7.0f;

    public static readonly BuildDef[] All =
    {
        new(PieceType.Foundation, "Foundation", 50, 0, "Snaps to a 3 m grid on the ground, or next to another foundation."),
        new(PieceType.Wall,       "Wall",       30, 0, "Snaps to the edge of a foundation or floor."),
        new(PieceType.Doorway,    "Doorway",    30, 0, "A wall with an opening. Fit a door into it."),
        new(PieceType.Door,       "Door",       20, 0, "Snaps into a doorway. Press E to open and close."),
        new(PieceType.Floor,      "Floor",      30, 0, "Snaps on top of walls, or next to another floor/foundation."),
        new(PieceType.Roof,       "Roof",       30, 0, "Sloped piece on top of walls. R rotates."),
        new(PieceType.Chest,      "Chest",      30, 10, "Storage box (12 slots). Place on any flat surface. E to open."),
    };

    /// <summary>
    /// Indexes All by the enum's byte value, so the array order must follow PieceType's numbering;
    /// a value past the last entry throws IndexOutOfRangeException.
    /// </summary>
    public static BuildDef Get(PieceType t) => All[(byte)t];
}
