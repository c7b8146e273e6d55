/*
 * World's packets, magic byte 0xAC. A client says hello with its protocol, name and persistent
 * id; the server answers with the world's seed and state, or with the refusal text and a kick.
 * Then the client sends its inputs, the server its body's state to each owner and everyone's
 * snapshots to all, the clients send requests, and the server the changes that follow from them.
 * A host is offline and sends nothing.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public partial class World
{
    /// <summary>
    /// Every packet starts with this byte, then one Op byte. OnPacket drops anything shorter than
    /// two bytes or starting with another byte.
    /// </summary>
    const byte Magic = 0xAC;

    /// <summary>
    /// Values start at 1 and count up in order, so adding or reordering ops changes the numbers
    /// both sides must agree on.
    /// </summary>
    enum Op : byte
    {
        Hello = 1, Welcome, Refuse, Join, Leave, Input, State, Snap, Teleport, Inv, ChestOpen, Chest,
        ChestClosed, Gain, PieceAdd, PieceRemove, PieceState, ItemAdd, ItemRemove, Depleted, TownDoor, SkyNow,
        ReqMove, ReqDrop, ReqHit, ReqInteract, ReqPlace, ReqDemolish,
    }

    /// <summary>
    /// Maps each peer id to the persistent id from its Hello. OwnerOf hashes this for building
    /// ownership.
    /// </summary>
    readonly Dictionary<long, string> _ids = new();
    int _sendTick;
    /// <summary>
    /// _skyAt is when SkySync next broadcasts the sky, and SendHello sets _helloAt two seconds
    /// ahead.
    /// </summary>
    double _helloAt, _skyAt;

    /// <summary>
    /// Writes the magic byte, the op and then the body. The body may be null for ops with no
    /// payload, such as ChestClosed.
    /// </summary>
    static byte[] Pack(Op op, Action<NetWriter> body)
    {
        using var w = new NetWriter();
        w.B(Magic);
        w.B((byte)op);
        body?.Invoke(w);
        return w.ToArray();
    }

    void SendTo(long peer, Op op, Action<NetWriter> body, bool reliable = true)
    {
        // Nothing is sent without a multiplayer peer, on a host, or to this machine itself.
        // Reliable traffic uses channel 0 and unreliable traffic uses channel 1.
        if (_mp == null || Game.Mode == SessionMode.Host || peer == Net.I?.LocalId) return;
        _mp.SendBytes(Pack(op, body), (int)peer, reliable ? MultiplayerPeer.TransferModeEnum.Reliable
            : MultiplayerPeer.TransferModeEnum.Unreliable, reliable ? 0 : 1);
    }

    /// <summary>To every client that has joined, but one.</summary>
    void Broadcast(Op op, Action<NetWriter> body, long except = 0)
    {
        // Only a dedicated server broadcasts, and only to players whose role is ServerSim.
        if (Game.Mode != SessionMode.DedicatedServer) return;
        foreach (var (id, p) in Players)
            if (id != except && p.Role == PlayerRole.ServerSim) SendTo(id, op, body);
    }

    /// <summary>A request: run at once where this side runs the game, else sent to the server.</summary>
    void Ask(Op op, Action<NetWriter> body, Action here)
    {
        // Where this side runs server logic, the here action runs at once with the local peer id.
        // Otherwise the body goes to peer 1.
        if (Game.RunsServerLogic) here();
        else SendTo(1, op, body);
    }

    void SendHello()
    {
        _helloAt = Now + 2;
        SendTo(1, Op.Hello, w => { w.I32(Game.ProtocolVersion); w.Str(ClientSettings.PlayerName); w.Str(PersistentId.Get()); });
    }

    public void SendInput(byte[] payload)
    {
        if (_mp == null || !Ready) return;
        // Input skips Pack: the payload is copied in after the two header bytes, and the server
        // strips them again with data[2..].
        var data = new byte[payload.Length + 2];
        data[0] = Magic;
        data[1] = (byte)Op.Input;
        payload.CopyTo(data, 2);
        // Sent unreliable on channel 1 to peer 1, so a lost input is not resent.
        _mp.SendBytes(data, 1, MultiplayerPeer.TransferModeEnum.Unreliable, 1);
    }

    void OnPeerLeft(long peer)
    {
        // Only the side running server logic handles leavers, and an unknown peer returns early.
        if (!Game.RunsServerLogic || !Players.Remove(peer, out var p)) return;
        Game.Log($"{p.PlayerName} left (peer {peer})");
        // KeepPlayer and Save run before the bag and the open chest entry are removed. A later
        // BagOf for this peer id would start a fresh bag with the kit.
        KeepPlayer(peer, p);
        Save();
        _bags.Remove(peer);
        _openChest.Remove(peer);
        Mounts.Unseat(p);
        p.QueueFree();
        Broadcast(Op.Leave, w => w.I64(peer));
    }

    /// <summary>Server: every third tick each owner gets its body's state and all get the snapshots.</summary>
    void ServerSend()
    {
        // _sendTick counts every call, and only every third call goes on to send.
        if (Game.Mode != SessionMode.DedicatedServer || ++_sendTick % 3 != 0) return;
        foreach (var p in Players.Values)
            if (p.Role == PlayerRole.ServerSim) SendTo(p.PeerId, Op.State, w => p.State.Write(w), false);
        // One shared snapshot carries every player's row. Its count is a single byte.
        Action<NetWriter> rows = w =>
        {
            w.B((byte)Players.Count);
            foreach (var (id, p) in Players)
            {
                w.I64(id); w.V3(p.State.Pos); w.F(p.Yaw); w.F(p.Pitch);
                w.B((byte)p.State.Flags); w.F(p.State.RollT); w.F(p.State.RollYaw);
            }
        };
        foreach (var p in Players.Values)
            if (p.Role == PlayerRole.ServerSim) SendTo(p.PeerId, Op.Snap, rows, false);
    }

    void SkySync(double delta)
    {
        // Sends the sky at most once every five seconds.
        if (Now < _skyAt) return;
        _skyAt = Now + 5;
        Broadcast(Op.SkyNow, WriteSky);
    }

    void WriteSky(NetWriter w) { w.F(Sky.TimeOfDay); w.B((byte)Sky.Weather); w.Bool(WeatherFrozen); w.F(Game.ServerCfg.DayLengthMinutes); }

    void OnPacket(long from, byte[] data)
    {
        if (data.Length < 2 || data[0] != Magic) return;
        using var r = new NetReader(data);
        // Skips the magic byte, which has already been checked.
        r.B();
        var op = (Op)r.B();
        // The server takes requests from any peer, while a client only accepts packets from peer
        // 1.
        if (Game.RunsServerLogic) OnRequest(from, op, r, data);
        else if (from == 1) OnServer(op, r);
    }

    void OnRequest(long from, Op op, NetReader r, byte[] data)
    {
        // Hello is the only op accepted from a peer that is not yet a player.
        if (op == Op.Hello) { OnHello(from, r.I32(), r.Str(), r.Str()); return; }
        if (!Players.TryGetValue(from, out var p)) return;
        switch (op)
        {
            // Strips the two header bytes and queues the inputs with the time they arrived.
            case Op.Input: p.EnqueueInputs(data[2..], Now); break;
            case Op.ReqMove: DoMove(from, r.B(), r.B(), r.B(), r.B(), r.I32()); break;
            case Op.ReqDrop: DoDrop(from, r.B(), r.I32()); break;
            case Op.ReqHit: DoHit(from, NodeKey.Unpack(r.I64())); break;
            case Op.ReqInteract: DoInteract(from, r.B(), r.I64()); break;
            case Op.ReqPlace: DoPlace(from, (PieceType)r.B(), r.V3(), r.Bool(), r.B()); break;
            case Op.ReqDemolish: DoDemolish(from, r.I64()); break;
        }
    }

    void OnHello(long from, int protocol, string name, string persistent)
    {
        // A mismatched protocol gets the refusal text first. The kick follows on a half-second
        // timer.
        if (protocol != Game.ProtocolVersion)
        {
            Game.Log($"Refused {name} (peer {from}): protocol {protocol}, ours {Game.ProtocolVersion}");
            SendTo(from, Op.Refuse, w => w.Str(Game.RefusalText(protocol)));
            GetTree().CreateTimer(0.5).Timeout += () => Net.I.Kick(from);
            return;
        }
        // Duplicate hellos, and hellos that arrive before this world is ready, are ignored.
        if (Players.ContainsKey(from) || !Ready) return;
        _ids[from] = persistent;
        var p = Spawn(from, name, PlayerRole.ServerSim, false, Returning(from));
        Game.Log($"{name} joined (peer {from})");
        var pos = p.State.Pos;
        // Welcome carries the seed, map size, server name, spawn point and sky, which is what the
        // client needs to Build and spawn.
        SendTo(from, Op.Welcome, w => { w.I64(Gen.Seed); w.I32(Gen.MapSize); w.Str(ServerName); w.V3(pos); WriteSky(w); });
        // The newcomer learns about every other player. The broadcast below then tells everyone
        // but the newcomer about it.
        foreach (var (id, o) in Players)
            if (id != from) SendTo(from, Op.Join, w => { w.I64(id); w.Str(o.PlayerName); w.V3(o.State.Pos); });
        Broadcast(Op.Join, w => { w.I64(from); w.Str(name); w.V3(pos); }, from);
        SendWorldState(from);
        SendBag(from);
        Guns.Spawned(from);
    }

    void OnServer(Op op, NetReader r)
    {
        if (op == Op.Refuse) { LeaveToMenu(r.Str()); return; }
        if (op == Op.Welcome)
        {
            // A second Welcome is ignored once the world is built.
            if (Ready) return;
            long seed = r.I64();
            int size = r.I32();
            ServerName = r.Str();
            var at = r.V3();
            Build(seed, size);
            ReadSky(r);
            Spawn(Net.I.LocalId, ClientSettings.PlayerName, PlayerRole.Local, false, at);
            Ready = true;
            Game.Log($"Joined {ServerName} (seed {seed}, map {size}m)");
            return;
        }
        // Every other op waits until the world is built.
        if (!Ready) return;
        switch (op)
        {
            case Op.Join:
            {
                long id = r.I64();
                string name = r.Str();
                var at = r.V3();
                // Skips itself and players already known, so a repeated Join spawns nobody twice.
                if (id != Net.I.LocalId && !Players.ContainsKey(id)) Spawn(id, name, PlayerRole.Remote, false, at);
                break;
            }
            case Op.Leave:
                if (Players.Remove(r.I64(), out var gone)) gone.QueueFree();
                break;
            case Op.State: Local?.OnServerState(MoveState.Read(r)); break;
            case Op.Snap:
            {
                int n = r.B();
                // Each snapshot is stamped with this machine's receive time in seconds.
                double now = Time.GetTicksMsec() / 1000.0;
                for (int k = 0; k < n; k++)
                {
                    long id = r.I64();
                    var pos = r.V3();
                    float yaw = r.F(), pitch = r.F();
                    var flags = (MoveFlags)r.B();
                    float rollT = r.F(), rollYaw = r.F();
                    // Rows for itself or unknown players are still read fully, which keeps the
                    // reader aligned with the next row.
                    if (id != Net.I.LocalId && Players.TryGetValue(id, out var o))
                        o.PushSnapshot(pos, yaw, pitch, flags, now, rollT, rollYaw);
                }
                break;
            }
            case Op.Teleport: Local?.Teleport(r.V3()); break;
            case Op.Inv: LocalInventory.ReadInto(r); break;
            case Op.ChestOpen:
                OpenChestId = r.I64();
                ChestInventory.ReadInto(r);
                Hud?.OpenChest();
                break;
            case Op.Chest:
                // Contents for a chest other than the open one are left unread.
                if (r.I64() == OpenChestId) ChestInventory.ReadInto(r);
                break;
            case Op.ChestClosed:
                OpenChestId = -1;
                Hud?.CloseChest();
                break;
            case Op.Gain: Hud?.Gain((ItemId)r.B(), r.I32()); break;
            // A client reuses the server's own methods. Their broadcasts do nothing here, since
            // this side is not a dedicated server.
            case Op.PieceAdd: AddPiece(ReadPiece(r)); break;
            case Op.PieceRemove: RemovePiece(r.I64()); break;
            case Op.PieceState: SetPieceState(r.I64(), r.B()); break;
            case Op.ItemAdd: AddDrop(r.I64(), (ItemId)r.B(), r.I32(), r.V3()); break;
            case Op.ItemRemove: RemoveDrop(r.I64()); break;
            case Op.Depleted: Terrain.SetDepleted(NodeKey.Unpack(r.I64()), r.Bool()); break;
            case Op.TownDoor: Towns.SetDoor(r.I32(), r.Bool()); break;
            case Op.SkyNow: ReadSky(r); break;
        }
    }

    /// <summary>
    /// Must read fields in the same order WriteSky writes them.
    /// </summary>
    void ReadSky(NetReader r)
    {
        Sky.TimeOfDay = r.F();
        Sky.Weather = (Weather)r.B();
        WeatherFrozen = r.Bool();
        Game.ServerCfg.DayLengthMinutes = r.F();
    }

    /// <summary>Everything a joining client must see: pieces, dropped items, used-up nodes, open doors.</summary>
    void SendWorldState(long to)
    {
        // Each item goes as its own reliable packet. Only nodes at zero Hp and doors left open are
        // sent.
        foreach (var pc in Pieces.ById.Values) SendTo(to, Op.PieceAdd, w => WritePiece(w, pc));
        foreach (var d in _drops.Values) SendTo(to, Op.ItemAdd, w => WriteDrop(w, d));
        foreach (var key in _nodes.Keys)
            if (_nodes[key].Hp <= 0) SendTo(to, Op.Depleted, w => { w.I64(key); w.Bool(true); });
        foreach (var (id, door) in Towns.Doors)
            if (door.Open) SendTo(to, Op.TownDoor, w => { w.I32(id); w.Bool(true); });
    }
}
