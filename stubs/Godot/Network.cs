/*
 * Stand-in for the Godot engine: multiplayer. The scene tree's SceneMultiplayer polls its peer every
 * process frame, and what arrived since is raised then, on the main thread, as the API's events. The
 * ENet peer hands the transport on to LiteNetLib over UDP: reliable is reliable-ordered, unreliable is
 * unreliable, unreliable-ordered is sequenced, each Godot channel its own LiteNetLib channel. The
 * server is peer 1; a client picks a random id above 1 when created and sends it with its connect
 * request, which the server refuses when the id is taken or the server is full. The offline peer is
 * the server with no peers.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Godot;

public partial class PacketPeer : RefCounted
{
    internal PacketPeer() { }
}

public partial class MultiplayerPeer : PacketPeer
{
    public enum ConnectionStatus : long { Disconnected, Connecting, Connected }
    public enum TransferModeEnum : long { Unreliable, UnreliableOrdered, Reliable }

    internal int Id;
    internal ConnectionStatus Status;
    internal MultiplayerPeer() { }
    public void Close() => StubClose();
    public void DisconnectPeer(int peer, bool force = false) => StubKick(peer, force);
    public ConnectionStatus GetConnectionStatus() => Status;

    internal virtual void StubClose() { }
    internal virtual void StubKick(int peer, bool force) { }
    internal virtual void StubPoll(MultiplayerApi api) { }
    internal virtual Error StubSend(byte[] bytes, int id, TransferModeEnum mode, int channel) => Error.Unavailable;
}

public partial class OfflineMultiplayerPeer : MultiplayerPeer
{
    public OfflineMultiplayerPeer() { Id = 1; Status = ConnectionStatus.Connected; }
}

public partial class ENetMultiplayerPeer : MultiplayerPeer
{
    readonly EventBasedNetListener _ears = new();
    readonly Dictionary<int, NetPeer> _byId = new();
    readonly Dictionary<NetPeer, int> _ids = new(ReferenceEqualityComparer.Instance);
    NetManager _net;
    MultiplayerApi _api;
    int _max;

    public ENetMultiplayerPeer()
    {
        _ears.ConnectionRequestEvent += Request;
        _ears.PeerConnectedEvent += p =>
        {
            if (Id != 1)
            {
                Map(p, 1);
                Status = ConnectionStatus.Connected;
            }
            if (_ids.TryGetValue(p, out int id)) _api?.StubJoined(id);
            if (Id != 1) _api?.StubConnected();
        };
        _ears.PeerDisconnectedEvent += (p, _) =>
        {
            bool known = _ids.Remove(p, out int id);
            if (known) _byId.Remove(id);
            if (Id == 1)
            {
                if (known) _api?.StubLeft(id);
                return;
            }
            var was = Status;
            Status = ConnectionStatus.Disconnected;
            if (was == ConnectionStatus.Connecting) _api?.StubFailed();
            else if (was == ConnectionStatus.Connected)
            {
                _api?.StubLeft(1);
                _api?.StubServerGone();
            }
        };
        _ears.NetworkReceiveEvent += (p, reader, channel, _) =>
        {
            var bytes = reader.GetRemainingBytes();
            reader.Recycle();
            if (_ids.TryGetValue(p, out int id)) _api?.StubPacket(id, bytes);
        };
    }

    /// <summary>
    /// inBandwidth and outBandwidth are ignored here; Godot's ENet peer passes them to ENet as
    /// bandwidth limits.
    /// </summary>
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_net != null) return Error.AlreadyInUse;
        _max = maxClients;
        if (!Start(maxChannels, port)) return Error.CantCreate;
        Id = 1;
        Status = ConnectionStatus.Connected;
        return Error.Ok;
    }

    /// <summary>
    /// inBandwidth and outBandwidth are ignored here, as in CreateServer; Godot hands them to ENet.
    /// </summary>
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        if (_net != null) return Error.AlreadyInUse;
        if (!Start(channelCount, localPort)) return Error.CantCreate;
        Id = Random.Shared.Next(2, int.MaxValue);
        var hello = new NetDataWriter();
        hello.Put(Id);
        try
        {
            if (_net.Connect(address, port, hello) == null) throw new InvalidOperationException();
        }
        catch (Exception)
        {
            StubClose();
            return Error.CantCreate;
        }
        Status = ConnectionStatus.Connecting;
        return Error.Ok;
    }

    bool Start(int channels, int port)
    {
        _net = new NetManager(_ears) { ChannelsCount = (byte)Math.Clamp(channels, 8, 64) };
        if (_net.Start(port)) return true;
        _net = null;
        return false;
    }

    void Request(ConnectionRequest request)
    {
        int id = request.Data.AvailableBytes >= 4 ? request.Data.GetInt() : 0;
        if (Id != 1 || id < 2 || _byId.ContainsKey(id) || _byId.Count >= _max) request.Reject();
        else Map(request.Accept(), id);
    }

    void Map(NetPeer p, int id)
    {
        _byId[id] = p;
        _ids[p] = id;
    }

    internal override void StubPoll(MultiplayerApi api)
    {
        _api = api;
        _net?.PollEvents();
    }

    internal override void StubClose()
    {
        _net?.Stop();
        _net = null;
        _byId.Clear();
        _ids.Clear();
        Status = ConnectionStatus.Disconnected;
    }

    internal override void StubKick(int peer, bool force)
    {
        if (Id != 1 || !_byId.TryGetValue(peer, out var p)) return;
        if (force) _net.DisconnectPeerForce(p);
        else _net.DisconnectPeer(p);
    }

    internal override Error StubSend(byte[] bytes, int id, TransferModeEnum mode, int channel)
    {
        if (Status != ConnectionStatus.Connected) return Error.Unconfigured;
        if (channel < 0 || channel >= _net.ChannelsCount) return Error.InvalidParameter;
        var how = mode switch
        {
            TransferModeEnum.Reliable => DeliveryMethod.ReliableOrdered,
            TransferModeEnum.UnreliableOrdered => DeliveryMethod.Sequenced,
            _ => DeliveryMethod.Unreliable,
        };
        // A client only ever reaches the server: id 0 becomes 1, another client's id gives
        // InvalidParameter, and a negative id can only match peer 1. Its PeerConnected likewise
        // only fires for peer 1. By default, Godot's SceneMultiplayer relays through the server to
        // and about the other clients.
        if (Id != 1) id = id == 0 ? 1 : id;
        if (id > 0)
        {
            if (!_byId.TryGetValue(id, out var p)) return Error.InvalidParameter;
            Send(p, bytes, (byte)channel, how);
        }
        else
            foreach (var (pid, p) in _byId)
                if (pid != -id) Send(p, bytes, (byte)channel, how);
        return Error.Ok;
    }

    // LiteNetLib splits only reliable packets; a larger unreliable one goes reliable but unordered.
    static void Send(NetPeer p, byte[] bytes, byte channel, DeliveryMethod how)
    {
        if (how != DeliveryMethod.ReliableOrdered && bytes.Length > p.GetMaxSinglePacketSize(how)) how = DeliveryMethod.ReliableUnordered;
        p.Send(bytes, channel, how);
    }
}

public partial class MultiplayerApi : RefCounted
{
    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

    internal MultiplayerApi() { }
    public MultiplayerPeer MultiplayerPeer { get; set; } = new OfflineMultiplayerPeer();
    public event PeerConnectedEventHandler PeerConnected;
    public event PeerDisconnectedEventHandler PeerDisconnected;
    public event Action ConnectedToServer, ConnectionFailed, ServerDisconnected;

    public int GetUniqueId() => MultiplayerPeer?.Id ?? 0;
    public bool IsServer() => MultiplayerPeer?.Id == 1;

    internal void StubJoined(long id) => PeerConnected?.Invoke(id);
    internal void StubLeft(long id) => PeerDisconnected?.Invoke(id);
    internal void StubConnected() => ConnectedToServer?.Invoke();
    internal void StubFailed() => ConnectionFailed?.Invoke();
    internal void StubServerGone() => ServerDisconnected?.Invoke();
    internal virtual void StubPacket(long id, byte[] packet) { }
}

public partial class SceneMultiplayer : MultiplayerApi
{
    public delegate void PeerPacketEventHandler(long id, byte[] packet);

    // The scene tree creates its SceneMultiplayer while it is the current tree; it polls from then on.
    public SceneMultiplayer()
    {
        if (SceneTree.Current is { } tree) tree.StubPoll += _ => MultiplayerPeer?.StubPoll(this);
    }

    public event PeerPacketEventHandler PeerPacket;

    public Error SendBytes(byte[] bytes, int id = 0, MultiplayerPeer.TransferModeEnum mode = MultiplayerPeer.TransferModeEnum.Reliable, int channel = 0) =>
        MultiplayerPeer?.StubSend(bytes, id, mode, channel) ?? Error.Unconfigured;

    internal override void StubPacket(long id, byte[] packet) => PeerPacket?.Invoke(id, packet);
}
