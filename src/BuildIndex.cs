/*
 * Keeps every placed building piece in several lookups at once and uses them to work out where a
 * new piece would go and whether it may. Add and Remove must each be called once per piece so the
 * id map, slot-key map, per-cell slab and edge lists and the doorway and chest lists stay in step.
 * Slot keys combine a grid cell, an edge axis and a height rounded to quarter metres, so pieces
 * match by slot rather than exact position. Compute reads these lookups plus terrain height to
 * return a snapped preview with either Ok set or a refusal reason.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed class BuildPiece
{
    public long Id;
    public PieceType Type;
    public Vector3 Pos;
    public int Rot;
    public int State;
    public long OwnerKey;

    /// <summary>
    /// Roofs count as slabs for occupancy, but IsSupportSlab leaves them out, so walls and floors
    /// never snap onto a roof.
    /// </summary>
    public bool IsSlab => Type is PieceType.Foundation or PieceType.Floor or PieceType.Roof;
    public bool IsEdge => Type is PieceType.Wall or PieceType.Doorway;
    public bool IsSupportSlab => Type is PieceType.Foundation or PieceType.Floor;
    /// <summary>
    /// Rot counts quarter turns about the up axis: Rot 1 gives a rotation of pi/2.
    /// </summary>
    public Transform3D Transform => new(new Basis(Vector3.Up, Rot * Mathf.Pi * 0.5f), Pos);
}

public sealed class BuildIndex
{
    public readonly Dictionary<long, BuildPiece> ById = new();
    private readonly Dictionary<string, BuildPiece> _byKey = new();
    private readonly Dictionary<(int, int), List<BuildPiece>> _slabsByCell = new();
    private readonly Dictionary<(int, int), List<BuildPiece>> _edgesByCell = new();
    public readonly List<BuildPiece> Doorways = new();
    public readonly List<BuildPiece> Chests = new();

    /// <summary>
    /// Rounds height to quarter metres, e.g. 1.37 → 5.48 → 5, so heights within about 0.125 m share
    /// one key.
    /// </summary>
    public static int Yq(float y) => Mathf.RoundToInt(y * 4.0f);

    /// <summary>
    /// Floor keeps negative coordinates in the right cell: x = -0.5 gives cell -1, not 0.
    /// </summary>
    public static (int, int) CellOf(float x, float z) =>
        ((int)Mathf.Floor(x / BuildDefs.Cell), (int)Mathf.Floor(z / BuildDefs.Cell));

    public static Vector3 CellCenter(int gx, int gz, float y) =>
        new(gx * BuildDefs.Cell + BuildDefs.Cell * 0.5f, y, gz * BuildDefs.Cell + BuildDefs.Cell * 0.5f);

    /// <summary>
    /// Rot 0 is a cell's +Z border and rot 1 its +X border, so each border has exactly one owning
    /// cell; cell (0,0) rot 0 gives (1.5, y, 3).
    /// </summary>
    public static Vector3 EdgePos(int gx, int gz, int rot, float y)
    {
        var c = CellCenter(gx, gz, y);
        return rot == 0
            ? c + new Vector3(0, 0, BuildDefs.Cell * 0.5f)
            : c + new Vector3(BuildDefs.Cell * 0.5f, 0, 0);
    }

    /// <summary>
    /// Border pieces are stepped back half a cell along their axis before flooring; without this a
    /// wall at z = 3 would land in row 1 instead of its owner row 0.
    /// </summary>
    public static (int, int) PieceCell(BuildPiece p)
    {
        if (p.IsEdge || p.Type == PieceType.Door)
        {
            var o = p.Rot == 0
                ? p.Pos - new Vector3(0, 0, BuildDefs.Cell * 0.5f)
                : p.Pos - new Vector3(BuildDefs.Cell * 0.5f, 0, 0);
            return CellOf(o.X, o.Z);
        }
        return CellOf(p.Pos.X, p.Pos.Z);
    }

    private static string SlabKey(int gx, int gz, int yq) => $"s:{gx}:{gz}:{yq}";
    private static string EdgeKey(int gx, int gz, int rot, int yq) => $"e:{gx}:{gz}:{rot}:{yq}";
    private static string DoorKey(int gx, int gz, int rot, int yq) => $"d:{gx}:{gz}:{rot}:{yq}";

    /// <summary>
    /// Door keys carry their own prefix so a door and its doorway can share a cell, axis and
    /// height; chests get null and are never keyed.
    /// </summary>
    public static string KeyOf(BuildPiece p)
    {
        var (gx, gz) = PieceCell(p);
        int yq = Yq(p.Pos.Y);
        return p.Type switch
        {
            PieceType.Foundation or PieceType.Floor or PieceType.Roof => SlabKey(gx, gz, yq),
            PieceType.Wall or PieceType.Doorway => EdgeKey(gx, gz, p.Rot & 1, yq),
            PieceType.Door => DoorKey(gx, gz, p.Rot & 1, yq),
            _ => null,
        };
    }

    public void Add(BuildPiece p)
    {
        // Assignments overwrite, so adding a second piece to a taken slot replaces the first in
        // the key map while both stay in ById.
        ById[p.Id] = p;
        string k = KeyOf(p);
        if (k != null) _byKey[k] = p;
        var cell = PieceCell(p);
        if (p.IsSlab) ListAt(_slabsByCell, cell).Add(p);
        if (p.IsEdge)
        {
            ListAt(_edgesByCell, cell).Add(p);
            // An edge borders two cells and is listed under both, e.g. rot 0 in cell (2,5) also at
            // (2,6), so floors and roofs find walls from either side.
            var far = (p.Rot & 1) == 0
                ? (cell.Item1, cell.Item2 + 1)
                : (cell.Item1 + 1, cell.Item2);
            ListAt(_edgesByCell, far).Add(p);
            if (p.Type == PieceType.Doorway) Doorways.Add(p);
        }
        if (p.Type == PieceType.Chest) Chests.Add(p);
    }

    public void Remove(BuildPiece p)
    {
        ById.Remove(p.Id);
        string k = KeyOf(p);
        // The key is only dropped if it still maps to this piece, so removing a piece already
        // displaced in the key map keeps its replacement.
        if (k != null && _byKey.TryGetValue(k, out var cur) && ReferenceEquals(cur, p)) _byKey.Remove(k);
        var cell = PieceCell(p);
        if (p.IsSlab && _slabsByCell.TryGetValue(cell, out var sl)) sl.Remove(p);
        if (p.IsEdge)
        {
            if (_edgesByCell.TryGetValue(cell, out var el)) el.Remove(p);
            var far = (p.Rot & 1) == 0 ? (cell.Item1, cell.Item2 + 1) : (cell.Item1 + 1, cell.Item2);
            if (_edgesByCell.TryGetValue(far, out var fl)) fl.Remove(p);
            Doorways.Remove(p);
        }
        Chests.Remove(p);
    }

    public void Clear()
    {
        ById.Clear(); _byKey.Clear(); _slabsByCell.Clear(); _edgesByCell.Clear();
        Doorways.Clear(); Chests.Clear();
    }

    private static List<BuildPiece> ListAt(Dictionary<(int, int), List<BuildPiece>> d, (int, int) k)
    {
        // Lists are created on first use and kept even when emptied, until Clear.
        if (!d.TryGetValue(k, out var l)) d[k] = l = new List<BuildPiece>();
        return l;
    }

    public BuildPiece SlabAt(int gx, int gz, float y)
        => _byKey.TryGetValue(SlabKey(gx, gz, Yq(y)), out var p) ? p : null;

    public BuildPiece EdgeAt(int gx, int gz, int rot, float y)
        => _byKey.TryGetValue(EdgeKey(gx, gz, rot, Yq(y)), out var p) ? p : null;

    public BuildPiece DoorAt(int gx, int gz, int rot, float y)
        => _byKey.TryGetValue(DoorKey(gx, gz, rot, Yq(y)), out var p) ? p : null;

    /// <summary>
    /// An empty cell returns a shared empty array, so callers iterate without null checks.
    /// </summary>
    public IReadOnlyList<BuildPiece> SlabsIn(int gx, int gz)
        => _slabsByCell.TryGetValue((gx, gz), out var l) ? l : System.Array.Empty<BuildPiece>();

    public IReadOnlyList<BuildPiece> EdgesAround(int gx, int gz)
        => _edgesByCell.TryGetValue((gx, gz), out var l) ? l : System.Array.Empty<BuildPiece>();

    // Placement preview.
    public Placement Compute(PieceType type, Vector3 aim, bool aimHit, float playerYaw, int rotInput, TerrainGen gen)
    {
        // Ok starts false and Reason empty; every piece case sets Pos before returning, so a
        // refused preview can still be drawn.
        var res = new Placement { Type = type, Reason = "" };
        // Yaw snaps to the nearest quarter turn, then wraps into 0–3: yaw -π/2 → -1 → 3.
        int playerRot = Mathf.PosMod(Mathf.RoundToInt(playerYaw / (Mathf.Pi * 0.5f)), 4);

        switch (type)
        {
            case PieceType.Foundation:
            {
                var (gx, gz) = CellOf(aim.X, aim.Z);
                float ground = gen.Height((gx + 0.5f) * BuildDefs.Cell, (gz + 0.5f) * BuildDefs.Cell);
                BuildPiece best = null; float bestD = float.MaxValue;
                foreach (var (nx, nz) in new[] { (gx + 1, gz), (gx - 1, gz), (gx, gz + 1), (gx, gz - 1) })
                    foreach (var p in SlabsIn(nx, nz))
                        if (p.Type == PieceType.Foundation && Mathf.Abs(p.Pos.Y - ground) < bestD)
                        { bestD = Mathf.Abs(p.Pos.Y - ground); best = p; }
                // An adjacent foundation whose height is nearest the ground wins so neighbours
                // line up; otherwise ground + 0.35 rounded to quarter metres, e.g. 2.1 → 9.8 → 10
                // → 2.5.
                float y = best != null ? best.Pos.Y : Mathf.Round((ground + 0.35f) * 4f) / 4f;
                res.Pos = CellCenter(gx, gz, y);
                res.Rot = 0;
                if (SlabAt(gx, gz, y) != null) { res.Reason = "Occupied"; return res; }
                if (ground < 0.3f) { res.Reason = "Cannot build in water"; return res; }
                float hi = float.MinValue;
                // Samples terrain at four points 1.4 m from the centre, just inside the 1.5 m half
                // cell.
                foreach (var (dx, dz) in new[] { (-1.4f, -1.4f), (1.4f, -1.4f), (-1.4f, 1.4f), (1.4f, 1.4f) })
                    hi = Mathf.Max(hi, gen.Height(res.Pos.X + dx, res.Pos.Z + dz));
                if (hi > y + 0.6f) { res.Reason = "Terrain in the way"; return res; }
                // Snapping to a neighbour's height on a slope can leave a foundation floating;
                // more than 2.4 m above the ground is refused.
                if (ground < y - 2.4f) { res.Reason = "Too far above the ground"; return res; }
                res.Ok = true; return res;
            }
            case PieceType.Wall:
            case PieceType.Doorway:
            {
                var (gx, gz) = CellOf(aim.X, aim.Z);
                float lx = aim.X - gx * BuildDefs.Cell, lz = aim.Z - gz * BuildDefs.Cell;
                // The nearest of the four borders picks the edge; south and west borders belong to
                // the -Z or -X neighbour, so that cell becomes the owner. Aim (4, y, 3.2) lies in
                // cell (1,1) with lz 0.2, so rot 0 in cell (1,0).
                float dN = BuildDefs.Cell - lz, dS = lz, dE = BuildDefs.Cell - lx, dW = lx;
                float m = Mathf.Min(Mathf.Min(dN, dS), Mathf.Min(dE, dW));
                int rot; int cgx = gx, cgz = gz;
                if (m == dN) { rot = 0; }
                else if (m == dS) { rot = 0; cgz = gz - 1; }
                else if (m == dE) { rot = 1; }
                else { rot = 1; cgx = gx - 1; }
                // The cell across the border; a supporting slab on either side is accepted.
                var (cx, cz) = rot == 0 ? (cgx, cgz + 1) : (cgx + 1, cgz);

                BuildPiece support = null; float best = float.MaxValue;
                foreach (var p in SlabsIn(cgx, cgz))
                    if (p.IsSupportSlab && Mathf.Abs(p.Pos.Y - aim.Y) < best) { best = Mathf.Abs(p.Pos.Y - aim.Y); support = p; }
                foreach (var p in SlabsIn(cx, cz))
                    if (p.IsSupportSlab && Mathf.Abs(p.Pos.Y - aim.Y) < best) { best = Mathf.Abs(p.Pos.Y - aim.Y); support = p; }
                if (support == null) { res.Pos = EdgePos(cgx, cgz, rot, aim.Y); res.Rot = rot; res.Reason = "Needs a foundation or floor"; return res; }

                // The wall takes the supporting slab's height, not the aim height.
                res.Pos = EdgePos(cgx, cgz, rot, support.Pos.Y); res.Rot = rot;
                if (EdgeAt(cgx, cgz, rot, support.Pos.Y) != null) { res.Reason = "Occupied"; return res; }
                res.Ok = true; return res;
            }
            case PieceType.Door:
            {
                // Only doorways within 2.6 m of aim count, measured from 1.2 m above their base;
                // squared distances avoid square roots.
                BuildPiece bd = null; float bestD = 2.6f * 2.6f;
                foreach (var dw in Doorways)
                {
                    float d2 = (dw.Pos + Vector3.Up * 1.2f).DistanceSquaredTo(aim);
                    if (d2 < bestD) { bestD = d2; bd = dw; }
                }
                if (bd == null) { res.Pos = aim; res.Reason = "Aim at a doorway"; return res; }
                // The door copies the doorway's exact position and rotation.
                res.Pos = bd.Pos; res.Rot = bd.Rot;
                var (cgx, cgz) = PieceCell(bd);
                if (DoorAt(cgx, cgz, bd.Rot & 1, bd.Pos.Y) != null) { res.Reason = "Already has a door"; return res; }
                res.Ok = true; return res;
            }
            case PieceType.Floor:
            case PieceType.Roof:
            {
                var (gx, gz) = CellOf(aim.X, aim.Z);
                float y = 0f; float bestD = float.MaxValue;
                foreach (var e in EdgesAround(gx, gz))
                {
                    // Each wall or doorway touching this cell offers its top (base + 3) as a
                    // candidate height.
                    float ce = e.Pos.Y + BuildDefs.WallHeight;
                    float dd = Mathf.Abs(ce - aim.Y);
                    if (dd < bestD) { bestD = dd; y = ce; }
                }
                if (type == PieceType.Floor)
                    foreach (var (nx, nz) in new[] { (gx + 1, gz), (gx - 1, gz), (gx, gz + 1), (gx, gz - 1) })
                        foreach (var p in SlabsIn(nx, nz))
                            if (p.IsSupportSlab)
                            {
                                // Adjacent slabs carry a 0.5 m penalty, so a wall top about as
                                // near the aim wins.
                                float dd = Mathf.Abs(p.Pos.Y - aim.Y) + 0.5f;
                                if (dd < bestD) { bestD = dd; y = p.Pos.Y; }
                            }
                // Roofs follow player facing plus the rotate input; floors are always rot 0.
                res.Rot = type == PieceType.Roof ? (playerRot + rotInput) & 3 : 0;
                // bestD still at MaxValue means no wall top or neighbour slab was found.
                if (bestD == float.MaxValue)
                {
                    res.Pos = CellCenter(gx, gz, aim.Y);
                    res.Reason = type == PieceType.Roof ? "Needs walls underneath" : "Needs walls or an adjacent floor";
                    return res;
                }
                res.Pos = CellCenter(gx, gz, y);
                if (SlabAt(gx, gz, y) != null) { res.Reason = "Occupied"; return res; }
                res.Ok = true; return res;
            }
            case PieceType.Chest:
            {
                // Chests are not snapped or slot-keyed, so overlap is checked only by distance to
                // other chest centres.
                res.Pos = aim;
                res.Rot = (playerRot + rotInput) & 3;
                if (!aimHit) { res.Reason = "Aim at a flat surface"; return res; }
                // Aim heights below 0.2 count as water.
                if (aim.Y < 0.2f) { res.Reason = "Cannot place in water"; return res; }
                foreach (var c in Chests)
                    if (c.Pos.DistanceSquaredTo(aim) < 1.1f * 1.1f)
                    { res.Reason = "Too close to another chest"; return res; }
                res.Ok = true; return res;
            }
        }
        // Reached only by piece types with no case above; Ok stays false.
        res.Reason = "Unknown piece"; return res;
    }
}
