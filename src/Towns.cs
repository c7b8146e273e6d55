/*
 * Door machinery and the building parts of the town kits. AddDoor hangs each door under a node at
 * its hinge and gives it a collider and, when rendered, a boarded leaf, then stores a DoorRec in
 * the shared Doors table under its id. SetDoor turns the collider and switches its collision layer
 * at once, while AnimateDoors, called repeatedly, eases only the visible leaf toward the same
 * angle using the time since its last call. StyleOf and MatOf choose a kind of town's palette and
 * a wall's material name. The other helpers draw props, framing, log courses, shutters, window
 * boxes, lamps, signs and awnings into a Kit, most of them by wrapping primitives in a k.As call
 * that names the material.
 */
using System;
using Godot;

namespace ZaltaNia;

/// <summary>
/// The towns, built by kind.
/// </summary>
public static partial class Towns
{
    /// <summary>How far an open door's leaf stands turned, in radians.</summary>
    public const float DoorSwing = -1.75f;

    /// <summary>
    /// Millisecond tick of the last AnimateDoors call. It starts at zero, so the first call sees a
    /// huge gap, which the 0.1 s cap absorbs.
    /// </summary>
    private static ulong _doorTick;
    private static ShaderMaterial _flag;
    static StandardMaterial3D _water, _beam, _glow, _plank;
    static ParticleProcessMaterial _smokeMove, _steamMove;
    static QuadMesh _smokePuff;
    const float DrawRange = 900;
    static Font _signFont;
    static Node3D _root;

    /// <summary>
    /// Opens or shuts door id at once. The collider snaps to its angle, and any leaf catches up
    /// later through AnimateDoors.
    /// </summary>
    public static void SetDoor(int id, bool open)
    {
        // Ids with no record, and records whose body has been freed, are ignored rather than
        // raising an error.
        if (!Doors.TryGetValue(id, out DoorRec d) || !GodotObject.IsInstanceValid(d.Body)) return;
        d.Open = open;
        d.Body.Rotation = new Vector3(0, open ? DoorSwing : 0, 0);
        // Layer 16 while open and 8 while shut, the same 8 AddDoor starts with, so a query on
        // layer 8 only finds closed doors.
        d.Body.CollisionLayer = open ? 16u : 8u;
        // A door built without render has no leaf for AnimateDoors to move, so its recorded angle
        // jumps straight to the target to stay consistent.
        if (d.Leaf == null) d.Angle = open ? DoorSwing : 0;
    }

    /// <summary>A door hung on a hinge: a collider that marks itself town_door with its id, and, when it is
    /// rendered, a boarded leaf with strap hinges and a pull on each face. Its record goes into the shared
    /// table under its id.</summary>
    static void AddDoor(Node3D group, int id, Transform3D hinge,
        float w, float h, Color color, Look look, bool render)
    {
        // Collider and leaf are both children of this node, so turning either about its own origin
        // swings it around the hinge.
        Node3D kit = new() { Name = "Door" + id, Transform = hinge };
        StaticBody3D d = new() { CollisionLayer = Layers.Buildings, CollisionMask = 0 };
        d.SetMeta("town_door", id);
        // The box is centred at half the width and height, so its edge lies on the hinge axis; a
        // 1.2 by 2.2 door is centred at (0.6, 1.1).
        d.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(w, h, 0.16f) },
            Position = new Vector3(w * 0.5f, h * 0.5f, 0)
        });
        kit.AddChild(d);
        // Pos keeps the hinge position. Leaf stays null unless the door is rendered below.
        DoorRec rec = new() { Id = id, Body = d, Pos = hinge.Origin };

        // Unrendered doors get only the collider.
        if (render)
        {
            Kit t = new(true) { Look = look };
            t.As("wood", () =>
            {
                // Boards about thirty centimetres wide, at least three of them.
                int boards = Mathf.Max(3, Mathf.RoundToInt(w / 0.30f));
                float bw = w / boards;
                for (int i = 0; i < boards; i++)
                {
                    // cx is the middle of board i measured from the hinge edge.
                    float cx = (i + 0.5f) * bw;
                    // Crowned: the middle boards stand a little taller than those at the edges.
                    float end = 1 - Mathf.Pow(Mathf.Abs(cx / w - 0.5f) * 2, 2.2f);
                    float top = h - 0.14f + 0.12f * end;
                    // (i*37 + id) % 5 gives 0..4, so each board's shade lies between 0.92 and 1.08
                    // of the colour and shifts from door to door.
                    float tint = 0.92f + 0.16f * ((i * 37 + id) % 5) / 4;
                    // Each board stands 0.02 off the ground and is narrowed by 0.012 so a seam
                    // shows between neighbours.
                    t.Box(new Vector3(cx, top * 0.5f + 0.02f, 0), new Vector3(bw - 0.012f, top, 0.075f),
                        new Color(color.R * tint, color.G * tint, color.B * tint, 1), false, 0);
                }
            });
            t.As("iron", () =>
            {
                // The two strap hinges, and a pull on each face.
                Color ring = new(0.16f, 0.15f, 0.16f, 1);
                // Straps at 0.42 m and h - 0.62 m, each reaching 72% of the width out from the
                // hinge.
                foreach (float y in new[] { 0.42f, h - 0.62f })
                    t.Box(new Vector3(w * 0.36f, y, 0), new Vector3(w * 0.72f, 0.09f, 0.10f), ring, false, 0);
                // One pull per face, 0.2 m in from the free edge at 48% of the height, each
                // running from half the face depth out to the face.
                foreach (float z in new[] { -0.075f, 0.075f })
                    t.Pole(new Vector3(w - 0.2f, h * 0.48f, z * 0.5f), new Vector3(w - 0.2f, h * 0.48f, z),
                           0.07f, ring, 8, false);
            });
            rec.Leaf = t.Make("Leaf");
            kit.AddChild(rec.Leaf);
        }

        group.AddChild(kit);
        // Assigning by index replaces any record already stored under this id.
        Doors[id] = rec;
    }

    /// <summary>
    /// Eases every rendered leaf toward its door's open or shut angle. It must be called every
    /// frame for leaves to move.
    /// </summary>
    static void AnimateDoors()
    {
        ulong tick = Time.GetTicksMsec();
        // The step is capped at 0.1 s, so a long pause between calls cannot throw a leaf past the
        // easing: a 16 ms frame gives dt = 0.016.
        float dt = Mathf.Min((tick - _doorTick) * 0.001f, 0.1f);
        _doorTick = tick;
        foreach (DoorRec door in Doors.Values)
        {
            // Speed is 0.9 + 4.2 × remaining angle in rad/s. A door just opened, 1.75 rad from its
            // target, moves at about 8.25 rad/s and slows toward 0.9 rad/s as it arrives.
            float target = door.Open ? DoorSwing : 0;
            // Skips doors without a leaf, leaves already within 0.0005 rad of the target, and
            // leaves that have been freed.
            if (door.Leaf == null || Mathf.Abs(door.Angle - target) < 0.0005f || !GodotObject.IsInstanceValid(door.Leaf)) continue;
            // Quick while far from where it is going, slowing as it settles.
            door.Angle = Mathf.MoveToward(door.Angle, target,
                dt * (0.9f + 4.2f * Mathf.Abs(target - door.Angle)));
            // Only the leaf turns here, because SetDoor has already turned the collider.
            door.Leaf.Rotation = new Vector3(0, door.Angle, 0);
        }
    }

    /// <summary>The walls, roofs and palettes of each kind of town.</summary>
    static Style StyleOf(TownKind kind) => kind switch
    {
        // Cold Fell: stone and board under snow, steep roofs, few cloths.
        TownKind.North => new()
        {
            Ground = new[] { Wall.Stone, Wall.Board, Wall.Board }, Upper = new[] { Wall.Board },
            Roofs = new[] { "snow" },
            Tints = new Color[] { new(0.56f, 0.17f, 0.13f, 1), new(0.76f, 0.57f, 0.24f, 1), new(0.32f, 0.42f, 0.5f, 1),
                      new(0.86f, 0.86f, 0.83f, 1), new(0.22f, 0.34f, 0.28f, 1), new(0.62f, 0.24f, 0.16f, 1),
                      new(0.44f, 0.5f, 0.56f, 1) },
            Beam = new(0.9f, 0.9f, 0.87f, 1), Stone = new(0.5f, 0.51f, 0.54f, 1),
            Pitch = 1.1f, Over = 0.38f, Jetty = 0, Cloths = new Color[] { new(0.2f, 0.3f, 0.46f, 1), new(0.88f, 0.88f, 0.86f, 1), new(0.6f, 0.16f, 0.13f, 1) }
        },
        // Summit Hall: log and board above, shallow snow roofs with the widest eaves and the deepest jetty.
        TownKind.Summit => new()
        {
            Ground = new Wall[1], Upper = new[] { Wall.Log, Wall.Board },
            Roofs = new[] { "snow" },
            Tints = new Color[] { new(0.36f, 0.25f, 0.16f, 1), new(0.42f, 0.3f, 0.2f, 1), new(0.3f, 0.21f, 0.14f, 1) },
            Beam = new(0.22f, 0.15f, 0.1f, 1), Stone = new(0.58f, 0.58f, 0.6f, 1),
            Pitch = 0.5f, Over = 1.1f, Jetty = 0.5f, MaxTall = 2, Cloths = new Color[] { new(0.75f, 0.2f, 0.16f, 1), new(0.9f, 0.76f, 0.2f, 1), new(0.2f, 0.42f, 0.62f, 1), new(0.2f, 0.5f, 0.3f, 1), new(0.9f, 0.9f, 0.88f, 1) }
        },
        // Ashgate: baked walls, terracotta, flat roofs.
        TownKind.Desert => new()
        {
            Ground = new[] { Wall.Adobe, Wall.Adobe, Wall.Board }, Upper = new[] { Wall.Adobe },
            Roofs = new[] { "terracotta" },
            RoofPaint = new Color[] { new(0.8f, 0.36f, 0.18f, 1), new(0.12f, 0.5f, 0.52f, 1), new(0.7f, 0.24f, 0.16f, 1) },
            Tints = new Color[] { new(0.84f, 0.67f, 0.48f, 1), new(0.78f, 0.57f, 0.4f, 1), new(0.88f, 0.76f, 0.6f, 1),
                      new(0.72f, 0.5f, 0.36f, 1), new(0.9f, 0.82f, 0.68f, 1) },
            Beam = new(0.34f, 0.22f, 0.14f, 1), Stone = new(0.7f, 0.6f, 0.48f, 1),
            Pitch = 0.42f, Over = 0.3f, Jetty = 0, MaxTall = 2, Flat = true,
            Cloths = new Color[] { new(0.78f, 0.36f, 0.16f, 1), new(0.86f, 0.78f, 0.6f, 1), new(0.3f, 0.5f, 0.52f, 1), new(0.7f, 0.2f, 0.16f, 1) }
        },
        // Lake Ural: plank and plaster walls under steep thatch, and the houses stand on stilts.
        TownKind.Lake => new()
        {
            Ground = new[] { Wall.Board }, Upper = new[] { Wall.Board, Wall.Plaster },
            Roofs = new[] { "thatch" },
            RoofPaint = new Color[] { new(0.86f, 0.66f, 0.24f, 1), new(0.12f, 0.44f, 0.5f, 1), new(0.8f, 0.52f, 0.18f, 1), new(0.44f, 0.22f, 0.5f, 1) },
            Tints = new Color[] { new(0.3f, 0.36f, 0.3f, 1), new(0.36f, 0.3f, 0.24f, 1), new(0.27f, 0.33f, 0.37f, 1), new(0.44f, 0.36f, 0.27f, 1), new(0.8f, 0.76f, 0.64f, 1) },
            Beam = new(0.17f, 0.14f, 0.12f, 1), Stone = new(0.42f, 0.44f, 0.42f, 1),
            Pitch = 1.3f, Over = 0.6f, Jetty = 0.25f, MaxTall = 2, Stilts = true,
            RoofTint = new(0.8f, 0.76f, 0.6f, 1),
            Cloths = new Color[] { new(0.8f, 0.3f, 0.2f, 1), new(0.9f, 0.7f, 0.3f, 1), new(0.86f, 0.84f, 0.76f, 1) }
        },
        // The old capital: rubble, stone and plaster below, timber frame above; tile, thatch and terracotta.
        _ => new()
        {
            Ground = new[] { Wall.Rubble, Wall.Stone, Wall.Plaster, Wall.Rubble },
            Upper = new[] { Wall.Frame, Wall.Frame, Wall.Plaster },
            Roofs = new[] { "tile", "tile", "thatch", "terracotta" },
            Tints = new Color[] { new(0.93f, 0.88f, 0.76f, 1), new(0.9f, 0.83f, 0.68f, 1), new(0.87f, 0.8f, 0.7f, 1),
                      new(0.94f, 0.91f, 0.85f, 1), new(0.86f, 0.74f, 0.6f, 1), new(0.8f, 0.82f, 0.74f, 1) },
            Cloths = new Color[] { new(0.62f, 0.16f, 0.13f, 1), new(0.87f, 0.82f, 0.68f, 1), new(0.2f, 0.36f, 0.26f, 1),
                       new(0.2f, 0.28f, 0.48f, 1), new(0.82f, 0.62f, 0.2f, 1) }
        }
    };

    /// <summary>The material each kind of wall is drawn in.</summary>
    static string MatOf(Wall wall) => wall switch
    {
        Wall.Stone => "masonry",
        Wall.Rubble => "rubble",
        Wall.Plaster => "plaster",
        Wall.Frame => "plaster", // the panels; the timber frame goes over it
        Wall.Adobe => "adobe",
        Wall.Log => "wood",
        _ => "siding"
    };

    /// <summary>A crate, a barrel stack, a sack, a basket and the like, placed as a kit prop. Without art a
    /// plain box stands in, and the larger things get a collider of their size.</summary>
    static void Thing(Kit k, string what, Vector3 at, float yaw, Look look)
    {
        // Only the six kinds listed have a known size. Every other name gets null and so never
        // gets a collider.
        Godot.Vector3? size = what switch
        {
            "barrel" => new(0.56f, 0.9f, 0.56f),
            "barrels" => new(1.5f, 1.0f, 1.1f),
            "crate" => new(0.7f, 0.6f, 0.7f),
            "bench" => new(1.4f, 0.45f, 0.45f),
            "table" => new(1.4f, 0.55f, 0.7f),
            "picnic" => new(1.7f, 0.7f, 1.5f),
            _ => (Godot.Vector3?)null
        };
        // Without art, sized kinds get a box collider and every kind except the lamp gets a plain
        // box in the floor colour.
        if (!Art.Available)
        {
            // The collider is lifted by half its height so it rests on at, turned by yaw, and
            // placed through the kit's Frame.
            if (size is { } s) k.Shapes.Add((new BoxShape3D { Size = s }, k.Frame * new Transform3D(new Basis(Vector3.Up, yaw), at + new Vector3(0, s.Y * 0.5f, 0))));
            if (what != "lamp")
            {
                // Unsized things such as a sack or a jug fall back to a 0.4 × 0.5 × 0.4 box.
                Vector3 p = size ?? new(0.4f, 0.5f, 0.4f);
                k.Box(at + new Vector3(0, p.Y * 0.5f, 0), p, look.Floor * 0.9f, false, yaw);
            }
            return;
        }
        // With art, each kind loads its asset by name, and unknown names add nothing. The sized
        // kinds pass the same sizes as the fallback collider.
        switch (what)
        {
            case "barrel": k.Prop("wine_barrel_01", "=wine_barrel_01", at, yaw, 0.9f, new Godot.Vector3(0.56f, 0.9f, 0.56f)); break;
            case "barrels": k.PropAll("wooden_barrels_01", at, yaw, 1.9f, new Godot.Vector3(1.5f, 1, 1.1f)); break;
            // Which crate model appears depends on whether yaw exceeds 3 rad.
            case "crate": k.Prop(yaw > 3 ? "wooden_crate_01" : "wooden_crate_02", "", at, yaw, 0.78f, new Godot.Vector3(0.7f, 0.6f, 0.7f)); break;
            case "sack": k.Prop("cement_bag", "", at, yaw, 0.72f); break;
            case "basket": k.Prop("wicker_basket_01", "", at, yaw, 0.55f); break;
            case "bench": k.Prop("painted_wooden_bench", "", at, yaw, 1.5f, new Godot.Vector3(1.4f, 0.45f, 0.45f)); break;
            case "pot": k.Prop("planter_pot_clay", "", at, yaw, 0.5f); break;
            case "vase": k.Prop("ceramic_vase_01", "", at, yaw, 0.62f); break;
            case "jug": k.Prop("jug_01", "", at, yaw, 0.44f); break;
            case "ladder": k.Prop("wooden_ladder", "", at, yaw, 2.6f); break;
            case "buoy": k.Prop("lifebuoy", "", at, yaw, 0.72f); break;
            case "stool": k.Prop("wooden_stool_01", "", at, yaw, 0.5f); break;
            case "table": k.Prop("WoodenTable_01", "", at, yaw, 1.6f, new Godot.Vector3(1.4f, 0.55f, 0.7f)); break;
            case "picnic": k.PropAll("wooden_picnic_table", at, yaw, 1.9f, new Godot.Vector3(1.7f, 0.7f, 1.5f)); break;
            case "bucket": k.Prop("wooden_bucket_02", "", at, yaw, 0.38f); break;
            case "lamp": k.Prop("wooden_lantern_01", "", at, yaw, 0.42f); break;
        }
    }

    /// <summary>The timber frame over a front: a sill and a head beam, a post at every bay, and braces from
    /// the end posts.</summary>
    static void Timbers(Kit k, Vector3 a, Vector3 b, float h, Vector3 outward, Color beam, Pcg rng, bool braces = true)
    {
        // Every timber is pushed 3.5 cm along outward so it sits proud of the wall face.
        Vector3 off = outward * 0.035f, up = new Vector3(0, h, 0);
        float len = (b - a).Length();
        k.As("wood", () =>
        {
            // A sill and a head beam, and a post at every bay of about a metre and a half.
            k.Beam(a + off + new Vector3(0, 0.085f, 0), b + off + new Vector3(0, 0.085f, 0), 0.09f, 0.17f, beam, false);
            // The head beam is lowered by the same half-height so its top meets h.
            k.Beam(a + off + up - new Vector3(0, 0.085f, 0), b + off + up - new Vector3(0, 0.085f, 0), 0.09f, 0.17f, beam, false);
            // Bays are about 1.55 m and at least one. A 6 m front gives round(3.87) = 4 bays, and
            // so five posts.
            int bays = Mathf.Max(1, Mathf.RoundToInt(len / 1.55f));
            for (int i = 0; i <= bays; i++)
            {
                Vector3 c = a.Lerp(b, (float)i / bays) + off;
                k.Beam(c, c + up, 0.17f, 0.09f, beam, false);
            }
            // Fronts with one bay, or with braces turned off, stop after the posts.
            if (!braces || bays < 2) return;
            // Braced from each end post, and on longer fronts sometimes crossed in the middle bay.
            Vector3 bay = (b - a) / bays;
            // Each end brace runs from the foot of an end post up to 94% of the height on the next
            // post in.
            k.Beam(a + off + new Vector3(0, 0.1f, 0), a + off + bay + up * 0.94f, 0.136f, 0.085f, beam, false);
            k.Beam(b + off + new Vector3(0, 0.1f, 0), b + off - bay + up * 0.94f, 0.136f, 0.085f, beam, false);
            // The rng is only drawn here when braces are on and there are four or more bays, so
            // the framing changes how many values later users of rng receive.
            if (bays >= 4 && rng.NextF() < 0.6f)
            {
                // Integer halving: 4 bays cross the third bay, and so do 5 bays.
                Vector3 mid = a + bay * (bays / 2) + off;
                k.Beam(mid + new Vector3(0, 0.1f, 0), mid + bay + up * 0.94f, 0.136f, 0.085f, beam, false);
                k.Beam(mid + bay + new Vector3(0, 0.1f, 0), mid + up * 0.94f, 0.136f, 0.085f, beam, false);
            }
        });
    }

    /// <summary>Log walls: courses laid on all four sides, the end walls raised half a course so the corners
    /// cross and the logs jut past each other.</summary>
    static void Logs(Kit k, float w, float d, float y, float h, Vector3 centre, Color color)
    {
        k.As("wood", () =>
        {
            // At least three courses of about 0.3 m. A 2.4 m wall gives 8 courses, each log of
            // radius r = 0.15.
            int courses = Mathf.Max(3, Mathf.RoundToInt(h / 0.3f));
            float r = h / courses * 0.5f;
            for (int c = 0; c < courses; c++)
            {
                // Course centres at y + r, y + 3r, y + 5r and so on, so the logs stack without
                // gaps.
                float rr = y + r + c * 2 * r;
                // (c*7) % 5 cycles through 0..4, giving shades from 0.9 to 1.06 of the colour.
                Color tint = color * (0.9f + 0.2f * ((c * 7) % 5) / 5f);
                // The long walls overrun each end by 0.3 m, and the radius of 1.05 r makes stacked
                // logs overlap slightly.
                k.Pole(centre + new Vector3(-w * 0.5f - 0.3f, rr, -d * 0.5f), centre + new Vector3(w * 0.5f + 0.3f, rr, -d * 0.5f), r * 1.05f, tint, 7, false);
                k.Pole(centre + new Vector3(-w * 0.5f - 0.3f, rr, d * 0.5f), centre + new Vector3(w * 0.5f + 0.3f, rr, d * 0.5f), r * 1.05f, tint, 7, false);
                // The end walls sit r higher, half a course, so they rest between the long-wall
                // logs at the corners.
                k.Pole(centre + new Vector3(-w * 0.5f, rr + r, -d * 0.5f - 0.3f), centre + new Vector3(-w * 0.5f, rr + r, d * 0.5f + 0.3f), r * 1.05f, tint, 7, false);
                k.Pole(centre + new Vector3(w * 0.5f, rr + r, -d * 0.5f - 0.3f), centre + new Vector3(w * 0.5f, rr + r, d * 0.5f + 0.3f), r * 1.05f, tint, 7, false);
            }
        });
    }

    /// <summary>A pair of shutters standing open beside a window, each turned slightly away from the wall.</summary>
    static void Shutters(Kit k, Vector3 at, float w, float h, Color color)
    {
        k.As("siding", () =>
        {
            // Each leaf is 0.42 m wide, centred 0.3 m beyond the window edge, and turned 0.12 rad
            // the opposite way to its partner.
            k.Box(at + new Vector3(-w * 0.5f - 0.3f, 0, -0.05f), new Vector3(0.42f, h + 0.1f, 0.05f), color, false, 0.12f);
            k.Box(at + new Vector3(w * 0.5f + 0.3f, 0, -0.05f), new Vector3(0.42f, h + 0.1f, 0.05f), color, false, -0.12f);
        });
    }

    /// <summary>A wooden window box flowering along a sill.</summary>
    static void FlowerBox(Kit k, Vector3 at, float w, Pcg rng, Color wood)
    {
        // The lamp bracket, sign arm and this box all reach toward negative z from the wall point
        // they are given.
        k.As("wood", () =>
        {
            // The box is a trough of boarding — a shallow one, so the window above stays nearly all glass.
            k.Box(at + new Vector3(0, 0, -0.14f), new Vector3(w + 0.1f, 0.18f, 0.24f), wood, false, 0);
        });
        k.As("cloth", () =>
        {
            // A row of stems, two crossed leaves each with a flower on top; most share one colour.
            Color bloom = Blooms[rng.Range(0, Blooms.Length)];
            // Stems every 0.17 m from 0.1 m inside the left end to 0.05 m inside the right. A 0.8
            // m sill gets stems at -0.3, -0.13, 0.04 and 0.21.
            Color green = new(0.2f, 0.42f, 0.16f, 1);
            for (float x = -w * 0.5f + 0.1f; x <= w * 0.5f - 0.05f; x += 0.17f)
            {
                // Each stem gets its own height of 0.12–0.26 m and its own depth lean, drawn from
                // rng.
                float ch = rng.Range(0.12f, 0.26f), lean = rng.Range(-0.08f, 0.02f);
                Vector3 root = at + new Vector3(x, 0.09f, -0.14f + lean);
                // Two leaf triangles, one spread across x and one across z, meet at the stem top.
                k.Tri(root + new Vector3(-0.09f, 0, 0), root + new Vector3(0.09f, 0, 0), root + new Vector3(0, ch, lean), green, true);
                k.Tri(root + new Vector3(0, 0, -0.08f), root + new Vector3(0, 0, 0.08f), root + new Vector3(0.02f, ch, lean), green, true);
                // Eight flowers in ten take the box's shared colour. The rest draw again, so rng
                // consumption varies with these rolls.
                k.Box(root + new Vector3(0, ch, lean), new Vector3(0.09f, 0.08f, 0.09f), rng.NextF() < 0.8f ? bloom : Blooms[rng.Range(0, Blooms.Length)], false, 0);
            }
        });
    }

    /// <summary>A wall lamp on a bracket, with a light of its own unless told otherwise.</summary>
    static void WallLamp(Kit k, Vector3 at, Look look, bool light = true)
    {
        // The bracket reaches 0.42 m from the wall, and the lantern hangs under its far end.
        Color iron = new(0.16f, 0.16f, 0.17f, 1);
        k.As("iron", () =>
        {
            // A bracket and a stay, and the lantern's base, cap and top.
            k.Beam(at, at + new Vector3(0, 0, -0.42f), 0.04f, 0.04f, iron, false);
            // The diagonal stay runs from 0.3 m below the wall point out to the bracket at 0.3 m.
            k.Beam(at + new Vector3(0, -0.3f, 0), at + new Vector3(0, 0, -0.3f), 0.03f, 0.03f, iron, false);
            k.Box(at + new Vector3(0, -0.1f, -0.42f), new Vector3(0.2f, 0.03f, 0.2f), iron, false, 0);
            k.Box(at + new Vector3(0, -0.42f, -0.42f), new Vector3(0.18f, 0.03f, 0.18f), iron, false, 0);
            k.Cyl(at + new Vector3(0, -0.05f, -0.42f), 0.12f, 0.02f, 0.1f, iron, false, 4);
        });
        // The glowing body sits between the base at -0.42 m and the cap at -0.1 m.
        k.Glow(at + new Vector3(0, -0.26f, -0.42f), new Vector3(0.13f, 0.28f, 0.13f), 0);
        // The light is placed 0.18 m further out than the lantern, away from the wall.
        if (light) k.Light(at + new Vector3(0, -0.26f, -0.6f), 8.5f, 1.4f);
    }

    /// <summary>A wooden sign swinging on an iron bracket, its words painted on both faces, one word to a
    /// line and at most three lines.</summary>
    static void HangingSign(Kit k, Vector3 at, string text, Look look, Pcg rng, Color? board = null)
    {
        // Boards default to a pale colour when none is given.
        Color iron = new(0.15f, 0.15f, 0.16f, 1), color = board ?? new Color(0.86f, 0.8f, 0.64f, 1);
        k.As("iron", () =>
        {
            // Arm 1.25 m long, with a stay rising 0.45 m to the wall and meeting the arm at 0.9 m.
            k.Beam(at, at + new Vector3(0, 0, -1.25f), 0.05f, 0.05f, iron, false);
            k.Beam(at + new Vector3(0, 0.45f, 0), at + new Vector3(0, 0, -0.9f), 0.035f, 0.035f, iron, false);
        });
        // Everything on the sub-kit swings together. Its coordinates are relative to the pivot
        // given to Sway below.
        Kit sub = k.Sub();
        // Force is switched before each group of pieces and cleared once the board is done.
        sub.Force = "iron";
        // Two short chains at z ±0.32 drop 0.16 m from the pivot to the board.
        sub.Beam(new Vector3(0, 0, -0.32f), new Vector3(0, -0.16f, -0.32f), 0.02f, 0.02f, iron, false);
        sub.Beam(new Vector3(0, 0, 0.32f), new Vector3(0, -0.16f, 0.32f), 0.02f, 0.02f, iron, false);
        sub.Force = "wood";
        // A trim frame, and the painted board set inside it.
        sub.Box(new Vector3(0, -0.5f, 0), new Vector3(0.06f, 0.68f, 0.94f), look.Trim, false, 0);
        sub.Force = "paint";
        // The paint board is thicker than the trim frame (0.075 against 0.06), so it stands just
        // proud of the trim on both faces.
        sub.Box(new Vector3(0, -0.5f, 0), new Vector3(0.075f, 0.56f, 0.82f), color, false, 0);
        sub.Force = null;
        // Words are split on single spaces, and only the first three are drawn.
        string[] lines = text.Split(' ');
        // The length includes spaces: text over nine characters gets the smaller 0.15 lettering.
        float size = text.Length > 9 ? 0.15f : 0.2f;
        Color ink = new(0.15f, 0.1f, 0.07f, 1);
        for (int i = 0; i < lines.Length && i < 3; i++)
        {
            // Lines are spaced 0.2 apart around the board centre at -0.5. One word sits at -0.5,
            // two at -0.4 and -0.6, and three at -0.3, -0.5 and -0.7.
            float dy = -0.5f + (lines.Length - 1) * 0.1f - i * 0.2f;
            // Labels stand 0.045 out, just past the paint face at 0.0375, and are turned a quarter
            // turn each way so one reads from each side.
            sub.Label(lines[i], new Vector3(-0.045f, dy, 0), Mathf.Pi * 0.5f, size, ink);
            sub.Label(lines[i], new Vector3(0.045f, dy, 0), -Mathf.Pi * 0.5f, size, ink);
        }
        // The pivot is 0.78 m out along the arm. Two rng draws vary the last numeric arguments
        // from sign to sign.
        k.Sway(sub, new Transform3D(Basis.Identity, at + new Vector3(0, -0.03f, -0.78f)), Vector3.Back, 0.11f,
               rng.Range(1.3f, 1.9f), "Sign", rng.Range(0f, 6f));
    }

    /// <summary>A striped cloth awning from a wall out to a pair of posts.</summary>
    static void Awning(Kit k, float x0, float x1, float z, float y, float depth, Color one, Color two, Look look)
    {
        // A pitched awning: the cloth slopes down and away from the wall.
        Vector3 a = new(x0, y, z), b = new(x1, y, z), c = new(x1, y - 0.5f, z - depth), d = new(x0, y - 0.5f, z - depth);
        // Stripes of about 0.45 m, at least four: a 3 m awning gets round(6.67) = 7 bands.
        int bands = Mathf.Max(4, Mathf.RoundToInt((x1 - x0) / 0.45f));
        // The cloth drops 0.5 m between the wall and its front edge.
        k.Cloth(a, b, c, d, one, two, bands);
        // The flounce hangs a little below the slope.
        k.Cloth(d, c, c + new Vector3(0, -0.22f, 0), d + new Vector3(0, -0.22f, 0), one, two, bands);
        k.As("wood", () =>
        {
            // A trim rail runs along the front edge where the cloth and flounce meet.
            k.Beam(d, c, 0.05f, 0.05f, look.Trim, false);
            // Posts rise from y = 0 in kit space to the front edge, each set 5 cm in from its
            // corner.
            k.Beam(new Vector3(x0 + 0.05f, 0, z - depth + 0.05f), new Vector3(x0 + 0.05f, y - 0.5f, z - depth + 0.05f), 0.07f, 0.07f, look.Trim, false);
            k.Beam(new Vector3(x1 - 0.05f, 0, z - depth + 0.05f), new Vector3(x1 - 0.05f, y - 0.5f, z - depth + 0.05f), 0.07f, 0.07f, look.Trim, false);
        });
    }
}
