/*
 * Builds the out-of-town and waterside set pieces by adding boxes, beams, quads, cylinders and
 * props to a Kit, each group wrapped in a k.As call naming its surface. Every piece is laid out in
 * its own local frame around the lot's centre. For the buildings, the open or working front lies
 * toward negative z, where the rails, troughs, doors and lamps go. Moving parts are built into a
 * child Kit from k.Sub() and handed back through Sway, Spin or Attach with the pivot transform
 * they turn about. Style.Flat and Look.Snow pick between snow, metal and shingle roofs and between
 * adobe and siding walls.
 */
using Godot;
namespace ZaltaNia;

// ── Out-of-town buildings and waterside dressing ──
// Each piece reads its colours from Look and Style, so a flat-roofed town
// builds its barn in adobe under metal and a snowy one roofs it white.

public static partial class Towns {
	// ── The stable ──────────────────────────────────────────────
	// An open-fronted shelter under a lean-to roof: stalls split by low
	// boards, a trough and a rail out front, straw bedding in each stall and
	// a stack of bales beside it.

	static void Stable(Kit k, Town town, Look look, Style st, Pcg rng, float w, float d) {
		// Front height hf and back height hb differ, so the roof passed to LeanTo falls from the
		// back wall toward the open front.
		float hf = 2.8f, hb = 3.5f;
		Color board = st.Flat ? new(0.5f, 0.36f, 0.24f, 1) : Shade(st.Tints[0], rng, 0.07f);
		k.As("siding", () => {
			k.Box(new Vector3(0, hb * 0.5f, d * 0.5f - 0.1f), new Vector3(w, hb, 0.2f), board);  // back, tall
			// The side walls stand 1.12·hf tall, 3.136 for hf 2.8, which puts their tops between
			// the front and back heights where the sloping roof meets them.
			k.Box(new Vector3(-w * 0.5f + 0.1f, hf * 0.56f, 0), new Vector3(0.2f, hf * 1.12f, d), board);
			k.Box(new Vector3(w * 0.5f - 0.1f, hf * 0.56f, 0), new Vector3(0.2f, hf * 1.12f, d), board);
		});
		// About one stall per 3.2 m of width, but never fewer than two: w 10 gives round(3.125) =
		// 3, and w 4 gives round(1.25) = 1, which is raised to 2.
		int stalls = Mathf.Max(2, Mathf.RoundToInt(w / 3.2f));
		k.As("wood", () => {
			// The loop runs stalls+1 times so that a post stands at both ends as well as at every
			// division. For w 10 and 3 stalls that puts posts at -5, -1.67, 1.67 and 5, and only
			// the inner two carry partitions.
			for (int i = 0; i <= stalls; i++) {
				float x = -w * 0.5f + w * i / stalls;
				k.Beam(new Vector3(x, 0, -d * 0.5f + 0.1f), new Vector3(x, hf, -d * 0.5f + 0.1f), 0.18f, 0.18f, look.Trim, true);
				if (i > 0 && i < stalls) {
					// Each partition runs from 0.7 behind the front line back to d/2 - 0.1, where
					// it meets the back wall.
					k.Box(new Vector3(x, 0.7f, 0.3f), new Vector3(0.1f, 1.4f, d - 0.8f), look.Floor);
				}
			}
			// The header ties the tops of the front posts at height hf.
			k.Beam(new Vector3(-w * 0.5f, hf, -d * 0.5f + 0.1f),
				new Vector3(w * 0.5f, hf, -d * 0.5f + 0.1f), 0.18f, 0.2f, look.Trim, false);
			for (int i = 0; i < stalls; i++) {
				float x = -w * 0.5f + w * (i + 0.5f) / stalls;
				k.Box(new Vector3(x - 0.25f, 0.65f, -d * 0.5f + 0.35f),
					new Vector3(w / stalls - 0.9f, 1.2f, 0.07f),
					look.Floor * 1.1f, false, rng.Range(0.1f, 0.7f));
			}
			// The rail stops 2.5 short of the right end, which leaves room for the trough: 2 m
			// wide, centred at w/2 - 1.3, so spanning w/2 - 2.3 to w/2 - 0.3.
			k.Rail(new Vector3(-w * 0.5f + 0.5f, 0, -d * 0.5f - 2.6f),
				new Vector3(w * 0.5f - 2.5f, 0, -d * 0.5f - 2.6f), 1.05f, look.Trim, 2.2f);
			k.Box(new Vector3(w * 0.5f - 1.3f, 0.3f, -d * 0.5f - 2.2f), new Vector3(2, 0.6f, 0.7f), look.Floor);
		});
		k.As("water", () => {   // the trough's surface, out of the water layer
			// The water slab's top is at 0.575, just under the trough's rim at 0.6, and it is 0.2
			// smaller each way, so it sits inside the trough.
			k.Box(new Vector3(w * 0.5f - 1.3f, 0.56f, -d * 0.5f - 2.2f), new Vector3(1.8f, 0.03f, 0.5f), Colors.White, false);
		});
		// Snow takes precedence over Flat. Only a snowy town uses look.Roof for the colour; every
		// other town gets the fixed brown.
		LeanTo(k, w, d, hf, hb, look, look.Snow ? "snow" : st.Flat ? "metal" : "shingle",
			look.Snow ? look.Roof : new Color(0.5f, 0.4f, 0.3f, 1));
		for (int i = 0; i < stalls; i++) {   // bedding in each box
			// This uses the same stall-centre formula as the stall-front boards above, so the
			// bedding lines up with them.
			float x = -w * 0.5f + w * (i + 0.5f) / stalls;
			k.As("thatch", () => {
				k.Box(new Vector3(x, 0.08f, 0.6f), new Vector3(w / stalls - 0.5f, 0.16f, d - 1.6f),
					Hay * 0.9f, false);
			});
			// About 60% of the stalls get a bale near the back wall, with a small random turn.
			if (rng.NextF() < 0.6f) {
				HayBale(k, new Vector3(x + 0.3f, 0, d * 0.5f - 0.7f), rng.Range(-0.3f, 0.3f), rng);
			}
		}
		// Three bales lie outside the left wall. The second is raised 0.6 so it rests on the
		// first.
		HayBale(k, new Vector3(-w * 0.5f - 1.0f, 0, -0.5f), 1.3f, rng);   // the haystack beside the stable
		HayBale(k, new Vector3(-w * 0.5f - 1.1f, 0.6f, -0.4f), 1.5f, rng);
		HayBale(k, new Vector3(-w * 0.5f - 1.2f, 0, 0.8f), 0.2f, rng);
		Thing(k, "bucket", new Vector3(w * 0.5f - 2.6f, 0, -d * 0.5f - 1.4f), 0, look);
		Thing(k, "barrel", new Vector3(w * 0.5f + 0.5f, 0, -d * 0.5f + 0.6f), 1, look);
		WallLamp(k, new Vector3(0, hf - 0.1f, -d * 0.5f), look);
		// The sign's wording depends only on whether the town kind is Desert.
		HangingSign(k, new Vector3(w * 0.5f - 0.15f, hf + 0.2f, -d * 0.5f + 0.1f),
			town.Kind == TownKind.Desert ? "LIVERY" : "STABLES", look, rng);
	}

	// ── The barn or the warehouse ───────────────────────────────
	// One building type serves both: a simple shell, a big door under a
	// loading beam, and the stock the trade puts behind it — sacks and
	// barrels for the warehouse, hay and a cart for the barn.

	static void Barn(Kit k, Town town, Lot lot, Look look, Style st, Pcg rng) {
		float w = lot.W, d = lot.D, h = 5.2f;
		// Only LotKind.Warehouse builds the store version; every other lot kind builds the barn.
		bool store = lot.Kind == LotKind.Warehouse;
		Color board = store
			? Shade(st.Tints[rng.Range(0, st.Tints.Length)], rng, 0.07f)
			: new Color(0.52f, 0.2f, 0.15f, 1);
		string wall = st.Flat ? "adobe" : "siding";
		// In a flat-roofed town this replaces either colour chosen above, so Tints needs at least
		// two entries.
		if (st.Flat) {
			board = st.Tints[1];   // the town's second tint
		}
		// The 3.4 passed here is the door width that the stone bases below leave open. The 3.6
		// matches the height of the gates.
		k.As(wall, () => { Shell(k, w, d, h, board, look, 3.4f, 3.6f); });   // the front sets off for the door
		k.As("masonry", () => {   // a stone base either side of the door
			// Each stone base is (w - 3.4)/2 wide and centred halfway between the door edge at 1.7
			// and the wall end. For w 12 that gives a width of 4.3 centred at ±3.85. A lot
			// narrower than 3.4 would give negative widths.
			k.Box(new Vector3(-(3.4f + (w - 3.4f) * 0.5f) * 0.5f, 0.35f, -d * 0.5f - 0.05f),
				new Vector3((w - 3.4f) * 0.5f, 0.7f, 0.12f), st.Stone, false);
			k.Box(new Vector3((3.4f + (w - 3.4f) * 0.5f) * 0.5f, 0.35f, -d * 0.5f - 0.05f),
				new Vector3((w - 3.4f) * 0.5f, 0.7f, 0.12f), st.Stone, false);
		});
		// The roof rises 32% of the width. For w 12 the rise is 3.84, which puts the loading beam
		// at 5.2 + 0.55·3.84 ≈ 7.31.
		float rise = w * 0.32f;
		k.Gable(h, w, d, rise, 0.5f, look.Roof,
			look.Snow ? "snow" : st.Flat ? "metal" : "shingle", board, wall, look.Trim);
		k.As("wood", () => {
			foreach (float side in new[] { -1f, 1f }) {
				// The gates sit at ±2.45 and are each 1.7 wide, so their inner edges fall at ±1.6,
				// just inside the door, 0.7 in front of the wall. The last argument takes opposite
				// signs, so the two gates mirror each other.
				Vector3 gate = new(side * 2.45f, 1.8f, -d * 0.5f - 0.7f);   // the door's a pair of gates, hung open
				k.Box(gate, new Vector3(1.7f, 3.6f, 0.08f), look.Floor * 1.1f, false, side * 1.1f);
			}
			k.Beam(new Vector3(0, h + rise * 0.55f, -d * 0.5f + 0.2f),    // a beam over the door, out past the wall
				new Vector3(0, h + rise * 0.55f, -d * 0.5f - 1.5f), 0.16f, 0.16f, look.Trim, false);
		});
		k.As("rope", () => {   // the tackle from the beam's end down to the bundle
			// The rope hangs 0.15 inside the beam's tip and ends at 2.4, the same point used as
			// the load's Sway pivot below.
			k.Beam(new Vector3(0, h + rise * 0.55f, -d * 0.5f - 1.35f),
				new Vector3(0, 2.4f, -d * 0.5f - 1.35f), 0.035f, 0.035f, Rope, false);
		});
		k.As("wood", () => {   // the loft's door
			k.Box(new Vector3(0, h + rise * 0.3f, -d * 0.5f - 0.04f),
				new Vector3(1.2f, 1.4f, 0.08f), look.Floor, false);
		});
		Kit rr = k.Sub();   // the bundle on the tackle
		rr.Force = null;
		// The bundle hangs 0.75 below the sub-kit's origin, which Sway places at the rope's end. A
		// warehouse hangs a crate; a barn hangs a sack.
		Thing(rr, store ? "crate" : "sack", new Vector3(0, -0.75f, 0), 0.4f, look);
		k.Sway(rr, new Transform3D(Basis.Identity, new Vector3(0, 2.4f, -d * 0.5f - 1.35f)),
			Vector3.Right, 0.05f, 0.9f, "Load", rng.Range(0f, 6));
		WallLamp(k, new Vector3(-2.3f, 3.2f, -d * 0.5f), look);   // beside the door
		if (store) {
			// An empty Trade falls back to the word WAREHOUSE.
			k.Label(lot.Trade.Length > 0 ? lot.Trade : "WAREHOUSE",   // one label on the face
				new Vector3(0, 4.3f, -d * 0.5f - 0.02f), Mathf.Pi, 0.5f, new Color(0.92f, 0.9f, 0.84f, 1));
			for (int i = 0; i < 9; i++) {   // the stock, scattered rather than gridded
				// i % 3 cycles barrel, crate, sack, so the nine items are three of each. They are
				// kept 1 m in from the sides and back and 2.6 behind the front, clear of the
				// gates.
				Thing(k, i % 3 == 0 ? "barrel" : i % 3 == 1 ? "crate" : "sack",
					new Vector3(rng.Range(-w * 0.5f + 1.0f, w * 0.5f - 1.0f), 0.2f,
						rng.Range(-d * 0.5f + 2.6f, d * 0.5f - 1.0f)),
					rng.Range(0f, 6f), look);
			}
			Thing(k, "barrels", new Vector3(w * 0.5f - 1.4f, 0, -d * 0.5f - 1.1f), 0.5f, look);
		} else {
			for (int i = 0; i < 6; i++) {   // the bales along the back
				// i % 2 picks the column and i/2 % 2 the row, so bales 0–3 make a 2×2 ground
				// layer. Bales 4 and 5 have i/4 = 1, so they rise 0.6 onto the back pair.
				HayBale(k, new Vector3(-w * 0.5f + 1.2f + (i % 2) * 1.2f, 0.2f + (i / 4) * 0.6f,
					d * 0.5f - 1.0f - (i / 2 % 2) * 0.7f), rng.Range(-0.1f, 0.1f), rng);
			}
			Cart(k, look, rng, "HAY", new Vector3(w * 0.5f + 2.2f, 0, -1), 0.3f);
		}
	}

	// ── The river boat ──────────────────────────────────────────
	// A small clinker-built rowing boat: seven stations down its length give
	// the sheer and the keel line, the strakes are quads between them, and
	// thwarts and a pair of oars sit across. Beached it lies tilted on the
	// shore, afloat it rocks; either way one box collider covers the hull.

	static void Boat(Kit k, Look look, Pcg rng, bool beached) {
		// The whole hull goes into a sub-kit so it can be tilted or rocked as one piece.
		Kit hl = k.Sub();
		Color paint = Shade(new Color[] {
			new(0.5f, 0.2f, 0.16f, 1), new(0.2f, 0.34f, 0.4f, 1),
			new(0.82f, 0.8f, 0.72f, 1), new(0.3f, 0.24f, 0.18f, 1),
			new(0.24f, 0.4f, 0.3f, 1) }[rng.Range(0, 5)], rng, 0.07f);
		hl.Force = "paint";
		Vector3[] pl = new Vector3[7], pr = new Vector3[7], keel = new Vector3[7];
		// Seven stations run t = 0…1 over z -2…2 and are stored with z negated. Half-width follows
		// sin(π·(0.22 + 0.78t)), so t 0 gives a broad end of about 0.39 and t 1 comes to a point.
		// The sheer is lowest at t 0.4 (0.55) and rises to about 0.72 at t 1. The keel lifts to
		// 0.2 only at the last station.
		for (int i = 0; i < 7; i++) {
			float t = i / 6f; float z = -2.0f + 4.0f * t;
			float half = 0.675f * Mathf.Sin(Mathf.Pi * Mathf.Clamp(0.22f + t * 0.78f, 0f, 1f))
				* (t < 0.2f ? 0.9f : 1f);
			float rise = 0.55f + 0.18f * Mathf.Pow(Mathf.Abs(t - 0.4f) * 1.6f, 2f);
			pl[i] = new Vector3(-half, rise, -z); pr[i] = new Vector3(half, rise, -z);
			keel[i] = new Vector3(0, 0.05f * (t > 0.85f ? 4f : 1f), -z);
		}
		for (int i = 0; i < 6; i++) {   // the strakes and the bottom between them
			// The right side lists its corners in mirrored order compared with the left.
			hl.Quad(pl[i], pl[i + 1], keel[i + 1], keel[i], paint);
			hl.Quad(pr[i + 1], pr[i], keel[i], keel[i + 1], paint);
		}
		// Only station 0 needs closing; at station 6 the half-width is zero, so the two sides
		// already meet.
		hl.Tri(pl[0], pr[0], keel[0], paint);   // the end closed across the top
		hl.Force = "deck";
		Color pine = new(0.5f, 0.38f, 0.26f, 1);
		for (int i = 0; i < 6; i++) {   // the gunwales along both sides
			hl.Beam(pl[i], pl[i + 1], 0.07f, 0.05f, pine, false);
			hl.Beam(pr[i], pr[i + 1], 0.07f, 0.05f, pine, false);
		}
		// Thwarts sit at stations 1, 3 and 4, each 0.16 below the gunwale line.
		foreach (int mi in new[] { 1, 3, 4 }) {   // three thwarts, below the gunwale
			hl.Beam(pl[mi] - new Vector3(0, 0.16f, 0), pr[mi] - new Vector3(0, 0.16f, 0), 0.24f, 0.04f, pine, false);
		}
		// Each oar crosses from inboard at z 0.9 out over the side toward z -0.9, with its blade
		// box at the outer end.
		hl.Beam(new Vector3(-0.2f, 0.42f, 0.9f), new Vector3(-1.5f, 0.52f, -0.9f), 0.05f, 0.05f, pine, false);   // the oars and their blades
		hl.Beam(new Vector3(0.2f, 0.42f, 0.9f), new Vector3(1.5f, 0.52f, -0.9f), 0.05f, 0.05f, pine, false);
		hl.Box(new Vector3(-1.56f, 0.53f, -1.02f), new Vector3(0.16f, 0.03f, 0.5f), pine, false, 0.6f);
		hl.Box(new Vector3(1.56f, 0.53f, -1.02f), new Vector3(0.16f, 0.03f, 0.5f), pine, false, -0.6f);
		hl.Force = null;
		if (beached) {   // landed and leaned over on its side
			// A beached hull is rolled 0.32 rad about the z axis and raised 0.05.
			k.Attach(hl, new Transform3D(new Basis(Vector3.Back, 0.32f), new Vector3(0, 0.05f, 0)), "Boat");
		} else {
			// Afloat, the hull is lowered 0.22 so it rides into the water while it sways.
			k.Sway(hl, new Transform3D(Basis.Identity, new Vector3(0, -0.22f, 0)),
				Vector3.Back, 0.06f, rng.Range(0.8f, 1.2f), "Boat", rng.Range(0f, 6f));
		}
		// The collider goes on k with k.Frame, not on the hull's sub-kit, so it does not move with
		// the tilt or rocking. Its 1.35 width is twice the largest half-width of 0.675, and its
		// 4.0 length is the hull's length.
		k.Shapes.Add((new BoxShape3D { Size = new Vector3(1.35f, 0.6f, 4.0f) },
			k.Frame * new Transform3D(Basis.Identity, new Vector3(0, 0.1f, 0))));
	}

	// ── The quayside crane ──────────────────────────────────────
	// A timber crane on a masonry plinth: a mast braced from four corners, a
	// jib reaching out over the water, a treadwheel at its foot, and a hook
	// block whose crate sways on the rope. Stock waits beside it.

	static void Crane(Kit k, Look look, Style st, Pcg rng) {
		k.As("masonry", () => {   // the plinth it stands on
			k.Box(new Vector3(0, 0.5f, 0), new Vector3(3.4f, 1.0f, 3.4f), st.Stone);
		});
		k.As("wood", () => {
			// The mast starts on top of the 1.0 m plinth.
			k.Beam(new Vector3(0, 1.0f, 0), new Vector3(0, 7.6f, 0), 0.36f, 0.36f, look.Trim, true);
			// Each corner brace runs from a plinth corner at ±1.4 up to the mast at 4.6.
			foreach ((float fx, float fz) in new[] { (-1.4f, -1.4f), (1.4f, -1.4f), (-1.4f, 1.4f), (1.4f, 1.4f) }) {
				k.Beam(new Vector3(fx, 1.0f, fz), new Vector3(0, 4.6f, 0), 0.18f, 0.18f, look.Trim, false);
			}
			// The jib reaches from 1.6 behind the mast up and out to a tip at height 9.4, z -6.2,
			// over the water side. The strut and the thin stay below tie it back to the mast.
			k.Beam(new Vector3(0, 6.6f, 1.6f), new Vector3(0, 9.4f, -6.2f), 0.26f, 0.30f, look.Trim, false);
			k.Beam(new Vector3(0, 4.4f, 0f), new Vector3(0, 8.3f, -3.2f), 0.16f, 0.16f, look.Trim, false);
			k.Beam(new Vector3(0, 7.6f, 0f), new Vector3(0, 9.4f, -6.2f), 0.05f, 0.05f, look.Trim, false);
		});
		k.Wheel(new Vector3(0.9f, 2.9f, 1.5f), Vector3.Right, 1.7f, 0.12f, 0.9f, 8, look.Floor);
		k.As("rope", () => {
			k.Beam(new Vector3(0.5f, 4.4f, 1.5f), new Vector3(0, 6.7f, 1.5f), 0.04f, 0.04f, Rope, false);
			// The hoist rope drops from the jib tip to 3.4, which is where the load's pivot sits.
			k.Beam(new Vector3(0, 9.35f, -6.1f), new Vector3(0, 3.4f, -6.1f), 0.04f, 0.04f, Rope, false);
		});
		Kit ld = k.Sub();   // the hook block, its bridle and the load it swings
		ld.Force = "rope";
		// The bridle's four ropes run from the block's origin to the corners of a 0.8 m square 0.9
		// below it; the crate hangs under them at -1.6.
		foreach ((float bx, float bz) in new[] { (-0.4f, -0.4f), (0.4f, -0.4f), (-0.4f, 0.4f), (0.4f, 0.4f) }) {
			ld.Beam(Vector3.Zero, new Vector3(bx, -0.9f, bz), 0.025f, 0.025f, Rope, false);
		}
		ld.Force = null;
		Thing(ld, "crate", new Vector3(0, -1.6f, 0), 0.3f, look);
		k.Sway(ld, new Transform3D(Basis.Identity, new Vector3(0, 3.4f, -6.1f)),
			Vector3.Right, 0.05f, 0.8f, "Load", rng.Range(0f, 6));
		Thing(k, "barrels", new Vector3(2.6f, 0, -3.0f), 1, look);   // stock waiting on the quay
		Thing(k, "crate", new Vector3(-2.3f, 0, -2.2f), 0.4f, look);
		// The second crate is raised 0.6 so it stacks on the first.
		Thing(k, "crate", new Vector3(-2.4f, 0.6f, -2.3f), 3.4f, look);
		Thing(k, "sack", new Vector3(-2.6f, 0, -3.3f), 2.0f, look);
	}

	// ── The quayside ────────────────────────────────────────────
	// The loading edge on a river quay: a cobbled strip, iron bollards along
	// the water, and every so often a cannon with its shot piled beside it.

	static void Quay(Kit k, Look look, Pcg rng, float w, float d) {
		k.As("cobble", () => {   // the strip's surface
			// The strip is 0.09 thick and centred at 0.005, so most of it lies below ground and
			// only about 0.05 shows.
			k.Box(new Vector3(0, 0.005f, 0), new Vector3(w, 0.09f, d), new Color(0.5f, 0.5f, 0.5f, 1), false);
		});
		k.As("iron", () => {
			// Bollards go every 7 m, starting 2 m in from the left and stopping at least 1.5 m
			// from the right. A 30 m strip gets four, at -13, -6, 1 and 8. A strip narrower than
			// 3.5 m gets none.
			for (float x = -w * 0.5f + 2.0f; x <= w * 0.5f - 1.5f; x += 7.0f) {   // bollards
				k.Cyl(new Vector3(x, 0.35f, -d * 0.5f + 0.8f), 0.2f, 0.26f, 0.7f, Iron, true);
			}
		});
		// A cannon goes every 12 m from 6 m in. A 30 m strip gets two, at -9 and 3. Each faces π
		// with up to ±0.15 of random turn.
		for (float x = -w * 0.5f + 6.0f; x <= w * 0.5f - 5f; x += 12.0f) {
			k.PropAll("cannon_01", new Vector3(x, 0.05f, -d * 0.5f + 2.2f), Mathf.Pi + rng.Range(-0.15f, 0.15f), 2.3f, new Vector3(1.1f, 1f, 2.2f));
			k.As("iron", () => {
				for (int i = 0; i < 6; i++) {   // the gun's shot, piled alongside
					// Six shot form two layers of three. i/3 lifts the second layer 0.16 and
					// shifts it 0.1 along x, and i % 2 staggers the balls 0.2 in depth.
					k.Cyl(new Vector3(x + 1.2f + (i % 3) * 0.2f - (i / 3) * (-0.1f), 0.1f + (i / 3) * 0.16f,
						-d * 0.5f + 2.6f + (i % 2) * 0.2f), 0.1f, 0.1f, 0.2f, Iron, false, 7);
				}
			});
		}
	}

	// ── The mine head ───────────────────────────────────────────
	// The mouth of a mine: four squared legs leaning in, braced by three
	// frames, a platform on top carrying the head wheel, an engine house with
	// its chimney out back, and a tramway out front to the waste bank.

	static void MineHead(Kit k, Town town, Look look, Style st, Pcg rng) {
		const float h = 9.5f;
		Color timber = new(0.4f, 0.28f, 0.18f, 1);
		k.As("wood", () => {
			foreach ((float cx, float cz) in new[] { (-2.4f, -2.4f), (2.4f, -2.4f), (-2.4f, 2.4f), (2.4f, 2.4f) }) {
				// The legs lean in: each top sits at 42% of its foot's offset, so 2.4 at the
				// ground becomes about 1.0 at height h.
				Vector3 at = new(cx, 0, cz), up = new(cx * 0.42f, h, cz * 0.42f);
				k.Beam(at, up, 0.28f, 0.28f, timber, true);
			}
			for (int i = 1; i <= 3; i++) {   // three frames, narrowing toward the top
				// The frames sit at h·i/3.5, about 2.71, 5.43 and 8.14. Their spread, lerped from
				// 2.4 to 1.0 by y/h, follows the leaning legs almost exactly.
				float y = h * i / 3.5f, sp = Mathf.Lerp(2.4f, 1.0f, y / h);
				k.Beam(new Vector3(-sp, y, -sp), new Vector3(sp, y, -sp), 0.16f, 0.16f, timber, false);
				k.Beam(new Vector3(-sp, y, sp), new Vector3(sp, y, sp), 0.16f, 0.16f, timber, false);
				k.Beam(new Vector3(-sp, y, -sp), new Vector3(-sp, y, sp), 0.16f, 0.16f, timber, false);
				k.Beam(new Vector3(sp, y, -sp), new Vector3(sp, y, sp), 0.16f, 0.16f, timber, false);
				// sq is the spread one frame lower, so each diagonal climbs from the level below;
				// the first starts from the ground corners at 2.4. The front and back diagonals
				// lean opposite ways.
				float sq = Mathf.Lerp(2.4f, 1.0f, (y - h / 3.5f) / h);
				k.Beam(new Vector3(-sq, y - h / 3.5f, -sq), new Vector3(sp, y, -sp), 0.1f, 0.1f, timber, false);
				k.Beam(new Vector3(sq, y - h / 3.5f, sq), new Vector3(-sp, y, sp), 0.1f, 0.1f, timber, false);
			}
			k.Box(new Vector3(0, h + 0.1f, 0), new Vector3(2.6f, 0.2f, 2.6f), timber, false);   // the headframe's platform
			k.Beam(new Vector3(-0.7f, h + 0.2f, 0), new Vector3(-0.7f, h + 1.5f, 0), 0.16f, 0.16f, timber, false);   // axle supports
			k.Beam(new Vector3(0.7f, h + 0.2f, 0), new Vector3(0.7f, h + 1.5f, 0), 0.16f, 0.16f, timber, false);
			// The stay rakes from 6 m back, 5.2 up, to just under the wheel.
			k.Beam(new Vector3(0, h * 0.55f, 6), new Vector3(0, h + 0.9f, 0.6f), 0.22f, 0.22f, timber, false);   // a raking stay toward the engine house
		});
		Kit wl = k.Sub();
		wl.Force = "iron";
		// The wheel is built at the sub-kit's origin so that Spin turns it about its own hub,
		// placed at h + 1.3 between the axle supports.
		wl.Wheel(Vector3.Zero, Vector3.Right, 1.05f, 0.08f, 0.1f, 8, Iron);   // the head wheel, turned by Spin below
		wl.Force = null;
		k.Spin(wl, new Transform3D(Basis.Identity, new Vector3(0, h + 1.3f, 0)), Vector3.Right, 0.9f, "Sheave");
		k.As("rope", () => {   // one hanging down the shaft, one running back to the engine house
			k.Beam(new Vector3(0, h + 0.3f, -1.02f), new Vector3(0, 0.2f, -0.6f), 0.035f, 0.035f, Rope, false);
			k.Beam(new Vector3(0, h + 0.9f, 1.02f), new Vector3(0, 2, 7.5f), 0.035f, 0.035f, Rope, false);
		});
		k.As("wood", () => {   // a timber collar round the shaft
			// The long front and back boards are 2.9 across. The side boards, 2.3, fit between
			// them.
			foreach ((float bx, float bz, float bw, float bd) in new[] {
				(0f, -1.3f, 2.9f, 0.3f), (0f, 1.3f, 2.9f, 0.3f),
				(-1.3f, 0f, 0.3f, 2.3f), (1.3f, 0f, 0.3f, 2.3f) }) {
				k.Box(new Vector3(bx, 0.3f, bz), new Vector3(bw, 0.6f, bd), timber);
			}
		});
		k.As("iron", () => {   // the shaft's dark mouth
			k.Box(new Vector3(0, 0.03f, 0), new Vector3(2.3f, 0.04f, 2.3f), new Color(0.02f, 0.02f, 0.02f, 1), false);
		});
		k.As("siding", () => {   // the engine house, set out back
			// Shifted hands Shell a kit offset 9.5 back. Unshift follows before Gable, which is
			// given the same 9.5 offset as an argument instead.
			Shell(k.Shifted(new Vector3(0, 0, 9.5f)), 6, 5, 3.2f, new Color(0.46f, 0.33f, 0.22f, 1), look, 1.3f, 2.1f, true);
		});
		k.Unshift();
		k.Gable(3.2f, 6, 5, 1.3f, 0.35f, new Color(0.5f, 0.5f, 0.5f, 1), "metal",
			new Color(0.46f, 0.33f, 0.22f, 1), "siding", look.Trim, true, new Vector3(0, 0, 9.5f));
		Stack(k, new Vector3(2, 3.2f, 10.6f), 3, st, rng, false);
		k.Smoke(new Vector3(1.82f, 6.8f, 10.6f), 1.5f, false);
		k.As("iron", () => {   // the tramway out to the waste bank
			// The rails run 0.8 apart from the shaft collar out to z -17.
			k.Beam(new Vector3(-0.4f, 0.12f, -1.6f), new Vector3(-0.4f, 0.12f, -17), 0.06f, 0.08f, Iron, false);
			k.Beam(new Vector3(0.4f, 0.12f, -1.6f), new Vector3(0.4f, 0.12f, -17), 0.06f, 0.08f, Iron, false);
		});
		k.As("wood", () => {   // the sleepers, and the truck's body
			// Sleepers are laid every 0.9 from -2 until they pass -17, which makes 17 of them.
			for (float z = -2; z > -17f; z -= 0.9f) {
				k.Box(new Vector3(0, 0.05f, z), new Vector3(1.3f, 0.08f, 0.2f), timber * 0.8f, false);
			}
			k.Box(new Vector3(0, 0.75f, -7f), new Vector3(1.0f, 0.7f, 1.5f), timber);
		});
		k.As("iron", () => {
			foreach ((float wx, float wz) in new[] { (-0.4f, -6.5f), (0.4f, -6.5f), (-0.4f, -7.5f), (0.4f, -7.5f) }) {
				// The wheels are turned π/2 about z, so their axis lies across the track. They sit
				// 0.5 ahead of and behind the truck's centre at -7.
				k.Cyl(new Vector3(wx, 0.3f, wz), 0.2f, 0.2f, 0.07f, Iron, false, 10,
					false, new Basis(Vector3.Back, Mathf.Pi * 0.5f));
			}
		});
		k.As("masonry", () => {   // the waste bank: undressed stone and a spill of ore
			for (int i = 0; i < 26; i++) {
				// Stones scatter within 3.6 of z -20.5. Their height (3.8 - r)·0.42 falls from
				// about 1.6 at the centre to about 0.08 at the rim, which gives a cone. About 14%
				// get the ore colour.
				float a = rng.Range(0, Mathf.Tau), rr = rng.Range(0f, 3.6f), s = rng.Range(0.5f, 1.3f);
				bool vein = rng.NextF() < 0.14f;
				k.Box(new Vector3(Mathf.Cos(a) * rr, (3.8f - rr) * 0.42f, -20.5f + Mathf.Sin(a) * rr),
					new Vector3(s, s * 0.8f, s),
					vein ? new Color(0.86f, 0.62f, 0.2f, 1) : Shade(new Color(0.5f, 0.45f, 0.4f, 1), rng, 0.15f),
					i < 6, rng.Range(0f, 3f));
			}
			for (int i = 0; i < 6; i++) {   // the ore heaped in the truck
				// The ore sits at 1.14, on top of the truck body, whose top is at 1.1. Every third
				// piece takes the ore colour.
				k.Box(new Vector3(rng.Range(-0.4f, 0.4f), 1.14f, -7 + rng.Range(-0.6f, 0.6f)),
					new Vector3(0.36f, 0.3f, 0.36f),
					i % 3 == 0 ? new Color(0.86f, 0.62f, 0.2f, 1) : new Color(0.5f, 0.45f, 0.4f, 1),
					false, rng.Range(0f, 3f));
			}
		});
		// The glow and its light sit beside the front-left leg.
		k.Glow(new Vector3(-1.9f, 2.2f, -2.5f), new Vector3(0.2f, 0.3f, 0.2f)); k.Light(new Vector3(-1.9f, 2.2f, -2.9f), 11, 1.6f);
		// The engine house's front wall is at 9.5 - 2.5 = 7.0, so the label at 6.98 sits just in
		// front of it, turned π.
		k.Label(town.Name.ToUpperInvariant() + " MINING Co.", new Vector3(0, 2.75f, 6.98f), Mathf.Pi, 0.3f, new Color(0.92f, 0.88f, 0.78f, 1));
	}
}
