/*
 * Networking through the game's Net node on the loopback address: two scene trees, one hosting on a
 * free port and one connecting, see PeerJoined and Connected and trade a packet each way; hosting on
 * a port already bound fails.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

/// <summary>
/// Each test builds its own scene trees and ticks them by hand. Nothing is delivered unless Pump is
/// running.
/// </summary>
public class NetTests
{
    /// <summary>
    /// Each call makes a separate tree with its own Net node, so a host and a client can live in
    /// one process.
    /// </summary>
    private static (SceneTree, Net) Start()
    {
        var tree = new SceneTree();
        tree._Initialize();
        var net = new Net();
        tree.Root.AddChild(net);
        return (tree, net);
    }

    private static int BoundPort(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

    /// <summary>
    /// Steps every tree, sleeping 5 ms between rounds, until done is true or 5 s have passed. A
    /// timeout returns quietly, and the asserts that follow report the failure.
    /// </summary>
    private static void Pump(Func<bool> done, params SceneTree[] trees)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000)
        {
            foreach (var t in trees) t._Process(1.0 / 60);
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void ClientJoinsHostAndPacketsCrossBothWays()
    {
        int port = Harness.FreePort();
        var (st, server) = Start();
        var (ct, client) = Start();
        long joined = 0, from = 0;
        bool connected = false;
        byte[] atServer = null, atClient = null;
        server.PeerJoined += id => joined = id;
        client.Connected += () => connected = true;
        Assert.Equal(Error.Ok, server.Host(port, 4));
        Assert.Equal(Error.Ok, client.Connect("127.0.0.1", port));
        var smp = (SceneMultiplayer)server.Multiplayer;
        var cmp = (SceneMultiplayer)client.Multiplayer;
        // The packet handlers are hooked before the first Pump, which is when the trees are
        // processed.
        smp.PeerPacket += (id, b) => (from, atServer) = (id, b);
        cmp.PeerPacket += (_, b) => atClient = b;

        Pump(() => joined != 0 && connected, st, ct);
        Assert.True(connected);
        Assert.Equal(client.LocalId, joined);
        Assert.True(server.IsServer && !client.IsServer && client.IsOnline);
        // Peer id 1 is the server in Godot's high-level multiplayer.
        cmp.SendBytes(new byte[] { 1, 2, 3 }, 1);
        // This is sent unreliably on channel 3.
        smp.SendBytes(new byte[] { 4, 5 }, (int)joined, MultiplayerPeer.TransferModeEnum.Unreliable, 3);
        Pump(() => atServer != null && atClient != null, st, ct);
        Assert.Equal(new byte[] { 1, 2, 3 }, atServer);
        Assert.Equal(joined, from);
        Assert.Equal(new byte[] { 4, 5 }, atClient);
        client.Shutdown();
        server.Shutdown();
    }

    [Fact]
    public void HostingOnABusyPortFails()
    {
        // Port 0 lets the system choose a free port. Holding it bound keeps it busy, so Host must
        // fail.
        using var busy = new UdpClient(0);
        var (_, net) = Start();
        Assert.NotEqual(Error.Ok, net.Host(BoundPort(busy), 4));
        Assert.False(net.IsOnline);
    }
}
