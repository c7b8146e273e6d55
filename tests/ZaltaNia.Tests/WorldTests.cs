/*
 * World tests: a dedicated server started through Boot as the program starts it, a bare client
 * and a bare server on loopback for the handshake, inputs, states and
 * leaving, the console and saving, and the server's rules for the requests in a host world.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

/// <summary>
/// Raw peers below build and read packets by hand, so these op bytes have to agree with the ones
/// the game's World sends and expects; every packet starts with Magic and then the op.
/// </summary>
public class WorldTests
{
    const byte Magic = 0xAC, Hello = 1, Welcome = 2, Refuse = 3, Input = 6, State = 7, TownDoor = 21, ReqInteract = 26;

    static WorldTests() => Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(World).Assembly);

    /// <summary>A bare peer on its own tree: sends World packets by hand and keeps the ones it gets.</summary>
    sealed class Raw
    {
        /// <summary>
        /// Each Raw has its own SceneTree, so its multiplayer API stays separate from the game's
        /// tree.
        /// </summary>
        public readonly SceneTree Tree = new();
        /// <summary>
        /// Each entry keeps the sender's peer id and the whole packet, magic and op bytes included.
        /// </summary>
        public readonly List<(long from, byte[] data)> Got = new();
        public readonly SceneMultiplayer Mp;
        public bool Gone;

        public Raw(int port, bool server)
        {
            // The tree is initialized before GetMultiplayer is called on it.
            Tree._Initialize();
            Mp = (SceneMultiplayer)Tree.GetMultiplayer();
            var peer = new ENetMultiplayerPeer();
            // As a server it listens on the port for up to 4 clients; as a client it connects to
            // loopback. Either call must return Ok.
            Assert.Equal(Error.Ok, server ? peer.CreateServer(port, 4) : peer.CreateClient("127.0.0.1", port));
            Mp.MultiplayerPeer = peer;
            // Packets whose first byte isn't Magic are dropped.
            Mp.PeerPacket += (id, b) => { if (b[0] == Magic) Got.Add((id, b)); };
            Mp.ServerDisconnected += () => Gone = true;
        }

        public void Send(long to, byte op, Action<NetWriter> body)
        {
            using var w = new NetWriter();
            w.B(Magic).B(op);
            body(w);
            // Peer 1 is the server in Godot's multiplayer, which is why Hello and the inputs are
            // sent to 1.
            Mp.SendBytes(w.ToArray(), (int)to);
        }

        /// <summary>Once connected, says hello to the server as a client of that protocol.</summary>
        public void Hello(SceneTree server, int protocol, string name)
        {
            Assert.True(Wait(() => Mp.MultiplayerPeer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected, server, Tree));
            // The Hello body is the protocol, the name and a persistent id "pid-" + name, which
            // the save tests later look for in files on disk.
            Send(1, WorldTests.Hello, b => { b.I32(protocol); b.Str(name); b.Str("pid-" + name); });
        }

        public NetReader Last(byte op)
        {
            // With no match, LastOrDefault returns the default tuple, whose data is null, so the
            // null check covers "never received".
            var p = Got.LastOrDefault(g => g.data[1] == op).data;
            if (p == null) return null;
            var r = new NetReader(p);
            // Skips the magic and op bytes so the caller reads from the body.
            r.B(); r.B();
            return r;
        }
    }

    /// <summary>The server's standard input: lines typed by the test.</summary>
    sealed class Typed : TextReader
    {
        public readonly BlockingCollection<string> Lines = new();
        /// <summary>
        /// Take blocks until the test adds a line, and a null line is passed on as the end of
        /// input.
        /// </summary>
        public override string ReadLine() => Lines.Take();
    }

    /// <summary>Starts the program's Boot scene with these game arguments, as the host does.</summary>
    static SceneTree Boot(params string[] args)
    {
        // The stub arguments imitate the command line: everything after "--" is the game's own.
        OS.StubArgs = new[] { "--headless", "--" }.Concat(args).ToArray();
        var tree = Harness.Tree();
        tree.ChangeSceneToFile("res://scenes/Boot.tscn");
        // Boot is done once the current scene is a World that reports ready; the stub arguments
        // are cleared only after that.
        Assert.True(Harness.Until(() => tree.CurrentScene is World { Ready: true }, 20, tree));
        OS.StubArgs = Array.Empty<string>();
        return tree;
    }

    /// <summary>Steps the trees at most 1000 frames a second, so the game's own timeouts leave the network time.</summary>
    static bool Wait(Func<bool> done, params SceneTree[] trees) => Harness.Until(() => { Thread.Sleep(1); return done(); }, 5, trees);

    static string ServerCfg(int port, string dir, int mapSize = 1024)
    {
        string cfg = Path.Combine(dir, "server.cfg");
        // Seed 7 and map size 1024 come back in the Welcome packet, and the half-second save
        // interval makes a save happen while a test is still running.
        File.WriteAllText(cfg, $"[server]\nname=\"T\"\nport={port}\nseed=7\nmap_size={mapSize}\nsave_interval=0.5\n");
        return cfg;
    }

    static World Host(out SceneTree tree, string dir = null)
    {
        tree = Harness.Tree();
        // The host world is built directly on a fresh tree, saving under dir when one is given.
        return Harness.World(tree, SessionMode.Host, saveDir: dir);
    }

    [Fact]
    public void ServerRefusesAnotherProtocolAndPlaysAJoinedClient()
    {
        int port = Harness.FreePort();
        var old = new Raw(port, false);
        var a = new Raw(port, false);
        using var log = new Harness.Log();
        var tree = Boot("--server", "--port", port.ToString(), "--config", ServerCfg(port, Directory.CreateTempSubdirectory().FullName));
        var w = World.I;
        // A dedicated server has no local player.
        Assert.Null(w.Local);

        // A protocol one below the current version must get a Refuse with the matching text, after
        // which the server drops the connection.
        old.Hello(tree, Game.ProtocolVersion - 1, "Old");
        Assert.True(Wait(() => old.Gone, tree, old.Tree));
        Assert.Equal(Game.RefusalText(Game.ProtocolVersion - 1), old.Last(Refuse).Str());

        a.Hello(tree, Game.ProtocolVersion, "A");
        Assert.True(Wait(() => a.Last(Welcome) != null, tree, a.Tree));
        var welcome = a.Last(Welcome);
        // The Welcome body starts with the seed as I64 and the map size as I32, matching the
        // config's 7 and 1024.
        Assert.Equal((7L, 1024), (welcome.I64(), welcome.I32()));
        // Single() also shows that the refused client never became a player.
        long peer = w.Players.Keys.Single();
        Assert.Contains($"A joined (peer {peer})", log.ToString());

        // Walking forward: the server moves the body and sends its owner the state.
        var start = w.Players[peer].State.Pos;
        // Ninety inputs with rising ticks are sent, and each tree is stepped one frame after each
        // send, so the server handles them one per frame.
        for (uint t = 1; t <= 90; t++)
        {
            var input = new MoveInput { Tick = t, MoveY = 1 };
            a.Send(1, Input, b => { b.B(1); input.Write(b); });
            Harness.Frames(tree, 1);
            Harness.Frames(a.Tree, 1);
        }
        var moved = w.Players[peer].State.Pos;
        Assert.True(moved.DistanceTo(start) > 3f);
        // The client's copy must show the move too, through the latest State packet it received.
        Assert.True(Wait(() => a.Last(State) is { } r && MoveState.Read(r).Pos.DistanceTo(start) > 3f, tree, a.Tree));

        // Closing the peer disconnects the client; the server has to remove the player and log the
        // leave.
        a.Mp.MultiplayerPeer.Close();
        Assert.True(Wait(() => w.Players.Count == 0, tree, a.Tree));
        Assert.Contains($"A left (peer {peer})", log.ToString());
        tree._Finalize(); // stops its console
    }

    [Fact]
    public void ClientBuildsTheServersIslandAndIsReconciled()
    {
        int port = Harness.FreePort();
        // Here the roles are reversed: the raw peer is the server and the game runs as the client.
        var server = new Raw(port, true);
        var tree = Harness.Tree();
        // The static launch settings are set as a client start would set them, before connecting.
        Game.Mode = SessionMode.Client;
        Game.Args = new LaunchArgs();
        ClientSettings.PlayerName = "C";
        Net.I.ConnectAndEnterWorld("127.0.0.1", port, null);
        Assert.True(Wait(() => server.Last(Hello) != null, tree, server.Tree));
        // The sender of the last packet is the game client's peer id, which the replies are
        // addressed to.
        var (peer, _) = server.Got.Last();
        var hello = server.Last(Hello);
        Assert.Equal((Game.ProtocolVersion, "C"), (hello.I32(), hello.Str()));
        var at = new Vector3(10, 20, 10);
        // The seed and map size lead the body in the same order the dedicated server's Welcome was
        // read above.
        server.Send(peer, Welcome, b => { b.I64(7); b.I32(1024); b.Str("Raw"); b.V3(at); b.F(12); b.B(0); b.Bool(false); b.F(6); });
        Assert.True(Wait(() => World.I is { Ready: true } w && w.GetTree() == tree, tree, server.Tree));
        var w = World.I;
        // The local player must be the same object as the Players entry under the client's own id.
        Assert.Same(w.Local, w.Players[Net.I.LocalId]);
        Assert.Equal(1024, w.MapSize);
        // The server's 6-minute day: a second is four minutes of it.
        float t0 = w.Sky.TimeOfDay;
        Harness.Frames(tree, 60);
        // Four game minutes a second is 4/60 ≈ 0.0667 hours, which the window brackets.
        Assert.InRange(w.Sky.TimeOfDay - t0, 0.066f, 0.067f);

        // The client walks and sends its inputs; the server's state puts it somewhere else.
        w.Local.BotInput = (ref MoveInput i) => i.MoveY = 1;
        Assert.True(Wait(() => server.Last(Input) != null, tree, server.Tree));
        // The target stands 0.1 above the terrain at (30, 30), and its tick is taken from the
        // client's current tick so the state answers input the client has already sent.
        var there = new MoveState { Pos = new Vector3(30, w.Gen.Height(30, 30) + 0.1f, 30), Health = 100 };
        there.Tick = w.Local.State.Tick;
        server.Send(peer, State, b => there.Write(b));
        Assert.True(Wait(() => w.Local.Reconciliations > 0, tree, server.Tree));
        // After reconciling, the client must end up near the server's position, not where its own
        // prediction put it.
        Assert.True(w.Local.State.Pos.DistanceTo(there.Pos) < 3f);

        server.Mp.MultiplayerPeer.Close();
        // Losing the server sends the client back to the main menu.
        Assert.True(Wait(() => tree.CurrentScene is MainMenu, tree));
    }

    [Fact]
    public void DedicatedServerAnswersItsConsoleAndSavesAndLoadsItsPlayers()
    {
        int port = Harness.FreePort();
        string dir = Directory.CreateTempSubdirectory().FullName, cfg = ServerCfg(port, dir);
        var a = new Raw(port, false);
        using var log = new Harness.Log();
        // Console.In is swapped before Boot so the server's console reads the lines the test adds.
        var typed = new Typed();
        var was = Console.In;
        Console.SetIn(typed);
        var tree = Boot("--server", "--port", port.ToString(), "--config", cfg);
        a.Hello(tree, Game.ProtocolVersion, "A");
        Assert.True(Wait(() => World.I.Players.Count == 1, tree, a.Tree));

        // The lines run in order, so waiting for the reply to "who" also shows the earlier
        // commands were handled; the final null ends the input.
        foreach (var line in new[] { "list", "op A", "ops", "deop A", "who", null }) typed.Lines.Add(line);
        Assert.True(Wait(() => log.ToString().Contains("Unknown command 'who'"), tree, a.Tree));
        Console.SetIn(was);
        string text = log.ToString();
        Assert.Contains("1 online:\n  A  (peer", text);
        Assert.Contains("A is now an operator.", text);
        Assert.Contains("Operators (", text);
        Assert.Contains("A is no longer an operator.", text);
        // After "op A" and then "deop A", the operators file must no longer hold A's persistent
        // id.
        Assert.DoesNotContain("pid-A", File.ReadAllText(Path.Combine(dir, "saves", "operators.txt")));

        // At its interval the server writes its save with the player, and loads it when it starts again.
        int saves = log.ToString().Split("Saved").Length;
        Assert.True(Wait(() => log.ToString().Split("Saved").Length > saves, tree));
        Assert.Contains("pid-A", File.ReadAllText(Path.Combine(dir, "saves", "save.json")));
        tree._Finalize();
        // A second server on the same config, and so the same save directory, must load the saved
        // player; a new port avoids the first server's.
        Boot("--server", "--port", Harness.FreePort().ToString(), "--config", cfg)._Finalize();
        Assert.Contains("0 items, 1 players", log.ToString());
    }

    [Fact]
    public void DeadPlayerRespawnsAtTheRangeWithAFreshKit()
    {
        var w = Host(out var tree);
        w.LocalInventory.Add(ItemId.Stone, 50);
        // Zero health is enough; two frames later the respawn must have run.
        w.Local.State.Health = 0;
        Harness.Frames(tree, 2);
        Assert.Equal(MoveSim.HealthMax, w.Local.State.Health);
        Assert.True(w.Local.State.Pos.DistanceTo(w.Gen.RangeSpawn(0)) < 1.5f);
        Assert.Equal(0, w.LocalInventory.Count(ItemId.Stone));
        // The respawn clears the bag (the 50 stones are gone) and hands out a fresh kit with the
        // hatchet in slot 0.
        Assert.Equal(ItemId.Hatchet, w.LocalInventory.Slots[0].Id);
    }

    /// <summary>Stands the local player on flat-enough ground and returns a point 3.5 m ahead.</summary>
    static Vector3 Ahead(World w)
    {
        var p = w.Local.State.Pos;
        // The point lies 3.5 m along the player's facing, and its Y is set to the terrain height
        // there.
        var aim = p + MoveSim.Forward(w.Local.Yaw) * 3.5f;
        aim.Y = w.Gen.Height(aim.X, aim.Z);
        return aim;
    }

    [Fact]
    public void ItemsMoveBetweenSlotsAndIntoAChestUntilItIsFull()
    {
        var w = Host(out var tree);
        var bag = w.LocalInventory;
        // The arguments read as source container and slot, then target container and slot, with 0
        // the bag and 1 the open chest. Moving slot 0 to the empty slot 10 moves the hatchet; the
        // next call, onto the pickaxe in slot 1, swaps the two.
        w.RequestMoveItem(0, 0, 0, 10);
        Assert.Equal((ItemId.None, ItemId.Hatchet), (bag.Slots[0].Id, bag.Slots[10].Id));
        w.RequestMoveItem(0, 10, 0, 1);
        Assert.Equal((ItemId.Pickaxe, ItemId.Hatchet), (bag.Slots[10].Id, bag.Slots[1].Id));

        bag.Add(ItemId.Wood, 30);
        bag.Add(ItemId.Stone, 10);
        // The wood and stone added just before pay for the chest.
        w.RequestPlace(PieceType.Chest, Ahead(w), true, 0);
        long chest = w.Pieces.Chests.Single().Id;
        // With no chest open, a move into container 1 does nothing.
        w.RequestMoveItem(0, 1, 1, 0);
        Assert.Equal(ItemId.Hatchet, bag.Slots[1].Id); // no chest open
        w.RequestInteract(1, chest);
        Assert.Equal(chest, w.OpenChestId);
        // Twelve stacks of 1000 ammo go into chest slots 0 to 11; Assert.All over every chest slot
        // then also shows the chest has exactly twelve.
        for (int i = 0; i < 12; i++)
        {
            bag.Add(ItemId.Ammo, 1000);
            int s = Array.FindIndex(bag.Slots, x => x.Id == ItemId.Ammo);
            w.RequestMoveItem(0, s, 1, i);
        }
        Assert.All(w.ChestInventory.Slots, s => Assert.Equal((ItemId.Ammo, 1000), (s.Id, s.Count)));
        bag.Add(ItemId.Stone, 20);
        int stone = Array.FindIndex(bag.Slots, x => x.Id == ItemId.Stone);
        // Chest slot 3 already holds ammo, so moving 5 stone onto it is refused and all 20 stay in
        // the bag.
        w.RequestMoveItem(0, stone, 1, 3, 5);
        Assert.Equal(20, bag.Slots[stone].Count);
        // A partial move splits the stack: 400 of slot 2's 1000 go to bag slot 20, leaving 600.
        w.RequestMoveItem(1, 2, 0, 20, 400);
        Assert.Equal((600, 400), (w.ChestInventory.Slots[2].Count, bag.Slots[20].Count));
        w.RequestInteract(3, chest);
        // Interacting with the open chest again closes it, and -1 means no chest is open.
        Assert.Equal(-1, w.OpenChestId);
    }

    [Fact]
    public void DroppedStonesArePickedUpAgain()
    {
        var w = Host(out var tree);
        w.LocalInventory.Add(ItemId.Stone, 10);
        // Four stones are dropped from bag slot 3, leaving 10 − 4 = 6, and one dropped item node
        // holds them.
        w.RequestDrop(3, 4);
        Assert.Equal(6, w.LocalInventory.Count(ItemId.Stone));
        var item = w.GetChildren().OfType<DroppedItemNode>().Single().Item;
        Assert.Equal((ItemId.Stone, 4), (item.Item, item.Count));
        w.RequestInteract(2, item.Id);
        Assert.Equal(10, w.LocalInventory.Count(ItemId.Stone));
        // The picked-up node is removed by the next frame.
        Harness.Frames(tree, 1);
        Assert.Empty(w.GetChildren().OfType<DroppedItemNode>());
    }

    [Fact]
    public void HitsWithTheRightToolDepleteATreeThatGrowsBack()
    {
        var w = Host(out var tree);
        var (x, z) = TerrainGen.ChunkOf(w.Local.State.Pos);
        // The player's chunk is searched first, then chunks up to 2 away in each direction, and
        // the first tree prop found is taken; First() throws if none of the 25 chunks has a tree.
        var (cx, cz, i) = (from dx in new[] { 0, 1, -1, 2, -2 } from dz in new[] { 0, 1, -1, 2, -2 }
            let k = Array.FindIndex(w.Gen.GetProps(x + dx, z + dz), p => p.IsTree) where k >= 0 select (x + dx, z + dz, k)).First();
        var key = new NodeKey(cx, cz, i);
        // Standing 2 m from the trunk keeps the tree in reach.
        w.Local.Teleport(w.Gen.GetProps(cx, cz)[i].Pos + new Vector3(2, 0, 0));
        w.RequestHit(key);
        Assert.Equal(10, w.LocalInventory.Count(ItemId.Wood)); // the hatchet in hand
        w.Local.Hotbar = 1;
        w.RequestHit(key);
        Assert.Equal(13, w.LocalInventory.Count(ItemId.Wood)); // the pickaxe
        // These six pickaxe hits give 3 each: 13 + 18 = 31, so the hit after depletion must add
        // nothing.
        for (int k = 0; k < 6; k++) w.RequestHit(key);
        Assert.True(w.Terrain.IsDepleted(key));
        w.RequestHit(key);
        Assert.Equal(31, w.LocalInventory.Count(ItemId.Wood));
        // One physics step with a 301-second delta is enough for the tree to grow back.
        w._PhysicsProcess(301);
        Assert.False(w.Terrain.IsDepleted(key));
    }

    [Fact]
    public void PlacementPaysAndRefusesAndOnlyTheOwnerDemolishes()
    {
        var w = Host(out var tree);
        var (aim, far) = (Ahead(w), Ahead(w) + new Vector3(40, 0, 0));
        // Fits asks the piece set whether a foundation could go at that point at the player's yaw,
        // without placing anything.
        bool Fits(Vector3 at) => w.Pieces.Compute(PieceType.Foundation, at, true, w.Local.Yaw, 0, w.Gen).Ok;
        Assert.True(Fits(aim) && Fits(far));
        w.RequestPlace(PieceType.Foundation, aim, true, 0);
        Assert.Empty(w.Pieces.ById); // no wood
        w.LocalInventory.Add(ItemId.Wood, 200);
        w.RequestPlace(PieceType.Foundation, far, true, 0);
        Assert.Empty(w.Pieces.ById); // out of reach
        w.RequestPlace(PieceType.Foundation, aim, true, 0);
        var f = w.Pieces.ById.Values.Single();
        Assert.False(Fits(aim));
        w.RequestPlace(PieceType.Foundation, aim, true, 0);
        Assert.Single(w.Pieces.ById); // the slot is taken
        // The first request had no wood and the second was 40 m away, so only one foundation was
        // paid for: 200 − 150 = 50 wood.
        Assert.Equal(150, w.LocalInventory.Count(ItemId.Wood));

        w.RequestPlace(PieceType.Doorway, f.Pos + new Vector3(1.45f, 0.6f, 0), true, 0);
        w.RequestPlace(PieceType.Door, f.Pos + new Vector3(1.5f, 1.2f, 0), true, 0);
        var door = w.Pieces.ById.Values.Single(p => p.Type == PieceType.Door);
        w.RequestInteract(0, door.Id);
        // The door's State goes from closed to 1 after one interaction.
        Assert.Equal(1, door.State);
        // The roof's tilted slab is a shape of its body, so a ray from above stops on it.
        w.RequestPlace(PieceType.Roof, f.Pos + Vector3.Up * 3f, true, 0);
        var roof = w.Pieces.ById.Values.Single(p => p.Type == PieceType.Roof);
        // The ray runs from 5 m above the roof's origin down to 0.2 m above it and only hits layer
        // bit 3 (mask 8); the hit must land 0.6–1 m above the origin.
        var down = PhysicsRayQueryParameters3D.Create(roof.Pos + Vector3.Up * 5f, roof.Pos + Vector3.Up * 0.2f, 1u << 3);
        var hit = w.GetWorld3D().DirectSpaceState.IntersectRay(down);
        Assert.InRange(((Vector3)hit["position"]).Y - roof.Pos.Y, 0.6f, 1f);

        // Changing OwnerKey makes the door belong to someone else, so its demolish is refused,
        // while the player's own foundation can still be demolished.
        door.OwnerKey++;
        w.RequestDemolish(door.Id);
        Assert.True(w.Pieces.ById.ContainsKey(door.Id));
        w.RequestDemolish(f.Id);
        Assert.False(w.Pieces.ById.ContainsKey(f.Id));
    }

    [Fact]
    public void AClientTogglesATownDoorFromAfarAndTheClientsSeeIt()
    {
        int port = Harness.FreePort();
        var a = new Raw(port, false);
        var tree = Boot("--server", "--port", port.ToString(), "--config", ServerCfg(port, Directory.CreateTempSubdirectory().FullName, 8192));
        a.Hello(tree, Game.ProtocolVersion, "A");
        Assert.True(Wait(() => World.I.Players.Count == 1, tree, a.Tree));
        var (id, door) = Towns.Doors.First();
        bool was = door.Open;
        // The player stands more than 6 m from the door, so the toggle is a request from afar.
        Assert.True(World.I.Players.Values.Single().State.Pos.DistanceTo(door.Pos) > 6f);
        a.Send(1, ReqInteract, b => { b.B(9); b.I64(id); });
        // The TownDoor body is read as the door id (I32) and then its open flag; the wait needs a
        // packet for this door with the flag flipped.
        Assert.True(Wait(() => a.Last(TownDoor) is { } r && r.I32() == id && r.Bool() != was, tree, a.Tree));
        Assert.NotEqual(was, door.Open);
        tree._Finalize(); // stops its console
    }

    [Fact]
    public void TheRangeGivesWeaponsOnceAndAmmunitionUpToItsCaps()
    {
        var w = Host(out var tree);
        var bag = w.LocalInventory;
        // Three rounds of gifts: the Wren is given only once, ammo stops at its cap of 240 and
        // arrows at 60.
        for (int i = 0; i < 3; i++)
        {
            w.GiveGun(1, ItemId.Wren);
            w.GiveGun(1, ItemId.Ammo);
            w.GiveGun(1, ItemId.Arrow);
            w.GiveGun(1, ItemId.Arrow);
        }
        Assert.Equal((1, 240, 60), (bag.Count(ItemId.Wren), bag.Count(ItemId.Ammo), bag.Count(ItemId.Arrow)));
        // Asking for 300 rounds with 240 held leaves none.
        w.TakeRounds(1, 300);
        Assert.Equal(0, bag.Count(ItemId.Ammo));
        Assert.True(w.TakeArrow(1));
        // Each arrow taken removes one: 60 − 1 = 59.
        Assert.Equal(59, bag.Count(ItemId.Arrow));
        bag.Remove(ItemId.Arrow, 59);
        // With no arrows left, TakeArrow returns false.
        Assert.False(w.TakeArrow(1));
    }

    [Fact]
    public void SaveBringsBackPiecesChestsBagAndPlaceAndWipeStartsFresh()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var w = Host(out var tree, dir);
        w.LocalInventory.Add(ItemId.Wood, 60);
        w.LocalInventory.Add(ItemId.Stone, 17);
        w.RequestPlace(PieceType.Chest, Ahead(w), true, 0);
        long chest = w.Pieces.Chests.Single().Id;
        w.RequestInteract(1, chest);
        // Twenty-five wood go from bag slot 3 into chest slot 5.
        w.RequestMoveItem(0, 3, 1, 5, 25);
        var place = w.Local.State.Pos + new Vector3(1, 0, 1);
        w.Local.Teleport(place);
        // Leaving to the menu writes the save, and two frames let that finish before the next host
        // loads it.
        w.LeaveToMenu("test");
        Harness.Frames(tree, 2);

        w = Host(out tree, dir);
        Assert.Equal(chest, w.Pieces.Chests.Single().Id);
        // The bag's 5 wood and 7 stone follow from the 60 and 17 added, less the chest's price and
        // the 25 wood moved into the chest.
        Assert.Equal((5, 7), (w.LocalInventory.Count(ItemId.Wood), w.LocalInventory.Count(ItemId.Stone)));
        // Only the horizontal distance is compared, so the player's height may be set again when
        // the world loads.
        Assert.True(new Vector2(w.Local.State.Pos.X - place.X, w.Local.State.Pos.Z - place.Z).Length() < 0.5f);
        w.RequestInteract(1, chest);
        Assert.Equal((ItemId.Wood, 25), (w.ChestInventory.Slots[5].Id, w.ChestInventory.Slots[5].Count));
        // The old world is freed and a frame stepped before the wipe and the next host.
        w.QueueFree();
        Harness.Frames(tree, 1);

        // After the wipe the same save directory must start with no pieces and no wood.
        LocalWorlds.Wipe(new LocalWorldInfo { Dir = dir });
        w = Host(out tree, dir);
        Assert.Empty(w.Pieces.ById);
        Assert.Equal(0, w.LocalInventory.Count(ItemId.Wood));
    }

    [Fact]
    public void ChatHooksNameFindMoveAndSetTheWeather()
    {
        var w = Host(out var tree);
        Assert.Equal((ClientSettings.PlayerName, PersistentId.Get()), w.ChatIdent(1));
        // ChatFind matches the player's name regardless of case, also takes the peer id as text,
        // and returns 0 when nothing matches.
        Assert.Equal((1L, 1L, 0L), (w.ChatFind(ClientSettings.PlayerName.ToUpperInvariant()), w.ChatFind("1"), w.ChatFind("nobody")));
        var to = w.Gen.SpawnPoint(3);
        w.ChatTeleport(1, to, false);
        Assert.Equal(to, w.Local.State.Pos);
        Chat.Submit("/spawn");
        // The chat command "/spawn" must bring the player to within 3 m of ChatSpawn's point.
        Assert.True(w.Local.State.Pos.DistanceTo(w.ChatSpawn()) < 3f);
        w.ChatWeather(Weather.Rain);
        Assert.Equal(Weather.Rain, w.Sky.Weather);
        Chat.Submit("/weather stop");
        // "/weather stop" both freezes the weather and sets it to Clear.
        Assert.True(w.WeatherFrozen && w.Sky.Weather == Weather.Clear);
    }
}
