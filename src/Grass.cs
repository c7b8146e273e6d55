/*
 * Streams grass cells around the eye. Frame runs every frame: it turns finished worker results
 * into MultiMeshInstance3D nodes under one root node, and every 0.2 s it drops cells that are out
 * of range and queues builds for missing cells, nearest first. Build runs on the thread pool and
 * touches none of the static state. It hands back a packed transform buffer through the concurrent
 * _done queue, so the dictionaries and nodes change only inside Frame and Clear. ClumpMesh builds
 * the shared mesh once, and Clear throws everything away when art, settings or the generator
 * change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// Grass over the terrain, streamed in 16m cells around the eye. Each cell is a
/// MultiMeshInstance3D of one shared clump mesh (14 bent, two-segment blades cut
/// from the foliage texture, with a wind material). Instances are scattered on a
/// worker thread by terrain height and splat, away from rivers and town lots.
/// Outer rings are built at half density and rebuilt in full when the eye comes
/// near. Nothing is drawn below graphics level 1 or without art.
/// </summary>
public static class Grass
{
	/// <summary>
	/// Cell size in metres; cell (cx, cz) covers x from cx*16 to cx*16+16, and the same for z.
	/// </summary>
	private const float Cell = 16f;
	/// <summary>
	/// A null value marks a built cell that got no instances, so it still counts as done and is not
	/// rebuilt on every scan.
	/// </summary>
	static readonly Dictionary<(int, int), MultiMeshInstance3D> _cells = new();
	/// <summary>
	/// Keys with a worker task in flight; Frame never starts a fifth while four are running.
	/// </summary>
	static readonly HashSet<(int, int)> _building = new();
	/// <summary>
	/// Cells built at half density; they are dropped when the eye comes within one cell, then
	/// rebuilt in full.
	/// </summary>
	static readonly HashSet<(int, int)> _thin = new();
	/// <summary>
	/// Each result carries the generator and thinness it was built with, so results for a replaced
	/// generator can be discarded.
	/// </summary>
	static readonly ConcurrentQueue<((int, int) Key, float[] Buf, int N, TerrainGen Gen, bool Thin)> _done = new();
	static Node3D _root;
	static Mesh _mesh;
	/// <summary>
	/// Set on the first attempt even if the texture is missing, so a failed load is not retried and
	/// ClumpMesh keeps returning null.
	/// </summary>
	static bool _tried;
	/// <summary>
	/// Seconds left until the next ring scan.
	/// </summary>
	static float _scan;
	static TerrainGen _gen;

	static Mesh ClumpMesh()
	{
		if (_tried) return _mesh;
		_tried = true;
		var m = Art.Cutout("Foliage001", false);
		if (m == null) return null;
		m.Backlight = new Color(.22f, .3f, .08f);
		m.AlphaScissorThreshold = .4f;
		// Pixel column ranges of single blades in the 1024px foliage texture.
		var tiers = new (float, float)[] { (38, 94), (153, 187), (211, 299), (348, 385), (423, 502),
			(553, 589), (646, 716), (747, 800) };
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var rng = new Pcg(4242);
		for (int q = 0; q < 14; q++)
		{
			// Blades cycle through the eight column ranges, so blade q and blade q+8 use the same
			// one.
			var (vl, vr) = tiers[q % tiers.Length];
			float yaw = rng.Range(0, Mathf.Tau);
			float lean = rng.Range(.08f, .7f);
			float wren = rng.Range(.2f, .58f);
			// Width follows the column span, e.g. range (38, 94) with wren .4 gives .4*56/835*1.35
			// ≈ 0.036, floored at 0.016.
			float w0 = Mathf.Max(.016f, wren * (vr - vl) / 835f * 1.35f);
			var fwd = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw));
			var side = new Vector3(-fwd.Z, 0, fwd.X);
			float twist = rng.Range(-1.2f, 1.2f);
			// side starts perpendicular to fwd in the ground plane, then turns toward fwd by twist
			// radians so blades are not all face-on.
			side = (side * Mathf.Cos(twist) + fwd * Mathf.Sin(twist)).Normalized();
			// The base sits up to 0.11 forward and 0.03 below the origin so it does not float
			// above the ground.
			Vector3 p0 = fwd * rng.Range(0, .11f) - Vector3.Up * .03f;
			Vector3 p1 = p0 + (Vector3.Up * Mathf.Cos(lean * .6f) + fwd * Mathf.Sin(lean * .6f)) * (wren * .55f);
			// p2: the upper segment leans further along the blade's yaw,
			// so the blade bends rather than standing straight.
			Vector3 p2 = p1 + (Vector3.Up * Mathf.Cos(lean * 1.7f) + fwd * Mathf.Sin(lean * 1.7f)) * (wren * .5f);
			var pts = new[] { p0, p1, p2 };
			// Texture v values paired with p0, p1 and p2; the base takes the largest.
			var vvs = new[] { .90722656f, 0.48828125f, 0.091796875f };
			// All six vertices of a blade share one normal tilted toward its lean.
			var normal = (Vector3.Up * .85f + fwd * .35f).Normalized();
			for (int s = 0; s < 2; s++)
			{
				var a0 = pts[s] - side * w0 * .5f;
				var b0 = pts[s] + side * w0 * .5f;
				var a1 = pts[s + 1] - side * w0 * .5f;
				var b1 = pts[s + 1] + side * w0 * .5f;
				// No index buffer, so each segment quad is two triangles spelled out as six
				// vertices.
				v.Add(a0); v.Add(a1); v.Add(b0);
				v.Add(b0); v.Add(a1); v.Add(b1);
				uv.Add(new(vl / 1024f, vvs[s])); uv.Add(new(vl / 1024f, vvs[s + 1])); uv.Add(new(vr / 1024f, vvs[s]));
				uv.Add(new(vr / 1024f, vvs[s])); uv.Add(new(vl / 1024f, vvs[s + 1])); uv.Add(new(vr / 1024f, vvs[s + 1]));
				for (int i = 0; i < 6; i++) n.Add(normal);
			}
		}
		var arr = new Godot.Collections.Array();
		// Resizing to Max leaves the unused array slots null, as AddSurfaceFromArrays expects.
		arr.Resize((int)Mesh.ArrayType.Max);
		arr[(int)Mesh.ArrayType.Vertex] = v.ToArray();
		arr[(int)Mesh.ArrayType.Normal] = n.ToArray();
		arr[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
		var am = new ArrayMesh();
		am.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
		am.SurfaceSetMaterial(0, Art.Windy(m));
		_mesh = am;
		return _mesh;
	}

	public static void Frame(World w, Vector3 eye, float dt)
	{
		int sz = ClientSettings.Graphics;
		var mesh = sz >= 1 && Art.Available ? ClumpMesh() : null;
		// This runs every frame while the graphics level is 0, art is missing or there is no
		// generator, so grass disappears as soon as any of these holds.
		if (mesh == null || w.Gen == null) { Clear(); return; }
		// A root freed elsewhere, or a new generator, starts everything from scratch.
		if (_root == null || !GodotObject.IsInstanceValid(_root) || _gen != w.Gen)
		{
			Clear(); _gen = w.Gen;
			_root = new Node3D { Name = "Grass" };
			w.AddChild(_root);
		}
		while (_done.TryDequeue(out var d))
		{
			_building.Remove(d.Key);
			// The key leaves _building before this check, so discarded results still free a build
			// slot.
			if (d.Gen != _gen || _cells.ContainsKey(d.Key)) continue;
			MultiMeshInstance3D inst = null;
			if (d.N > 0)
			{
				var mm = new MultiMesh
				{
					TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
					Mesh = mesh,
					InstanceCount = d.N,
					Buffer = d.Buf
				};
				inst = new MultiMeshInstance3D
				{
					Multimesh = mm,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					CustomAabb = new Aabb(new Vector3(d.Key.Item1 * Cell, -20, d.Key.Item2 * Cell),
						new Vector3(Cell, 600, Cell))
				};
				_root.AddChild(inst);
			}
			_cells[d.Key] = inst;
			if (d.Thin) _thin.Add(d.Key);
		}
		_scan -= dt;
		if (_scan > 0) return;
		_scan = .2f;
		// E.g. level 2 builds rings 0 to 3 with 1500 samples per cell, or 750 in the thin rings 2
		// and 3.
		int ring = sz >= 3 ? 4 : sz == 2 ? 3 : 2;
		int per = sz >= 3 ? 2400 : sz == 2 ? 1500 : 800;
		int ex = Mathf.FloorToInt(eye.X / Cell), ez = Mathf.FloorToInt(eye.Z / Cell);
		// Despawn far cells, and near cells that were built at half density so they are rebuilt in full.
		var drop = new List<(int, int)>();
		// Distance is the larger of the x and z cell offsets. At level 2 a cell 5 away is dropped,
		// and so is a thin cell that is now 1 away.
		foreach (var kv in _cells)
			if (Math.Max(Math.Abs(kv.Key.Item1 - ex), Math.Abs(kv.Key.Item2 - ez)) > ring + 1
			 || (Math.Max(Math.Abs(kv.Key.Item1 - ex), Math.Abs(kv.Key.Item2 - ez)) <= 1 && _thin.Contains(kv.Key)))
				drop.Add(kv.Key);
		foreach (var k in drop)
		{
			// Empty cells are stored as null, hence the conditional call.
			_cells[k]?.QueueFree(); _cells.Remove(k); _thin.Remove(k);
		}
		int added = 0;
		// Walks rings outward and visits only cells on the edge of ring r, so near cells are
		// queued first, at most three per scan.
		for (int r = 0; r <= ring && added < 3; r++)
			for (int dz = -r; dz <= r && added < 3; dz++)
				for (int dx = -r; dx <= r && added < 3; dx++)
				{
					if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
					var key = (ex + dx, ez + dz);
					if (_cells.ContainsKey(key) || _building.Contains(key) || _building.Count >= 4) continue;
					_building.Add(key); added++;
					// Captured so the result can be compared with _gen when it comes back.
					var gen = w.Gen;
					bool thin = r > 1;
					int want = thin ? per / 2 : per;
					_ = System.Threading.Tasks.Task.Run(() =>
					{
						float[] buf = Array.Empty<float>();
						int n = 0;
						// A throwing build still enqueues an empty result; the cell is stored as
						// null and is not retried until it is dropped.
						try { n = Build(gen, key.Item1, key.Item2, want, out buf); }
						catch (Exception) { }
						_done.Enqueue((key, buf, n, gen, thin));
					});
				}
	}

	static int Build(TerrainGen gen, int cx, int cz, int per, out float[] buffer)
	{
		// Sized for every sample passing; Array.Resize trims it to n instances.
		var buf = new float[per * 12];
		int n = 0;
		// Seeded from the world seed and the cell coordinates.
		var rng = new Pcg(Pcg.Hash(gen.Seed, cx * 31 + 7, cz * 17 + 3));
		// One town lookup per cell, at the cell centre with a 24 m radius.
		var town = gen.Atlas?.TownAt(cx * Cell + 8f, cz * Cell + 8f, 24f);
		for (int i = 0; i < per; i++)
		{
			float x = (cx + rng.NextF()) * Cell, z = (cz + rng.NextF()) * Cell;
			float yaw = rng.Range(0, Mathf.Tau);
			float s = rng.Range(.65f, 1.3f);
			float tall = rng.NextF();
			float y = gen.Height(x, z);
			if (y < .7f) continue;
			gen.Splat(x, z, y, 1f, out var c, out float rock);
			// E.g. no splat and no rock gives 1, so every sample passes. With c.G = .5 the value
			// is 0.2, so only samples with tall ≤ 0.2 survive.
			float grassy = Mathf.Clamp(1 - c.G * 1.6f - c.B * 1.5f - c.A * 1.3f - rock * 2.5f - c.R * .45f, 0, 1);
			if (tall > grassy) continue;
			// Skips samples whose Dist is under HalfWidth plus 0.3.
			if (gen.Rivers != null && gen.Rivers.Query(x, z, out var rh) && rh.Dist < rh.HalfWidth + .3f) continue;
			// No grass on town lots.
			if (town != null && Atlas.OnLot(town, x, z, 3.1f)) continue;
			// Uniform scale s, with height varied a further 0.75 to 1.25 times.
			var bas = new Basis(Vector3.Up, yaw).Scaled(new Vector3(s, s * rng.Range(.75f, 1.25f), s));
			int o = n * 12;
			// Twelve floats per instance, one row per axis: the x, y and z parts of the three
			// basis columns, then that origin component.
			buf[o + 0] = bas.X.X; buf[o + 1] = bas.Y.X; buf[o + 2] = bas.Z.X; buf[o + 3] = x;
			buf[o + 4] = bas.X.Y; buf[o + 5] = bas.Y.Y; buf[o + 6] = bas.Z.Y; buf[o + 7] = y;
			buf[o + 8] = bas.X.Z; buf[o + 9] = bas.Y.Z; buf[o + 10] = bas.Z.Z; buf[o + 11] = z;
			n++;
		}
		Array.Resize(ref buf, n * 12);
		buffer = buf;
		return n;
	}

	static void Clear()
	{
		if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
		_root = null; _cells.Clear(); _thin.Clear(); _building.Clear(); _gen = null;
	}
}
