/*
 * Holds plain town data for the terrain: each Town keeps its centre, heading, flat radius and
 * falloff rim for ground height, and owns lists of its lots and streets. InCore tests a point
 * against a round patch and a strip turned to the heading. Reach gives the flat radius plus the
 * rim. Lot.Solid sorts lots into blocking and pass-through by kind.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// One built lot in a town. Paving rides in here too.
/// </summary>
public sealed class Lot
{
    public LotKind Kind;
    public Vector2 Pos;             // world XZ
    public float Yaw;
    public float W, D, Y;           // yard: width, depth, height of its floor
    public int Seed;
    public int Tall;
    public string Trade = "";       // the shop's trade

    /// <summary>Lanterns, signs, bunting, paving, ships and boats are passed through; every other lot
    /// is solid.</summary>
    public bool Solid => Kind != LotKind.Lantern && Kind != LotKind.Sign && Kind != LotKind.Bunting
        && Kind != LotKind.Paving && Kind != LotKind.Ship && Kind != LotKind.Boat;
}

/// <summary>One road through a town, sketched as a line. Its width is the Half width and its extent is A to B.</summary>
public sealed class Street
{
    public Vector2 A, B;            // world XZ
    public float Half;              // half width in metres
}

/// <summary>
/// What the planner hands the terrain. Enough for height at any X/Z, no more.
/// </summary>
public sealed class Town
{
    public TownKind Kind;
    public Vector2 C;               // world XZ, single center for height field
    public Vector2 Dir;             // unit vector, the main street's head
    public float Y;
    public float Flat;              // radius of the ground held at one height
    /// <summary>
    /// Left unchanged, Reach is Flat + 140, so Flat 60 gives a reach of 200.
    /// </summary>
    public float Blend = 140f;      // falls off to nothing beyond Flat (see Reach)
    public bool Large;
    public string Name = "";

    // The core, given in the town's own frame. Along the street head it is a strip running
    // CoreAlong each way, across it CoreAcross; CoreRound adds a circle around the centre. Zero
    // CoreAlong means no strip.
    public float CoreAlong, CoreAcross, CoreRound;

    /// <summary>
    /// Readonly fixes only the list reference; lots and streets are still added to these same
    /// lists.
    /// </summary>
    public readonly List<Lot> Lots = new();
    public readonly List<Street> Streets = new();    // the planned roads the world is built along

    /// <summary>True over the strip or the round finish.</summary>
    public bool InCore(float x, float z)
    {
        float dx = x - C.X, dz = z - C.Y;
        // Squared distances skip a square root; a point exactly on the circle counts as outside.
        if (CoreRound > 0 && dx * dx + dz * dz < CoreRound * CoreRound)
        {
            return true;
        }
        // The two dot products give the offset along Dir and across it, which holds only while Dir
        // is unit length. With Dir (1,0), offset (30,5), CoreAlong 40 and CoreAcross 10: 30 < 40
        // and 5 < 10, so the point is in the core.
        return CoreAlong > 0
            && Mathf.Abs(dx * Dir.X + dz * Dir.Y) < CoreAlong
            && Mathf.Abs(-dx * Dir.Y + dz * Dir.X) < CoreAcross;
    }

    /// <summary>How far the town reaches out along the ground: the flat out to its edge and the rim it
    /// falls away over.</summary>
    public float Reach => Flat + Blend;
}
