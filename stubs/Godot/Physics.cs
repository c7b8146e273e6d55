/*
 * Stand-in for the Godot engine: plain physics. Collision objects inside the tree register with
 * their viewport's World3D; their shapes are the CollisionShape3D children and follow the global
 * transform. Queries (rays, shape overlaps, casts) and body motion test the shapes whose layer meets
 * the mask. A moving or queried shape is seen as core segments swollen by a radius and tested
 * against each shape's signed distance; a motion is walked in short steps and the first contact
 * found by halving. Character bodies move and slide, classing contacts as floor, wall or ceiling.
 * A body's shapes in world space are kept until it or a node above it moves, or one of its shape
 * nodes or their shapes changes.
 */
using System;
using System.Collections.Generic;

namespace Godot;

public partial class World3D : Resource
{
    internal readonly List<CollisionObject3D> Bodies = new();
    PhysicsDirectSpaceState3D _state;
    public PhysicsDirectSpaceState3D DirectSpaceState => _state ??= new PhysicsDirectSpaceState3D(this);
}

public partial class CollisionObject3D : Node3D
{
    readonly Rid _rid = Rid.StubNew();
    World3D _world;
    internal CollisionObject3D() { }
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    public Rid GetRid() => _rid;

    internal override void _StubEnterTree()
    {
        base._StubEnterTree();
        _world = GetWorld3D();
        _world?.Bodies.Add(this);
    }

    internal override void _StubExitTree()
    {
        _world?.Bodies.Remove(this);
        _world = null;
        base._StubExitTree();
    }

    // The shapes in world space, reused while no transform that places them and no shape changed.
    readonly List<(Node3D, uint)> _chain = new();
    readonly List<PhysicsSpace.Part> _parts = new();
    internal bool ShapesSeen;
    internal Vector3 Lo, Hi;

    internal List<PhysicsSpace.Part> Parts()
    {
        if (Fresh()) return _parts;
        ShapesSeen = true;
        (Lo, Hi) = (Vector3.One * float.MaxValue, Vector3.One * float.MinValue);
        _chain.Clear();
        _parts.Clear();
        for (var n = (Node3D)this; n != null; n = n.GetParentNode3D()) _chain.Add((n, n.StubMoves));
        var xf = GlobalTransform;
        int index = 0;
        for (int i = 0; i < GetChildCount(); i++)
            if (GetChild(i) is CollisionShape3D cs)
            {
                var shape = cs.Disabled ? null : cs.Shape;
                if (shape != null)
                {
                    var (lo, hi) = PhysicsSpace.Box(xf * cs.Transform, shape.Lo, shape.Hi);
                    _parts.Add(new PhysicsSpace.Part { Body = this, Index = index, Shape = shape, Xf = xf * cs.Transform, Lo = lo, Hi = hi });
                    (Lo, Hi) = (PhysicsSpace.Min(Lo, lo), PhysicsSpace.Max(Hi, hi));
                }
                index++;
            }
        return _parts;
    }

    bool Fresh()
    {
        int k = 0;
        for (var n = (Node3D)this; n != null; n = n.GetParentNode3D(), k++)
            if (k >= _chain.Count || _chain[k] != (n, n.StubMoves)) return false;
        return k == _chain.Count && ShapesSeen;
    }
}

public partial class PhysicsBody3D : CollisionObject3D
{
    readonly HashSet<Node> _except = new();
    internal PhysicsBody3D() { }
    public void AddCollisionExceptionWith(Node body) => _except.Add(body);
    public void RemoveCollisionExceptionWith(Node body) => _except.Remove(body);

    /// <summary>
    /// maxCollisions is not read. At most one collision is reported, and only its normal, travel
    /// and remainder are filled. Godot can report several collisions, each with its own position
    /// and collider.
    /// </summary>
    public KinematicCollision3D MoveAndCollide(Vector3 motion, bool testOnly = false, float safeMargin = 0.001f, bool recoveryAsCollision = false, int maxCollisions = 1)
    {
        var xf = GlobalTransform;
        var hit = Sweep(ref xf, motion, safeMargin, recoveryAsCollision, out var c);
        if (!testOnly) GlobalTransform = xf;
        return hit ? c : null;
    }

    public bool TestMove(Transform3D from, Vector3 motion, KinematicCollision3D collision = null, float safeMargin = 0.001f, bool recoveryAsCollision = false, int maxCollisions = 1)
    {
        bool hit = Sweep(ref from, motion, safeMargin, recoveryAsCollision, out var c);
        if (hit && collision != null) (collision.Normal, collision.Travel, collision.Remainder) = (c.Normal, c.Travel, c.Remainder);
        return hit;
    }

    bool Skip(CollisionObject3D o) => o == this || _except.Contains(o) || o is PhysicsBody3D b && b._except.Contains(this);

    // Deepest contact of this body's shapes placed at xf; with dir set, only contacts against it.
    Contact Deepest(List<PhysicsSpace.Part> near, Transform3D xf, float margin, Vector3 dir)
    {
        var best = new Contact { Depth = float.NegativeInfinity };
        foreach (var (shape, local) in PhysicsSpace.OwnShapes(this))
        {
            var c = PhysicsSpace.Deepest(near, shape, xf * local, margin, dir);
            if (c.Depth > best.Depth) best = c;
        }
        return best;
    }

    // The shapes that this body placed at xf might meet within reach, with room for the way out of
    // overlaps.
    internal List<PhysicsSpace.Part> Near(Transform3D xf, float reach)
    {
        Vector3 lo = Vector3.One * float.MaxValue, hi = -lo, room = Vector3.One * (reach + 0.5f);
        foreach (var (shape, local) in PhysicsSpace.OwnShapes(this))
        {
            var (a, b) = PhysicsSpace.Box(xf * local, shape.Lo - room, shape.Hi + room);
            (lo, hi) = (PhysicsSpace.Min(lo, a), PhysicsSpace.Max(hi, b));
        }
        var world = GetWorld3D();
        return world == null ? new List<PhysicsSpace.Part>() : PhysicsSpace.Near(world, lo, hi, CollisionMask, Skip);
    }

    // Moves xf out of what it overlaps, then along motion up to the first contact.
    internal bool Sweep(ref Transform3D xf, Vector3 motion, float margin, bool recoveryAsCollision, out KinematicCollision3D col, List<PhysicsSpace.Part> near = null)
    {
        col = new KinematicCollision3D();
        var start = xf.Origin;
        bool got = false;
        near ??= Near(xf, motion.Length() + margin);
        for (int k = 0; k < 4; k++)
        {
            var c = Deepest(near, xf, margin, Vector3.Zero);
            if (c.Depth <= 0) break;
            xf.Origin += c.Normal * (c.Depth + 0.0001f);
            if (recoveryAsCollision) { col.Normal = c.Normal; got = true; }
        }
        float len = motion.Length(), t0 = 1;
        if (len > 1e-7f)
        {
            var dir = motion / len;
            int n = Math.Max(1, (int)MathF.Ceiling(len / 0.1f));
            float t1 = -1;
            t0 = 0;
            for (int i = 1; i <= n && t1 < 0; i++)
            {
                float t = (float)i / n;
                if (Deepest(near, xf.Translated(motion * t), margin, dir).Depth > 0) t1 = t;
                else t0 = t;
            }
            if (t1 > 0)
            {
                for (int i = 0; i < 8; i++)
                {
                    float mid = (t0 + t1) * 0.5f;
                    if (Deepest(near, xf.Translated(motion * mid), margin, dir).Depth > 0) t1 = mid;
                    else t0 = mid;
                }
                col.Normal = Deepest(near, xf.Translated(motion * t1), margin, dir).Normal;
                got = true;
            }
            else t0 = 1;
        }
        xf.Origin += motion * t0;
        col.Travel = xf.Origin - start;
        col.Remainder = motion * (1 - t0);
        return got;
    }
}

public partial class StaticBody3D : PhysicsBody3D
{
}

public partial class CharacterBody3D : PhysicsBody3D
{
    bool _onFloor, _onWall;
    Vector3 _floorNormal;

    public Vector3 Velocity { get; set; }
    public float FloorMaxAngle { get; set; } = MathF.PI / 4;
    public float FloorSnapLength { get; set; } = 0.1f;
    public bool FloorStopOnSlope { get; set; } = true;
    public bool FloorConstantSpeed { get; set; }
    public bool FloorBlockOnWall { get; set; } = true;
    public float WallMinSlideAngle { get; set; } = MathF.PI / 12;
    public int MaxSlides { get; set; } = 6;
    public float SafeMargin { get; set; } = 0.001f;

    public bool IsOnFloor() => _onFloor;
    public bool IsOnWall() => _onWall;
    public Vector3 GetFloorNormal() => _onFloor ? _floorNormal : Vector3.Zero;

    public bool MoveAndSlide()
    {
        // Up is fixed to Vector3.Up here, while Godot reads the body's up_direction.
        // FloorConstantSpeed and WallMinSlideAngle are stored but never used by this method,
        // whereas Godot applies both when sliding.
        var up = Vector3.Up;
        var v = Velocity;
        // Motion here is always Velocity divided by the physics tick rate. Godot uses the delta of
        // the current frame, which differs when MoveAndSlide is called outside the physics step.
        var motion = v / Engine.PhysicsTicksPerSecond;
        bool was = _onFloor, any = false;
        _onFloor = _onWall = false;
        var xf = GlobalTransform;
        var near = Near(xf, motion.Length() + FloorSnapLength + SafeMargin);
        for (int i = 0; i < MaxSlides && motion.LengthSquared() > 1e-12f; i++)
        {
            if (!Sweep(ref xf, motion, SafeMargin, true, out var c, near)) break;
            any = true;
            var n = c.Normal;
            float angle = MathF.Acos(Math.Clamp(n.Dot(up), -1f, 1f));
            motion = c.Remainder.Slide(n);
            if (angle <= FloorMaxAngle + 0.01f)
            {
                _onFloor = true;
                _floorNormal = n;
                if (v.Dot(up) < 0) v -= up * v.Dot(up);
                // Standing still on a slope: gravity alone does not slide the body down.
                if (FloorStopOnSlope && (v - up * v.Dot(up)).LengthSquared() < 1e-4f) break;
            }
            else if (angle >= MathF.PI - FloorMaxAngle - 0.01f)
            {
                if (v.Dot(up) > 0) v -= up * v.Dot(up);
            }
            else
            {
                _onWall = true;
                // On the floor a steep wall is met as if upright: it neither lifts nor sinks the body.
                if (FloorBlockOnWall && (was || _onFloor) && (n - up * n.Dot(up)).LengthSquared() > 1e-6f)
                {
                    n = (n - up * n.Dot(up)).Normalized();
                    motion = c.Remainder.Slide(n);
                    if (motion.Dot(up) > 0) motion -= up * motion.Dot(up);
                }
                if (v.Dot(n) < 0) v = v.Slide(n);
            }
        }
        if (was && !_onFloor && v.Dot(up) <= 0 && FloorSnapLength > 0)
        {
            var snap = xf;
            if (Sweep(ref snap, -up * FloorSnapLength, SafeMargin, false, out var c, near)
                && MathF.Acos(Math.Clamp(c.Normal.Dot(up), -1f, 1f)) <= FloorMaxAngle + 0.01f)
            {
                xf = snap;
                _onFloor = true;
                _floorNormal = c.Normal;
            }
        }
        GlobalTransform = xf;
        Velocity = v;
        return any;
    }
}

public partial class KinematicCollision3D : RefCounted
{
    internal Vector3 Normal, Travel, Remainder;
    /// <summary>
    /// collisionIndex is ignored, and the single stored normal comes back for any index. Godot
    /// keeps a normal per collision and reports an error for an index past the collision count.
    /// </summary>
    public Vector3 GetNormal(int collisionIndex = 0) => Normal;
    public Vector3 GetRemainder() => Remainder;
    public Vector3 GetTravel() => Travel;
}

public partial class CollisionShape3D : Node3D
{
    Shape3D _shape;
    bool _disabled;
    public Shape3D Shape
    {
        get => _shape;
        set { _shape?.Owners.Remove(this); _shape = value; value?.Owners.Add(this); Changed(); }
    }
    public bool Disabled { get => _disabled; set { _disabled = value; Changed(); } }
    internal void Changed() { if (GetParent() is CollisionObject3D b) b.ShapesSeen = false; }
    internal override void StubMoved() { base.StubMoved(); Changed(); }
    internal override void _StubEnterTree() { base._StubEnterTree(); Changed(); }
    internal override void _StubExitTree() { Changed(); base._StubExitTree(); }
}

public partial class PhysicsRayQueryParameters3D : RefCounted
{
    internal Vector3 From, To;
    internal uint Mask;
    public Godot.Collections.Array<Rid> Exclude { get; set; } = new();

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Godot.Collections.Array<Rid> exclude = null) =>
        new() { From = from, To = to, Mask = collisionMask, Exclude = exclude ?? new() };
}

public partial class PhysicsShapeQueryParameters3D : RefCounted
{
    public uint CollisionMask { get; set; } = 4294967295;
    public Godot.Collections.Array<Rid> Exclude { get; set; } = new();
    public float Margin { get; set; }
    public Vector3 Motion { get; set; }
    public Resource Shape { get; set; }
    public Transform3D Transform { get; set; } = Transform3D.Identity;
}

public partial class PhysicsDirectSpaceState3D : GodotObject
{
    readonly World3D _world;
    internal PhysicsDirectSpaceState3D(World3D world) => _world = world;

    public Godot.Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        var p = parameters;
        float best = 2;
        (CollisionObject3D Body, int Index, Vector3 Normal) hit = default;
        var (lo, hi) = PhysicsSpace.Box(Transform3D.Identity, p.From, p.To);
        foreach (var s in PhysicsSpace.Near(_world, lo, hi, p.Mask, b => PhysicsSpace.Excluded(p.Exclude, b)))
        {
            var inv = s.Xf.AffineInverse();
            Vector3 a = inv * p.From, b = inv * p.To;
            float t = PhysicsSpace.Ray(s.Shape, a, b);
            if (t < 0 || t >= best) continue;
            best = t;
            hit = (s.Body, s.Index, (s.Xf.Basis.Inverse().Transposed() * s.Shape.Normal(a.Lerp(b, t))).Normalized());
        }
        if (hit.Body == null) return new Godot.Collections.Dictionary();
        // This dictionary has no face_index entry, which Godot's ray result also carries.
        return new Godot.Collections.Dictionary
        {
            ["position"] = p.From.Lerp(p.To, best), ["normal"] = hit.Normal, ["collider"] = hit.Body,
            ["collider_id"] = hit.Body.GetInstanceId(), ["rid"] = hit.Body.GetRid(), ["shape"] = hit.Index,
        };
    }

    public Godot.Collections.Array<Godot.Collections.Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32)
    {
        var list = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (var c in Contacts(parameters, parameters.Transform, Near(parameters, Vector3.Zero)))
        {
            if (list.Count >= maxResults) break;
            list.Add(new Godot.Collections.Dictionary
            {
                ["collider"] = c.Body, ["collider_id"] = c.Body.GetInstanceId(), ["rid"] = c.Body.GetRid(), ["shape"] = c.Shape,
            });
        }
        return list;
    }

    public Godot.Collections.Dictionary GetRestInfo(PhysicsShapeQueryParameters3D parameters)
    {
        var best = new Contact { Depth = 0 };
        foreach (var c in Contacts(parameters, parameters.Transform, Near(parameters, Vector3.Zero)))
            if (c.Depth > best.Depth) best = c;
        if (best.Body == null) return new Godot.Collections.Dictionary();
        // linear_velocity is always zero here. Godot reports the velocity of the body that was
        // touched.
        return new Godot.Collections.Dictionary
        {
            ["point"] = best.Point, ["normal"] = best.Normal, ["collider_id"] = best.Body.GetInstanceId(),
            ["rid"] = best.Body.GetRid(), ["shape"] = best.Shape, ["linear_velocity"] = Vector3.Zero,
        };
    }

    public float[] CastMotion(PhysicsShapeQueryParameters3D parameters)
    {
        var motion = parameters.Motion;
        var near = Near(parameters, motion);
        bool Hits(float t) => Contacts(parameters, parameters.Transform.Translated(motion * t), near).GetEnumerator().MoveNext();
        if (Hits(0)) return new[] { 0f, 0f };
        int n = Math.Max(1, (int)MathF.Ceiling(motion.Length() / 0.1f));
        float lo = 0, hi = -1;
        for (int i = 1; i <= n && hi < 0; i++)
        {
            if (Hits((float)i / n)) hi = (float)i / n;
            else lo = (float)i / n;
        }
        if (hi < 0) return new[] { 1f, 1f };
        for (int i = 0; i < 12; i++)
        {
            float mid = (lo + hi) * 0.5f;
            if (Hits(mid)) hi = mid;
            else lo = mid;
        }
        return new[] { lo, hi };
    }

    // The shapes near the query's shape over its motion.
    List<PhysicsSpace.Part> Near(PhysicsShapeQueryParameters3D q, Vector3 motion)
    {
        if (q.Shape is not Shape3D shape) return new();
        var m = Vector3.One * q.Margin;
        var (lo, hi) = PhysicsSpace.Box(q.Transform, shape.Lo - m, shape.Hi + m);
        var (lo2, hi2) = PhysicsSpace.Box(q.Transform.Translated(motion), shape.Lo - m, shape.Hi + m);
        return PhysicsSpace.Near(_world, PhysicsSpace.Min(lo, lo2), PhysicsSpace.Max(hi, hi2), q.CollisionMask, b => PhysicsSpace.Excluded(q.Exclude, b));
    }

    // Every shape the query's shape overlaps when placed at xf.
    static IEnumerable<Contact> Contacts(PhysicsShapeQueryParameters3D q, Transform3D xf, List<PhysicsSpace.Part> near)
    {
        if (q.Shape is not Shape3D shape) yield break;
        var segs = PhysicsSpace.Place(shape, xf, out float r);
        r += q.Margin;
        foreach (var s in near)
        {
            var c = PhysicsSpace.Touch(segs, r, s.Shape, s.Xf, Vector3.Zero);
            if (c.Depth <= 0) continue;
            c.Body = s.Body;
            c.Shape = s.Index;
            yield return c;
        }
    }
}

internal struct Contact
{
    public float Depth;
    public Vector3 Normal, Point;
    public CollisionObject3D Body;
    public int Shape;
}

internal static class PhysicsSpace
{
    internal static IEnumerable<(Shape3D Shape, Transform3D Local)> OwnShapes(CollisionObject3D body)
    {
        for (int i = 0; i < body.GetChildCount(); i++)
            if (body.GetChild(i) is CollisionShape3D { Disabled: false, Shape: not null } cs)
                yield return (cs.Shape, cs.Transform);
    }

    internal struct Part
    {
        public CollisionObject3D Body;
        public int Index;
        public Shape3D Shape;
        public Transform3D Xf;
        public Vector3 Lo, Hi;
    }

    // The enabled shapes whose layer meets the mask and whose bounds meet lo..hi.
    internal static List<Part> Near(World3D world, Vector3 lo, Vector3 hi, uint mask, Func<CollisionObject3D, bool> skip)
    {
        var list = new List<Part>();
        foreach (var b in world.Bodies)
            if ((b.CollisionLayer & mask) != 0 && !skip(b))
            {
                var parts = b.Parts();
                if (Meet(lo, hi, b.Lo, b.Hi))
                    foreach (var p in parts)
                        if (Meet(lo, hi, p.Lo, p.Hi)) list.Add(p);
            }
        return list;
    }

    internal static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    internal static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    internal static bool Excluded(Godot.Collections.Array<Rid> exclude, CollisionObject3D b)
    {
        if (exclude == null) return false;
        var rid = b.GetRid();
        foreach (var e in exclude)
            if (e == rid) return true;
        return false;
    }

    // World bounds of a local box.
    internal static (Vector3, Vector3) Box(Transform3D xf, Vector3 lo, Vector3 hi)
    {
        Vector3 min = Vector3.One * float.MaxValue, max = -min;
        for (int i = 0; i < 8; i++)
        {
            var p = xf * new Vector3((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z);
            (min, max) = (Min(min, p), Max(max, p));
        }
        return (min, max);
    }

    internal static bool Meet(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi) =>
        alo.X <= bhi.X && blo.X <= ahi.X && alo.Y <= bhi.Y && blo.Y <= ahi.Y && alo.Z <= bhi.Z && blo.Z <= ahi.Z;

    // A shape's core segments in world space.
    internal static List<(Vector3, Vector3)> Place(Shape3D shape, Transform3D xf, out float r)
    {
        var segs = new List<(Vector3, Vector3)>();
        r = shape.Core(segs);
        for (int i = 0; i < segs.Count; i++) segs[i] = (xf * segs[i].Item1, xf * segs[i].Item2);
        return segs;
    }

    // Deepest contact of a shape placed at xf with the near shapes.
    internal static Contact Deepest(List<Part> near, Shape3D shape, Transform3D xf, float margin, Vector3 dir)
    {
        var segs = Place(shape, xf, out float r);
        r += margin;
        var (lo, hi) = Box(xf, shape.Lo - Vector3.One * margin, shape.Hi + Vector3.One * margin);
        var best = new Contact { Depth = float.NegativeInfinity };
        foreach (var s in near)
        {
            if (!Meet(lo, hi, s.Lo, s.Hi)) continue;
            var c = Touch(segs, r, s.Shape, s.Xf, dir);
            if (c.Depth <= best.Depth) continue;
            c.Body = s.Body;
            c.Shape = s.Index;
            best = c;
        }
        return best;
    }

    // Deepest contact of world segments swollen by r with a shape at xf (Depth = r - distance).
    internal static Contact Touch(List<(Vector3, Vector3)> segs, float r, Shape3D s, Transform3D xf, Vector3 dir)
    {
        var inv = xf.AffineInverse();
        var nb = xf.Basis.Inverse().Transposed();
        var best = new Contact { Depth = float.NegativeInfinity };
        foreach (var (a, b) in segs)
        {
            Vector3 la = inv * a, lb = inv * b;
            if (s.Convex) Try(Closest(s, la, lb));
            else
            {
                int n = 1 + (int)MathF.Ceiling((lb - la).Length() / 0.25f);
                for (int i = 0; i <= n; i++) Try(la.Lerp(lb, (float)i / n));
            }
        }
        return best;

        void Try(Vector3 lp)
        {
            var (d, n) = s is HeightMapShape3D hm ? hm.Near(lp, r) : (s.Dist(lp), s.Normal(lp));
            if (d > 1e8f) return;
            n = nb * n;
            float k = n.Length();
            if (k < 1e-9f) return;
            n /= k;
            float depth = r - d / k;
            if (depth <= best.Depth || dir != Vector3.Zero && n.Dot(dir) > -1e-4f) return;
            best = new Contact { Depth = depth, Normal = n, Point = xf * lp - n * (d / k) };
        }
    }

    // Point of a segment nearest a convex shape (its distance is unimodal along the segment).
    static Vector3 Closest(Shape3D s, Vector3 a, Vector3 b)
    {
        if ((b - a).LengthSquared() < 1e-10f) return a;
        float lo = 0, hi = 1;
        for (int i = 0; i < 30; i++)
        {
            float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (s.Dist(a.Lerp(b, m1)) < s.Dist(a.Lerp(b, m2))) hi = m2;
            else lo = m1;
        }
        return a.Lerp(b, (lo + hi) * 0.5f);
    }

    // Fraction of the local segment a..b where it first meets the shape, or -1. A ray that starts
    // inside a solid shape does not hit it.
    internal static float Ray(Shape3D s, Vector3 a, Vector3 b)
    {
        float len = (b - a).Length();
        var e = Vector3.One * 0.001f;
        if (len < 1e-9f || !Clip(a, b, s.Lo - e, s.Hi + e, out float t0, out float t1)) return -1;
        if (s is HeightMapShape3D hm)
        {
            float F(float t) { var p = a.Lerp(b, t); return p.Y - hm.HeightAt(p.X, p.Z); }
            int n = 1 + (int)MathF.Ceiling((t1 - t0) * len / 0.25f);
            float prevT = t0, prev = F(t0);
            if (prev == 0) return t0;
            for (int i = 1; i <= n; i++)
            {
                float t = t0 + (t1 - t0) * i / n, f = F(t);
                if (!float.IsNaN(prev) && !float.IsNaN(f) && MathF.Sign(f) != MathF.Sign(prev))
                {
                    float lo = prevT, hi = t;
                    for (int k = 0; k < 16; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (MathF.Sign(F(mid)) == MathF.Sign(prev)) lo = mid;
                        else hi = mid;
                    }
                    return hi;
                }
                prevT = t;
                prev = f;
            }
            return -1;
        }
        if (s.Dist(a) < 0) return -1;
        for (int i = 0; i < 256 && t0 <= t1; i++)
        {
            float d = s.Dist(a.Lerp(b, t0));
            if (d < 1e-4f) return t0;
            t0 += d / len;
        }
        return -1;
    }

    // The part t0..t1 of the segment a..b inside the box lo..hi.
    static bool Clip(Vector3 a, Vector3 b, Vector3 lo, Vector3 hi, out float t0, out float t1)
    {
        t0 = 0;
        t1 = 1;
        for (int i = 0; i < 3; i++)
        {
            float s = C(a, i), d = C(b, i) - s;
            if (MathF.Abs(d) < 1e-12f)
            {
                if (s < C(lo, i) || s > C(hi, i)) return false;
                continue;
            }
            float u0 = (C(lo, i) - s) / d, u1 = (C(hi, i) - s) / d;
            t0 = MathF.Max(t0, MathF.Min(u0, u1));
            t1 = MathF.Min(t1, MathF.Max(u0, u1));
        }
        return t0 <= t1;
    }

    static float C(Vector3 v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
}
