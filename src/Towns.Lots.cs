/*
 * Builds the geometry for one town lot, with every piece placed in the lot's own space: x runs
 * across the width W, z along the depth D, and the street front is at z = -D/2, where signs and
 * labels are turned by Pi to face outward. A Pcg generator seeded from the lot feeds every random
 * choice in a fixed order, so the same lot always comes out the same. Housing kinds are passed
 * whole to House, and Special may then claim the lot. Otherwise a switch on the kind builds it
 * from shared helpers (Shell, Porch, Window, Chimney, Stilts, Lantern) and from Kit primitives and
 * props.
 */
using Godot;

namespace ZaltaNia;

public static partial class Towns
{
    /// <summary>
    /// The same Kit, Look and generator are passed on to every helper, so each call must come in
    /// this order: adding, removing or reordering any rng draw shifts every later random value and
    /// changes how the lot looks.
    /// </summary>
    static void BuildLot(Kit k, Town town, Lot lot, Look look)
    {
        var rng = new Pcg((ulong)lot.Seed);
        // Picks one wall colour from the palette before anything else, so the first draw of every
        // lot always goes to the wall.
        var wall = look.Walls[rng.Range(0, look.Walls.Length)];
        float tint = rng.Range(0.92f, 1.08f);
        // Scales the RGB channels by the tint, between 0.92 and 1.08, and forces alpha to 1. For
        // example, a red channel of 0.50 with tint 1.08 becomes 0.54.
        wall = new Color(wall.R * tint, wall.G * tint, wall.B * tint, 1);
        float W = lot.W, D = lot.D;
        var paper = new Color(0.86f, 0.80f, 0.64f, 1);
        var ink = new Color(0.16f, 0.10f, 0.07f, 1);

        // ------------------------------------------------------------ Housing
        if (lot.Kind is LotKind.House or LotKind.Saloon or LotKind.Hotel or LotKind.Cabin or LotKind.DeckCabin)
        {
            // Housing kinds are built entirely by House, and the return keeps the switch below
            // from adding anything on top.
            House(k, town, lot, look, rng);
            return;
        }

        // When Special reports true it has handled the lot, and nothing more is built here.
        if (Special(k, town, lot, look, rng)) return;

        switch (lot.Kind)
        {
            // -------------------------------------------------------------- Shop
            case LotKind.Shop:
            {
                float eave = rng.Range(3.3f, 3.8f);
                Shell(k, W, D, eave, wall, look, 1.5f, 2.3f, true);
                Porch(k, W, D, 2.95f, look);
                // The false front rises co above the eave: centred at eave + co/2, it spans eave
                // to eave + co. With eave 3.5 and co 2 it covers 3.5 to 5.5.
                float co = rng.Range(1.5f, 2.2f);
                k.Box(new Vector3(0, eave + co * 0.5f, -D * 0.5f + .15f), new Vector3(W, co, .3f), wall * 1.05f, true);
                // A raised crest on the false front appears on about 60% of lots. This draw
                // happens even when the crest is skipped, so later draws stay aligned.
                if (rng.NextF() < .6f) k.Box(new Vector3(0, eave + co + .3f, -D * 0.5f + .15f),
                    new Vector3(W * .46f, .6f, .3f), wall * 1.05f);
                k.Box(new Vector3(0, eave + co + .06f, -D * 0.5f + .13f), new Vector3(W + .2f, .12f, .4f), look.Trim);
                // The paper sign sits 0.04 in front of the fascia's front face, and the label 0.05
                // further out, so the three layers never share a plane.
                k.Box(new Vector3(0, eave + co * 0.5f, -D * 0.5f - .04f), new Vector3(W * .78f, .9f, .08f), paper);
                // The shop name comes from the seed bits above bit 3, not from the generator, so
                // it uses no draw. Seed 45 gives 45 >> 3 = 5, which picks index 5 when there are
                // eight names.
                k.Label(ShopNames[(lot.Seed >> 3) % ShopNames.Length], new Vector3(0, eave + co * 0.5f, -D * 0.5f - .09f), Mathf.Pi, .52f, ink);
                if (look.Snow) k.Box(new Vector3(0, eave + .08f, .15f), new Vector3(W, .16f, D - .3f), look.Roof);
                // Barrels and the crate stand outside the front wall at z below -D/2, each turned
                // by a random yaw. Each optional prop uses one draw for the test and, only when it
                // is placed, one more for its yaw.
                k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(W * .5f - .7f, .24f, -D * .5f - 1.5f), rng.Range(0, 6f), .9f, new Vector3(.56f, .9f, .56f));
                if (rng.NextF() < .6f) k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(W * .5f - 1.4f, .24f, -D * .5f - 1.9f), rng.Range(0, 6f), .9f, new Vector3(.56f, .9f, .56f));
                if (rng.NextF() < .7f) k.Prop("wooden_crate_02", "crate", new Vector3(-W * .5f + .9f, .24f, -D * .5f - 1.4f), rng.Range(-.3f, .3f), 1.15f, new Vector3(.52f, .44f, 1.15f));
                // The table, crate, barrel and chair sit near the back wall at +D/2 as interior
                // furnishing. Their placement and yaw are fixed and use no draws.
                k.Prop("WoodenTable_01", "", new Vector3(0, .2f, D * .5f - 2.6f), 0, 2.6f, new Vector3(2.6f, .8f, .95f));
                k.Prop("wooden_crate_02", "crate", new Vector3(W * .5f - .8f, .2f, D * .5f - 1f), .2f, 1.15f, new Vector3(.52f, .44f, 1.15f));
                k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(-W * .5f + .7f, .2f, D * .5f - .8f), 1, .9f, new Vector3(.56f, .9f, .56f));
                k.Prop("painted_wooden_chair_01", "", new Vector3(.4f, .2f, D * .5f - 1.5f), Mathf.Pi, .96f);
                break;
            }
            // ----------------------------------------------------- Saloon/Hotel
            case LotKind.Saloon:
            case LotKind.Hotel:
            {
                // The eave at 6.6 gives two storeys, and the slab at 3.3 below is the upper floor.
                const float eave = 6.6f;
                Shell(k, W, D, eave, wall, look, 1.9f, 2.3f, true);
                // upper floor
                k.Box(new Vector3(0, 3.3f, 0), new Vector3(W - .5f, .2f, D - .5f), look.Floor, true);
                Porch(k, W, D, 3.25f, look);
                // The balcony slab is 2.9 deep and centred 1.3 in front of the wall, so it reaches
                // 0.15 into the wall. Its rail runs at -D/2 - 2.6, near the outer edge.
                float poF = -D * 0.5f - 1.3f;
                k.Box(new Vector3(0, 3.34f, poF), new Vector3(W + .3f, .16f, 2.9f), look.Floor, true);
                k.Box(new Vector3(0, 4.3f, -D * 0.5f - 2.6f), new Vector3(W + .3f, .1f, .1f), look.Trim);
                // The rail has eleven balusters, one every W/10 from -W/2 to +W/2. The 0.01 slack
                // keeps the last one even when repeated float addition lands just past W/2; W = 10
                // gives x = -5, -4, ... 5.
                for (float x = -W * .5f; x <= W * .5f + 0.01f; x += W / 10f)
                    k.Box(new Vector3(x, 3.85f, -D * 0.5f - 2.6f), new Vector3(.08f, .9f, .08f), look.Trim);
                // Four upper windows run from 2 in from the left edge, stepping (W - 4)/3. The
                // -1.9 bound keeps the last one at W/2 - 2 despite rounding; W = 10 gives x = -3,
                // -1, 1, 3.
                for (float x = -W * .5f + 2f; x <= W * .5f - 1.9f; x += (W - 4f) / 3f)
                    Window(k, new Vector3(x, 4.9f, -D * 0.5f), 0, 1.2f, look, 1.5f);
                // parapet fascia + sign
                k.Box(new Vector3(0, eave + 1.1f, -D * 0.5f + .15f), new Vector3(W, 2.2f, .3f), wall * 1.05f, true);
                k.Box(new Vector3(0, eave + 2.5f, -D * 0.5f + .15f), new Vector3(W * .5f, .7f, .3f), wall * 1.05f);
                k.Box(new Vector3(0, eave + 1.1f, -D * 0.5f - .04f), new Vector3(W * .8f, 1.2f, .08f), paper);
                k.Label(lot.Kind == LotKind.Saloon ? "SALOON" : "HOTEL", new Vector3(0, eave + 1.1f, -D * 0.5f - .09f), Mathf.Pi, .85f, ink);
                // The two door leaves are yawed by +0.35 and -0.35 so they stand open in opposite
                // directions.
                k.Box(new Vector3(-.5f, 1.25f, -D * 0.5f + .1f), new Vector3(.8f, 1.1f, .06f), look.Trim, false, .35f);
                k.Box(new Vector3(.5f, 1.25f, -D * 0.5f + .1f), new Vector3(.8f, 1.1f, .06f), look.Trim, false, -.35f);
                if (lot.Kind == LotKind.Saloon)
                {
                    k.Box(new Vector3(-W * .5f + 1.6f, .75f, 1), new Vector3(.7f, 1.1f, D - 5), look.Trim, true);
                    for (int i = 0; i < 3; i++)
                    {
                        // The tables alternate between x = 1.5 and 4.1 and step 2.6 in z: (1.5,
                        // -2.6), (4.1, 0), (1.5, 2.6).
                        var pp = new Vector3(1.5f + (i % 2) * 2.6f, .2f, -2.6f + i * 2.6f);
                        // Without Art a plain cylinder stands in for each table. With Art, each
                        // table gets a prop and a chair on either side, 0.8 apart in z.
                        if (!Art.Available) k.Cyl(pp + new Vector3(0, .4f, 0), .6f, .6f, .8f, look.Floor * .9f, true, 10);
                        else
                        {
                            k.Prop("WoodenTable_01", "", pp, i * .5f, 1.7f, new Vector3(1.5f, .55f, .7f));
                            k.Prop("painted_wooden_chair_01", "", pp + new Vector3(0, 0, .8f), Mathf.Pi + i * .5f, .96f);
                            k.Prop("painted_wooden_chair_01", "", pp + new Vector3(0, 0, -.8f), i * .5f, .96f);
                        }
                    }
                    k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(-W * .5f + .8f, .2f, D * .5f - .9f), .5f, .9f, new Vector3(.56f, .9f, .56f));
                    k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(-W * .5f + .8f, .2f, D * .5f - 1.6f), 2.5f, .9f, new Vector3(.56f, .9f, .56f));
                }
                break;
            }
            // --------------------------------------------------------- Cabins
            case LotKind.Cabin:
            case LotKind.DeckCabin:
            {
                if (lot.Kind == LotKind.DeckCabin)
                {
                    // A deck cabin stands on a platform 1.2 wider than the cabin on every side,
                    // with stilts under the enlarged footprint.
                    k.Box(new Vector3(0, -.15f, 0), new Vector3(W + 2.4f, .3f, D + 2.4f), look.Floor);
                    Stilts(k, W + 2.4f, D + 2.4f, look);
                }
                float eave = rng.Range(2.7f, 3.1f);
                Shell(k, W, D, eave, wall, look, 1.3f, 2.15f, true);
                // This coin flip picks between the two roof styles Kit.Roof offers. The roof
                // overhangs the walls by 0.45 each side.
                bool gable = rng.NextF() < .5f;
                k.Roof(eave, W + .9f, D + .9f, rng.Range(1.7f, 2.4f), look.Roof, gable);
                Chimney(k, new Vector3(W * .5f - 1.1f, eave, D * .5f - 1.4f), 2.6f, look);
                k.Prop("WoodenTable_01", "", new Vector3(-W * .5f + 1.6f, .2f, D * .5f - 1.3f), Mathf.Pi / 2, 1.7f, new Vector3(.7f, .55f, 1.5f));
                k.Prop("painted_wooden_chair_01", "", new Vector3(-W * .5f + 2.4f, .2f, D * .5f - 1.3f), -Mathf.Pi / 2, .96f);
                k.Prop("wooden_bucket_01", "bucket", new Vector3(W * .5f - .7f, .2f, -D * .5f + .7f), 0, .36f);
                if (lot.Kind == LotKind.Cabin)
                {
                    // The cabin porch is capped at 4.2 wide, and the barrel is placed just past
                    // that capped edge so it stays beside the porch on wide cabins.
                    Porch(k, Mathf.Min(W, 4.2f), D, 2.5f, look, 1.6f, rng.NextF() < .6f);
                    k.Prop("wine_barrel_01", "=wine_barrel_01", new Vector3(Mathf.Min(W, 4.2f) * .5f + .5f, 0, -D * .5f - .5f), rng.Range(0, 6f), .9f, new Vector3(.56f, .9f, .56f));
                }
                else Lantern(k, new Vector3(-W * .5f - .5f, 0, -D * .5f - .6f), look);
                break;
            }
            // -------------------------------------------------------- Church
            case LotKind.Church:
            {
                var whitewash = new Color(0.9f, 0.89f, 0.85f, 1);
                Shell(k, W, D, 5.2f, whitewash, look, 1.8f, 2.8f, true);
                k.Roof(5.2f, W + .8f, D + .6f, 3.2f, look.Roof);
                // steeple + belfry
                k.Box(new Vector3(0, 6, -D * .5f + 1.7f), new Vector3(3.4f, 12, 3.4f), whitewash, true);
                // A four-sided cylinder with top radius 0 gives a pyramid spire from 12 to 17.2.
                // Turning it 45° lines its faces up with the square shaft.
                k.Cyl(new Vector3(0, 14.6f, -D * .5f + 1.7f), 2.7f, 0, 5.2f, look.Roof, true, 4, false, new Basis(Vector3.Up, Mathf.Pi / 4));
                k.Box(new Vector3(0, 18, -D * .5f + 1.7f), new Vector3(.14f, 1.5f, .14f), look.Trim);
                k.Box(new Vector3(0, 18.2f, -D * .5f + 1.7f), new Vector3(.8f, .14f, .14f), look.Trim);
                Window(k, new Vector3(0, 9.4f, -D * .5f), 0, 1f, look, 1.8f);
                // Each bay 3.4 deep gets a side window on each wall and a pair of pews. D = 16
                // gives bays at z = -3, 0.4 and 3.8, and stops before 7.2 because the limit is 6.
                for (float z = -D * .5f + 5; z < D * .5f - 2; z += 3.4f)
                {
                    Window(k, new Vector3(-W * .5f, 3.2f, z), Mathf.Pi / 2, .9f, look, 2.2f);
                    Window(k, new Vector3(W * .5f, 3.2f, z), -Mathf.Pi / 2, .9f, look, 2.2f);
                    // pews
                    k.Box(new Vector3(-1.9f, .5f, z + 1), new Vector3(2.6f, .6f, .5f), look.Floor, true);
                    k.Box(new Vector3(1.9f, .5f, z + 1), new Vector3(2.6f, .6f, .5f), look.Floor, true);
                }
                break;
            }
            // ------------------------------------------------ Barns and warehouses
            case LotKind.Barn:
            case LotKind.Warehouse:
            {
                bool barn = lot.Kind == LotKind.Barn;
                // Barns use a fixed red scaled by the same tint as other walls, while warehouses
                // keep the wall colour drawn from the palette.
                var red = barn ? new Color(0.55f, 0.2f, 0.16f, 1) * tint : wall;
                float eave = barn ? 4.6f : 5.2f;
                Shell(k, W, D, eave, red, look, 3.6f, 3.4f, false);
                // Force overrides the material only for this roof call and is cleared right after.
                // Snowy looks get no override, so their roof keeps its normal material.
                k.Force = look.Snow ? null : "metal";
                k.Roof(eave, W + .8f, D + .8f, barn ? 3.6f : 2.2f, look.Roof);
                k.Force = null;
                // door track
                k.Box(new Vector3(0, eave * .5f, -D * 0.5f - .02f), new Vector3(W, .16f, .06f), barn ? new Color(.9f,.88f,.82f,1) : look.Trim);
                for (int i = 0; i < 4; i++)
                {
                    float cube = barn ? 1.3f : 1.1f;
                    // crates / hay bales stacked in the yard
                    k.Box(new Vector3(-W * .5f + 1.4f + (i % 2) * 1.5f, .2f + cube * .5f + (i / 2) * cube * (barn ? 0 : 1), D * .5f - 1.4f - (barn ? (i / 2) * 1.5f : 0)),
                        new Vector3(cube, cube, cube), barn ? new Color(.78f,.66f,.3f,1) : look.Floor * 1.1f, true);
                }
                if (!barn) k.Label("HARBOUR STORES", new Vector3(0, eave - .6f, -D * 0.5f - .06f), Mathf.Pi, .6f, new Color(.9f,.9f,.86f,1));
                break;
            }
            case LotKind.WaterTower:
            {
                // wooden trestle legs
                foreach (var (lx, lz) in new[] { (-2f, -2f), (2f, -2f), (-2f, 2f), (2f, 2f) })
                    k.Box(new Vector3(lx, 3.6f, lz), new Vector3(.3f, 7.2f, .3f), look.Trim, true);
                k.Box(new Vector3(0, 3.4f, -2f), new Vector3(4, .14f, .14f), look.Trim);
                k.Box(new Vector3(0, 3.4f, 2f), new Vector3(4, .14f, .14f), look.Trim);
                k.Box(new Vector3(-2f, 3.4f, 0), new Vector3(.14f, .14f, 4), look.Trim);
                k.Box(new Vector3(2f, 3.4f, 0), new Vector3(.14f, .14f, 4), look.Trim);
                k.Box(new Vector3(0, 7.3f, 0), new Vector3(5.4f, .2f, 5.4f), look.Floor, true);
                // The tank spans 7.4 to 10.8, a trim band rings it at mid height, and a flat cone
                // caps it. The town name is set at z -2.56, on the band's front edge.
                k.Cyl(new Vector3(0, 9.1f, 0), 2.5f, 2.5f, 3.4f, wall, true, 14);
                k.Cyl(new Vector3(0, 9.1f, 0), 2.56f, 2.56f, .16f, look.Trim, false, 14);
                k.Cyl(new Vector3(0, 11.5f, 0), 2.8f, 0, 1.5f, look.Roof, false, 14);
                k.Label(town.Name.ToUpperInvariant(), new Vector3(0, 9.2f, -2.56f), Mathf.Pi, .42f, new Color(.92f, .9f, .84f, 1));
                break;
            }
            case LotKind.Windmill:
            {
                // The tower is a four-sided tapering cylinder turned 45°, from radius 1.7 at the
                // base to 0.3 at 11.
                k.Cyl(new Vector3(0, 5.5f, 0), 1.7f, .3f, 11, look.Trim, true, 4, false, new Basis(Vector3.Up, Mathf.Pi / 4));
                k.Box(new Vector3(0, 11, 0), new Vector3(.6f, .4f, 1.6f), look.Trim);
                // The quarter turn about X stands the sail disc and hub upright in the front
                // plane. The fin at z +1.6 trails behind as a tail vane.
                var rot = new Basis(Vector3.Right, Mathf.Pi / 2);
                k.Cyl(new Vector3(0, 11, -.9f), 2.3f, 2.3f, .06f, new Color(.7f,.72f,.74f,1), false, 18, false, rot);
                k.Cyl(new Vector3(0, 11, -.95f), .4f, .4f, .1f, look.Trim, false, 10, false, rot);
                k.Box(new Vector3(0, 11.3f, 1.6f), new Vector3(.06f, 1.4f, 1.7f), new Color(.62f, .2f, .16f, 1));
                k.Cyl(new Vector3(2.4f, .5f, 0), 1.3f, 1.3f, 1, look.Stone, true, 12);
                break;
            }
            case LotKind.ClockTower:
            {
                // Lake towns get a taller tower faced in the first wall colour instead of stone.
                // This is keyed on the town kind, not on look.Snow.
                bool snow = town.Kind == TownKind.Lake;
                float top = snow ? 13f : 11f;
                k.Box(new Vector3(0, top * 0.5f, 0), new Vector3(3.8f, top, 3.8f), snow ? look.Walls[0] : look.Stone, true);
                k.Box(new Vector3(0, top + .15f, 0), new Vector3(4.6f, .3f, 4.6f), look.Trim);
                foreach (var (cx, cz) in new[] { (-1.7f, -1.7f), (1.7f, -1.7f), (-1.7f, 1.7f), (1.7f, 1.7f) })
                    k.Box(new Vector3(cx, top + 1.5f, cz), new Vector3(.3f, 2.4f, .3f), look.Trim);
                // glowing lantern
                k.Glow(new Vector3(0, top + 1.3f, 0), new Vector3(1.3f, 1.5f, 1.3f));
                k.Cyl(new Vector3(0, top + 4, 0), 3.3f, 0, 2.8f, look.Roof, false, 4, false, new Basis(Vector3.Up, Mathf.Pi / 4));
                // faces on the four sides
                for (int s = 0; s < 4; s++)
                {
                    float a = s * Mathf.Pi * .5f;
                    var face = new Basis(Vector3.Up, a) * new Basis(Vector3.Right, Mathf.Pi / 2);
                    // For side s the angle is s·90°. fwd = (-sin a, 0, -cos a) gives (0, 0, -1)
                    // for the front face and (-1, 0, 0) for the next.
                    var fwd = new Vector3(-Mathf.Sin(a), 0, -Mathf.Cos(a));
                    // The white dial sits at 1.93, just outside the tower's half-width of 1.9,
                    // with the larger trim rim set just behind it.
                    k.Cyl(new Vector3(0, top - 2, 0) + fwd * 1.93f, 1.15f, 1.15f, .08f, Colors.White, false, 16, true, face);
                    k.Cyl(new Vector3(0, top - 2, 0) + fwd * 1.9f, 1.32f, 1.32f, .08f, look.Trim, false, 16, false, face);
                    k.Box(new Vector3(0, top - 1.6f, 0) + fwd * 2f, new Vector3(.1f, .9f, .04f), look.Trim, false, a);
                    // The minute hand is raised 0.4 along the face. The hour hand is pushed
                    // sideways by (fwd.Z, 0, -fwd.X), which lies at right angles to fwd, so on the
                    // front face it points 0.3 to the left.
                    k.Box(new Vector3(0, top - 2, 0) + fwd * 2f + new Vector3(fwd.Z, 0, -fwd.X) * .3f, new Vector3(.7f, .1f, .04f), look.Trim, false, a);
                }
                break;
            }
            case LotKind.Well:
                k.Cyl(new Vector3(0, .45f, 0), 1.2f, 1.2f, .9f, look.Stone, true, 12);
                // A thin dark disc just below the rim stands for the water surface.
                k.Cyl(new Vector3(0, .86f, 0), .95f, .95f, .1f, new Color(.1f, .16f, .2f, 1));
                k.Box(new Vector3(-1.05f, 1.5f, 0), new Vector3(.16f, 2.2f, .16f), look.Trim);
                k.Box(new Vector3(1.05f, 1.5f, 0), new Vector3(.16f, 2.2f, .16f), look.Trim);
                k.Roof(2.5f, 2.9f, 2f, .9f, look.Roof, true);
                break;
            case LotKind.Lodge:
                Shell(k, W, D, 4.4f, wall, look, 2.2f, 2.7f, true);
                k.Roof(4.4f, W + 1.4f, D + 1.4f, 4.4f, look.Roof, true);
                // The lodge porch is given a depth of 3 instead of the default, and the lodge sign
                // hangs further out than the signs on other buildings.
                Porch(k, W, D, 3.1f, look, 3f);
                Chimney(k, new Vector3(-W * .5f + 1.2f, 4.4f, 0), 5, look);
                Chimney(k, new Vector3(W * .5f - 1.2f, 4.4f, 0), 5, look);
                // showy sign
                k.Box(new Vector3(0, 3.75f, -D * 0.5f - 3.05f), new Vector3(6, .9f, .1f), paper);
                k.Label("FROSTPEAK LODGE", new Vector3(0, 3.75f, -D * 0.5f - 3.11f), Mathf.Pi, .5f, ink);
                // stone fireplace wall
                k.Box(new Vector3(0, .6f, D * .5f - 1.2f), new Vector3(3.2f, 1.2f, 1), look.Stone, true);
                k.Glow(new Vector3(0, .6f, D * .5f - 1.72f), new Vector3(1.6f, .7f, .06f));
                for (int i = 0; i < 2; i++) k.Box(new Vector3(-4.5f + i * 9, .6f, -1), new Vector3(1.2f, .8f, 4.5f), look.Floor, true);
                break;
            case LotKind.Observatory:
            {
                k.Cyl(new Vector3(0, 3.5f, 0), 5.2f, 5, 7, look.Stone, true, 16);
                k.Cyl(new Vector3(0, 7.1f, 0), 5.4f, 5.4f, .3f, look.Trim, false, 16);
                k.Dome(new Vector3(0, 7.2f, 0), 5, new Color(.36f, .6f, .52f, 1));
                // telescope tube + slit
                k.Glow(new Vector3(0, 9.6f, -3.6f), new Vector3(1.1f, 3.4f, 2.2f));
                k.Box(new Vector3(0, 1.3f, -5.05f), new Vector3(1.9f, 2.6f, .5f), look.Trim, true);
                k.Glow(new Vector3(0, 1.4f, -5.32f), new Vector3(1f, 2f, .05f));
                // windows in the tower wall
                for (int i = 0; i < 6; i++)
                {
                    // Windows go at odd multiples of 30°. Each sits on a ring of radius 5.12 with
                    // the same (-sin, -cos) direction used for the clock faces and is turned by
                    // its angle.
                    float a = (i + .5f) * Mathf.Tau / 6;
                    float sn = Mathf.Sin(a);
                    if (Mathf.Abs(sn) > .3f)
                        Window(k, new Vector3(-sn * 5.12f, 4.6f, -Mathf.Cos(a) * 5.12f), a, .8f, look, 1.6f);
                }
                k.Label("OBSERVATORY", new Vector3(0, 3.2f, -5.34f), Mathf.Pi, .36f, new Color(.9f, .88f, .8f, 1));
                break;
            }
            case LotKind.Lighthouse:
            {
                var white = new Color(0.92f, 0.91f, 0.88f, 1); var red = new Color(0.72f, 0.18f, 0.15f, 1);
                float h = 0, r = 3.8f;
                // There are five bands, each 4.8 tall and 0.32 narrower at the top, alternating
                // white and red. When the loop ends, h is 24 and r is 2.2, which places the
                // gallery (radius 3.2), the glowing lantern room and the red cap.
                for (int band = 0; band < 5; band++)
                {
                    float nr = r - .32f;
                    k.Cyl(new Vector3(0, h + 2.4f, 0), r, nr, 4.8f, band % 2 == 0 ? white : red, true, 16);
                    h += 4.8f; r = nr;
                }
                k.Cyl(new Vector3(0, h + .15f, 0), r + 1f, r + 1f, .3f, look.Trim, false, 16);
                k.Cyl(new Vector3(0, h + 1.6f, 0), 1.7f, 1.7f, 2.6f, Colors.White, false, 12, true);
                k.Cyl(new Vector3(0, h + 3.6f, 0), 2.3f, 0, 1.6f, red, false, 12);
                k.Box(new Vector3(0, 1.2f, -3.75f), new Vector3(1.5f, 2.4f, .4f), look.Trim);
                break;
            }
            case LotKind.Deck:
                k.Box(new Vector3(0, -.12f, 0), new Vector3(W, .36f, D), look.Floor, true);
                Stilts(k, W, D, look);
                break;
            case LotKind.Pier:
                k.Box(new Vector3(0, -.15f, 0), new Vector3(W, .3f, D), look.Floor, true);
                // A pair of piles goes every 8 along the pier, starting 1 in from the near end.
                for (float z = -D * .5f + 1; z <= D * .5f; z += 8)
                {
                    k.Box(new Vector3(-W * .5f + .2f, -3.2f, z), new Vector3(.36f, 7.4f, .36f), look.Trim * .9f);
                    k.Box(new Vector3(W * .5f - .2f, -3.2f, z), new Vector3(.36f, 7.4f, .36f), look.Trim * .9f);
                }
                // Lanterns start only 90 in and run every 22, so piers shorter than 96 get none.
                // Each is placed at the negated z, so D = 140 puts them at -20, -42 and -64.
                for (float z = -D * .5f + 90; z <= D * .5f - 6; z += 22) Lantern(k, new Vector3(W * .5f - .3f, 0, -z), look);
                // Two crates in the first two wall colours sit near the near end of the pier.
                k.Box(new Vector3(-1.6f, .5f, -D * .5f + 6f), new Vector3(1.1f, 1.0f, 1.1f), look.Walls[0], true);
                k.Box(new Vector3(-1.5f, .45f, -D * .5f + 7.6f), new Vector3(.9f, .9f, .9f), look.Walls[1], true);
                break;
            case LotKind.Lantern:
                Lantern(k, Vector3.Zero, look);
                break;
            case LotKind.Sign:
                k.Box(new Vector3(-1.5f, 1.3f, 0), new Vector3(.18f, 2.6f, .18f), look.Trim);
                k.Box(new Vector3(1.5f, 1.3f, 0), new Vector3(.18f, 2.6f, .18f), look.Trim);
                k.Box(new Vector3(0, 2.1f, 0), new Vector3(3.4f, 1f, .12f), paper);
                // The name is written twice, once on each face of the 0.12-thick board and turned
                // opposite ways, so it can be read from both sides.
                k.Label(town.Name.ToUpperInvariant(), new Vector3(0, 2.1f, -.08f), Mathf.Pi, .42f, ink);
                k.Label(town.Name.ToUpperInvariant(), new Vector3(0, 2.1f, .08f), 0, .42f, ink);
                break;
        }
    }
}
