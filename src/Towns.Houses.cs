/*
 * Builds one town building into a Kit from a lot, a town style and a random stream, and animates
 * the moving parts and lamps of the built world. House first draws the ground floor and door, then
 * stacks upper storeys on top of it, each with a possible jetty, windows and a balcony. It then
 * caps the building with one of three roof forms and dresses the shop front or house front. All of
 * House's choices come from the one rng stream in a fixed order, so adding, removing or reordering
 * a draw changes every pick after it. Roof paint and stylised roof ornaments are instead seeded
 * from lot.Seed, so the same lot always gets the same ones. Animate runs each frame over the
 * shared _spin, _swing and _lamps collections, ClearLife empties them, and FlagMaterial lazily
 * builds one cloth shader shared by every flag.
 */
using System;
using System.Collections.Generic;
using Godot;
using static ZaltaNia.Atlas;

namespace ZaltaNia;

public static partial class Towns
{
	/// <summary>
	/// Works in lot-local coordinates centred on the lot, with the front wall at z = -d/2 and
	/// everything outside the front at more negative z.
	/// </summary>
	static void House(Kit k, Town town, Lot lot, Look look, Pcg rng)
	{
		var st = StyleOf(town.Kind);
		float w = lot.W, d = lot.D;
		string b = lot.Trade;
		bool shop = b.Length > 0;
		// A positive lot.Tall is used as it stands; otherwise 1 plus a 75% and a 30% chance gives
		// 1 to 3 floors before clamping to st.MaxTall. If both chances hit and MaxTall is 2, the
		// house gets 2 floors. Because the ternary evaluates only one branch, these two draws
		// happen only when Tall is 0 or less.
		int floors = lot.Tall > 0 ? lot.Tall : Mathf.Clamp(1 + (rng.NextF() < 0.75f ? 1 : 0) + (rng.NextF() < 0.3f ? 1 : 0), 1, st.MaxTall);

		var gf = st.Ground[rng.Range(0, st.Ground.Length)];
		var up = st.Upper[rng.Range(0, st.Upper.Length)];
		var tint = Shade(st.Tints[rng.Range(0, st.Tints.Length)], rng, 0.07f);
		var stone = Shade(st.Stone, rng, 0.07f);
		// Masonry and rubble use the shaded stone colour, log uses the first tint unshaded, and
		// every other wall uses the random tint.
		Color groundC = gf is Wall.Stone or Wall.Rubble ? stone
			: gf == Wall.Log ? st.Tints[0] : tint;
		// Board over board reuses the ground tint so the two storeys match; every other case draws
		// and shades a fresh tint.
		Color upperC = up == Wall.Log ? Shade(st.Tints[rng.Range(0, st.Tints.Length)], rng, 0.07f)
			: up == Wall.Board && gf == Wall.Board ? tint
			: Shade(st.Tints[rng.Range(0, st.Tints.Length)], rng, 0.07f);
		var trim = town.Kind == TownKind.North ? st.Beam : look.Trim;
		var clothA = st.Cloths[rng.Range(0, st.Cloths.Length)];
		var clothB = st.Cloths[rng.Range(0, st.Cloths.Length)];
		// When both awning stripes pick the same cloth, the second becomes a fixed cream so the
		// stripes stay distinct.
		if (clothB == clothA) clothB = new Color(0.9f, 0.87f, 0.78f);

		// Storeys are tall enough to stand in.
		float h0 = rng.Range(3.05f, 3.4f);
		float hu = rng.Range(2.55f, 2.85f);

		// z of the ground-floor front face, reused below as the base for the door, step, sign,
		// goods and lamp.
		float front = -d * 0.5f;
		float h = 0;

		// A lot lower than the town stands on stilts, with a railed deck round it.
		bool stilted = st.Stilts && lot.Y < town.Y - 0.05f;
		// A stilted house sits on a deck 2.6 larger in each direction, so there is a 1.3 margin
		// all round. Rails run along the back and both sides, with the sides starting at -d/2 +
		// 0.4, which leaves the front open.
		if (stilted)
		{
			k.As("deck", () => k.Box(new Vector3(0, -0.15f, 0), new Vector3(w + 2.6f, 0.3f, d + 2.6f), look.Floor, true));
			Stilts(k, w + 2.6f, d + 2.6f, look, -0.3f);
			k.As("wood", () =>
			{
				k.Rail(new Vector3(-w * 0.5f - 1.2f, 0, d * 0.5f + 1.2f), new Vector3(w * 0.5f + 1.2f, 0, d * 0.5f + 1.2f), 0.95f, look.Trim, 1.4f, true, 0.09f);
				k.Rail(new Vector3(-w * 0.5f - 1.2f, 0, -d * 0.5f + 0.4f), new Vector3(-w * 0.5f - 1.2f, 0, d * 0.5f + 1.2f), 0.95f, look.Trim, 1.4f, true, 0.09f);
				k.Rail(new Vector3(w * 0.5f + 1.2f, 0, -d * 0.5f + 0.4f), new Vector3(w * 0.5f + 1.2f, 0, d * 0.5f + 1.2f), 0.95f, look.Trim, 1.4f, true, 0.09f);
			});
		}

		// The ground floor, with its opening cut for the door.
		float door = shop ? 1.5f : 1.2f;
		// k.As applies the named material to whatever its callback draws; the wall kind is mapped
		// to a material name by MatOf.
		k.As(MatOf(gf), () => Shell(k, w, d, h0, groundC, look, door, 2.2f, true, 0f));

		// Plaster, board and adobe walls stand on a low plinth either side of the door.
		if (gf == Wall.Plaster || gf == Wall.Board || gf == Wall.Adobe)
		{
			k.As(st.Flat ? "adobe" : "masonry", () =>
			{
				// Each plinth is centred on the wall between the door edge and the corner. With w
				// = 8 and door = 1.2 that span is 3.4 wide and centred at x = ±2.3, and the box
				// gets 0.1 extra width to meet the corner.
				k.Box(new Vector3(-(door + (w - door) * 0.5f) * 0.5f, 0.28f, front - 0.04f),
					new Vector3((w - door) * 0.5f + 0.1f, 0.56f, 0.1f), st.Flat ? tint * 0.82f : stone, false);
				k.Box(new Vector3((door + (w - door) * 0.5f) * 0.5f, 0.28f, front - 0.04f),
					new Vector3((w - door) * 0.5f + 0.1f, 0.56f, 0.1f), st.Flat ? tint * 0.82f : stone, false);
			});
		}
		if (gf == Wall.Frame)
		{
			// The frame timbers stop 0.2 short of the door opening on each side, so no beam
			// crosses the doorway.
			Timbers(k, new Vector3(-w * 0.5f, 0, front), new Vector3(-door * 0.5f - 0.2f, 0, front),
				h0, Vector3.Forward, st.Beam, rng, false);
			Timbers(k, new Vector3(door * 0.5f + 0.2f, 0, front), new Vector3(w * 0.5f, 0, front),
				h0, Vector3.Forward, st.Beam, rng, false);
		}
		if (gf == Wall.Log) Logs(k, w, d, 0, h0, Vector3.Zero, groundC);

		// The door itself, and a step.
		k.As("wood", () =>
		{
			rng.Range(0.5f, 1.25f);
			var doorC = Shade(look.Trim * 1.25f, rng, 0.07f);
			if (shop)
			{
				// A shop uses k.Door and passes the door's left edge x. A house builds its door
				// from a box centred at x = 0 plus a dark latch 0.2 in from the right edge.
				k.Door(new Vector3(-door * 0.5f, 0.18f, front + 0.125f), door, 2.02f, doorC);
			}
			else
			{
				// A house has a plain board door with a latch.
				k.Box(new Vector3(0, 1.19f, front + 0.125f),
					new Vector3(door, 2.02f, 0.12f), doorC, true);
				k.Box(new Vector3(door * 0.5f - 0.2f, 1.15f, front + 0.04f),
					new Vector3(0.07f, 0.07f, 0.1f), new Color(0.15f, 0.14f, 0.15f), false);
			}
			// The step is 0.25 wider than the door on each side and sits 0.6 deep in front of the
			// wall.
			k.Box(new Vector3(0, 0.09f, front - 0.3f), new Vector3(door + 0.5f, 0.18f, 0.6f),
				st.Flat ? tint * 0.8f : stone, false);
		});

		// A shop is lit inside,
		if (shop) k.Light(new Vector3(0, h0 - 0.7f, 0), Mathf.Min(w, d) * 0.9f, 0.9f);
		// and furnished inside.
		if (shop) Inside(k, town, look, st, rng, w, d, h0, b);

		// From here, h is the top of the highest storey drawn so far, and uw, ud and zc are the
		// width, depth and centre z of the current upper footprint.
		h = h0;
		float uw = w, ud = d;
		float zc = 0;				// moves forward as each jetty overhangs
		for (int f = 1; f < floors; f++)
		{
			// Each jetty adds st.Jetty of depth and moves the centre forward by half that, so the
			// back wall stays at d/2 and only the front grows. With d = 6 and Jetty = 0.4 the
			// first upper floor has ud = 6.4 and zc = -0.2, giving a front at -3.4 and a back at
			// 3.0.
			if (st.Jetty > 0)
			{
				// Each floor overhangs the one below it, on joists.
				ud += st.Jetty;
				zc -= st.Jetty * 0.5f;
				float fy = h + 0;
				// Joists are spaced every 0.85 across the width and span the overhang from the new
				// front face fz; a beam runs along that face.
				float fz = zc - ud * 0.5f;
				float depth = st.Jetty;
				k.As("wood", () =>
				{
					for (float gx = -uw * 0.5f + 0.2f; gx <= uw * 0.5f - 0.1f; gx += 0.85f)
						k.Box(new Vector3(gx, fy - 0.1f, fz + depth * 0.5f), new Vector3(0.16f, 0.2f, depth + 0.1f), st.Beam, false);
					k.Beam(new Vector3(-uw * 0.5f, fy + 0.02f, fz - 0.02f), new Vector3(uw * 0.5f, fy + 0.02f, fz - 0.02f), 0.12f, 0.2f, st.Beam);
				});
			}
			// Lambdas capture variables rather than values, so these per-iteration copies fix this
			// storey's height and footprint even though h, zc and ud change later in the loop.
			var y = h;
			var cz = zc;
			var cd = ud;
			k.As(MatOf(up), () => k.Box(new Vector3(0, y + hu * 0.5f, cz), new Vector3(uw, hu, cd), upperC, true));
			float hfz = cz - cd * 0.5f, hbz = cz + cd * 0.5f;
			// The four timber runs go round the storey (front, back, left, right), each given its
			// outward direction.
			if (up == Wall.Frame)
			{
				Timbers(k, new Vector3(-uw * 0.5f, y, hfz), new Vector3(uw * 0.5f, y, hfz),
					hu, Vector3.Forward, st.Beam, rng, true);
				Timbers(k, new Vector3(uw * 0.5f, y, hbz), new Vector3(-uw * 0.5f, y, hbz),
					hu, Vector3.Back, st.Beam, rng, true);
				Timbers(k, new Vector3(-uw * 0.5f, y, hbz), new Vector3(-uw * 0.5f, y, hfz),
					hu, Vector3.Left, st.Beam, rng, true);
				Timbers(k, new Vector3(uw * 0.5f, y, hfz), new Vector3(uw * 0.5f, y, hbz),
					hu, Vector3.Right, st.Beam, rng, true);
			}
			if (up == Wall.Log) Logs(k, uw, cd, y, hu, new Vector3(0, 0, cz), upperC);
			if (up == Wall.Board)
			{
				// Board with a batten at each front corner.
				k.As(town.Kind == TownKind.North ? "paint" : "wood", () =>
					{ foreach (float bs in new[] { -1f, 1f })
						k.Box(new Vector3(bs * (uw * 0.5f + 0.01f), y + hu * 0.5f, hfz - 0.01f),
							new Vector3(0.18f, hu, 0.06f), trim, false); });
			}
			// One window for every 2.7 m of wall.
			int win = Mathf.Max(1, Mathf.FloorToInt(uw / 2.7f));
			// The first upper floor of a wide house may get a balcony over the front,
			// more often in summit towns.
			bool jetty = f == 1 && (st.Jetty <= 0 || town.Kind == TownKind.Summit)
				&& rng.NextF() < (town.Kind == TownKind.Summit ? 0.85f : 0.35f) && uw > 6;
			// Windows sit in equal bays of width uw / win, where win = max(1, floor(uw / 2.7)).
			// With uw = 8 there are 2 windows at x = ±2, each min(1.15, 4 - 1.2) = 1.15 wide. A
			// bay too narrow for a 0.5 window is skipped, so uw = 1.6 gets none. The balcony flag
			// (jetty) holds only on the first upper floor of a house wider than 6 that either has
			// no jetties or is in a summit town.
			for (int g = 0; g < win; g++)
			{
				float gx = (g + 0.5f) / win * uw - uw * 0.5f;
				float ww = Mathf.Min(1.15f, uw / win - 1.2f);
				if (ww < 0.5f) continue;
				Window(k, new Vector3(gx, y + 1.45f, hfz), 0, ww, look, 1.25f);
				// The back window is rotated by π and mirrored to -gx, which lands on the same set
				// of bay centres because the bays are symmetric.
				Window(k, new Vector3(-gx, y + 1.45f, hbz), Mathf.Pi, ww, look, 1.25f);
				if (!st.Flat && rng.NextF() < 0.75f)
					Shutters(k, new Vector3(gx, y + 1.45f, hfz), ww, 1.25f, Shade(clothA * 0.8f, rng, 0.07f));
				// Flower boxes are never added to a storey with a balcony or in snow, and shutters
				// only ever go on the front face.
				if (!jetty && !look.Snow && rng.NextF() < (st.Flat ? 0.15f : 0.5f))
					FlowerBox(k, new Vector3(gx, y + 0.72f, hfz), ww + 0.2f, rng, look.Trim);
			}
			// The balcony floor reaches 1.2 out from the front face, with rails 1.15 out and
			// angled brackets every 1.6 that rise from 0.5 below the floor.
			if (jetty)
			{
				// The balcony: a floor, a rail round it and brackets under it.
				float fy = y, fz = hfz;
				k.As("wood", () =>
				{
					k.Box(new Vector3(0, fy + 0.06f, fz - 0.6f), new Vector3(uw - 0.4f, 0.12f, 1.2f), look.Floor, true);
					k.Rail(new Vector3(-uw * 0.5f + 0.25f, fy + 0.12f, fz - 1.15f), new Vector3(uw * 0.5f - 0.25f, fy + 0.12f, fz - 1.15f), 0.9f, st.Beam, 0.5f, false, 0.06f);
					k.Rail(new Vector3(-uw * 0.5f + 0.25f, fy + 0.12f, fz), new Vector3(-uw * 0.5f + 0.25f, fy + 0.12f, fz - 1.15f), 0.9f, st.Beam, 0.5f, false, 0.06f);
					k.Rail(new Vector3(uw * 0.5f - 0.25f, fy + 0.12f, fz), new Vector3(uw * 0.5f - 0.25f, fy + 0.12f, fz - 1.15f), 0.9f, st.Beam, 0.5f, false, 0.06f);
					for (float jx = -uw * 0.5f + 0.5f; jx <= uw * 0.5f - 0.4f; jx += 1.6f)
						k.Beam(new Vector3(jx, fy - 0.5f, fz), new Vector3(jx, fy - 0.0f, fz - 0.9f), 0.1f, 0.1f, st.Beam);
				});
			}
			h += hu;
		}

		var top = h;
		var roof = st.Roofs[rng.Range(0, st.Roofs.Length)];
		Color roofC = roof == "thatch" ? st.RoofTint : look.Roof;
		// The roof colour comes from a fresh Pcg seeded from lot.Seed * 31 + 7, so the choice does
		// not depend on how many draws came before; only the shading still uses rng.
		if (Stylised && !look.Snow)
		{
			// Each house's roof is painted one of the style's colours, picked by its seed.
			roofC = Shade(st.RoofPaint[new Pcg((ulong)lot.Seed * 31 + 7).Range(0, st.RoofPaint.Length)], rng, 0.07f);
		}
		// A flat roof is possible only in flat styles, never over a board ground floor, and then
		// with a 75% chance. turned is drawn for every house, whatever its roof.
		bool flat = st.Flat && gf != Wall.Board && rng.NextF() < 0.75f;
		bool turned = rng.NextF() < (town.Kind == TownKind.Summit ? 0.25f : 0.68f);
		// The roof's gable walls take the wall kind and colour of the top storey, or of the ground
		// floor on a single-storey house.
		var lastWall = floors > 1 ? up : gf;
		var topC = floors > 1 ? upperC : groundC;
		if (flat)
		{
			var y = top;
			var cz = zc;
			var cd = ud;
			// Stylised flat roofs get a rounded post at each corner and sometimes a
			// dome in the middle.
			if (Stylised)
			{
				// dice has its own lot-seeded stream, so the corner posts and the dome depend on
				// the lot alone. The posts sit 0.08 in from the ground-floor corners, and each
				// rises 0.55 to 1.05 above the roof.
				var dice = new Pcg((ulong)lot.Seed * 131 + 5);
				k.As("adobe", () =>
				{
					foreach (float sx in new[] { -1f, 1f })
						foreach (float sz2 in new[] { -1f, 1f })
						{
							var sr = y + 0.55f + dice.Range(0f, 0.5f);
							// A cylinder under a dome.
							k.Cyl(new Vector3(sx * (w * 0.5f - 0.08f), sr * 0.5f, sz2 * (d * 0.5f - 0.08f)), 0.66f, 0.34f, sr, groundC * 0.96f, false, 10);
							k.Dome(new Vector3(sx * (w * 0.5f - 0.08f), sr, sz2 * (d * 0.5f - 0.08f)), 0.36f, groundC * 1.02f);
						}
				});
				if (dice.NextF() < 0.55f)
				{
					// The dome radius is 27 to 36% of the smaller upper side, so an 8 by 6 top
					// gives 1.62 to 2.16.
					float r = Mathf.Min(uw, cd) * dice.Range(0.27f, 0.36f);
					var domeC = Shade(st.RoofPaint[dice.Range(0, st.RoofPaint.Length)], dice, 0.07f);
					// A drum with a dome over it and a metal finial on top.
					k.As("terracotta", () =>
					{
						k.Cyl(new Vector3(0, y + 0.45f, cz), r * 1.02f, r * 1.02f, 0.5f, topC * 0.97f, false, 16);
						k.Dome(new Vector3(0, y + 0.7f, cz), r, domeC);
					});
					k.As("iron", () => k.Pole(new Vector3(0, y + 0.7f + r * 0.95f, cz), new Vector3(0, y + 0.7f + r + 0.7f, cz), 0.05f, new Color(0.8f, 0.62f, 0.2f), 6));
					if (shop) k.Glow(new Vector3(0, y + 0.7f + r + 0.82f, cz), new Vector3(0.22f, 0.26f, 0.22f), 0f);
				}
			}
			k.As("adobe", () =>
			{
				// A slab, then a parapet of height eye round all four edges, with an optional
				// stepped front parapet above it.
				k.Box(new Vector3(0, y + 0.1f, cz), new Vector3(uw, 0.2f, cd), topC * 0.92f, true);
				float eye = rng.Range(0.45f, 0.75f);
				k.Box(new Vector3(0, y + 0.2f + eye * 0.5f, cz - cd * 0.5f + 0.15f), new Vector3(uw, eye, 0.3f), topC, true);
				k.Box(new Vector3(0, y + 0.2f + eye * 0.5f, cz + cd * 0.5f - 0.15f), new Vector3(uw, eye, 0.3f), topC, true);
				k.Box(new Vector3(-uw * 0.5f + 0.15f, y + 0.2f + eye * 0.5f, cz), new Vector3(0.3f, eye, cd), topC, true);
				k.Box(new Vector3(uw * 0.5f - 0.15f, y + 0.2f + eye * 0.5f, cz), new Vector3(0.3f, eye, cd), topC, true);
				if (rng.NextF() < 0.5f)
				{
					// A parapet stepping up.
					k.Box(new Vector3(0, y + 0.2f + eye + 0.3f, cz - cd * 0.5f + 0.15f), new Vector3(uw * 0.5f, 0.6f, 0.3f), topC, false);
					k.Box(new Vector3(0, y + 0.2f + eye + 0.8f, cz - cd * 0.5f + 0.15f), new Vector3(uw * 0.22f, 0.45f, 0.3f), topC, false);
				}
			});
			// Roof beams stick out front and back.
			k.As("wood", () =>
			{
				// Beam ends are spaced every 1.05 and poke 0.45 past the front and back faces.
				for (float gx = -uw * 0.5f + 0.6f; gx <= uw * 0.5f - 0.5f; gx += 1.05f)
				{
					k.Pole(new Vector3(gx, y - 0.25f, cz - cd * 0.5f - 0.45f), new Vector3(gx, y - 0.25f, cz - cd * 0.5f + 0.2f), 0.085f, st.Beam, 7);
					k.Pole(new Vector3(gx, y - 0.25f, cz + cd * 0.5f - 0.2f), new Vector3(gx, y - 0.25f, cz + cd * 0.5f + 0.45f), 0.085f, st.Beam, 7);
				}
			});
			if (rng.NextF() < 0.5f) Thing(k, "ladder", new Vector3(uw * 0.5f - 0.6f, 0, front - 0.35f), 0, look);
			// The flat roof's stack goes near the back-left corner of the top footprint.
			if (rng.NextF() < 0.6f) Stack(k, new Vector3(-uw * 0.5f + 0.9f, top, zc + ud * 0.5f - 0.9f), 1.5f, st, rng, true);
		}
		else if (gf == Wall.Board && st.Flat)
		{
			// A board house in a flat-roofed town gets a false front and a low gable roof.
			var y = top;
			// The false front is 2.2 tall above the roof line and full width, with a 0.5 cap over
			// the middle 55%.
			k.As("siding", () =>
			{
				k.Box(new Vector3(0, y + 1.1f, front + 0.13f), new Vector3(w, 2.2f, 0.26f), groundC * 1.04f, true);
				k.Box(new Vector3(0, y + 2.45f, front + 0.13f), new Vector3(w * 0.55f, 0.5f, 0.26f), groundC * 1.04f, false);
			});
			k.As("wood", () => k.Box(new Vector3(0, y + 2.24f, front + 0.1f), new Vector3(w + 0.3f, 0.12f, 0.4f), look.Trim, false));
			k.Gable(y, w, d - 0.3f, 0.9f, 0.2f, look.Roof, "shingle", groundC, "siding",
				look.Trim, false, new Vector3(0, 0, 0.15f), 0.17f, true, false);
		}
		else
		{
			// The rise is taken from the span across the ridge: ud when turned, uw otherwise. rise
			// is half that span times st.Pitch times 0.9 to 1.1, clamped to 1.2 to 6.5, so a span
			// of 8 at pitch 0.7 gives about 2.8.
			float eave = turned ? ud : uw;
			var rise = Mathf.Clamp(eave * 0.5f * st.Pitch * rng.Range(0.9f, 1.1f), 1.2f, 6.5f);
			k.Gable(top, uw, ud, rise, st.Over, roofC, look.Snow ? "snow" : roof, topC, MatOf(lastWall), trim, turned, new Vector3(0, 0, zc), 0.17f, true, shop);
			if (lastWall == Wall.Frame)
			{
				// Rafters framed to the slope, ridge and two purlins.
				k.As("wood", () =>
				{
					// For each side, back and fore are the ends of that eave line, on ±x when
					// turned and ±z otherwise, set 0.03 proud. A post rises from their midpoint to
					// 0.3 below the ridge, two posts at the quarter points reach 48% of the rise,
					// and a tie joins their tops.
					foreach (float side in new[] { -1f, 1f })
					{
						Vector3 back, fore, top2;
						if (turned)
						{
							back = new Vector3(side * (uw * 0.5f + 0.03f), top, zc - ud * 0.5f);
							fore = new Vector3(side * (uw * 0.5f + 0.03f), top, zc + ud * 0.5f);
						}
						else
						{
							back = new Vector3(-uw * 0.5f, top, zc + side * (ud * 0.5f + 0.03f));
							fore = new Vector3(uw * 0.5f, top, zc + side * (ud * 0.5f + 0.03f));
						}
						top2 = (back + fore) * 0.5f + new Vector3(0, rise, 0);
						k.Beam((back + fore) * 0.5f, top2 - new Vector3(0, 0.3f, 0), 0.16f, 0.09f, st.Beam);
						k.Beam(back.Lerp(fore, 0.25f) + new Vector3(0, 0.05f, 0), back.Lerp(fore, 0.25f) + new Vector3(0, rise * 0.48f, 0), 0.14f, 0.09f, st.Beam);
						k.Beam(back.Lerp(fore, 0.75f) + new Vector3(0, 0.05f, 0), back.Lerp(fore, 0.75f) + new Vector3(0, rise * 0.48f, 0), 0.14f, 0.09f, st.Beam);
						k.Beam(back.Lerp(fore, 0.25f) + new Vector3(0, rise * 0.48f, 0), back.Lerp(fore, 0.75f) + new Vector3(0, rise * 0.48f, 0), 0.14f, 0.09f, st.Beam);
					}
				});
			}
			// A window in the gable. Gable-fwd up high, and a little dormer box
			// a third of the way up the slope when the roof stands tall.
			if (!turned && rise > 2.0f) Window(k, new Vector3(0, top + rise * 0.36f, zc - ud * 0.5f), 0, 0.7f, look, 0.8f);
			// An untured roof taller than 2 gets a window in its front gable. A turned roof taller
			// than 2.2 gets a dormer 60% of the time, two dormers when uw is over 8, and each
			// dormer is a wall box with a window and a small gable of its own.
			if (turned && rise > 2.2f && rng.NextF() < 0.6f)
			{
				int boxes = uw > 8 ? 2 : 1;
				for (int bsi = 0; bsi < boxes; bsi++)
				{
					// A single dormer is centred; a pair sits at ±24% of the width. The dormer's z
					// is 30% of the way from the front edge toward the centre, less 0.1.
					float bx = boxes == 1 ? 0 : (bsi == 0 ? -uw * 0.24f : uw * 0.24f);
					float bY = top + rise * 0.3f;
					float bz = zc - ud * 0.5f + ud * 0.5f * 0.3f - 0.1f;
					// The wall behind the pane, dormer sides and a roof of its own.
					k.As(MatOf(lastWall), () =>
					{
						k.Box(new Vector3(bx, bY + 0.6f, bz + 0.5f), new Vector3(1.3f, 1.2f, 1.3f), topC, false);
					});
					Window(k, new Vector3(bx, bY + 0.62f, bz - 0.15f), 0, 0.72f, look, 0.8f);
					k.Gable(bY + 1.2f, 1.5f, 1.5f, 0.6f, 0.15f, roofC, look.Snow ? "snow" : roof,
						topC, MatOf(lastWall), trim, false, new Vector3(bx, 0, bz + 0.45f), 0.08f, false, false);
				}
			}
			// A stack near one end of the roof.
			float conduct = rng.NextF() < 0.5f ? -uw * 0.5f + 1.1f : uw * 0.5f - 1.1f;
			// The stack stands 1.1 in from one end and rises 0.7 to 1.2 above the roof's rise. It
			// is placed near the ridge line when turned, or 22% of the depth back otherwise.
			Stack(k, new Vector3(conduct, top, zc + (turned ? rng.Range(-0.6f, 0.6f) : ud * 0.22f)),
				rise + rng.Range(0.7f, 1.2f), st, rng, true);
		}

		var sz = front;
		if (shop)
		{
			// The signboard over the door.
			float sy = Mathf.Min(h0 - 0.28f, 2.95f);
			var board = new Color(0.86f, 0.8f, 0.64f);
			var hand = new Color(0.16f, 0.1f, 0.07f);
			// North's boards are dark with pale lettering.
			if (town.Kind == TownKind.North) { board = new Color(0.16f, 0.2f, 0.26f); hand = new Color(0.9f, 0.84f, 0.6f); }
			// The board grows 0.33 per letter from 1.2 and is capped at w - 0.8, so a 5-letter
			// trade gets 2.85. The label size is min(0.34, (boardW - 0.3) / (letters × 0.62)),
			// which comes to 0.34 for that board.
			float boardW = Mathf.Min(w - 0.8f, 1.2f + b.Length * 0.33f);
			k.As("paint", () => k.Box(new Vector3(0, sy, sz - 0.07f), new Vector3(boardW, 0.5f, 0.07f), board, false));
			k.As("wood", () => k.Box(new Vector3(0, sy, sz - 0.06f), new Vector3(boardW + 0.14f, 0.62f, 0.05f), look.Trim, false));
			k.Label(b, new Vector3(0, sy, sz - 0.115f), Mathf.Pi, Mathf.Min(0.34f, (boardW - 0.3f) / (b.Length * 0.62f)), hand);
			// A hanging sign at one end of the front, below any jetty.
			float overBack = Mathf.Max(h0 + 0.5f, 3.4f) - (floors > 1 && st.Jetty > 0 ? 0.9f : 0f);
			float overBack2 = sz - (floors > 1 ? st.Jetty : 0);
			float hangside = rng.NextF() < 0.5f ? -w * 0.5f + 0.5f : w * 0.5f - 0.5f;
			HangingSign(k, new Vector3(hangside, overBack, overBack2), b, look, rng, board);
			// A striped awning over the shop front.
			if (rng.NextF() < 0.7f && !stilted)
			{
				// On one side of the door, where there is room for it.
				float frontSpace = (w - door) * 0.5f;
				// The awning spans from the wall edge to the door on one side; both side draws are
				// made even when there is too little room. It is drawn only when each side has
				// more than 2 of wall, so w = 6 with a 1.5 door (2.25 each side) qualifies.
				bool left = rng.NextF() < 0.5f;
				float span = left ? -w * 0.5f + 0.15f : door * 0.5f + 0.25f;
				float reach = left ? -door * 0.5f - 0.25f : w * 0.5f - 0.15f;
				if (frontSpace > 2) Awning(k, span, reach, sz - (floors > 1 ? st.Jetty : 0) - 0.02f, 2.62f, 1.5f, clothA, clothB, look);
			}
			if (Goods.TryGetValue(b, out var goods))
			{
				// The goods stand out along the front, either side of the door.
				float gx = -w * 0.5f + 0.6f;
				foreach (var g2 in goods)
				{
					// Goods are laid out left to right, jump past the door gap, and stop at w/2 -
					// 0.4. Wide items advance 1.9 and others 0.75 to 1.05, so a long goods list is
					// cut off by the lot width.
					if (Mathf.Abs(gx) < door * 0.5f + 0.6f) gx = door * 0.5f + 0.75f;
					if (gx > w * 0.5f - 0.4f) break;
					Thing(k, g2, new Vector3(gx, 0, sz - rng.Range(0.5f, 0.85f)), rng.Range(0, 6.2f), look);
					gx += g2 == "bench" || g2 == "barrels" || g2 == "picnic" || g2 == "table" ? 1.9f : rng.Range(0.75f, 1.05f);
				}
			}
		}
		else
		{
			// A house stands a barrel or a pot and a bench outside the door.
			if (rng.NextF() < 0.45f) Thing(k, rng.NextF() < 0.5f ? "barrel" : "pot", new Vector3((rng.NextF() < 0.5f ? -1 : 1) * (door * 0.5f + 0.7f), 0, sz - 0.55f), rng.Range(0, 6.0f), look);
			// The bench keeps at least 1.0 from the wall end and is turned by π.
			if (rng.NextF() < 0.3f) Thing(k, "bench", new Vector3((rng.NextF() < 0.5f ? -1 : 1) * Mathf.Min(w * 0.5f - 1.0f, door * 0.5f + 1.6f), 0, sz - 0.45f), Mathf.Pi, look);
		}
		// The rail is 2.4 long and stands 2.1 out from the front. It starts either 0.6 in from the
		// left or at w/2 - 3, in which case it ends 0.6 in from the right.
		if (shop && town.Kind == TownKind.Desert && w > 7)
		{
			// A wide desert shop has a rail out in front of it.
			float hx = rng.NextF() < 0.5f ? -w * 0.5f + 0.6f : w * 0.5f - 3.0f;
			k.As("wood", () =>
			{
				float neast = hx + 2.4f;
				k.Rail(new Vector3(hx, 0, sz - 2.1f), new Vector3(neast, 0, sz - 2.1f), 1.05f, look.Trim, 1.2f, true, 0.09f);
			});
		}
		if (!shop && look.Snow && rng.NextF() < 0.7f)
			Firewood(k, new Vector3((rng.NextF() < 0.5f ? -1 : 1) * (w * 0.5f - 1.1f), 0, sz - 0.3f), rng);
		// A wall lamp beside the door.
		if (shop || rng.NextF() < 0.5f)
			WallLamp(k, new Vector3((rng.NextF() < 0.5f ? -1 : 1) * (door * 0.5f + 0.45f), 2.55f, sz), look, shop || rng.NextF() < 0.5f);
	}

	/// <summary>Forget the world the lamps and sails belong to.</summary>
	static void ClearLife()
	{
		// Resetting _night to -1 makes the next Animate see a change above 0.015 for any night of
		// zero or more, so lamp state is reapplied.
		_spin.Clear();
		_swing.Clear();
		_lamps.Clear();
		_night = -1f;
	}

	/// <summary>Turn the sails, swing the signs and flags, and light and put out
	/// the lamps as the daylight changes.</summary>
	public static void Animate(float daylight)
	{
		AnimateDoors();

		// Sails and wheels turn at a speed of their own.
		float now = Time.GetTicksMsec() * 0.001f;
		// Angles are computed from elapsed time rather than added up per frame, so frame rate
		// never changes the pace. Nodes that have been freed or are hidden are skipped. A recorded
		// rest basis is multiplied on the left, so the turn is applied relative to the rest pose.
		foreach (var (node, axis, speed, start, cloth) in _spin)
		{
			if (!GodotObject.IsInstanceValid(node) || !node.IsVisibleInTree()) continue;
			// Cloth turns with the wind.
			float s = cloth ? Art.WindNow : 1f;
			// Turned from the node's rest pose where one was recorded.
			node.Basis = _spinRest.TryGetValue(node, out var r)
				? r * new Basis(axis, start + now * speed * s)
				: new Basis(axis, start + now * speed);
		}

		// Flags and signs swing a few degrees either side of where they hang.
		foreach (var (node, axis, swing, speed, phase) in _swing)
		{
			if (!GodotObject.IsInstanceValid(node) || !node.IsVisibleInTree()) continue;
			// Two sines weighted 0.7 and 0.3 keep the swing within ±swing × wind, with wind capped
			// at 2.2. With swing 0.1 and wind 1, the peak is ±0.1 radians.
			float wave = (Mathf.Sin(now * speed + phase) * 0.7f
				+ Mathf.Sin(now * speed * 2.3f + phase * 1.7f) * 0.3f)
				* swing * Mathf.Min(Art.WindNow, 2.2f);
			node.Basis = _spinRest.TryGetValue(node, out var r)
				? r * new Basis(axis, wave) : new Basis(axis, wave);
		}

		// night is one minus Smooth over the daylight band 0.18 to 0.6. Lamps are rewritten only
		// when it moves by more than 0.015, which avoids setting every light on every frame.
		float night = 1f - Smooth(0.18f, 0.6f, daylight);
		if (Mathf.Abs(night - _night) > 0.015f)
		{
			_night = night;
			// The beam alpha runs from 0.004 by day to 0.114 at full night.
			if (_beam != null) _beam.AlbedoColor = new Color(1f, 0.93f, 0.7f, 0.004f + 0.11f * night);
			foreach (var (light, energy) in _lamps)
				if (GodotObject.IsInstanceValid(light))
				{
					// Lights are hidden below 0.03 night, and each lamp's energy is its stored
					// full energy scaled by night.
					light.Visible = night > 0.03f;
					light.LightEnergy = energy * night;
				}
		}
	}

	static ShaderMaterial FlagMaterial
	{
		get
		{
			// Built once on first use and then shared by every flag. Art.EnsureWind runs before
			// the shader that reads the global lw_wind uniform is created.
			if (_flag == null)
			{
				Art.EnsureWind();
				// The shader pushes vertices along their normal by a two-sine wave scaled by
				// COLOR.a and the wind, and sags them slightly. It converts the vertex colour with
				// a 2.2 power and flips the normal on back faces, since culling is off.
				_flag = new ShaderMaterial
				{
					// COLOR.a is how loose that bit of cloth is: 0 at the pole or the rope it is
					// hung on and 1 at the free edge, so cloth flutters where it is loose.
					Shader = new Shader { Code = """
						shader_type spatial;
						render_mode cull_disabled;
						global uniform float lw_wind;
						void vertex() {
							// alpha = how free this bit of cloth is: 0 at the pole or the rope, 1 at the loose edge
							float w = COLOR.a;
							float t = TIME * (2.6 + lw_wind);
							vec3 p = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
							float wave = sin(t + p.x * 1.7 + p.z * 1.3 + p.y * 0.6) + 0.5 * sin(t * 1.9 + p.x * 3.1 - p.z * 2.3);
							VERTEX += NORMAL * wave * 0.11 * w * (0.5 + 0.5 * lw_wind);
							VERTEX.y -= abs(wave) * 0.03 * w;
						}
						void fragment() {
							ALBEDO = pow(COLOR.rgb, vec3(2.2));
							ROUGHNESS = 0.9;
							if (!FRONT_FACING) { NORMAL = -NORMAL; }
						}
						""" },
				};
			}
			return _flag;
		}
	}
}
