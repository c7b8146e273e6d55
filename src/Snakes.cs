/*
 * Runs a desert snake population on the server and mirrors it on clients. Attach hooks ServerTick
 * to physics frames where server logic runs, Frame to render frames on any non-headless instance,
 * and OnPacket to peer packets. All three share the static _all table, keyed by a one-byte id.
 * ServerTick spawns and culls snakes, steps each awake snake through Think, doses venom and sends
 * each remote player a snapshot of nearby snakes. Clients rebuild snakes from those snapshots, and
 * Frame smooths their pose, builds models and places hit shapes tagged with the snake id plus
 * IdBase.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// Rattlesnakes of the desert.
///
/// They appear on desert ground away from the range, the cities, scorpion ground and rivers.
///
/// AI: they lie coiled or crawl slowly until someone comes within nine metres; then they rattle.
/// Whoever stays close past the warning gets chased and struck: one bite is <see cref="Bite"/>
/// damage, and the venom keeps hurting for twelve seconds. Heads take three times the damage.
/// A shot from close by makes them go for the shooter; a shot from farther off sends them away.
/// No music sting — the rattle is the warning.
/// </summary>
public static class Snakes
{
    /// <summary>
    /// First byte of every snake packet; OnPacket ignores anything that does not start with it, so
    /// other traffic on the same PeerPacket event passes by.
    /// </summary>
    const byte Magic = 0xAE;
    const byte OpSnap = 1;      // u8 magic, u8 op, u8 count, then per snake: u8 id, position, yaw, mood
    const byte OpGone = 2;      // u8 magic, u8 op, u8 id

    /// <summary>
    /// Offsets snake ids in hit-shape metadata and in shot confirmations sent to the shooter.
    /// </summary>
    public const int IdBase = 1000;
    public const int WorldSnakes = 15;
    public const float MaxHealth = 40;
    public const float HeadMult = 3f;
    public const float Bite = 30;
    public const float VenomPerSecond = 4;
    public const float VenomFor = 12f;
    public const float Sense = 9f;
    public const float CalmAt = 12f;    // with nobody closer than this, a rattling snake settles down
    public const float Warn = 2f;       // seconds of rattling before it comes at you
    /// <summary>
    /// StrikeReach starts a strike, and HitReach is the longer distance checked when the bite
    /// lands, so a player who backs off a little during the wind-up can still be bitten.
    /// </summary>
    public const float StrikeReach = 1.7f;
    public const float HitReach = 2.1f;
    /// <summary>
    /// The bite resolves WindUp seconds into a strike of StrikeTime, that is when StrikeT has
    /// fallen to 0.72 - 0.33 = 0.39.
    /// </summary>
    public const float WindUp = 0.33f;
    public const float StrikeTime = 0.72f;
    public const float StrikeEvery = 1.9f;
    public const float CrawlSpeed = 0.8f;
    public const float ChaseSpeed = 5.6f;
    public const float FleeSpeed = 4.4f;
    /// <summary>
    /// A hunt ends when the target is over GiveUp metres away or ChaseT, time spent crawling after
    /// them, exceeds ChaseFor.
    /// </summary>
    public const float GiveUp = 16f;
    public const float ChaseFor = 9f;
    /// <summary>
    /// New world snakes never appear within this horizontal distance of any player.
    /// </summary>
    public const float SpawnClear = 60f;
    public const float Awake = 160f;    // the world keeps them asleep until a player is within this
    /// <summary>
    /// Dead snakes are removed once this many seconds have passed since DeadAt, checked every 30
    /// ticks.
    /// </summary>
    public const float BodyStays = 25f;
    public const float Length = 1.7f;

    /// <summary>
    /// The AI state doubles as the animation state and goes on the wire as one byte; a Dead snake
    /// is never thought about again on the server.
    /// </summary>
    public enum Mood : byte { Coil, Crawl, Rattle, Chase, Strike, Dead }

    /// <summary>
    /// One object carries both the server AI state and the client presentation state; snapshots
    /// carry only Id, Pos, Yaw and Mood, and Model, hit bodies and Vis fields are filled only where
    /// Frame runs.
    /// </summary>
    public sealed class Snake
    {
        public int Id; public Vector3 Pos; public float Yaw; public Mood Mood;
        /// <summary>
        /// Free snakes, made only by the test paths, think with nobody near, do not count toward
        /// WorldSnakes and skip the biome check while crawling. Guard stops an alert snake from
        /// turning to a hunt, and Struck marks the current strike as resolved.
        /// </summary>
        public float Hp = MaxHealth; public long Target; public bool Alert, Hunting, Guard, Struck, Free;
        /// <summary>
        /// Timer times idle coil and crawl spells, Cool the gap between strikes, Dodge the sidestep
        /// after an obstacle, WarnT rattling at a close player, Quiet time with nobody within
        /// CalmAt, StrikeT and Fleeing the rest of a strike or a flight.
        /// </summary>
        public float Timer, Cool, Heading, Dodge, DodgeSide = 1, WarnT, Quiet, ChaseT, StrikeT, Fleeing;
        /// <summary>
        /// Until CalmUntil the snake ignores players entering Sense, so one that has just given up
        /// or stopped fleeing does not rattle again at once.
        /// </summary>
        public Vector3 FleeFrom; public double DeadAt, CalmUntil;
        public SnakeModel Model; public StaticBody3D HitBody, HitHead; public BoxShape3D Box;
        /// <summary>
        /// Heard is the world time of the last snapshot; clients drop snakes not heard from for
        /// four seconds.
        /// </summary>
        public Vector3 VisPos; public float VisYaw; public bool Placed; public double Heard;
    }

    static World? _w;
    static SceneMultiplayer? _mp;
    static readonly Dictionary<int, Snake> _all = new();
    /// <summary>
    /// One entry per poisoned peer; a new bite replaces it and restarts the twelve seconds.
    /// </summary>
    static readonly Dictionary<long, Venom> _venom = new();
    sealed class Venom { public double Until, Next; public Vector3 From; }
    /// <summary>
    /// Last time each peer got the rattle message, shared across all snakes, so it is sent at most
    /// once every eight seconds.
    /// </summary>
    static readonly Dictionary<long, double> _warned = new();

    static readonly Random _rng = new();
    static int _nextId;
    /// <summary>
    /// Counts server physics ticks; spawning, snapshots and the biome check run on fixed remainders
    /// of it.
    /// </summary>
    static int _tick;
    /// <summary>
    /// _none stops world spawning; _test picks a check mode and also switches on the SNAKE log
    /// lines.
    /// </summary>
    static readonly bool _none = Environment.GetEnvironmentVariable("ZALTANIA_NO_SNAKES") != null;
    static readonly string? _test = Environment.GetEnvironmentVariable("ZALTANIA_SNAKE_TEST");
    static readonly bool _log = _test != null;

    public static IEnumerable<Snake> All => _all.Values;

    public static void Attach(World w)
    {
        _w = w;
        // Everything is static, so attaching a new World wipes the previous one's snakes and
        // venom.
        _all.Clear(); _venom.Clear(); _warned.Clear(); _nextId = 0; _tick = 0; _testStep = 0;
        _mp = w.Multiplayer as SceneMultiplayer;
        var mp = _mp;
        var tree = w.GetTree();
        // Packets are subscribed to only in dedicated-server or client sessions.
        bool net = mp != null && (Game.Mode == SessionMode.DedicatedServer || Game.Mode == SessionMode.Client);
        // The delegates are kept in locals so the exact same instances can be unsubscribed when
        // the world exits.
        SceneMultiplayer.PeerPacketEventHandler onPacket = OnPacket;
        Action phys = ServerTick;
        Action frame = Frame;
        if (net) mp!.PeerPacket += onPacket;
        if (Game.RunsServerLogic) tree.PhysicsFrame += phys;
        if (!Game.IsHeadless) tree.ProcessFrame += frame;
        w.TreeExiting += () =>
        {
            if (net) mp!.PeerPacket -= onPacket;
            if (Game.RunsServerLogic) tree.PhysicsFrame -= phys;
            if (!Game.IsHeadless) tree.ProcessFrame -= frame;
            // The ReferenceEquals check keeps an old World that exits after a newer one attached
            // from wiping the newer one's state.
            if (ReferenceEquals(_w, w)) { _w = null; _mp = null; _all.Clear(); _venom.Clear(); }
        };
    }

    /// <summary>
    /// Once Frame has placed the snake this is the smoothed visual position, otherwise the
    /// simulated one; unknown ids give null.
    /// </summary>
    public static Vector3? PosOf(int id) => _all.TryGetValue(id, out var s) ? (s.Placed ? s.VisPos : s.Pos) : null;

    /// <summary>A point a short way off from somewhere with a snake in it.</summary>
    public static Vector3? VisitSpot(World w)
    {
        var living = new List<Snake>();
        foreach (var s in _all.Values) if (s.Mood != Mood.Dead) living.Add(s);
        if (living.Count == 0) return null;
        var anchor = living[_rng.Next(living.Count)];
        // Up to twelve random bearings 11 m out; a spot is taken when its ground is above 0.4 and
        // within 4 m of the snake's height, otherwise a fixed offset is returned without any
        // ground check.
        for (int t = 0; t < 12; t++)
        {
            float a = Rand(0, Mathf.Tau), d = 11f;   // comfortably outside the 9 m sense
            float x = anchor.Pos.X + Mathf.Sin(a) * d, z = anchor.Pos.Z + Mathf.Cos(a) * d;
            float gy = Ground(w, x, z);
            if (gy > 0.4f && Mathf.Abs(gy - anchor.Pos.Y) < 4f) return new Vector3(x, gy + 0.2f, z);
        }
        return anchor.Pos + new Vector3(11, 1.5f, 0);
    }

    static float Rand(float a, float b) => a + (float)_rng.NextDouble() * (b - a);
    static float Ground(World w, float x, float z) => w.Gen!.Height(x, z);

    // ------------------------------------------------------------------ server

    static void ServerTick()
    {
        var w = _w;
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Gen == null) return;
        _tick++;
        double now = w.Now;
        // Test runs before anything else, so test snakes placed this tick are thought about in the
        // same tick.
        Test(w, now);

        // Cleanup and spawning run once every 30 ticks, on ticks 7, 37, 67 and so on.
        if (_tick % 30 == 7) SpawnAndForget(w, now);
        foreach (var s in _all.Values)
        {
            // Snakes with no player within Awake stay frozen unless Free.
            if (s.Mood == Mood.Dead || (!s.Free && !Near(w, s))) continue;
            // Think always advances by a fixed 1/60 s, not by the real physics delta.
            Think(w, s, 1f / 60);
        }
        if (_venom.Count > 0) VenomTick(w, now);

        // Every sixth tick each remote player is sent the snakes within 220 m. The count is taken
        // first because it is written ahead of the entries.
        if (_tick % 6 == 3 && _mp != null && _all.Count > 0)
            foreach (var kv in w.Players)
            {
                if (kv.Key == Net.I.LocalId) continue;
                int near = 0;
                foreach (var s in _all.Values) near += s.Pos.DistanceSquaredTo(kv.Value.State.Pos) < 220f * 220f ? 1 : 0;
                if (near == 0) continue;
                using var wri = new NetWriter();
                wri.B(Magic); wri.B(OpSnap); wri.B((byte)Math.Min(near, 255));
                int n = 0;
                foreach (var s in _all.Values)
                {
                    // The same distance test and the 255 cap keep the number of entries equal to
                    // the count byte.
                    if (n >= 255 || s.Pos.DistanceSquaredTo(kv.Value.State.Pos) >= 220f * 220f) continue;
                    n++;
                    wri.B((byte)s.Id); wri.V3(s.Pos); wri.F(s.Yaw); wri.B((byte)s.Mood);
                }
                // Unreliable delivery is enough because a fresh snapshot follows six ticks later.
                _mp.SendBytes(wri.ToArray(), (int)kv.Key, MultiplayerPeer.TransferModeEnum.Unreliable);
            }
    }

    static bool Near(World w, Snake s)
    {
        foreach (var p in w.Players.Values)
            if (p.State.Pos.DistanceSquaredTo(s.Pos) < Awake * Awake) return true;
        return false;
    }

    static void VenomTick(World w, double now)
    {
        List<long>? gone = null;
        foreach (var kv in _venom)
        {
            // Entries for players who are gone, freed or dead are dropped without a message.
            if (!w.Players.TryGetValue(kv.Key, out var p) || !GodotObject.IsInstanceValid(p) || p.State.Health <= 0f)
            { (gone ??= new()).Add(kv.Key); continue; }
            var v = kv.Value;
            if (now >= v.Next)
            {
                // Next advances by exactly one second per dose. For a bite at t = 10, Next starts
                // at 11 and Until is 22, giving doses at 11 through 22: twelve doses of 4, or 48
                // damage.
                v.Next += 1;
                Guns.HurtByAnimal(w, p, VenomPerSecond, v.From, "Rattlesnake venom killed you. Respawned at the range.", "Rattlesnake venom");
                if (_log) Game.Log($"SNAKE venom in {p.PlayerName}: health now {p.State.Health:0}");
            }
            // Checked after dosing, so the dose at Until still lands; health is read again because
            // that dose may have killed.
            if (now >= v.Until || p.State.Health <= 0f)
            {
                (gone ??= new()).Add(kv.Key);
                if (p.State.Health > 0f) w.Tell(kv.Key, "The venom has worn off.");
            }
        }
        if (gone != null) foreach (var id in gone) _venom.Remove(id);
    }

    static void SpawnAndForget(World w, double now)
    {
        List<int>? drop = null;
        int alive = 0;
        foreach (var s in _all.Values)
        {
            if (s.Mood == Mood.Dead && now - s.DeadAt > BodyStays) (drop ??= new()).Add(s.Id);
            // Dead and Free snakes do not count toward the WorldSnakes target.
            alive += s.Mood == Mood.Dead || s.Free ? 0 : 1;
        }
        if (drop != null) foreach (var id in drop) Remove(w, id);

        // Any test mode but world, or ZALTANIA_NO_SNAKES, stops spawning, but old bodies are
        // still cleared above.
        if (_none || (_test != null && _test != "world")) return;
        var gen = w.Gen!;
        // At most 60 random tries per call, so a sparse desert fills up over several calls.
        for (int t = 0; alive < WorldSnakes && t < 60; t++)
        {
            float x = Rand(-gen.HalfX, gen.HalfX), z = Rand(-gen.HalfZ, gen.HalfZ);
            if (!gen.InsideMap(x, z) || gen.BiomeAt(x, z) != Biome.Desert) continue;
            if (gen.InRange(x, z) || GoblinCity.Inside(gen, x, z) || WitchCity.Inside(gen, x, z)) continue;
            if (gen.Scorpions != null && gen.Scorpions.Inside(x, z)) continue;   // scorpion ground, not rattlesnake habitat
            float gy = gen.Height(x, z);
            // The ground must be above 0.6 and rise less than 1.2 m over 1.5 m in both x and z.
            if (gy < 0.6f || Mathf.Abs(gen.Height(x + 1.5f, z) - gy) > 1.2f ||
                Mathf.Abs(gen.Height(x, z + 1.5f) - gy) > 1.2f) continue;
            // Spots within a river's half width plus 3 m are skipped.
            if (gen.Rivers != null && gen.Rivers.Query(x, z, out var rh) && rh.Dist < rh.HalfWidth + 3f) continue;
            bool close = false;
            foreach (var p in w.Players.Values)
                close |= new Vector2(p.State.Pos.X - x, p.State.Pos.Z - z).LengthSquared() < SpawnClear * SpawnClear;
            // A short ray along x must also be clear of colliders.
            if (close || Blocked(w, new Vector3(x, gy, z), new Vector3(x + 0.6f, gy, z))) continue;
            var s = Add(new Vector3(x, gy, z), Rand(0, Mathf.Tau));
            alive++;
            Game.Log($"A rattlesnake ({s.Id}) is in the desert at {x:0},{z:0}. {alive} in the world.");
        }
    }

    static Snake Add(Vector3 at, float yaw)
    {
        while (_all.ContainsKey(_nextId)) _nextId = (_nextId + 1) & 0xFF;
        // The first coil lasts 3 to 14 s before it crawls.
        var s = new Snake { Id = _nextId, Pos = at, Yaw = yaw, Heading = yaw, Mood = Mood.Coil, Timer = Rand(3, 14) };
        _all[s.Id] = s;
        return s;
    }

    static void Remove(World w, int id)
    {
        if (!_all.Remove(id, out var s)) return;
        Drop(s);
        if (_mp != null) foreach (var peerId in w.Players.Keys)
            if (peerId != Net.I.LocalId) _mp.SendBytes([Magic, OpGone, (byte)id], (int)peerId, MultiplayerPeer.TransferModeEnum.Reliable);
    }

    static void Drop(Snake s)
    {
        // Null nodes are skipped, since headless servers and unseen snakes never get a model or
        // hit bodies.
        foreach (var n in new Node[] { s.Model?.Root, s.HitBody, s.HitHead })
            if (n != null && GodotObject.IsInstanceValid(n)) n.QueueFree();
        s.Model = null; s.HitBody = s.HitHead = null;
    }

    static bool Blocked(World w, Vector3 from, Vector3 to)
    {
        // The ray is lifted 0.2 m so that the ground under the snake does not block it.
        var q = PhysicsRayQueryParameters3D.Create(from + Vector3.Up * 0.2f, to + Vector3.Up * 0.2f, 10);
        return w.GetWorld3D().DirectSpaceState.IntersectRay(q).Count > 0;
    }

    static void Think(World w, Snake s, float dt)
    {
        Player? near = null, bitten = null;
        float nd = float.MaxValue;
        foreach (var p in w.Players.Values)
        {
            // Dead and mounted players are ignored both as the nearest player and as the bite
            // target.
            if (p.State.Health <= 0f || !GodotObject.IsInstanceValid(p) || p.State.Has(MoveFlags.Mounted)) continue;
            float d = p.State.Pos.DistanceTo(s.Pos);
            if (d < nd) { nd = d; near = p; }
            // The bite target is found by peer id from Target, independent of who is nearest.
            if (p.PeerId == s.Target) bitten = p;
        }
        s.Cool = Mathf.Max(0, s.Cool - dt);
        s.Timer -= dt;
        s.Dodge = Mathf.Max(0, s.Dodge - dt);

        // Each branch sets want, the crawl speed for this step, and t, the turn-rate cap in
        // radians per second; the tail of the method then turns and moves the snake.
        float want = 0, t = 3f;
        bool strict = false;

        // An active strike overrides fleeing, hunting and the alert state until it runs out.
        if (s.StrikeT > 0)
        {
            s.StrikeT -= dt;
            if (bitten != null)
            {
                var to = bitten.State.Pos - s.Pos;
                s.Heading = Mathf.Atan2(-to.X, -to.Z);
            }
            // Resolves once per strike, on the first tick at or below 0.39 s left.
            if (!s.Struck && s.StrikeT <= StrikeTime - WindUp)
            {
                s.Struck = true;
                s.Cool = StrikeEvery;
                bool landed = false;
                if (bitten != null)
                {
                    var to = bitten.State.Pos - s.Pos;
                    // The bite lands only within HitReach, under 1.6 m of height difference, and
                    // with the snake's yaw within 0.9 rad of facing the target.
                    landed = to.Length() < HitReach && Mathf.Abs(to.Y) < 1.6f &&
                             Mathf.Abs(Mathf.AngleDifference(s.Yaw, Mathf.Atan2(-to.X, -to.Z))) < 0.9f;
                    if (landed)
                    {
                        // Read before the venom entry is written, so the message can tell a first
                        // bite from a repeat.
                        bool first = !_venom.ContainsKey(bitten.PeerId);
                        Guns.HurtByAnimal(w, bitten, Bite, s.Pos, "A rattlesnake killed you. Respawned at the range.", "A rattlesnake");
                        if (bitten.State.Health > 0f)
                        {
                            _venom[bitten.PeerId] = new Venom { Until = w.Now + VenomFor, Next = w.Now + 1, From = s.Pos };
                            w.Tell(bitten.PeerId, first ? "A rattlesnake bit you! The venom is working: get away from it." : "Bitten again!");
                        }
                        // After a bite, Guard keeps the snake rattling in place instead of
                        // starting a new chase.
                        s.Guard = true; s.Hunting = false; s.Alert = true; s.Quiet = 0;
                    }
                }
                if (_log) Game.Log($"SNAKE {s.Id} struck{(landed ? $" and bit {bitten!.PlayerName}: health now {bitten.State.Health:0}" : " and missed")}");
            }
            // Strike shows for 0.22 s after the bite, from 0.39 down to 0.17 s left, and Rattle
            // covers the rest.
            s.Mood = s.Struck && s.StrikeT > StrikeTime - WindUp - 0.22f ? Mood.Strike : Mood.Rattle;
            // Turning is frozen once the bite has resolved, so the snake cannot swing round
            // mid-lunge.
            t = s.Struck ? 0f : 9f;
        }
        else if (s.Fleeing > 0)
        {
            s.Fleeing -= dt;
            var away = s.Pos - s.FleeFrom;
            s.Heading = Mathf.Atan2(-away.X, -away.Z);
            want = FleeSpeed; t = 6f;
            // Fleeing reuses the Chase mood for its look.
            s.Mood = Mood.Chase;
            if (s.Fleeing <= 0) { s.Mood = Mood.Coil; s.Timer = Rand(6, 12); s.CalmUntil = w.Now + 4; }
        }
        else if (s.Hunting)
        {
            float d = bitten != null ? bitten.State.Pos.DistanceTo(s.Pos) : float.MaxValue;
            if (bitten == null || d > GiveUp || s.ChaseT > ChaseFor)
            {
                s.Hunting = s.Alert = false; s.Target = 0; s.Mood = Mood.Coil; s.Timer = Rand(5, 10);
                // Eight calm seconds stop the snake from rattling at the same player as soon as it
                // settles.
                s.CalmUntil = w.Now + 8;
                if (_log) Game.Log($"SNAKE {s.Id} gave up the chase");
                return;
            }
            var to = bitten.State.Pos - s.Pos;
            s.Heading = Mathf.Atan2(-to.X, -to.Z);
            t = 7f;
            // Within reach it stops and strikes whenever Cool has run out; ChaseT grows only while
            // it is still crawling after the target.
            if (d < StrikeReach && Mathf.Abs(to.Y) < 1.6f) { s.Mood = Mood.Rattle; if (s.Cool <= 0) Strike(s, bitten); }
            else { s.Mood = Mood.Chase; want = ChaseSpeed; s.ChaseT += dt; }
        }
        else if (s.Alert)
        {
            s.Mood = Mood.Rattle;
            // More than 3 s with nobody within CalmAt clears the alert and the guard.
            if (near == null || nd > CalmAt) { s.Quiet += dt; if (s.Quiet > 3) { s.Alert = s.Guard = false; s.Target = 0; s.Mood = Mood.Coil; s.Timer = Rand(5, 10); if (_log) Game.Log($"SNAKE {s.Id} settled down again"); } }
            else s.Quiet = 0;
            // Tracks the nearest player within 18 m, who may differ from Target.
            if (near != null && nd < 18f)
            {
                var to = near.State.Pos - s.Pos;
                s.Heading = Mathf.Atan2(-to.X, -to.Z); t = 6f;
                s.WarnT += dt;
                // A strike needs 0.4 s of warning first; WarnT grows only while someone is within
                // 18 m.
                if (nd < StrikeReach && Mathf.Abs(to.Y) < 1.6f && s.Cool <= 0 && s.WarnT > 0.4f) Strike(s, near);
                else if (!s.Guard && s.WarnT > Warn && nd < Sense)
                {
                    s.Hunting = true; s.Target = near.PeerId; s.ChaseT = 0;
                    if (_log) Game.Log($"SNAKE {s.Id} has had enough of {near.PlayerName} at {nd:0.0} m and comes on");
                }
            }
        }
        else
        {
            if (w.Now >= s.CalmUntil && near != null && nd < Sense)
            {
                s.Alert = true; s.Guard = false; s.WarnT = s.Quiet = 0;
                s.Mood = Mood.Rattle;
                if (!_warned.TryGetValue(near.PeerId, out double wd) || w.Now - wd > 8)
                {
                    _warned[near.PeerId] = w.Now;
                    w.Tell(near.PeerId, "You hear a dry rattle close by. Rattlesnake! Back away.");
                }
                if (_log) Game.Log($"SNAKE {s.Id} felt {near.PlayerName} at {nd:0.0} m and rattles");
            }
            else
            {
                if (s.Timer <= 0)
                {
                    // Coil and crawl alternate: crawls last 4 to 10 s, coils 8 to 22 s.
                    bool moving = s.Mood == Mood.Crawl;
                    s.Mood = moving ? Mood.Coil : Mood.Crawl;
                    s.Timer = moving ? Rand(8, 22) : Rand(4, 10);
                    if (!moving) s.Heading = s.Yaw + Rand(-1.8f, 1.8f);
                }
                // Whatever mood an earlier branch left, the idle branch only shows Coil or Crawl.
                if (s.Mood != Mood.Crawl && s.Mood != Mood.Coil) s.Mood = Mood.Coil;
                if (s.Mood == Mood.Crawl)
                {
                    want = CrawlSpeed; t = 1.4f;
                    s.Heading += Mathf.Sin((float)w.Now * 0.5f + s.Id) * 0.35f * dt;   // a gentle sidle
                    // Only world snakes are held to the desert while crawling.
                    strict = !s.Free;
                }
            }
        }

        // While dodging, the target heading is offset by 1.2 rad toward DodgeSide.
        float h = s.Heading + (s.Dodge > 0 ? s.DodgeSide * 1.2f : 0);
        // Turning is clamped to t rad/s; at t = 6 that is 0.1 rad per tick.
        s.Yaw += Mathf.Clamp(Mathf.AngleDifference(s.Yaw, h), -t * dt, t * dt);
        if (want <= 0) return;
        var fwd = MoveSim.Forward(s.Yaw);
        var next = s.Pos + fwd * (want * dt);
        // The new position is snapped to the terrain height.
        next.Y = Ground(w, next.X, next.Z);
        float ahead = Ground(w, s.Pos.X + fwd.X * 1f, s.Pos.Z + fwd.Z * 1f);
        // Ground 1 m ahead below 0.15, or a change of more than 1.1 m, counts as impassable.
        bool water = ahead < 0.15f;
        bool step = Mathf.Abs(ahead - s.Pos.Y) > 1.1f;
        // Every tenth tick, staggered by id, a crawling world snake looks 6 m ahead and treats
        // non-desert ground as an obstacle.
        bool thinCover = strict && _tick % 10 == s.Id % 10 && w.Gen!.BiomeAt(s.Pos.X + fwd.X * 6, s.Pos.Z + fwd.Z * 6) != Biome.Desert;
        // An obstacle cancels the move for this tick. A side is picked only when not already
        // dodging, so the snake keeps sweeping one way. A hunter keeps its heading on the target
        // and relies on the dodge offset.
        if (water || step || thinCover || Blocked(w, s.Pos, s.Pos + fwd * 1f))
        {
            if (s.Dodge <= 0) s.DodgeSide = _rng.Next(2) == 0 ? -1 : 1;
            s.Dodge = thinCover ? 1.6f : 0.6f;
            if (!s.Hunting) s.Heading = s.Yaw + s.DodgeSide * (thinCover ? 2.6f : 1.3f);
            s.Yaw += s.DodgeSide * 3.5f * dt;
            return;
        }
        s.Pos = next;
    }

    /// <summary>
    /// Only starts the timer, and the bite is resolved later in Think. Cool is reset again at the
    /// bite, so with a strike starting at 0 the next one can begin no sooner than 0.33 + 1.9 = 2.23
    /// s.
    /// </summary>
    static void Strike(Snake s, Player at)
    {
        s.Target = at.PeerId;
        s.StrikeT = StrikeTime;
        s.Struck = false;
        s.Cool = StrikeEvery;
    }

    // ------------ automated checks (ZALTANIA_SNAKE_TEST): first shot after ~3 s ------------

    static int _testStep;
    static readonly bool _testNet = _test == "net";
    static double _testAt;

    static void Test(World w, double now)
    {
        Player? p = w.Local;
        // In net mode, with no local player, the first player in the table stands in as the
        // subject.
        if (_testNet && p == null) foreach (var pl in w.Players.Values) { p = pl; break; }
        if (_test == null || p == null || _test == "world") return;

        // The show modes pin every snake 2.9 m in front of the player each tick. Cool is held at 5
        // and Guard is set, so it never strikes or hunts, and show:calm also stops it rattling.
        if (_test.StartsWith("show"))
        {
            if (_testStep == 0 && now > 2)
            {
                _testStep = 1;
                var s = Add(p.State.Pos, p.Yaw + Mathf.Pi);
                s.Free = true;
                s.CalmUntil = _test == "show:calm" ? now + 9999 : 0;
                s.Guard = true;
            }
            foreach (var s in _all.Values)
            {
                var head = p.State.Pos + MoveSim.Forward(p.Yaw) * 2.9f;
                s.Pos = new Vector3(head.X, Ground(w, head.X, head.Z), head.Z);
                s.Cool = 5;
                s.Guard = true;
            }
            return;
        }

        if (_testStep == 0 && now > 3)
        {
            _testStep = 1;
            // The killing-power table: shots to kill with each gun, body and head.
            foreach (var g in GunDef.All)
            {
                string row = $"SNAKE shots to kill with the {g.Name} ({g.Damage}):";
                foreach (bool head in new[] { false, true })
                {
                    var k = new Snake { Id = 250, Pos = p.State.Pos + new Vector3(0, 0, -3), Mood = Mood.Coil, Timer = 99 };
                    _all[250] = k;
                    int shots = 0;
                    // Each shot comes from 3 m away and ends on the snake, so the 3.5 m check
                    // passes and damage is taken at 3 m. A gun doing 15 at that range needs 3 body
                    // shots or 1 head shot.
                    while (k.Mood != Mood.Dead && shots < 99) { shots++; k.Fleeing = 0; SrvShot(w, p, 250, g, head, p.State.Pos, k.Pos); }
                    _all.Remove(250);
                    row += $"  {(head ? "head" : "body")} {shots}";
                }
                Game.Log(row);
            }
            // The test snake lies 7.5 m ahead and stays coiled on a 99 s timer until a player
            // comes within Sense.
            var at = p.State.Pos + MoveSim.Forward(p.Yaw) * 7.5f;
            at.Y = Ground(w, at.X, at.Z);
            var s = Add(at, Rand(0, Mathf.Tau));
            s.Free = true; s.Timer = 99;
            _testAt = now;
            if (_log) Game.Log($"SNAKE {s.Id} lies coiled 7.5 m in front of you");
        }
        if (_testStep == 1)
            foreach (var s in _all.Values)
            {
                // Logs roughly every 1.5 s, when the count of elapsed 60ths is a multiple of 90.
                if ((int)(now * 60) % 90 == 0 && _log)
                    Game.Log($"SNAKE {s.Id} {s.Mood} at {s.Pos.DistanceTo(p.State.Pos):0.0} m, your health {p.State.Health:0}{(_venom.ContainsKey(p.PeerId) ? " (venom)" : "")}");
                // walk the player away from the snake (sprinting in the run test)
                if ((_test == "run" && _venom.ContainsKey(p.PeerId) || _test == "back" && s.Alert && now - _testAt > 1) && s.Mood != Mood.Dead)
                {
                    var away = p.State.Pos - s.Pos;
                    p.Yaw = Mathf.Atan2(-away.X, -away.Z);
                    bool sprint = _test == "run";
                    p.BotInput = (ref MoveInput i) => { i.MoveY = 1; if (sprint) i.Buttons |= MoveButtons.Sprint; };
                }
            }
    }

    /// <summary>Server side of a player's shot at a snake.</summary>
    public static void SrvShot(World w, Player shooter, int id, GunDef g, bool head, Vector3 origin, Vector3 end)
    {
        if (!_all.TryGetValue(id, out var s) || s.Mood == Mood.Dead) return;
        // Shots whose end point is more than 3.5 m from the snake are ignored.
        if (end.DistanceTo(s.Pos + Vector3.Up * 0.1f) > 3.5f) return;
        // Damage falls with distance as the gun defines, times 3 on the head; 12 at range becomes
        // 36.
        float dmg = g.DamageAt(origin.DistanceTo(end)) * (head ? HeadMult : 1f);
        s.Hp -= dmg;
        bool died = s.Hp <= 0;
        if (s.Hp <= 0)
        {
            // Zeroing StrikeT stops a snake that dies mid-strike from biting.
            s.Hp = 0; s.Mood = Mood.Dead; s.Alert = s.Hunting = false; s.StrikeT = s.Fleeing = 0;
            s.DeadAt = w.Now;
            Game.Log($"{shooter.PlayerName} killed a rattlesnake with the {g.Name}{(head ? " (headshot)" : "")}.");
        }
        else if (shooter.State.Pos.DistanceTo(s.Pos) < 14f)
        {
            // Close enough to see the shooter: go for them.
            s.Hunting = s.Alert = true; s.Guard = false; s.Target = shooter.PeerId; s.ChaseT = 0;
        }
        else
        {
            // Out at range: off away from where the shot came.
            s.Fleeing = 6f;
            s.FleeFrom = shooter.State.Pos;
            // The Alert and Hunting flags are cleared, so once the flight ends the snake returns
            // to idle with four calm seconds.
            s.Hunting = s.Alert = false;
        }
        if (_log) Game.Log($"SNAKE {s.Id} hit by {g.Name} {(head ? "HEAD" : "body")} for {dmg:0.0}: {s.Hp:0.0} left{(died ? " DEAD" : "")}");
        // The confirmation id is negative: -(id + IdBase) - 1, so snake 3 becomes -1004.
        Guns.ConfirmAnimal(shooter.PeerId, -(long)(id + IdBase) - 1, dmg, head, died);
    }

    // ------------------------------------------------------------------ client

    static void OnPacket(long from, byte[] data)
    {
        var w = _w;
        // Only packets from peer 1, on instances not running server logic, are used; short or
        // foreign packets are dropped.
        if (data.Length < 3 || data[0] != Magic || w == null || Game.RunsServerLogic || from != 1) return;
        switch (data[1])
        {
            case OpGone:
                if (_all.Remove(data[2], out var gone)) Drop(gone);
                break;
            case OpSnap:
            {
                // Skips the magic and op bytes already checked.
                using var r = new NetReader(data); r.B(); r.B();
                int n = r.B();
                for (int k = 0; k < n; k++)
                {
                    int id = r.B();
                    // A snake the client has not seen yet is created on its first snapshot.
                    if (!_all.TryGetValue(id, out var s))
                    {
                        s = new Snake { Id = id };
                        _all[id] = s;
                        if (_log) Game.Log($"SNAKE {id} reported by the server");
                    }
                    s.Pos = r.V3(); s.Yaw = r.F();
                    var before = s.Mood;
                    s.Mood = (Mood)r.B();
                    s.Heard = w.Now;
                    if (_log && before != s.Mood) Game.Log($"SNAKE {id} now {s.Mood} at {s.Pos.DistanceTo(w.Local?.State.Pos ?? s.Pos):0.0} m, my health {w.Local?.State.Health ?? 0:0}");
                }
                break;
            }
        }
    }

    static void Frame()
    {
        var w = _w;
        // Without a local player there is nothing to draw, so headless and pre-spawn frames
        // return.
        if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Local == null || w.Gen == null) return;
        float dt = (float)w.GetProcessDeltaTime();
        var me = w.Local.GlobalPosition;
        var gen = w.Gen;
        List<int>? stale = null;
        foreach (var s in _all.Values)
        {
            // Clients drop snakes missing from snapshots for four seconds, such as ones beyond 220
            // m; a host keeps its own snakes.
            if (!Game.RunsServerLogic && w.Now - s.Heard > 4) { (stale ??= new()).Add(s.Id); continue; }
            if (s.Model == null || !GodotObject.IsInstanceValid(s.Model.Root))
            {
                s.Model = new SnakeModel(s.Id);
                w.AddChild(s.Model.Root);
                s.Box = new BoxShape3D { Size = new Vector3(0.5f, 0.3f, 0.5f) };
                s.HitBody = HitShape(w, s.Id, s.Box, false);
                s.HitHead = HitShape(w, s.Id, new SphereShape3D { Radius = 0.16f }, true);
                // Clearing Placed makes the next line snap the visual pose, so a new model does
                // not slide in from the origin.
                s.Placed = false;
            }
            if (!s.Placed) { s.Placed = true; s.VisPos = s.Pos; s.VisYaw = s.Yaw; }
            // A host shows the exact position, while clients ease toward it at rate 10; at 60 fps
            // ep is about 0.15 per frame.
            float ep = Game.RunsServerLogic ? 1 : 1f - Mathf.Exp(-dt * 10);
            // Jumps over 10 m teleport rather than glide.
            s.VisPos = s.VisPos.DistanceSquaredTo(s.Pos) > 10f * 10f ? s.Pos : s.VisPos.Lerp(s.Pos, ep);
            s.VisYaw = Mathf.LerpAngle(s.VisYaw, s.Yaw, 1f - Mathf.Exp(-dt * 14));
            // Models beyond 110 m are hidden and not animated.
            bool show = s.VisPos.DistanceSquaredTo(me) < 110f * 110f;
            s.Model.Root.Visible = show;
            if (show) s.Model.Update(dt, s.Mood, s.VisPos, s.VisYaw, gen.Height);
            if (s.HitBody != null && s.HitHead != null && s.Box != null)
            {
                bool alive = s.Mood != Mood.Dead;
                if (show)
                {
                    float c = s.Model.Coiled;
                    var span = s.Model.HeadAt - s.Model.TailAt;
                    span.Y = 0;
                    // The basis is flat along the head-to-tail line, or identity when that line is
                    // nearly zero.
                    var basis = span.LengthSquared() > 0.01f ? Basis.LookingAt(span.Normalized(), Vector3.Up) : Basis.Identity;
                    // Lengthwise the box follows the body, closing up to a lump as the snake coils.
                    s.Box.Size = new Vector3(Mathf.Lerp(0.4f, 0.78f, c), 0.36f, Mathf.Lerp(Mathf.Max(CrawlSpeed, span.Length() + 0.2f), 0.78f, c));
                    s.HitBody.GlobalTransform = new Transform3D(basis, s.Model.MidAt + Vector3.Up * 0.06f);
                    s.HitHead.GlobalPosition = s.Model.HeadAt;
                }
                else { s.HitBody.GlobalPosition = s.VisPos + Vector3.Up * 0.1f; s.HitHead.GlobalPosition = s.VisPos + Vector3.Up * 0.1f; }
                // Layer 64 while alive and 0 once dead, so bodies cannot be hit again.
                uint layer = (uint)(alive ? 64 : 0);
                if (s.HitBody.CollisionLayer != layer) { s.HitBody.CollisionLayer = layer; s.HitHead.CollisionLayer = layer; }
            }
        }
        // Removal waits until after the loop because _all cannot change while it is being
        // enumerated.
        if (stale != null) foreach (var id in stale) if (_all.Remove(id, out var s2)) Drop(s2);
    }

    static StaticBody3D HitShape(World w, int id, Shape3D shape, bool head)
    {
        // With mask 0 the body detects nothing itself; it only sits on layer 64 to be found by
        // others.
        var body = new StaticBody3D { CollisionLayer = 64, CollisionMask = 0, Name = (head ? "SnakeHead" : "SnakeBody") + id };
        body.AddChild(new CollisionShape3D { Shape = shape });
        // Metadata carries id + IdBase and the head flag for whatever reads the hit.
        body.SetMeta("hit_bear", id + IdBase);
        body.SetMeta("hit_head", head);
        w.AddChild(body);
        return body;
    }
}
