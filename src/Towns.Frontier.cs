/*
 * Builds frontier-town scenery in the local space of a Kit: a town gate, a watermill with its race
 * and pond, log piles, lean-to roofs, a smithy and hay bales. Each method places parts relative to
 * k.Frame and picks variants from town.Kind and the Style flags. Parts that move are built in a
 * sub-kit from k.Sub() around their own origin, then handed to Sway or Spin with a pivot
 * transform. Colliders are added to k.Shapes with k.Frame already applied. All randomness comes
 * from the shared Pcg, so changing the order of calls changes every later random draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ZaltaNia;

public static partial class Towns
{
    /// <summary>
    /// Builds a gate whose opening is w wide and centred on x = 0, so the posts or piers stand at
    /// ±w/2.
    /// </summary>
    static void Gate(Kit k, Town town, Look look, Style st, Pcg rng, float w)
    {
        float half = w * .5f;
        // Name board on ropes over the way.
        string name = town.Name.ToUpperInvariant();
        Color ink = new(.15f, .1f, .07f, 1f), board = new(.86f, .8f, .64f, 1f);

        // Desert, Lake and Summit towns get the timber gate and North towns get masonry; every
        // other kind falls through to rubble.
        string gstyle = town.Kind == TownKind.Desert || town.Kind == TownKind.Lake || town.Kind == TownKind.Summit ? "wood" : (town.Kind == TownKind.North ? "masonry" : "rubble");
        if (gstyle == "wood")
        {
            // Summit gates stand taller, at 6.2 instead of 5.6, to make room for the red beam
            // above the crossbar.
            float h = town.Kind == TownKind.Summit ? 6.2f : 5.6f;
            k.As("wood", () =>
            {
                // Mirrored for s = -1 and s = 1. Each brace runs from 1.6 below the post top to
                // 1.5 inward at 0.2 below the top.
                foreach (float s in new[] { -1f, 1f })
                {
                    k.Pole(new Vector3(s * half, 0, 0), new Vector3(s * half, h, 0), .22f, look.Trim, 9, true, .85f);
                    k.Beam(new Vector3(s * half, h - 1.6f, 0), new Vector3(s * (half - 1.5f), h - .2f, 0), .14f, .14f, look.Trim, false);
                }
                k.Pole(new Vector3(-half - .9f, h - .15f, 0), new Vector3(half + .9f, h - .15f, 0), .18f, look.Trim, 9, false, 1f);
                if (town.Kind == TownKind.Summit) k.Beam(new Vector3(-half - 1.3f, h + .5f, 0), new Vector3(half + 1.3f, h + .5f, 0), .5f, .2f, new Color(.62f, .16f, .12f), false);
            });
            // The board is built in a sub-kit whose origin is the top of the ropes. With that
            // origin placed at h - 0.35, the board centre sits at h - 0.97, under the crossbar at
            // h - 0.15.
            var ks = k.Sub(); ks.Force = "wood";
            // The board width grows 0.42 per letter but is capped at w - 1.6. With w = 6, "FORT"
            // gives min(4.4, 2.68) = 2.68, while a 12-letter name is held to 4.4.
            ks.Box(new Vector3(0, -.62f, 0), new Vector3(Mathf.Min(w - 1.6f, 1f + name.Length * .42f), .9f, .08f), board, false, 0);
            ks.Force = "rope";
            ks.Beam(new Vector3(-1.2f, 0, 0), new Vector3(-1.2f, -.2f, 0), .03f, .03f, Rope, false);
            ks.Beam(new Vector3(1.2f, 0, 0), new Vector3(1.2f, -.2f, 0), .03f, .03f, Rope, false);
            // Force is cleared before the labels are added, so they do not carry the rope value
            // set for the ropes.
            ks.Force = null;
            // Two labels sit 0.05 either side of the 0.08-thick board, one turned by π, so the
            // name reads from both directions.
            ks.Label(name, new Vector3(0, -.62f, -.05f), MathF.PI, .48f, ink);
            ks.Label(name, new Vector3(0, -.62f, .05f), 0, .48f, ink);
            // The board swings about the x axis, so it rocks toward and away along z, hanging from
            // a pivot just under the crossbar.
            k.Sway(ks, new Transform3D(Basis.Identity, new Vector3(0, h - .35f, 0)), Vector3.Right, .05f, 1.2f, "Name");
            // Desert gates add a small painted block with two raised arms above the crossbar.
            if (town.Kind == TownKind.Desert)
                k.As("paint", () =>
                {
                    k.Box(new Vector3(0, h + .22f, -.1f), new Vector3(.3f, .36f, .26f), new Color(.9f, .87f, .78f), false);
                    k.Beam(new Vector3(-.12f, h + .34f, -.1f), new Vector3(-.62f, h + .62f, -.1f), .07f, .07f, new Color(.9f, .87f, .78f), false);
                    k.Beam(new Vector3(.12f, h + .34f, -.1f), new Vector3(.62f, h + .62f, -.1f), .07f, .07f, new Color(.9f, .87f, .78f), false);
                });
            foreach (float s in new[] { -1f, 1f })
            {
                // The lamps sit 0.45 inside each post, with the light 0.2 below the glow.
                k.Glow(new Vector3(s * (half - .45f), h - 1.2f, 0), new Vector3(.2f, .32f, .2f)); k.Light(new Vector3(s * (half - .45f), h - 1.4f, 0), 11f, 1.6f);
            }
            if (town.Kind == TownKind.Summit)
            {
                // Bunting runs from each post top outward 7 units and down to 1.2, angled 2 units
                // toward +z.
                k.Bunting(new Vector3(-half, h - .6f, .1f), new Vector3(-half - 7f, 1.2f, 2f), st.Cloths);
                k.Bunting(new Vector3(half, h - .6f, .1f), new Vector3(half + 7f, 1.2f, 2f), st.Cloths);
            }
            // Returning here keeps the timber gate from also building the stone gate below.
            return;
        }
        {
            // The stone gate uses piers pw wide and ph tall. toneg repeats the North→masonry, else
            // rubble choice made for gstyle.
            float ph = 6.4f, pw = 2.6f; string toneg = town.Kind == TownKind.North ? "masonry" : "rubble"; k.As(toneg, () =>
            {
                // Each pier is centred pw/2 past the opening edge, so its inner face lines up with
                // the opening. A wider, darker plinth sits at its foot.
                foreach (float s in new[] { -1f, 1f }) { k.Box(new Vector3(s * (half + pw * .5f), ph * .5f, 0), new Vector3(pw, ph, 3f), st.Stone); k.Box(new Vector3(s * (half + pw * .5f), .4f, 0), new Vector3(pw + .3f, .8f, 3.3f), st.Stone * .9f, false); }
                k.Box(new Vector3(0, ph - .9f, 0), new Vector3(w, 1.8f, 2.2f), st.Stone);         // lintel block
                // The arch spans w - 0.6, and its height value subtracts half that span from the
                // space below the lintel (ph - 1.8). With w = 6 the span is 5.4 and the height 6.4
                // - 1.8 - 2.7 + 0.1 = 2.0.
                k.Arch(new Vector3(0, 0, -1.05f), w - .6f, ph - 1.8f - (w - .6f) * .5f + .1f, .5f, .6f, st.Stone * 1.08f);
                k.Arch(new Vector3(0, 0, 1.05f), w - .6f, ph - 1.8f - (w - .6f) * .5f + .1f, .5f, .6f, st.Stone * 1.08f);
                // Merlons are set every 1.1 along both faces (z = ±1.3), from 0.4 inside the left
                // pier's outer edge to 0.3 inside the right pier's.
                for (float d = -half - pw + .4f; d <= half + pw - .3f; d += 1.1f) { k.Box(new Vector3(d, ph + .35f, -1.3f), new Vector3(.6f, .7f, .4f), st.Stone, false); k.Box(new Vector3(d, ph + .35f, 1.3f), new Vector3(.6f, .7f, .4f), st.Stone, false); }
            });
            foreach (float s in new[] { -1f, 1f })
            {
                float x = s * (half + pw * .5f);
                // Four corner posts, 2 tall, on each pier carry the small roof.
                k.As("wood", () => { foreach ((float px, float pz) in new[] { (-1f, -1.2f), (1f, -1.2f), (-1f, 1.2f), (1f, 1.2f) }) k.Beam(new Vector3(x + px, ph, pz), new Vector3(x + px, ph + 2f, pz), .14f, .14f, look.Trim, false); });
                {
                    // Hip takes no position, so the frame is shifted to the pier for the call and
                    // then restored. Without the restore, every later part would be offset by x.
                    var m = k.Frame;
                    k.Frame = k.Frame * new Transform3D(Basis.Identity, new Vector3(x, 0, 0));
                    // The roof sits on the post tops at ph + 2.
                    k.Hip(ph + 2f, pw + .4f, 3.4f, 1.5f, .3f, look.Roof, look.Snow ? "snow" : "tile");
                    k.Frame = m;
                }
                // The flags hang at z = ±1.56, just outside the pier faces at ±1.5. Their end
                // points are swapped on the second face, so their order mirrors.
                k.Flag(new Vector3(x - .6f, ph - .6f, -1.56f), new Vector3(x + .6f, ph - .6f, -1.56f), new Vector3(0, -3.4f, 0), st.Cloths[0], st.Cloths[1]);
                k.Flag(new Vector3(x + .6f, ph - .6f, 1.56f), new Vector3(x - .6f, ph - .6f, 1.56f), new Vector3(0, -3.4f, 0), st.Cloths[0], st.Cloths[1]);
                // The lamp sits on the inner side of each pier, facing the -z side.
                WallLamp(k, new Vector3(s * (half - .1f), 3.1f, -1.5f), look, true);
                // The flagpole starts 3.4 above the pier, over the roof, and the flag hangs near
                // its top.
                k.As("wood", () => k.Pole(new Vector3(x, ph + 3.4f, 0), new Vector3(x, ph + 6.2f, 0), .05f, look.Trim, 6, false, 1f));
                k.Flag(new Vector3(x, ph + 6.1f, 0), new Vector3(x, ph + 5.2f, 0), new Vector3(1.6f, 0, .2f), st.Cloths[0], st.Cloths[1], true);
            }
            // The board sits at z = -1.14, just outside the lintel face at -1.1. Its cap is w - 1
            // here instead of w - 1.6.
            k.As("paint", () => k.Box(new Vector3(0, ph - .8f, -1.14f), new Vector3(Mathf.Min(w - 1f, 1f + name.Length * .42f), .9f, .08f), board, false));   // same board, facing town
            // Only one label is added, turned by π and placed 0.05 beyond the board.
            k.Label(name, new Vector3(0, ph - .8f, -1.19f), MathF.PI, .48f, ink);
        }
    }

    /// <summary>
    /// Builds the mill house shifted 1.6 along +x, then the wheel, race, launder, head and pond on
    /// the -x side, plus sacks, boards and logs around it.
    /// </summary>
    static void Mill(Kit k, Town town, Lot lot, Look look, Style st, Pcg rng)
    {
        // The house lot reuses the mill lot's seed with Trade "MILL".
        var h = new Lot { Kind = LotKind.House, W = 8.5f, D = 8f, Seed = lot.Seed, Trade = "MILL", Tall = 2 };
        // The frame is saved and restored around House so that only the house is shifted.
        var save = k.Frame; k.Frame = k.Frame * new Transform3D(Basis.Identity, new Vector3(1.6f, 0, 0));
        House(k, town, h, look, rng); k.Frame = save;
        // Wheel: radius, axle height, both beside the house on the outside (-x).
        const float wx = -4.2f; const float r = 2.7f; const float axle = r + .35f;
        // The wheel is built around its own axle at the origin, with two rims at x = ±0.55.
        var kw = k.Sub(); kw.Force = "deck"; var wet = new Color(.36f, .27f, .19f);
        kw.Wheel(new Vector3(-.55f, 0, 0), Vector3.Right, r, .16f, .14f, 8, wet);
        kw.Wheel(new Vector3(.55f, 0, 0), Vector3.Right, r, .16f, .14f, 8, wet);
        // The 16 paddles sit at radius r - 0.18. Each is tilted across the tangent dv: at a = 0 it
        // runs from (0, 2.64, -0.25) to (0, 2.40, 0.25), 1.1 wide along x.
        for (int i = 0; i < 16; i++)
        {
            float a = i * MathF.PI * 2 / 16; var o = new Vector3(0, MathF.Cos(a) * (r - .18f), MathF.Sin(a) * (r - .18f)); var dv = new Vector3(0, -MathF.Sin(a), MathF.Cos(a));
            kw.Beam(o - dv * .25f + new Vector3(0, MathF.Cos(a), MathF.Sin(a)) * .12f, o + dv * .25f - new Vector3(0, MathF.Cos(a), MathF.Sin(a)) * .12f, 1.1f, .04f, wet, false);
        }
        // The axle reaches 2.2 toward the house.
        kw.Pole(new Vector3(-.9f, 0, 0), new Vector3(2.2f, 0, 0), .16f, wet);
        kw.Force = null;
        // The wheel spins about the x axis at (wx, axle, 0).
        k.Spin(kw, new Transform3D(Basis.Identity, new Vector3(wx, axle, 0)), Vector3.Right, -.55f, "Wheel");
        k.As("rubble", () =>
        {
            // Walls each side with a channel between; the wheel drops into the inner one.
            k.Box(new Vector3(wx - .95f, .35f, 0), new Vector3(.4f, .7f, r * 2f + 1.2f), st.Stone);
            // A low floor of the channel the wheel turns in.
            k.Box(new Vector3(wx, .08f, 0), new Vector3(1.6f, .16f, r * 2f + 1.2f), st.Stone * .8f);
            k.Box(new Vector3(wx + .9f, axle * .5f, .9f), new Vector3(.3f, axle, .5f), st.Stone);
            k.Box(new Vector3(wx - .95f, axle * .5f, 0), new Vector3(.4f, axle, .6f), st.Stone);
            // Wall segments 1.5 long butt end to end. With r = 2.7, z runs from -3.3 while it
            // stays above -14.7, which gives 8 pairs. Each Shade call takes a random draw.
            for (float z = -r - .6f; z > -r - 12; z -= 1.5f)
            {
                k.Box(new Vector3(wx - .85f, .2f, z - .75f), new Vector3(.35f, .4f, 1.5f), Shade(st.Stone, rng, .07f), false);   // race walls down to the pool
                k.Box(new Vector3(wx + .85f, .2f, z - .75f), new Vector3(.35f, .4f, 1.5f), Shade(st.Stone, rng, .07f), false);
            }
            // The pond rim is 18 chord beams between neighbouring angles at radius 4.6, centred at
            // z = -19.2.
            for (int i = 0; i < 18; i++)                                                                                         // pool outline round
            {
                float a = i * MathF.PI * 2 / 18, b = (i + 1) * MathF.PI * 2 / 18; var c = new Vector3(wx, .22f, -r - 16.5f);
                k.Beam(c + new Vector3(MathF.Cos(a) * 4.6f, 0, MathF.Sin(a) * 4.6f), c + new Vector3(MathF.Cos(b) * 4.6f, 0, MathF.Sin(b) * 4.6f), .45f, .45f, Shade(st.Stone, rng, .07f), false);
            }
        });
        // With these constants, top = 3.05 + 2.7 + 0.25 = 6.0, just over the wheel's crown.
        float top = axle + r + .25f;
        k.As("deck", () =>
        {
            // The launder is 14 long, centred at z = 6.2, so it spans z = -0.8 to 13.2, from above
            // the wheel to the mill head.
            k.Box(new Vector3(wx, top + .1f, 6.2f), new Vector3(.9f, .08f, 14f), wet, false);                                        // launder
            k.Box(new Vector3(wx - .45f, top + .3f, 6.2f), new Vector3(.07f, .4f, 14f), wet, false);
            k.Box(new Vector3(wx + .45f, top + .3f, 6.2f), new Vector3(.07f, .4f, 14f), wet, false);
            // Trestles stand at z = 3.4, 6.6, 9.8 and 13.0. Each has two splayed legs and a cross
            // brace at 45% of the height.
            for (float z = 3.4f; z <= 13.2f; z += 3.2f)                                                                              // supports down to the bank
            { k.Beam(new Vector3(wx - 1.2f, 0, z), new Vector3(wx - .4f, top + .05f, z), .16f, .16f, look.Trim); k.Beam(new Vector3(wx + 1.2f, 0, z), new Vector3(wx + .4f, top + .05f, z), .16f, .16f, look.Trim); k.Beam(new Vector3(wx - .9f, top * .45f, z), new Vector3(wx + .9f, top * .45f, z), .12f, .12f, look.Trim, false); }
        });
        // The head cylinder is centred at half its height, so it stands on the ground.
        k.As("rubble", () => k.Cyl(new Vector3(wx, (top + .9f) * .5f, 15.2f), 2.5f, 2.3f, top + .9f, st.Stone));                    // the mill head
        // Millpond: stone rim and still water around the wheel, race out behind it.
        k.As("water", () =>
        {
            // The water disc (radius 2.15) sits inside the head's top radius of 2.3 and 0.04 below
            // its top.
            k.Cyl(new Vector3(wx, top + .86f, 15.2f), 2.15f, 2.15f, .03f, Colors.White, false);
            // The launder water lies at top + 0.36, between the trough floor and the top of its
            // sides.
            k.Box(new Vector3(wx, top + .36f, 6.2f), new Vector3(.82f, .03f, 14f), Colors.White, false);
            // A sloped sheet of water runs from the launder's end at z = -0.8 down onto the wheel
            // at axle + 0.55r.
            k.Quad(new Vector3(wx - .4f, top + .36f, -0.8f), new Vector3(wx + .4f, top + .36f, -0.8f), new Vector3(wx + .4f, axle + r * .55f, -1.5f), new Vector3(wx - .4f, axle + r * .55f, -1.5f), Colors.White);
            k.Box(new Vector3(wx, .26f, 0), new Vector3(1.5f, .03f, r * 2f + 1f), Colors.White, false);                            // race floor
            // The race water spans z = -3.1 to -15.1.
            k.Box(new Vector3(wx, .26f, -r - 6.4f), new Vector3(1.35f, .03f, 12f), Colors.White, false);
            // The pond water has radius 4.4, inside the 4.6 rim.
            k.Cyl(new Vector3(wx, .3f, -r - 16.5f), 4.4f, 4.4f, .03f, Colors.White, false, 18);
        });
        k.Smoke(new Vector3(wx, .5f, -r * 0.5f), 0.9f, true);                    // the race breaks white below the wheel
        // Sacks: i % 3 sets the column, i / 3 sets the layer (three below, two above), i % 2
        // staggers z, and each gets a random yaw.
        for (int i = 0; i < 5; i++) { Thing(k, "sack", new Vector3(4.8f + i % 3 * .6f, i / 3 * .28f, -4.7f - i % 2 * .4f), rng.Range(0f, 6f), look); }
        // A flat stone disc tipped 1.25 radians about x so it leans.
        k.As("masonry", () => k.Cyl(new Vector3(-.6f, .62f, -4.4f), .62f, .62f, .22f, st.Stone, false, 14, false, new Basis(Vector3.Right, 1.25f)));
        // Four rows of logs, 4.2 long.
        LogPile(k, new Vector3(8.6f, 0, 2f), 0f, 4.2f, 4, look, rng);   // rows of round logs, stacked on the spot
        k.As("deck", () =>
        {
            // Six boards stacked 0.09 apart, with widths alternating 0.9 and 0.8. Only the bottom
            // board passes true as the last argument.
            for (int p = 0; p < 6; p++) k.Box(new Vector3(8.4f, .1f + p * .09f, -3.6f), new Vector3(.9f - (p % 2) * .1f, .07f, 3.4f), Shade(new Color(.8f, .64f, .42f), rng, .07f), p == 0);
        });
    }

    // A pyramid of round logs at `at` (yaw turns its length axis), with a one-piece pile collider.
    static void LogPile(Kit k, Vector3 at, float yaw, float len, int rows, Look look, Pcg rng)
    {
        // Turns offsets by yaw about the vertical, so the logs lie along the turned z axis.
        var turn = new Basis(Vector3.Up, yaw);
        k.As("wood", () =>
        {
            // Row r holds rows - r logs, stacked 0.43 apart.
            for (int r = 0; r < rows; r++) for (int i = 0; i < rows - r; i++)
                {
                    // Logs are centred in their row 0.5 apart. With rows = 4 the bottom row sits
                    // at x = -0.75, -0.25, 0.25 and 0.75, and the next at -0.5, 0 and 0.5.
                    Vector3 c = at + turn * new Vector3((i - (rows - r - 1) * .5f) * .5f, .25f + r * .43f, 0);
                    // Each end is jittered by up to ±0.2 on its own. With the Shade call, that
                    // makes three random draws per log.
                    k.Pole(c - turn * new Vector3(0, 0, len * .5f + rng.Range(-.2f, .2f)), c + turn * new Vector3(0, 0, len * .5f + rng.Range(-.2f, .2f)), .24f, Shade(new Color(.42f, .3f, .2f), rng, .12f));
                }
        });
        // The box is rows × 0.5 wide and rows × 0.4 tall, lifted by half its height so it rests at
        // the pile's base. The frame is applied here because the shape list takes finished
        // transforms.
        k.Shapes.Add((new BoxShape3D { Size = new Vector3(rows * .5f, rows * .4f, len) }, k.Frame * new Transform3D(turn, at + new Vector3(0, rows * .2f, 0))));
    }

    // A shed roof leaning back from the wall: height hFront at the eaves, hBack at the high rear.
    static void LeanTo(Kit k, float w, float d, float hFront, float hBack, Look look, string roofMat, Color roof)
    {
        // The slab overhangs 0.3 at the sides and back and 0.6 at the front. Its back edge sits at
        // hBack + 0.12 and its front at hFront + 0.12.
        k.As(roofMat, () => k.Slab(new Vector3(-w * .5f - .3f, hBack + .12f, d * .5f + .3f), new Vector3(w * .5f + .3f, hBack + .12f, d * .5f + .3f),
            new Vector3(w * .5f + .3f, hFront + .12f, -d * .5f - .6f), new Vector3(-w * .5f - .3f, hFront + .12f, -d * .5f - .6f), .12f, roof));
        // The collider is tilted about x by -atan2(rise, run) and centred at z = -0.15, midway
        // between the slab's edges. With hf = 2.9, hb = 3.7 and d = 5, the angle is -atan2(0.8,
        // 5.9) ≈ -0.134.
        k.Shapes.Add((new BoxShape3D { Size = new Vector3(w + .6f, .2f, d + .9f) }, k.Frame * new Transform3D(new Basis(Vector3.Right, -Mathf.Atan2(hBack - hFront, d + .9f)), new Vector3(0, (hFront + hBack) * .5f, -.15f))));
    }

    // Blacksmith: a timber-framed shed with a forge out the back, anvil and tools at the door.
    static void Smithy(Kit k, Town town, Look look, Style st, Pcg rng, float w, float d)
    {
        // The front stands hf tall and the back hb tall, so the lean-to roof falls toward the open
        // front at -z.
        float hf = 2.9f, hb = 3.7f;
        // Flat styles use adobe in their first tint; others use rubble in the stone colour.
        string walln = st.Flat ? "adobe" : "rubble";
        Color wall = st.Flat ? st.Tints[0] : st.Stone;
        k.As(walln, () =>
        {
            k.Box(new Vector3(0, hb * .5f, d * .5f - .2f), new Vector3(w, hb, .4f), wall);      // back and sides
            // The side walls start 1.2 behind the front edge, which leaves the front open.
            k.Box(new Vector3(-w * .5f + .2f, hf * .55f, .6f), new Vector3(.4f, hf * 1.1f, d - 1.2f), wall);
            k.Box(new Vector3(w * .5f - .2f, hf * .55f, .6f), new Vector3(.4f, hf * 1.1f, d - 1.2f), wall);
            k.Box(new Vector3(0, .06f, 0), new Vector3(w, .12f, d), wall * .7f, false);
        });
        k.As("wood", () =>
        {
            // Three posts and a header carry the roof's front edge.
            foreach (float x in new[] { -w * .5f + .15f, 0f, w * .5f - .15f }) k.Beam(new Vector3(x, 0, -d * .5f + .15f), new Vector3(x, hf, -d * .5f + .15f), .2f, .2f, look.Trim);
            k.Beam(new Vector3(-w * .5f, hf, -d * .5f + .15f), new Vector3(w * .5f, hf, -d * .5f + .15f), .2f, .22f, look.Trim, false);
        });
        // Snow uses the look's roof colour. Otherwise flat styles get metal and others get
        // shingle, both in a fixed brown.
        LeanTo(k, w, d, hf, hb, look, look.Snow ? "snow" : (st.Flat ? "metal" : "shingle"), look.Snow ? look.Roof : new Color(.5f, .4f, .3f));
        // The forge: a brick mass by the back wall with the fire in its top, chimney rising.
        float fx = w * .5f - 1.6f, fz = d * .5f - 1.3f;
        // The forge sits 1.6 in from the right wall and 1.3 from the back. The upper block is set
        // 0.3 further back.
        k.As("brick", () =>
        {
            k.Box(new Vector3(fx, .5f, fz), new Vector3(1.7f, 1f, 1.5f), st.Stone);
            k.Box(new Vector3(fx, 2.3f, fz + .3f), new Vector3(1.5f, 1.3f, .9f), st.Stone, false);
        });
        // The glow lies just above the hearth top at 1.0.
        k.Glow(new Vector3(fx, 1.03f, fz - .1f), new Vector3(1.1f, .1f, .9f));
        k.Light(new Vector3(fx - .4f, 1.7f, fz - .7f), 9f, 2.4f, new Color(1f, .5f, .2f));   // warm face on the work
        Stack(k, new Vector3(fx, 2.9f, fz + .3f), 2.6f, st, rng, false);
        k.Smoke(new Vector3(fx - .18f, 6.1f, fz + .3f), 1.4f, false);
        k.As("deck", () =>
        {
            // Two shelves at 0.9 and 1.2 to the left of the forge, on one leg.
            k.Box(new Vector3(fx - 1.5f, .9f, fz), new Vector3(1f, .1f, .7f), look.Floor, false, .1f); k.Box(new Vector3(fx - 1.5f, 1.2f, fz), new Vector3(1f, .1f, .7f), look.Floor, false, .1f);
            k.Beam(new Vector3(fx - 1.5f, 0, fz + .3f), new Vector3(fx - 1.5f, .9f, fz + .3f), .1f, .1f, look.Trim, false);
        });
        // The stump top is at 0.6, and the iron body and face sit on it.
        k.As("wood", () => k.Cyl(new Vector3(.2f, .3f, -.2f), .34f, .3f, .6f, look.Trim, true, 9));                                  // anvil stump
        k.As("iron", () =>
        {
            k.Box(new Vector3(.2f, .7f, -.2f), new Vector3(.22f, .2f, .3f), Iron, false); k.Box(new Vector3(.2f, .88f, -.2f), new Vector3(.24f, .16f, .62f), Iron, false);
            // The horn tapers from 0.09 to 0.02, turned by π/2 to point along z.
            k.Cyl(new Vector3(.2f, .88f, -.62f), .02f, .09f, .3f, Iron, false, 6, false, new Basis(Vector3.Right, MathF.PI / 2));   // the horn
            k.Beam(new Vector3(-w * .5f + .5f, 1.9f, d * .5f - .5f), new Vector3(-.5f, 1.9f, d * .5f - .5f), .04f, .04f, Iron, false); // tool rail
            // Tools hang every 0.4 while x < -0.6. With w = 5 that gives x = -1.7, -1.3 and -0.9.
            // Each tool takes two draws, one for length and one for lean.
            for (float x = -w * .5f + .8f; x < -.6f; x += .4f)
            { float len = rng.Range(.45f, .75f); k.Beam(new Vector3(x, 1.9f, d * .5f - .55f), new Vector3(x + rng.Range(-.04f, .04f), 1.9f - len, d * .5f - .55f), .03f, .03f, Iron, false); k.Box(new Vector3(x, 1.9f - len, d * .5f - .55f), new Vector3(.1f, .07f, .05f), Iron, false); }
            // Four small rings stacked 0.28 apart on the front face of the middle post.
            for (int j = 0; j < 4; j++) k.Wheel(new Vector3(-.02f + j * .004f, 1.2f + j * .28f, -d * .5f + .03f), Vector3.Back, .1f, .025f, .02f, 0, Iron);
        });
        Thing(k, "barrel", new Vector3(-.9f, 0, -.9f), .4f, look);
        Thing(k, "bucket", new Vector3(1f, 0, -.8f), 0, look);                                          // quench bucket by the anvil
        Thing(k, "crate", new Vector3(-w * .5f + .9f, 0, .3f), .2f, look);                              // tool crate
        // The wheel leans against the left wall, its axis tilted by (1, 0.25, 0).
        k.Wheel(new Vector3(-w * .5f - .2f, .62f, -.6f), new Vector3(1, .25f, 0), .6f, .07f, .06f, 10, look.Trim);   // wagon wheel laid against the shed
        // The sign hangs at the top of the left front post. Desert towns spell out BLACKSMITH.
        HangingSign(k, new Vector3(-w * .5f + .15f, hf + .2f, -d * .5f + .1f), town.Kind == TownKind.Desert ? "BLACKSMITH" : "SMITH", look, rng);
    }

    // A hay bale.
    static void HayBale(Kit k, Vector3 at, float yaw, Pcg rng)
    { k.As("thatch", () => k.Box(at + new Vector3(0, .3f, 0), new Vector3(1.1f, .6f, .6f), Shade(Hay, rng, .1f), true, yaw)); }
}
