/*
 * Turns calls that place boxes, roofs, cylinders, domes, lamps, smoke, signs, doors and baked
 * props into one town node. Each primitive call emits flat-shaded triangles into per-material
 * vertex lists and, when solid, queues a collision shape. Every position passes through the
 * current `Frame`, which `Shifted` and `Unshift` push and pop. `Make` turns the accumulated lists
 * into a static body, one merged `ArrayMesh`, per-prop instances, labels, and then attaches
 * extras, lamps and smoke. A kit built with rendering off records only shapes, so the same build
 * code yields a collider-only town.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaNia
{
    public static partial class Towns
    {
        /// <summary>
        /// One town under construction. Primitives merge into one mesh;
        /// props, lamps, smoke and labels become nodes; every solid becomes a
        /// collider. A Render=false kit keeps only the colliders.
        /// </summary>
        private sealed partial class Kit
        {
            /// <summary>
            /// The flag is fixed for the kit's life; `Sub` passes it on, so a collider-only kit's
            /// children never render either.
            /// </summary>
            public Kit(bool render)
            {
                Render = render;
            }
            /// <summary>
            /// Vertex, normal and colour lists for one material kind, kept parallel: one entry per
            /// triangle corner in each.
            /// </summary>
            private sealed class Bucket { public List<Vector3> V = new(), N = new(); public List<Color> C = new(); }
            /// <summary>
            /// Static cache shared by every kit: one set of unit-sized vertex and index arrays per
            /// key, scaled per use by the transform given to `Emit`.
            /// </summary>
            private static readonly Dictionary<string, (Vector3[], int[])> _prims = new();
            private static (Vector3[], int[]) Prim(string key, Func<PrimitiveMesh> make)
            {
                // `make` runs only on a cache miss, so the first builder seen for a key fixes that
                // key's shape for the rest of the run.
                if (!_prims.TryGetValue(key, out var p))
                {
                    var arrays = make().GetMeshArrays();
                    // Typed out on the way in so Emit never casts a shared buffer.
                    _prims[key] = p = ((Vector3[])arrays[(int)Mesh.ArrayType.Vertex], (int[])arrays[(int)Mesh.ArrayType.Index]);
                }
                return p;
            }
            private void Emit((Vector3[] Verts, int[] Idx) prim, Transform3D xf, Color color, bool glow)
            {
                // Collider-only kits record no geometry; shapes are added by the callers, not
                // here.
                if (!Render) return;
                // The local transform is applied first, then the kit frame, so shifted builds land
                // in the parent's space.
                xf = Frame * xf;
                // Default target: glow lists for emissive parts, otherwise the plain lists that
                // `Make` draws with `PlankMaterial`.
                var v = glow ? GV : V; var n = glow ? GN : N; var c = glow ? GC : C;
                // When the atlas is on, each triangle is bucketed by the
                // material it will be drawn with.
                if (!glow && (Art.Available || Towns.Stylised))
                {
                    // `Pick` may rewrite `color` into the material tint, so every vertex below
                    // gets the adjusted value. Glow parts never reach here and keep their own
                    // lists.
                    var key = Pick(ref color);
                    if (!_buckets.TryGetValue(key, out var bucket)) _buckets[key] = bucket = new();
                    (v, n, c) = (bucket.V, bucket.N, bucket.C);
                }
                var (vv, ii) = prim;
                // Indices are read three at a time; each triangle is unrolled into three fresh
                // vertices, so no vertex is shared between faces.
                for (int t = 0; t < prim.Item2.Length; t += 3)
                {
                    var a = xf * vv[ii[t]];
                    var b = xf * vv[ii[t + 1]];
                    var d = xf * vv[ii[t + 2]];
                    // Flat normals: the low-poly town keeps its honest planes.
                    var face = (d - a).Cross(b - a);
                    // A zero-area triangle has no direction; it gets `Up` so normalising never
                    // divides by zero.
                    face = face.LengthSquared() < 1e-10f ? Vector3.Up : face.Normalized();
                    v.Add(a); v.Add(b); v.Add(d);
                    n.Add(face); n.Add(face); n.Add(face);
                    c.Add(color); c.Add(color); c.Add(color);
                }
            }
            /// <summary>
            /// World-space lamp records, turned into hidden lights by `Finish`.
            /// </summary>
            public readonly List<(Vector3 At, float Range, float Energy, Color Color)> Lights = new();
            public readonly List<(Vector3 At, float Size, bool Steam)> Smokes = new();
            public readonly List<Node3D> Extras = new();
            /// <summary>
            /// Saved frames, one per open `Shifted` call; each must be paired with `Unshift`.
            /// </summary>
            private readonly Stack<Transform3D> _shifts = new();
            public readonly List<Vector3> V = new(), N = new(), GV = new(), GN = new();
            public readonly List<Color> C = new(), GC = new();
            private readonly Dictionary<string, Bucket> _buckets = new();
            public readonly List<(Mesh Mesh, Transform3D At)> Props = new();
            public readonly List<(Shape3D Shape, Transform3D At)> Shapes = new();
            /// <summary>
            /// Current placement applied to every position and transform recorded by this kit; it
            /// starts as identity.
            /// </summary>
            public Transform3D Frame = Transform3D.Identity;
            /// <summary>
            /// Hinge transforms are stored already in kit space.
            /// </summary>
            public readonly List<(Transform3D Hinge, float W, float H, Color Color)> DoorSpecs = new();

            /// <summary>
            /// Draw distance of the detail props; the merged massing is drawn
            /// out to its own, longer range.
            /// </summary>
            public float PropRange = 140f;

            /// <summary>A lamp at a local position, warm by default.</summary>
            public void Light(Vector3 at, float range = 9f, float energy = 1.5f, Color? color = null)
                => Lights.Add((Frame * at, range, energy, color ?? new Color(1f, .72f, .38f)));
            /// <summary>A chimney's smoke, or steam, at a local position.</summary>
            public void Smoke(Vector3 at, float size = 1f, bool steam = false)
                => Smokes.Add((Frame * at, size, steam));
            /// <summary>
            /// A child kit inherits the render flag and `Look` but starts at the identity frame, so
            /// its parts are placed relative to where it is later attached.
            /// </summary>
            public Kit Sub() => new(Render) { Look = Look };
            /// <summary>
            /// The offset is multiplied on the right, so it moves along the current frame's axes.
            /// For example, a frame already rotated 90° about Y turns an offset of (1,0,0) into a
            /// world step along -Z.
            /// </summary>
            public Kit Shifted(Vector3 by) { _shifts.Push(Frame); Frame *= new Transform3D(Basis.Identity, by); return this; }
            /// <summary>
            /// Pops the frame saved by the matching `Shifted`; calling it with no shift open
            /// throws, because the stack is empty.
            /// </summary>
            public void Unshift() => Frame = _shifts.Pop();

            /// <summary>Bakes a sub-kit into its own node instead of the shared
            /// mesh, so it can be spun or swayed at runtime without re-merging.</summary>
            public Node3D Attach(Kit sub, Transform3D at, string name)
            {
                // Callers get null on collider-only kits and must check for it, as `Spin` and
                // `Sway` do.
                if (!Render) return null;
                // Clearing the shapes first means the node built below carries no static body, so
                // a rotating part never drags a collider with it.
                sub.Shapes.Clear();   // the solid belongs to whatever it touches
                var node = sub.Make(name);
                // The attach transform is taken in this kit's frame, so the node sits where the
                // parent's own parts would.
                node.Transform = Frame * at;
                // Parented to the town node later, in `Finish`, not here.
                Extras.Add(node);
                return node;
            }
            /// <summary>A sign: holds the position at call time in <c>Labels</c>,
            /// which <c>Make</c> emits as a <see cref="Label3D"/>.
            /// Yaw is relative to the current kit frame, so a facade bill keeps
            /// reading for someone standing in front of it.</summary>
            public readonly List<(string Text, Vector3 At, float Yaw, float Size, Color Color)> Labels = new();
            /// <summary>
            /// The current frame's yaw, read in YXZ order, is added, so a label on a rotated facade
            /// turns with the facade.
            /// </summary>
            public void Label(string text, Vector3 at, float yaw, float size, Color color)
                => Labels.Add((text, Frame * at, yaw + Frame.Basis.GetEuler(EulerOrder.Yxz).Y, size, color));
            /// <summary>Spins a sub-kit's node about a local axis, re-based on its
            /// rest orientation.</summary>
            public void Spin(Kit sub, Transform3D at, Vector3 axis, float speed, string name, bool wind = false, float phase = 0)
            {
                // Nothing is animated in a collider-only kit, because `Attach` returns null there.
                var node = Attach(sub, at, name);
                if (node == null) return;
                // The rest basis is stored so the runtime spin can be built on top of it rather
                // than accumulating on a changing basis.
                _spinRest[node] = node.Basis;
                // The axis is normalised here, so callers can pass any non-zero length.
                _spin.Add((node, axis.Normalized(), speed, phase, wind));
            }
            /// <summary>Tilts a sub-kit's node about a local axis by a sine.</summary>
            public void Sway(Kit sub, Transform3D at, Vector3 axis, float amp, float rate, string name, float phase = 0)
            {
                // Same pattern as `Spin`: attach the node, record its rest basis, then queue it
                // for the sine sway.
                var node = Attach(sub, at, name);
                if (node == null) return;
                _spinRest[node] = node.Basis;
                _swing.Add((node, axis.Normalized(), amp, rate, phase));
            }
            /// <summary>The whole model, every part of it, fitted by the bounds
            /// of all parts together so the parts keep their places.</summary>
            public void PropAll(string id, Vector3 at, float yaw, float size,
                                Vector3? solid = null, float sink = 0)
            {
                // The collider box is lifted by half its height, so its bottom rests at `at` and
                // it turns with the model's yaw.
                if (solid is { } s)
                    Shapes.Add((new BoxShape3D { Size = s },
                        Frame * new Transform3D(new Basis(Vector3.Up, yaw), at + new Vector3(0, s.Y * 0.5f, 0))));
                // The collider is queued before this check, so a kit without rendering or without
                // art still gets the solid.
                if (!Render || !Art.Available) return;
                var parts = Art.Model(id);
                if (parts.Count == 0) return;
                // The bounds of all parts are merged first, so a single fit covers the whole
                // model.
                var all = parts[0].Box;
                foreach (var p in parts) all = all.Merge(p.Box);
                // `Art.Grounded` returns a fitting function; it is applied once to the merged box,
                // and the result is reused for every part.
                var fit = Art.Grounded(size, sink)(all);
                foreach (var p in parts)
                {
                    // The cache key carries size and sink to two decimals, so the same model at a
                    // new scale or depth is baked separately.
                    var mesh = Art.Baked($"all_{id}_{p.Name}_{size:0.00}_{sink:0.00}",
                        id, "=" + p.Name, _ => fit);
                    if (mesh != null)
                        Props.Add((mesh, Frame * new Transform3D(new Basis(Vector3.Up, yaw), at)));
                }
            }

            /// <summary>
            /// Runs last in `Make`, after the body and meshes, and only when rendering.
            /// </summary>
            private void Finish(Node3D node)
            {
                if (!Render) return;
                // Attached sub-kit nodes are parented here, so they exist only once a town node
                // exists to hold them.
                foreach (var extra in Extras)
                    node.AddChild(extra);
                // Lamps start dark and hidden; their energy is kept for when they are lit.
                foreach (var (at, range, energy, color) in Lights)
                {
                    // The lamp is created at zero energy and hidden; the real energy is kept
                    // beside it in `_lamps` so it can be restored when lit.
                    var lamp = new OmniLight3D
                    {
                        Position = at, OmniRange = range,
                        LightEnergy = 0, LightColor = color, ShadowEnabled = false,
                        OmniAttenuation = 1.4f, Visible = false,
                        DistanceFadeEnabled = true, DistanceFadeBegin = 70, DistanceFadeLength = 25,
                        LightSpecular = .3f
                    };
                    node.AddChild(lamp);
                    _lamps.Add((lamp, energy));
                }
                // Each smoke record becomes its own `Puffs` node at its stored kit-space position.
                foreach (var (at, size, steam) in Smokes)
                    node.AddChild(Puffs(at, size, steam));
            }

            /// <summary>A dressing model baked once and reused — barrels, bales,
            /// lanterns, hull sections — at a position and yaw, with an optional
            /// solid box.</summary>
            public void Prop(string id, string part, Vector3 at, float yaw, float size,
                             Vector3? solid = null)
            {
                // Same collider rule as `PropAll`: a box lifted by half its height and turned with
                // the prop's yaw.
                if (solid is { } s)
                    Shapes.Add((new BoxShape3D { Size = s },
                        Frame * new Transform3D(new Basis(Vector3.Up, yaw), at + new Vector3(0, s.Y * 0.5f, 0))));
                if (!Render || !Art.Available) return;
                // The key includes the size to two decimals; the sink passed to `Art.Grounded` is
                // always zero here.
                var mesh = Art.Baked($"prop_{id}_{part}_{size:0.00}", id, part, Art.Grounded(size, 0));
                if (mesh != null)
                    Props.Add((mesh, Frame * new Transform3D(new Basis(Vector3.Up, yaw), at)));
            }

            /// <summary>Same hue and roughly the same brightness.</summary>
            private static bool Near(Color a, Color b)
            {
                // Each colour's brightest channel is its peak; dividing by it compares hue apart
                // from brightness.
                float pa = Mathf.Max(a.R, Mathf.Max(a.G, a.B));
                float pb = Mathf.Max(b.R, Mathf.Max(b.G, b.B));
                // Black or near-black colours have no usable hue and never match.
                if (pa < .001f || pb < .001f) return false;
                // Both hue and peak ratio must pass. For example, (.6,.3,.15) and (.5,.25,.125)
                // both normalise to (1,.5,.25) and have a peak ratio of 1.2, so they match; a
                // second peak of .4 gives 1.5 and fails.
                return Mathf.Abs(a.R / pa - b.R / pb) + Mathf.Abs(a.G / pa - b.G / pb) + Mathf.Abs(a.B / pa - b.B / pb) < .03f
                    && Mathf.Abs(pa / pb - 1f) < .25f;
            }

            /// <summary>Chooses the material kind for a palette colour and turns
            /// the colour into the tint that material is drawn with.</summary>
            private string Pick(ref Color c)
            {
                string kind;
                float peak = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
                // Order matters: `Force` wins outright, then roof, stone, and then the wood tests,
                // so a colour near `Look.Roof` is roof even when it is dark.
                if (Force != null) kind = Force;
                else if (Near(c, Look.Roof)) kind = Look.Snow ? "snow" : "roof";
                else if (Near(c, Look.Stone)) kind = "stone";
                else if (Near(c, Look.Trim) || Near(c, Look.Floor) || peak < .3f) kind = "wood";
                else if (c.R > .8f && c.G > .8f && c.B > .78f) kind = "paint";
                else kind = "siding";
                // In stylised mode the kind is still chosen, but the tint comes from `Vivid`
                // instead of the textured rules below.
                if (Stylised)
                {
                    c = Vivid(c);
                    return kind;
                }
                switch (kind)
                {
                    case "roof":
                    case "snow":
                    case "stone":
                    case "paint":
                    case "metal":
                        // These textures carry their own colour, so the vertex tint is neutral
                        // white.
                        c = Godot.Colors.White;
                        break;
                    case "wood":
                        // Hue is half-blended toward white, and brightness is scaled with
                        // clamping. Example: (.2,.1,.05) has peak .2, normalises to (1,.5,.25),
                        // blends to (1,.75,.625), and is scaled by clamp(.48) = .48, giving
                        // (.48,.36,.3).
                        c = new Color(1f, 1f, 1f).Lerp(c / Mathf.Max(peak, .001f), .5f) * Mathf.Clamp(peak * 2.4f, .45f, 1.1f);
                        break;
                    default:
                        // A lighter blend, clamped to a brighter range. Example: (.4,.6,.5) has
                        // peak .6, normalises to (.667,1,.833), blends to (.8,1,.9), and is scaled
                        // by 1.08.
                        c = new Color(1f, 1f, 1f).Lerp(c / Mathf.Max(peak, .001f), .6f) * Mathf.Clamp(peak * 1.8f, .8f, 1.25f);
                        break;
                }
                return kind;
            }

            /// <summary>
            /// Maps a kind chosen by `Pick` (the bucket key) to the material for that surface;
            /// `Make` calls it once per bucket.
            /// </summary>
            private static Material MaterialOf(string kind)
            {
                // Stylised mode folds the many kinds into a few shared materials; flags, beams and
                // water keep their own in both modes.
                if (Stylised)
                {
                    switch (kind)
                    {
                        case "flag": return FlagMaterial;
                        case "beam": return BeamMaterial;
                        case "water": return WaterMaterial;
                        case "roof":
                        case "tile":
                        case "terracotta":
                        case "shingle":
                        case "thatch":
                            return Painted(1);
                        case "stone":
                        case "brick":
                        case "masonry":
                        case "rubble":
                        case "cobble":
                            return Painted(2);
                        case "wood":
                        case "deck":
                        case "siding":
                            return PlankMaterial;
                        default:
                            return Painted(0);
                    }
                }
                // Unknown kinds, including `siding`, fall to the default texture.
                switch (kind)
                {
                    case "roof": return Art.Pbr("RoofingTiles003", 2.2f, false, 1f);
                    case "snow": return Art.Pbr("Snow006", 2.5f, false, 1f);
                    case "stone": return Art.Pbr("Rock030", 3f, false, 1f);
                    case "brick": return Art.Pbr("Bricks097", 1.6f, false, 1f);
                    case "paint": return Art.Pbr("WoodSiding009", 2.2f, false, 1f);
                    case "metal": return Art.Pbr("CorrugatedSteel005", 2f, false, 1f);
                    case "wood": return Art.Pbr("Wood080", 1.8f, true, 1.5f);
                    case "plaster": return Art.Pbr("Plaster003", 2.6f, true, 1.05f);
                    case "cobble": return Art.Pbr("PavingStones070", 2.4f, false, 1f);
                    case "thatch": return Art.Pbr("ThatchedRoof001A", 2.2f, true, 1.5f);
                    case "tile": return Art.Pbr("RoofingTiles007", 2.6f, false, 1f);
                    case "terracotta": return Art.Pbr("RoofingTiles014A", 2.4f, false, 1f);
                    case "deck": return Art.Pbr("Planks012", 2.2f, true, 2.2f);
                    case "rubble": return Art.Pbr("Bricks076C", 1.9f, false, 1.5f);
                    case "masonry": return Art.Pbr("Rocks011", 2.6f, true, 1.5f);
                    case "adobe": return Art.Pbr("Clay004", 3f, true, 1.2f);
                    case "cloth": return Art.Pbr("Fabric030", 0.7f, true, 1.6f);
                    case "rope": return Art.Pbr("Rope001", 0.4f, false, 1f);
                    case "iron": return Art.Pbr("Rust004", 1.4f, true, 0.75f);
                    case "shingle": return Art.Pbr("Wood049", 1.5f, true, 1.25f);
                    case "flag": return FlagMaterial;
                    case "beam": return BeamMaterial;
                    case "water": return WaterMaterial;
                    default: return Art.Pbr("WoodSiding013", 2.4f, true, 2.1f);
                }
            }

            /// <summary>A door hung at a local hinge position.</summary>
            public void Door(Vector3 hinge, float w, float h, Color color)
                => DoorSpecs.Add((Frame * new Transform3D(Basis.Identity, hinge), w, h, color));

            /// <summary>A box, solid unless told otherwise.</summary>
            public void Box(Vector3 at, Vector3 size, Color color, bool solid = true, float yaw = 0) => BoxUV(at, size, color, solid, yaw);

            /// <summary>A box turned by a whole basis before its yaw, e.g. a clock dial. The kit
            /// carries no UVs, so the texture scale uv is not used.</summary>
            public void BoxUV(Vector3 at, Vector3 size, Color color, bool solid = true, float yaw = 0, float uv = 0, Basis? turn = null)
            {
                // The unscaled transform is kept for the collider; only the render copy below is
                // scaled.
                var xf = new Transform3D((turn ?? Basis.Identity) * new Basis(Vector3.Up, yaw), at);
                // The cached box is unit-sized, so scaling by `size` gives exact dimensions.
                Emit(Prim("box", () => new BoxMesh { Size = Vector3.One }), xf.ScaledLocal(size), color, false);
                // The collider takes `size` on the shape itself, because physics shapes should not
                // be scaled through their transform.
                if (solid)
                    Shapes.Add((new BoxShape3D { Size = size }, Frame * xf));
            }
            /// <summary>A glowing box: window, lantern panel, or a bit of bunting,
            /// per the palette. Emissive, so the night doesn't swallow them.</summary>
            public void Glow(Vector3 at, Vector3 size, float yaw = 0)
                => Emit(Prim("box", () => new BoxMesh { Size = Vector3.One }),
                        new Transform3D(new Basis(Vector3.Up, yaw), at).ScaledLocal(size), Godot.Colors.White, true);

            /// <summary>
            /// A roof: a prism, end gables facing out. <c>turned</c> runs it the
            /// other way (ridge east-west). <c>offset</c> overlaps a cross roof.
            /// </summary>
            /// <param name="baseY">Eaves height — where the walls sit, relative to the kit's frame</param>
            public void Roof(float baseY, float w, float d, float rise, Color color, bool turned = false, Vector3? offset = null)
            {
                // A prism is centred on its height, so lifting it by half the rise puts its base
                // at the eaves.
                var at = (offset ?? Vector3.Zero) + new Vector3(0, baseY + rise * 0.5f, 0);
                // A quarter turn about Y runs the ridge the other way.
                var xf = new Transform3D(new Basis(Vector3.Up, turned ? MathF.PI / 2 : 0), at);
                // When turned, width and depth swap in the scale, because the local axes have
                // rotated with the basis.
                Emit(Prim("prism", () => new PrismMesh { Size = Vector3.One }),
                     xf.ScaledLocal(turned ? new Vector3(d, rise, w) : new Vector3(w, rise, d)), color, false);
                // And its collider: a ridge to walk. The box is 70% of the
                // width; body centre stays at eaves + rise*0.27.
                Shapes.Add((new BoxShape3D { Size = turned ? new Vector3(w, rise * 0.55f, d * 0.7f) : new Vector3(w * 0.7f, rise * 0.55f, d) },
                    Frame * new Transform3D(Basis.Identity, (offset ?? Vector3.Zero) + new Vector3(0, baseY + rise * 0.27f, 0))));
            }

            /// <summary>
            /// A cylinder or cone, tapered from <c>bottom</c> to <c>top</c>
            /// radius, optionally turned; its collider is a plain cylinder of
            /// the larger radius.
            /// </summary>
            public void Cyl(Vector3 at, float bottom, float top, float h, Color color,
                            bool solid = true, int sides = 12, bool glow = false,
                            Basis? turn = null)
            {
                // Per-shape key, baked once: the ratio is part of the key, so a
                // different taper is a different shape, not a different size.
                var key = $"cyl{sides}:{top / Mathf.Max(bottom, .001f):0.00}";
                // The cached cylinder has bottom radius 1 and top radius `ratio`; scaling by
                // `bottom` restores both real radii. The key rounds the ratio to two decimals, so
                // close tapers share the first one baked.
                var ratio = top / Mathf.Max(bottom, .001f);
                // `turn` applies to both mesh and collider, so a horizontal pipe stays solid along
                // its length.
                var xf = new Transform3D(turn ?? Basis.Identity, at);
                // Glow cylinders go to the emissive lists; the others are bucketed by material
                // like any part.
                Emit(Prim(key, () => new CylinderMesh
                {
                    BottomRadius = 1, TopRadius = ratio, Height = 1,
                    RadialSegments = sides, Rings = 1
                }), xf.ScaledLocal(new Vector3(bottom, h, bottom)), color, glow);
                // The collider uses the larger radius, so a cone's solid is a full cylinder around
                // it.
                if (solid)
                    Shapes.Add((new CylinderShape3D { Radius = Mathf.Max(bottom, top), Height = h },
                        Frame * xf));
            }
            /// <summary>A hemispherical cap, collider approximated by a short
            /// column inside it.</summary>
            public void Dome(Vector3 at, float r, Color color)
            {
                // A unit hemisphere scaled evenly by `r` keeps its round profile.
                Emit(Prim("dome", () => new SphereMesh
                {
                    Radius = 1, Height = 1, IsHemisphere = true, RadialSegments = 16, Rings = 6
                }), new Transform3D(Basis.Identity, at).ScaledLocal(new Vector3(r, r, r)), color, false);
                // The column runs from the dome's base up to 0.7r at 0.8 of its radius, staying
                // inside the curved surface.
                Shapes.Add((new CylinderShape3D { Radius = r * 0.8f, Height = r * 0.7f },
                    Frame * new Transform3D(Basis.Identity, at + new Vector3(0, r * 0.35f, 0))));
            }

            /// <summary>Builds this kit's node and adds it to the parent.</summary>
            public void AddTo(Node3D parent, string name)
                => parent.AddChild(Make(name));

            /// <summary>
            /// Builds the node in a fixed order: collider body, merged mesh, props, labels, then
            /// the extras, lamps and smoke from `Finish`.
            /// </summary>
            public Node3D Make(string name)
            {
                var node = new Node3D { Name = name };
                // A static body is made only when at least one shape was queued, so a purely
                // decorative kit has none.
                if (Shapes.Count > 0)
                {
                    var body = new StaticBody3D
                    {
                        CollisionLayer = Layers.Buildings,
                        CollisionMask = 0     // structure doesn't scan for bodies
                    };
                    foreach (var (shape, t) in Shapes)
                        body.AddChild(new CollisionShape3D { Shape = shape, Transform = t });
                    node.AddChild(body);
                }
                // Even when rendering is on, the mesh block is skipped when nothing visible was
                // recorded.
                if (Render && (V.Count > 0 || _buckets.Count > 0 || GV.Count > 0 || Props.Count > 0 || Labels.Count > 0))
                {
                    var mesh = new ArrayMesh();
                    // The plain lists fill only when neither atlas nor stylised mode was on during
                    // `Emit`.
                    if (V.Count > 0)
                        Surface(mesh, V, N, C, PlankMaterial);
                    foreach (var (key, b) in _buckets)
                    {
                        var mat = MaterialOf(key);
                        // Plank-textured buckets keep the default 0.5 UV scale; others use 1, so
                        // their textures repeat once per world unit.
                        Surface(mesh, b.V, b.N, b.C, mat, mat == PlankMaterial ? .5f : 1f);
                    }
                    if (GV.Count > 0) Surface(mesh, GV, GN, GC, GlowMaterial);
                    // The merged mesh is culled at `DrawRange` with a hard cut-off, because its
                    // fade mode is disabled.
                    if (mesh.GetSurfaceCount() > 0)
                        node.AddChild(new MeshInstance3D
                        {
                            Mesh = mesh,
                            VisibilityRangeEnd = DrawRange,
                            VisibilityRangeEndMargin = 40,
                            VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled
                        });
                    // Each prop is its own instance so the distance cull applies
                    // per object.
                    foreach (var (m, t) in Props)
                        node.AddChild(new MeshInstance3D { Mesh = m, Transform = t,
                            VisibilityRangeEnd = PropRange, VisibilityRangeEndMargin = 10 });
                    // Pixel size is the requested size divided by 64 at a 64-pixel font, so the
                    // text's nominal height is `size` world units.
                    foreach (var (text, at, yaw, size, color) in Labels)
                        node.AddChild(new Label3D
                        {
                            Font = SignFont, Text = text, Position = at,
                            Rotation = new Vector3(0, yaw, 0), PixelSize = size / 64f,
                            FontSize = 64, Modulate = color,
                            OutlineSize = 0, Shaded = false, DoubleSided = false,
                            VisibilityRangeEnd = 160, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps
                        });
                }
                // Runs after the labels, so lamps, smoke and extras end up as later children of
                // the node.
                Finish(node);
                return node;
            }

            /// <summary>
            /// Turns one set of parallel lists into a surface; `s` scales world positions into
            /// texture coordinates.
            /// </summary>
            private static void Surface(ArrayMesh mesh, List<Vector3> v, List<Vector3> n,
                                        List<Color> c, Material material, float s = .5f)
            {
                var verts = v.ToArray();
                var normals = n.ToArray();
                // Planar UVs on each face's dominant axis, in world units scaled by s.
                var uvs = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    var p = verts[i];
                    var q = normals[i];
                    float au = Mathf.Abs(q.X), av = Mathf.Abs(q.Y), aw = Mathf.Abs(q.Z);
                    // The largest normal component picks the projection, with ties going to Y and
                    // then X. For example, an up-facing vertex at (4,2,6) with s .5 gets UV (2,3).
                    uvs[i] = av >= au && av >= aw ? new Vector2(p.X * s, p.Z * s)
                           : au >= aw ? new Vector2(p.Z * s, p.Y * s)
                           : new Vector2(p.X * s, p.Y * s);
                }
                var uv = new Godot.Collections.Array();
                // The standard mesh array slot count; the unset slots stay empty.
                uv.Resize(13);
                uv[0] = verts;
                uv[1] = normals;
                uv[2] = PropMeshes.BoxTangents(normals);
                uv[3] = c.ToArray();
                uv[4] = uvs;
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, uv);
                // The new surface is always the last, so its index is the count minus one.
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
            }
        }
    }
}
