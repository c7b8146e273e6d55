/*
 * Drives the local player through a timed state machine so a test run exercises movement,
 * gathering, building and storage without a human. _Ready hooks Drive into the player as its input
 * source. Drive reads the movement fields that _Process rewrites every frame, and _Process also
 * advances the timers, logs status and switches on _phase. FindNearest fills _target and
 * _targetKey, which GoToNode and Gather then use. DoBuildStep places pieces relative to
 * _foundation, which its first step records. After the last build step the chest and door ids are
 * set, and UseChest runs one-shot actions in timed windows.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

// ------------------------------------------------------------------
// Integration driver.
// It plays the game the way a tired teenager would: gets bored of
// staring at the sky, runs around, finds a tree, chops it, finds a
// rock, mines it, then builds a tiny base and puts things in a chest.
public partial class Bot : Node
{
    /// <summary>
    /// Phases normally run in this order, but timeouts and failures can skip forward or loop back
    /// to a search phase.
    /// </summary>
    enum Phase { Settle, Walk, FindTree, GoToNode, Gather, FindRock, Build, UseChest, Done }
    Phase _phase = Phase.Settle;
    /// <summary>
    /// _t is total run time and _phaseT is time since the last Next. _logT counts up to the next
    /// status line. _hitT counts down to the next allowed hit and may go negative.
    /// </summary>
    float _t, _phaseT, _logT, _hitT;
    NodeKey _targetKey;
    readonly HashSet<NodeKey> _unreachable = new();
    PropInstance _target;
    bool _targetIsTree = true;
    int _buildStep = 0;
    /// <summary>
    /// -1 means no chest has been found, and UseChest skips the open step while it stays -1.
    /// </summary>
    long _chestId = -1;
    long _doorId = -1;
    Vector3 _foundation;
    /// <summary>
    /// Holds the last logged piece count, so a line is written only when the count changes.
    /// </summary>
    int _piecesSeen = 0;

    MoveButtons _buttons;
    float _moveY, _yaw;
    /// <summary>
    /// One-shot flag: Drive consumes it, so each queue yields a single jump input.
    /// </summary>
    bool _jumpQueued = false;

    World W => World.I;
    Player P => W.Local;

    public override void _Ready()
    {
        // Movement then goes through the player's normal input path rather than setting its state
        // directly.
        P.BotInput = Drive;
        Log($"bot online as '{P.PlayerName}' peer {P.PeerId}, mode {Game.Mode}");
    }

    /// <summary>
    /// Only forward movement and yaw are driven; strafe and pitch are always zero.
    /// </summary>
    void Drive(ref MoveInput i)
    {
        i.MoveY = _moveY; i.MoveX = 0; i.Yaw = _yaw; i.Pitch = 0;
        i.Buttons = _buttons;
        if (_jumpQueued) { i.Buttons |= MoveButtons.Jump; _jumpQueued = false; }
        // Phases set P.Hotbar directly, and this passes that choice along with the movement.
        i.Hotbar = (byte)P.Hotbar;
    }

    static void Log(string s) => Game.Log("BOT: " + s);

    /// <summary>
    /// Every phase timer in _Process counts from this reset.
    /// </summary>
    void Next(Phase p) { _phase = p; _phaseT = 0; Log($"phase -> {p}"); }

    public override void _Process(double delta)
    {
        if (World.I == null || W.Local == null) return;
        float dt = (float)delta;
        _t += dt; _phaseT += dt; _logT += dt; _hitT -= dt;
        // Writes the bot's heading into the player every frame before any phase logic runs.
        P.Yaw = _yaw; // keep camera aligned so the test looks natural

        // Status line every 2 s; the speed shown is horizontal only.
        if (_logT >= 2.0f)
        {
            _logT = 0;
            var st = P.State;
            Log($"t={_t:0.0}s pos=({st.Pos.X:0.0},{st.Pos.Y:0.0},{st.Pos.Z:0.0}) vel={new Vector3(st.Vel.X, 0, st.Vel.Z).Length():0.0} floor={st.Has(MoveFlags.OnFloor)} stam={st.Stamina:0} hp={st.Health:0} chunks={W.Terrain.LoadedChunks} recon={P.Reconciliations} wood={W.LocalInventory.Count(ItemId.Wood)} stone={W.LocalInventory.Count(ItemId.Stone)} pieces={W.Pieces.ById.Count}");
        }
        if (W.Pieces.ById.Count != _piecesSeen)
        {
            _piecesSeen = W.Pieces.ById.Count;
            Log($"pieces known: {_piecesSeen}");
        }

        switch (_phase)
        {
            case Phase.Settle:
                _moveY = 0; _buttons = MoveButtons.None;
                // Stands still for 1.5 s before walking.
                if (_phaseT > 1.5f) { _yaw = P.Yaw; Next(Phase.Walk); }
                break;
            case Phase.Walk:
                _moveY = 1; _buttons = MoveButtons.Sprint;
                // The jump is queued only if some frame lands in this 0.1 s window.
                if (_phaseT > 2.0f && _phaseT < 2.1f) _jumpQueued = true;
                // When roaming, the break below keeps the bot in Walk permanently, so the timed
                // exit at 96 is never reached.
                if (Environment.GetEnvironmentVariable("ZALTANIA_BOT_ROAM") == "1")
                {
                    // Long session: wander around forever. When ZALTANIA_DOOR_TEST is set,
                    // also fiddle with the doors in town.
                    if (Environment.GetEnvironmentVariable("ZALTANIA_DOOR_TEST") == "1"
                        && ((int)(_t * 60f)) % 240 == 0 && Towns.Doors.Count > 0)
                    {
                        foreach (var di in Towns.Doors.Keys) { W.RequestInteract(9, di); break; }
                    }
                    // Slow sinusoidal drift makes the walk curve instead of running in a straight
                    // line.
                    _yaw += Mathf.Sin(_t * 0.23f) * 0.03f * dt;
                    // For the 0.1 s where floor(_t*10) is a multiple of 70, about every 7 s, the
                    // jump flag is set.
                    _jumpQueued = _jumpQueued || (((int)(_t * 10f)) % 70 == 0);
                    break;
                }
                if (_phaseT > 4.0f) { _moveY = 0; _buttons = MoveButtons.None; Next(Phase.FindTree); }
                break;
            case Phase.FindTree:
                // Searches every frame until one succeeds, and gives up after 3 s.
                if (FindNearest(PropKind.Tree)) { _targetIsTree = true; Next(Phase.GoToNode); }
                else if (_phaseT > 3f) { Log("no tree found nearby; skipping to rock"); Next(Phase.FindRock); }
                break;
            case Phase.FindRock:
                // Ore first on explicit test runs - someone has to go find the bronze age.
                if (Environment.GetEnvironmentVariable("ZALTANIA_BOT_ORE") == "1" && FindNearest(PropKind.Ore)
                    || FindNearest(PropKind.Rock) || FindNearest(PropKind.Ore))
                { _targetIsTree = false; Next(Phase.GoToNode); }
                else if (_phaseT > 3f) { Log("FAIL no rock found nearby"); Next(Phase.Build); }
                break;
            case Phase.GoToNode:
            {
                // Steers on the flat plane. For example, a target straight along -Z gives yaw 0,
                // and one along -X gives π/2.
                Vector3 to = _target.Pos - P.State.Pos; to.Y = 0;
                float d = to.Length();
                _yaw = Mathf.Atan2(-to.X, -to.Z);
                // Reach is 1.6 m plus the scaled collider radius; with radius 0.5 and scale 2 that
                // is 2.6 m.
                float arm = 1.6f + PropMeshes.Collider(_target.Kind).radius * _target.Scale;
                if (d > arm)
                {
                    _moveY = 1; _buttons = d > 6f ? MoveButtons.Sprint : MoveButtons.None;
                    // A target sitting up on a rock outcrop is higher than our feet, so we walk
                    // straight into its cliff and stall. Hop when we have clearly stopped
                    // making horizontal progress.
                    if (_phaseT > 1.0f)
                    {
                        Vector3 hv = new Vector3(P.State.Vel.X, 0, P.State.Vel.Z);
                        // Fires on about one frame per 1.5 s while horizontal speed is under 0.3.
                        if (hv.Length() < 0.3f && _phaseT % 1.5f < dt)
                            _jumpQueued = true;
                    }
                    if (_phaseT > 25f) { Log("FAIL could not reach node, picking another"); _unreachable.Add(_targetKey); Next(_targetIsTree ? Phase.FindTree : Phase.FindRock); }
                }
                else
                {
                    _moveY = 0; _buttons = MoveButtons.None;
                    // Slot 0 for trees and 1 for rocks. Any value of the WRONGTOOL variable swaps
                    // them.
                    P.Hotbar = _targetIsTree ? 0 : 1;
                    if (Environment.GetEnvironmentVariable("ZALTANIA_BOT_WRONGTOOL") != null) P.Hotbar = 1 - P.Hotbar;
                    Next(Phase.Gather);
                }
                break;
            }
            case Phase.Gather:
            {
                int wood = W.LocalInventory.Count(ItemId.Wood);
                int stone = W.LocalInventory.Count(ItemId.Stone);
                // Counts the whole inventory, so wood or stone already held counts toward 220 or
                // 20.
                if (_targetIsTree ? wood >= 220 : stone >= 20)
                {
                    Log($"gathered enough: wood={wood} stone={stone}");
                    Next(_targetIsTree ? Phase.FindRock : Phase.Build);
                    break;
                }
                if (W.Terrain.IsDepleted(_targetKey))
                {
                    Log("node depleted, finding another");
                    Next(_targetIsTree ? Phase.FindTree : Phase.FindRock);
                    break;
                }
                // At most one hit per 0.5 s, so the 40 s limit allows about 80 hits.
                if (_hitT <= 0) { _hitT = 0.5f; W.RequestHit(_targetKey); }
                // A timeout moves on exactly as success does.
                if (_phaseT > 40f) { Log("FAIL gathering too slow"); Next(_targetIsTree ? Phase.FindRock : Phase.Build); }
                break;
            }
            case Phase.Build:
                _moveY = 0; _buttons = MoveButtons.None;
                P.Hotbar = 2;
                // Step n runs once _phaseT exceeds 0.7*(n+1): step 0 at 0.7 s and step 7 at 5.6 s.
                // When _buildStep reaches 8 the phase ends, and it is never reset.
                if (_phaseT > 0.7f * (_buildStep + 1))
                {
                    DoBuildStep(_buildStep++);
                    if (_buildStep > 7) Next(Phase.UseChest);
                }
                break;
            case Phase.UseChest:
            {
                // Open, put something in, close, toggle the door, drop some stone.
                if (_phaseT > 0.5f && _phaseT < 0.5f + dt && _chestId >= 0)
                {
                    W.RequestInteract(1, _chestId);
                    Log("opened chest");
                }
                // Waits until the world reports an open chest, then uses the first slot holding
                // wood.
                if (_phaseT > 1.2f && _phaseT < 1.2f + dt && W.OpenChestId >= 0)
                {
                    int slot = -1;
                    for (int k = 0; k < W.LocalInventory.Size; k++)
                        if (W.LocalInventory.Slots[k].Id == ItemId.Wood) { slot = k; break; }
                    if (slot >= 0) { W.RequestMoveItem(0, slot, 1, 0, 20); Log($"moved 20 wood from slot {slot} to chest"); }
                }
                if (_phaseT > 2.0f && _phaseT < 2.0f + dt)
                {
                    // Reads chest slot 0 whatever was moved, so an empty slot is logged too.
                    Log($"chest slot0 = {W.ChestInventory.Slots[0].Count} {Items.NameOf(W.ChestInventory.Slots[0].Id)}");
                    W.RequestInteract(3, W.OpenChestId);
                    if (_doorId >= 0) { W.RequestInteract(0, _doorId); Log("toggled door"); }
                }
                if (_phaseT > 2.6f && _phaseT < 2.6f + dt)
                {
                    // Logged 0.6 s after the toggle request.
                    if (_doorId >= 0 && W.Pieces.ById.TryGetValue(_doorId, out var dp)) Log($"door state = {dp.State}");
                    int slot = -1;
                    for (int k = 0; k < W.LocalInventory.Size; k++)
                        if (W.LocalInventory.Slots[k].Id == ItemId.Stone) { slot = k; break; }
                    if (slot >= 0) { W.RequestDrop(slot, 3); Log("dropped 3 stone"); }
                }
                // Piece type names are sorted, so the RESULT line lists them in a stable order.
                if (_phaseT > 3.5f)
                {
                    var names = new List<string>();
                    foreach (var pc in W.Pieces.ById.Values) names.Add(pc.Type.ToString());
                    names.Sort();
                    Log($"RESULT pieces={W.Pieces.ById.Count} [{string.Join(",", names)}] wood={W.LocalInventory.Count(ItemId.Wood)} stone={W.LocalInventory.Count(ItemId.Stone)} recon={P.Reconciliations}");
                    Log("DONE");
                    Next(Phase.Done);
                }
                break;
            }
            case Phase.Done:
                _moveY = 0; _buttons = MoveButtons.None;
                break;
        }
    }

    /// <summary>
    /// Scans the 5×5 chunks around the player using full 3D squared distance and skips depleted
    /// nodes. If nothing matches, _target is left untouched. A key is chunk coordinates plus array
    /// index, so it matches only while GetProps keeps the same order for that chunk.
    /// </summary>
    bool FindNearest(PropKind kind)
    {
        Vector3 me = P.State.Pos;
        var (cx, cz) = TerrainGen.ChunkOf(me);
        float bestD = float.MaxValue;
        bool found = false;
        for (int dz = -2; dz <= 2; dz++)
        for (int dx = -2; dx <= 2; dx++)
        {
            var props = W.Gen.GetProps(cx + dx, cz + dz);
            for (int i = 0; i < props.Length; i++)
            {
                if (props[i].Kind != kind) continue;
                var key = new NodeKey(cx + dx, cz + dz, i);
                if (W.Terrain.IsDepleted(key) || _unreachable.Contains(key)) continue;
                float d = props[i].Pos.DistanceSquaredTo(me);
                if (d < bestD)
                {
                    bestD = d;
                    _target = props[i];
                    _targetKey = key;
                    found = true;
                }
            }
        }
        if (found) Log($"target {kind} at ({_target.Pos.X:0.0},{_target.Pos.Y:0.0},{_target.Pos.Z:0.0}) dist {Mathf.Sqrt(bestD):0.0}");
        return found;
    }

    void DoBuildStep(int step)
    {
        // Direction and position are taken fresh on each step, at the moment that step runs.
        Vector3 fwd = MoveSim.Forward(_yaw);
        Vector3 origin = P.State.Pos;
        switch (step)
        {
            case 0:
            {
                // Foundation 3.5m ahead, snapped to the ground.
                var aim = origin + fwd * 3.5f;
                // Drops the aim point onto the terrain height.
                aim.Y = W.Gen.Height(aim.X, aim.Z);
                // Compute is used only to log and to record the resulting position as _foundation.
                // The request itself sends the unsnapped aim.
                var p = W.Pieces.Compute(PieceType.Foundation, aim, true, _yaw, 0, W.Gen);
                _foundation = p.Pos;
                Log($"place foundation at {p.Pos} ok={p.Ok} {p.Reason}");
                W.RequestPlace(PieceType.Foundation, aim, true, 0);
                break;
            }
            // Offsets are added in world axes and are not rotated by _yaw.
            case 1: Place(PieceType.Wall, _foundation + new Vector3(0, 0.6f, 1.45f)); break;   // front wall
            case 2: Place(PieceType.Doorway, _foundation + new Vector3(1.45f, 0.6f, 0)); break; // side wall has the door
            case 3: Place(PieceType.Door, _foundation + new Vector3(1.5f, 1.2f, 0)); break;
            case 4: Place(PieceType.Floor, _foundation + new Vector3(0, 3f, 0)); break;        // upper floor for height
            case 5: Place(PieceType.Roof, _foundation + new Vector3(0, 3f, -3f)); break;
            case 6: Place(PieceType.Chest, _foundation + new Vector3(-0.6f, 0, -0.6f)); break; // inside, back corner
            case 7:
                // Find ids of what we just made.
                foreach (var pc in W.Pieces.ById.Values)
                {
                    // If several chests or doors exist, the last one enumerated wins.
                    if (pc.Type == PieceType.Chest) _chestId = pc.Id;
                    if (pc.Type == PieceType.Door) _doorId = pc.Id;
                }
                Log($"after build: pieces={W.Pieces.ById.Count} chest={_chestId} door={_doorId}");
                break;
        }
    }

    void Place(PieceType type, Vector3 aim)
    {
        // The computed result is only logged; the place request uses the raw aim.
        var p = W.Pieces.Compute(type, aim, true, _yaw, 0, W.Gen);
        Log($"place {type} aim={aim} -> pos={p.Pos} rot={p.Rot} ok={p.Ok} {p.Reason}");
        W.RequestPlace(type, aim, true, 0);
    }
}
