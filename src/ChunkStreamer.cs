/*
 * Keeps a grid of terrain chunks loaded around a viewpoint and a list of collision points,
 * rebuilding the wanted set every quarter second in Rescan. Chunks whose detail level or collision
 * differs from the target are queued, and a few at a time are built on worker tasks by Dispatch.
 * Results come back through a concurrent queue, and Apply attaches them on the main thread, a few
 * per frame. Apply swaps in the mesh, heightfield body, prop MultiMeshes and prop colliders. A
 * depleted set, keyed by chunk and prop index, outlives unloading and is reapplied whenever a
 * chunk's props are rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace ZaltaNia;

/// <summary>
/// Owns the terrain: chunks stream in around the viewpoint and around every collision center (both set by the
/// controller every frame):
///  - <see cref="ViewCenter"/> gets a mesh per chunk within <see cref="ViewDistance"/>, with LOD 0 out to 2 chunks,
///    then 1, 2 and 3 further out, and props as per-chunk MultiMeshes (one per kind) up to <see cref="PropRenderLod"/>
///  - <see cref="CollisionCenters"/> get heightfield collision plus a collider per solid prop within
///    <see cref="CollisionRadius"/>
/// Chunks are built off the main thread by <see cref="ChunkMesher"/>, a few at a time; a per-prop-instance depleted
/// set hides gathered props and switches off their collision. Headless, only collision is built.
/// </summary>
public partial class ChunkStreamer : Node3D
{
    public const int CollisionRadius = 2; // chunks: (2R+1)^2 around each collision center
    public const int PropRenderLod = 2;   // chunks with LOD beyond this carry only terrain (horizon save)

    public TerrainGen Gen { get; private set; }
    public bool Render { get; private set; }
    public int ViewDistance = 12;
    public Vector3? ViewCenter;
    public readonly List<Vector3> CollisionCenters = new();
    public int LoadedChunks => _chunks.Count;
    /// <summary>
    /// Counts builds running on worker tasks plus chunks still waiting in the queue.
    /// </summary>
    public int PendingBuilds => _inFlight + _queued.Count;

    const int MaxInFlight = 4;
    const int ApplyPerFrame = 3;
    const int KindCount = 11;

    /// <summary>
    /// Keyed by chunk coordinates; entries are added by Rescan and removed only there, and never
    /// while a build is in flight.
    /// </summary>
    readonly Dictionary<(int, int), Chunk> _chunks = new();
    /// <summary>
    /// Filled from worker tasks and drained only on the main thread in _Process, so every
    /// scene-tree change happens on the main thread.
    /// </summary>
    readonly ConcurrentQueue<ChunkBuild> _done = new();
    readonly List<Chunk> _queued = new();
    int _inFlight;
    float _rescan;
    MeshInstance3D _water;
    /// <summary>
    /// Holds gathered props even for unloaded chunks, so BuildProps can hide them again when the
    /// chunk reloads.
    /// </summary>
    readonly HashSet<NodeKey> _depleted = new();
    /// <summary>
    /// Maps a prop body's instance id to its node, for gatherable props only, so TryGetNode can
    /// resolve a physics hit.
    /// </summary>
    readonly Dictionary<ulong, (NodeKey key, PropInstance prop)> _bodyToNode = new();

    /// <summary>
    /// Lod -1 means no mesh; the Want fields are the targets set by Rescan, and Building blocks a
    /// second build until Apply clears it.
    /// </summary>
    sealed class Chunk
    {
        public int Cx, Cz;
        public int Lod = -1, WantLod = -1;
        public bool HasCollision, WantCollision, Building;
        public MeshInstance3D Mesh;
        public StaticBody3D Body;
        public Node3D PropsRoot;
        public PropInstance[] Props = System.Array.Empty<PropInstance>();
        public MultiMeshInstance3D[] Multi = new MultiMeshInstance3D[KindCount];
        public int[] InstanceIndex = System.Array.Empty<int>();
        public StaticBody3D[] PropBodies = System.Array.Empty<StaticBody3D>();
    }

    public void Init(TerrainGen gen, bool render)
    {
        Gen = gen;
        // Headless always turns off rendering, so only collision is ever built there.
        Render = render && !Game.IsHeadless;
        // A static flag on the mesher, set here before any build is dispatched.
        ChunkMesher.Splat = Render && Art.Terrain != null;
        Name = "Terrain";
        if (!Render)
            return;
        var water = new PlaneMesh { Size = new Vector2(700 * 2, 700 * 2), SubdivideWidth = 1, SubdivideDepth = 1 };
        water.Material = PropMeshes.WaterMaterial;
        _water = new MeshInstance3D { Mesh = water, Name = "Water", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_water);
    }

    public override void _Process(double delta)
    {
        // Nothing streams until Init has supplied a generator.
        if (Gen == null)
            return;
        _rescan -= (float)delta;
        if (_rescan <= 0f)
        {
            _rescan = 0.25f;
            Rescan();
        }
        Dispatch();
        for (int i = 0; i < ApplyPerFrame && _done.TryDequeue(out var b); i++)
            Apply(b);
        if (_water != null && ViewCenter is Vector3 c)
            _water.Position = new Vector3(Mathf.Round(c.X / 8f) * 8f, 0f, Mathf.Round(c.Z / 8f) * 8f);
    }

    void Rescan()
    {
        // Desired chunks: LOD zones around the camera view center, full collision around each pilot.
        var desired = new Dictionary<(int, int), (int lod, bool col)>();
        int nx = Gen.ChunkRadiusX, nz = Gen.ChunkRadiusZ;
        if (Render && ViewCenter is Vector3 vc)
        {
            var (vx, vz) = TerrainGen.ChunkOf(vc);
            for (int dz = -ViewDistance; dz <= ViewDistance; dz++)
                for (int dx = -ViewDistance; dx <= ViewDistance; dx++)
                {
                    int x = vx + dx, z = vz + dz;
                    if (x < -nx || x >= nx || z < -nz || z >= nz)
                        continue;
                    int cm = Math.Max(Math.Abs(dx), Math.Abs(dz));
                    // Rings by Chebyshev distance: at dx = 3 and dz = -1 the distance is 3, giving
                    // LOD 1; at dx = 9 it is LOD 3.
                    int lod = cm <= 2 ? 0 : cm <= 4 ? 1 : cm <= 8 ? 2 : 3;
                    desired[(x, z)] = (lod, false);
                }
        }
        foreach (var c in CollisionCenters)
        {
            var (px, pz) = TerrainGen.ChunkOf(c);
            for (int dz = -CollisionRadius; dz <= CollisionRadius; dz++)
                for (int dx = -CollisionRadius; dx <= CollisionRadius; dx++)
                {
                    int x = px + dx, z = pz + dz;
                    if (x < -nx || x >= nx || z < -nz || z >= nz)
                        continue;
                    desired.TryGetValue((x, z), out var wanted);
                    // With rendering on, the result is always LOD 0, whether or not the chunk is
                    // in the view set; headless it is always -1, so no mesh is built.
                    int lod = !Render ? -1 : 0; // no far mesh without a viewpoint; near lod 0 when there is one
                    if (wanted.lod >= 0 && Render)
                        lod = Math.Min(wanted.lod, 0);
                    // Collision entries overwrite view entries, so a chunk near a collision center
                    // keeps collision even if it is also in view.
                    desired[(x, z)] = (lod, true);
                }
        }

        // Unload chunks beyond their radius (but never one mid-build).
        var drop = new List<(int, int)>();
        foreach (var (key, ch) in _chunks)
            if (!desired.ContainsKey(key) && !ch.Building)
                drop.Add(key);
        foreach (var key in drop)
        {
            Unload(_chunks[key]);
            _chunks.Remove(key);
        }

        // Build/upgrade/collision-only what the desired set demands; collision chunks first, then nearest first
        // (by viewpoint, or the first pilot when there is none).
        _queued.Clear();
        foreach (var (key, want) in desired)
        {
            if (!_chunks.TryGetValue(key, out var c))
            {
                c = new Chunk { Cx = key.Item1, Cz = key.Item2 };
                _chunks[key] = c;
            }
            c.WantLod = want.lod;
            c.WantCollision = want.col;
            if (c.Building)
                continue;
            // Losing only collision needs no rebuild and is done at once; every other change
            // queues a full rebuild.
            if (c.Lod != c.WantLod || c.HasCollision != c.WantCollision)
            {
                if (c.Lod == c.WantLod && c.HasCollision && !c.WantCollision)
                    RemoveCollision(c);
                else
                    _queued.Add(c);
            }
        }
        // Falls back to the first collision center, then the origin, for distance ordering.
        var viewCenter = ViewCenter ?? (CollisionCenters.Count > 0 ? CollisionCenters[0] : Vector3.Zero);
        var (ccx, ccz) = TerrainGen.ChunkOf(viewCenter);
        _queued.Sort((a, b) =>
        {
            int da = Math.Max(Math.Abs(a.Cx - ccx), Math.Abs(a.Cz - ccz));
            int db = Math.Max(Math.Abs(b.Cx - ccx), Math.Abs(b.Cz - ccz));
            int ca = a.WantCollision ? 0 : 1, cb = b.WantCollision ? 0 : 1; // collision chunks first
            // For example, a collision chunk three away sorts ahead of a view-only chunk one away.
            return ca != cb ? ca - cb : da - db;
        });
    }

    void Dispatch()
    {
        int started = 0;
        // Skipped entries also count toward started, so they leave the queue too; the next Rescan
        // repopulates it anyway.
        while (_inFlight < MaxInFlight && started < _queued.Count)
        {
            var c = _queued[started++];
            if (c.Building)
                continue;
            c.Building = true;
            _inFlight++;
            // Copied into locals so the task uses the dispatch-time targets, even if a later
            // Rescan changes WantLod.
            int cx = c.Cx, cz = c.Cz, lod = c.WantLod;
            bool wantMesh = Render && lod >= 0;
            bool wantHm = c.WantCollision;
            var gen = Gen;
            Task.Run(() =>
            {
                try
                {
                    _done.Enqueue(ChunkMesher.Build(gen, cx, cz, lod, wantMesh, wantHm));
                }
                catch (Exception e)
                {
                    GD.PrintErr($"Chunk build failed ({cx},{cz}): {e}");
                    // Every task enqueues exactly one result, so the _inFlight decrement in Apply
                    // always balances.
                    _done.Enqueue(new ChunkBuild { Cx = cx, Cz = cz, Lod = -2 }); // failed marker
                }
            });
        }
        if (started > 0)
            _queued.RemoveRange(0, started);
    }

    void Apply(ChunkBuild b)
    {
        // Decremented before any early return, so failed and orphaned results also free their
        // slot.
        _inFlight--;
        if (!_chunks.TryGetValue((b.Cx, b.Cz), out var c))
            return; // unloaded while in flight
        c.Building = false;
        if (b.Lod == -2)
            return; // failed; the next rescan retries
        bool meshed = Render && b.Lod >= 0;
        // The old mesh is freed even when the new build has none, such as when moving to
        // collision-only.
        if (c.Mesh != null) c.Mesh.QueueFree();
        c.Mesh = null;
        if (meshed && b.Verts.Length > 0)
        {
            var mi = new MeshInstance3D
            {
                Mesh = ChunkMesher.ToMesh(b, b.Uv2 != null && Art.Terrain != null ? Art.Terrain : PropMeshes.TerrainMaterial),
                Position = new Vector3(b.Cx * 32, 0f, b.Cz * 32),
                Name = $"C{b.Cx}_{b.Cz}",
                CastShadow = b.Lod <= 1 ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(mi);
            c.Mesh = mi;
        }
        c.Lod = meshed ? b.Lod : -1;
        // The old body is always dropped before the new one is attached, so a chunk never holds
        // two heightfields.
        RemoveCollision(c);
        // Checks the current WantCollision, not the value at dispatch, so collision that is no
        // longer wanted is skipped.
        if (b.HeightMap != null && c.WantCollision)
        {
            const int v = 33;
            var shape = new HeightMapShape3D { MapWidth = v, MapDepth = v, MapData = b.HeightMap };
            var sb = new StaticBody3D { CollisionLayer = Layers.Terrain, CollisionMask = 0, Name = $"Col{b.Cx}_{b.Cz}" };
            sb.AddChild(new CollisionShape3D { Shape = shape });
            // The heightmap shape is centered on its body, so the body sits at the chunk's middle.
            sb.Position = new Vector3(b.Cx * 32 + 16f, 0f, b.Cz * 32 + 16f);
            AddChild(sb);
            c.Body = sb;
            c.HasCollision = true;
        }
        // Must run after the collision step, because BuildProps reads HasCollision to decide on
        // prop colliders.
        BuildProps(c, b);
    }

    void BuildProps(Chunk ch, ChunkBuild b)
    {
        ClearProps(ch);
        ch.Props = b.Props;
        ch.InstanceIndex = new int[b.Props.Length];
        ch.PropBodies = new StaticBody3D[b.Props.Length];
        // Props are drawn only on rendered chunks at LOD 0 to PropRenderLod; farther chunks get
        // terrain alone.
        bool meshed = Render && ch.Lod >= 0 && ch.Lod <= PropRenderLod;
        bool collided = ch.HasCollision;
        if (!meshed && !collided)
            return;
        ch.PropsRoot = new Node3D { Name = $"P{ch.Cx}_{ch.Cz}" };
        AddChild(ch.PropsRoot);
        if (meshed)
        {
            var counts = new int[KindCount];
            foreach (var p in b.Props)
                counts[(int)p.Kind]++;
            var idx = new int[KindCount];
            for (int k = 0; k < KindCount; k++)
            {
                if (counts[k] == 0)
                    continue;
                var mm = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = PropMeshes.Get((PropKind)k),
                    InstanceCount = counts[k],
                };
                var mmi = new MultiMeshInstance3D { Multimesh = mm, CastShadow = ch.Lod <= 1 ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off };
                ch.PropsRoot.AddChild(mmi);
                ch.Multi[k] = mmi;
            }
            // Seeded from the world seed and chunk coordinates, so tones repeat identically each
            // time the chunk is rebuilt.
            var varRng = new Pcg(Pcg.Hash(Gen.Seed, ch.Cx * 3, ch.Cz * 7));
            for (int i = 0; i < b.Props.Length; i++)
            {
                var p = b.Props[i];
                int k = (int)p.Kind;
                // Slots are handed out per kind in prop order: kinds A, B, A get slots 0, 0, 1;
                // InstanceIndex keeps the mapping for SetDepleted.
                int slot = idx[k]++;
                ch.InstanceIndex[i] = slot;
                var mm = ch.Multi[k].Multimesh;
                mm.SetInstanceTransform(slot, PropTransform(p, _depleted.Contains(new NodeKey(ch.Cx, ch.Cz, i))));
                // gentle per-instance tone, deterministic and cosmetic only
                float t = varRng.Range(0.88f, 1.12f);
                mm.SetInstanceColor(slot, new Color(t, t * varRng.Range(0.95f, 1.05f), t, 1f));
            }
        }
        if (!collided)
            return;
        // One static body per solid prop; gatherable ones are registered so a hit can be traced back to its node.
        for (int i = 0; i < b.Props.Length; i++)
        {
            var p = b.Props[i];
            if (!p.Solid)
                continue;
            var (r, h) = PropMeshes.Collider(p.Kind);
            // Prop bodies use layer 2; SetDepleted restores exactly this value, so the two must
            // stay in step.
            var sb = new StaticBody3D { CollisionLayer = Layers.Props, CollisionMask = 0 };
            sb.AddChild(new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = r * p.Scale, Height = h * p.Scale },
                Position = new Vector3(0f, h * p.Scale * 0.5f, 0f),
            });
            if (p.Kind == PropKind.Cactus)
            {
                // Two boxes for the arms, turned with the prop's yaw.
                float sc = p.Scale;
                // Only cactus bodies are rotated, because their arm boxes are offset; the cylinder
                // is symmetric.
                sb.Rotation = new Vector3(0f, p.Yaw, 0f);
                sb.AddChild(new CollisionShape3D
                {
                    Shape = new BoxShape3D { Size = new Vector3(1f, 1.7f, 0.48f) * sc },
                    Position = new Vector3(0.76f, 2.35f, 0f) * sc,
                });
                sb.AddChild(new CollisionShape3D
                {
                    Shape = new BoxShape3D { Size = new Vector3(0.95f, 1.3f, 0.44f) * sc },
                    Position = new Vector3(-0.68f, 2.85f, 0f) * sc,
                });
            }
            sb.Position = p.Pos;
            // Trees get a separate crown body: cylinders given as (radius, bottom, top).
            (float r, float h0, float h1)[] parts = p.Kind switch
            {
                PropKind.Tree or PropKind.SnowTree => new[]
                {
                    (3.2f, 5f, 10f),
                    (1.6f, 10f, 15f),
                },
                PropKind.BroadTree => new[]
                {
                    (0.6f, 11f, 13f),
                    (6.4f, 12.5f, 17f),
                },
                PropKind.GiantTree => new[]
                {
                    (1.3f, 16f, 20f),
                    (4.5f, 16f, 30f),
                    (2.6f, 30f, 44f),
                },
                _ => System.Array.Empty<(float, float, float)>(),
            };
            if (parts.Length > 0)
            {
                // The crown is a child of the prop body and uses layer 128, which SetDepleted also
                // restores.
                var crown = new StaticBody3D { CollisionLayer = 128, CollisionMask = 0 };
                foreach (var (cr, h0, h1) in parts)
                    crown.AddChild(new CollisionShape3D
                    {
                        Shape = new CylinderShape3D { Radius = cr * p.Scale, Height = (h1 - h0) * p.Scale },
                        Position = new Vector3(0f, (h0 + h1) * 0.5f * p.Scale, 0f),
                    });
                if (_depleted.Contains(new NodeKey(ch.Cx, ch.Cz, i)))
                    crown.CollisionLayer = 0; // already gathered: no collision
                crown.Name = "Crown";
                // Added after every shape, so it is the last child, as SetDepleted relies on.
                sb.AddChild(crown);
            }
            var key = new NodeKey(ch.Cx, ch.Cz, i);
            if (_depleted.Contains(key))
                sb.CollisionLayer = 0; // already gathered: no collision
            ch.PropsRoot.AddChild(sb);
            ch.PropBodies[i] = sb;
            if (p.Gatherable)
                _bodyToNode[sb.GetInstanceId()] = (key, p);
        }
    }

    static Transform3D PropTransform(PropInstance p, bool depleted)
    {
        float s = depleted ? 0.001f : p.Scale; // shrunk away rather than culled, so regrowth reuses the same slot
        // The transform turns the prop by its yaw about the up axis, scales it, then places it at
        // its position.
        return new Transform3D(new Basis(Vector3.Up, p.Yaw).Scaled(new Vector3(s, s, s)), p.Pos);
    }

    void ClearProps(Chunk ch)
    {
        // Registry entries are removed before the bodies are freed, so TryGetNode never returns a
        // body that is about to be freed.
        for (int i = 0; i < ch.PropBodies.Length; i++)
            if (ch.PropBodies[i] != null)
                _bodyToNode.Remove(ch.PropBodies[i].GetInstanceId());
        ch.PropBodies = System.Array.Empty<StaticBody3D>();
        // Freeing the root also frees the MultiMesh instances and prop bodies under it.
        if (ch.PropsRoot != null)
            ch.PropsRoot.QueueFree();
        ch.PropsRoot = null;
        for (int k = 0; k < KindCount; k++)
            ch.Multi[k] = null;
    }

    void RemoveCollision(Chunk ch)
    {
        if (ch.Body != null) ch.Body.QueueFree();
        ch.Body = null;
        ch.HasCollision = false;
        // The array keeps its length, and freed entries become null, which SetDepleted and
        // ClearProps check for.
        for (int i = 0; i < ch.PropBodies.Length; i++)
        {
            var sb = ch.PropBodies[i];
            if (sb == null)
                continue;
            _bodyToNode.Remove(sb.GetInstanceId());
            sb.QueueFree();
            ch.PropBodies[i] = null;
        }
    }

    void Unload(Chunk ch)
    {
        ClearProps(ch);
        RemoveCollision(ch);
        if (ch.Mesh != null) ch.Mesh.QueueFree();
        ch.Mesh = null;
        ch.Lod = -1;
    }

    public bool TryGetNode(GodotObject collider, out NodeKey key, out PropInstance prop)
    {
        // Only gatherable, solid props on chunks that currently have collision can be found here.
        if (collider != null && _bodyToNode.TryGetValue(collider.GetInstanceId(), out var v))
        {
            key = v.key;
            prop = v.prop;
            return true;
        }
        key = default;
        prop = default;
        return false;
    }

    public bool IsDepleted(NodeKey key) => _depleted.Contains(key);

    public void SetDepleted(NodeKey key, bool depleted)
    {
        // The set is updated first, so the state holds even when the chunk is not loaded and is
        // applied on its next build.
        if (depleted) _depleted.Add(key); else _depleted.Remove(key);
        if (!_chunks.TryGetValue((key.Cx, key.Cz), out var ch) || key.Index < 0 || key.Index >= ch.Props.Length)
            return;
        var p = ch.Props[key.Index];
        // Null when the chunk is drawn without props or is headless; then only the collision
        // changes.
        var mmi = ch.Multi[(int)p.Kind];
        mmi?.Multimesh.SetInstanceTransform(ch.InstanceIndex[key.Index], PropTransform(p, depleted));
        if (key.Index < ch.PropBodies.Length && ch.PropBodies[key.Index] != null)
        {
            // The crown, when there is one, is the body's last child; both lose their layers while depleted.
            ch.PropBodies[key.Index].CollisionLayer = depleted ? 0u : Layers.Props;
            int last = ch.PropBodies[key.Index].GetChildCount() - 1;
            if (last >= 0 && ch.PropBodies[key.Index].GetChild(last) is StaticBody3D crown)
                crown.CollisionLayer = depleted ? 0u : 128u;
        }
    }

    /// <summary>Full respawn (debug): every depleted node comes back, loaded props are restored in place.</summary>
    public void ClearDepleted()
    {
        // Iterates over a copy, because SetDepleted removes entries from the set.
        foreach (var k in new List<NodeKey>(_depleted))
            SetDepleted(k, false);
    }

    /// <summary>Height collision has loaded under this point (spawn settling check).</summary>
    public bool HasCollisionAt(Vector3 p)
    {
        var (cx, cz) = TerrainGen.ChunkOf(p);
        // HasCollision becomes true only once Apply has attached the heightfield, not when the
        // build is first queued.
        return _chunks.TryGetValue((cx, cz), out var ch) && ch.HasCollision;
    }
}
