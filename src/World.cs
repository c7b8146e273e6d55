/*
 * The world scene: builds the island from its seed, owns the players, the sky, the inventories,
 * the building pieces and the dropped items, and runs the session in one of three roles. A
 * dedicated server and a host run the game's rules; a client builds the same island from the seed
 * the server sends, predicts its own body and asks the server for everything else. The partial
 * files beside this one hold the packets (World.Net.cs), the requests for items, building and
 * gathering (World.Items.cs), and saving, chat and the console (World.Save.cs).
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public partial class World : Node3D
{
    public const int InventorySize = 30;

    public static World I { get; private set; }
    /// <summary>True once the island is built and the session may run.</summary>
    public new bool Ready { get; private set; }
    public double Now => (Time.GetTicksMsec() - _startMs) / 1000.0;
    public bool IsHost => Game.Mode == SessionMode.Host;
    public string ServerName { get; private set; } = "";
    public int PlayerCount => Players.Count;
    public readonly Dictionary<long, Player> Players = new();
    public Player Local { get; private set; }
    public TerrainGen Gen { get; private set; }
    public ChunkStreamer Terrain { get; private set; }
    public long Seed => Gen?.Seed ?? 0;
    public int MapSize => Gen?.MapSize ?? 0;
    public Sky Sky { get; private set; }
    public Hud Hud { get; private set; }
    public bool WeatherFrozen { get; set; }

    ulong _startMs;
    SceneMultiplayer _mp;
    ServerConsole _console;
    bool _leaving, _quitting;
    double _saveAt;

    public override void _EnterTree()
    {
        I = this;
        _startMs = Time.GetTicksMsec();
    }

    public override void _ExitTree()
    {
        if (Game.RunsServerLogic && Ready && !_leaving) Save();
        _console?.Stop();
        if (Net.I != null)
        {
            Net.I.PeerLeft -= OnPeerLeft;
            Net.I.ServerDisconnected -= OnServerGone;
        }
        if (_mp != null) _mp.PeerPacket -= OnPacket;
        if (I == this) I = null;
    }

    public override void _Ready()
    {
        Name = "World";
        _mp = Multiplayer as SceneMultiplayer;
        bool net = Game.Mode == SessionMode.DedicatedServer || Game.Mode == SessionMode.Client;
        if (net && _mp != null) _mp.PeerPacket += OnPacket;
        if (Net.I != null)
        {
            Net.I.PeerLeft += OnPeerLeft;
            Net.I.ServerDisconnected += OnServerGone;
        }
        Sky = new Sky { Name = "Sky" };
        AddChild(Sky);
        Chat.Attach(this);
        Looks.Attach(this);
        Voice.Attach(this);
        Guns.Attach(this);
        Bears.Attach(this);
        Snakes.Attach(this);
        Mounts.Attach(this);
        GoblinCity.Attach(this);
        WitchCity.Attach(this);
        ScorpionCity.Attach(this);
        if (Game.RunsServerLogic)
        {
            var cfg = Game.ServerCfg;
            ServerName = cfg.Name;
            Build(cfg.Seed, cfg.MapSize);
            if (Game.Args.TimeOfDay >= 0) Sky.TimeOfDay = Game.Args.TimeOfDay;
            Load();
            _saveAt = Now + cfg.SaveInterval;
            if (Game.Mode == SessionMode.Host)
            {
                long me = Net.I.LocalId;
                _ids[me] = PersistentId.Get();
                _bags[me] = LocalInventory;
                GiveKit(LocalInventory);
                Spawn(me, ClientSettings.PlayerName, PlayerRole.Local, true, Returning(me));
            }
            else
            {
                _console = new ServerConsole(RunCommand);
                _console.Start();
            }
            Ready = true;
        }
        else if (Game.Mode == SessionMode.Client)
            SendHello();
    }

    /// <summary>Builds the island from its seed: terrain, towns, waters and the far land.</summary>
    void Build(long seed, int mapSize)
    {
        Gen = new TerrainGen(seed, mapSize);
        MoveSim.WaterAt = Gen.WaterAt;
        bool render = !Game.IsHeadless && Game.HasLocalPlayer;
        Terrain = new ChunkStreamer();
        Terrain.Init(Gen, render);
        Terrain.ViewDistance = ClientSettings.ViewDistance;
        AddChild(Terrain);
        Towns.Build(this, Gen, render);
        Waters.Build(this, Gen, render);
        FarLand.Build(this, Gen, render);
    }

    /// <summary>Adds a body to the world in its role; the local one also gets the HUD and the bot.</summary>
    Player Spawn(long peer, string name, PlayerRole role, bool authoritative, Vector3 at)
    {
        var p = new Player();
        p.Setup(peer, name, role, authoritative, at);
        p.GroundHeight = Gen.Height;
        p.MapHalf = Gen.HalfX;
        p.MapHalfZ = Gen.HalfZ;
        AddChild(p);
        Players[peer] = p;
        if (role != PlayerRole.Local) return p;
        Local = p;
        if (!Game.IsHeadless)
        {
            Hud = new Hud { Name = "Hud" };
            AddChild(Hud);
            Hud.RefreshInput();
        }
        if (Game.Args.Bot) AddChild(new Bot { Name = "Bot" });
        return p;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!Ready || !Game.RunsServerLogic) return;
        foreach (var p in Players.Values)
            if (p.Role == PlayerRole.ServerSim) p.ServerTick();
        List<Player> dead = null;
        foreach (var p in Players.Values)
            if (p.State.Health <= 0) (dead ??= new()).Add(p);
        if (dead != null) foreach (var p in dead) Respawn(p);
        GrowNodes((float)delta);
        ServerSend();
    }

    public override void _Process(double delta)
    {
        _console?.Poll();
        if (Game.Mode == SessionMode.Client && !Ready && Now >= _helloAt) SendHello();
        if (!Ready) return;
        Terrain.CollisionCenters.Clear();
        foreach (var p in Players.Values)
            if (p.Role != PlayerRole.Remote) Terrain.CollisionCenters.Add(p.State.Pos);
        var cam = GetViewport()?.GetCamera3D();
        Terrain.ViewCenter = Terrain.Render ? cam?.GlobalPosition ?? Local?.State.Pos : null;
        FarLand.Frame(Terrain.ViewDistance);
        Waters.Frame();
        if (Game.RunsServerLogic)
        {
            Sky.WeatherTick(delta, WeatherFrozen);
            SkySync(delta);
            CheckChests();
            if (Now >= _saveAt) { Save(); _saveAt = Now + Game.ServerCfg.SaveInterval; }
        }
        if (Game.Args.RunSeconds > 0 && Now >= Game.Args.RunSeconds && !_quitting)
        {
            _quitting = true;
            Game.Log($"Run of {Game.Args.RunSeconds} s over.");
            Scenes.Quit(0);
        }
    }

    /// <summary>A body at no health: off its mount, a fresh start at the range.</summary>
    void Respawn(Player p)
    {
        Mounts.Unseat(p);
        var bag = BagOf(p.PeerId);
        bag.Clear();
        GiveKit(bag);
        SendBag(p.PeerId);
        p.State.Health = MoveSim.HealthMax;
        MoveTo(p, Gen.RangeSpawn(SlotOf(p.PeerId)));
        Guns.Spawned(p.PeerId);
        Tell(p.PeerId, Guns.TakeNote(p.PeerId));
    }

    /// <summary>The host's own body reports its fall damage; a fatal fall respawns it.</summary>
    public void OnLocalAuthorityDamage(float dmg)
    {
        if (Local != null && Local.State.Health <= 0) Respawn(Local);
    }

    public void Tell(long peer, string text) => Chat.Note(peer, text);

    /// <summary>Leaves the world for the main menu, saving first where this side runs the game.</summary>
    public void LeaveToMenu(string reason)
    {
        if (_leaving) return;
        if (Game.RunsServerLogic && Ready) Save();
        _leaving = true;
        Game.LeaveReason = reason;
        Net.I?.Shutdown();
        Scenes.Go(Boot.MenuScene);
    }

    void OnServerGone() => LeaveToMenu("Lost the connection to the server.");

    int SlotOf(long peer)
    {
        int i = 0;
        foreach (var id in Players.Keys) { if (id == peer) return i; i++; }
        return i;
    }

    /// <summary>Puts a body somewhere else at once, on every side.</summary>
    void MoveTo(Player p, Vector3 pos)
    {
        p.Teleport(pos);
        if (p.Role == PlayerRole.ServerSim) SendTo(p.PeerId, Op.Teleport, w => w.V3(pos));
    }
}
