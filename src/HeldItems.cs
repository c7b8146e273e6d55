/*
 * Builds the first-person model of the held item and moves it every frame. Frame runs each frame
 * and rebuilds only when the item to show changes or its node has been freed. A rebuild parents a
 * Build result plus an Arm under the camera's view root. The static fields carry the swing, bob
 * and draw-in animation from frame to frame. Build prefers a bow model, then a baked tool mesh,
 * and otherwise merges boxes and cylinders into one ArrayMesh through BoxR and Cyl. Guns, bows and
 * empty hands get no model here, and all but guns hand over to the swim and rein arms.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// First-person held items: a model of what's in the hand, from baked art meshes where available,
/// otherwise simple shapes composed from boxes and cylinders in the world's own blocky style, held by a small arm.
/// </summary>
public static class HeldItems
{
    /// <summary>Held items with their own first-person meshes. Guns and empty hands stay bare.</summary>
    public static bool Has(ItemId id) => id != ItemId.None && GunDef.Of(id) == null; // bows have their own look—see BuildModel(BowDef)

    /// <summary>
    /// Root "HeldItem" node holding the item and arm; null whenever nothing is shown.
    /// </summary>
    private static Node3D _vm;
    /// <summary>
    /// Item that _vm was built for, compared each frame to decide whether to rebuild.
    /// </summary>
    private static ItemId _shown = ItemId.None;
    /// <summary>
    /// _swing runs from 1 to 0 over 0.38 s per attack, _bob is the bob phase in radians, _amp is
    /// the bob strength from 0 to 1, and _draw runs from 1 to 0 in 0.25 s after a rebuild.
    /// </summary>
    private static float _swing, _bob, _amp, _draw;

    /// <summary>
    /// Returns a new node tree each call, which the caller must add to the scene or free.
    /// </summary>
    public static Node3D Build(ItemId id)
    {
        var bow = BowDef.Of(id);
        if (bow != null) return Bows.BuildModel(bow);

        var mesh = new ArrayMesh();
        var wood = new Color(0.50f, 0.34f, 0.20f);
        var metal = new Color(0.62f, 0.64f, 0.68f);
        var iron = new Color(0.25f, 0.26f, 0.28f);

        // Starter tools from baked art meshes.
        Mesh toolMesh = id switch
        {
            ItemId.Hatchet => Art.Baked("tool_axe", "wooden_axe", "",
                _ => new Transform3D(new Basis(Vector3.Up, Mathf.Pi), new Vector3(0f, 0.12f, 0f))),
            ItemId.Pickaxe => Art.Baked("tool_pick", "picke_dirty_01", "",
                _ => new Transform3D(new Basis(Vector3.Up, Mathf.Pi / 2f).Scaled(new Vector3(0.72f, 0.72f, 0.72f)), new Vector3(0f, 0.14f, 0f))),
            ItemId.Hammer => Art.Baked("tool_hammer", "wooden_hammer_01", "",
                _ => new Transform3D(new Basis(Vector3.Up, Mathf.Pi / 2f).Scaled(new Vector3(1.7f, 1.7f, 1.7f)), new Vector3(0f, 0.13f, 0f))),
            _ => null
        };
        // Any non-null baked mesh wins, and a null one falls through to the primitive shapes
        // below.
        if (toolMesh != null)
        {
            var faithful = new Node3D { Name = "Item" + id };
            faithful.AddChild(new MeshInstance3D { Mesh = toolMesh });
            return faithful;
        }

        // Every part appends into the one mesh, so each fallback item ends up as a single
        // MeshInstance3D.
        switch (id)
        {
            case ItemId.Hatchet:
                Cyl(ref mesh, new Vector3(0f, 0.16f, 0f), 0.019f, 0.016f, 0.50f, wood, null, PropMeshes.BarkMaterial);
                BoxR(ref mesh, new Vector3(0f, 0.36f, -0.045f), new Vector3(0.03f, 0.10f, 0.10f), iron);
                BoxR(ref mesh, new Vector3(0f, 0.36f, -0.115f), new Vector3(0.014f, 0.15f, 0.06f), metal);
                break;

            case ItemId.Pickaxe: // fallback only
                Cyl(ref mesh, new Vector3(0f, 0.20f, 0f), 0.020f, 0.017f, 0.60f, wood, null, PropMeshes.BarkMaterial);
                BoxR(ref mesh, new Vector3(0f, 0.48f, 0f), new Vector3(0.04f, 0.05f, 0.09f), iron);
                // The two spikes are tilted about X by π/2 − 0.22 and π/2 + 0.22, so they lean
                // opposite ways from the head.
                Cyl(ref mesh, new Vector3(0f, 0.47f, -0.17f), 0.006f, 0.020f, 0.27f, metal, new Vector3(1.3507963f, 0f, 0f), null, 6);
                Cyl(ref mesh, new Vector3(0f, 0.47f, 0.17f), 0.020f, 0.006f, 0.27f, metal, new Vector3(1.7907964f, 0f, 0f), null, 6);
                break;

            case ItemId.Hammer:
                Cyl(ref mesh, new Vector3(0f, 0.12f, 0f), 0.018f, 0.016f, 0.40f, wood, null, PropMeshes.BarkMaterial);
                BoxR(ref mesh, new Vector3(0f, 0.31f, 0f), new Vector3(0.07f, 0.075f, 0.17f), new Color(0.8f, 0.62f, 0.24f));
                BoxR(ref mesh, new Vector3(0f, 0.31f, -0.09f), new Vector3(0.078f, 0.083f, 0.012f), iron);
                BoxR(ref mesh, new Vector3(0f, 0.31f, 0.09f), new Vector3(0.078f, 0.083f, 0.012f), iron);
                break;

            case ItemId.Wood:
                // Rotated π/2 about X, the log lies along Z: 0.36 long centred at z −0.02, so it
                // spans −0.20 to 0.16, and the thin end-grain discs sit just past each end.
                Cyl(ref mesh, new Vector3(0f, 0.06f, -0.02f), 0.06f, 0.055f, 0.36f, new Color(0.38f, 0.26f, 0.15f), new Vector3(Mathf.Pi / 2f, 0f, 0f), PropMeshes.BarkMaterial, 9);
                Cyl(ref mesh, new Vector3(0f, 0.06f, -0.201f), 0.052f, 0.052f, 0.004f, new Color(0.78f, 0.62f, 0.40f), new Vector3(Mathf.Pi / 2f, 0f, 0f), null, 9);
                Cyl(ref mesh, new Vector3(0f, 0.06f, 0.161f), 0.056f, 0.056f, 0.004f, new Color(0.78f, 0.62f, 0.40f), new Vector3(Mathf.Pi / 2f, 0f, 0f), null, 9);
                break;

            case ItemId.Stone:
            case ItemId.MetalOre:
                var rock = id == ItemId.Stone ? new Color(0.52f, 0.52f, 0.54f) : new Color(0.40f, 0.37f, 0.36f);
                // Stone and ore share one squashed, tilted, seven-segment sphere; ore only adds
                // three turned copper-coloured nuggets on top.
                PropMeshes.Append(mesh, new SphereMesh { Radius = 0.075f, Height = 0.15f, RadialSegments = 7, Rings = 4 },
                    new Transform3D(Basis.FromEuler(new Vector3(0.3f, 0.5f, 0.2f)).Scaled(new Vector3(1.15f, 0.8f, 0.95f)),
                        new Vector3(0f, 0.07f, -0.02f)),
                    rock, PropMeshes.RockMaterial);
                if (id == ItemId.MetalOre)
                {
                    BoxR(ref mesh, new Vector3(0.03f, 0.105f, -0.05f), new Vector3(0.035f, 0.03f, 0.035f), new Color(0.82f, 0.50f, 0.24f), new Vector3(0.4f, 0.6f, 0.2f));
                    BoxR(ref mesh, new Vector3(-0.04f, 0.09f, 0f), new Vector3(0.03f, 0.035f, 0.03f), new Color(0.86f, 0.56f, 0.28f), new Vector3(0.2f, 0.1f, 0.5f));
                    BoxR(ref mesh, new Vector3(0.01f, 0.06f, -0.09f), new Vector3(0.03f, 0.028f, 0.02f), new Color(0.80f, 0.48f, 0.22f), new Vector3(0.1f, 0.9f, 0.3f));
                }
                break;

            case ItemId.Ammo: // loose rounds in a webbed pouch
                BoxR(ref mesh, new Vector3(0f, 0.045f, -0.02f), new Vector3(0.10f, 0.07f, 0.14f), new Color(0.3f, 0.36f, 0.24f));
                BoxR(ref mesh, new Vector3(0f, 0.082f, -0.02f), new Vector3(0.104f, 0.008f, 0.144f), new Color(0.2f, 0.24f, 0.16f));
                // Four rounds at x = −0.03, −0.01, 0.01 and 0.03, centred on the pouch, stand
                // upright since the turn is default (zero).
                for (int i = 0; i < 4; i++)
                    Cyl(ref mesh, new Vector3(-0.03f + i * 0.02f, 0.105f, -0.02f), 0.007f, 0.004f, 0.04f, new Color(0.84f, 0.66f, 0.26f), default, null, 6);
                break;

            // Any other item is a 0.1 box whose centre at y 0.05 puts its base on the origin.
            default:
                BoxR(ref mesh, new Vector3(0f, 0.05f, 0f), new Vector3(0.10f, 0.10f, 0.10f), new Color(0.6f, 0.5f, 0.4f));
                break;
        }
        var node = new Node3D { Name = "Item" + id };
        node.AddChild(new MeshInstance3D { Mesh = mesh });
        return node;
    }

    /// <summary>Arm: shoulder ball, a sleeve of segments, a leather forearm and a
    /// gauntleted hand, in local units ready for the camera-framed offset.</summary>
    private static Node3D Arm()
    {
        var arm = new Node3D { Name = "Arm" };
        // Every arm part is built through here, so all of them are shadowless and share the same
        // transform form.
        void Add(PrimitiveMesh shape, Vector3 at, Vector3 turn, Vector3 scale, StandardMaterial3D m)
        {
            shape.Material = m;
            arm.AddChild(new MeshInstance3D
            {
                Mesh = shape,
                Transform = new Transform3D(Basis.FromEuler(turn).Scaled(scale), at),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }

        var mat = new StandardMaterial3D { AlbedoColor = new Color(0.11f, 0.09f, 0.075f), Roughness = 0.55f, MetallicSpecular = 0.5f };
        var skin = Art.Available
            ? Art.Pbr("Snow006", 0.25f)
            : new StandardMaterial3D { AlbedoColor = new Color(0.20f, 0.23f, 0.19f), Roughness = 0.95f };
        // Duplicate gives the arm its own material, so the colour and the threefold UV tiling set
        // next apply only to it.
        if (Art.Available) // a detail grain, never a second colour: any hue here reads as a wrong texture
        {
            skin = (StandardMaterial3D)skin.Duplicate();
            skin.AlbedoColor = new Color(0.20f, 0.24f, 0.20f);
            skin.Uv1Scale = new Vector3(3f, 3f, 3f);
        }

        Add(new SphereMesh { Radius = 0.05f, Height = 0.10f, RadialSegments = 20, Rings = 12 }, new Vector3(0.004f, 0.012f, 0.004f), Vector3.Zero, new Vector3(0.88f, 1.22f, 1.02f), mat);
        // Four sleeve segments step down 0.026 apart from y 0.05, each turned π/2 about Z to lie
        // crosswise.
        for (int i = 0; i < 4; i++)
            Add(new CapsuleMesh { Radius = 0.0135f, Height = 0.062f, RadialSegments = 12, Rings = 6 }, new Vector3(0.002f, 0.05f - i * 0.026f, -0.04f), new Vector3(0f, 0f, Mathf.Pi / 2f), Vector3.One, mat);
        Add(new CapsuleMesh { Radius = 0.015f, Height = 0.07f, RadialSegments = 12, Rings = 6 }, new Vector3(-0.024f, 0.05f, -0.024f), new Vector3(1.2f, 0f, 0.5f), Vector3.One, mat);
        Add(new CapsuleMesh { Radius = 0.041f, Height = 0.10f, RadialSegments = 16, Rings = 6 }, new Vector3(0.012f, -0.036f, 0.045f), new Vector3(-0.95f, 0f, -0.25f), Vector3.One, mat);
        Add(new CapsuleMesh { Radius = 0.05f, Height = 0.50f, RadialSegments = 18, Rings = 6 }, new Vector3(0.072f, -0.19f, 0.25f), new Vector3(-0.95f, 0f, -0.25f), Vector3.One, skin);
        return arm;
    }

    /// <summary>
    /// Call once per frame; dt drives every easing, and playing gates attack input only.
    /// </summary>
    public static void Frame(Camera3D cam, Player p, ItemId held, bool playing, float dt)
    {
        FpArms.Hide(); // swim/rein limbs get their own turn below
        // Has is also true for bows, so they are filtered out here: show stays None for bows, guns
        // and empty hands.
        var show = Has(held) && BowDef.Of(held) == null ? held : ItemId.None;
        // Rebuilds when the item changes, or when the old node was freed elsewhere, such as with a
        // freed parent.
        if (show != _shown || _vm != null && !GodotObject.IsInstanceValid(_vm))
        {
            if (_vm != null && GodotObject.IsInstanceValid(_vm)) _vm.QueueFree();
            _vm = null;
            _shown = show;
            if (show != ItemId.None)
            {
                _vm = new Node3D { Name = "HeldItem" };
                _vm.AddChild(Build(show));
                _vm.AddChild(Arm()); // the hand that holds it
                // This also catches the item meshes, including baked tools, not just the arm
                // parts.
                foreach (var n in _vm.FindChildren("*", "MeshInstance3D", true, false))
                    ((MeshInstance3D)n).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                FpArms.ViewRoot(cam).AddChild(_vm);
                // Starting at 1 drops the model by 0.40 and pushes it back by 0.10, easing out as
                // _draw² falls.
                _draw = 1f;
                _swing = 0f;
            }
        }
        if (_vm == null)
        {
            // With no model, only non-gun items fall back to the swim and rein arms; guns skip
            // both.
            if (GunDef.Of(held) == null) { FpArms.Swim(cam, p, dt); FpArms.Reins(cam, p, dt); }
            return;
        }

        // The model lives under whichever node holds the view right now.
        if (_vm.GetParent() != FpArms.ViewRoot(cam))
        {
            // The view root can change between frames, so the model is moved to follow it.
            _vm.GetParent()?.RemoveChild(_vm);
            FpArms.ViewRoot(cam).AddChild(_vm);
        }
        // Still animated while hidden, so no motion jumps when it reappears.
        _vm.Visible = !cam.TopLevel && !p.LookingBack;
        // A new swing starts only in the last 0.05 of the old one (about 0.019 s); earlier clicks
        // are ignored.
        if (playing && Input.IsActionJustPressed("primary") && _swing <= 0.05f) _swing = 1f;
        _swing = Mathf.MoveToward(_swing, 0f, dt / 0.38f);
        _draw = Mathf.MoveToward(_draw, 0f, dt * 4f);

        var v = p.State.Vel;
        float run = new Vector2(v.X, v.Z).Length();
        bool moving = run > 0.6f && p.State.Has(MoveFlags.OnFloor);
        // Speed 7.9 gives full amplitude, and speed 1 clamps up to 0.3; the value fades at 5 per
        // second when the player stops or leaves the floor.
        _amp = Mathf.MoveToward(_amp, moving ? Mathf.Clamp(run / 7.9f, 0.3f, 1f) : 0f, dt * 5f);
        // The bob quickens with speed: at run 5 the phase advances 5.5 + 4.5 = 10 rad/s.
        if (moving) _bob += dt * (5.5f + run * 0.9f);

        bool tool = _shown == ItemId.Hatchet || _shown == ItemId.Pickaxe || _shown == ItemId.Hammer;
        // The stroke peaks at 1 mid-swing (_swing 0.5) and is 0 at both ends; the factor forces an
        // exact zero at rest.
        float stroke = Mathf.Sin((1f - _swing) * Mathf.Pi) * (_swing > 0f ? 1f : 0f);
        // Tools sit 0.02 lower than other items.
        var rest = new Vector3(0.30f, tool ? -0.32f : -0.30f, -0.50f);
        // The horizontal cos of the phase against the vertical sin of twice it traces a
        // figure-eight; with no bob, swing or draw, a tool sits at (0.30, −0.32, −0.50).
        var at = rest
            + new Vector3(Mathf.Cos(_bob) * 0.012f, Mathf.Sin(_bob * 2f) * 0.014f, 0f) * _amp
            + new Vector3(-0.10f, 0.03f, -0.14f) * stroke
            + new Vector3(0f, -0.40f, 0.10f) * (_draw * _draw);
        _vm.Position = at;
        // At the stroke peak a tool pitches down an extra 1.25 rad, while other items dip only
        // 0.5.
        _vm.Rotation = tool
            ? new Vector3(-0.35f - 1.25f * stroke, 0.25f, -0.2f)
            : new Vector3(0.10f - 0.50f * stroke, 0.30f, -0.1f);

        // When the inline arm holds the item, the built-in arm hides.
        bool inline = _vm.Visible && FpArms.ShowItem(cam, p, _vm, tool);
        // ShowItem runs only when the model is visible; if it holds the item, the built-in arm is
        // hidden.
        if (_vm.GetNodeOrNull<Node3D>("Arm") is Node3D old) old.Visible = !inline;
    }

    /// <summary>
    /// A box centred at `at`, with an optional Euler turn, defaulting to the terrain material.
    /// </summary>
    private static void BoxR(ref ArrayMesh mesh, Vector3 at, Vector3 size, Color c, Vector3? turn = null, Material m = null)
        => PropMeshes.Append(mesh, new BoxMesh { Size = size }, new Transform3D(Basis.FromEuler(turn ?? Vector3.Zero), at), c, m ?? PropMeshes.TerrainMaterial);

    /// <summary>
    /// A one-ring cylinder tapering from bottom to top radius, centred at `at`, with 8 sides unless
    /// told otherwise.
    /// </summary>
    private static void Cyl(ref ArrayMesh mesh, Vector3 at, float bottom, float top, float h, Color c, Vector3? turn = null, Material m = null, int sides = 8)
        => PropMeshes.Append(mesh, new CylinderMesh { BottomRadius = bottom, TopRadius = top, Height = h, RadialSegments = sides, Rings = 1 },
            new Transform3D(Basis.FromEuler(turn ?? Vector3.Zero), at), c, m ?? PropMeshes.TerrainMaterial);
}
