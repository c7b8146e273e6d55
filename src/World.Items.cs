/*
 * The requests the HUD, the bot and the weapons make of the world, and the server's rules for
 * them: moving items between a player's bag and an open chest, dropping and picking up, opening
 * chests and doors, gathering from trees, rocks and ore with the tool in hand, placing and
 * demolishing building pieces, and the guns, rounds and arrows the range hands out. Each change
 * goes out to the clients that need it.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public partial class World
{
    /// <summary>
    /// Distance in world units used for chests, built doors and pickups, and, widened by the prop's
    /// collider, for gathering. CheckChests also closes a chest once its user stands farther off
    /// than this.
    /// </summary>
    const float Reach = 6f;
    /// <summary>
    /// Seconds a used-up node waits before it grows back. GrowNodes subtracts its dt from each
    /// node's RespawnIn until it reaches zero.
    /// </summary>
    const double Regrowth = 300;

    /// <summary>
    /// The bag shown on this machine. A client fills it from Op.Inv packets, while the server keeps
    /// each peer's own copy in _bags.
    /// </summary>
    public readonly Inventory LocalInventory = new(InventorySize);
    /// <summary>
    /// Mirror of whichever chest this machine has open, 12 slots like every chest store made in
    /// AddPiece. ChestChanged fills it for the local player, and Op.ChestOpen and Op.Chest packets
    /// fill it on a client.
    /// </summary>
    public readonly Inventory ChestInventory = new(12);
    /// <summary>
    /// -1 means no chest is open. A client drops Op.Chest updates whose id differs from this.
    /// </summary>
    public long OpenChestId { get; set; } = -1;
    public readonly BuildIndex Pieces = new();

    /// <summary>
    /// Server-side bags keyed by peer id. BagOf creates each one on first use.
    /// </summary>
    readonly Dictionary<long, Inventory> _bags = new();
    readonly Dictionary<long, Inventory> _chests = new();
    /// <summary>
    /// Each peer's open chest, at most one per peer. The entry is removed on close, on leaving, or
    /// when the peer walks out of reach.
    /// </summary>
    readonly Dictionary<long, long> _openChest = new();
    readonly Dictionary<long, BuildPieceNode> _pieceNodes = new();
    readonly Dictionary<long, DroppedItem> _drops = new();
    /// <summary>
    /// Gathering state for nodes that have been hit, keyed by the packed NodeKey. An entry stays
    /// while Hp is above zero or the node is regrowing, and SetNode removes it when the node comes
    /// back.
    /// </summary>
    readonly Dictionary<long, NodeSave> _nodes = new();
    /// <summary>
    /// Dropped items and placed pieces both take their ids from this one counter.
    /// </summary>
    long _nextId = 1;

    /// <summary>
    /// Creates bags lazily, so any lookup may create one. After OnPeerLeft removes a bag, the next
    /// lookup for that peer id makes a fresh bag with the hatchet, pickaxe and hammer.
    /// </summary>
    Inventory BagOf(long peer)
    {
        if (!_bags.TryGetValue(peer, out var bag))
        {
            _bags[peer] = bag = new Inventory(InventorySize);
            GiveKit(bag);
        }
        return bag;
    }

    static void GiveKit(Inventory bag)
    {
        bag.Add(ItemId.Hatchet, 1);
        bag.Add(ItemId.Pickaxe, 1);
        bag.Add(ItemId.Hammer, 1);
    }

    /// <summary>
    /// Sends the whole bag to a remote peer after any change. Nothing is sent for the local player,
    /// who reads its bag directly.
    /// </summary>
    void SendBag(long peer)
    {
        if (peer != Net.I.LocalId) SendTo(peer, Op.Inv, w => BagOf(peer).Write(w));
    }

    /// <summary>
    /// Only announces the gain, to the HUD locally or by Op.Gain to a remote peer. The bag's new
    /// contents travel separately through SendBag.
    /// </summary>
    void Gain(long peer, ItemId item, int count)
    {
        if (peer == Net.I.LocalId) Hud?.Gain(item, count);
        else SendTo(peer, Op.Gain, w => { w.B((byte)item); w.I32(count); });
    }

    /// <summary>
    /// A mounted or unknown player holds nothing. Otherwise this is the item in the bag slot that
    /// the player's hotbar index points at.
    /// </summary>
    public ItemId HeldItem(long peer)
        => Players.TryGetValue(peer, out var p) && !p.Mounted ? BagOf(peer).Slots[p.Hotbar].Id : ItemId.None;

    // ---- inventories and chests -------------------------------------------------------------

    public void RequestMoveItem(int fromC, int fromS, int toC, int toS, int count = 0)
        => Ask(Op.ReqMove, w => { w.B((byte)fromC); w.B((byte)fromS); w.B((byte)toC); w.B((byte)toS); w.I32(count); },
            () => DoMove(Net.I.LocalId, fromC, fromS, toC, toS, count));

    /// <summary>
    /// Container 0 is the peer's bag and container 1 is the chest it has open. For example, fromC 0
    /// and toC 1 moves items from the bag into the chest, resends the bag and updates everyone
    /// viewing that chest.
    /// </summary>
    void DoMove(long peer, int fromC, int fromS, int toC, int toS, int count)
    {
        Inventory bag = BagOf(peer), chest = null;
        // With no chest open, cid stays 0 and chest stays null. Any move that touches container 1
        // then finds null and does nothing.
        if (_openChest.TryGetValue(peer, out long cid)) _chests.TryGetValue(cid, out chest);
        var from = fromC == 0 ? bag : chest;
        var to = toC == 0 ? bag : chest;
        if (from == null || to == null || !Inventory.Move(from, fromS, to, toS, count)) return;
        SendBag(peer);
        // Viewers of the chest need new contents only when the chest side took part in the move.
        if (chest != null && (fromC == 1 || toC == 1)) ChestChanged(cid);
    }

    /// <summary>Shows a chest's contents to everyone who has it open.</summary>
    void ChestChanged(long id)
    {
        // Expects id to have a store in _chests. Callers pass ids that came from an open chest
        // entry.
        var chest = _chests[id];
        foreach (var (peer, open) in _openChest)
        {
            if (open != id) continue;
            // The local viewer gets the slots copied into the ChestInventory mirror, followed by
            // NotifyChanged. Remote viewers get an Op.Chest packet holding the id and the
            // contents.
            if (peer == Net.I.LocalId) { Array.Copy(chest.Slots, ChestInventory.Slots, chest.Size); ChestInventory.NotifyChanged(); }
            else SendTo(peer, Op.Chest, w => { w.I64(id); chest.Write(w); });
        }
    }

    /// <summary>
    /// Returns quietly if the peer had nothing open. A remote peer is told by Op.ChestClosed, while
    /// the local one clears OpenChestId and the HUD's chest.
    /// </summary>
    void CloseChestOf(long peer)
    {
        if (!_openChest.Remove(peer)) return;
        if (peer != Net.I.LocalId) SendTo(peer, Op.ChestClosed, null);
        else { OpenChestId = -1; Hud?.CloseChest(); }
    }

    /// <summary>A chest closes when its user walks away from it or it is gone.</summary>
    void CheckChests()
    {
        // Peers are gathered first and closed after the loop, because CloseChestOf removes entries
        // from _openChest, which must not change while it is being enumerated.
        List<long> far = null;
        // A chest closes if its piece is gone, its user is no longer a player, or the user is
        // farther away than Reach.
        foreach (var (peer, id) in _openChest)
            if (!Pieces.ById.TryGetValue(id, out var pc) || !Players.TryGetValue(peer, out var p)
                || p.State.Pos.DistanceTo(pc.Pos) > Reach)
                (far ??= new()).Add(peer);
        if (far != null) foreach (var peer in far) CloseChestOf(peer);
    }

    /// <summary>
    /// kind goes as one byte and id as eight. On the server the same DoInteract runs with the
    /// sender's peer id.
    /// </summary>
    public void RequestInteract(int kind, long id)
        => Ask(Op.ReqInteract, w => { w.B((byte)kind); w.I64(id); }, () => DoInteract(Net.I.LocalId, kind, id));

    /// <summary>0 a built door, 1 open a chest, 2 pick up a dropped item, 3 close the chest, 9 a town door.</summary>
    void DoInteract(long peer, int kind, long id)
    {
        if (!Players.TryGetValue(peer, out var p)) return;
        var at = p.State.Pos;
        switch (kind)
        {
            case 0:
                // Any player in reach toggles a built door between state 0 and state 1.
                if (Pieces.ById.TryGetValue(id, out var door) && door.Type == PieceType.Door && at.DistanceTo(door.Pos) <= Reach)
                    SetPieceState(id, door.State == 0 ? 1 : 0);
                break;
            case 1:
                if (!Pieces.ById.TryGetValue(id, out var pc) || pc.Type != PieceType.Chest || at.DistanceTo(pc.Pos) > Reach) break;
                // Recorded before the contents are sent, so later ChestChanged calls reach this
                // peer as well. Opening a second chest replaces the first entry.
                _openChest[peer] = id;
                var chest = _chests[id];
                // A remote peer gets the contents in Op.ChestOpen and the case ends there. The
                // local player instead sets OpenChestId and fills the mirror through ChestChanged.
                if (peer != Net.I.LocalId) { SendTo(peer, Op.ChestOpen, w => { w.I64(id); chest.Write(w); }); break; }
                OpenChestId = id;
                ChestChanged(id);
                Hud?.OpenChest();
                break;
            case 2:
                if (!_drops.TryGetValue(id, out var d) || at.DistanceTo(d.Pos) > Reach) break;
                // Add returns the count that did not fit. For a drop of 10 with room for 6, left
                // is 4: Gain reports 6, the bag is resent, and the drop stays with a count of 4.
                int left = BagOf(peer).Add(d.Item, d.Count);
                // When nothing fits, the drop is left untouched.
                if (left == d.Count) { Tell(peer, "No room."); break; }
                Gain(peer, d.Item, d.Count - left);
                SendBag(peer);
                // Passing the same id makes AddDrop change the count of the existing drop instead
                // of making a new one.
                if (left > 0) AddDrop(id, d.Item, left, d.Pos);
                else RemoveDrop(id);
                break;
            case 3:
                CloseChestOf(peer);
                break;
            case 9:
                // Town doors are keyed by int, so the 64-bit id is cast down. There is no reach
                // check, and every client is told the new state.
                if (!Towns.Doors.TryGetValue((int)id, out var td)) break;
                Towns.SetDoor((int)id, !td.Open);
                Broadcast(Op.TownDoor, w => { w.I32((int)id); w.Bool(td.Open); });
                break;
        }
    }

    // ---- dropped items ----------------------------------------------------------------------

    public void RequestDrop(int slot, int count)
        => Ask(Op.ReqDrop, w => { w.B((byte)slot); w.I32(count); }, () => DoDrop(Net.I.LocalId, slot, count));

    void DoDrop(long peer, int slot, int count)
    {
        if (!Players.TryGetValue(peer, out var p)) return;
        // A count of zero or less takes the whole slot.
        var got = BagOf(peer).TakeSlot(slot, count <= 0 ? int.MaxValue : count);
        if (got.IsEmpty) return;
        SendBag(peer);
        // Forward is built from yaw as (-sin, 0, -cos), so yaw 0 faces -Z. The drop lands 1.2
        // units ahead of the player.
        var fwd = new Vector3(-Mathf.Sin(p.Yaw), 0, -Mathf.Cos(p.Yaw));
        var at = p.State.Pos + fwd * 1.2f;
        // The drop sits at the terrain height at that spot, but never lower than the player's own
        // Y.
        at.Y = Mathf.Max(Gen.Height(at.X, at.Z), p.State.Pos.Y);
        AddDrop(_nextId++, got.Id, got.Count, at);
    }

    /// <summary>Adds a dropped item, or changes the count of one already lying there.</summary>
    void AddDrop(long id, ItemId item, int count, Vector3 pos)
    {
        // A new id creates the drop and its node. A known id keeps its item and position and only
        // takes the new count. Every call broadcasts, so clients follow the same path when
        // Op.ItemAdd arrives.
        if (!_drops.TryGetValue(id, out var d))
        {
            _drops[id] = d = new DroppedItem { Id = id, Item = item, Pos = pos };
            d.Node = DroppedItemNode.Create(d);
            AddChild(d.Node);
        }
        d.Count = count;
        Broadcast(Op.ItemAdd, w => WriteDrop(w, d));
    }

    void RemoveDrop(long id)
    {
        // Unknown ids are ignored, so a repeated removal sends nothing.
        if (!_drops.Remove(id, out var d)) return;
        d.Node?.QueueFree();
        Broadcast(Op.ItemRemove, w => w.I64(id));
    }

    static void WriteDrop(NetWriter w, DroppedItem d) { w.I64(d.Id); w.B((byte)d.Item); w.I32(d.Count); w.V3(d.Pos); }

    // ---- gathering --------------------------------------------------------------------------

    public void RequestHit(NodeKey key)
        => Ask(Op.ReqHit, w => w.I64(key.Packed), () => DoHit(Net.I.LocalId, key));

    /// <summary>One blow at a tree, rock or ore: the right tool yields more, a node runs out after
    /// a few blows and grows back later.</summary>
    void DoHit(long peer, NodeKey key)
    {
        // A depleted node, a prop that cannot be gathered, or an unknown player yields nothing and
        // costs no Hp.
        if (!Players.TryGetValue(peer, out var p) || !Gen.TryGetProp(key, out var prop) || !prop.Gatherable
            || Terrain.IsDepleted(key)) return;
        var flat = new Vector3(prop.Pos.X - p.State.Pos.X, 0, prop.Pos.Z - p.State.Pos.Z);
        // Reach is measured flat, in X and Z only, and widened by the prop's collider radius times
        // its scale, so a large prop can be hit from its edge.
        if (flat.Length() > Reach + PropMeshes.Collider(prop.Kind).radius * prop.Scale) return;
        var tool = Items.ToolOf(HeldItem(peer));
        ItemId item = prop.IsTree ? ItemId.Wood : prop.Kind == PropKind.Ore ? ItemId.MetalOre : ItemId.Stone;
        bool right = prop.IsTree ? tool == ToolKind.Hatchet : tool == ToolKind.Pickaxe;
        // Yield per blow is wood 10 with a hatchet or 3 without, and stone or ore 5 with a pickaxe
        // or 1 without. A tree's 8 Hp therefore gives at most 80 wood with a hatchet.
        int n = item == ItemId.Wood ? (right ? 10 : 3) : right ? 5 : 1;
        // Hp starts at 8 for trees and 6 for rocks and ore, set on the first hit.
        if (!_nodes.TryGetValue(key.Packed, out var node))
            _nodes[key.Packed] = node = new NodeSave { Key = key.Packed, Hp = prop.IsTree ? 8 : 6 };
        // The blow costs Hp whether or not the bag has room.
        node.Hp -= 1;
        int left = BagOf(peer).Add(item, n);
        // Only the part that fit is reported. A full bag still wears the node down.
        if (left < n) { Gain(peer, item, n - left); SendBag(peer); }
        // At zero Hp the node is marked depleted and its regrowth timer starts.
        if (node.Hp > 0) return;
        node.RespawnIn = Regrowth;
        SetNode(key.Packed, true);
    }

    void SetNode(long key, bool depleted)
    {
        Terrain.SetDepleted(NodeKey.Unpack(key), depleted);
        // A regrown node loses its entry, so its next hit starts again at full Hp.
        if (!depleted) _nodes.Remove(key);
        Broadcast(Op.Depleted, w => { w.I64(key); w.Bool(depleted); });
    }

    void GrowNodes(float dt)
    {
        List<long> grown = null;
        // Only nodes at zero Hp count down. The timer is decremented inside the condition, so each
        // call both ticks it and tests it.
        foreach (var node in _nodes.Values)
            if (node.Hp <= 0 && (node.RespawnIn -= dt) <= 0) (grown ??= new()).Add(node.Key);
        if (grown != null) foreach (var key in grown) SetNode(key, false);
    }

    // ---- building ---------------------------------------------------------------------------

    public void RequestPlace(PieceType type, Vector3 aim, bool aimHit, int rot)
        => Ask(Op.ReqPlace, w => { w.B((byte)type); w.V3(aim); w.Bool(aimHit); w.B((byte)rot); },
            () => DoPlace(Net.I.LocalId, type, aim, aimHit, rot));

    void DoPlace(long peer, PieceType type, Vector3 aim, bool aimHit, int rot)
    {
        if (!Players.TryGetValue(peer, out var p)) return;
        // Compute decides whether the spot is valid and gives the snapped position and rotation.
        // Reason holds its refusal text when the spot is not Ok.
        var at = Pieces.Compute(type, aim, aimHit, p.Yaw, rot, Gen);
        var def = BuildDefs.Get(type);
        var bag = BagOf(peer);
        // Checks run in order: placement, then distance (PlaceRange plus one Cell of slack), then
        // wood and stone. Only the first refusal is told, and nothing is spent.
        string refusal = !at.Ok ? at.Reason
            : p.State.Pos.DistanceTo(at.Pos) > BuildDefs.PlaceRange + BuildDefs.Cell ? "Too far away."
            : !bag.Has(ItemId.Wood, def.Wood) || !bag.Has(ItemId.Stone, def.Stone) ? $"Not enough resources for a {def.Name}."
            : null;
        if (refusal != null) { Tell(peer, refusal); return; }
        // Resources are removed only after every check has passed.
        bag.Remove(ItemId.Wood, def.Wood);
        bag.Remove(ItemId.Stone, def.Stone);
        SendBag(peer);
        // The owner is derived from the persistent id rather than the peer id.
        AddPiece(new BuildPiece { Id = _nextId++, Type = type, Pos = at.Pos, Rot = at.Rot, OwnerKey = OwnerOf(peer) });
    }

    /// <summary>A stable owner number from the persistent id, so ownership outlives a reconnect.</summary>
    long OwnerOf(long peer)
    {
        string id = _ids.TryGetValue(peer, out var s) ? s : "";
        // Each character is folded in by xor and then multiply, with the product wrapping on
        // overflow in C#'s default unchecked arithmetic. The same id string always gives the same
        // number, whatever peer id it connects as.
        long h = 1469598103934665603;
        foreach (char c in id) h = (h ^ c) * 1099511628211;
        return h;
    }

    void AddPiece(BuildPiece piece)
    {
        // Runs on the server and on every client receiving Op.PieceAdd. The broadcast at the end
        // only sends on a dedicated server.
        Pieces.Add(piece);
        var node = BuildPieceNode.Create(piece);
        _pieceNodes[piece.Id] = node;
        AddChild(node);
        // Loaded or received pieces may already be in a non-zero state, so the node is set to
        // match.
        if (piece.State != 0) node.SetState(piece.State);
        // A chest that already has a store keeps it, so its existing contents are not replaced.
        if (piece.Type == PieceType.Chest && !_chests.ContainsKey(piece.Id)) _chests[piece.Id] = new Inventory(12);
        Broadcast(Op.PieceAdd, w => WritePiece(w, piece));
    }

    /// <summary>
    /// The field order must match ReadPiece exactly: id, type, position, rotation, state, owner.
    /// </summary>
    static void WritePiece(NetWriter w, BuildPiece p)
    {
        w.I64(p.Id); w.B((byte)p.Type); w.V3(p.Pos); w.B((byte)p.Rot); w.B((byte)p.State); w.I64(p.OwnerKey);
    }

    static BuildPiece ReadPiece(NetReader r) => new()
    {
        Id = r.I64(), Type = (PieceType)r.B(), Pos = r.V3(), Rot = r.B(), State = r.B(), OwnerKey = r.I64(),
    };

    void SetPieceState(long id, int state)
    {
        if (!_pieceNodes.TryGetValue(id, out var node)) return;
        node.SetState(state);
        Broadcast(Op.PieceState, w => { w.I64(id); w.B((byte)state); });
    }

    public void RequestDemolish(long pieceId)
        => Ask(Op.ReqDemolish, w => w.I64(pieceId), () => DoDemolish(Net.I.LocalId, pieceId));

    void DoDemolish(long peer, long id)
    {
        if (!Pieces.ById.TryGetValue(id, out var pc)) return;
        // Only the player whose persistent-id hash matches the piece's owner can pull it down.
        // Anyone else is told so.
        if (pc.OwnerKey != OwnerOf(peer)) { Tell(peer, "That is not yours to pull down."); return; }
        RemovePiece(id);
    }

    void RemovePiece(long id)
    {
        if (!Pieces.ById.TryGetValue(id, out var pc)) return;
        Pieces.Remove(pc);
        // The chest's store goes with the piece. CheckChests later closes it for anyone who had it
        // open, since the piece is gone.
        _chests.Remove(id);
        if (_pieceNodes.Remove(id, out var node)) node.QueueFree();
        Broadcast(Op.PieceRemove, w => w.I64(id));
    }

    // ---- weapons ----------------------------------------------------------------------------

    /// <summary>The range hands out a weapon once, and rounds and arrows up to their caps.</summary>
    public void GiveGun(long peer, ItemId id)
    {
        var bag = BagOf(peer);
        int have = bag.Count(id);
        // Rounds come 120 at a time up to 240 held, arrows 20 at a time up to 60, and anything
        // else only when none is held. For example, holding 200 rounds gives min(120, 40) = 40.
        int n = id == ItemId.Ammo ? Math.Min(120, 240 - have) : id == ItemId.Arrow ? Math.Min(20, 60 - have) : have == 0 ? 1 : 0;
        if (n <= 0) return;
        int left = bag.Add(id, n);
        if (left < n) Gain(peer, id, n - left);
        SendBag(peer);
    }

    public void TakeRounds(long peer, int n)
    {
        var bag = BagOf(peer);
        // Clamped to what the bag holds, so asking for more takes every round left.
        n = Math.Min(n, bag.Count(ItemId.Ammo));
        if (n > 0 && bag.Remove(ItemId.Ammo, n)) SendBag(peer);
    }

    public bool TakeArrow(long peer)
    {
        // Returns false when no arrow could be taken. The bag is resent only on success.
        if (!BagOf(peer).Remove(ItemId.Arrow, 1)) return false;
        SendBag(peer);
        return true;
    }
}
