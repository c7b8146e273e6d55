/*
 * Runs the bow on both ends of a connection. The server checks each loose packet against the held
 * item, the shooter's position, the cooldown and the draw time. It keeps a short per-shooter list
 * of counted arrows, and accepts a later hit report only when the flight time and distance fit,
 * before applying damage. The client builds and caches meshes per bow kind and element, poses the
 * hand and remote bow models from a draw amount, and flies arrows in fixed ray-cast steps,
 * reporting its own hits. Frame is the per-frame entry point. All state is static, so Reset clears
 * it between sessions.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// A bow in the player's own hand: a draw that sets the arrow's power, arrows counted in
/// the inventory instead of magazines, and an arrow that is flown and falls. Damage goes
/// through Guns (and Bears for animals); the server checks every loose and every hit the
/// shooter reports.
public static class Bows {
    // 11 = you loose (B item, B seq, V3 origin, V3 dir, B power 0-255); the server checks
    //      the hand, range and the cooldown plus draw time before it counts an arrow
    // 12 = loose (I64 owner, B item, V3 origin, V3 dir, B power), told to players nearby
    // 13 = you say where yours stuck (B seq, V3 end, B 0 none/1 body/2 head, I64 what it hit,
    //      negative for an animal); the server finds the loose, checks the flight could have
    //      reached there, and runs Guns's Damage or Bears's animal damage
    // 14 = you are drawing (B draw 0-255)
    // 15 = someone is drawing (I64 peer, B draw); everyone else's bow bends to it
    // 16 = the elements (B count, then per bow I64 owner and B element): sent to everyone on a
    //      change, and once to you on login
    const byte OpLoose = 11, OpLooseFx = 12, OpArrowHit = 13, OpDraw = 14, OpDrawFx = 15,
               OpElementFx = 16;
    /// <summary>
    /// Read once when the type is first used, so setting either variable later has no effect on
    /// logging.
    /// </summary>
    static readonly bool _log = Environment.GetEnvironmentVariable("ZALTANIA_BOW_TEST") != null
        || Environment.GetEnvironmentVariable("ZALTANIA_PVP_LOG") != null;
    /// <summary>
    /// Server: per shooter, the counted arrows that may still report a hit, matched by the client's
    /// seq byte. A record is pruned on the next loose once older than its MaxFlight plus 3 seconds,
    /// or removed when its hit is claimed.
    /// </summary>
    static readonly Dictionary<long, List<Loosed>> _loosed = new();
    /// <summary>
    /// Server time of each peer's last counted loose; a rejected loose does not move it.
    /// </summary>
    static readonly Dictionary<long, double> _lastLoose = new();
    static readonly Dictionary<long, BowElement> _element = new(); // server: each peer's bow element

    /// <summary>
    /// Base colours for a plain bow; a charged bow takes its limb, metal and glow colours from its
    /// BowLook instead.
    /// </summary>
    static readonly Color Wood = new(0.36f, 0.22f, 0.11f), WoodLight = new(0.55f, 0.37f, 0.19f),
                          Leather = new(0.16f, 0.10f, 0.07f), Horn = new(0.82f, 0.76f, 0.62f),
                          Shaft = new(0.74f, 0.62f, 0.42f), Iron = new(0.50f, 0.52f, 0.56f),
                          Feather = new(0.86f, 0.84f, 0.78f), Cock = new(0.62f, 0.14f, 0.12f),
                          Copper = new(0.74f, 0.42f, 0.2f);

    // One look per (kind, element). The meshes are shared by every model and every arrow.
    static readonly Dictionary<(ItemId, BowElement), Set> _sets = new();
    /// <summary>
    /// Client arrows in flight or stuck; StepArrows drops one when its node is gone or its stick
    /// time runs out.
    /// </summary>
    static readonly List<Arrow> _arrows = new();
    /// <summary>
    /// Created on the first glow surface and reused by every glow surface after it.
    /// </summary>
    static StandardMaterial3D _glowMat;
    /// <summary>
    /// The first-person model under the view root; null while the held item is not a bow.
    /// </summary>
    static Node3D _vm;
    /// <summary>
    /// Byte arithmetic wraps 255 to 0, so the server can only tell arrows apart among the recent
    /// ones it still holds.
    /// </summary>
    static byte _seq;

    /// <summary>
    /// The server's record of one counted loose: enough to bound where its arrow can later be
    /// claimed to land, and how hard it hits.
    /// </summary>
    sealed class Loosed
    {
        public byte Seq;
        public double At;
        public Vector3 Origin;
        public float Power;
        public BowDef Def;
    }

    /// <summary>
    /// One cached look for a (kind, element) pair; models and flying arrows only hold references to
    /// these meshes.
    /// </summary>
    sealed class Set
    {
        /// <summary>
        /// Up and Down are the two limb meshes; Arrow serves both the nocked arrow and every flying
        /// one.
        /// </summary>
        public ArrayMesh Riser, Up, Down, Arrow;
        public CylinderMesh String;
        public Mesh Mote; // null when the bow glows none; shared, so the hand and every arrow that hand drew have one Mesh
    }

    /// <summary>
    /// Client flight state. Pos is the arrow's head, with the node's origin at the nock behind it;
    /// Origin is kept for hit distance and logging.
    /// </summary>
    sealed class Arrow
    {
        public Node3D Node;
        public BowDef Def;
        public Vector3 Pos, Vel, Origin;
        public float Life, Power;
        public bool Own;
        public byte Seq;
        public long Shooter;
        /// <summary>
        /// Negative while flying; after landing on a surface it counts down the seconds the arrow
        /// stays stuck.
        /// </summary>
        public float Stuck = -1f;
    }

    // ---- server ------------------------------------------------------------

    public static void Reset()
    {
        // Clears server and client state alike. The hand model is only forgotten here, and Fov
        // returns to -1 so the camera's own field of view applies.
        _loosed.Clear(); _lastLoose.Clear(); _arrows.Clear(); _drawBy.Clear();
        _element.Clear(); _elementBy.Clear();
        _vm = null; _shown = ItemId.None; _aim = _cool = _raise = _draw = _hold = 0; Drawing = false; Fov = -1f;
    }

    /// <summary>
    /// True while the local primary hold is counting toward a draw.
    /// </summary>
    public static bool Drawing { get; private set; }

    public static void Forget(long peer)
    {
        // Drops only the server records of a leaving peer.
        _loosed.Remove(peer); _lastLoose.Remove(peer); _element.Remove(peer);
    }

    public static string SrvElement(World w, long peer, BowElement e)
    {
        // The caller must hold a bow. The element is then stored and broadcast as a one-row packet
        // to every player, the caller included, and a message is returned. An element of 0 is
        // stored too, and Hello skips it.
        BowDef def = BowDef.Of(w.HeldItem(peer));
        if (def == null) return "Hold a bow first: this charges the bow in your hand.";
        _element[peer] = e;
        byte[] p = ElementPacket(new List<(long, BowElement)> { (peer, e) });
        foreach (long to in w.Players.Keys) Guns.SendTo(to, p);
        return (byte)e == 0 ? $"Your {def.Name} is an ordinary bow again."
                            : $"Your {def.Name} is charged with {BowLook.Of(e)?.Name}.";
    }

    public static void Hello(long peer)
    {
        // Sends a joining peer every charged bow in one packet, and nothing when none is charged.
        var rows = new List<(long, BowElement)>();
        foreach (var kv in _element) if ((byte)kv.Value != 0) rows.Add((kv.Key, kv.Value));
        if (rows.Count > 0) Guns.SendTo(peer, ElementPacket(rows));
    }

    static byte[] ElementPacket(List<(long peer, BowElement e)> rows)
    {
        using var o = new NetWriter();
        // The count is one byte, so it is capped at 255 and rows past that are not written,
        // keeping the count equal to the rows that follow.
        o.B(169).B(OpElementFx).B((byte)Math.Min(rows.Count, 255));
        for (int i = 0; i < rows.Count && i < 255; i++) { o.I64(rows[i].peer); o.B((byte)rows[i].e); }
        return o.ToArray();
    }

    public static void ServerPacket(World w, Player sender, long from, byte[] data)
    {
        using var r = new NetReader(data);
        // The first byte is skipped and the second picks the op; every case checks the exact
        // length before it reads.
        r.B(); byte k = r.B();
        switch (k)
        {
            case OpLoose:
            {
                // 29 bytes = 2 header + item + seq + two 12-byte vectors + power.
                if (data.Length != 29) break;
                var d = BowDef.Of((ItemId)r.B()); byte seq = r.B();
                Vector3 o = r.V3(), dir = r.V3(); byte pw = r.B();
                // The byte maps to 0–1; for example 204 gives 0.8.
                float power = pw / 255f;
                double now = w.Now;
                // Refuses a dead or rolling sender, a bow other than the held one, a direction
                // shorter than 0.5 (its square under 0.25), and an origin or direction that is not
                // finite.
                if (d == null || sender.State.Health <= 0 || w.HeldItem(from) != d.Id
                 || MoveSim.Rolling(sender.State) || dir.LengthSquared() < 0.25f
                 || !o.IsFinite() || !dir.IsFinite())
                    return;
                // The claimed origin must lie within 6 m of a point 1.5 m above the sender's
                // position.
                if (o.DistanceTo(sender.State.Pos + Vector3.Up * 1.5f) > 6f) return;
                // Cooldown plus the draw this power needs, at 60% to allow for a bad line.
                float floor = (d.MinDraw + power * (d.DrawTime - d.MinDraw) + d.Cooldown) * 0.6f;
                // A peer with no earlier loose has no entry and always passes this check.
                if (_lastLoose.TryGetValue(from, out double last) && now - last < floor) return;
                // The arrow is taken only after every check, so a refused loose costs none; in
                // unlimited mode none is needed.
                if (!Guns.Unlimited && !w.TakeArrow(from)) return;
                _lastLoose[from] = now;
                Guns.NoSpawnProtect(from);
                if (!_loosed.TryGetValue(from, out var list)) _loosed[from] = list = new List<Loosed>();
                // Stale records go before the new one is added, so the list only holds arrows that
                // could still be claimed.
                list.RemoveAll(l => now - l.At > l.Def.MaxFlight + 3);
                list.Add(new Loosed { Seq = seq, At = now, Origin = o, Power = power, Def = d });
                using var p = new NetWriter();
                // Relayed with the direction normalized and the original power byte; the shooter
                // is skipped because it already flew its own arrow.
                p.B(169).B(OpLooseFx).I64(from).B((byte)d.Id).V3(o).V3(dir.Normalized()).B(pw);
                byte[] fx = p.ToArray();
                foreach (var (pid, pl) in w.Players)
                    if (pid != from && pl.State.Pos.DistanceSquaredTo(o) < 450f * 450f)
                        Guns.SendTo(pid, fx);
                break;
            }
            case OpArrowHit:
            {
                // 24 bytes = 2 header + seq + 12-byte end + part + 8-byte target.
                if (data.Length != 24) break;
                byte seq = r.B(); Vector3 end = r.V3(); int part = r.B(); long t = r.I64();
                // Part 0 means the arrow hit nothing; with no records there is nothing to match.
                if (part == 0 || !_loosed.TryGetValue(from, out var mine)) return;
                // The first record with that seq is taken and removed before the checks, so a
                // loose can be claimed only once, even by a claim that then fails.
                var a = mine.Find(x => x.Seq == seq);
                if (a == null) return;
                double now = w.Now;
                float flew = (float)(now - a.At);
                mine.Remove(a);
                // Where it can have been: the fastest this draw could send it for that long,
                // plus what gravity adds, padded for what the client drew over.
                float flew2 = a.Def.Speed(a.Power) * flew * 1.25f + 0.5f * a.Def.Gravity * flew * flew + 6f;
                if (!end.IsFinite() || flew > a.Def.MaxFlight + 2f || a.Origin.DistanceTo(end) > flew2) return;
                var gd = a.Def.AsGun(a.Power);
                // A negative id is an animal: -1 becomes 0 and -5 becomes 4. Hits on oneself or on
                // an unknown player are dropped.
                if (t < 0) Bears.SrvShot(w, sender, (int)-t - 1, gd, part == 2, a.Origin, end);
                else if (t != from && w.Players.TryGetValue(t, out var target))
                    Guns.Damage(w, sender, target, gd, part == 2, a.Origin, end, now);
                break;
            }
            case OpDraw:
            {
                // A client that holds no bow may only say it has let go.
                if (data.Length != 3) break;
                // data[2] is the draw byte; a 0 is always relayed, so a release still reaches
                // others after the bow is put away.
                if (BowDef.Of(w.HeldItem(from)) == null && data[2] != 0) break;
                using var op = new NetWriter();
                // Relayed to every other player within 200 m of the sender.
                op.B(169).B(OpDrawFx).I64(from).B(data[2]);
                byte[] df = op.ToArray();
                Vector3 at = sender.State.Pos;
                foreach (var (pid, pl) in w.Players)
                    if (pid != from && pl.State.Pos.DistanceSquaredTo(at) < 200f * 200f)
                        Guns.SendTo(pid, df);
                break;
            }
        }
    }

    // ---- client ------------------------------------------------------------

    public static void ClientPacket(World w, byte[] data)
    {
        using var r = new NetReader(data);
        r.B(); byte k = r.B();
        switch (k)
        {
            case OpLooseFx:
            {
                // 36 bytes = 2 header + 8-byte owner + item + two 12-byte vectors + power.
                if (data.Length != 36) break;
                long owner = r.I64(); var d = BowDef.Of((ItemId)r.B()); Vector3 o = r.V3(), dir = r.V3();
                float power = r.B() / 255f;
                // The local player's own looses are skipped, since Loose already flew them.
                if (d != null && owner != Net.I.LocalId)
                {
                    Spawn(w, d, o, dir, power, owner, false, 0);
                    // the remote bow relaxes from where it was last shown
                    var ent = _drawBy.TryGetValue(owner, out var er) ? er.Shown : 0f;
                    _drawBy[owner] = (0f, ent);
                }
                break;
            }
            case OpElementFx:
            {
                // A count byte, then peer and element rows; only the listed peers change.
                int n = r.B();
                for (int i = 0; i < n; i++) { long pid = r.I64(); _elementBy[pid] = (BowElement)r.B(); }
                break;
            }
            case OpDrawFx:
            {
                // 11 bytes = 2 header + 8-byte peer + draw byte.
                if (data.Length != 11) break;
                long pid = r.I64(); float d = r.B() / 255f;
                // Shown is kept, so Others eases on from the current bend.
                _drawBy[pid] = (d, _drawBy.TryGetValue(pid, out var cur) ? cur.Shown : 0f);
                break;
            }
        }
    }

    // ---- meshes ------------------------------------------------------------

    static Vector3[] LimbLine(BowDef d, float side)
    {
        // Seven fixed points. The first value scales along Y by Limb and side; the second scales Z
        // by Brace / 0.985, so the tip lands at exactly Brace while the mid-limb at index 5
        // reaches about 1.046 × Brace.
        var n = new (float, float)[] { (0f,0f), (0.22f,0.2f), (0.45f,0.52f), (0.68f,0.86f), (0.86f,1.02f),
                                       (0.95f,1.03f), (1f,0.985f) };
        var line = new Vector3[n.Length];
        for (int i = 0; i < n.Length; i++)
            line[i] = new Vector3(0, side * n[i].Item1 * d.Limb, n[i].Item2 * d.Brace / 0.985f);
        return line;
    }

    static ArrayMesh Done(Clay lit, Clay glow)
    {
        // The glow clay becomes part of the mesh only when it has geometry, and always uses the
        // one shared unshaded material.
        var m = lit.Mesh();
        if (glow.Count > 0) { _glowMat ??= new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
            glow.AddTo(m, _glowMat); }
        return m;
    }

    static Set Meshes(BowDef d, BowElement e)
    {
        // Cached per (item, element), so each look is built once. A null look builds the plain
        // bow.
        if (_sets.TryGetValue((d.Id, e), out var s)) return s;
        var k = BowLook.Of(e);
        var set = new Set();

        // Riser: dark wood, a leather grip ringed four times, and the arrow shelf. A charged
        // bow takes the element's colour and metal: fittings at both ends and a glowing gem
        // on each.
        var riser = new Clay { Grain = 0.03f };
        var riserGlow = new Clay { Grain = 0f };
        // Runs 1 cm past ±Riser so it overlaps the limb roots that BuildModel places at ±Riser.
        riser.Tube(new Vector3(0, -d.Riser - 0.010f, 0), new Vector3(0, d.Riser + 0.010f, 0),
            0.0165f, 0.0165f, k?.Limb ?? Wood, 10);
        riser.Tube(new Vector3(0, -0.055f, 0), new Vector3(0, 0.045f, 0), 0.0185f, 0.0185f, Leather, 10);
        for (int i = 0; i < 4; i++)
            riser.Torus(new Transform3D(Basis.Identity, new Vector3(0, -0.045f + i * 0.027f, 0)),
                0.0188f, 0.0022f, new Color(0.30f, 0.20f, 0.12f), 10, 4);
        riser.Tube(new Vector3(-0.004f, d.NockY - 0.012f, -0.004f), new Vector3(-0.026f, d.NockY - 0.008f, -0.004f),
            0.006f, 0.004f, k?.Metal ?? Horn, 6); // shelf
        // sgn 1 then -1 mirrors the fittings onto the upper and lower ends.
        if (k != null)
            foreach (float sgn in new[] { 1f, -1f })
            {
                float end = sgn * (d.Riser - 0.022f);
                // a metal ring by the grip, a boss at the riser's end and three spurs off it
                riser.Torus(new Transform3D(Basis.Identity, new Vector3(0, sgn * 0.060f, 0)),
                    0.0190f, 0.004f, k.Metal, 12, 5);
                riser.Ball(new Vector3(0, end + sgn * 0.060f, -0.004f), new Vector3(0.046f, 0.150f, 0.062f), k.Metal);
                riser.Tube(new Vector3(0, end + sgn * 0.035f, -0.022f), new Vector3(0, end - sgn * 0.030f, -0.050f),
                    0.0130f, 0.0008f, k.Metal, 5);
                riser.Tube(new Vector3(0, end + sgn * 0.085f, 0.016f), new Vector3(0, end + sgn * 0.020f, 0.058f),
                    0.0110f, 0.0008f, k.Metal, 5);
                riser.Tube(new Vector3(0, end + sgn * 0.095f, -0.006f),
                    new Vector3(0, end + sgn * 0.180f, 0.012f), 0.015f, 0.006f, k.Metal, 6);
                // a gem on the back of the boss, the lower one smaller
                var gem = new Vector3(0, end + sgn * 0.062f, -0.030f);
                // The lower gem is scaled to 0.7.
                float sg = sgn > 0 ? 1f : 0.7f;
                riserGlow.Ball(gem, new Vector3(0.050f, 0.062f, 0.030f) * sg, k.Gem, 4);
            }
        set.Riser = Done(riser, riserGlow);
        set.Up = Limb(1, d, k);
        set.Down = Limb(-1, d, k);

        // Arrow: shaft, head and nock, and three fletchings, one of them the cock feather.
        // On a charged bow the head and the nock glow.
        var a = new Clay { Grain = 0.02f };
        // The arrow lies along -Z, with the nock at the origin and the head's point at
        // -ArrowLength.
        float n = d.ArrowLength;
        a.Tube(new Vector3(0, 0, 0), new Vector3(0, 0, -n + 0.050f), 0.0042f, 0.0042f, Shaft, 6);
        var ironGlow = new Clay { Grain = 0f };
        (k == null ? a : ironGlow).Tube(new Vector3(0, 0, -n + 0.062f), new Vector3(0, 0, -n), 0.0105f, 0.0004f, k?.Glow ?? Iron, 6);
        (k == null ? a : ironGlow).Tube(new Vector3(0, 0, 0.006f), new Vector3(0, 0, -0.012f), 0.0052f, 0.0052f, k?.Glow ?? Cock, 6);
        for (int i = 0; i < 3; i++)
        {
            // Three vanes 120° apart, starting at 90°, so vane 0, the cock feather, points
            // straight up along +Y.
            float aa = i * Mathf.Tau / 3 + Mathf.Pi / 2;
            Vector3 dir = new(Mathf.Cos(aa), Mathf.Sin(aa), 0);
            // Each vane is two tapering tubes: a short rise to 1.7 cm out, then a long run back
            // toward the shaft.
            a.Tube(dir * 0.006f + new Vector3(0, 0, -0.030f), dir * 0.017f + new Vector3(0, 0, -0.050f),
                0.0022f, 0.0050f, i == 0 ? Cock : Feather, 4);
            a.Tube(dir * 0.017f + new Vector3(0, 0, -0.050f), dir * 0.005f + new Vector3(0, 0, -0.125f),
                0.0050f, 0.0016f, i == 0 ? Cock : Feather, 4);
        }
        set.Arrow = Done(a, ironGlow);

        // A charged string is thicker and unshaded in the glow colour.
        float tr = k != null ? 0.0030f : 0.0019f;
        // The height of 1 lets Between stretch the Y scale to each segment's length.
        set.String = new CylinderMesh { TopRadius = tr, BottomRadius = tr, Height = 1f,
            RadialSegments = 5, Rings = 1, Material = k == null
                ? new StandardMaterial3D { AlbedoColor = new Color(0.86f, 0.82f, 0.70f), Roughness = 0.8f }
                : new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = k.Glow } };
        // The rising motes about a charged bow.
        if (k != null)
            set.Mote = new SphereMesh { Radius = 0.006f, Height = 0.012f, RadialSegments = 4, Rings = 2,
                                        Material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                                                                            AlbedoColor = k.Glow } };

        return _sets[(d.Id, e)] = set;
    }

    static Vector3 At(Vector3[] line, float t)
    {
        // Piecewise linear with t clamped. With seven points, t = 0.5 gives f = 3 and point 3
        // exactly; t = 1 gives f = 6, i clamped to 5 and a fraction of 1, which is the last point.
        float f = Mathf.Clamp(t, 0, 1) * (line.Length - 1);
        int i = Mathf.Min((int)f, line.Length - 2);
        return line[i].Lerp(line[i + 1], f - i);
    }

    // One limb along its curve, bottom to top; side is 1 for the upper limb and -1 for the
    // lower. A plain bow has a leather wrap at the root and a horn tip; a charged one has its
    // element's glow, plate and tip.
    static ArrayMesh Limb(float side, BowDef d, BowLook k)
    {
        // Built once per side in Meshes; side sets the sign of Y throughout.
        var lit = new Clay { Grain = 0.03f };
        var glow = new Clay { Grain = 0f };
        var line = LimbLine(d, side);
        lit.Pipe(line, 0.0155f, 0.0070f, k?.Limb ?? Wood, 8, k?.LimbTip ?? WoodLight);
        var tip = line[^1];
        var fwd = (line[^1] - line[^2]).Normalized();
        if (k == null)
        {
            lit.Tube(line[0], line[0] + new Vector3(0, side * 0.035f, 0.004f), 0.0172f, 0.0165f, Leather, 8);
            lit.Tube(tip - new Vector3(0, side * 0.03f, 0), tip + new Vector3(0, side * 0.012f, -0.006f), 0.0082f, 0.005f, Horn, 7);
        }
        else
        {
            // Glowing grain along the back, copper wraps high up where the strain peaks,
            // then the tip plate and whichever tip this bow has.
            foreach (float gx in new[] { 0.0125f, -0.0125f })
                for (int gi = 0; gi < 7; gi++)
                {
                    // Seven strand pairs from 0.24 to 0.57 along the limb, drawn slightly inward
                    // as gt rises.
                    float gt = 0.24f + gi * 0.055f;
                    var q = At(line, gt) + new Vector3(gx * (1f - gt * 0.45f), 0, 0);
                    // The Z offset alternates sign, so the strands zigzag across the back.
                    var q2 = At(line, gt + 0.030f) + new Vector3(gx * (1f - gt * 0.45f), 0, gi % 2 == 0 ? 0.006f : -0.006f);
                    glow.Tube(q, q2, 0.0022f, 0.0022f, k.Glow, 4);
                }
            if (k.Wraps)
                for (int i = 0; i < 6; i++)
                {
                    // Six copper rings from 0.70 to 0.78 along the limb, all turned along the
                    // 0.70–0.74 chord.
                    var q = At(line, 0.70f + i * 0.016f);
                    lit.Torus(new Transform3D(Along(At(line, 0.740f) - At(line, 0.70f)), q),
                        0.0108f, 0.0034f, Copper, 8, 4);
                }
            lit.Tube(tip - fwd * 0.045f, tip + fwd * 0.004f, 0.0098f, 0.0086f, k.Metal, 7);
            // Tip 1 is a glowing wavy spike, tip 2 a curled metal hook of eight tapering tubes,
            // and any other value a glowing cone.
            switch (k.Tip)
            {
                case 1: glow.Pipe(new[] { tip, tip + fwd * 0.030f + new Vector3(0, 0, -0.016f),
                        tip + fwd * 0.040f + new Vector3(0, 0, 0.010f), tip + fwd * 0.090f + new Vector3(0, 0, -0.010f) },
                        0.0075f, 0.0006f, k.Glow, 4); break;
                case 2:
                    var pts = new Vector3[9];
                    var c0 = tip + fwd * 0.034f + new Vector3(0, 0, -0.012f);
                    for (int i = 0; i < 9; i++)
                    {
                        // Angles run from -115° to 115° in eight steps of 28.75°, an arc of radius
                        // 3 cm in the Z–Y plane; side flips Y, so the two hooks mirror.
                        float ang = Mathf.DegToRad(-115f + i * 230f / 8f);
                        pts[i] = c0 + (new Vector3(0, 0, 1) * Mathf.Cos(ang)
                                     + new Vector3(0, side, 0) * Mathf.Sin(ang)) * 0.030f;
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        // The radius follows a sine, thickest mid-curl and thinnest at both ends,
                        // with minimums so no tube vanishes.
                        float f0 = 0.0085f * Mathf.Sin(Mathf.Pi * (i + 0.15f) / 9);
                        float f1 = 0.0085f * Mathf.Sin(Mathf.Pi * (i + 1.15f) / 9);
                        lit.Tube(pts[i], pts[i + 1], Mathf.Max(0.0012f, f0), Mathf.Max(0.0008f, f1), k.Metal, 6);
                    }
                    break;
                default:
                    glow.Tube(tip, tip + fwd * 0.030f, 0.0088f, 0.0098f, k.Glow, 5);
                    glow.Tube(tip + fwd * 0.030f, tip + fwd * 0.095f, 0.0098f, 0.0004f, k.Glow, 5);
                    break;
            }
        }
        return Done(lit, glow);
    }

    static Basis Along(Vector3 d)
    {
        // The new Y axis is d's direction. Right serves as the helper unless d is nearly parallel
        // to it, when Back is used, so the cross product never collapses; d must not be zero.
        Vector3 y = d.Normalized(), r = Mathf.Abs(y.X) < 0.9f ? Vector3.Right : Vector3.Back,
                x = r.Cross(y).Normalized();
        return new Basis(y.Cross(x), y, x);
    }

    /// The arrow mesh for this bow and element.
    public static ArrayMesh ArrowMesh(BowDef d, BowElement e = BowElement.None) => Meshes(d, e).Arrow;

    // ---- the drawn bow in your hand ------------------------------------------

    /// The bow model: riser, the two limbs, a string in two parts to the nock, and an
    /// arrow on the string.
    public static Node3D BuildModel(BowDef d, BowElement e = BowElement.None)
    {
        // Six children by fixed name; Dress and Pose find them by these names.
        var root = new Node3D { Name = d.Name };
        foreach (string nm in new[] { "Riser", "Up", "Down", "S1", "S2", "Arrow" })
            root.AddChild(new MeshInstance3D { Name = nm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                                               ExtraCullMargin = 2 });
        // The limbs hinge at the riser's ends.
        root.GetNode<Node3D>("Up").Position = new Vector3(0, d.Riser, 0);
        root.GetNode<Node3D>("Down").Position = new Vector3(0, -d.Riser, 0);
        root.SetMeta("bow_element", -1); // never the element 0, so the first Dress shapes it
        Dress(root, d, e);
        // Starts at rest with the arrow shown.
        Pose(root, d, 0, true);
        return root;
    }

    /// Reshape the bow for its current element. Reference swaps only; the meshes are
    /// shared and the old aura, if any, is freed first so switching looks stay clean.
    public static void Dress(Node3D model, BowDef d, BowElement e)
    {
        // Freed models and models without the meta are left alone, and the same element twice does
        // nothing.
        if (!GodotObject.IsInstanceValid(model)) return;
        if (!model.HasMeta("bow_element") || (int)model.GetMeta("bow_element") == (byte)e) return;
        model.SetMeta("bow_element", (int)(byte)e);
        var set = Meshes(d, e);
        model.GetNode<MeshInstance3D>("Riser").Mesh = set.Riser;
        model.GetNode<MeshInstance3D>("Up").Mesh = set.Up;
        model.GetNode<MeshInstance3D>("Down").Mesh = set.Down;
        model.GetNode<MeshInstance3D>("S1").Mesh = set.String;
        model.GetNode<MeshInstance3D>("S2").Mesh = set.String;
        model.GetNode<MeshInstance3D>("Arrow").Mesh = set.Arrow;
        // Free rather than QueueFree, so the Aura added just below is the only child left by that
        // name.
        model.GetNodeOrNull<Node>("Aura")?.Free();
        var k = BowLook.Of(e);
        if (k != null && set.Mote != null)
            model.AddChild(Motes(k, set.Mote, new Vector3(0.020f, d.Riser + d.Limb * 0.85f, 0.07f),
                                new Vector3(0, 0, 0.06f), local: true));
    }

    // the motes about a charged bow, or trailing one of its arrows
    static CpuParticles3D Motes(BowLook k, Mesh mote, Vector3 box, Vector3 at, bool local)
    {
        // Preprocess equal to Lifetime makes the aura appear already full. Local coordinates keep
        // motes with the bow; world ones leave a trail behind an arrow.
        var cpu = new CpuParticles3D { Name = "Aura", Position = at, Amount = k.Motes, Lifetime = k.MoteLife,
            Preprocess = k.MoteLife, LocalCoords = local, Direction = Vector3.Up, Spread = 180, Gravity = k.MoteGravity,
            InitialVelocityMin = k.MoteSpeed * 0.3f, InitialVelocityMax = k.MoteSpeed,
            ScaleAmountMin = 0.4f, ScaleAmountMax = 1.1f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box, EmissionBoxExtents = box,
            ExtraCullMargin = 3 };
        cpu.Mesh = mote;
        cpu.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return cpu;
    }

    /// <summary>
    /// The walk-sway phase; it advances only while moving on the floor.
    /// </summary>
    static float _bob;

    /// Set the drawn amounts on the bow model: each limb hinged, the strings jointed at
    /// the nock, the arrow laid where the nock is. Shared by the first-person hand and
    /// every remote player's.
    public static void Pose(Node3D model, BowDef d, float draw, bool arrow)
    {
        // Every named node must exist, or nothing is changed.
        if (!GodotObject.IsInstanceValid(model)) return;
        var up = model.GetNodeOrNull<Node3D>("Up"); if (up == null) return;
        var dn = model.GetNodeOrNull<Node3D>("Down"); if (dn == null) return;
        var s1 = model.GetNodeOrNull<Node3D>("S1"); if (s1 == null) return;
        var s2 = model.GetNodeOrNull<Node3D>("S2"); if (s2 == null) return;
        var ar = model.GetNodeOrNull<Node3D>("Arrow"); if (ar == null) return;
        draw = Mathf.Clamp(draw, 0f, 1f);
        // The limbs turn by Bend × draw about X in opposite senses.
        float bend = d.Bend * draw;
        up.Rotation = new Vector3(bend, 0, 0);
        dn.Rotation = new Vector3(-bend, 0, 0);
        var line = LimbLine(d, 1f);
        // p1 is the upper tip in model space; p2 mirrors the same tip through the lower limb's
        // hinge.
        var p1 = up.Position + up.Basis * line[^1];
        var p2 = dn.Position + dn.Basis * new Vector3(0, -line[^1].Y, line[^1].Z);
        Vector3 nock = d.Nock(draw);
        // The nock's Z is kept no lower than the mean Z of the two tips.
        nock.Z = Mathf.Max(nock.Z, (p1.Z + p2.Z) * 0.5f);
        Between(s1, p1, nock);
        Between(s2, nock, p2);
        ar.Visible = arrow;
        if (arrow)
        {
            // the nock sits on the string and the arrow points from it over the shelf
            Vector3 tip = new(-0.0215f, d.NockY, 0), aim = (tip - nock).Normalized();
            ar.Transform = new Transform3D(Basis.LookingAt(aim, Vector3.Up), nock);
        }
    }

    static void Between(Node3D seg, Vector3 a, Vector3 b)
    {
        // Scales only the Y axis by the length and centres the unit cylinder on the midpoint.
        var delta = b - a;
        float len = delta.Length();
        // A zero segment is skipped, since Along cannot orient it.
        if (len < 0.0001f) return;
        var ax = Along(delta);
        seg.Transform = new Transform3D(new Basis(ax.X, ax.Y * len, ax.Z), (a + b) * 0.5f);
    }

    // Where the bow sits in the hand, eased from the hip pose to the drawn pose as it is raised.
    public static void ViewPose(BowDef d, float raise, out Vector3 pos, out Vector3 rot)
    {
        // Smoothstep: raise 0.5 stays 0.5, and 0.25 becomes 0.0625 × 2.5 = 0.15625.
        float e = raise * raise * (3 - 2 * raise);
        pos = d.ViewHip.Lerp(d.ViewDrawn, e);
        rot = d.ViewHipTurn.Lerp(d.ViewDrawnTurn, e);
    }

    // -------------------------------------------------------------------------

    static readonly Dictionary<long, BowElement> _elementBy = new(); // client: what each bow in the world glows
    /// <summary>
    /// The item the hand model was built for; a change triggers a rebuild in Frame.
    /// </summary>
    static ItemId _shown = ItemId.None;
    public static float Fov { get; private set; } = -1; // the field of view while aiming a drawn bow; negative when the bow sets none

    // the element a peer's bow is charged with, as this client was told
    public static BowElement ElementOf(long peer) =>
        _elementBy.TryGetValue(peer, out var e) ? e : BowElement.None;

    /// A loosed arrow, flown on this client: your own or another player's.
    static void Spawn(World w, BowDef d, Vector3 origin, Vector3 dir, float power, long shooter, bool own, byte seq)
    {
        dir = dir.Normalized();
        // The look comes from what this client was told of the shooter's element.
        var element = ElementOf(shooter);
        var node = new MeshInstance3D { Name = "Arrow", Mesh = ArrowMesh(d, element),
                                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 1 };
        w.AddChild(node);
        var look = BowLook.Of(element);
        if (look != null)
        {
            var mesh = Meshes(d, element).Mote;
            if (mesh != null)
            {
                var cpu = Motes(look, mesh, new Vector3(0.010f, 0.010f, 0.050f),
                    new Vector3(0, 0, -d.ArrowLength * 0.8f), local: false);
                // The trail overrides the aura defaults: more, shorter-lived and bigger motes, and
                // no preprocess, so it starts empty at the bow.
                cpu.Amount = 28; cpu.Lifetime = 0.45f; cpu.Preprocess = 0;
                cpu.ScaleAmountMin = 1.5f; cpu.ScaleAmountMax = 3.5f;
                node.AddChild(cpu);
            }
        }
        // Pos and Origin start equal; speed comes from the bow's Speed for this power.
        var arr = new Arrow { Node = node, Def = d, Pos = origin, Origin = origin, Vel = dir * d.Speed(power),
                              Power = power, Own = own, Seq = seq, Shooter = shooter };
        Place(arr, dir);
        _arrows.Add(arr);
    }

    static void Place(Arrow a, Vector3 dir, float buried = 0)
    {
        // Pos is the head, and the node origin sits ArrowLength behind it; buried moves the node
        // forward so the head sinks in.
        var nock = a.Pos - dir * (a.Def.ArrowLength - buried);
        a.Node.GlobalTransform = new Transform3D(
            Basis.LookingAt(dir, Mathf.Abs(dir.Y) > 0.99f ? Vector3.Right : Vector3.Up), nock);
    }

    static void StepArrows(World w, Player p, float dt)
    {
        var space = w.GetWorld3D().DirectSpaceState;
        // Walks backward so RemoveAt does not skip the next arrow.
        for (int i = _arrows.Count - 1; i >= 0; i--)
        {
            var a = _arrows[i];
            if (!GodotObject.IsInstanceValid(a.Node)) { _arrows.RemoveAt(i); continue; }
            if (a.Stuck >= 0)
            {
                a.Stuck -= dt;
                if (a.Stuck <= 0) { a.Node.QueueFree(); _arrows.RemoveAt(i); }
                continue;
            }
            bool done = false;
            // an arrow starts inside its shooter's body, so the shooter is left out of the ray
            var excl = a.Own ? p.RayExclude()
                     : (w.Players.TryGetValue(a.Shooter, out var others) && GodotObject.IsInstanceValid(others)
                        ? others.RayExclude() : null);
            // The frame's dt is cut into TICK steps: dt 0.04 gives two steps of 1/60 and a last
            // one of about 0.0067. Gravity changes the velocity before each move.
            for (float t2 = dt; t2 > 0 && !done; t2 -= TICK)
            {
                float dt2 = Mathf.Min(t2, TICK);
                a.Vel.Y -= a.Def.Gravity * dt2;
                var next = a.Pos + a.Vel * dt2;
                // A ray from the current to the next position, so fast arrows cannot pass through
                // thin colliders between steps.
                var q = PhysicsRayQueryParameters3D.Create(a.Pos, next, 91u);
                if (excl != null) q.Exclude = excl;
                var h = space.IntersectRay(q);
                a.Life += dt2;
                if (h.Count == 0)
                {
                    a.Pos = next;
                    // Lost past MaxFlight or below y -80, and freed without a report.
                    if (a.Life > a.Def.MaxFlight || a.Pos.Y < -80f) { done = true; a.Node.QueueFree();
                        if (a.Own && _log) Game.Log($"ARROW lost after {a.Life:0.0} s"); }
                    continue;
                }
                var end = (Vector3)h["position"];
                a.Pos = end;
                // Landed always returns true, so any contact ends this arrow's stepping for the
                // frame.
                done = Landed(w, a, h["collider"].Obj as Node, end);
            }
            // Flying arrows turn to their velocity; finished ones leave the list unless stuck, and
            // stuck ones stay for their countdown.
            if (!done) Place(a, a.Vel.Normalized());
            else if (a.Stuck < 0) _arrows.RemoveAt(i);
        }
    }

    // Arrows are flown in fixed steps, so the path does not depend on the frame rate.
    const float TICK = 1f / 60f;

    /// The arrow has stopped somewhere: a target, a bot, an animal or a player ends it, and
    /// your own hits on animals and players are reported to the server; anything else, it
    /// sticks where it came to rest for a while.
    static bool Landed(World w, Arrow a, Node n, Vector3 end)
    {
        // the direction it was travelling when it stopped
        Vector3 rd = a.Vel.Normalized();
        // distance from the launch point
        var dist = a.Origin.DistanceTo(end);
        var gd = a.Def.AsGun(a.Power);
        // The head flag comes from a hit_head meta on the collider itself.
        bool burst = false, head = (n != null && n.HasMeta("hit_head") && (bool)n.GetMeta("hit_head"));
        long what = 0; string what2 = "";
        // The first matching meta wins. Targets and bots are scored locally through Guns, and only
        // for one's own arrows.
        if (n != null && n.HasMeta("range_target")) // the range targets
        {
            burst = true;
            what2 = "target";
            if (a.Own) Guns.HitTarget((int)n.GetMeta("range_target"), end, gd);
        }
        else if (n != null && n.HasMeta("hit_bot")) // the practice dummies, head included
        {
            burst = true;
            what2 = head ? "bot head" : "bot";
            if (a.Own) Guns.HitBot(w, (int)n.GetMeta("hit_bot"), head, end, gd, dist);
        }
        else if (n != null && n.HasMeta("hit_bear")) // animals are reported as negative ids
        {
            // Animal i becomes -i - 1, so animal 0 is -1 and never 0, which means no report; the
            // server turns it back.
            burst = true; what2 = head ? "animal head" : "animal"; what = -(long)(int)n.GetMeta("hit_bear") - 1;
        }
        else if (n != null && n.HasMeta("hit_peer"))
        {
            burst = true; what2 = head ? "player head" : "player"; what = (long)n.GetMeta("hit_peer");
        }
        else if (n is CharacterBody3D) burst = true;
        // Only one's own arrows report; remote arrows are reported by their shooters.
        if (a.Own && what != 0)
        {
            using var o = new NetWriter();
            o.B(169).B(OpArrowHit).B(a.Seq).V3(end).B((byte)(head ? 2 : 1)).I64(what);
            Guns.ToServer(o.ToArray());
        }
        // where it ended, how far and how long it flew
        if (a.Own && _log)
        {
            string why = what2.Length > 0 ? $"ARROW hit {what2} dist={dist:0.0} dmg={gd.Damage * (head ? gd.HeadMult : 1f):0} flight={a.Life:0.00}s"
                                          : $"ARROW landed dist={dist:0.0} flight={a.Life:0.00}s drop={a.Origin.Y - end.Y:0.0}";
            Game.Log(why);
        }
        if (burst)
        {
            // A red puff only for animals and players.
            if (what != 0) Guns.Puff(w, end, new Color(0.75f, 0.1f, 0.08f, 0.9f), 0.07f, 0.25f);
            a.Node.QueueFree();
            return true;
        }
        // Any other surface gives a dust puff, and the arrow sticks for StickTime, set 0.07 m in
        // along its flight.
        Guns.Puff(w, end, new Color(0.6f, 0.55f, 0.45f, 0.7f), 0.05f, 0.22f);
        a.Stuck = a.Def.StickTime;
        Place(a, rd, buried: 0.07f);
        return true;
    }

    public static void Frame(World w, Player p, Camera3D cam, ItemId held, bool playing, float dt)
    {
        // The test runs first, so its simulated press and aim count in this frame.
        Test(w, p, dt);
        var d = BowDef.Of(held);
        // Rebuilt when the held item changes or the model was freed from outside.
        if (held != _shown || (_vm != null && !GodotObject.IsInstanceValid(_vm)))
        {
            if (_vm != null && GodotObject.IsInstanceValid(_vm)) _vm.QueueFree();
            // The equip lift starts full, and a cooldown of at least 0.25 s stops a swap from
            // firing at once.
            _vm = null; _shown = held; _hold = 0; _equip = 1; _cool = Mathf.Max(_cool, 0.25f);
            if (d != null)
            {
                // shaped to the hand's own element
                _vm = BuildModel(d, ElementOf(p.PeerId));
                FpArms.ViewRoot(cam).AddChild(_vm);
            }
        }
        // Dressed every frame; Dress returns early when the element is unchanged.
        if (d != null && _vm != null) Dress(_vm, d, ElementOf(p.PeerId));
        // the body's held model too
        if (d != null && p.HeldModel is Node3D hm) Dress(hm, d, ElementOf(p.PeerId));
        StepArrows(w, p, dt);
        Others(w, dt);
        _cool = Mathf.Max(0, _cool - dt);
        _noArrowMsg = Mathf.Max(0, _noArrowMsg - dt);

        // Without a bow every draw value is zeroed and a 0 is sent, so remote bows relax.
        if (d == null || _vm == null) { _hold = 0; _aim = _raise = _draw = 0; Drawing = false;
                                        Fov = -1; SendDraw(0, dt); p.SetBowDraw(0); return; }
        bool hasArrow = Guns.Unlimited || w.LocalInventory.Count(ItemId.Arrow) > 0;
        // Under water the bow is lowered and cannot be drawn.
        bool wet = MoveSim.Swimming(p.State.Pos, p.State.Has(MoveFlags.OnFloor), out _, out _);
        bool armed = playing && p.State.Health > 0 && !MoveSim.Rolling(p.State) && !wet && !p.ViewTurnedAway;
        bool pressed = _testOn ? _testPress : Input.IsActionPressed("primary");
        // The hold grows only while armed, pressed, cooled down and with an arrow.
        if (armed && pressed && _cool <= 0 && hasArrow) _hold += dt;
        else
        {
            if (armed && !pressed && _hold >= d.MinDraw) Loose(w, p, cam, d); // a cancelled or over-short draw puts the bow down
            else if (armed && pressed && !hasArrow && _noArrowMsg <= 0)
            {
                // The message shows at most once per 2 s, and only on a fresh press unless
                // testing.
                if (_testOn || Input.IsActionJustPressed("primary"))
                { _noArrowMsg = 2f; w.Hud?.Message("No arrows. There is a quiver on the archery table at the range."); }
            }
            // Any frame that does not grow the hold resets it, whether it loosed or not.
            _hold = 0;
        }
        Drawing = _hold > 0;
        // While drawing the pull follows the bow's hold curve; otherwise it relaxes at 14 per
        // second.
        _draw = Drawing ? d.DrawOf(_hold) : Mathf.MoveToward(_draw, 0, dt * 14);
        // Raised fully in 0.2 s, lowered in about 0.45 s.
        _raise = Mathf.MoveToward(_raise, Drawing ? 1f : 0f, dt * (Drawing ? 5f : 2.2f));
        _equip = Mathf.MoveToward(_equip, 0, dt * 4f); // the lift when it comes up in the hand
        bool aiming = Drawing && playing && (_testAim || Input.IsActionPressed("secondary"));
        _aim = Mathf.MoveToward(_aim, aiming ? 1f : 0f, dt * 6f);
        // Smoothstepped aim times the pull × 1.6, so the full zoom is reached by 62.5% draw.
        float e = _aim * _aim * (3 - 2 * _aim) * Mathf.Clamp(_draw * 1.6f, 0f, 1f);
        Fov = e > 0.001f ? Mathf.Lerp(ClientSettings.Fov, d.AimFov, e) : -1f;

        var viewroot = FpArms.ViewRoot(cam);
        // Moved under the current view root whenever it changes.
        if (_vm.GetParent() != viewroot) { _vm.GetParent()?.RemoveChild(_vm); viewroot.AddChild(_vm); }
        _vm.Visible = !cam.TopLevel && !p.LookingBack && !wet;
        ViewPose(d, _raise, out var hip, out var hipTurn);
        var sv = new Vector2(p.State.Vel.X, p.State.Vel.Z);
        float sp = sv.Length();
        _bob += dt * (5.5f + sp * 0.9f) * (sp > 0.6f && p.State.Has(MoveFlags.OnFloor) ? 1f : 0f);
        // Sway scales with speed up to 7.9 and falls to 30% when fully raised.
        float walk = Mathf.Clamp(sp / 7.9f, 0, 1) * (1 - _raise * 0.7f);
        _vm.Position = hip + new Vector3(Mathf.Cos(_bob) * 0.010f, Mathf.Sin(_bob * 2) * 0.012f, 0) * walk
                           + new Vector3(0, -0.5f, 0.10f) * (_equip * _equip);
        _vm.Rotation = hipTurn;
        // The arrow is shown only with arrows in stock, and either cooled down or drawing.
        bool nocked = hasArrow && (_cool <= 0 || Drawing);
        Pose(_vm, d, _draw, nocked);
        if (_vm.Visible) FpArms.ShowBow(cam, p, _vm, d, _draw);
        p.SetBowDraw(_draw);
        SendDraw(_draw, dt);

        Guns.HudText(Drawing ? $"{d.Name}  ·  draw {Mathf.RoundToInt(d.DrawOf(_hold) * 100)}%"
                             : d.Name,
                     Guns.Unlimited ? "arrows ∞" : $"arrows {w.LocalInventory.Count(ItemId.Arrow)}", hasArrow);
    }

    // Lets the arrow go: flown here at once, and told to the server with the power it was
    // drawn at.
    static void Loose(World w, Player p, Camera3D cam, BowDef d)
    {
        // Shot from the camera along its forward (-Z) axis.
        Vector3 origin = cam.GlobalPosition, dir = -cam.GlobalTransform.Basis.Z.Normalized();
        // Power is cut to a byte and the same cut value is flown here, so this flight matches the
        // server's and others'; 0.5 becomes 128, or about 0.502.
        byte pw = (byte)Mathf.RoundToInt(d.PowerOf(_hold) * 255);
        float pf = pw / 255f;
        _seq++;
        // Cooldown starts at loose; Frame counts it down.
        _cool = d.Cooldown;
        Spawn(w, d, origin, dir, pf, p.PeerId, own: true, _seq);
        using var o = new NetWriter();
        o.B(169).B(OpLoose).B((byte)d.Id).B(_seq).V3(origin).V3(dir).B(pw);
        Guns.ToServer(o.ToArray());
        if (_log) Game.Log($"ARROW loosed speed={d.Speed(pf):0.0} power={pf:0.00} held={_hold:0.00}s dmg={d.AsGun(pf).Damage}");
    }

    // what the server was last told of your pull; a change is sent at most ten times a
    // second, and a release at once so a bow let go can never stay bent over there
    static byte _sentDraw;
    static void SendDraw(float draw, float dt)
    {
        _sendT -= dt;
        byte q = (byte)Mathf.RoundToInt(Mathf.Clamp(draw, 0f, 1f) * 255);
        if (q == _sentDraw || (_sendT > 0 && q != 0)) return;
        _sendT = 0.1f;
        _sentDraw = q;
        if (Game.Mode == SessionMode.Client) Guns.ToServer([169, OpDraw, q]);
    }

    /// <summary>
    /// Per remote peer: the pull last received and the pull now shown.
    /// </summary>
    static readonly Dictionary<long, (float Want, float Shown)> _drawBy = new();
    static float _sendT, _cool, _hold, _raise, _draw, _aim, _equip, _noArrowMsg;

    // remote bows: the limbs bent at the pull their packet says, eased so it reads smoothly
    static void Others(World w, float dt)
    {
        foreach (var (peer, p) in w.Players)
        {
            // Only valid remote players are eased here.
            if (p.Role != PlayerRole.Remote || !GodotObject.IsInstanceValid(p)) continue;
            var d = BowDef.Of(p.HeldShown);
            // A peer not showing a bow loses its entry, so the next bow starts straight.
            if (d == null) { _drawBy.Remove(peer); continue; }
            if (p.HeldModel is Node3D hm) Dress(hm, d, ElementOf(peer));
            var (want, shown) = _drawBy.TryGetValue(peer, out var st) ? st : default;
            // Bending toward a larger pull takes DrawTime / 1.6 for the full range; relaxing runs
            // at 14 per second.
            shown = want > shown ? Mathf.MoveToward(shown, want, dt / d.DrawTime * 1.6f)
                                 : Mathf.MoveToward(shown, want, dt * 14);
            _drawBy[peer] = (want, shown);
            p.SetBowDraw(shown);
        }
    }

    static void Test(World w, Player p, float dt)
    {
        // The variable holds a hold time in seconds, optionally followed by a comma and a look
        // word; the hold is parsed with the invariant culture.
        string sp = Environment.GetEnvironmentVariable("ZALTANIA_BOW_TEST");
        if (sp == null) return;
        var parts = sp.Split(',');
        float hold = float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
        string look = parts.Length > 1 ? parts[1] : "";
        _testT += dt;
        // After 1 s two requests are sent once, and the test spot is placed.
        if (!_testTook && _testT > 1f)
        {
            _testTook = true;
            Guns.ToServer([169, 1, (byte)ItemId.Bow]);
            Guns.ToServer([169, 1, (byte)ItemId.Arrow]);
            Guns.TestPlace(w, p, look);
        }
        if (!_testTook) return;
        _testOn = true;
        _testAim = look == "aim";
        bool held = false;
        for (int i = 0; i < w.LocalInventory.Slots.Length; i++)
            if (w.LocalInventory.Slots[i].Id == ItemId.Bow)
            {
                // Only slots below 6 are held; a bow further in is moved once, after 1.6 s.
                if (i < 6) { Guns.TestHold(i); p.Hotbar = i; held = true; }
                else if (_testT > 1.6f && !_testMoved) // a bow in the pack is moved to the belt
                { _testMoved = true; w.RequestMoveItem(0, i, 0, 0, 0); }
            }
        var look3 = Guns.TestLook(w, p, look);
        if (look3 != null) // turn to face the test's target
        {
            // The aim starts at eye height 1.62 m; yaw and pitch come from the direction to the
            // target.
            var dir = ((Vector3)look3 - (p.GlobalPosition + Vector3.Up * 1.62f)).Normalized();
            p.Yaw = Mathf.Atan2(-dir.X, -dir.Z);
            p.Pitch = Mathf.Asin(dir.Y);
        }
        // No shots until holding a bow with a target after 3 s, and none after three shots.
        if (!held || look3 == null || _testT < 3f || _testShots >= 3) { _testPress = false; _testHeld = 0; return; }
        _testHeld += dt;
        // wait, hold for the given draw time, then let go and rest before the next shot
        _testPress = _testHeld > 1.2f && _testHeld <= 1.2f + hold;
        if (_testHeld > 1.2f + hold + 0.6f) { _testHeld = 0; _testShots++; }
    }
    static float _testT, _testHeld;
    static bool _testOn, _testPress, _testAim, _testTook, _testMoved;
    static int _testShots;
}
