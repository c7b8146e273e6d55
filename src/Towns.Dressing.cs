/*
 * Builds village set dressing from simple primitives: chimney stacks, corded firewood piles, and
 * furnished interiors for shops and homes. Every random choice draws from the one Pcg passed in,
 * so a given seed rebuilds the same village, and adding, removing or reordering a draw changes
 * every choice after it. Positions are local offsets from the caller's origin. Interiors place the
 * back wall at d * 0.5 and the front at -d * 0.5.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZaltaNia
{
    public static partial class Towns
    {
        /// A chimney stack with a ledge and two terracotta pots, smoking more often than not.
        private static void Stack(Towns.Kit k, Vector3 at, float h, Towns.Style st, Pcg rng, bool smoke = true)
        {
            // Flat styles take adobe and their first tint, and others take brick and the style's
            // stone colour, so the stack matches the house walls.
            k.As(st.Flat ? "adobe" : "brick", () =>
            {
                // The body is centred at half its height, so its base sits on at and its top is at
                // h.
                k.Box(at + new Vector3(0, h * 0.5f, 0), new Vector3(0.8f, h, 0.8f),
                    st.Flat ? st.Tints[0] : st.Stone);
                // A LEDGE under the pots, not a slab riding above them.
                k.Box(at + new Vector3(0, h + 0.07f, 0), new Vector3(0.98f, 0.14f, 0.98f),
                    (st.Flat ? st.Tints[0] : st.Stone) * 0.85f, false);
            });
            k.As("terracotta", () =>
            {
                k.Cyl(at + new Vector3(-0.18f, h + 0.32f, 0), 0.13f, 0.1f, 0.38f,
                    new Color(0.7f, 0.4f, 0.28f, 1f));
                k.Cyl(at + new Vector3(0.18f, h + 0.28f, 0), 0.13f, 0.1f, 0.3f,
                    new Color(0.7f, 0.4f, 0.28f, 1f));
            });
            // The random draw happens only when smoke is true, so a stack built with smoke false
            // takes nothing from the seeded sequence. Otherwise about 70% of stacks smoke, rising
            // over the left pot at x -0.18.
            if (smoke && rng.NextF() < 0.7f)
                k.Smoke(at + new Vector3(-0.18f, h + 0.55f, 0), rng.Range(0.9f, 1.3f));
        }

        /// A little colour per lot. Four shops in one touch is a picket line;
        /// varied shops are a village that grew, which is what the eye needs.
        private static Color Shade(Color c, Pcg rng, float by = 0.07f)
        {
            // With by 0.07 the factor falls in 0.93 to 1.07, so a red of 0.5 lands between 0.465
            // and 0.535.
            float k = rng.Range(1 - by, 1 + by);
            // Alpha is always forced to 1, whatever c carried.
            return new Color(c.R * k, c.G * k, c.B * k, 1);
        }

        /// WOOD, CORDED. Five layers of nine, end caps SHOWING.
        private static void Firewood(Towns.Kit k, Vector3 at, Pcg rng)
        {
            k.As("wood", () =>
            {
                for (int L = 0; L < 5; L++)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        float r = rng.Range(0.07f, 0.1f);
                        // The nine logs start at x -0.75 and step 0.19, so the last sits at 0.77.
                        // The five layers step 0.17 up from 0.09, so the top layer is at 0.77.
                        Vector3 c = at + new Vector3(-0.75f + i * 0.19f, 0.09f + L * 0.17f, 0f);
                        // Each log runs 0.48 along z, matching the 0.5 depth of the collision box
                        // below.
                        k.Pole(c + new Vector3(0f, 0f, -0.24f), c + new Vector3(0f, 0f, 0.24f), r,
                            Shade(new Color(0.5f, 0.38f, 0.26f, 1f), rng, 0.15f));
                    }
                }
            });
            // A single box of 1.8 by 0.9 by 0.5 stands in for the whole pile as its collision
            // shape. It is centred 0.45 up so its base sits on the ground, and it is placed
            // through k.Frame like the drawn logs.
            k.Shapes.Add((new BoxShape3D { Size = new Vector3(1.8f, 0.9f, 0.5f) },
                k.Frame * new Transform3D(Basis.Identity, at + new Vector3(0, 0.45f, 0))));
        }

        /// Furnishes a building's interior: a shop when it has a trade, a home otherwise.
        private static void Inside(Towns.Kit k, Town town, Towns.Look look, Towns.Style st,
            Pcg rng, float w, float d, float h0, string trade)
        {
            // back is 0.3 inside the rear wall, and every piece placed against the back is
            // measured from it.
            float back = d * 0.5f - 0.3f, floor = 0.2f;
            Color wood = Shade(look.Floor * 1.1f, rng, 0.07f);

            // A hanging lamp: a lit room is a different place.
            k.Glow(new Vector3(0, h0 - 0.55f, 0.4f), new Vector3(0.18f, 0.26f, 0.18f));
            k.As("iron", () => k.Beam(new Vector3(0, h0 - 0.2f, 0.4f),
                new Vector3(0, h0 - 0.42f, 0.4f), 0.02f, 0.02f, new Color(0.16f, 0.16f, 0.17f, 1f)));

            // A non-empty trade picks the shop branch, which returns early, so shops and homes
            // never mix. A null trade throws here.
            if (trade.Length > 0)
            {
                // A SHOP does not have a sleeping room. It is the work bench and
                // the customer counter, with shelves against the back wall.
                float cw = Mathf.Min(w - 2.4f, 4.4f);
                k.As("deck", () =>
                {
                    k.Box(new Vector3(0, floor + 0.5f, back - 2f), new Vector3(cw, 1f, 0.6f), wood);
                    // The top overhangs the counter by 0.08 at each end and sits at 1.03, just
                    // over the 1 m tall body.
                    k.Box(new Vector3(0, floor + 1.03f, back - 2f), new Vector3(cw + 0.16f, 0.06f, 0.72f),
                        wood * 1.15f, false);
                    // Shelves along the back wall.
                    for (int L = 0; L < 3; L++)
                        k.Box(new Vector3(0, floor + 0.7f + L * 0.62f, back - 0.2f),
                            new Vector3(w - 1.4f, 0.05f, 0.36f), wood, false);
                    // The two uprights stand 0.55 in from each side wall, just inside the w - 1.4
                    // wide shelves.
                    k.Box(new Vector3(-w * 0.5f + 0.55f, floor + 1.25f, back - 0.2f), new Vector3(0.07f, 2.1f, 0.36f), wood, false);
                    k.Box(new Vector3(w * 0.5f - 0.55f, floor + 1.25f, back - 0.2f), new Vector3(0.07f, 2.1f, 0.36f), wood, false);
                });
                k.As("cloth", () =>
                {
                    for (int L = 0; L < 3; L++)
                        for (float sx = -w * 0.5f + 0.9f; sx <= w * 0.5f - 0.8f; sx += rng.Range(0.24f, 0.4f))
                        {
                            float sh = rng.Range(0.16f, 0.38f);
                            // About half the goods take a produce colour and the rest take a
                            // varied sacking brown.
                            Color c = rng.NextF() < 0.5f ? Shade(Produce[rng.Range(0, Produce.Length)], rng, 0.2f) : Shade(new Color(0.6f, 0.5f, 0.38f, 1f), rng, 0.25f);
                            // Goods are centred at half their own height above 0.73. The shelf top
                            // is at 0.725, so each item rests on its board.
                            k.Box(new Vector3(sx, floor + 0.73f + L * 0.62f + sh * 0.5f, back - 0.2f),
                                new Vector3(rng.Range(0.12f, 0.2f), sh, 0.2f), c, false);
                        }
                }); // goods on the shelves
                Thing(k, rng.NextF() < 0.5f ? "jug" : "vase",
                    new Vector3(cw * 0.3f, floor + 1.06f, back - 2f), rng.Range(0f, 6f), look);
                // The jug or vase and the basket sit on the counter top at 0.3 of its width to
                // either side.
                Thing(k, "basket", new Vector3(-cw * 0.3f, floor + 1.06f, back - 2f), rng.Range(0f, 6f), look);
                Thing(k, "stool", new Vector3(cw * 0.5f + 0.5f, floor, back - 1.2f), 0f, look);
                // Storage in the open FRONT corners — out of the doorway's way, and a bench
                // should not have a barrel on it.
                Thing(k, rng.NextF() < 0.5f ? "barrel" : "crate",
                    new Vector3(-w * 0.5f + 0.8f, floor, -d * 0.5f + 1f), rng.Range(0f, 6f), look);
                // The storage stands in the front corners, 0.8 in from each side wall.
                Thing(k, "sack", new Vector3(w * 0.5f - 0.8f, floor, -d * 0.5f + 1.1f), rng.Range(0f, 6f), look);
                return;
            }

            // A HEARTH: a mantel over a hood with both jambs carried DOWN, and the
            // fire between them at floor level.
            Color stone = st.Flat ? st.Tints[0] * 0.9f : st.Stone;
            {
                // The hearth goes on one side, chosen at random, at 0.22 of the width from the
                // centre.
                float hx = rng.NextF() < 0.5f ? -w * 0.22f : w * 0.22f;
                k.As(st.Flat ? "adobe" : "brick", () =>
                {
                    // The hood is the house's own masonry, carried down to the floor.
                    k.Box(new Vector3(hx - 0.75f, floor + 0.7f, back - 0.25f), new Vector3(0.3f, 1.4f, 0.5f), stone);
                    k.Box(new Vector3(hx + 0.75f, floor + 0.7f, back - 0.25f), new Vector3(0.3f, 1.4f, 0.5f), stone);
                    // The jambs reach from the floor to 1.4, and this lintel spans 1.8 from 1.4 to
                    // 1.7. That exactly covers both jambs' outer faces at hx ± 0.9.
                    k.Box(new Vector3(hx, floor + 1.55f, back - 0.25f), new Vector3(1.8f, 0.3f, 0.5f), stone);
                    // The hood rises from 1.7 to 2.7 and is set back 0.1 further than the jambs.
                    k.Box(new Vector3(hx, floor + 2.2f, back - 0.15f), new Vector3(1.2f, 1f, 0.3f), stone, false);
                });
                // The glow fits inside the 1.2 gap between the jambs.
                k.Glow(new Vector3(hx, floor + 0.25f, back - 0.2f), new Vector3(0.9f, 0.3f, 0.3f));
                // The fire's own warmth, in front of the mouth.
                k.Light(new Vector3(hx, floor + 0.6f, back - 0.9f), 5.5f, 1.3f, new Color(1f, 0.55f, 0.25f, 1f));
                // Negating hx puts the table on the side away from the hearth.
                Thing(k, "table", new Vector3(-hx * 1.2f, floor, 0.2f), rng.Range(-0.3f, 0.3f), look);
                // A CHAIR AT EACH END.
                if (Art.Available)
                {
                    // The chairs sit 0.8 on either side of the table's z of 0.2. One is turned by
                    // pi, so they face each other across it.
                    k.Prop("painted_wooden_chair_01", "", new Vector3(-hx * 1.2f, floor, 1f), Mathf.Pi, 0.96f);
                    k.Prop("painted_wooden_chair_01", "", new Vector3(-hx * 1.2f, floor, -0.6f), 0f, 0.96f);
                }
                // A BED on the side away from the hearth, with cloth on the frame and a pillow at its head.
                float bx = (hx > 0 ? -1 : 1) * (w * 0.5f - 0.85f);
                // bx also takes the side opposite the hearth, 0.85 in from the wall.
                k.As("deck", () => k.Box(new Vector3(bx, floor + 0.25f, back - 1.2f), new Vector3(1f, 0.5f, 2f), wood));
                k.As("cloth", () =>
                {
                    // A BED MAT over the frame, a pillow, and a RUG on the floor.
                    k.Box(new Vector3(bx, floor + 0.55f, back - 1.35f), new Vector3(0.98f, 0.12f, 1.6f),
                        Shade(st.Cloths[rng.Range(0, st.Cloths.Length)], rng, 0.07f), false);
                    // The pillow goes at the end of the bed nearer the back wall.
                    k.Box(new Vector3(bx, floor + 0.6f, back - 0.4f), new Vector3(0.7f, 0.14f, 0.36f),
                        new Color(0.9f, 0.88f, 0.8f, 1f), false);
                    // The rug is 3 narrower than the room and never wider than 2.4.
                    k.Box(new Vector3(0, floor + 0.012f, -0.6f),
                        new Vector3(Mathf.Min(2.4f, w - 3f), 0.02f, 1.5f),
                        Shade(st.Cloths[rng.Range(0, st.Cloths.Length)] * 0.8f, rng, 0.07f), false);
                });
                // The crate stands at -bx, across from the bed and by the front wall.
                Thing(k, "crate", new Vector3(-bx, floor, -d * 0.5f + 0.9f), 0.2f, look);
                // The bucket sits 1.3 to the right of the hearth centre.
                Thing(k, "bucket", new Vector3(hx + 1.3f, floor, back - 0.5f), 0f, look);
            }
        }
    }
}
