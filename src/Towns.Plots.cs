/*
 * Builds the geometry for small country plots by calling drawing methods on a shared Kit: each
 * builder places beams, boxes, cylinders and props at fixed local coordinates, some jittered by
 * the Pcg generator. Material is chosen by wrapping the drawing in a k.As(name) callback, or by
 * setting Force on a sub-kit from k.Sub(). Parts that turn, the pump fan and the mill sails, are
 * built into a sub-kit at their own origin and then handed to k.Spin with a mount transform and an
 * axis. Cart and the bathhouse roof temporarily replace k.Frame to draw in a shifted or turned
 * space and must put the saved frame back before returning, so later calls keep the caller's
 * frame. Yard picks one of several small layouts from a string key and reuses HayBale, Cart,
 * LogPile and Thing.
 */
using Godot;
using System;

namespace ZaltaNia;

// Country plots: wind pump, tower mill, corral, hot-spring bathhouse, hand cart and the small yards.
public static partial class Towns
{
    /// <summary>
    /// Lattice tower of height h with a fantail wheel on top, plus a cistern and a trough fed from
    /// its base; rng and look are not read.
    /// </summary>
    static void WindPump(Kit k, Look look, Pcg rng)
    {
        float h = 10f;
        var timber = new Color(0.44f, 0.32f, 0.22f);

        // legs, bracing rings, four diagonals inside each bay
        k.As("wood", () =>
        {
            Color t = timber;
            // Each leg runs from a ground corner at ±1.6 to ±0.192 at the top (1.6 × 0.12), so the
            // four legs lean in to a narrow head.
            foreach ((float m, float n) in new[] { (-1.6f, -1.6f), (1.6f, -1.6f), (-1.6f, 1.6f), (1.6f, 1.6f) })
            {
                k.Beam(new Vector3(m, 0, n), new Vector3(m * 0.12f, h, n * 0.12f), 0.16f, 0.16f, t, true);
            }
            for (int i = 0; i < 4; ++i)
            {
                // Splits the tower into four bays 2.5 high; q and p are the bottom and top of bay
                // i.
                float q = h * i / 4f, p = h * (i + 1) / 4f;
                // Half-widths at the bay ends follow the taper: for i = 0, ra = 1.6 and rb = 1.6 +
                // (0.19 − 1.6) × 0.25 ≈ 1.25.
                float ra = Mathf.Lerp(1.6f, 0.19f, q / h), rb = Mathf.Lerp(1.6f, 0.19f, p / h);
                // One diagonal per face per bay, climbing from a bottom corner at ra to the
                // opposite top corner at rb; this one lies in the −Z face, the next three in +Z,
                // −X and +X.
                k.Beam(new Vector3(-ra, q, -ra), new Vector3(rb, p, -rb), 0.07f, 0.07f, t, false);
                k.Beam(new Vector3(ra, q, ra), new Vector3(-rb, p, rb), 0.07f, 0.07f, t, false);
                k.Beam(new Vector3(-ra, q, ra), new Vector3(-rb, p, -rb), 0.07f, 0.07f, t, false);
                k.Beam(new Vector3(ra, q, -ra), new Vector3(rb, p, rb), 0.07f, 0.07f, t, false);
                // ring at each level
                k.Beam(new Vector3(-rb, p, -rb), new Vector3(rb, p, -rb), 0.07f, 0.07f, t, false);
                // The two level beams span the −Z and +Z faces at the bay top p.
                k.Beam(new Vector3(-rb, p, rb), new Vector3(rb, p, rb), 0.07f, 0.07f, t, false);
            }
            // platform deck
            k.Box(new Vector3(0, h * 0.62f, 0), new Vector3(1.9f, 0.08f, 1.9f), t, false, 0f);
        });

        // pump rod, then hub and sixteen fantail blades
        k.As("iron", () =>
        {
            // The rod runs up the tower axis from 0.6 to the top of the tower.
            k.Beam(new Vector3(0, 0.6f, 0), new Vector3(0, h, 0), 0.04f, 0.04f, Iron, false);
        });
        // The fan is drawn into its own sub-kit around its own origin so k.Spin can turn it as one
        // piece.
        var fan = k.Sub();
        fan.Force = "metal";
        var white = new Color(0.72f, 0.72f, 0.70f);
        for (int i = 0; i < 16; ++i)
        {
            // Blades are spaced τ/16 ≈ 0.39 rad apart, and each covers 0.26 rad of that, leaving a
            // gap between neighbours.
            float a = i * Mathf.Tau / 16, b = a + 0.26f;
            var p0 = new Vector3(Mathf.Cos(a) * 0.4f, Mathf.Sin(a) * 0.4f, 0);
            // The outer corners sit at −0.12 and +0.12 in Z, twisting each blade so it catches the
            // wind.
            var p1 = new Vector3(Mathf.Cos(a) * 1.9f, Mathf.Sin(a) * 1.9f, -0.12f);
            var p2 = new Vector3(Mathf.Cos(b) * 1.9f, Mathf.Sin(b) * 1.9f, 0.12f);
            fan.Tri(p0, p1, p2, white, true, null, null);
        }
        // Force is switched to "iron" for the two rims, then cleared so the sub-kit carries no
        // material setting after it is spun.
        fan.Force = "iron";
        fan.Wheel(Vector3.Zero, Vector3.Back, 1.9f, 0.03f, 0.03f, 0, Iron);
        fan.Wheel(Vector3.Zero, Vector3.Back, 1f, 0.03f, 0.03f, 0, Iron);
        fan.Force = null;
        // The fan hub is placed at (0, 10.3, −0.7) and turns about Back; the shaft and tail below
        // use the same height so they meet the hub.
        k.Spin(fan, new Transform3D(Basis.Identity, new Vector3(0, h + 0.3f, -0.7f)), Vector3.Back, 1.7f, "Fan", true, 0f);
        k.As("iron", () =>
        {
            // The shaft runs from the hub at z = −0.7 back to 2.6, where the tail fin (z 1.5 to
            // 2.9) hangs.
            k.Beam(new Vector3(0, h + 0.3f, -0.7f), new Vector3(0, h + 0.3f, 2.6f), 0.06f, 0.06f, Iron, false);
        });
        // tail fin
        k.As("metal", () =>
        {
            k.Quad(new Vector3(0, h + 1f, 1.5f), new Vector3(0, h + 1.1f, 2.9f), new Vector3(0, h - 0.5f, 2.9f), new Vector3(0, h - 0.4f, 1.5f), new Color(0.6f, 0.2f, 0.15f), true);
        });

        // cistern beside it, iron bands, feed pipe and water surface
        k.As("wood", () =>
        {
            // Cistern of radius 1.7 set 3.4 to the side of the tower axis.
            k.Cyl(new Vector3(3.4f, 1f, 0), 1.7f, 1.7f, 2f, timber, true, 14, false, null);
        });
        k.As("iron", () =>
        {
            // Bands use radius 1.73, just over the tank's 1.7, so they sit proud of the staves.
            k.Cyl(new Vector3(3.4f, 0.5f, 0), 1.73f, 1.73f, 0.07f, Iron, false, 14, false, null);
            k.Cyl(new Vector3(3.4f, 1.6f, 0), 1.73f, 1.73f, 0.07f, Iron, false, 14, false, null);
            // The feed pipe slopes from the pump base at the tower axis to the cistern top at 2.1.
            k.Beam(new Vector3(0, 0.7f, 0), new Vector3(3.4f, 2.1f, 0), 0.07f, 0.07f, Iron, false);
        });
        k.As("water", () =>
        {
            // The water disc has radius 1.6, inside the 1.7 wall, so its edge does not show
            // through the staves.
            k.Cyl(new Vector3(3.4f, 1.9f, 0), 1.6f, 1.6f, 0.03f, Colors.White, false, 14, false, null);
        });

        // water trough
        k.As("wood", () =>
        {
            k.Box(new Vector3(3.4f, 0.3f, -3.2f), new Vector3(3f, 0.6f, 0.8f), timber, true, 0f);
        });
        k.As("water", () =>
        {
            // The water slab is 0.2 narrower than the trough and set at 0.57, just under the 0.6
            // box height.
            k.Box(new Vector3(3.4f, 0.57f, -3.2f), new Vector3(2.8f, 0.03f, 0.6f), Colors.White, false, 0f);
        });
    }

    /// <summary>
    /// Tapered stone tower with a gallery, cone cap, two windows and four turning sails, with sacks
    /// and a loaded cart by the hatch on the −Z side.
    /// </summary>
    static void TowerMill(Kit k, Look look, Style st, Pcg rng)
    {
        float h = 9.5f;

        // stone tower
        k.As("rubble", () =>
        {
            // The tower tapers from radius 3.1 at the foot to 2.2 at the top; the hatch, windows
            // and sail hub below are placed against this taper.
            k.Cyl(new Vector3(0, h * 0.5f, 0), 3.1f, 2.2f, h, st.Stone, true, 14, false, null);
        });
        k.As("wood", () =>
        {
            // A trim ring of radius 2.5 sits on the 2.2 top as the curb under the cap.
            k.Cyl(new Vector3(0, h + 0.15f, 0), 2.5f, 2.5f, 0.3f, look.Trim, false, 14, false, null);
            // hatch on the -Z face
            k.Box(new Vector3(0, 1.1f, -3.02f), new Vector3(1.2f, 2.2f, 0.16f), look.Trim * 1.2f, false, 0f);
            // gallery deck, its rail and braces
            for (int i = 0; i < 12; ++i)
            {
                // Twelve segments; a and b are the angles at each end of one segment.
                float a = i * Mathf.Tau / 12, b = (i + 1) * Mathf.Tau / 12;
                // Deck planks 1.3 wide centred on radius 3.9 reach from about 3.25 to 4.55, under
                // the rail at 4.4.
                k.Beam(new Vector3(Mathf.Cos(a) * 3.9f, 3.6f, Mathf.Sin(a) * 3.9f),
                    new Vector3(Mathf.Cos(b) * 3.9f, 3.6f, Mathf.Sin(b) * 3.9f),
                    1.3f, 0.1f, look.Floor, false);
                k.Rail(new Vector3(Mathf.Cos(a) * 4.4f, 3.65f, Mathf.Sin(a) * 4.4f),
                    new Vector3(Mathf.Cos(b) * 4.4f, 3.65f, Mathf.Sin(b) * 4.4f),
                    0.9f, look.Trim, 3f, false, 0.06f);
                // Braces start at radius 2.7 at height 2.3, inside the wall's 2.88 radius there,
                // and reach the deck underside at 4.3.
                k.Beam(new Vector3(Mathf.Cos(a) * 2.7f, 2.3f, Mathf.Sin(a) * 2.7f),
                    new Vector3(Mathf.Cos(a) * 4.3f, 3.55f, Mathf.Sin(a) * 4.3f),
                    0.1f, 0.1f, look.Trim, false);
            }
        });
        // cone cap, snow cap in the north
        k.As(look.Snow ? "snow" : "shingle", () =>
        {
            // The cap reaches from radius 2.7 down to 0.3, covering the 2.5 curb ring.
            k.Cyl(new Vector3(0, h + 1.5f, 0), 2.7f, 0.3f, 2.4f, look.Snow ? look.Roof : new Color(0.42f, 0.32f, 0.24f), false, 14, false, null);
        });
        // At height 6 the wall radius is about 2.53, so this window at z = −2.5 sits on the
        // surface.
        Window(k, new Vector3(0, 6f, -2.5f), 0, 0.7f, look, 0.9f);
        // At height 3.2 the wall radius is about 2.8; this window is turned −π/2 to face +X.
        Window(k, new Vector3(2.75f, 3.2f, 0), -Mathf.Pi / 2, 0.7f, look, 0.9f);

        // the stocks, laths and four sailcloth sails
        var sails = k.Sub();
        var sail = new Color(0.90f, 0.86f, 0.74f);
        for (int i = 0; i < 4; ++i)
        {
            // Each arm is the same local sail turned about Back by a quarter turn per arm.
            Basis b = new Basis(Vector3.Back, i * Mathf.Pi * 0.5f);
            sails.Force = "wood";
            sails.Beam(b * new Vector3(0, 0, 0), b * new Vector3(0, 7.4f, 0), 0.16f, 0.14f, look.Trim, false);
            // Laths every 0.95 along the stock from 1.6 toward 7.3, each reaching 1.5 out to the
            // outer rail.
            for (float v = 1.6f; v <= 7.3f; v += 0.95f)
            {
                sails.Beam(b * new Vector3(0, v, 0), b * new Vector3(1.5f, v, 0.12f), 0.05f, 0.05f, look.Trim, false);
            }
            sails.Beam(b * new Vector3(1.5f, 1.6f, 0.12f), b * new Vector3(1.5f, 7.3f, 0.12f), 0.05f, 0.05f, look.Trim, false);
            // the sail itself, double sided
            sails.Force = "cloth";
            // The sail spans x 0.08 to 1.45, between the stock and the outer rail.
            sails.Quad(b * new Vector3(0.08f, 1.7f, 0.05f), b * new Vector3(1.45f, 1.7f, 0.15f), b * new Vector3(1.45f, 7.2f, 0.15f), b * new Vector3(0.08f, 7.2f, 0.05f), sail, true);
        }
        // the hub
        sails.Force = "wood";
        // The hub pole runs along Z through the sail origin, from 1.6 behind to 0.3 in front.
        sails.Pole(new Vector3(0, 0, 1.6f), new Vector3(0, 0, -0.3f), 0.22f, look.Trim, 8, false, 1f);
        sails.Force = null;
        // The sails are mounted at (0, 10.4, −3.1), in front of the cap on the hatch side, and
        // tilted 0.14 rad about Right before turning about Back.
        k.Spin(sails, new Transform3D(new Basis(Vector3.Right, 0.14f), new Vector3(0, h + 0.9f, -3.1f)), Vector3.Back, 0.42f, "Sails", true, 0f);

        // flour sacks by the hatch, a lamp over it
        for (int i = 0; i < 4; ++i)
        {
            // i % 2 gives x 1.4 or 2.0 and i / 2 gives y 0 or 0.28, so the four sacks form a
            // two-by-two stack.
            Thing(k, "sack", new Vector3(1.4f + i % 2 * 0.6f, i / 2 * 0.28f, -3.5f), rng.Range(0f, 6f), look);
        }
        WallLamp(k, new Vector3(-1f, 2.7f, -2.95f), look, true);

        // a cart of sacks
        Cart(k, look, rng, "SACKS", new Vector3(-4.5f, 0, -4f), 0.8f);
    }

    /// <summary>
    /// Rail fence round a w by d pen with a 3.2 wide gate gap, a trough and hay bales inside.
    /// </summary>
    static void Corral(Kit k, Look look, Pcg rng, float w, float d)
    {
        // three-rail fence with a gap on the road side
        k.As("wood", () =>
        {
            // The +Z, −X and +X sides are whole; the −Z side is split into two runs ending at x =
            // ±1.6, leaving the gap centred on x = 0.
            k.Rail(new Vector3(-w * 0.5f, 0, d * 0.5f), new Vector3(w * 0.5f, 0, d * 0.5f), 1.25f, look.Trim, 2.4f, true, 0.09f);
            k.Rail(new Vector3(-w * 0.5f, 0, -d * 0.5f), new Vector3(-w * 0.5f, 0, d * 0.5f), 1.25f, look.Trim, 2.4f, true, 0.09f);
            k.Rail(new Vector3(w * 0.5f, 0, -d * 0.5f), new Vector3(w * 0.5f, 0, d * 0.5f), 1.25f, look.Trim, 2.4f, true, 0.09f);
            k.Rail(new Vector3(-w * 0.5f, 0, -d * 0.5f), new Vector3(-1.6f, 0, -d * 0.5f), 1.25f, look.Trim, 2.4f, true, 0.09f);
            k.Rail(new Vector3(1.6f, 0, -d * 0.5f), new Vector3(w * 0.5f, 0, -d * 0.5f), 1.25f, look.Trim, 2.4f, true, 0.09f);
            // a board set out by the gap
            k.Box(new Vector3(0.4f, 0.65f, -d * 0.5f - 1.2f), new Vector3(3.1f, 1.2f, 0.07f), look.Floor, false, 1.1f);
            // water trough near the fence corner
            k.Box(new Vector3(-w * 0.5f + 2f, 0.3f, d * 0.5f - 1f), new Vector3(2.6f, 0.6f, 0.8f), look.Floor, true, 0f);
        });
        k.As("water", () =>
        {
            // The water slab is 0.2 smaller than the 2.6 by 0.8 trough and sits just under its 0.6
            // height.
            k.Box(new Vector3(-w * 0.5f + 2f, 0.57f, d * 0.5f - 1f), new Vector3(2.4f, 0.03f, 0.6f), Colors.White, false, 0f);
        });
        // hay stacks
        HayBale(k, new Vector3(w * 0.5f - 1.4f, 0, d * 0.5f - 1f), 0.3f, rng);
        // This bale is raised 0.6 onto the bale below it.
        HayBale(k, new Vector3(w * 0.5f - 1.5f, 0.6f, d * 0.5f - 1f), 0.5f, rng);
        HayBale(k, new Vector3(w * 0.5f - 2.8f, 0, d * 0.5f - 0.9f), -0.2f, rng);
    }

    /// <summary>
    /// Oval hot pool ringed with stones, a covered porch on its +Z side, steam, and a lantern
    /// string on the −Z side; town, w and d are not read.
    /// </summary>
    static void Bathhouse(Kit k, Town town, Look look, Style st, Pcg rng, float w, float d)
    {
        // an oval ring of stones round the pool
        k.As("masonry", () =>
        {
            for (int i = 0; i < 16; ++i)
            {
                // The ring uses radius 4.4 in X and 4.4 × 0.75 = 3.3 in Z, making an oval 8.8 by
                // 6.6.
                float a = i * Mathf.Tau / 16, b = (i + 1) * Mathf.Tau / 16;
                float r = 4.4f;
                // Each stone beam gets random width, height and shade, so no two stones match.
                k.Beam(new Vector3(Mathf.Cos(a) * r, 0.3f, Mathf.Sin(a) * r * 0.75f), new Vector3(Mathf.Cos(b) * r, 0.3f, Mathf.Sin(b) * r * 0.75f), rng.Range(0.6f, 0.9f), rng.Range(0.5f, 0.8f), Shade(st.Stone, rng, 0.1f), true);
            }
        });
        k.As("water", () =>
        {
            // The water disc is scaled by 0.75 in Z with radius 4.2, so it fills the 4.4 by 3.3
            // stone oval.
            k.Cyl(new Vector3(0, 0.36f, 0), 4.2f, 4.2f, 0.03f, new Color(0.8f, 1f, 1f), false, 16, false, Basis.Identity.Scaled(new Vector3(1f, 1f, 0.75f)));
        });
        // steam off the water
        foreach ((float sx, float sz) in new[] { (-1.5f, 0.4f), (1.2f, -0.6f), (0f, 1.2f), (2.4f, 0.8f) })
        {
            k.Smoke(new Vector3(sx, 0.5f, sz), 1.6f, true);
        }
        k.As("wood", () =>
        {
            // porch posts, deck, back wall and side rail
            foreach ((float px, float pz) in new[] { (-2.6f, 4.6f), (2.6f, 4.6f), (-2.6f, 7.4f), (2.6f, 7.4f) })
            {
                k.Beam(new Vector3(px, 0, pz), new Vector3(px, 2.7f, pz), 0.2f, 0.2f, look.Trim, true);
            }
            // The deck centred at z = 6 with depth 3.2 spans 4.4 to 7.6, just past the oval's 3.3
            // edge.
            k.Box(new Vector3(0, 0.2f, 6f), new Vector3(5.6f, 0.2f, 3.2f), look.Floor, true, 0f);
            k.Box(new Vector3(0, 1.4f, 7.5f), new Vector3(5.4f, 2.6f, 0.12f), look.Floor * 0.9f, true, 0f);
            k.Rail(new Vector3(-2.6f, 0.3f, 4.6f), new Vector3(-2.6f, 0.3f, 7.4f), 0.9f, look.Trim, 1.4f, false, 0.09f);
        });
        // hip roof over the porch
        Transform3D frame = k.Frame;
        k.Frame = frame * new Transform3D(Basis.Identity, new Vector3(0, 0, 6f));
        k.Hip(2.7f, 6.2f, 3.8f, 1.5f, 0.6f, look.Roof, look.Snow ? "snow" : "shingle");
        k.Frame = frame;
        Thing(k, "bench", new Vector3(0, 0.3f, 7f), 0, look);
        Thing(k, "bucket", new Vector3(1.8f, 0.3f, 5.2f), 0, look);
        // the lantern string on two poles
        LanternString(k, new Vector3(-5.2f, 3f, -3.4f), new Vector3(5.2f, 3f, -3.4f), rng);
        k.As("wood", () =>
        {
            k.Pole(new Vector3(-5.2f, 0, -3.4f), new Vector3(-5.2f, 3.1f, -3.4f), 0.08f, look.Trim, 7, true, 1f);
            k.Pole(new Vector3(5.2f, 0, -3.4f), new Vector3(5.2f, 3.1f, -3.4f), 0.08f, look.Trim, 7, true, 1f);
        });
        k.Label("HOT SPRING", new Vector3(0, 2.3f, 4.5f), Mathf.Pi, 0.34f, new Color(0.92f, 0.88f, 0.78f));
    }

    /// <summary>
    /// Two-wheel cart placed at where and turned by yaw about Up in the caller's frame; load picks
    /// what sits in the bed.
    /// </summary>
    static void Cart(Kit k, Look look, Pcg rng, string load, Vector3? where = null, float yaw = 0f)
    {
        Transform3D saved = k.Frame;
        // Everything below is drawn in this composed frame; a null where places the cart at the
        // local origin.
        k.Frame = saved * new Transform3D(new Basis(Vector3.Up, yaw), where ?? Vector3.Zero);
        Color wood = Shade(new Color(0.46f, 0.34f, 0.22f), rng, 0.1f);
        // bed, sides, tailboard, shafts and prop leg
        k.As("deck", () =>
        {
            k.Box(new Vector3(0, 0.86f, 0), new Vector3(1.4f, 0.09f, 2.5f), wood, true, 0f);
            k.Box(new Vector3(-0.68f, 1.12f, 0), new Vector3(0.06f, 0.46f, 2.5f), wood, false, 0f);
            k.Box(new Vector3(0.68f, 1.12f, 0), new Vector3(0.06f, 0.46f, 2.5f), wood, false, 0f);
            k.Box(new Vector3(0, 1.12f, 1.24f), new Vector3(1.4f, 0.46f, 0.06f), wood, false, 0f);
            // The shafts drop from the bed edge to 0.32 at z = −3.1, ahead of the cart.
            k.Beam(new Vector3(-0.5f, 0.8f, -1.2f), new Vector3(-0.5f, 0.32f, -3.1f), 0.07f, 0.07f, wood, false);
            k.Beam(new Vector3(0.5f, 0.8f, -1.2f), new Vector3(0.5f, 0.32f, -3.1f), 0.07f, 0.07f, wood, false);
            // The prop leg reaches the ground so the cart stands level without a horse.
            k.Beam(new Vector3(0, 0.8f, -1f), new Vector3(0, 0, -1.1f), 0.08f, 0.08f, wood, false);
        });
        // wheels and axle
        k.Wheel(new Vector3(-0.82f, 0.62f, 0.3f), Vector3.Right, 0.62f, 0.07f, 0.07f, 10, wood);
        k.Wheel(new Vector3(0.82f, 0.62f, 0.3f), Vector3.Right, 0.62f, 0.07f, 0.07f, 10, wood);
        k.As("wood", () =>
        {
            k.Pole(new Vector3(-0.9f, 0.62f, 0.3f), new Vector3(0.9f, 0.62f, 0.3f), 0.05f, wood, 6, false, 1f);
        });
        // Any load other than the three named keys falls to the crates and basket.
        switch (load)
        {
            case "HAY":
                k.As("thatch", () =>
                {
                    k.Box(new Vector3(0, 1.3f, 0), new Vector3(1.3f, 0.8f, 2.3f), Hay, true, 0f);
                    k.Box(new Vector3(0, 1.85f, 0.1f), new Vector3(1f, 0.4f, 1.8f), Hay * 0.95f, false, 0f);
                });
                break;
            case "BARRELS":
                Thing(k, "barrel", new Vector3(-0.3f, 0.9f, 0.6f), 0.3f, look);
                Thing(k, "barrel", new Vector3(0.3f, 0.9f, -0.1f), 1.3f, look);
                Thing(k, "barrel", new Vector3(-0.3f, 0.9f, -0.75f), 2.3f, look);
                break;
            case "SACKS":
                for (int i = 0; i < 5; ++i)
                {
                    // i % 2 picks x −0.3 or 0.3, i / 2 gives rows at z 0.8, 0.05 and −0.7, and i /
                    // 4 lifts the fifth sack by 0.25, so i = 4 lands at (−0.3, 1.17, −0.7).
                    Thing(k, "sack", new Vector3(-0.3f + i % 2 * 0.6f, 0.92f + i / 4 * 0.25f, 0.8f - i / 2 * 0.75f), rng.Range(0f, 6f), look);
                }
                break;
            default:
                Thing(k, "crate", new Vector3(-0.25f, 0.9f, 0.6f), 0.2f, look);
                Thing(k, "crate", new Vector3(0.25f, 0.9f, -0.3f), 3.5f, look);
                Thing(k, "basket", new Vector3(-0.3f, 0.9f, -0.8f), 1f, look);
                break;
        }
        // one collision box for the whole cart
        k.Shapes.Add((new BoxShape3D { Size = new Vector3(1.5f, 1.3f, 2.6f) }, k.Frame * new Transform3D(Basis.Identity, new Vector3(0, 0.75f, 0))));
        // Restores the caller's frame; any return before this line would leave later drawing
        // offset.
        k.Frame = saved;
    }

    /// <summary>
    /// Draws one small yard layout in a w by d plot, chosen by what; unknown keys fall to the crate
    /// scatter.
    /// </summary>
    static void Yard(Kit k, Town town, Look look, Style st, Pcg rng, float w, float d, string what)
    {
        switch (what)
        {
            case "NOTICES":
                k.As("wood", () =>
                {
                    k.Beam(new Vector3(-1.1f, 0, 0), new Vector3(-1.1f, 2.5f, 0), 0.12f, 0.12f, look.Trim, true);
                    k.Beam(new Vector3(1.1f, 0, 0), new Vector3(1.1f, 2.5f, 0), 0.12f, 0.12f, look.Trim, true);
                    k.Box(new Vector3(0, 1.55f, 0), new Vector3(2.2f, 1.3f, 0.06f), look.Floor * 1.2f, true, 0f);
                });
                // Small gable roof over the board, with snow material in the north.
                k.Gable(2.45f, 2.7f, 0.7f, 0.4f, 0.1f, look.Roof, look.Snow ? "snow" : "shingle", look.Trim, "wood", look.Trim, true, null, 0.07f, false, false);
                // nine paper cards pinned in two rows
                k.As("paint", () =>
                {
                    for (int k2 = 0; k2 < 9; ++k2)
                    {
                        float cw = rng.Range(0.26f, 0.44f), ch = rng.Range(0.3f, 0.5f);
                        // k2 % 5 gives five columns from x −0.85 to 0.83, and k2 / 5 puts cards 0
                        // to 4 at height 1.3 and 5 to 8 at 1.82; each card gets random size, shade
                        // and a small jitter.
                        k.Box(new Vector3(-0.85f + k2 % 5 * 0.42f + rng.Range(-0.05f, 0.05f), 1.3f + k2 / 5 * 0.52f + rng.Range(-0.04f, 0.04f), -0.04f), new Vector3(cw, ch, 0.01f), Shade(new Color(0.93f, 0.9f, 0.78f), rng, 0.08f), false, rng.Range(-0.08f, 0.08f));
                    }
                });
                // The labels sit at z = −0.05, just in front of the cards at −0.04, so they are
                // not hidden behind them.
                k.Label("NOTICES", new Vector3(0, 2.32f, -0.05f), Mathf.Pi, 0.2f, new Color(0.16f, 0.10f, 0.07f));
                k.Label("WANTED", new Vector3(-0.42f, 1.86f, -0.05f), Mathf.Pi, 0.09f, new Color(0.3f, 0.1f, 0.08f));
                k.Label("MAIL COACH\nDAILY", new Vector3(0.44f, 1.34f, -0.05f), Mathf.Pi, 0.06f, new Color(0.16f, 0.10f, 0.07f));
                break;
            case "WOOD":
                // two log piles and a chopping stump
                LogPile(k, new Vector3(-w * 0.25f, 0, 0), 0.1f, d * 0.7f, 4, look, rng);
                LogPile(k, new Vector3(w * 0.25f, 0, 0.4f), -0.15f, d * 0.6f, 3, look, rng);
                k.Prop("tree_stump_01", "", new Vector3(0, 0, -d * 0.5f + 0.6f), 0, 0.9f, new Vector3(0.7f, 0.5f, 0.7f));
                break;
            case "HAY":
                // a stack of bales and a loaded hay cart
                for (int i = 0; i < 9; ++i)
                {
                    // i % 3 gives x −1.2, 0, 1.2; i / 6 lifts bales 6 to 8 by 0.6; i / 3 % 2 gives
                    // z −0.7, 0, −0.7 for the three groups, so the top layer sits on the first
                    // row.
                    HayBale(k, new Vector3(-1.2f + i % 3 * 1.2f, i / 6 * 0.6f, -0.7f + i / 3 % 2 * 0.7f), rng.Range(-0.1f, 0.1f), rng);
                }
                Cart(k, look, rng, "HAY", new Vector3(w * 0.5f - 1.4f, 0, 0), 0.5f);
                break;
            case "FISH":
                // drying racks across the yard, fish hung on each bar
                for (float rx = -w * 0.5f + 1f; rx <= w * 0.5f - 1f; rx += 3.2f)
                {
                    // The for-loop variable is shared across iterations when captured, so the
                    // lambdas below capture this per-iteration copy.
                    float xx = rx;
                    k.As("wood", () =>
                    {
                        k.Beam(new Vector3(xx, 0, -d * 0.5f + 0.4f), new Vector3(xx, 2.6f, -d * 0.5f + 0.4f), 0.1f, 0.1f, look.Trim, true);
                        k.Beam(new Vector3(xx, 0, d * 0.5f - 0.4f), new Vector3(xx, 2.6f, d * 0.5f - 0.4f), 0.1f, 0.1f, look.Trim, true);
                        // Bars at 1.4, 2.0 and 2.6 join the two posts at each end of the rack.
                        for (float a = 1.4f; a <= 2.6f; a += 0.6f)
                        {
                            k.Beam(new Vector3(xx, a, -d * 0.5f + 0.4f), new Vector3(xx, a, d * 0.5f - 0.4f), 0.05f, 0.05f, look.Trim, false);
                        }
                    });
                    k.As("flag", () =>
                    {
                        for (float a = 1.4f; a <= 2.6f; a += 0.6f)
                        {
                            // Fish every 0.34 along each bar, each a triangle hanging 0.42 below
                            // it.
                            for (float b = -d * 0.5f + 0.7f; b <= d * 0.5f - 0.6f; b += 0.34f)
                            {
                                Color c = Shade(new Color(0.72f, 0.7f, 0.62f), rng, 0.12f);
                                k.Tri(new Vector3(xx, a, b - 0.09f), new Vector3(xx, a, b + 0.09f), new Vector3(xx, a - 0.42f, b), new Color(c.R, c.G, c.B, 0), false,
                                    new Color(c.R, c.G, c.B, 0.0f), new Color(c.R, c.G, c.B, 0.35f));
                            }
                        }
                    });
                }
                Thing(k, "barrel", new Vector3(0.5f, 0, -d * 0.5f - 0.5f), 0, look);
                Thing(k, "basket", new Vector3(-0.6f, 0, -d * 0.5f - 0.5f), 1, look);
                Thing(k, "buoy", new Vector3(1.6f, 0, -d * 0.5f - 0.4f), 2, look);
                break;
            case "GRAVES":
                // headboards at natural offsets and headings, not a perfect grid, and rough earth either way
                for (int k2 = 0; k2 < 12; ++k2)
                {
                    // Twelve graves in four columns and three rows; for w = 10 and d = 8 the
                    // columns fall near −4, −1.33, 1.33 and 4 (±0.3 jitter) and the rows at −3, 0
                    // and 3.
                    Vector3 at = new Vector3(-w * 0.5f + 1f + k2 % 4 * (w - 2f) / 3f + rng.Range(-0.3f, 0.3f), 0, -d * 0.5f + 1f + k2 / 4 * (d - 2f) / 2f);
                    float lean = rng.Range(-0.12f, 0.12f);
                    k.As("wood", () =>
                    {
                        k.Beam(at, at + new Vector3(lean, 1.2f, 0), 0.09f, 0.05f, look.Trim * 1.2f, false);
                        // The crossbar is at 0.85 of the 1.2 post, about 0.7 of its height, so it
                        // shifts by lean × 0.7 to stay on the leaning post.
                        k.Beam(at + new Vector3(-0.32f + lean * 0.7f, 0.85f, 0), at + new Vector3(0.32f + lean * 0.7f, 0.85f, 0), 0.09f, 0.05f, look.Trim * 1.2f, false);
                    });
                    k.As("adobe", () =>
                    {
                        // The mound runs from 0.1 to 1.7 in front of each headboard along +Z.
                        k.Box(at + new Vector3(0, 0.08f, 0.9f), new Vector3(0.7f, 0.16f, 1.6f), new Color(0.7f, 0.56f, 0.4f), false, 0f);
                    });
                }
                k.As("wood", () =>
                {
                    k.Rail(new Vector3(-w * 0.5f, 0, -d * 0.5f), new Vector3(w * 0.5f, 0, -d * 0.5f), 0.9f, look.Trim, 2f, true, 0.09f);
                    // This rail is set 1.2 past d / 2 so the back row's mounds, ending at d / 2 +
                    // 0.7, stay inside.
                    k.Rail(new Vector3(-w * 0.5f, 0, d * 0.5f + 1.2f), new Vector3(w * 0.5f, 0, d * 0.5f + 1.2f), 0.9f, look.Trim, 2f, true, 0.09f);
                });
                break;
            default: // CRATES
                // a scatter of freight, some crates stacked two high
                for (int i = 0; i < 14; ++i)
                {
                    // Positions keep a 0.6 margin from every edge of the plot.
                    float ux = rng.Range(-w * 0.5f + 0.6f, w * 0.5f - 0.6f), uz = rng.Range(-d * 0.5f + 0.6f, d * 0.5f - 0.6f);
                    // "crate" appears twice in the six choices, so it is picked about twice as
                    // often as each other item.
                    string what2 = new[] { "crate", "barrel", "sack", "crate", "barrels", "basket" }[rng.Range(0, 6)];
                    Thing(k, what2, new Vector3(ux, 0, uz), rng.Range(0f, 6.2f), look);
                    if (what2 == "crate" && rng.NextF() < 0.5f)
                    {
                        // Half of the crates get a second crate 0.62 up, nudged 0.05 in X and
                        // given its own random turn.
                        Thing(k, "crate", new Vector3(ux + 0.05f, 0.62f, uz), rng.Range(0f, 6.2f), look);
                    }
                }
                break;
        }
    }
}
