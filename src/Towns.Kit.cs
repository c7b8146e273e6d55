/*
 * Holds shared town-building state and a geometry kit. Static tables give each shop sign a list of
 * prop names, fixed colour palettes, and lists that track doors, turning or swinging nodes and
 * lamps. Kit builds every flat surface through Tri, which moves points by Frame, works out a face
 * normal and appends vertices, normals and colours to the lists that Lists picks; Beam and Pole go
 * through Emit and Cyl instead. Force names the material in use, and each method that changes it
 * saves the previous value and puts it back before returning, so nested calls compose. Collision
 * boxes gather in Shapes next to the drawn geometry.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia
{
	public static partial class Towns
	{
		public sealed class DoorRec { public int Id; public bool Open; public Vector3 Pos; public StaticBody3D Body; public Node3D Leaf; public float Angle; }
		/// <summary>
		/// Static, so one dictionary of door records, keyed by int, serves every town built in the
		/// process.
		/// </summary>
		public static readonly Dictionary<int, DoorRec> Doors = new();
		// ZALTANIA_TOWN_SCANS=1 switches the stylised look off
		public static bool Stylised = Environment.GetEnvironmentVariable("ZALTANIA_TOWN_SCANS") != "1";
		/// <summary>
		/// Three material slots that start out null.
		/// </summary>
		static readonly StandardMaterial3D[] _painted = new StandardMaterial3D[3];
		/// <summary>
		/// Keys are matched case-sensitively by the default comparer, and some names in ShopNames,
		/// such as BLACKSMITH, TELEGRAPH and BARBER, have no entry here. A prop that is repeated in
		/// a list appears that many times in it.
		/// </summary>
		static readonly Dictionary<string, string[]> Goods = new()
		{
			["BAKERY"] = new[] { "basket", "basket", "sack", "table" },
			["GENERAL STORE"] = new[] { "barrel", "crate", "sack", "basket", "crate" },
			["COOPER"] = new[] { "barrel", "barrel", "barrels", "barrel" },
			["BREWERY"] = new[] { "barrels", "barrel", "barrel", "bench" },
			["POST OFFICE"] = new[] { "bench", "crate", "sack" },
			["BANK"] = new[] { "bench", "pot" },
			["TAILOR"] = new[] { "basket", "bench" },
			["HERBALIST"] = new[] { "pot", "pot", "vase", "basket" },
			["POTTER"] = new[] { "vase", "pot", "jug", "vase", "pot" },
			["FISHMONGER"] = new[] { "basket", "barrel", "crate", "basket" },
			["CHANDLER"] = new[] { "barrel", "crate", "buoy", "crate" },
			["CARPENTER"] = new[] { "ladder", "crate", "stool", "bench" },
			["LANTERN MAKER"] = new[] { "lamp", "lamp", "crate", "lamp" },
			["INN"] = new[] { "bench", "barrel", "picnic", "pot" },
			["TAVERN"] = new[] { "barrel", "bench", "barrels", "picnic" },
			["SALOON"] = new[] { "barrel", "bench", "barrel" },
			["OUTFITTER"] = new[] { "crate", "sack", "ladder", "barrel" },
			["ASSAY OFFICE"] = new[] { "crate", "bench" },
			["SHERIFF"] = new[] { "bench", "barrel" },
			["GUNSMITH"] = new[] { "crate", "barrel" },
			["BUTCHER"] = new[] { "barrel", "table" },
			["GROCER"] = new[] { "basket", "basket", "crate", "sack", "basket" },
			["NET LOFT"] = new[] { "buoy", "basket", "barrel", "crate" },
			["SMOKEHOUSE"] = new[] { "barrel", "barrel", "crate" },
			["CUSTOMS HOUSE"] = new[] { "crate", "crate", "barrels", "bench" },
			["HARBOURMASTER"] = new[] { "buoy", "bench", "lamp" },
			["SHIPWRIGHT"] = new[] { "ladder", "barrel", "crate", "stool" },
			["TEA HOUSE"] = new[] { "pot", "vase", "bench", "jug" },
			["FURRIER"] = new[] { "crate", "basket", "bench" },
			["APOTHECARY"] = new[] { "jug", "pot", "vase" },
			["CARTOGRAPHER"] = new[] { "bench", "pot" },
			["CANTINA"] = new[] { "jug", "barrel", "bench", "vase" },
			["STAGE OFFICE"] = new[] { "crate", "sack", "bench" },
			["UNDERTAKER"] = new[] { "crate" },
			["SKI & SLED"] = new[] { "ladder", "crate", "bench" },
			["MOUNTAIN GUIDES"] = new[] { "ladder", "sack", "bench", "lamp" },
			["BOATWRIGHT"] = new[] { "ladder", "barrel", "buoy" },
			["WEAVER"] = new[] { "basket", "basket", "bench" },
			["TOWN HALL"] = new[] { "bench", "pot", "bench" },
			["FERRY"] = new[] { "buoy", "bench", "crate" },
		};
		/// <summary>What a storey's walls are made of; Board is the default.</summary>
		enum Wall { Board, Stone, Rubble, Plaster, Frame, Adobe, Log }

		/// <summary>
		/// Defaults for one town's look. Ground holds a single default Wall element, and Upper,
		/// Roofs, Tints and Cloths each start with one or two choices.
		/// </summary>
		sealed class Style
		{
			public Color[] Tints = { new(0.90f, 0.86f, 0.76f) };  // walls
			public Color Beam = new(0.20f, 0.14f, 0.10f);
			public Color Stone = new(0.62f, 0.60f, 0.56f);
			public Color RoofTint = Colors.White;
			public Wall[] Ground = new Wall[1];
			public Wall[] Upper = { Wall.Board };
			public string[] Roofs = { "tile" };
			public Color[] Cloths = { new(0.62f, 0.16f, 0.13f), new(0.85f, 0.80f, 0.66f) };
			public Color[] RoofPaint = { new(0.16f, 0.40f, 0.44f), new(0.56f, 0.20f, 0.17f),
				new(0.36f, 0.25f, 0.42f), new(0.24f, 0.38f, 0.26f), new(0.66f, 0.38f, 0.17f),
				new(0.20f, 0.29f, 0.46f) };
			/// <summary>
			/// Roof pitch factor; Over below is the eave overhang and Jetty the upper-floor
			/// overhang.
			/// </summary>
			public float Pitch = 0.95f;
			public float Over = 0.50f;    // eaves
			public float Jetty = 0.30f;
			public bool Stilts;
			public int MaxTall = 3;
			public bool Flat;
		}

		static readonly string[] ShopNames =
		{
			"GENERAL STORE", "SHERIFF", "BANK", "GUNSMITH", "ASSAY OFFICE", "BLACKSMITH",
			"TELEGRAPH", "BARBER", "DRY GOODS", "UNDERTAKER", "TRADING POST", "BAKERY",
			"LAND OFFICE", "APOTHECARY", "OUTFITTER", "CARTOGRAPHER", "FURS & PELTS",
			"LANTERN MAKER", "STAGE OFFICE", "CURIOSITIES",
		};

		static readonly Color Iron = new(0.16f, 0.16f, 0.17f);
		static readonly Color Rope = new(0.55f, 0.46f, 0.32f);
		static readonly Color Hay = new(0.86f, 0.74f, 0.40f);
		static readonly Color[] Blooms = { new(0.86f, 0.20f, 0.24f), new(0.95f, 0.80f, 0.25f), new(0.90f, 0.50f, 0.75f), new(0.95f, 0.95f, 0.90f), new(0.60f, 0.30f, 0.80f) };
		static readonly Color[] Produce = { new(0.80f, 0.16f, 0.12f), new(0.92f, 0.56f, 0.12f), new(0.45f, 0.62f, 0.20f), new(0.90f, 0.80f, 0.30f), new(0.50f, 0.20f, 0.45f), new(0.75f, 0.60f, 0.42f) };

		// things that turn: a wheel, a vane, a sign in the wind
		static readonly List<(Node3D n, Vector3 axis, float rate, float phase, bool motor)> _spin = new();
		/// <summary>
		/// Nodes that rock back and forth rather than turn fully: amp is the swing size, rate the
		/// speed and phase the offset.
		/// </summary>
		static readonly List<(Node3D n, Vector3 axis, float amp, float rate, float phase)> _swing = new();
		/// <summary>
		/// Rest orientation for each spinning node, keyed by the node itself.
		/// </summary>
		static readonly Dictionary<Node3D, Basis> _spinRest = new();
		/// <summary>
		/// Each lamp is paired with its own gain.
		/// </summary>
		static readonly List<(OmniLight3D l, float gain)> _lamps = new();
		static float _night = -1f;

		sealed partial class Kit
		{
			/// <summary>
			/// When false, Tri adds no geometry, but the methods still append collision boxes to
			/// Shapes, so a kit can build collision on its own.
			/// </summary>
			public readonly bool Render;
			public Look Look;
			/// <summary>
			/// Material name in force for the geometry being built. As, Gable, Hip, Cloth, Flag and
			/// Bunting set it and restore it.
			/// </summary>
			public string Force;

			// build something under another material, then restore the one in force
			public void As(string material, Action build)
			{
				string was = Force;
				Force = material;
				build();
				Force = was;
			}

			/// <summary>
			/// By default the lists are V, N and C. When Art.Available or Stylised holds, Pick
			/// turns the colour into a key, and the geometry goes into that key's bucket instead,
			/// which is created on first use. Geometry that shares a key therefore ends up
			/// together.
			/// </summary>
			void Lists(ref Color color, out List<Vector3> v, out List<Vector3> n, out List<Color> c)
			{
				v = V;
				n = N;
				c = C;
				if (Art.Available || Stylised)
				{
					// Pick may rewrite the colour by ref. Saving the alpha keeps the per-vertex
					// alpha that Flag and Bunting store there.
					float alpha = color.A;
					string key = Pick(ref color);
					color.A = alpha;
					if (!_buckets.TryGetValue(key, out var bucket))
						_buckets[key] = bucket = new Bucket();
					v = bucket.V;
					n = bucket.N;
					c = bucket.C;
				}
			}

			/// <summary>
			/// The front face is wound a, b, d with normal (d - a) × (b - a). When both is set, a
			/// back face with reversed winding and the negated normal is added. cb and cd change
			/// only the alpha at b and d; all three vertices take their RGB from the picked colour.
			/// </summary>
			public void Tri(Vector3 a, Vector3 b, Vector3 d, Color color, bool both = true, Color? cb = null, Color? cd = null)
			{
				if (!Render) return;
				Color ca = color;
				Lists(ref ca, out var verts, out var norms, out var cols);
				Color colB = ca, colD = ca;
				if (cb.HasValue || cd.HasValue)
				{
					colB = new Color(ca.R, ca.G, ca.B, (cb ?? color).A);
					colD = new Color(ca.R, ca.G, ca.B, (cd ?? color).A);
				}
				// Points are moved into Frame before the normal is taken, so the normal is in that
				// same space.
				a = Frame * a;
				b = Frame * b;
				d = Frame * d;
				Vector3 normal = (d - a).Cross(b - a);
				// Collinear or repeated points give a near-zero cross product; Up is used so that
				// Normalized never divides by zero.
				normal = normal.LengthSquared() < 1e-12f ? Vector3.Up : normal.Normalized();
				verts.Add(a); verts.Add(b); verts.Add(d);
				norms.Add(normal); norms.Add(normal); norms.Add(normal);
				cols.Add(ca); cols.Add(colB); cols.Add(colD);
				if (both)
				{
					verts.Add(a); verts.Add(d); verts.Add(b);
					norms.Add(-normal); norms.Add(-normal); norms.Add(-normal);
					cols.Add(ca); cols.Add(colD); cols.Add(colB);
				}
			}

			/// <summary>
			/// Splits along the a–c diagonal, so the four points must go around the quad in order.
			/// </summary>
			public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, bool both = true)
			{
				Tri(a, b, c, color, both);
				Tri(a, c, d, color, both);
			}

			/// <summary>
			/// The top face lies at a..d, and a copy sits thick lower along local Y. Four side
			/// quads join the edges a-b, b-c, c-d and d-a.
			/// </summary>
			public void Slab(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float thick, Color color)
			{
				var down = new Vector3(0f, -thick, 0f);
				Quad(a, b, c, d, color);
				Quad(a + down, b + down, c + down, d + down, color);
				Quad(a, b, b + down, a + down, color);
				Quad(b, c, c + down, b + down, color);
				Quad(c, d, d + down, c + down, color);
				Quad(d, a, a + down, d + down, color);
			}

			/// <summary>
			/// The unit box mesh is oriented with its Z axis along a→b and scaled to (w, h, len).
			/// For a near-vertical beam, for example from (0,0,0) to (0,3,0), Up would be parallel
			/// to dir, so Forward is used instead: side becomes +X and the height axis becomes -Z.
			/// </summary>
			public void Beam(Vector3 a, Vector3 b, float w, float h, Color color, bool solid = false)
			{
				Vector3 dir = b - a;
				float len = dir.Length();
				if (len < 0.0001f) return;
				dir /= len;
				Vector3 up = Mathf.Abs(dir.Y) > 0.97f ? Vector3.Forward : Vector3.Up;
				Vector3 side = up.Cross(dir).Normalized();
				var t = new Transform3D(new Basis(side, dir.Cross(side), dir), (a + b) * 0.5f);
				Emit(Prim("box", () => new BoxMesh { Size = Vector3.One }), t.ScaledLocal(new Vector3(w, h, len)), color, false);
				// The collision box uses the real size with no scaling and is placed in world
				// space through Frame.
				if (solid)
					Shapes.Add((new BoxShape3D { Size = new Vector3(w, h, len) }, Frame * t));
			}

			/// <summary>
			/// Uses the same near-vertical fallback as Beam. The basis given to Cyl has the pole
			/// direction as its second axis, and taper multiplies the second radius.
			/// </summary>
			public void Pole(Vector3 a, Vector3 b, float r, Color color, int sides = 8, bool solid = false, float taper = 1f)
			{
				Vector3 dir = b - a;
				float len = dir.Length();
				if (len < 0.0001f) return;
				dir /= len;
				Vector3 up = Mathf.Abs(dir.Y) > 0.97f ? Vector3.Forward : Vector3.Up;
				Vector3 side = up.Cross(dir).Normalized();
				Cyl((a + b) * 0.5f, r, r * taper, len, color, solid, sides, false, new Basis(side, dir, side.Cross(dir)));
			}

			/// <summary>
			/// The rim has max(10, 2·spokes) beam segments: 8 spokes give 16, and 3 spokes give 10.
			/// With zero spokes the spoke loop never runs. The hub is a pole 1.4·width long with
			/// radius 1.6·rim.
			/// </summary>
			public void Wheel(Vector3 at, Vector3 axis, float r, float rim, float width, int spokes, Color color)
			{
				axis = axis.Normalized();
				Vector3 refUp = Mathf.Abs(axis.Y) > 0.9f ? Vector3.Right : Vector3.Up;
				Vector3 u = refUp.Cross(axis).Normalized();
				Vector3 v = axis.Cross(u);
				int segs = Mathf.Max(10, spokes * 2);
				for (int i = 0; i < segs; i++)
				{
					float a0 = i * Mathf.Tau / segs;
					float a1 = (i + 1) * Mathf.Tau / segs;
					Beam(at + (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * r, at + (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * r,
						width, rim, color);
				}
				for (int i = 0; i < spokes; i++)
				{
					float ang = i * Mathf.Tau / spokes;
					Beam(at, at + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r, rim * 0.8f, rim * 0.8f, color);
				}
				Pole(at - axis * (width * 0.7f), at + axis * (width * 0.7f), rim * 1.6f, color);
			}

			/// <summary>
			/// For example, w=6, d=8 and not turned give span 6, half 3, over 0.5→0.78, uMax 1.26,
			/// ez 4.546, prow 0.52, tip 0.5, curl 0.42, 8 rows and 4 cols. A span under 3.2 is
			/// treated as small and gets fewer rows, thinner trim and no eave beams or finials.
			/// </summary>
			public void Gable(float baseY, float w, float d, float rise, float over, Color roof, string roofMat, Color wall,
				string wallMat, Color trim, bool turned = false, Vector3? offset = null, float thick = 0.17f, bool solid = true,
				bool orb = false)
			{
				float span = turned ? d : w;
				float length = turned ? w : d;
				Transform3D saved = Frame;
				// Frame is rotated a quarter turn when turned is set, and shifted by offset.
				// Everything below, including the collision boxes, is built in this frame, and the
				// old frame is put back at the end.
				Frame = Frame * new Transform3D(new Basis(Vector3.Up, turned ? Mathf.Pi * 0.5f : 0f), offset ?? Vector3.Zero);
				bool small = span < 3.2f;
				float half = span * 0.5f;
				rise *= small ? 1.15f : 1.32f;
				over += small ? 0.05f : 0.28f;
				float uMax = 1f + over / half;
				float ez = length * 0.5f + over * 0.7f;
				float ridge = baseY + rise;
				float prow = small ? 0.12f : Mathf.Min(0.75f, 0.2f + length * 0.04f);
				float tip = small ? 0.06f : Mathf.Min(0.7f, 0.14f + length * 0.045f);
				float curl = Mathf.Min(0.42f, over * 0.55f);
				int inner = small ? 3 : 6;
				int outer = small ? 1 : 2;
				int rows = inner + outer;
				int cols = small ? 2 : 4;

				// across the slope: 0 at the ridge, 1 at the wall plate, past 1 out over the eaves
				float U(int row) => row > inner ? 1f + (uMax - 1f) * (row - inner) / outer : (float)row / inner;

				// Above the plate, height follows rise·(1-u)^1.7. Past the plate, the curl term
				// dips slightly and then lifts the eave tip by curl at u = uMax. z widens by prow
				// toward the ridge, and tip raises the corners where |s| = 1, with the lift
				// reduced by up to 55% at the plate.
				Vector3 P(int side, int row, int col)
				{
					float u = U(row);
					float s = (float)col / cols * 2f - 1f;
					float y = u <= 1f
						? baseY + rise * Mathf.Pow(1f - u, 1.7f)
						: baseY + curl * (-0.45f * (u - 1f) / (uMax - 1f) + 1.45f * Mathf.Pow((u - 1f) / (uMax - 1f), 2f));
					float z = ez + prow * Mathf.Max(0f, 1f - u);
					y += tip * Mathf.Abs(s * s * s) * (1f - 0.55f * Mathf.Min(u, 1f));
					return new Vector3(side * u * half, y + thick, s * z);
				}

				string was = Force;
				Force = roofMat;
				for (int side = -1; side <= 1; side += 2)
					for (int row = 0; row < rows; row++)
						for (int col = 0; col < cols; col++)
						{
							// Gives a light checker of 0.94 and 1.0 shades. Multiplying a Color by
							// a float also scales its alpha, so the alpha is reset to roof's.
							Color shade = roof * (0.94f + 0.06f * ((row + col) & 1));
							shade.A = roof.A;
							Quad(P(side, row, col), P(side, row, col + 1), P(side, row + 1, col + 1), P(side, row + 1, col), shade);
						}

				// the gable ends
				Force = wallMat;
				// Each end is filled with a triangle fan from the plate centre, up to the plate
				// only. It is set 0.02 inside the roof length.
				for (int end = -1; end <= 1; end += 2)
				{
					float z = end * (length * 0.5f - 0.02f);
					for (int side = -1; side <= 1; side += 2)
						for (int row = 0; row < inner; row++)
						{
							float u0 = U(row), u1 = U(row + 1);
							Tri(new Vector3(0f, baseY, z),
								new Vector3(side * u0 * half, baseY + rise * Mathf.Pow(1f - u0, 1.7f), z),
								new Vector3(side * u1 * half, baseY + rise * Mathf.Pow(1f - u1, 1.7f), z), wall);
						}
				}

				// ridge, verges and eaves
				Force = was == null ? null : "wood";
				var lift = new Vector3(0f, 0.05f, 0f);
				for (int col = 0; col < cols; col++)
					Beam(P(1, 0, col) + lift, P(1, 0, col + 1) + lift, small ? 0.14f : 0.3f, small ? 0.08f : 0.16f, trim);
				// Stepping by cols visits only the first and last column, so verge beams run along
				// the two gable edges.
				for (int col = 0; col <= cols; col += cols)
					for (int side = -1; side <= 1; side += 2)
						for (int row = 0; row < rows; row++)
							Beam(P(side, row, col), P(side, row + 1, col), 0.09f, small ? 0.14f : 0.26f, trim);
				if (!small)
				{
					for (int side = -1; side <= 1; side += 2)
						for (int col = 0; col < cols; col++)
							Beam(P(side, rows, col), P(side, rows, col + 1), 0.12f, 0.2f, trim);
					// Finials stand at both ridge ends and lean outward along z. With orb set,
					// both ends get a glow, but only the col 0 end gets a light. The entry
					// material is put back for those two calls.
					for (int col = 0; col <= cols; col += cols)
					{
						Vector3 foot = P(1, 0, col);
						var outward = new Vector3(0f, 0f, col == 0 ? -1f : 1f);
						Pole(foot, foot + outward * 0.35f + new Vector3(0f, 0.55f, 0f), 0.11f, trim, 6, false, 0.35f);
						if (orb)
						{
							Force = was;
							Glow(foot + outward * 0.38f + new Vector3(0f, 0.78f, 0f), new Vector3(0.24f, 0.3f, 0.24f), 0f);
							if (col == 0)
								Light(foot + outward * 0.4f + new Vector3(0f, 0.8f, 0f), 6f, 0.7f, new Color(0.55f, 0.9f, 1f));
							Force = was == null ? null : "wood";
						}
					}
				}
				Force = was;

				// Two tilted boxes stand in for the slopes. Each is sqrt(reach² + drop²/2) long
				// and tilted by atan2(0.7·drop, reach), centred halfway out and 30% up the rise.
				if (solid)
				{
					float reach = half + over;
					float drop = ridge - baseY;
					float slope = Mathf.Sqrt(reach * reach + drop * drop * 0.5f);
					for (int side = -1; side <= 1; side += 2)
					{
						var t = new Transform3D(new Basis(Vector3.Back, -side * Mathf.Atan2(drop * 0.7f, reach)),
							new Vector3(side * reach * 0.5f, baseY + drop * 0.3f, 0f));
						Shapes.Add((new BoxShape3D { Size = new Vector3(slope, 0.3f, ez * 2f) }, Frame * t));
					}
				}
				Frame = saved;
			}

			public void Hip(float baseY, float w, float d, float rise, float over, Color roof, string roofMat)
			{
				// The eave corners lie over outside the walls and 0.1 below baseY. The ridge
				// half-length is half the difference between the sides. For example, w=8 and d=6
				// give a ridge from x=-1 to x=1, and a square plan gives a pyramid.
				float hx = w * 0.5f + over;
				float hz = d * 0.5f + over;
				float ridge = Mathf.Max(0f, (Mathf.Max(w, d) - Mathf.Min(w, d)) * 0.5f);
				bool alongX = w >= d;
				var r0 = new Vector3(alongX ? -ridge : 0f, baseY + rise, alongX ? 0f : -ridge);
				var r1 = new Vector3(alongX ? ridge : 0f, baseY + rise, alongX ? 0f : ridge);
				var c0 = new Vector3(-hx, baseY - 0.1f, -hz);
				var c1 = new Vector3(hx, baseY - 0.1f, -hz);
				var c2 = new Vector3(hx, baseY - 0.1f, hz);
				var c3 = new Vector3(-hx, baseY - 0.1f, hz);
				string was = Force;
				Force = roofMat;
				if (alongX)
				{
					Quad(c0, c1, r1, r0, roof);
					Quad(c2, c3, r0, r1, roof);
					Tri(c1, c2, r1, roof);
					Tri(c3, c0, r0, roof);
				}
				else
				{
					Quad(c1, c2, r1, r0, roof);
					Quad(c3, c0, r0, r1, roof);
					Tri(c0, c1, r0, roof);
					Tri(c2, c3, r1, roof);
				}
				// The underside is drawn at 0.7 shade, and the multiplication also scales its
				// alpha by 0.7.
				Quad(c0, c1, c2, c3, roof * 0.7f);
				Force = was;
				// The collision box is always added here, sized to 75% of the footprint and 60% of
				// the rise.
				Shapes.Add((new BoxShape3D { Size = new Vector3(w * 0.75f, rise * 0.6f, d * 0.75f) },
					Frame * new Transform3D(Basis.Identity, new Vector3(0f, baseY + rise * 0.3f, 0f))));
			}

			/// <summary>both: seen from both sides; billow pushes the middle out across the cloth.</summary>
			public void Cloth(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color one, Color? two = null, int stripes = 1, float sag = 0f, bool both = true, float billow = 0f)
			{
				string was = Force;
				Force = "cloth";
				// Sag needs at least 4 strips so the dip has vertices. The colour index
				// i·stripes/strips keeps the requested stripe count: stripes=2 with sag gives 4
				// strips, where strips 0–1 use one and 2–3 use two.
				int strips = Mathf.Max(stripes, sag > 0f ? 4 : 1);
				for (int i = 0; i < strips; i++)
				{
					float t0 = (float)i / strips;
					float t1 = (float)(i + 1) / strips;
					Vector3 top0 = a.Lerp(b, t0);
					Vector3 top1 = a.Lerp(b, t1);
					Vector3 bot0 = d.Lerp(c, t0);
					Vector3 bot1 = d.Lerp(c, t1);
					Color col = two.HasValue && i * stripes / strips % 2 == 1 ? two.Value : one;
					if (sag > 0f)
					{
						// Each strip bends at its middle, which is lowered by sag; a–b is the top
						// edge and d–c the bottom.
						Vector3 puff = (b - a).Cross(d - a).Normalized() * billow - new Vector3(0f, sag, 0f);
						Vector3 mid0 = (top0 + bot0) * 0.5f + puff;
						Vector3 mid1 = (top1 + bot1) * 0.5f + puff;
						Quad(top0, top1, mid1, mid0, col, both);
						Quad(mid0, mid1, bot1, bot0, col, both);
					}
					else
					{
						Quad(top0, top1, bot1, bot0, col, both);
					}
				}
				Force = was;
			}

			public void Flag(Vector3 a, Vector3 b, Vector3 fly, Color one, Color? two = null, bool pennant = false)
			{
				string was = Force;
				Force = "flag";
				// The flag has six single-sided strips along fly, and the colour changes every two
				// strips (one, two, one). A pennant narrows linearly, so its last strip closes to
				// a point.
				for (int i = 0; i < 6; i++)
				{
					float t0 = i / 6f;
					float t1 = (i + 1) / 6f;
					float w0 = pennant ? 1f - t0 : 1f;
					float w1 = pennant ? 1f - t1 : 1f;
					Vector3 mid = (a + b) * 0.5f;
					Vector3 toA = a - mid;
					Vector3 toB = b - mid;
					Vector3 a0 = mid + toA * w0 + fly * t0;
					Vector3 b0 = mid + toB * w0 + fly * t0;
					Vector3 a1 = mid + toA * w1 + fly * t1;
					Vector3 b1 = mid + toB * w1 + fly * t1;
					Color col = two.HasValue && i / 2 % 2 == 1 ? two.Value : one;
					// alpha carries how far out along the fly the vertex is
					var near = new Color(col.R, col.G, col.B, t0);
					var far = new Color(col.R, col.G, col.B, t1);
					Tri(a0, a1, b1, near, false, far, far);
					Tri(a0, b1, b0, near, false, far, near);
				}
				Force = was;
			}

			/// <summary>A line of points, joined by poles of radius r.</summary>
			public void PolyStrip(Vector3[] pts, Color color, float r, int sides)
			{
				for (int i = 0; i + 1 < pts.Length; i++) Pole(pts[i], pts[i + 1], r, color, sides);
			}

			public void Bunting(Vector3 a, Vector3 b, Color[] colours, float sag = 0.5f, float size = 0.34f)
			{
				// A parabolic droop that is zero at both ends and exactly sag at t = 0.5.
				Vector3 At(float t) => a.Lerp(b, t) - new Vector3(0f, sag * 4f * t * (1f - t), 0f);

				float len = (b - a).Length();
				// For example, a span of 5 gives round(5/0.62) = 8 flags, and there are never
				// fewer than 3. colours must not be empty, because the index below takes i modulo
				// its length.
				int flags = Mathf.Max(3, Mathf.RoundToInt(len / 0.62f));
				string was = Force;
				Force = "rope";
				for (int i = 0; i < 8; i++)
					Beam(At(i / 8f), At((i + 1) / 8f), 0.025f, 0.025f, new Color(0.5f, 0.42f, 0.3f));
				Force = "flag";
				for (int i = 0; i < flags; i++)
				{
					// Each flag covers the middle 60% of its slot. Its point hangs size below, and
					// its alpha runs from 0 at the top to 0.6 at the tip.
					Vector3 left = At((i + 0.2f) / flags);
					Vector3 right = At((i + 0.8f) / flags);
					Vector3 point = (left + right) * 0.5f - new Vector3(0f, size, 0f);
					Color col = colours[i % colours.Length];
					Tri(left, right, point, new Color(col.R, col.G, col.B, 0f), false,
						new Color(col.R, col.G, col.B, 0f), new Color(col.R, col.G, col.B, 0.6f));
				}
				Force = was;
			}

			public void Rail(Vector3 a, Vector3 b, float height, Color color, float every = 1.4f, bool solid = true, float thick = 0.09f)
			{
				float len = (b - a).Length();
				// There are posts+1 uprights, including both ends. For example, len 5 with every
				// 1.4 gives round(3.57) = 4 gaps and 5 posts 1.25 apart.
				int posts = Mathf.Max(1, Mathf.RoundToInt(len / every));
				for (int i = 0; i <= posts; i++)
				{
					Vector3 foot = a.Lerp(b, (float)i / posts);
					Beam(foot, foot + new Vector3(0f, height, 0f), thick, thick, color);
				}
				Beam(a + new Vector3(0f, height, 0f), b + new Vector3(0f, height, 0f), thick * 1.2f, thick * 0.8f, color);
				Beam(a + new Vector3(0f, height * 0.5f, 0f), b + new Vector3(0f, height * 0.5f, 0f), thick * 0.7f, thick * 0.7f, color);
				if (solid)
				{
					// The collision box is 0.12 thick and yawed by atan2(dir.X, dir.Z) so its Z
					// axis follows the rail in plan. The rail's slope is not applied.
					Vector3 centre = (a + b) * 0.5f + new Vector3(0f, height * 0.5f, 0f);
					Vector3 dir = (b - a) / len;
					Shapes.Add((new BoxShape3D { Size = new Vector3(0.12f, height, len) },
						Frame * new Transform3D(new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Z)), centre)));
				}
			}

			public void Stairs(Vector3 at, float yaw, float w, float rise, float run, Color color)
			{
				// Steps aim for about 0.22 of rise each, with at least 2: a rise of 1 gives
				// round(4.55) = 5. Each tread's top sits at its step height, and its depth is
				// run/steps plus 0.04, so treads overlap.
				int steps = Mathf.Max(2, Mathf.RoundToInt(rise / 0.22f));
				var turn = new Basis(Vector3.Up, yaw);
				for (int i = 0; i < steps; i++)
				{
					float y = rise * (i + 1) / steps;
					float z = run * (i + 0.5f) / steps;
					Box(at + turn * new Vector3(0f, y - 0.06f, z), new Vector3(w, 0.12f, run / steps + 0.04f), color, false, yaw);
				}
				float slope = Mathf.Sqrt(rise * rise + run * run);
				// Collision is always added, as one sloped box along the flight rather than a box
				// per step.
				var ramp = new Transform3D(turn * new Basis(Vector3.Right, -Mathf.Atan2(rise, run)),
					at + turn * new Vector3(0f, rise * 0.5f - 0.08f, run * 0.5f));
				Shapes.Add((new BoxShape3D { Size = new Vector3(w, 0.16f, slope) }, Frame * ramp));
				Beam(at + turn * new Vector3(-w * 0.5f, 0f, 0f), at + turn * new Vector3(-w * 0.5f, rise, run), 0.08f, 0.26f, color);
				Beam(at + turn * new Vector3(w * 0.5f, 0f, 0f), at + turn * new Vector3(w * 0.5f, rise, run), 0.08f, 0.26f, color);
			}

			public void Arch(Vector3 at, float w, float spring, float depth, float thick, Color color, float yaw = 0f)
			{
				var turn = new Basis(Vector3.Up, yaw);
				// The radius adds half the thickness to half the opening width. Nine beam segments
				// trace a half circle from angle 0 to π, centred spring above at and turned by
				// yaw.
				float r = w * 0.5f + thick * 0.5f;
				for (int i = 0; i < 9; i++)
				{
					float a0 = Mathf.Pi * i / 9f;
					float a1 = Mathf.Pi * (i + 1) / 9f;
					Vector3 p0 = at + turn * new Vector3(Mathf.Cos(a0) * r, spring + Mathf.Sin(a0) * r, 0f);
					Vector3 p1 = at + turn * new Vector3(Mathf.Cos(a1) * r, spring + Mathf.Sin(a1) * r, 0f);
					Beam(p0, p1, depth, thick, color);
				}
			}
		}
	}
}
