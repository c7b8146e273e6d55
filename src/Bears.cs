/*
 * Keeps one table of bears that both server and clients fill: the server spawns, ages and
 * simulates them, and clients fill it from packets. On the server each physics tick moves every
 * awake bear through a wander, sniff, charge and swipe state machine. Every sixth tick each remote
 * client gets an unreliable snapshot of the bears within 350 m, and a reliable message whenever a
 * bear is removed. Every rendered frame, on any non-headless peer, each bear gets a model and two
 * hit bodies and is smoothed toward its latest position. Attach must run first, because it resets
 * this shared state and hooks these callbacks into the tree.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// The black bear: wanders, sniffs, charges and swipes. The server runs it and sends it to the clients.
public static class Bears
{
    /// <summary>
    /// Every packet starts with Magic and then an op byte; OpSnap carries a count byte and then,
    /// per bear, an id byte, position, yaw and mood byte, while OpGone carries a single id byte.
    /// </summary>
    const byte Magic = 0xAD, OpSnap = 1, OpGone = 2;
    public const float MaxHealth = 300f;
    /// <summary>
    /// Headshot damage is multiplied by this, so a 90-point hit to the head does 300.6 and kills a
    /// full-health bear outright.
    /// </summary>
    public const float HeadMult  = 3.34f;
    /// walk / sniffing / charging / tired, all metres per second
    public const float WalkSpeed = 1.3f, SniffSpeed = 1.0f, ChargeSpeed = 9.6f, TiredSpeed = 6.6f;
    /// <summary>
    /// Swipe is the health one swipe takes; Smell, Sight, GiveUp and Reach are distances in metres
    /// checked in Think, SightHalfAngle is radians either side of the facing, and SwipeEvery is the
    /// seconds between swipes.
    /// </summary>
    public const float Swipe = 60f, Smell = 45f, Sight = 26f, SightHalfAngle = 1.05f,
                       Touch = 7f, GiveUp = 70f, Reach = 2.2f, SwipeEvery = 1.5f;
    /// <summary>
    /// SpawnEvery and FirstSpawn are seconds between per-player spawns in test mode, SpawnMin and
    /// SpawnMax bound the spawn ring around the player, and BodyStays is how many seconds a carcass
    /// lies before removal.
    /// </summary>
    public const float SpawnEvery = 60f, FirstSpawn = 12f, NearPlayer = 130f, SpawnMin = 28f, SpawnMax = 40f,
                       Forget = 240f, BodyStays = 25f;
    /// Out in the world there are this many at a time. You run into one now and then.
    public const int WorldBears = 20;
    /// They never appear this close to anyone.
    public const float SpawnClear = 90f;
    /// <summary>
    /// A bear farther than this from every player skips Think entirely, unless the test variable is
    /// set.
    /// </summary>
    public const float Awake = 400f;

    /// <summary>
    /// Sent as a byte and fed to the model's animation; Sniff and SniffWalk alternate while
    /// scenting, and Walk and Idle alternate while wandering.
    /// </summary>
    public enum Mood : byte { Idle, Walk, Sniff, SniffWalk, Charge, Swipe, Dead }

    /// <summary>
    /// One record for both sides: the server drives Pos, Yaw and the behaviour fields, while Frame
    /// on any displaying peer owns VisPos, VisYaw, Speed, Model and the hit bodies.
    /// </summary>
    public sealed class Bear
    {
        public int Id;
        public Vector3 Pos;
        public float Yaw;
        public float Hp = MaxHealth;
        public Mood Mood;
        /// <summary>
        /// Peer id of the hunted player, or 0 when the bear is hunting no one.
        /// </summary>
        public long Target;
        public bool Tired, Hunting;
        public bool Scenting;
        public float Timer;                                     // how long this mood lasts
        /// <summary>
        /// Cool is the swipe cooldown, Heading the yaw the bear turns toward, Dodge the seconds
        /// left of a sidestep, SwipeT the seconds left of the swipe pose, and Wobble the random
        /// offset added to the sniffing heading.
        /// </summary>
        public float Cool, Heading, Dodge, DodgeSide = 1f, SwipeT, Wobble;
        /// <summary>
        /// Both are in w.Now seconds; until CalmUntil the bear ignores every player.
        /// </summary>
        public double DeadAt, CalmUntil;
        public BearModel Model;
        public StaticBody3D HitBody, HitHead;
        public Vector3 VisPos;
        public float VisYaw, Speed;
        /// <summary>
        /// Stays false until Frame snaps VisPos to Pos, so a freshly built model does not glide in
        /// from the origin.
        /// </summary>
        public bool Placed;
        public double Heard;                                    // clients only
    }

    /// <summary>
    /// Ids are sent as one byte, so new ids stay in 0..255; PosOf and SrvShot send ids from 1000 up
    /// to the snakes instead.
    /// </summary>
    static readonly Dictionary<int, Bear> _all = new();
    public static IEnumerable<Bear> All => _all.Values;
    static World _w;
    static SceneMultiplayer _mp;
    static int _nextId;

    static readonly bool _noBears = System.Environment.GetEnvironmentVariable("ZALTANIA_NO_BEARS") != null;
    /// <summary>
    /// Any value turns on the test: logging, every bear kept awake, and per-player spawning instead
    /// of the fixed wild population.
    /// </summary>
    static readonly bool _log = System.Environment.GetEnvironmentVariable("ZALTANIA_BEAR_TEST") != null;

    /// <summary>
    /// Clears the table, spawn schedule, id counter and tick count, then subscribes packets,
    /// physics and frame callbacks according to the session mode.
    /// </summary>
    public static void Attach(World w)
    {
        _w = w;
        _all.Clear();
        _nextSpawn.Clear();
        _nextId = 0;
        _tick = 0;
        _mp = w.Multiplayer as SceneMultiplayer;
        var mp = _mp;
        var tree = w.GetTree();
        bool net = mp != null && (Game.Mode == SessionMode.DedicatedServer || Game.Mode == SessionMode.Client);
        // The delegates are kept in locals so the very same instances can be unsubscribed when the
        // world leaves the tree.
        SceneMultiplayer.PeerPacketEventHandler onPacket = OnPacket;
        Action phys = ServerTick, frame = Frame;
        if (net) mp.PeerPacket += onPacket;
        if (Game.RunsServerLogic) tree.PhysicsFrame += phys;
        if (!Game.IsHeadless) tree.ProcessFrame += frame;
        w.TreeExiting += () =>
        {
            if (net) mp.PeerPacket -= onPacket;
            if (Game.RunsServerLogic) tree.PhysicsFrame -= phys;
            if (!Game.IsHeadless) tree.ProcessFrame -= frame;
            // State is cleared only if this world is still the attached one, so an old world
            // exiting after a newer Attach leaves the new state alone.
            if (_w == w) { _w = null; _mp = null; _all.Clear(); }
        };
    }

    /// Ids from 1000 up belong to the snakes.
    public static Vector3? PosOf(int id)
    {
        if (id >= 1000) return Snakes.PosOf(id - 1000) - Vector3.Up * 0.9f;
        if (!_all.TryGetValue(id, out var b)) return null;
        // Once Frame has placed the bear, callers get the smoothed position that matches what is
        // drawn.
        return b.Placed ? b.VisPos : b.Pos;
    }

    static readonly Dictionary<long, double> _nextSpawn = new();
    static readonly Random _rng = new();

    static float Rand(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

    static float Ground(World w, float x, float z) => w.Gen.Height(x, z);

    /// ---------------------------------------------------- the server's view of the world

    static int _tick;
    static int _testStep;
    static double _testAt;

    /// <summary>
    /// Runs on the physics frame when this peer runs server logic; Think is always given a step of
    /// 1/60 s.
    /// </summary>
    static void ServerTick()
    {
        var w = _w;
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Gen == null) return;
        _tick++;
        double now = w.Now;

        Test(w, now);

        // Spawning and cleanup run every 30 ticks, half a second at 60 ticks per second.
        if (_tick % 30 == 0) SpawnAndForget(w, now);

        foreach (var b in _all.Values)
        {
            if (b.Mood == Mood.Dead) continue;
            // asleep until somebody is close
            if (!_log && !Near(w, b)) continue;
            Think(w, b, 1f / 60f);
        }

        /// one packet per client, only about the bears near that client
        if (_tick % 6 == 0 && _mp != null && _all.Count > 0)
            foreach (var kv in w.Players)
            {
                // The local player shares this table directly, so it gets no packet.
                if (kv.Key == Net.I.LocalId) continue;
                using var wtr = new NetWriter();
                wtr.B(Magic); wtr.B(OpSnap);
                int count = 0;
                // The count is written before the entries, so the bears in range are counted first
                // and capped at 255.
                foreach (var b in _all.Values) if (b.Pos.DistanceSquaredTo(kv.Value.State.Pos) < 350f * 350f) count++;
                if (count == 0) continue;
                wtr.B((byte)Math.Min(count, 255));
                int n = 0;
                foreach (var b in _all.Values)
                {
                    // The second pass uses the same distance test and cap, so the number of
                    // entries written matches the count byte.
                    if (n >= 255 || b.Pos.DistanceSquaredTo(kv.Value.State.Pos) >= 350f * 350f) continue;
                    n++;
                    wtr.B((byte)b.Id); wtr.V3(b.Pos); wtr.F(b.Yaw); wtr.B((byte)b.Mood);
                }
                // Unreliable is enough because the next snapshot replaces this one six ticks
                // later.
                _mp.SendBytes(wtr.ToArray(), (int)kv.Key, MultiplayerPeer.TransferModeEnum.Unreliable);
            }
    }

    static bool Near(World w, Bear b)
    {
        foreach (var p in w.Players.Values)
            if (p.State.Pos.DistanceSquaredTo(b.Pos) < Awake * Awake) return true;
        return false;
    }

    static void SpawnAndForget(World w, double now)
    {
        // drop bears nobody can see any more: the body lies there for a while and then goes
        List<int> forget = null;
        foreach (var b in _all.Values)
        {
            // Outside test mode seen starts true, so only carcasses older than BodyStays are
            // removed; in test mode a bear more than 240 m from every player also goes.
            bool seen = !_log;
            foreach (var p in w.Players.Values) seen |= p.State.Pos.DistanceSquaredTo(b.Pos) < 240f * 240f;
            if (!seen || (b.Mood == Mood.Dead && now - b.DeadAt > BodyStays)) (forget ??= new()).Add(b.Id);
        }
        if (forget != null) foreach (var id in forget) Remove(w, id);

        /// bears in the world at all: a fixed number spread over the whole map in the woods, so
        /// you meet one now and then instead of one being conjured at your feet
        if (_noBears) return;
        if (!_log) { SpawnInTheWild(w); return; }

        foreach (var kv in w.Players)
        {
            // A player seen for the first time gets the first spawn scheduled FirstSpawn seconds
            // later rather than at once.
            if (!_nextSpawn.TryGetValue(kv.Key, out var due)) { _nextSpawn[kv.Key] = now + FirstSpawn; continue; }
            if (now < due) continue;
            var p = kv.Value;

            bool busy = false;
            // No spawn near a player who already has a live bear within 130 m, is dead, or when
            // the table holds 200 bears.
            foreach (var b in _all.Values) busy |= b.Mood != Mood.Dead && b.Pos.DistanceSquaredTo(p.State.Pos) < 130f * 130f;
            if (busy || p.State.Health <= 0 || _all.Count >= 200) continue;

            for (int tries = 0; tries < 14; tries++)
            {
                // A random point on a ring 28 to 40 m around the player, with sine on X and cosine
                // on Z.
                float a = Rand(0, Mathf.Tau), d = Rand(SpawnMin, SpawnMax);
                float x = p.State.Pos.X + Mathf.Sin(a) * d, z = p.State.Pos.Z + Mathf.Cos(a) * d;
                float gy = Ground(w, x, z);
                // Rejects ground below 0.4, treated as water, and ground more than 14 m above or
                // below the player.
                if (gy < 0.4f || Mathf.Abs(gy - p.State.Pos.Y) > 14f) continue;
                if (Blocked(w, new Vector3(x, gy, z), new Vector3(x + 0.6f, gy, z))) continue;

                while (_all.ContainsKey(_nextId)) _nextId = (_nextId + 1) & 0xFF;
                int id = _nextId;
                var b = new Bear { Id = id, Pos = new Vector3(x, gy, z), Yaw = Rand(0, Mathf.Tau),
                                   Mood = Mood.Idle, Timer = Rand(1f, 3f) };
                b.Heading = b.Yaw;
                _all[id] = b;
                // The cooldown is only set after a successful spawn, so if all 14 tries fail the
                // player is tried again half a second later.
                _nextSpawn[kv.Key] = now + SpawnEvery;
                Game.Log($"A black bear ({id}) wandered in {d:0} m from {p.PlayerName}.");
                break;
            }
        }
        // Drops schedule entries for players who have left.
        if (_nextSpawn.Count > w.Players.Count)
        {
            var dead = new List<long>();
            foreach (var k in _nextSpawn.Keys) if (!w.Players.ContainsKey(k)) dead.Add(k);
            foreach (var k in dead) _nextSpawn.Remove(k);
        }
    }

    /// The bears that are simply out there in the woods, whether anyone is looking for them or not.
    static void SpawnInTheWild(World w)
    {
        // Only living bears count toward WorldBears, so carcasses are replaced at once; each call
        // makes at most 40 random tries.
        int live = 0;
        foreach (var b in _all.Values) live += b.Mood != Mood.Dead ? 1 : 0;
        var gen = w.Gen;
        for (int tries = 0; live < WorldBears && tries < 40; tries++)
        {
            float x = Rand(-gen.HalfX, gen.HalfX), z = Rand(-gen.HalfZ, gen.HalfZ);
            // Skips points off the map, where gen.InRange holds, and inside either city.
            if (!gen.InsideMap(x, z) || gen.InRange(x, z) || GoblinCity.Inside(gen, x, z) || WitchCity.Inside(gen, x, z)) continue;
            var biome = gen.BiomeAt(x, z);
            float gy = gen.Height(x, z);
            // Only forest or the default biome, and ground at least 0.6 high.
            if ((biome != Biome.Forest && biome != default) || gy < 0.6f) continue;
            // Keeps spawns off rivers and out of a 3 m band along their banks.
            if (gen.Rivers != null && gen.Rivers.Query(x, z, out var rh) && rh.Dist < rh.HalfWidth + 3f) continue;

            /// never close to where somebody is standing
            bool close = false;
            foreach (var p in w.Players.Values)
                close |= new Vector2(p.State.Pos.X - x, p.State.Pos.Z - z).LengthSquared() < 90f * 90f;
            if (close || Blocked(w, new Vector3(x, gy, z), new Vector3(x + 0.6f, gy, z))) continue;

            while (_all.ContainsKey(_nextId)) _nextId = (_nextId + 1) & 0xFF;
            int id = _nextId;
            var b = new Bear { Id = id, Pos = new Vector3(x, gy, z), Yaw = Rand(0, Mathf.Tau),
                               Mood = Mood.Idle, Timer = Rand(1f, 3f) };
            b.Heading = b.Yaw;
            _all[id] = b;
            live++;
            Game.Log($"A black bear ({id}) is in the {biome.ToString().ToLowerInvariant()} at {x:0},{z:0}. {live} in the world.");
        }
    }

    /// <summary>
    /// Frees the bear's nodes and tells every remote client with a reliable OpGone so their copy
    /// goes at once.
    /// </summary>
    static void Remove(World w, int id)
    {
        if (!_all.Remove(id, out var b)) return;
        Drop(b);
        if (_mp != null) foreach (var pid in w.Players.Keys)
        {
            if (pid == Net.I.LocalId) continue;
            _mp.SendBytes(new byte[] { Magic, OpGone, (byte)id }, (int)pid, MultiplayerPeer.TransferModeEnum.Reliable);
        }
    }

    /// <summary>
    /// Queues the model and both hit bodies for freeing if still valid, then clears the references.
    /// </summary>
    static void Drop(Bear b)
    {
        if (b.Model != null && GodotObject.IsInstanceValid(b.Model.Root)) b.Model.Root.QueueFree();
        if (b.HitBody != null && GodotObject.IsInstanceValid(b.HitBody)) b.HitBody.QueueFree();
        if (b.HitHead != null && GodotObject.IsInstanceValid(b.HitHead)) b.HitHead.QueueFree();
        b.Model = null; b.HitBody = b.HitHead = null;
    }

    static bool Blocked(World w, Vector3 from, Vector3 to)
    {
        // The ray runs 0.6 m above the ground between the two points, against collision mask
        // 0b1010.
        var q = PhysicsRayQueryParameters3D.Create(from + Vector3.Up * 0.6f, to + Vector3.Up * 0.6f, 0b1010);
        return w.GetWorld3D().DirectSpaceState.IntersectRay(q).Count > 0;
    }

    /// <summary>
    /// Sees only within Sight, inside the front cone beyond 7 m, and with no hit on mask 0b1011
    /// between the bear at 0.8 m and the player at 1.2 m.
    /// </summary>
    static bool Sees(World w, Bear b, Player p, float dist)
    {
        if (dist > Sight) return false;
        var to = p.State.Pos - b.Pos;
        // beyond a few metres they only see what is in front of them
        if (dist > 7f && Mathf.Abs(Mathf.AngleDifference(b.Yaw, Mathf.Atan2(-to.X, -to.Z))) > SightHalfAngle) return false;
        var q = PhysicsRayQueryParameters3D.Create(b.Pos + Vector3.Up * 0.8f, p.State.Pos + Vector3.Up * 1.2f, 0b1011);
        return w.GetWorld3D().DirectSpaceState.IntersectRay(q).Count == 0;
    }

    static void Think(World w, Bear b, float dt)
    {
        // Finds the nearest living player and, separately, the player whose peer id matches
        // Target.
        Player target = null;
        float dist = float.MaxValue;
        Player hunting = null;
        foreach (var p in w.Players.Values)
        {
            if (p.State.Health <= 0 || !GodotObject.IsInstanceValid(p)) continue;
            float d = p.State.Pos.DistanceTo(b.Pos);
            if (d < dist) { dist = d; target = p; }
            if (p.PeerId == b.Target) hunting = p;
        }
        b.Cool = Mathf.Max(0, b.Cool - dt); b.Timer -= dt; b.Dodge = Mathf.Max(0, b.Dodge - dt);

        float speed = 0f, turn = 2.2f;
        if (b.Hunting)
        {
            float d = hunting != null ? hunting.State.Pos.DistanceTo(b.Pos) : float.MaxValue;
            // The chase ends if the hunted player is dead, gone or farther than 70 m away.
            if (hunting == null || d > GiveUp)
            {
                b.Hunting = false; b.Tired = false; b.Target = 0;
                b.Mood = Mood.Idle; b.Timer = Rand(2f, 4f);
                return;
            }
            var to = hunting.State.Pos - b.Pos;
            b.Heading = Mathf.Atan2(-to.X, -to.Z);
            turn = 6f;
            b.SwipeT = Mathf.Max(0, b.SwipeT - dt);
            // A swipe needs the player within 2.2 m, less than 2.4 m above or below, and the
            // cooldown run out.
            if (d < Reach && Mathf.Abs(to.Y) < 2.4f && b.Cool <= 0)
            {
                b.Cool = SwipeEvery; b.SwipeT = 0.45f;
                // After the first swipe the bear chases at TiredSpeed, 6.6 m/s instead of 9.6.
                b.Tired = true;
                Guns.HurtByAnimal(w, hunting, Swipe, b.Pos, "A black bear killed you. Respawned at the range.", "A black bear");
                if (_log) Game.Log($"BEAR {b.Id} swiped {hunting.PlayerName}: health now {hunting.State.Health:0}");
                // A kill calms the bear: 6 s of sniffing, then players are ignored for 45 s from
                // the kill.
                if (hunting.State.Health <= 0) { b.Hunting = false; b.Tired = false; b.Target = 0; b.Mood = Mood.Sniff; b.Timer = 6f; b.CalmUntil = w.Now + 45; return; }
            }
            // The bear stops within 1.54 m and only turns and swipes.
            speed = d < 1.54f ? 0f : (b.Tired ? TiredSpeed : ChargeSpeed);
            b.Mood = b.SwipeT > 0 ? Mood.Swipe : Mood.Charge;
        }
        else
        {
            // While calm the bear sees no target, and a sniff in progress runs to the end of its
            // timer.
            if (w.Now < b.CalmUntil) { target = null; dist = float.MaxValue; if (b.Mood == Mood.Sniff && b.Timer > 0) return; }
            if (target != null && Sees(w, b, target, dist))
            {
                // The 0.3 s cooldown delays the first swipe after the bear spots a player.
                b.Hunting = true; b.Scenting = false; b.Target = target.PeerId; b.Cool = 0.3f;
                if (_log) Game.Log($"BEAR {b.Id} saw {target.PlayerName} at {dist:0.0} m and charges");
                return;
            }
            // smells him on the wind and drifts over to have a sniff
            bool caught = target != null && dist < Smell;
            if (caught && !b.Scenting) { b.Scenting = true; b.Timer = 0; if (_log) Game.Log($"BEAR {b.Id} smelled {target.PlayerName} at {dist:0.0} m"); }
            else if (!caught && b.Scenting && dist > 75f * 0.75f) b.Scenting = false;

            if (b.Scenting && target != null)
            {
                if (b.Timer <= 0)
                {
                    // Scenting alternates standing sniffs of 1.2 to 2.6 s with 2 to 4 s walks
                    // toward the target, each aimed up to 1 radian off.
                    bool firstTime = b.Mood == Mood.SniffWalk;
                    b.Mood = firstTime ? Mood.Sniff : Mood.SniffWalk;
                    // stands and sniffs for a while before drifting over
                    b.Timer = firstTime ? Rand(1.2f, 2.6f) : Rand(2f, 4f);
                    var to = target.State.Pos - b.Pos;
                    b.Wobble = Rand(-1f, 1f);
                    b.Heading = Mathf.Atan2(-to.X, -to.Z) + b.Wobble;
                }
                speed = b.Mood == Mood.SniffWalk ? SniffSpeed : 0f;
                // While standing the heading sways slowly, offset by the id so bears do not sway
                // in step.
                if (b.Mood == Mood.Sniff) b.Heading += Mathf.Sin((float)w.Now * 1.3f + b.Id) * 0.9f * dt;
            }
            else
            {
                if (b.Timer <= 0)
                {
                    bool w0 = b.Mood == Mood.Walk;
                    b.Mood = w0 ? Mood.Idle : Mood.Walk;
                    b.Timer = w0 ? Rand(2f, 6f) : Rand(3f, 8f);
                    if (!w0) b.Heading = b.Yaw + Rand(-1.6f, 1.6f);
                }
                // A bear leaving a chase or sniff with time left on its timer falls back to Idle.
                if (b.Mood != Mood.Walk && b.Mood != Mood.Idle) b.Mood = Mood.Idle;
                speed = b.Mood == Mood.Walk ? WalkSpeed : 0f;
            }
        }

        float want = b.Heading + (b.Dodge > 0 ? b.DodgeSide * 1.2f : 0f);
        // Turning is limited to 2.2 rad/s, or 6 while hunting; with a step of 1/60 s a charging
        // bear turns at most 0.1 rad.
        b.Yaw += Mathf.Clamp(Mathf.AngleDifference(b.Yaw, want), -turn * dt, turn * dt);
        if (speed <= 0) return;

        var fwd = MoveSim.Forward(b.Yaw);
        var step = b.Pos + fwd * (speed * dt);
        step.Y = Ground(w, step.X, step.Z);
        // a cliff or the water turns them back
        float fy = Ground(w, b.Pos.X + fwd.X * 1.2f, b.Pos.Z + fwd.Z * 1.2f);
        bool water = fy < 0.15f;
        bool cliff = fy - b.Pos.Y > SwipeEvery;          // climbs banks up to 1.5 m
        if (water || cliff || Blocked(w, b.Pos, b.Pos + fwd * 1.3f))
        {
            // The side is only re-picked once a dodge has run out, so an ongoing dodge keeps its
            // direction.
            if (b.Dodge <= 0) b.DodgeSide = _rng.Next(2) == 0 ? -1f : 1f;
            b.Dodge = 0.6f;
            // A hunting bear's heading is reset toward its target every tick, so only the 0.6 s
            // offset steers it around.
            if (!b.Hunting) b.Heading = b.Yaw + b.DodgeSide * 1.3f;
            b.Yaw += b.DodgeSide * 3.5f * dt;
        }
        else b.Pos = step;
    }

    /// A test harness switched on by the environment: shows a bear in front of you, or counts
    /// the shots each gun needs and then reports what the bears do.
    static void Test(World w, double now)
    {
        // "show" pins a calm bear in front of the local player; any other value counts shots per
        // gun, and "run" also makes the local player flee tired bears.
        var mode = System.Environment.GetEnvironmentVariable("ZALTANIA_BEAR_TEST");
        var me = w.Local;
        if (mode == null || me == null) return;

        if (mode == "show")
        {
            if (_testStep == 0 && now > 2)
            {
                _testStep = 1;
                var at = me.State.Pos + MoveSim.Forward(me.Yaw) * 3.6f + MoveSim.Right(me.Yaw) * 0.3f;
                at.Y = Ground(w, at.X, at.Z);
                _all[0] = new Bear { Id = 0, Pos = at, Yaw = me.Yaw + 1.2f, Heading = me.Yaw + 1.2f,
                                     Mood = Mood.Idle, Timer = 999f, CalmUntil = now + 999 };
                // Postpones this player's per-player spawns while the pinned bear is shown.
                _nextSpawn[me.PeerId] = now + 999;
            }
            if (_all.TryGetValue(0, out var shown))
            {
                // Each tick the bear is moved to 3.6 m ahead and 0.3 m right of the player and
                // turned 1.2 rad from the player's facing.
                var at = me.State.Pos + MoveSim.Forward(me.Yaw) * 3.6f + MoveSim.Right(me.Yaw) * 0.3f;
                shown.Pos = new Vector3(at.X, Ground(w, at.X, at.Z), at.Z);
                shown.Yaw = shown.Heading = me.Yaw + 1.2f;
            }
            return;
        }

        if (_testStep == 0 && now > 3)
        {
            _testStep = 1;
            foreach (var g in GunDef.All)
            {
                string line = $"BEAR shots to kill with the {g.Name} ({g.Damage}):";
                foreach (bool head in new[] { false, true })
                {
                    // The dummy stands 3 m ahead, so the 5 m impact check in SrvShot passes and
                    // DamageAt sees a 3 m range.
                    var dummy = new Bear { Id = 250, Pos = me.State.Pos + new Vector3(0, 0, -3f), Mood = Mood.Idle, Timer = 99f };
                    _all[250] = dummy;
                    int shots = 0;
                    // Stops at 99 shots if the bear never dies.
                    while (dummy.Mood != Mood.Dead && shots < 99)
                    {
                        shots++;
                        SrvShot(w, me, 250, g, head, me.State.Pos, dummy.Pos);
                    }
                    _all.Remove(250);
                    line += $"  {(head ? "head" : "body")} {shots}";
                }
                Game.Log(line);
            }
            // After the count the next per-player spawn is due at once.
            _nextSpawn[me.PeerId] = now;
            _testAt = now;
        }

        if (_testStep == 1 && now - _testAt > 1)
        {
            foreach (var b in _all.Values)
            {
                // Logs only when the current 1/60 s frame number is a multiple of 120, once every
                // two seconds.
                if ((int)(now * 60) % 120 == 0)
                    Game.Log($"BEAR {b.Id} {b.Mood} at {b.Pos.DistanceTo(me.State.Pos):0.0} m, tired {b.Tired}, your health {me.State.Health:0}");
                if (mode == "run" && b.Tired)
                {
                    var away = me.State.Pos - b.Pos;
                    me.Yaw = Mathf.Atan2(-away.X, -away.Z);
                    // The bot input holds forward and sprint, facing directly away from the bear.
                    me.BotInput = (ref MoveInput i) => { i.MoveY = 1f; i.Buttons |= MoveButtons.Sprint; };
                }
            }
        }
    }

    /// ----------------------------------------------- hitboxes are real collision shapes

    static StaticBody3D HitShape(World w, int id, bool head)
    {
        // Layer 64 lets rays find the body while mask 0 means it detects nothing itself.
        var body = new StaticBody3D { CollisionLayer = 64, CollisionMask = 0,
                                      Name = (head ? "BearHead" : "BearBody") + id };
        body.AddChild(new CollisionShape3D { Shape = head
            ? new SphereShape3D { Radius = 0.26f }
            : new BoxShape3D { Size = new Vector3(0.74f, 0.82f, 1.55f) } });
        // The meta lets a ray hit be mapped back to a bear id and to head or body.
        body.SetMeta("hit_bear", id);
        body.SetMeta("hit_head", head);
        w.AddChild(body);
        return body;
    }

    public static void SrvShot(World w, Player shooter, int id, GunDef g, bool head, Vector3 origin, Vector3 end)
    {
        if (id >= 1000) { Snakes.SrvShot(w, shooter, id - 1000, g, head, origin, end); return; }
        if (!_all.TryGetValue(id, out var b) || b.Mood == Mood.Dead) return;
        // The impact must be within 5 m of a point 0.6 m above the bear's feet.
        if (end.DistanceTo(b.Pos + Vector3.Up * 0.6f) > 5f) return;
        float dmg = g.DamageAt(origin.DistanceTo(end)) * (head ? HeadMult : 1f);
        b.Hp -= dmg;
        bool dead = b.Hp <= 0;
        if (dead)
        {
            b.Hp = 0; b.Mood = Mood.Dead; b.Hunting = false; b.DeadAt = w.Now;
            Game.Log($"{shooter.PlayerName} killed a black bear with the {g.Name}{(head ? " (headshot)" : "")}.");
        }
        else if (!b.Hunting) { b.Hunting = true; b.Scenting = false; b.Target = shooter.PeerId; }
        if (_log) Game.Log($"BEAR {b.Id} hit by {g.Name} {(head ? "HEAD" : "body")} for {dmg:0.0}: {b.Hp:0.0} left{(dead ? " DEAD" : "")}");
        // Bear ids are reported as -(id) - 1, so bear 0 becomes -1.
        Guns.ConfirmAnimal(shooter.PeerId, -(long)id - 1, dmg, head, dead);
    }

    /// ------------------------------------------------------------ the client's side

    static void OnPacket(long from, byte[] data)
    {
        var w = _w;
        // Only clients handle these, and only from peer 1, the server.
        if (data.Length < 3 || data[0] != Magic || w == null || Game.RunsServerLogic || from != 1) return;
        if (data[1] == OpGone)
        {
            if (_all.Remove(data[2], out var lost)) Drop(lost);
            return;
        }
        if (data[1] != OpSnap) return;
        using var r = new NetReader(data);
        // Skips the magic and op bytes already checked.
        r.B(); r.B();
        int count = r.B();
        for (int i = 0; i < count; i++)
        {
            int id = r.B();
            // Unknown ids get a new Bear; Frame builds its model and hit bodies later.
            if (!_all.TryGetValue(id, out var b)) _all[id] = b = new Bear { Id = id };
            b.Pos = r.V3(); b.Yaw = r.F(); b.Mood = (Mood)r.B(); b.Heard = w.Now;
        }
    }

    static void Frame()
    {
        var w = _w;
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Local == null) return;
        float dt = (float)w.GetProcessDeltaTime();

        List<int> gone = null;
        foreach (var b in _all.Values)
        {
            // On a client, a bear not heard of for 4 s is removed.
            if (!Game.RunsServerLogic && w.Now - b.Heard > 4)
            {
                (gone ??= new()).Add(b.Id);
                continue;
            }
            // Built lazily, and rebuilt if the model's root was freed elsewhere.
            if (b.Model == null || !GodotObject.IsInstanceValid(b.Model.Root))
            {
                b.Model = new BearModel();
                w.AddChild(b.Model.Root);
                b.HitBody = HitShape(w, b.Id, false);
                b.HitHead = HitShape(w, b.Id, true);
                b.Placed = false;
            }
            if (!b.Placed) { b.Placed = true; b.VisPos = b.Pos; b.VisYaw = b.Yaw; }

            var prev = b.VisPos;
            // The server peer draws exact positions; clients ease in, e.g. at 60 fps k is about
            // 0.139 per frame.
            float k = Game.RunsServerLogic ? 1f : 1f - Mathf.Exp(-dt * 9f);
            // More than 20 m off (400 is 20 squared) snaps straight to the position.
            b.VisPos = b.VisPos.DistanceSquaredTo(b.Pos) > 400f ? b.Pos : b.VisPos.Lerp(b.Pos, k);
            b.VisYaw = Mathf.LerpAngle(b.VisYaw, b.Yaw, 1f - Mathf.Exp(-dt * 10f));
            // Horizontal visual speed, smoothed, drives the walk or run animation.
            float s = dt > 0 ? new Vector2(b.VisPos.X - prev.X, b.VisPos.Z - prev.Z).Length() / dt : 0;
            b.Speed = Mathf.Lerp(b.Speed, s, 1f - Mathf.Exp(-dt * 8f));

            // lean it to the slope it stands on
            var fwd = MoveSim.Forward(b.VisYaw);
            // The height difference over 1.2 m along the facing gives the pitch, clamped to ±0.6
            // rad.
            float rise = Ground(w, b.VisPos.X + fwd.X * 0.6f, b.VisPos.Z + fwd.Z * 0.6f)
                       - Ground(w, b.VisPos.X - fwd.X * 0.6f, b.VisPos.Z - fwd.Z * 0.6f);
            b.Model.Root.GlobalPosition = b.VisPos;
            b.Model.Root.Rotation = new Vector3(Mathf.Clamp(Mathf.Atan2(rise, 1.2f), -0.6f, 0.6f), b.VisYaw, 0);
            b.Model.Animate(dt, b.Mood, b.Speed);
            bool alive = b.Mood != Mood.Dead;
            // The body box sits 0.6 m up and 0.06 m forward of the model root; the head sphere
            // follows the model's head.
            if (b.HitBody != null && b.HitHead != null) { b.HitBody.GlobalTransform = b.Model.Root.GlobalTransform * new Transform3D(Basis.Identity, new Vector3(0, 0.6f, 0.06f)); b.HitHead.GlobalTransform = b.Model.HeadWorld;
                // Dead bears move to layer 0 so shots pass through the carcass.
                uint mask = alive ? 64u : 0;
                if (b.HitBody.CollisionLayer != mask) { b.HitBody.CollisionLayer = mask; b.HitHead.CollisionLayer = mask; }
            }
        }
        // Removal waits until after the loop because the dictionary cannot change during
        // enumeration.
        if (gone != null) foreach (int id in gone) if (_all.Remove(id, out var b)) Drop(b);
    }
}
