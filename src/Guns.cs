using Godot;

namespace ZaltaNia;

/// <summary>
/// Everything you hold that shoots: guns and bows, the shooting range they are taken from, and the HUD that
/// goes with them. Instant-hit shots are resolved on the server so they land where they are aimed and so you
/// can be killed by them.
///
/// Packets are prefixed with byte 169.
/// </summary>
public static class Guns
{
    internal const byte Magic = 169;
    const byte OpTake = 1, OpShot = 2, OpShotFx = 3, OpHurt = 4, OpConfirm = 5, OpKill = 6, OpConfig = 7,
        OpHeld = 8, OpHello = 9, OpReload = 10;

    const uint TargetLayer = 16;    // range-only collider for pickup points and shootable things (bit 5)
    public const uint HitLayer = 64; // dummy hitboxes (bit 7)

    /// <summary>What the player's own shot can hit.</summary>
    internal const uint RayMask = 91;
    const float SpawnProtect = 4f;

    static World _w;
    static SceneMultiplayer _mp;
    static AudioStreamWav _click, _tick, _ding, _thud;
    static int _voiceNext, _voice3Next;

    // The gun in hand.
    static float _cool, _reload, _heat, _aim, _debt, _vmKick, _flash, _marker, _queued, _noAmmoMsg;
    static bool _aimOn, _markerKill, _markerHead, _gotConfig;
    static double _helloAt;
    static Node3D _vm;
    static MeshInstance3D _flashMesh;

    // The HUD.
    static Control _hud, _scope, _markerBox, _dirPivot;
    static TextureRect _hurtRect;
    static Label _ammoLbl, _nameLbl, _promptLbl, _banner;
    static VBoxContainer _feed;
    static float _hurt, _dirT, _dirAngle, _bannerT;
    static Vector3 _hurtFrom;
    static string _hudName, _hudAmmo;
    static bool _hudOk;

    // The range.
    static Node3D _range;
    static Label3D _board;
    static Vector3 _tablePos, _laneDir;

    // The held model's motion.
    static float _bobPhase, _bobAmp, _sprintK, _draw, _lagYaw, _lagPitch, _lastYaw, _lastPitch, _airY;
    static bool _lagInit;

    // The automated gun test.
    static bool _testOn, _testFire, _testAim, _testDone, _testMoved;
    static float _testT;
    static int _testSlot = -1;

    internal static readonly bool SfxOn = false;

    public static bool Aiming { get; private set; }
    // The mouse sensitivity multiplier while scoped in.
    public static float AimSensitivity { get; private set; } = 1f;
    public static bool Unlimited { get; private set; } = true;

    // This peer's ammo, by gun. Unlimited by default; the server's setting overrides it once it arrives.
    static readonly System.Collections.Generic.Dictionary<ItemId, int> _ammo = new();
    static readonly System.Collections.Generic.Dictionary<ItemId, AudioStreamWav> _shot = new();
    static readonly System.Collections.Generic.List<AudioStreamPlayer> _voices = new();
    static readonly System.Collections.Generic.List<AudioStreamPlayer3D> _voices3 = new();
    static readonly RandomNumberGenerator _rng = new();
    static ItemId _held = ItemId.None;
    static float _fov = -1f;
    static readonly bool _vmLog = System.Environment.GetEnvironmentVariable("ZALTANIA_VM_LOG") != null;
    static readonly bool _log = System.Environment.GetEnvironmentVariable("ZALTANIA_GUN_TEST") != null
        || System.Environment.GetEnvironmentVariable("ZALTANIA_PVP_LOG") != null;

    static readonly System.Collections.Generic.List<(Godot.Label, float)> _feedRows = new();

    // Every shootable target on the range, in build order; its collider carries its index as meta "range_target".
    sealed class Target
    {
        public Node3D Hinge;
        public Vector3 Centre, Normal;
        public float Radius;
        public float Down;
    }

    static readonly System.Collections.Generic.List<Target> _targets = new();

    // The dummies that stand beside the range lane (index i is _bots[i]); their hit shapes carry it as "hit_bot".
    sealed class RangeBot
    {
        public Node3D Root;
        public IBody Body;
        public Label3D Tag;
        public Vector3 Pos;
        public float Yaw;
        public float Hp = 100;
        public float Down, Tip;
        public StaticBody3D[] Shapes = System.Array.Empty<StaticBody3D>();
    }

    static readonly System.Collections.Generic.List<RangeBot> _bots = new();

    /// <summary>Where the dummies stand, measured out from the table along the lane and then across it. One is
    /// built at a time while the player is near the range, so visiting never costs a burst of building at once.</summary>
    static readonly (float Out, float Side)[] BotSpots =
    {
        (12f, -7f), (17f, -9.5f), (25f, -8f), (37f, -10f), (56f, -9f), (86f, -11f),
    };

    // Short-lived things the player can see that are not part of the map.
    static readonly System.Collections.Generic.List<(Godot.Node3D, float, float, Godot.Vector3)> _fx = new();

    // Range shooting scoreboard.
    static int _shots, _hits, _score, _streak, _best, _botDrops;
    static float _botBuild;

    // ---- per-session state (reset in Attach) -------------------------------------------------------------

    static int _srvTick;

    public static void Attach(World w)
    {
        _w = w;
        _range = null;
        _board = null;
        _hud = null;
        _vm = null;
        _targets.Clear();
        _bots.Clear();
        _fx.Clear();
        _voices.Clear();
        _voices3.Clear();
        _ammo.Clear();
        _feedRows.Clear();
        _lastShot.Clear();
        _spawnAt.Clear();
        _notes.Clear();
        _heldSent.Clear();
        Bows.Reset();
        _heldBy.Clear();
        _held = ItemId.None;
        _shots = _hits = _score = _streak = _best = 0;
        _botDrops = 0;
        _fov = -1;
        _botBuild = _bannerT = _dirT = _hurt = 0;
        _gotConfig = Aiming = _aimOn = false;
        _helloAt = 0;
        _testT = 0;
        _testDone = _testOn = false;
        AimSensitivity = 1;
        Unlimited = Game.Mode != SessionMode.DedicatedServer || Game.ServerCfg.UnlimitedAmmo;

        var tree = w.GetTree();
        var mp = _mp = w.Multiplayer as SceneMultiplayer;
        bool net = mp != null && (Game.Mode == SessionMode.DedicatedServer || Game.Mode == SessionMode.Client);
        SceneMultiplayer.PeerPacketEventHandler onPacket = OnPacket;
        if (net) mp.PeerPacket += onPacket;
        System.Action tick = Tick;
        System.Action srv = ServerTick;
        if (Game.RunsServerLogic) tree.PhysicsFrame += srv;
        if (!Game.IsHeadless) tree.ProcessFrame += tick;

        w.TreeExiting += () =>
        {
            if (net) mp.PeerPacket -= onPacket;
            if (Game.RunsServerLogic) tree.PhysicsFrame -= srv;
            if (!Game.IsHeadless) tree.ProcessFrame -= tick;
            AimSensitivity = 1;
            Aiming = false;
            if (_w == w) { _w = null; _mp = null; }
        };
    }

    public static float Fov(float normal) => _fov > 0 ? _fov : normal;

    /// <summary>A peer has (re)spawned; its spawn protection starts now.</summary>
    public static void Spawned(long peer)
    {
        if (_w != null) _spawnAt[peer] = _w.Now;
    }

    /// <summary>The line left for a peer's next spawn, if any, and forgets it.</summary>
    public static string TakeNote(long peer) => _notes.Remove(peer, out var note) ? note : null;

    // When each peer last fired, so the server can refuse a second shot that arrives inside the first
    // one's interval (a client that lies about its rate of fire would otherwise multiply its damage).
    static readonly System.Collections.Generic.Dictionary<long, double> _lastShot = new();
    // When each peer last (re)spawned, for the spawn-kill grace period.
    static readonly System.Collections.Generic.Dictionary<long, double> _spawnAt = new();
    // A line for each peer the next time it spawns (why you just died).
    static readonly System.Collections.Generic.Dictionary<long, string> _notes = new();
    // What the server last told everyone each peer is holding.
    static readonly System.Collections.Generic.Dictionary<long, ItemId> _heldSent = new();
    // What each other peer is holding, as this client last heard it.
    static readonly System.Collections.Generic.Dictionary<long, ItemId> _heldBy = new();

    static void ServerTick()
    {
        // Every twelfth physics frame, changes in what each player holds are broadcast.
        var w = _w;
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || ++_srvTick % 12 != 0) return;
        System.Collections.Generic.List<(long, ItemId)> changed = null;
        foreach (var kv in w.Players)
        {
            var held = w.HeldItem(kv.Key);
            if (!_heldSent.TryGetValue(kv.Key, out var was) || was != held)
            {
                _heldSent[kv.Key] = held;
                (changed ??= new()).Add((kv.Key, held));
            }
        }
        // Peers that have left are forgotten.
        if (_heldSent.Count > w.Players.Count)
            foreach (long q in new System.Collections.Generic.List<long>(_heldSent.Keys))
                if (!w.Players.ContainsKey(q)) { _heldSent.Remove(q); Bows.Forget(q); _lastShot.Remove(q); _spawnAt.Remove(q); _notes.Remove(q); }
        if (changed != null)
        {
            var pkt = HeldPacket(changed);
            foreach (long q in w.Players.Keys) SendTo(q, pkt);
        }
    }

    static byte[] HeldPacket(System.Collections.Generic.List<(long, ItemId)> rows)
    {
        using var wr = new NetWriter();
        wr.B(Magic); wr.B(OpHeld); wr.B((byte)System.Math.Min(rows.Count, 255));
        for (int i = 0; i < rows.Count && i < 255; i++) { wr.I64(rows[i].Item1); wr.B((byte)rows[i].Item2); }
        return wr.ToArray();
    }

    internal static void SendTo(long peer, byte[] packet)
    {
        // The host's own computer does not send packets to itself, so its local client is called directly.
        if (peer == Net.I.LocalId) { if (Game.HasLocalPlayer) ClientPacket(packet); return; }
        _mp?.SendBytes(packet, (int)peer);
    }

    internal static void ToServer(byte[] packet)
    {
        if (Game.RunsServerLogic) ServerPacket(Net.I.LocalId, packet);
        else _mp?.SendBytes(packet, 1);
    }

    // Only this module's packets. The server handles them as the server; a client only takes them from the server.
    static void OnPacket(long from, byte[] data)
    {
        if (data.Length < 2 || data[0] != Magic || _w == null) return;
        if (Game.RunsServerLogic) ServerPacket(from, data);
        else if (from == 1) ClientPacket(data);
    }

    // The server's handlers. Players are looked up here rather than trusted: a packet names a victim by
    // peer id, and the only peers that exist are the ones connected to this world right now.
    static void ServerPacket(long from, byte[] data)
    {
        var w = _w;
        if (w == null || !w.Players.TryGetValue(from, out var shooter)) return;

        using var r = new NetReader(data);
        r.B(); // magic
        byte op = r.B();

        if (op == OpTake && data.Length == 3)
        {
            w.GiveGun(from, (ItemId)data[2]);
        }
        else if (op == OpHello)
        {
            SendTo(from, new[] { Magic, OpConfig, (byte)(Unlimited ? 1 : 0) });
            var rows = new System.Collections.Generic.List<(long, ItemId)>();
            foreach (var kv in _heldSent) rows.Add((kv.Key, kv.Value));
            SendTo(from, HeldPacket(rows));
            Bows.Hello(from);
        }
        else if (op == OpReload && data.Length == 4)
        {   // The client fires locally, so the server's count can only follow along.
            if (!Unlimited && GunDef.Of((ItemId)data[2]) != null) w.TakeRounds(from, data[3]);
        }
        else if (op == OpShot && data.Length == 36)
        {
            var g = GunDef.Of((ItemId)r.B());
            var origin = r.V3(); var end = r.V3();
            int kind = r.B(); long victim = r.I64();

            double now = w.Now;
            // Refused: dead, not holding this gun, rolling, firing from somewhere else, from or to a point
            // that is not finite, or faster than the gun's rate of fire allows.
            if (g == null || shooter.State.Health <= 0 || w.HeldItem(from) != g.Id
                || MoveSim.Rolling(shooter.State) || origin.DistanceTo(shooter.State.Pos + Vector3.Up * 1.5f) > 6
                || !origin.IsFinite() || !end.IsFinite()
                || _lastShot.TryGetValue(from, out double prev) && now - prev < 60.0 / g.Rpm * 0.55) return;
            _lastShot[from] = now;
            // A shot ends the shooter's own spawn protection.
            _spawnAt.Remove(from);

            // Heard and seen by everyone within 450 m.
            using (var wr = new NetWriter())
            {
                wr.B(Magic); wr.B(OpShotFx); wr.I64(from); wr.B((byte)g.Id);
                wr.V3(origin); wr.V3(end);
                byte[] pkt = wr.ToArray();
                foreach (var kv in w.Players)
                    if (kv.Key != from && kv.Value.State.Pos.DistanceSquaredTo(origin) < 450f * 450f) SendTo(kv.Key, pkt);
            }

            if (kind != 0 && victim < 0) Bears.SrvShot(w, shooter, (int)(-victim - 1), g, kind == 2, origin, end);
            else if (kind != 0 && victim != from && w.Players.TryGetValue(victim, out var v))
                Damage(w, shooter, v, g, kind == 2, origin, end, now);
        }
        else
            Bows.ServerPacket(w, shooter, from, data);
    }

    internal static void NoSpawnProtect(long peer) => _spawnAt.Remove(peer);

    /// <summary>Tells a shooter what their hit on an animal did, so the hit marker and damage number show.</summary>
    internal static void ConfirmAnimal(long shooter, long who, float dmg, bool head, bool killed)
    {
        using var wr = new NetWriter();
        wr.B(Magic); wr.B(OpConfirm); wr.I64(who); wr.F(dmg); wr.Bool(head); wr.Bool(killed);
        SendTo(shooter, wr.ToArray());
    }

    /// <summary>An animal has hurt this player. The same packet a gun uses, so the HUD shows it the same way;
    /// if it killed them, the note is left for their next spawn.</summary>
    internal static void HurtByAnimal(World w, Player v, float dmg, Godot.Vector3 from, string note, string what = "A black bear")
    {
        if (v.State.Health <= 0) return;
        v.State.Health -= dmg; _spawnAt.Remove(v.PeerId);
        using (var wr = new NetWriter())
        {
            wr.B(Magic); wr.B(OpHurt); wr.I64(0); wr.F(dmg); wr.V3(from);
            SendTo(v.PeerId, wr.ToArray());
        }
        if (v.State.Health <= 0)
        {
            _notes[v.PeerId] = note;
            Game.Log(what + " killed " + v.PlayerName + ".");
        }
    }

    internal static void Damage(World w, Player shooter, Player v, GunDef g, bool head, Vector3 origin, Vector3 end, double now)
    {
        if (v.State.Health <= 0 || end.DistanceTo(v.State.Pos + Vector3.Up * 0.9f) > 6) return;

        // Spawn protection: a peer that respawned a moment ago takes no bullets, so nobody can be shot the
        // instant they arrive. The shot's own fx was still broadcast: it happened, it just missed.
        if (_spawnAt.TryGetValue(v.PeerId, out double since) && now - since < SpawnProtect) return;

        float dmg = g.DamageAt(origin.DistanceTo(end)) * (head ? g.HeadMult : 1f);
        v.State.Health -= dmg;
        bool killed = v.State.Health <= 0;

        using (var wr = new NetWriter())
        {   // The victim learns the damage and where the shot came from.
            wr.B(Magic); wr.B(OpHurt); wr.I64(shooter.PeerId); wr.F(dmg); wr.V3(shooter.State.Pos);
            SendTo(v.PeerId, wr.ToArray());
        }
        using (var wr = new NetWriter())
        {   // The shooter gets a hit confirmation.
            wr.B(Magic); wr.B(OpConfirm); wr.I64(v.PeerId); wr.F(dmg); wr.Bool(head); wr.Bool(killed);
            SendTo(shooter.PeerId, wr.ToArray());
        }
        if (!killed) return;

        _notes[v.PeerId] = $"{shooter.PlayerName} killed you with the {g.Name}{(head ? " (headshot)" : "")}. Respawned at the range.";
        Game.Log($"{shooter.PlayerName} killed {v.PlayerName} with the {g.Name}{(head ? " (headshot)" : "")}.");
        using (var wr = new NetWriter())
        {
            wr.B(Magic); wr.B(OpKill); wr.I64(shooter.PeerId); wr.I64(v.PeerId);
            wr.B((byte)g.Id); wr.Bool(head); wr.Str(shooter.PlayerName); wr.Str(v.PlayerName);
            byte[] pkt = wr.ToArray();
            foreach (var kv in w.Players) SendTo(kv.Key, pkt);
        }
    }

    static void ClientPacket(byte[] data)
    {
        var w = _w;
        if (w == null || Game.IsHeadless) return;
        using var r = new NetReader(data);
        r.B(); // magic
        byte op = r.B();

        if (op == OpConfig)
        {
            Unlimited = r.B() != 0;
            _gotConfig = true;
        }
        else if (op == OpHeld)
        {
            int n = r.B();
            for (int i = 0; i < n; i++) _heldBy[r.I64()] = (ItemId)r.B();
        }
        else if (op == OpShotFx)
        {
            long who = r.I64();
            var g = GunDef.Of((ItemId)r.B());
            var origin = r.V3(); var end = r.V3();
            if (g == null) return;
            // Drawn from the shooter's head when we can see them, so the tracer leaves their gun.
            var seen = (end - origin).Normalized();
            if (w.Players.TryGetValue(who, out var p) && GodotObject.IsInstanceValid(p)
                && p.Head.GlobalPosition.DistanceTo(origin) < 9)
            {
                origin = p.Head.GlobalPosition;
                seen = (end - origin).Normalized();
            }
            Tracer(w, origin + seen * 0.7f - Vector3.Up * 0.12f, end);
            // No puff right at our own head, where it would fill the screen.
            if (w.Local == null || end.DistanceTo(w.Local.Head.GlobalPosition) > 2.5f)
                Puff(w, end, new Color(0.75f, 0.7f, 0.6f, 0.9f), 0.09f, 0.35f);
            Play3D(w, _shot.TryGetValue(g.Id, out var s) ? s : Shot(g), origin, _rng.RandfRange(0.96f, 1.04f));
        }
        else if (op == OpHurt)
        {
            long who = r.I64(); float dmg = r.F(); var from = r.V3();
            if (_log) Game.Log($"PVP hurt {dmg:0.0}, health was {w.Local?.State.Health:0.0}");
            _hurtFrom = from;
            _hurt = Mathf.Min(1f, _hurt + 0.25f + dmg / 80f);
            _dirT = 1.6f;
            Play(_thud, _rng.RandfRange(0.9f, 1.1f), -2f);
        }
        else if (op == OpConfirm)
        {
            long who = r.I64(); float dmg = r.F(); bool head = r.Bool(); bool killed = r.Bool();
            if (_log) Game.Log($"PVP my hit landed: {dmg:0.0}{(head ? " head" : "")}{(killed ? " KILL" : "")}");
            _marker = killed ? 0.4f : 0.2f;
            _markerKill = killed; _markerHead = head;
            Play(killed ? _ding : _tick, head ? 1.25f : 1f, killed ? -4f : -7f);
            // Fly the damage number from whatever was struck: a player, or a bear (negative ids) from its
            // last known place.
            if (w.Players.TryGetValue(who, out var hitP) && GodotObject.IsInstanceValid(hitP))
                Number(w, hitP.GlobalPosition + Vector3.Up * 2f, dmg, head, hitP.GlobalPosition.DistanceTo(w.Local?.GlobalPosition ?? Vector3.Zero));
            else if (who < 0 && Bears.PosOf((int)(-who - 1)) is { } bp)
                Number(w, bp + Vector3.Up * 1.5f, dmg, head, bp.DistanceTo(w.Local?.GlobalPosition ?? Vector3.Zero));
        }
        else if (op == OpKill)
        {
            long shooter = r.I64(); long victim = r.I64();
            var ammo = (ItemId)r.B();
            string gun = GunDef.Of(ammo)?.Name ?? Items.NameOf(ammo);
            bool head = r.Bool(); string a = r.Str(); string b = r.Str();
            long me = Net.I.LocalId;
            if (_log) Game.Log($"PVP kill feed: {a} [{gun}] {b}{(victim == me ? "  (that is me)" : "")}");
            FeedRow($"{a}   [{gun}{(head ? " · head" : "")}]   {b}", shooter == me ? Ui.Good : victim == me ? Ui.Danger : Ui.Text);
            if (victim == me)
            {
                Banner("KILLED BY " + a.ToUpperInvariant(), Ui.Danger);
                _hurt = 1;
                _aimOn = false;
            }
            else if (shooter == me) Banner("You killed " + b, Ui.Good);
        }
        else
            Bows.ClientPacket(w, data);
    }

    // ---- the client -------------------------------------------------------------------------------------

    static void Tick()
    {
        var w = _w;
        if (w == null || !GodotObject.IsInstanceValid(w) || w.Local == null || w.Gen == null) return;
        var p = w.Local;
        float dt = (float)w.GetProcessDeltaTime();

        // The reply to hello can be lost, so an unanswered hello is simply repeated until an answer arrives.
        if (Game.Mode == SessionMode.Client && !_gotConfig && w.Now > _helloAt)
        {
            _helloAt = w.Now + 1.5;
            ToServer(new byte[] { Magic, OpHello });
        }

        EnsureRange(w);
        EnsureHud(w);
        UpdateFx(dt);
        UpdateBots(w, p, dt);

        // What everyone else is holding.
        foreach (var kv in w.Players)
            if (kv.Value.Role == PlayerRole.Remote && GodotObject.IsInstanceValid(kv.Value))
                kv.Value.SetHeld(_heldBy.TryGetValue(kv.Key, out var g) ? g : ItemId.None);

        var cam = ((Node)w).GetViewport().GetCamera3D();
        if (cam == null) return;
        TestHook(w, p, dt);

        // A mounted player holds nothing.
        var held = p.Mounted ? ItemId.None : w.LocalInventory.Slots[Mathf.Clamp(p.Hotbar, 0, 5)].Id;
        var g2 = GunDef.Of(held);
        // Only play the game while the game has the mouse; any menu or chat releases it.
        bool playing = (!p.InputBlocked && Input.MouseMode == Input.MouseModeEnum.Captured) || _testOn;

        // Switching guns.
        if (held != _held)
        {
            _held = held;
            _reload = 0;
            _cool = Mathf.Max(_cool, 0.25f);
            _heat = 0;
            _aimOn = false;
            _queued = 0;
            ShowModel(cam, g2);
        }

        p.SetHeld(held);
        HeldItems.Frame(cam, p, held, playing, dt);
        Pickup(w, p, cam, playing);
        Bows.Frame(w, p, cam, held, playing, dt);

        _heat = Mathf.MoveToward(_heat, 0, dt * 5f);
        _marker = Mathf.Max(0, _marker - dt);
        _flash = Mathf.Max(0, _flash - dt);
        _noAmmoMsg = Mathf.Max(0, _noAmmoMsg - dt);
        _vmKick = Mathf.MoveToward(_vmKick, 0, dt * 7f);

        // Recoil recovers, so aiming down a drifting line means tapping back down onto it.
        if (_debt > 0)
        {
            float back = Mathf.Min(_debt, dt * Mathf.DegToRad(14f));
            _debt -= back;
            p.Pitch -= back;
        }

        if (g2 == null)
        {
            _aim = Mathf.MoveToward(_aim, 0, dt * 8);
            _fov = Bows.Fov;
            _cool = Mathf.Max(0, _cool - dt);
            _aimOn = false;
            // A drawn bow counts as aiming.
            Aiming = Bows.Drawing;
            AimSensitivity = 1;
            RefreshHud(w, p, null, false, dt);
            return;
        }

        if (!_ammo.ContainsKey(g2.Id)) _ammo[g2.Id] = g2.Mag;

        bool reloading = _reload > 0;
        if (reloading) { _reload -= dt; if (_reload <= 0) { FinishReload(w, g2); reloading = false; } }

        _aimOn = playing ? Input.IsActionPressed("secondary") && !p.ViewTurnedAway : false;
        bool aiming = playing && !reloading && (_aimOn || _testAim);
        Aiming = aiming;
        _aim = Mathf.MoveToward(_aim, aiming ? 1 : 0, dt * (g2.Scope ? 5f : 9f));
        float k = _aim * _aim * (3 - 2 * _aim);
        _fov = g2.AimFov > 0 ? Mathf.Lerp(ClientSettings.Fov, g2.AimFov, k) : -1;
        AimSensitivity = g2.AimFov > 0 ? Mathf.Lerp(1f, g2.AimFov / ClientSettings.Fov, k) : 1;

        _cool -= dt;

        // A press is queued briefly, so a semi-auto tap that lands during the cooldown still fires.
        bool test1 = _testFire && _testT > 4.2f;
        if (playing && Input.IsActionJustPressed("primary")) _queued = 0.14f;
        _queued = Mathf.Max(0, _queued - dt);
        // Sliding and tumbling cannot shoot, so any trigger pull that lapses there is forgotten rather than
        // fired later the instant the body stands back up.
        if (p.ViewTurnedAway || MoveSim.Rolling(p.State)) _queued = 0;
        bool fire = playing && !reloading && !p.ViewTurnedAway && !MoveSim.Rolling(p.State)
            && ((g2.Auto ? Input.IsActionPressed("primary") : _queued > 0) || test1);
        if (fire)
            // Enough to catch up in one frame, but bounded: after a dropped frame or a long lag spike this
            // must not dump a whole magazine the instant the player does anything.
            for (int i = 0; i < 3 && _cool <= 0; i++)
            {
                if (_ammo[g2.Id] <= 0)
                {
                    StartReload(w, g2);
                    _cool = 0;
                    break;
                }
                Fire(w, p, cam, g2, k);
                _cool += 60f / g2.Rpm;
                _queued = 0;
                if (!g2.Auto) break;
            }
        // A held trigger may carry a frame's worth of cooldown over; a released one may not.
        _cool = Mathf.Max(_cool, fire ? -0.05f : 0f);

        reloading = _reload > 0;
        if (playing && !reloading && _ammo[g2.Id] < g2.Mag
            && (Input.IsActionJustPressed("reload") || (_ammo[g2.Id] <= 0 && _cool <= 0)))
        {
            StartReload(w, g2);
            reloading = _reload > 0;
        }

        PlaceModel(cam, p, g2, k, reloading, dt);
        RefreshHud(w, p, g2, reloading, dt);
    }

    static void StartReload(World w, GunDef g)
    {
        if (_reload > 0) return;
        if (!Unlimited && w.LocalInventory.Count(ItemId.Ammo) <= 0)
        {
            if (_noAmmoMsg <= 0) { _noAmmoMsg = 3; Play(_click, 0.7f, -4f); w.Hud?.Message("Out of rounds. The ammo box on the range's gun table has more."); }
            _cool = Mathf.Max(_cool, 0.3f);
            return;
        }
        _reload = g.Reload;
        Play(_click, 0.9f, -4f);
    }

    static void FinishReload(World w, GunDef g)
    {
        int need = g.Mag - _ammo[g.Id];
        if (!Unlimited)
        {
            need = System.Math.Min(need, w.LocalInventory.Count(ItemId.Ammo));
            // Tell the server, so its count of carried rounds follows.
            if (need > 0) ToServer(new[] { Magic, OpReload, (byte)g.Id, (byte)need });
        }
        _ammo[g.Id] += System.Math.Max(0, need);
        if (_log) Game.Log($"GUNTEST reloaded {g.Name} +{need}, unlimited {Unlimited}, rounds carried before {w.LocalInventory.Count(ItemId.Ammo)}");
        Play(_click, 1.3f, -6f);
    }

    // ---- firing -----------------------------------------------------------------------------------------

    static void Fire(World w, Player p, Camera3D cam, GunDef g, float aimK)
    {
        _ammo[g.Id]--;

        // Spread: the standing number, open up while bullets are arriving quickly, and snap shut when aiming.
        float moving = Mathf.Clamp(new Vector2(p.State.Vel.X, p.State.Vel.Z).Length() / 7f, 0, p.Mounted ? 1.4f : 1f);
        bool crouched = p.State.Has(MoveFlags.Crouched) && !p.State.Has(MoveFlags.Sliding);
        float cone = (Mathf.Min(g.Spread + _heat * g.SpreadGrow, g.SpreadMax) + (1 - aimK) * (0.35f + g.HipPenalty))
            * (crouched ? 0.8f : 1f) + moving * moving * g.MovePenalty * (p.Mounted ? 1.2f : 3.2f)
            + (p.State.Has(MoveFlags.OnFloor) ? 0 : 5f);
        _heat += 1;

        var basis = cam.GlobalTransform.Basis;
        float a = _rng.Randf() * Mathf.Tau, rr = Mathf.Tan(Mathf.DegToRad(cone)) * Mathf.Sqrt(_rng.Randf());
        var dir = (-basis.Z + basis.X * Mathf.Cos(a) * rr + basis.Y * Mathf.Sin(a) * rr).Normalized();

        var origin = cam.GlobalPosition;
        var aimEnd = origin + dir * 600f;
        var q = PhysicsRayQueryParameters3D.Create(origin, aimEnd, RayMask, p.RayExclude());
        var hit = w.GetWorld3D().DirectSpaceState.IntersectRay(q);

        var end = aimEnd;
        bool hitTarget = false;
        int kind = 0; // 0 nothing, 1 flesh, 2 head
        long victim = 0;

        // Only shots from beside the table count on the scoreboard.
        bool onRange = _range != null && p.GlobalPosition.DistanceTo(_tablePos) < 18f;
        if (onRange) _shots++;

        if (hit.Count > 0)
        {
            end = (Vector3)hit["position"];
            if (hit["collider"].Obj is Node coll && coll.HasMeta("range_target"))
                hitTarget = HitTarget((int)coll.GetMeta("range_target"), end, g);
            else if (hit["collider"].Obj is Node b && b.HasMeta("hit_bot"))
                hitTarget = HitBot(w, (int)b.GetMeta("hit_bot"), (bool)b.GetMeta("hit_head"), end, g, origin.DistanceTo(end));
            else if (hit["collider"].Obj is Node bear && bear.HasMeta("hit_bear"))
            {
                // A bear is the server's to hurt: the host does it here, a client sends it along.
                bool head = (bool)bear.GetMeta("hit_head");
                Puff(w, end, new Color(0.75f, 0.1f, 0.08f, 0.9f), 0.08f, 0.28f);
                if (Game.RunsServerLogic) Bears.SrvShot(w, p, (int)bear.GetMeta("hit_bear"), g, head, origin, end);
                else { victim = -(long)(int)bear.GetMeta("hit_bear") - 1; kind = head ? 2 : 1; }
            }
            else if (hit["collider"].Obj is Node c && c.HasMeta("hit_peer"))
            {
                // Another player. Damage is the server's to decide; this only says what the shot landed on.
                victim = (long)c.GetMeta("hit_peer"); kind = (bool)c.GetMeta("hit_head") ? 2 : 1;
                Puff(w, end, new Color(0.75f, 0.1f, 0.08f, 0.9f), 0.07f, 0.25f);
            }
            else Puff(w, end, new Color(0.75f, 0.7f, 0.6f, 0.9f), 0.09f, 0.35f);
        }
        if (onRange && !hitTarget) _streak = 0;
        RefreshBoard();

        if (Game.Mode == SessionMode.Client)
        {
            using var wr = new NetWriter();
            wr.B(Magic); wr.B(OpShot); wr.B((byte)g.Id); wr.V3(origin); wr.V3(end);
            wr.B((byte)kind); wr.I64(victim);
            // A bullet cannot be taken back, so it is sent the same frame it was fired.
            ToServer(wr.ToArray());
            if (_testOn) Game.Log($"GUNTEST shot {g.Name} kind {kind} victim {victim}");
        }

        // Recoil: a climb the eye has to fight back, softened when aiming and after the sixth shot of a burst,
        // plus a sideways sway that grows through a burst.
        float gun = _heat;
        float sideways = Mathf.DegToRad(g.Kick)
            * _rng.RandfRange(0.94f, 1.06f) * Mathf.Lerp(1f, 0.75f, aimK) * (gun <= 6 ? 1f : 0.55f);
        p.Pitch = Mathf.Clamp(p.Pitch + sideways, Mathf.DegToRad(-89), Mathf.DegToRad(89));
        p.Yaw += Mathf.DegToRad(g.Kick) * (0.20f * Mathf.Sin((gun - 3) * 0.5f) * Mathf.Clamp((gun - 3) / 3, 0, 1) + _rng.RandfRange(-0.05f, 0.05f));
        _debt += sideways * 0.55f;
        _vmKick = 1;
        _flash = 0.045f;

        // Tracer from the muzzle (or from in front of the hand if the model is not on screen).
        var from2 = _vm != null && GodotObject.IsInstanceValid(_vm) && _vm.Visible
            ? FpArms.ViewToWorld(cam) * (_vm.Transform * new Vector3(0, GunModels.Bore(g.Id), -GunModels.Muzzle(g.Id)))
            : origin + dir * 0.6f - basis.Y * 0.08f;
        Tracer(w, from2, end, p.State.Vel); // it rides on the firing body, so it carries the momentum like any throw

        Play(_shot.TryGetValue(g.Id, out var s) ? s : Shot(g), _rng.RandfRange(0.96f, 1.04f), -3f);
    }

    public static Node3D BuildModel(GunDef g) => GunModels.Build(g);

    static void ShowModel(Camera3D cam, GunDef g)
    {
        if (_vm != null && GodotObject.IsInstanceValid(_vm)) _vm.QueueFree();
        _vm = null; _flashMesh = null;
        if (g == null) return;
        _vm = BuildModel(g);
        // The arms ride on the model.
        var arms = GunModels.Arms(g.Id);
        arms.Name = "Arms";
        _vm.AddChild(arms);
        _flashMesh = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.05f, Height = 0.1f, RadialSegments = 6, Rings = 3 },
            Position = new Vector3(0, GunModels.Bore(g.Id), -GunModels.Muzzle(g.Id) - 0.04f),
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1f, 0.85f, 0.45f, 1f) },
            Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _vm.AddChild(_flashMesh);
        FpArms.ViewRoot(cam).AddChild(_vm);
        _draw = 1;
    }

    /// <summary>The held gun's place in a normalised first-person view space: stow -> shouldered -> sighted
    /// along that type's own line, so once raised the barrel points where the eye does. The same numbers drive
    /// the model and its arms.</summary>
    public static void ViewPose(ItemId id, float aimK, float sk, out Vector3 pos, out Vector3 rot)
    {
        bool longBarrel = GunModels.Long(id);
        var stow = longBarrel ? new Vector3(0.155f, -0.185f, -0.40f) : new Vector3(0.115f, -0.14f, -0.47f);
        var run = new Vector3(0, Mathf.DegToRad(2.2f), Mathf.DegToRad(-2.5f));
        // Sighted: the gun's own sights on the eye line.
        var sighted = new Vector3(0, -GunModels.Sight(id), -GunModels.EyeRelief(id));
        // The sprint carry: lower and turned away.
        var ready = longBarrel ? new Vector3(0.07f, -0.27f, -0.38f) : new Vector3(0.13f, -0.23f, -0.4f);
        var shouldered = longBarrel ? new Vector3(Mathf.DegToRad(9f), Mathf.DegToRad(40f), Mathf.DegToRad(16f))
                                    : new Vector3(Mathf.DegToRad(-34f), Mathf.DegToRad(10f), Mathf.DegToRad(-6f));
        pos = stow.Lerp(ready, sk).Lerp(sighted, aimK);
        rot = run.Lerp(shouldered, sk) * (1 - aimK);
    }

    static void PlaceModel(Camera3D cam, Player p, GunDef g, float aimK, bool reloading, float dt)
    {
        if (_vm == null || !GodotObject.IsInstanceValid(_vm)) ShowModel(cam, g);
        if (_vm == null) return;
        if (_vm.GetParent() != FpArms.ViewRoot(cam))
        {
            _vm.GetParent()?.RemoveChild(_vm);
            FpArms.ViewRoot(cam).AddChild(_vm);
        }
        _vm.Visible = !cam.TopLevel && !p.LookingBack && (!g.Scope || aimK <= 0.7f);

        bool longBarrel = GunModels.Long(g.Id);

        // Motion, off the player's velocity: bob while walking, a carry while sprinting, a lazy sway at rest,
        // the muzzle trailing the view, and a kick on every shot.
        // A test can pin the motion instead of measuring it.
        string vmTest = System.Environment.GetEnvironmentVariable("ZALTANIA_VM_TEST");
        var vel = p.State.Vel;
        float speed = new Vector2(vel.X, vel.Z).Length();
        bool planted = p.State.Has(MoveFlags.OnFloor) || p.Mounted;
        bool sprinting = p.State.Has(MoveFlags.Sprinting) && speed > 4.5f && _heat <= 0 && !reloading;
        if (vmTest == "sprint" || vmTest == "walk")
        {
            speed = vmTest == "sprint" ? 7.9f : 4f; sprinting = vmTest == "sprint"; planted = true;
        }
        // The sprint pose eases in and out.
        _sprintK = Mathf.MoveToward(_sprintK, sprinting ? 1 : 0, dt * (sprinting ? 4.5f : 7f));
        float sk = _sprintK * _sprintK * (3 - 2 * _sprintK) * (1 - aimK);
        _bobAmp = Mathf.MoveToward(_bobAmp, planted && !p.Mounted ? Mathf.Clamp(speed / 5f, 0, 1.5f) : 0, dt * 5f);
        _bobPhase += dt * Mathf.Min(speed, 9f) * 1.45f;
        float ba = _bobAmp * Mathf.Lerp(1f, 0.12f, aimK); // planted stance while sighted
        float sn = Mathf.Sin(_bobPhase), cs = Mathf.Cos(_bobPhase * 2);

        // Inertia trailing the view, turn for turn. Seeded to the current numbers the first time it runs, so a
        // fresh model starts at rest instead of tracing the whole view swing back from nothing.
        if (!_lagInit) { _lagInit = true; _lastYaw = p.Yaw; _lastPitch = p.Pitch; }
        float dyaw = Mathf.Wrap(p.Yaw - _lastYaw, -Mathf.Pi, Mathf.Pi), dp = p.Pitch - _lastPitch;
        _lastYaw = p.Yaw; _lastPitch = p.Pitch;
        float ease = 1 - Mathf.Exp(-dt * 9f);
        _lagYaw = Mathf.Lerp(_lagYaw, Mathf.Clamp(dt > 0 ? dyaw / dt * 0.035f : 0, -0.09f, 0.09f), ease);
        _lagPitch = Mathf.Lerp(_lagPitch, Mathf.Clamp(dt > 0 ? dp / dt * 0.030f : 0, -0.07f, 0.07f), ease);
        float lagK = Mathf.Lerp(1f, 0.3f, aimK); // planted while sighted
        // In the air the model floats against the vertical speed.
        _airY = Mathf.Lerp(_airY, planted ? 0f : Mathf.Clamp(-vel.Y * 0.006f, -0.035f, 0.035f), 1f - Mathf.Exp(-dt * 8f));

        _draw = Mathf.MoveToward(_draw, 0, dt * 3.4f);
        float sd = _draw * _draw;

        ViewPose(g.Id, aimK, sk, out var posv, out var rotv);

        // Idle sway: a slow figure-eight that leaves the aim alone (it crosses zero in both axes).
        float ts = Time.GetTicksMsec() / 1000f;
        posv += new Vector3(Mathf.Sin(ts * 1.1f) * 0.0025f, Mathf.Sin(ts * 1.7f) * 0.003f, 0)
                * (1 - aimK * 0.8f);

        posv += new Vector3(sn * 0.011f, cs * 0.007f - 0.004f, 0) * ba * (1 + sk * 1.3f);
        rotv += new Vector3(cs * 0.010f, sn * 0.012f, sn * 0.020f) * ba * (1 + sk);

        posv += new Vector3(-_lagYaw * 0.10f, _lagPitch * 0.1f + _airY, 0) * lagK;
        rotv += new Vector3(-_lagPitch * 0.5f, -_lagYaw * 0.6f, -_lagYaw * 0.5f) * lagK;

        // Shot: rearward and a little up, more for a gun that kicks harder.
        float vk = _vmKick * _vmKick * (3 - 2 * _vmKick), climb = Mathf.Min(g.Kick, 5);
        posv += new Vector3(0, 0.004f * vk, (0.03f + 0.008f * climb) * vk * Mathf.Lerp(1f, 0.6f, aimK));
        rotv.X += Mathf.DegToRad(1.6f + 1.1f * climb) * vk * Mathf.Lerp(1f, 0.5f, aimK);

        // Reload: the gun dips and tips while the magazine goes in; a fresh draw rises from below.
        float rl = reloading ? Mathf.Sin(Mathf.Clamp(1f - _reload / g.Reload, 0, 1) * Mathf.Pi) : 0f;
        rl = Mathf.Min(1, rl * 1.6f);
        posv += new Vector3(-0.02f * rl, -0.11f * rl - 0.26f * sd, 0.02f * rl);
        rotv += new Vector3(-0.55f * rl - 0.7f * sd, 0.25f * rl, 0.45f * rl);

        if (vmTest == "show")
        {   // the whole model side on, not the sighted tip of it
            float back = GunModels.Muzzle(g.Id) + (longBarrel ? 0.35f : 0.05f);
            posv = new Vector3(-(GunModels.Muzzle(g.Id) - back * 0.5f) * 0.92f, 0.03f, -0.16f - back * 0.5f);
            rotv = new Vector3(0, Mathf.DegToRad(-68f), Mathf.DegToRad(6f));
            if ((_vm.GetNodeOrNull("Arms") as Node3D) is { } h) h.Visible = false;
        }

        _vm.Scale = Vector3.One;
        _vm.Position = posv;
        _vm.Rotation = rotv;
        bool given = _vm.Visible && FpArms.ShowGun(cam, p, _vm, g.Id);
        if (_vm.GetNodeOrNull<Node3D>("Arms") is { } arms) arms.Visible = !given;

        if (_vmLog)
        {
            var at = _vm.GlobalTransform.Origin;
            var eye = cam.GlobalPosition;
            Game.Log($"VM aim {aimK:0.00} local {posv.X:0.00000},{posv.Y:0.00000},{posv.Z:0.00000} seen {at.X:0.00000},{at.Y:0.00000},{at.Z:0.00000} cam {eye.X:0.0000},{eye.Y:0.0000},{eye.Z:0.0000} hand {FpArms.DebugHand()}");
        }

        if (_flashMesh != null)
        {
            _flashMesh.Visible = _flash > 0;
            _flashMesh.Scale = Vector3.One * (1 + g.Kick * 0.25f);
        }
    }

    // ---- sound ------------------------------------------------------------------------------------------

    internal static AudioStreamWav Wav(float seconds, System.Func<float, float> sample)
    {
        int n = (int)(seconds * 22050);
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            short s = (short)(Mathf.Clamp(sample(i / 22050f), -1, 1) * 32000);
            data[i * 2] = (byte)(s & 255); data[i * 2 + 1] = (byte)((s >> 8) & 255);
        }
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = 22050, Stereo = false, Data = data,
        };
    }

    static AudioStreamWav Shot(GunDef g)
    {
        var rng = new RandomNumberGenerator { Seed = (byte)g.Id * 977ul + 5 };
        float lp = 0;
        return _shot[g.Id] = Wav(g.Tail * 6f + 0.1f, t =>
        {
            float white = rng.RandfRange(-1, 1);
            lp += (white - lp) * Mathf.Clamp(0.25f * g.Pitch, 0.05f, 0.9f);
            float crack = (white * 0.55f + lp * 0.45f) * Mathf.Exp(-t / (g.Tail * 0.45f)) * g.Crack;
            float f = Mathf.Lerp(170, 55, Mathf.Clamp(t / (g.Tail * 1.5f), 0, 1)) * g.Pitch; // the boom drops
            float boom = Mathf.Sin(Mathf.Tau * f * t) * Mathf.Exp(-t / (g.Tail * 1.1f)) * g.Boom;
            float tailv = lp * Mathf.Exp(-t / (g.Tail * 3f)) * 0.3f;
            return (crack + boom * 0.8f + tailv) * 0.6f;
        });
    }

    // Sounds get a fixed pool of players so that a fully automatic rifle cannot spawn hundreds of nodes a second.
    static void Play(AudioStreamWav stream, float pitch, float db)
    {
        var w = _w;
        if (!SfxOn || stream == null || w == null) return;
        if (_voices.Count < 8)
        {
            var v = new AudioStreamPlayer();
            w.AddChild(v);
            _voices.Add(v);
        }
        var a = _voices[_voiceNext++ % _voices.Count];
        if (!GodotObject.IsInstanceValid(a)) return;
        a.Stream = stream; a.PitchScale = pitch; a.VolumeDb = db;
        a.Play();
    }

    static void Play3D(World w, AudioStreamWav stream, Vector3 at, float pitch)
    {
        if (!SfxOn) return;
        if (_voices3.Count < 10)
        {
            var v = new AudioStreamPlayer3D { UnitSize = 28, MaxDistance = 600,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance };
            w.AddChild(v);
            _voices3.Add(v);
        }
        var a = _voices3[_voice3Next++ % _voices3.Count];
        if (!GodotObject.IsInstanceValid(a)) return;
        a.GlobalPosition = at;
        a.Stream = stream; a.PitchScale = pitch;
        a.Play();
    }

    // ---- effects ----------------------------------------------------------------------------------------


    internal static void Puff(World w, Vector3 at, Color c, float size, float life)
    {
        var m = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = size, Height = size * 2, RadialSegments = 6, Rings = 3 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = c,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        w.AddChild(m); m.GlobalPosition = at;
        _fx.Add(new(m, life, life, Vector3.Up * 0.4f));
    }

    // A tracer: a thin glowing bar from the muzzle towards where the ray landed, drawn as a stretched box.
    static void Tracer(World w, Vector3 from, Vector3 to, Vector3 carry = default)
    {
        float d = from.DistanceTo(to);
        if (d < 1.5f) return;
        var m = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.012f, 0.012f, Mathf.Min(d, 60f)) },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1f, 0.9f, 0.6f, 0.7f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        w.AddChild(m);
        var dir = (to - from) / d;
        var mid = from + dir * Mathf.Min(d, 60f) * 0.5f;
        m.LookAtFromPosition(mid, mid + dir, Mathf.Abs(dir.Y) > 0.99f ? Vector3.Right : Vector3.Up);
        _fx.Add(new(m, 0.06f, 0.06f, carry));
    }

    // A damage number that floats up (gold for a head), scaled with distance so it stays readable at range.
    static void Number(World w, Vector3 at, float dmg, bool head, float distance)
    {
        var l = new Label3D
        {
            Text = head ? $"HEAD  {dmg:0}" : $"{dmg:0}",
            FontSize = 56, PixelSize = 0.003f * Mathf.Max(1f, distance / 14f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, OutlineSize = 10,
            Modulate = head ? new Color(1f, 0.82f, 0.25f, 1f) : Colors.White,
        };
        w.AddChild(l);
        l.GlobalPosition = at + new Vector3(_rng.RandfRange(-0.2f, 0.2f), 0, _rng.RandfRange(-0.2f, 0.2f));
        _fx.Add(new(l, 0.9f, 0.9f, Vector3.Up * 0.8f));
    }

    static void UpdateFx(float dt)
    {
        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            var (node, life, max, drift) = _fx[i];
            life -= dt;
            if (life <= 0 || !GodotObject.IsInstanceValid(node))
            {
                if (GodotObject.IsInstanceValid(node)) node.QueueFree();
                _fx.RemoveAt(i);
                continue;
            }
            node.Position += drift * dt;
            if (node is Label3D l) l.Modulate = new Color(l.Modulate.R, l.Modulate.G, l.Modulate.B, Mathf.Clamp(life / max * 1.5f, 0, 1));
            _fx[i] = (node, life, max, drift);
        }

        // Targets swing back up after a second or so.
        foreach (var t in _targets)
        {
            if (t.Down > 0) t.Down -= dt;
            float want = t.Down > 0.25f ? -1.2f : 0;
            t.Hinge.Rotation = new Vector3(Mathf.MoveToward(t.Hinge.Rotation.X, want, dt * 9f), t.Hinge.Rotation.Y, 0);
        }
    }

    // ---- the range ----------------------------------------------------------------------------------------

    /// <summary>A bullet hit the target at index. Scored against the standing centre, so the swing does not
    /// throw it. Returns whether it scored, which keeps a streak going.</summary>
    internal static bool HitTarget(int index, Vector3 at, GunDef g)
    {
        if (index < 0 || index >= _targets.Count || _w == null) return false;
        var t = _targets[index];
        if (t.Down > 0.25f) return false;

        // Score from where it hit: ten for the bullseye, seven just outside it, four on the rings.
        var fromCentre = at - t.Centre; fromCentre -= t.Normal * fromCentre.Dot(t.Normal);
        float ring = fromCentre.Length() / t.Radius;
        int score = ring < 0.22f ? 10 : ring < 0.55f ? 7 : 4;

        _hits++;
        _streak++; _best = System.Math.Max(_best, _streak);
        _score += score;
        _marker = 0.14f;
        _markerHead = _markerKill = false;
        Play(_tick, 1f, -8f);
        t.Down = 1.6f;

        var l = new Label3D
        {
            Text = score == 10 ? "BULLSEYE  +10" : "+" + score, FontSize = 64,
            PixelSize = 0.0035f * Mathf.Max(1f, t.Centre.DistanceTo(_tablePos) / 18f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, OutlineSize = 10,
            Modulate = score == 10 ? new Color(1f, 0.85f, 0.25f, 1f) : Colors.White,
        };
        _w.AddChild(l);
        l.GlobalPosition = t.Centre + Vector3.Up * (t.Radius + 0.25f);
        _fx.Add(new(l, 1.1f, 1.1f, Vector3.Up * 0.7f));
        Puff(_w, at, new Color(1f, 0.9f, 0.5f, 0.9f), 0.06f, 0.2f);
        return true;
    }

    // A range dummy was hit: it takes the damage a player would, and a dropped one stands up again later.
    internal static bool HitBot(World w, int index, bool head, Vector3 at, GunDef g, float distance)
    {
        if (index < 0 || index >= _bots.Count) return false;
        var b = _bots[index];
        if (b.Down > 0) return false;

        float dmg = g.DamageAt(distance) * (head ? g.HeadMult : 1f);
        b.Hp -= dmg;
        _hits++;
        _streak++; _best = System.Math.Max(_best, _streak);
        bool killed = b.Hp <= 0;
        _marker = killed ? 0.4f : 0.2f;
        _markerKill = killed;
        _markerHead = head;
        Play(killed ? _ding : _tick, head ? 1.25f : 1f, killed ? -4f : -7f);

        Puff(w, at, new Color(0.75f, 0.1f, 0.08f, 0.9f), 0.07f, 0.25f);
        Number(w, b.Pos + Vector3.Up * 2f, dmg, head, distance);

        if (killed)
        {   // Down: the dummy lies for a while and its hit shapes stop catching shots.
            b.Hp = 0; b.Down = 2.8f; _botDrops++;
            foreach (var s in b.Shapes) s.CollisionLayer = 0;
        }
        b.Tag.Text = killed ? "down" : $"{Mathf.Ceil(b.Hp):0}";
        b.Tag.Modulate = b.Hp > 60 ? new Color(0.6f, 0.95f, 0.5f) : b.Hp > 30 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.4f, 0.3f);
        if (_testOn) Game.Log($"GUNTEST bot {index} hit {(head ? "head" : "body")} {dmg:0.0} -> {b.Hp:0.0}{(killed ? " DROPPED" : "")}");
        return true;
    }

    /// <summary>Builds the dummies one at a time while the player is near the range, stands dropped ones back
    /// up, and tips them over and up again.</summary>
    static void UpdateBots(World w, Player p, float dt)
    {
        if (_range == null) return;
        if (_bots.Count < BotSpots.Length && p.GlobalPosition.DistanceTo(_tablePos) < 260f && (_botBuild -= dt) <= 0)
        { _botBuild = 0.3f; BuildBot(w, _bots.Count); }
        foreach (var b in _bots)
        {
            if (b.Down > 0 && (b.Down -= dt) <= 0)
            {
                b.Hp = 100; b.Tag.Text = "100"; b.Tag.Modulate = new Color(0.6f, 0.95f, 0.5f, 1f);
                foreach (var s in b.Shapes) s.CollisionLayer = HitLayer;
            }
            // Eased both ways, so a dropped dummy tips over and stands back up smoothly.
            b.Tip = Mathf.MoveToward(b.Tip, b.Down > 0.35f ? 1 : 0, dt * (b.Down > 0.35f ? 5f : 3f));
            float tip = b.Tip * b.Tip * (3f - 2f * b.Tip);
            b.Root.Rotation = new Vector3(tip * 1.5f, b.Yaw, 0);
            b.Tag.Visible = b.Tip < 0.5f || b.Down > 0;
            b.Body.Animate(b.Pos, 0, 0, true, dt);
        }
    }

    /// <summary>Builds the next dummy on its spot: feet on the ground, facing along the lane, with a body and
    /// a head hit shape.</summary>
    static void BuildBot(World w, int i)
    {
        var side = new Vector3(-_laneDir.Z, 0, _laneDir.X);
        var pos = _tablePos + _laneDir * BotSpots[i].Out + side * BotSpots[i].Side;
        pos.Y = w.Gen.Height(pos.X, pos.Z);
        var ap = Appearance.Random(new RandomNumberGenerator { Seed = (ulong)(w.Seed * 31 + i * 7) + 3 });
        ap.Cape = 1; // every dummy wears the same cape
        var b = new RangeBot { Pos = pos, Yaw = Mathf.Atan2(_laneDir.X, _laneDir.Z) };
        StaticBody3D Shape(Shape3D shape, Vector3 at, bool head)
        {   // A hit region on the dummy.
            var s = new StaticBody3D { CollisionLayer = HitLayer, CollisionMask = 0, Position = at };
            s.SetMeta("hit_bot", i);
            s.SetMeta("hit_head", head);
            s.AddChild(new CollisionShape3D { Shape = shape });
            b.Root.AddChild(s);
            return s;
        }
        b.Root = new Node3D { Name = "RangeBot" + i };
        _range.AddChild(b.Root);
        b.Root.GlobalPosition = pos;
        b.Root.Rotation = new Vector3(0, b.Yaw, 0);
        b.Body = (IBody)Wizard.TryCreate(ap) ?? new Avatar(ap);
        b.Root.AddChild(b.Body.Root);
        b.Shapes = new[]
        {
            Shape(new CapsuleShape3D { Radius = 0.33f, Height = 1.5f }, new Vector3(0, 0.75f, 0), false),
            Shape(new SphereShape3D { Radius = 0.17f }, new Vector3(0, 1.64f, 0), true),
        };
        b.Tag = new Label3D
        {
            Text = "100", FontSize = 48, PixelSize = 0.0035f * Mathf.Max(1f, BotSpots[i].Out / 16f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 10,
            Modulate = new Color(0.6f, 0.95f, 0.5f, 1f), Position = new Vector3(0, 2.1f + BotSpots[i].Out * 0.008f, 0),
        };
        b.Root.AddChild(b.Tag);
        _bots.Add(b);
    }

    static void RefreshBoard()
    {
        if (_board == null || !GodotObject.IsInstanceValid(_board)) return;
        int pct = _shots > 0 ? (int)Mathf.Round(100f * _hits / _shots) : 0;
        _board.Text = $"SHOOTING RANGE\nScore {_score}     Hits {_hits} / {_shots}     Accuracy {pct}%\nStreak {_streak}     Best {_best}     Bots dropped {_botDrops}";
    }

    /// <summary>A site for the range near the spawn: of sixteen directions and three distances, the strip of dry
    /// ground that is flattest and least bumpy along the lane. Returns the table's place and the lane direction.</summary>
    public static (Vector3 at, Vector3 normal) FindSite(TerrainGen gen)
    {
        var a = gen.SpawnPoint(0);
        float best = float.MaxValue;
        var at = a + new Vector3(30, 0, 0);
        var forward = Vector3.Right;

        for (int dir = 0; dir < 16; dir++)
        {
            float ang = dir * Mathf.Tau / 16;
            var g = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            var side = new Vector3(-g.Z, 0, g.X);
            foreach (float dist in new float[] { 28, 45, 65 })
            {
                var c = a + g * dist;
                float lo = float.MaxValue, hi = float.MinValue, bump = 0f, prev = 0f;
                bool first = true;
                // Along the lane every 4 m, wider at the gun end.
                for (float along = -24; along <= 24 + 72 + 12; along += 4f)
                {
                    float halfWidth = along < 0 ? 14f : 10f; // the gun end is the wider one
                    foreach (float off in along < 0 ? new float[] { -halfWidth, -7, 0, 7, halfWidth } : new float[] { -halfWidth, -5, 0, 5 })
                    {
                        float y = gen.Height(c.X + g.X * along + side.X * off, c.Z + g.Z * along + side.Z * off);
                        lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                        if (off == 0) { if (!first) bump += Mathf.Abs(y - prev); prev = y; first = false; }
                    }
                }
                if (lo < 1.2f) continue; // off the shoreline

                // Height range and bumpiness count against a site; nearer sites are a little preferred.
                float reject = hi - lo + bump * 0.5f + dist * 0.03f;
                if (reject < best) { best = reject; at = c; forward = g; }
            }
        }
        at.Y = gen.Height(at.X, at.Z);
        return (at, forward);
    }

    /// <summary>Builds the range once per world: the gun table, the ammo box, the bow table with its arrows, the
    /// scoreboard, the flag, and four rows of targets at 10, 25, 50 and 100 m.</summary>
    static void EnsureRange(World w)
    {
        if (_range != null && GodotObject.IsInstanceValid(_range)) return;
        var (table, dir) = w.Gen.RangeSite;
        _tablePos = table;
        _laneDir = dir;
        var side = new Vector3(-dir.Z, 0, dir.X);

        _range = new Node3D { Name = "ShootingRange" };
        w.AddChild(_range);

        var wood = new Color(0.42f, 0.28f, 0.16f, 1f);
        var frame = new Color(0.25f, 0.17f, 0.1f, 1f);
        float yaw = Mathf.Atan2(-dir.X, -dir.Z);
        float ground(Vector3 p) => w.Gen.Height(p.X, p.Z);

        Node3D Piece(Vector3 pos, Vector3 size, Color dv, float rotY)
        {
            var m = new MeshInstance3D { Mesh = PropMeshes.Box(size, dv) };
            _range.AddChild(m);
            m.GlobalPosition = pos;
            m.Rotation = new Vector3(0, rotY, 0);
            return m;
        }

        // A range-only collider that the pickup ray finds and reads the item from.
        void Pick(Vector3 at, ItemId id, Vector3 size)
        {
            var s = new StaticBody3D { CollisionLayer = TargetLayer, CollisionMask = 0 };
            s.SetMeta("gun_pickup", (int)(byte)id);
            s.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
            _range.AddChild(s);
            s.GlobalPosition = at;
            s.Rotation = new Vector3(0, yaw, 0);
        }

        // The gun table, one gun of each kind laid on it.
        float top = table.Y + 0.95f;
        Piece(new Vector3(table.X, top - 0.04f, table.Z), new Vector3(9.4f, 0.08f, 0.9f), wood, yaw);
        foreach (float off in new[] { -4.4f, 0f, 4.4f })
        {
            var leg = table + side * off;
            Piece(new Vector3(leg.X, (top + ground(leg) - 0.3f) * 0.5f, leg.Z), new Vector3(0.12f, top - ground(leg) + 0.3f, 0.7f), frame, yaw);
        }
        for (int i = 0; i < GunDef.All.Length; i++)
        {
            var g = GunDef.All[i];
            var at = table + side * ((i - 2.45f) * 1.6f);
            at.Y = top + 0.03f;
            var model = BuildModel(g);
            _range.AddChild(model);
            model.GlobalPosition = at;
            model.Rotation = new Vector3(0, yaw + Mathf.Pi / 2, Mathf.Pi / 2);
            var tag = new Label3D
            {
                Text = g.Name + "\n[E] take", FontSize = 40, PixelSize = 0.003f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 8, Modulate = new Color(0.95f, 0.95f, 0.9f, 1f),
            };
            _range.AddChild(tag);
            tag.GlobalPosition = at + Vector3.Up * 0.45f;
            Pick(at + Vector3.Up * 0.15f, g.Id, new Vector3(1.3f, 0.5f, 0.9f));
        }

        // The ammo box at the end of the table.
        var box = table + side * 3.95f;
        box.Y = top + 0.13f;
        Piece(box, new Vector3(0.5f, 0.26f, 0.34f), new Color(0.24f, 0.32f, 0.2f, 1f), yaw);
        Piece(box + Vector3.Up * 0.14f, new Vector3(0.52f, 0.03f, 0.36f), new Color(0.18f, 0.24f, 0.15f, 1f), yaw);
        var roundsTag = new Label3D
        {
            Text = "Rounds\n[E] take", FontSize = 40, PixelSize = 0.003f,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 8, Modulate = new Color(0.95f, 0.9f, 0.6f, 1f),
        };
        _range.AddChild(roundsTag);
        roundsTag.GlobalPosition = box + Vector3.Up * 0.5f;
        Pick(box + Vector3.Up * 0.05f, ItemId.Ammo, new Vector3(0.7f, 0.5f, 0.9f));

        // The bow table, with a bundle of arrows beside each bow.
        var bowTable = table + side * 6.6f;
        Piece(new Vector3(bowTable.X, top - 0.04f, bowTable.Z), new Vector3(3f, 0.08f, 0.9f), wood, yaw);
        foreach (float off in new[] { -1.35f, 1.35f })
        {
            var leg = bowTable + side * off;
            Piece(new Vector3(leg.X, (top + ground(leg) - 0.3f) * 0.5f, leg.Z), new Vector3(0.12f, top - ground(leg) + 0.3f, 0.7f), frame, yaw);
        }
        for (int i = 0; i < BowDef.All.Length; i++)
        {
            var bow = BowDef.All[i];
            var at = bowTable - side * 0.55f - dir * 0.07f;
            at.Y = top + 0.022f;
            var model = Bows.BuildModel(bow, BowElement.None);
            _range.AddChild(model);
            model.GlobalTransform = new Transform3D(new Basis(Vector3.Up, side, dir), at);
            var tag = new Label3D
            {
                Text = bow.Name + "\n[E] take", FontSize = 40, PixelSize = 0.003f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 8, Modulate = new Color(0.95f, 0.95f, 0.9f, 1f),
            };
            _range.AddChild(tag);
            tag.GlobalPosition = at + Vector3.Up * 0.45f;
            Pick(at + Vector3.Up * 0.15f, bow.Id, new Vector3(1.7f, 0.5f, 0.9f));

            var bundle = bowTable + side * 0.95f;
            bundle.Y = top + 0.012f;
            for (int k = 0; k < 7; k++)
            {
                var arrow = new MeshInstance3D
                {
                    Mesh = Bows.ArrowMesh(bow, BowElement.None), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                _range.AddChild(arrow);
                var along = (side + dir * ((k - 3) * 0.05f)).Normalized();
                arrow.GlobalTransform = new Transform3D(Basis.LookingAt(along, Vector3.Up),
                    bundle - along * 0.37f + dir * ((k - 3) * 0.035f) + Vector3.Up * (k % 2 * 0.009f));
            }
            var arrowsTag = new Label3D
            {
                Text = "Arrows\n[E] take", FontSize = 40, PixelSize = 0.003f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 8, Modulate = new Color(0.95f, 0.9f, 0.6f, 1f),
            };
            _range.AddChild(arrowsTag);
            arrowsTag.GlobalPosition = bundle + Vector3.Up * 0.45f;
            Pick(bundle + Vector3.Up * 0.15f, ItemId.Arrow, new Vector3(0.9f, 0.5f, 0.9f));
        }

        // The scoreboard on its post.
        _board = new Label3D
        {
            FontSize = 56, PixelSize = 0.0045f, OutlineSize = 12, Modulate = new Color(1f, 0.93f, 0.7f, 1f), DoubleSided = true,
        };
        _range.AddChild(_board);
        _board.GlobalPosition = table + dir * 6f - side * 7.5f + Vector3.Up * 3.2f;
        _board.Rotation = new Vector3(0, yaw + Mathf.Pi + 0.5f, 0);
        var boardPost = table + dir * 6f - side * 7.5f;
        Piece(new Vector3(boardPost.X, ground(boardPost) + 1.2f, boardPost.Z), new Vector3(0.14f, 2.6f, 0.14f), frame, yaw);
        RefreshBoard();

        // A tall orange flag, seen from afar.
        var flag = table - dir * 3f + side * 7f;
        Piece(new Vector3(flag.X, ground(flag) + 7f, flag.Z), new Vector3(0.16f, 14f, 0.16f), frame, yaw);
        Piece(new Vector3(flag.X, ground(flag) + 13f, flag.Z) + side * 1.1f, new Vector3(2.2f, 1.3f, 0.05f), new Color(0.9f, 0.4f, 0.12f, 1f), yaw);

        // Three targets a row, larger and further apart the further out they stand.
        float[] dists = { 10f, 25f, 50f, 100f };
        float[] radii = { 0.4f, 0.5f, 0.65f, 0.95f };
        for (int row = 0; row < dists.Length; row++)
        {
            for (int lane = -1; lane <= 1; lane++)
            {
                var at = table + dir * dists[row] + side * (lane * (2.6f + row * 0.9f));
                at.Y = ground(at);
                float radius = radii[row];
                float centreY = at.Y + 1.15f + radius * 0.4f;
                Piece(new Vector3(at.X, (at.Y + centreY) * 0.5f - 0.15f, at.Z) + dir * 0.12f, new Vector3(0.1f, centreY - at.Y + 0.3f, 0.1f), frame, yaw);
                var hinge = new Node3D();
                _range.AddChild(hinge);
                hinge.GlobalPosition = new Vector3(at.X, centreY - radius, at.Z);
                hinge.Rotation = new Vector3(0, yaw, 0);
                var rings = new (float, Color)[]
                {
                    (1f, new Color(0.92f, 0.92f, 0.88f, 1f)), (0.78f, new Color(0.8f, 0.14f, 0.12f, 1f)),
                    (0.55f, new Color(0.92f, 0.92f, 0.88f, 1f)), (0.32f, new Color(0.8f, 0.14f, 0.12f, 1f)),
                    (0.12f, new Color(0.98f, 0.82f, 0.2f, 1f)),
                };
                for (int k = 0; k < rings.Length; k++)
                {
                    hinge.AddChild(new MeshInstance3D
                    {
                        Mesh = new CylinderMesh
                        {
                            TopRadius = radius * rings[k].Item1, BottomRadius = radius * rings[k].Item1,
                            Height = 0.04f + k * 0.012f, RadialSegments = 20, Rings = 1,
                        },
                        MaterialOverride = new StandardMaterial3D { AlbedoColor = rings[k].Item2, Roughness = 0.9f },
                        Position = new Vector3(0, radius, 0), Rotation = new Vector3(Mathf.Pi / 2, 0, 0),
                    });
                }
                var body = new StaticBody3D
                {
                    CollisionLayer = TargetLayer, CollisionMask = 0,
                    Position = new Vector3(0, radius, 0), Rotation = new Vector3(Mathf.Pi / 2, 0, 0),
                };
                body.SetMeta("range_target", _targets.Count);
                body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = 0.14f } });
                hinge.AddChild(body);
                _targets.Add(new Target { Hinge = hinge, Centre = new Vector3(at.X, centreY, at.Z), Normal = -dir, Radius = radius });
            }
            var sign = table + dir * dists[row] + side * (5.2f + row * 1.6f);
            var distTag = new Label3D
            {
                Text = dists[row].ToString("0") + " m", FontSize = 64, PixelSize = 0.004f * (1f + row * 0.9f),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, OutlineSize = 10, Modulate = new Color(1f, 0.93f, 0.7f, 1f),
            };
            _range.AddChild(distTag);
            distTag.GlobalPosition = new Vector3(sign.X, ground(sign) + 1.6f + row * 0.5f, sign.Z);
        }

        // Tell the player where the range is, or how to use it when they are already there.
        var toRange = table - w.Local.GlobalPosition;
        if (new Vector2(toRange.X, toRange.Z).Length() > 40f)
        {
            string[] compass = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            int heading = Mathf.PosMod(Mathf.RoundToInt(Mathf.Atan2(toRange.X, -toRange.Z) / (Mathf.Pi / 4)), 8);
            w.Hud?.Message($"Shooting range: {new Vector2(toRange.X, toRange.Z).Length():0} m to the {compass[heading]} (look for the orange flag). Guns on the table, dragons behind it.");
            return;
        }
        w.Hud?.Message("The range: take a gun from the table with E. Right mouse aims. The dragons behind you can be ridden (E).");
    }

    // ---- pickup prompts -----------------------------------------------------------------------------------

    static void Pickup(World w, Player p, Camera3D cam, bool playing)
    {
        string prompt = "";
        if (playing && _range != null && p.GlobalPosition.DistanceTo(_tablePos) < 9f)
        {
            var from = cam.GlobalPosition;
            var to = from - cam.GlobalTransform.Basis.Z * 4.2f;
            var hit = w.GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(from, to, TargetLayer));
            if (hit.Count > 0 && hit["collider"].Obj is Node n && n.HasMeta("gun_pickup"))
            {
                var id = (ItemId)(byte)(int)n.GetMeta("gun_pickup");
                bool arrows = id == ItemId.Arrow;
                bool stock = id == ItemId.Ammo || arrows;
                bool full = stock ? Unlimited || w.LocalInventory.Count(id) >= (arrows ? 60 : 240) : w.LocalInventory.Count(id) > 0;
                prompt = arrows
                    ? (Unlimited ? "Arrows: unlimited on this server, a bow never runs out"
                        : full ? "You are carrying all the arrows you can" : "[E]  Take 20 arrows")
                    : stock
                        ? (Unlimited ? "Rounds: unlimited on this server, every gun reloads for free"
                            : full ? "You are carrying all the rounds you can" : "[E]  Take 120 rounds")
                        : full ? "You already have the " + Items.NameOf(id) : "[E]  Take the " + Items.NameOf(id);
                if (!full && Input.IsActionJustPressed("interact")) ToServer(new byte[] { Magic, OpTake, (byte)id });
            }
        }
        if (prompt.Length == 0) prompt = Mounts.Prompt;
        if (_promptLbl != null && GodotObject.IsInstanceValid(_promptLbl)) _promptLbl.Text = prompt;
    }

    // ---- the HUD ------------------------------------------------------------------------------------------

    static void EnsureHud(World w)
    {
        if (_hud != null && GodotObject.IsInstanceValid(_hud) || w.Hud == null) return;
        _hud = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = Ui.Theme };
        Ui.FullRect(_hud);
        w.Hud.AddChild(_hud);
        w.Hud.MoveChild(_hud, 0);

        // A red vignette for taking damage and for low health.
        var vignette = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float u = (x - 64f + 0.5f) / 64f, v = (y - 64f + 0.5f) / 64f;
                float k = Mathf.Clamp((Mathf.Sqrt(u * u + v * v) - 0.45f) / 0.75f, 0, 1);
                vignette.SetPixel(x, y, new Color(0.75f, 0.04f, 0.03f, k * k));
            }
        _hurtRect = new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(vignette), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1, 1, 1, 0),
        };
        Ui.FullRect(_hurtRect);
        _hud.AddChild(_hurtRect);

        // The scope: a dark ring with a crosshair and posts, and black bars either side of it.
        _scope = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        Ui.FullRect(_scope);
        _hud.AddChild(_scope);
        var lens = Image.CreateEmpty(512, 512, false, Image.Format.Rgba8);
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
            {
                float u = (x - 256f + 0.5f) / 256f, v = (y - 256f + 0.5f) / 256f;
                float r = Mathf.Sqrt(u * u + v * v);
                float dark = Mathf.Clamp((r - 0.93f) / 0.03f, 0, 1);
                dark = Mathf.Max(dark, Mathf.Clamp((r - 0.6f) / 0.5f, 0, 1) * 0.35f);
                bool cross = (Mathf.Abs(u) < 0.004f || Mathf.Abs(v) < 0.004f) && r > 0.04f && r < 0.93f;
                bool posts = Mathf.Abs(v) < 0.012f && Mathf.Abs(u) > 0.5f && r < 0.93f
                    || Mathf.Abs(u) < 0.012f && v > 0.5f && r < 0.93f;
                lens.SetPixel(x, y, new Color(0, 0, 0, cross || posts ? 0.9f : dark));
            }
        var lensRect = new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(lens), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        Ui.FullRect(lensRect);
        _scope.AddChild(lensRect);
        var barL = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore, Name = "L" };
        var barR = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore, Name = "R" };
        _scope.AddChild(barL);
        _scope.AddChild(barR);

        // Where a hit came from: a red bar that turns around the screen centre.
        _dirPivot = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _dirPivot.SetAnchorsPreset(Control.LayoutPreset.Center);
        _dirPivot.AddChild(new ColorRect
        {
            Color = new Color(0.95f, 0.15f, 0.1f, 0.85f), Size = new Vector2(110, 7), Position = new Vector2(-55, -175),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        _hud.AddChild(_dirPivot);

        // The hit marker: four short strokes around the crosshair.
        _markerBox = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _markerBox.SetAnchorsPreset(Control.LayoutPreset.Center);
        for (int i = 0; i < 4; i++)
        {
            float a = Mathf.Pi / 4 + i * Mathf.Pi * 0.5f;
            _markerBox.AddChild(new ColorRect
            {
                Color = new Color(1, 1, 1, 0.95f), Size = new Vector2(12, 2), PivotOffset = new Vector2(0, 1),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Position = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 9f, Rotation = a,
            });
        }
        _hud.AddChild(_markerBox);

        // Gun name and rounds, bottom right.
        var ammoBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.End };
        ammoBox.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        ammoBox.GrowHorizontal = Control.GrowDirection.Begin;
        ammoBox.GrowVertical = Control.GrowDirection.Begin;
        ammoBox.OffsetRight = -28;
        ammoBox.OffsetBottom = -24;
        _nameLbl = Ui.Lbl("", 16, Ui.Muted, HorizontalAlignment.Right);
        _ammoLbl = Ui.Lbl("", 40, Ui.Text, HorizontalAlignment.Right);
        ammoBox.AddChild(_nameLbl);
        ammoBox.AddChild(_ammoLbl);
        _hud.AddChild(ammoBox);

        // The pickup prompt, under the crosshair.
        _promptLbl = Ui.Lbl("", 18, Ui.Text, HorizontalAlignment.Center);
        _promptLbl.SetAnchorsPreset(Control.LayoutPreset.Center);
        _promptLbl.GrowHorizontal = Control.GrowDirection.Both;
        _promptLbl.OffsetTop = 46;
        _promptLbl.OffsetBottom = 76;
        _promptLbl.MouseFilter = Control.MouseFilterEnum.Ignore;
        _promptLbl.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _promptLbl.AddThemeConstantOverride("outline_size", 5);
        _hud.AddChild(_promptLbl);

        // The kill feed, top right.
        _feed = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _feed.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _feed.GrowHorizontal = Control.GrowDirection.Begin;
        _feed.OffsetRight = -16;
        _feed.OffsetLeft = -520;
        _feed.OffsetTop = 96;
        _hud.AddChild(_feed);

        // The banner for kills and deaths.
        _banner = Ui.Lbl("", 34, Ui.Danger, HorizontalAlignment.Center);
        _banner.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _banner.GrowHorizontal = Control.GrowDirection.Both;
        _banner.OffsetTop = 150;
        _banner.MouseFilter = Control.MouseFilterEnum.Ignore;
        _banner.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _banner.AddThemeConstantOverride("outline_size", 8);
        _banner.Visible = false;
        _hud.AddChild(_banner);

        _click = Wav(0.05f, t => (Mathf.Sin(Mathf.Tau * 2300f * t) * 0.5f + _rng.RandfRange(-0.4f, 0.4f)) * Mathf.Exp(-t / 0.008f));
        _tick = Wav(0.06f, t => Mathf.Sin(Mathf.Tau * 1750f * t) * Mathf.Exp(-t / 0.012f) * 0.8f);
        _ding = Wav(0.35f, t => (Mathf.Sin(Mathf.Tau * 1320f * t) * 0.6f + Mathf.Sin(Mathf.Tau * 1980f * t) * 0.35f) * Mathf.Exp(-t / 0.09f));
        _thud = Wav(0.16f, t => (Mathf.Sin(Mathf.Tau * 95f * t) * 0.9f + _rng.RandfRange(-0.25f, 0.25f) * Mathf.Exp(-t / 0.02f)) * Mathf.Exp(-t / 0.05f));
    }

    static void FeedRow(string text, Color c)
    {
        if (_feed == null || !GodotObject.IsInstanceValid(_feed)) return;
        var row = Ui.Lbl(text, 16, c, HorizontalAlignment.Right);
        row.MouseFilter = Control.MouseFilterEnum.Ignore;
        row.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        row.AddThemeConstantOverride("outline_size", 5);
        _feed.AddChild(row);
        _feedRows.Add((row, 7f));
        // Six rows at most; the oldest goes.
        if (_feedRows.Count > 6)
        {
            var old = _feedRows[0].Item1;
            _feedRows.RemoveAt(0);
            if (GodotObject.IsInstanceValid(old)) { _feed.RemoveChild(old); old.QueueFree(); }
        }
    }

    static void Banner(string text, Color c)
    {
        if (_banner == null || !GodotObject.IsInstanceValid(_banner)) return;
        _banner.Text = text;
        _banner.AddThemeColorOverride("font_color", c);
        _banner.Visible = true;
        _bannerT = 3;
    }

    /// <summary>What the ammo readout shows on the next frame when no gun is held (another held item's line).</summary>
    internal static void HudText(string name, string ammo, bool ok)
    {
        _hudName = name;
        _hudAmmo = ammo;
        _hudOk = ok;
    }

    static void RefreshHud(World w, Player p, GunDef g, bool reloading, float dt)
    {
        if (_hud == null || !GodotObject.IsInstanceValid(_hud) || _ammoLbl == null || _nameLbl == null
            || _scope == null || _markerBox == null) return;

        _markerBox.Visible = _marker > 0;
        _markerBox.Modulate = _markerHead ? new Color(1f, 0.18f, 0.15f, 1f) : Colors.White;
        _markerBox.Scale = Vector2.One * (_markerKill ? 1.5f : 1f);

        // The vignette: fresh damage, or a pulse while health is low.
        _hurt = Mathf.MoveToward(_hurt, 0, dt * 0.9f);
        float low = p.State.Health < 35
            ? (0.25f + 0.1f * Mathf.Sin(Time.GetTicksMsec() / 180f)) * (1 - p.State.Health / 35f) : 0;
        if (_hurtRect != null) _hurtRect.Modulate = new Color(1, 1, 1, Mathf.Clamp(Mathf.Max(_hurt, low), 0, 1));

        _dirT = Mathf.Max(0, _dirT - dt);
        if (_dirPivot != null)
        {
            _dirPivot.Visible = _dirT > 0;
            if (_dirT > 0)
            {
                var to = _hurtFrom - p.GlobalPosition;
                _dirAngle = Mathf.Atan2(to.Dot(MoveSim.Right(p.Yaw)), to.Dot(MoveSim.Forward(p.Yaw)));
                _dirPivot.Rotation = _dirAngle;
                _dirPivot.Modulate = new Color(1, 1, 1, Mathf.Clamp(_dirT / 0.5f, 0, 1));
            }
        }

        if (_banner != null && _bannerT > 0)
        {
            _bannerT -= dt;
            _banner.Modulate = new Color(1, 1, 1, Mathf.Clamp(_bannerT / 0.6f, 0, 1));
            if (_bannerT <= 0) _banner.Visible = false;
        }

        for (int i = _feedRows.Count - 1; i >= 0; i--)
        {
            var (row, life) = _feedRows[i];
            life -= dt;
            if (life <= 0 || !GodotObject.IsInstanceValid(row))
            {
                if (GodotObject.IsInstanceValid(row)) { row.GetParent()?.RemoveChild(row); row.QueueFree(); }
                _feedRows.RemoveAt(i);
                continue;
            }
            row.Modulate = new Color(1, 1, 1, Mathf.Clamp(life / 1.2f, 0, 1));
            _feedRows[i] = (row, life);
        }

        if (g == null)
        {
            _ammoLbl.Text = _hudAmmo ?? "";
            _nameLbl.Text = _hudName ?? "";
            if (_hudName != null) _ammoLbl.AddThemeColorOverride("font_color", _hudOk ? Ui.Text : Ui.Danger);
            _hudAmmo = _hudName = null;
            _scope.Visible = false;
            return;
        }

        int inMag = _ammo.TryGetValue(g.Id, out int n) ? n : g.Mag;
        string carried = Unlimited ? "∞" : w.LocalInventory.Count(ItemId.Ammo).ToString();
        _nameLbl.Text = (reloading ? g.Name + "  ·  reloading" : g.Name) + "  ·  rounds " + carried;
        _ammoLbl.Text = $"{inMag} / {g.Mag}";
        _ammoLbl.AddThemeColorOverride("font_color",
            inMag == 0 || reloading ? Ui.Danger : inMag <= g.Mag / 4 ? new Color(1f, 0.8f, 0.3f, 1f) : Ui.Text);

        bool scoped = g.Scope && _aim > 0.7f;
        _scope.Visible = scoped;
        if (scoped)
        {   // Black bars fill the screen either side of the square lens.
            var size = _hud.Size;
            float bar = Mathf.Max(0, (size.X - size.Y) * 0.5f);
            var left = _scope.GetNode<ColorRect>("L");
            var right = _scope.GetNode<ColorRect>("R");
            left.Position = Vector2.Zero;
            left.Size = new Vector2(bar + 2, size.Y);
            right.Position = new Vector2(size.X - bar - 2, 0);
            right.Size = new Vector2(bar + 2, size.Y);
        }
    }

    // ---- automated test -----------------------------------------------------------------------------------

    // ZALTANIA_GUN_TEST="gun,fire,aim,view": takes every gun, holds the chosen one and aims at a target.
    static void TestHook(World w, Player p, float dt)
    {
        string spec = System.Environment.GetEnvironmentVariable("ZALTANIA_GUN_TEST");
        if (spec == null || _range == null) return;
        _testT += dt;
        string[] parts = spec.Split(',');
        int gun = int.Parse(parts[0]);
        string view = parts.Length > 3 ? parts[3] : "";

        if (!_testDone && _testT > 1f)
        {
            _testDone = true;
            foreach (var g in GunDef.All) ToServer(new byte[] { Magic, OpTake, (byte)g.Id });
            if (view == "ammo") ToServer(new byte[] { Magic, OpTake, 12 });
            if (view != "pvp" && Game.RunsServerLogic)
            {
                var at = _tablePos - _laneDir * (view == "table" ? 3.4f : 1.2f);
                if (view.StartsWith("bot")) at = _tablePos + _laneDir * 4f - new Vector3(-_laneDir.Z, 0, _laneDir.X) * 5f;
                at.Y = w.Gen.Height(at.X, at.Z) + 0.2f;
                p.Teleport(at);
            }
        }
        if (!_testDone) return;

        _testOn = true;
        _testFire = parts.Length > 1 && parts[1] == "1";
        _testAim = parts.Length > 2 && parts[2] == "1";
        for (int i = 0; i < w.LocalInventory.Slots.Length; i++)
            if (w.LocalInventory.Slots[i].Id == GunDef.All[gun].Id)
            {
                if (i < 6) { p.Hotbar = i; _testSlot = i; }
                else if (_testT > 1.6f && !_testMoved) { _testMoved = true; w.RequestMoveItem(0, i, 0, 0, 0); }
            }

        var eye = p.GlobalPosition + Vector3.Up * 1.62f;
        var look = _targets[1].Centre;
        if (view == "table") look = _tablePos + Vector3.Up * 0.9f;
        else if (view.StartsWith("bot") && _bots.Count > 0) look = _bots[0].Pos + Vector3.Up * (view == "bot" ? 1.1f : 1.64f);
        else if (view == "pvp")
        {
            _testFire = false;
            foreach (var other in w.Players.Values)
                if (other.Role == PlayerRole.Remote && GodotObject.IsInstanceValid(other))
                {
                    look = other.GlobalPosition + Vector3.Up * 1.1f;
                    _testFire = parts.Length > 1 && parts[1] == "1";
                    break;
                }
        }
        var d = (look - eye).Normalized();
        if (!_testFire || _testT < 4.3f || view == "pvp" || view.StartsWith("bot"))
        {
            p.Yaw = Mathf.Atan2(-d.X, -d.Z);
            p.Pitch = Mathf.Asin(d.Y);
        }
    }

    internal static void TestPlace(World w, Player p, string view)
    {
        if (view == "pvp" || !Game.RunsServerLogic || _range == null) return;
        var at = _tablePos - _laneDir * 1.2f;
        if (view.StartsWith("bot")) at = _tablePos + _laneDir * 4f - new Vector3(-_laneDir.Z, 0, _laneDir.X) * 5f;
        at.Y = w.Gen.Height(at.X, at.Z) + 0.2f;
        p.Teleport(at);
    }

    internal static Vector3? TestLook(World w, Player p, string view)
    {
        var eye = p.GlobalPosition + Vector3.Up * 1.62f;
        if (view.StartsWith("bot"))
            return _bots.Count > 0 ? _bots[0].Pos + Vector3.Up * (view == "bothead" ? 1.7f : 1.25f) : null;
        if (view == "pvp")
        {
            foreach (var other in w.Players.Values)
                if (other.Role == PlayerRole.Remote && GodotObject.IsInstanceValid(other))
                    return other.GlobalPosition + Vector3.Up * 1.25f;
            return null;
        }
        if (view == "open")
            return eye + (_laneDir * 0.75f + new Vector3(-_laneDir.Z, 0, _laneDir.X) * 0.66f).Normalized() * 100f;
        return eye + _laneDir * 100f;
    }

    internal static void TestHold(int slot)
    {
        _testOn = true;
        _testSlot = slot;
    }

    public static int TestSlot => _testOn ? _testSlot : -1;
}
