/*
 * Builds a hidden map panel once, then shows it on request. SetOpen sizes the picture to the
 * viewport, rebuilds the overlay and starts a terrain render when the world's seed or size differs
 * from the last one drawn. Update moves the player arrow and range marker and fills the footer.
 * ToMap is the one world-to-picture transform, used by all of them. Render samples heights in
 * parallel into a padded grid and shades them into RGB bytes off the main thread. Draw turns those
 * bytes into the texture, while the View's Drawing and Drawn fields keep renders from overlapping
 * or repeating.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace ZaltaNia;

// The map panel: the whole world as the height ground sees it, drawn once off the main
// thread and kept until the world changes. Everything on top of the terrain (roads,
// towns, landmark sites) is drawn from the same data into a node above the picture,
// so zooming stays sharp. Pure noise has no atlas, so only the terrain is painted.
public static class MapUi {
	/// <summary>
	/// Fixes the texture's resolution, not its size on screen; the TextureRect stretches it to Side
	/// by SideX.
	/// </summary>
	const int Pixels = 640; // height of the picture in pixels

	/// <summary>
	/// Holds every node Build creates, plus the render state shared by SetOpen, Update and Draw.
	/// </summary>
	public sealed class View {
		public PanelContainer Panel;
		public TextureRect Picture;
		public Polygon2D Marker, MarkerEdge;
		public Control Range;
		public Label Foot;
		public Label Title;
		public Control Overlay; // roads and the sites above
		public float Side = 600f; // drawn height on screen; SideX is the width
		public float SideX = 600f;
		/// <summary>
		/// True while a render is in flight; SetOpen checks it so reopening the map mid-render
		/// starts no second one.
		/// </summary>
		public bool Drawing;
		/// <summary>
		/// Set only after a render succeeds; SetOpen compares it with the world's seed and map size
		/// to tell whether the picture is stale.
		/// </summary>
		public (long Seed, int Size) Drawn = (0, -1);
	}

	/// <summary>
	/// Every node ignores the mouse, so the open map never takes clicks. Children added later draw
	/// on top, so the arrow sits above the range marker, which sits above the overlay.
	/// </summary>
	public static View Build(Control root) {
		View v = new View();
		v.Panel = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
		v.Panel.SetAnchorsPreset(Control.LayoutPreset.Center);
		v.Panel.GrowHorizontal = Control.GrowDirection.Both;
		v.Panel.GrowVertical = Control.GrowDirection.Both;
		var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		col.AddThemeConstantOverride("separation", 8);
		v.Title = Ui.Lbl("MAP", 20, Ui.Accent);
		col.AddChild(v.Title);
		// IgnoreSize with Scale lets SetOpen's minimum size set the shown size and stretches the
		// fixed-resolution texture to it; ClipContents hides overlay drawn past the edges.
		v.Picture = new TextureRect {
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			TextureFilter = CanvasItem.TextureFilterEnum.Linear,
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		col.AddChild(v.Picture);
		var north = Ui.Lbl("N", 18, Ui.Text, HorizontalAlignment.Center);
		north.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
		north.AddThemeConstantOverride("outline_size", 5);
		north.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
		north.GrowHorizontal = Control.GrowDirection.Both;
		north.OffsetTop = 6;
		v.Picture.AddChild(north);
		// sites and roads live here, above the picture, so zooming keeps them crisp
		v.Overlay = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		v.Picture.AddChild(v.Overlay);
		// Hidden until Update first positions it, so it never shows at the picture's corner.
		v.Range = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
		v.Range.AddChild(new Polygon2D { Polygon = Circle(4.5f), Color = new Color(0f, 0f, 0f, 0.85f) });
		v.Range.AddChild(new Polygon2D { Polygon = Circle(3f), Color = Ui.Text });
		var rlabel = Ui.Lbl("Range", 14, Ui.Text);
		rlabel.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
		rlabel.AddThemeConstantOverride("outline_size", 4);
		rlabel.Position = new Vector2(8, -11);
		v.Range.AddChild(rlabel);
		v.Picture.AddChild(v.Range);
		// arrowhead pointing where you are going — the usual map convention, black-edged
		// so it still reads over green lowland and green-gold highland at once
		Vector2[] head = { new Vector2(0f, -11f), new Vector2(7.5f, 8f), new Vector2(0f, 3.5f), new Vector2(-7.5f, 8f) };
		// Outline is the arrowhead scaled out and drawn first as the parent, so the yellow child
		// sits on top and moves and turns with it.
		Vector2[] edge = { new Vector2(0f, -15f), new Vector2(11f, 11.5f), new Vector2(0f, 6.5f), new Vector2(-11f, 11.5f) };
		v.MarkerEdge = new Polygon2D { Polygon = edge, Color = new Color(0, 0, 0, 0.9f) };
		v.Marker = new Polygon2D { Polygon = head, Color = new Color("ffd24a") };
		v.MarkerEdge.AddChild(v.Marker);
		v.Picture.AddChild(v.MarkerEdge);
		v.Foot = Ui.Lbl("", 15, Ui.Muted);
		col.AddChild(v.Foot);
		v.Panel.AddChild(col);
		root.AddChild(v.Panel);
		return v;
	}

	public static void SetOpen(View v, World w, bool open) {
		v.Panel.Visible = open;
		if (!open) return;
		Vector2 vp = v.Panel.GetViewportRect().Size;
		float aspect = w.Gen.HalfX / w.Gen.HalfZ; // width over height
		// Example: a 1920×1080 viewport and aspect 2 give min(910, 920) = 910, inside 240–940, so
		// Side is 910 and SideX 1820.
		v.Side = Mathf.Clamp(Mathf.Min(vp.Y - 170f, (vp.X - 80f) / aspect), 240f, 940f);
		v.SideX = v.Side * aspect;
		v.Picture.CustomMinimumSize = new Vector2(v.SideX, v.Side);
		string key = InputSetup.KeyName(InputSetup.KeyOf("map"));
		v.Title.Text = w.Gen.Atlas != null
			? $"THE ISLAND   ·   {w.Gen.Atlas.Length / 1000f:0} km south to north   ·   {key} to close"
			: $"MAP   ·   {w.MapSize} m across   ·   {key} to close";
		// Rebuilt on every open because the overlay positions depend on Side and SideX, which
		// follow the viewport.
		Overlay(v, w.Gen);
		// Not awaited: the render runs on while the map is already shown, and Update reports it in
		// the footer.
		if (v.Drawn != (w.Seed, w.MapSize) && !v.Drawing) Draw(v, w.Gen);
	}

	// Where you are, which way you face, and the range marker; refreshed while the map is up.
	public static void Update(View v, World w, Player p) {
		Vector3 pos = p.State.Pos;
		v.MarkerEdge.Position = ToMap(v, w.Gen, pos.X, pos.Z);
		// Negated to turn the yaw into the screen's clockwise-positive 2D rotation. ToMap puts
		// world −Z at screen up, where the arrow's tip points at rotation zero.
		v.MarkerEdge.Rotation = -p.State.Yaw;
		// Only X and Z of the site are used; its height plays no part on the map.
		Vector3 range = w.Gen.RangeSite.Item1;
		v.Range.Position = ToMap(v, w.Gen, range.X, range.Z);
		v.Range.Visible = true;
		v.Foot.Text = v.Drawing ? "Drawing the map…"
			: $"You: {pos.X:0}, {pos.Z:0}   ·   height {pos.Y:0} m   ·   {w.Gen.BiomeAt(pos.X, pos.Z)}";
	}

	/// <summary>
	/// Linear with no clamp. Example: with HalfX 2000 and SideX 1200, x = −2000 maps to 0, x = 0 to
	/// 600 and x = 2000 to 1200. Points outside the world land off the picture and are clipped.
	/// </summary>
	static Vector2 ToMap(View v, TerrainGen gen, float x, float z)
		=> new Vector2((x + gen.HalfX) / (gen.HalfX * 2) * v.SideX, (z + gen.HalfZ) / (gen.HalfZ * 2) * v.Side);

	// Roads, landmark sites and towns, rebuilt into the node that stays crisp when the
	// picture is zoomed. Empty on pure noise: only the atlas knows any of it.
	static void Overlay(View v, TerrainGen gen) {
		// QueueFree is deferred, so the old nodes vanish at frame end while the new ones are added
		// now.
		foreach (var ch in v.Overlay.GetChildren()) ch.QueueFree();
		var atlas = gen.Atlas;
		if (atlas == null) return;
		foreach (var road in atlas.Roads) {
			var pts = new Vector2[road.Length];
			// Road points are 2D, with Y carrying world Z.
			for (int i = 0; i < road.Length; i++) pts[i] = ToMap(v, gen, road[i].X, road[i].Y);
			v.Overlay.AddChild(new Line2D {
				Points = pts, Width = 2f, DefaultColor = new Color(0.93f, 0.82f, 0.56f, 0.9f), Antialiased = true
			});
		}
		// The Goblin City: red disc with a pale fleck, black framing edge.
		Vector2 gp = gen.GoblinSite.Item1;
		var gpos = ToMap(v, gen, gp.X, gp.Y);
		var gnode = new Control { Position = gpos, MouseFilter = Control.MouseFilterEnum.Ignore };
		gnode.AddChild(new Polygon2D { Polygon = Circle(7f), Color = new Color(0f, 0f, 0f, 0.9f) });
		gnode.AddChild(new Polygon2D { Polygon = Circle(5f), Color = new Color("c8281e") });
		var teeth = new Polygon2D { Polygon = Circle(1.6f), Color = new Color("f1e6c0") };
		// Offsets the pale fleck up and left of the disc's centre.
		teeth.Position = new Vector2(-1.5f, -1.5f);
		gnode.AddChild(teeth);
		var glbl = Ui.Lbl("Goblin City", 17, Ui.Text);
		glbl.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
		glbl.AddThemeConstantOverride("outline_size", 5);
		glbl.Position = new Vector2(11, -13);
		gnode.AddChild(glbl);
		v.Overlay.AddChild(gnode);
		// The scorpion colony: its trails, thinned to every fourth point, and its nest.
		if (gen.Scorpions != null) {
			foreach (var poly in gen.Scorpions.Trails) {
				int step = 4;
				// Ceiling division, so a trail of 10 points gives 3 drawn points, from indices 0,
				// 4 and 8; an empty trail gives none.
				var pts = new Vector2[(poly.Length + step - 1) / step];
				for (int i = 0; i < pts.Length; i++) {
					var p = poly[Math.Min(i * step, poly.Length - 1)];
					pts[i] = ToMap(v, gen, p.X, p.Y);
				}
				v.Overlay.AddChild(new Line2D {
					Points = pts, Width = 1.2f, DefaultColor = new Color(0.33f, 0.2f, 0.1f, 0.75f), Antialiased = true
				});
			}
			var sc = gen.Scorpions.C;
			var spos = ToMap(v, gen, sc.X, sc.Y);
			var snode = new Control { Position = spos, MouseFilter = Control.MouseFilterEnum.Ignore };
			snode.AddChild(new Polygon2D { Polygon = Circle(7.5f), Color = new Color(0f, 0f, 0f, 0.9f) });
			snode.AddChild(new Polygon2D { Polygon = Circle(5.5f), Color = new Color("e8930f") });
			snode.AddChild(new Polygon2D { Polygon = Circle(2f), Color = new Color("2a0c08") });
			var slbl = Ui.Lbl("Scorpion Colony", 17, Ui.Text);
			slbl.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
			slbl.AddThemeConstantOverride("outline_size", 5);
			slbl.Position = new Vector2(11, -13);
			snode.AddChild(slbl);
			v.Overlay.AddChild(snode);
		}
		// The White Witch's castle: ice blue with a white core.
		Vector2 wp = gen.WitchSite.Item1;
		var wpos = ToMap(v, gen, wp.X, wp.Y);
		var wnode = new Control { Position = wpos, MouseFilter = Control.MouseFilterEnum.Ignore };
		wnode.AddChild(new Polygon2D { Polygon = Circle(7.5f), Color = new Color(0f, 0f, 0f, 0.9f) });
		wnode.AddChild(new Polygon2D { Polygon = Circle(5.5f), Color = new Color("8fd4ff") });
		wnode.AddChild(new Polygon2D { Polygon = Circle(2f), Color = new Color("ffffff") });
		var wlbl = Ui.Lbl("White Witch's Castle", 17, Ui.Text);
		wlbl.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
		wlbl.AddThemeConstantOverride("outline_size", 5);
		wlbl.Position = new Vector2(11, -13);
		wnode.AddChild(wlbl);
		v.Overlay.AddChild(wnode);
		// Large towns get a wider gold dot and a bigger label; others a small plain dot.
		foreach (var t in atlas.Towns) {
			var pos = ToMap(v, gen, t.C.X, t.C.Y);
			var node = new Control { Position = pos, MouseFilter = Control.MouseFilterEnum.Ignore };
			node.AddChild(new Polygon2D { Polygon = Circle(t.Large ? 6.5f : 5.5f), Color = new Color(0f, 0f, 0f, 0.9f) });
			node.AddChild(new Polygon2D { Polygon = Circle(t.Large ? 4.5f : 3.5f), Color = t.Large ? new Color("ffd24a") : Ui.Text });
			var lbl = Ui.Lbl(t.Name, t.Large ? 17 : 15, Ui.Text);
			lbl.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
			lbl.AddThemeConstantOverride("outline_size", 5);
			lbl.Position = new Vector2(10, -13);
			node.AddChild(lbl);
			v.Overlay.AddChild(node);
		}
	}

	// Renders the terrain picture off the main thread and shows it once it is done.
	static async Task Draw(View v, TerrainGen gen) {
		// The world is captured before the await, so Drawn records what was actually rendered,
		// even if the world changes meanwhile.
		v.Drawing = true;
		var world = (gen.Seed, gen.MapSize);
		try {
			// Render runs on the thread pool; the continuation comes back through Godot's
			// synchronization context before touching nodes.
			byte[] rgb = await Task.Run(() => Render(gen));
			// The panel may have been freed during the render; then the bytes are dropped.
			if (!GodotObject.IsInstanceValid(v.Picture)) return;
			// Rgb8 expects exactly W·H·3 bytes, the length Render allocates.
			var img = Image.CreateFromData(PixelsWide(gen), Pixels, false, Image.Format.Rgb8, rgb);
			v.Picture.Texture = ImageTexture.CreateFromImage(img);
			v.Drawn = world;
		} catch (Exception e) { Game.Log("Map: could not draw: " + e.Message); }
		finally { v.Drawing = false; }
	}

	// Same number of map pixels per metre on both axes, so the square becomes the rectangle.
	static int PixelsWide(TerrainGen gen) => Mathf.Max(8, Mathf.RoundToInt(Pixels * gen.HalfX / gen.HalfZ));

	/// <summary>
	/// Returns W·H·3 bytes, row by row from the world's −Z edge, each pixel shaded from the height
	/// grid and the generator's colours.
	/// </summary>
	static byte[] Render(TerrainGen gen) {
		int H = Pixels, W = PixelsWide(gen);
		// One pixel wider and taller on each side than the picture, so central
		// differences are there at the border too.
		int row = W + 2;
		// Example: HalfZ 1000 and H 640 give 3.125 m per picture row.
		float step = gen.HalfZ * 2 / H, stepX = gen.HalfX * 2 / W;
		var h = new float[row * (H + 2)];
		Parallel.For(0, H + 2, j => {
			// Padded row j is picture row j−1, sampled at its centre. Rows 0 and H+1 lie half a
			// pixel outside the world, giving the border pixels neighbours.
			float z = -gen.HalfZ + (j - 0.5f) * step;
			for (int i = 0; i < row; i++)
				h[j * row + i] = gen.Height(-gen.HalfX + (i - 0.5f) * stepX, z);
		});
		var rgb = new byte[W * H * 3];
		var shallow = new Color(0.27f, 0.52f, 0.62f, 1f);
		var deep = new Color(0.08f, 0.2f, 0.34f, 1f);
		var sun = new Vector3(-0.55f, 0.65f, -0.55f).Normalized();
		// The normal's vertical term against height change over two pixels. With the atlas, a
		// fixed 6 m exaggerates slopes for shading when the step is larger; on pure noise, relief
		// equals step and gives true slopes.
		float relief = gen.Atlas != null ? 6f : step;
		Parallel.For(0, H, j => {
			for (int i = 0; i < W; i++) {
				// Plus one row and one column to skip the padding.
				int k = (j + 1) * row + i + 1;
				float hh = h[k];
				float x = -gen.HalfX + (i + 0.5f) * stepX, z = -gen.HalfZ + (j + 0.5f) * step;
				var n = new Vector3(h[k - 1] - h[k + 1], 2 * relief, h[k - row] - h[k + row]).Normalized();
				// Unexaggerated normal whose Y is the cosine of the true slope, which ColorAt
				// receives.
				var ns = new Vector3(h[k - 1] - h[k + 1], 2 * step, h[k - row] - h[k + row]).Normalized();
				Color c;
				// Depth 0 to 5 m is smoothstepped from shallow to deep. Example: −2.5 m gives t
				// 0.5, halfway between the two colours.
				if (hh < 0f) { float t = Mathf.Clamp(hh / -5f, 0f, 1f); t = t * t * (3 - 2 * t); c = shallow.Lerp(deep, t); }
				else {
					// ambient plus diffuse light from the sun
					float light = 0.62f + 0.6f * Mathf.Max(0f, n.Dot(sun));
					// Light runs from 0.62 to 1.22, so sunlit slopes can overshoot 1 and are
					// clamped below.
					c = gen.ColorAt(x, z, hh, ns.Y) * light;
				}
				int q = (j * W + i) * 3;
				rgb[q] = (byte)(Mathf.Clamp(c.R, 0f, 1f) * 255);
				rgb[q + 1] = (byte)(Mathf.Clamp(c.G, 0f, 1f) * 255);
				rgb[q + 2] = (byte)(Mathf.Clamp(c.B, 0f, 1f) * 255);
			}
		});
		return rgb;
	}

	/// <summary>
	/// A 16-sided polygon around the origin standing in for a circle of radius r, used for every
	/// dot and disc.
	/// </summary>
	static Vector2[] Circle(float r) {
		var pts = new Vector2[16];
		for (int i = 0; i < 16; i++) {
			float a = i * Mathf.Tau / 16;
			pts[i] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
		}
		return pts;
	}
}
