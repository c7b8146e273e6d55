/*
 * Builds a cape from two procedurally shaded cloth sheets. The upper sheet hangs under the root,
 * and the torn lower sheet hangs under a separate node placed at the seam and returned through
 * out. Both sheets draw from one generator with a fixed seed, so the cape looks the same on every
 * build, as long as the sheets are made in the same order. Each MeshInstance3D created is added to
 * track when a list is given.
 */
using Godot;

namespace ZaltaNia;

/// The cape: two draped cloth sheets plus, optionally, a collar with a clasp
/// at the front.
public static class Cape
{
	public static Node3D Build(out Node3D low, System.Collections.Generic.List<MeshInstance3D> track, bool collar = true)
	{
		var root = new Node3D { Name = "Cape" };
		// At -0.46 this node sits where the upper sheet ends. The lower sheet starts at local y 0
		// with width 0.5, which matches the upper sheet's bottom edge.
		low = new Node3D { Position = new Vector3(0f, -0.46f, 0f) };
		root.AddChild(low);
		Color baseBlue = new(0.16f, 0.27f, 0.5f);
		var r = new RandomNumberGenerator { Seed = 771 };
		// The upper sheet's darkening fade ends at 0.05 and the lower sheet's starts there, so the
		// shading carries across the seam.
		var upper = Build(0f, -0.46f, 0.4f, 0.5f, 4, false, 0f, 0.05f, ref r, ref baseBlue, track);
		if (collar)
		{
			// The collar and clasp are given the upper sheet's mesh before Mesh wraps it in an
			// instance.
			Avatar.Block(upper, new Vector3(0f, 0.012f, -0.1f), new Vector3(0.44f, 0.05f, 0.23f),
				baseBlue.Darkened(0.22f), Avatar.Cloth);
			Avatar.Ball(upper, new Vector3(0f, -0.005f, -0.222f), new Vector3(0.04f, 0.04f, 0.02f),
				new Color(0.72f, 0.6f, 0.3f), Avatar.Plain, 8);
		}
		Mesh(root, upper, track);
		Mesh(low, Build(0f, -0.47f, 0.5f, 0.58f, 4, true, 0.05f, 0.24f, ref r, ref baseBlue, track), track);
		return root;
	}

	private static ArrayMesh Build(float y0, float y1, float w0, float w1, int rows, bool torn, float fade0, float fade1,
		ref RandomNumberGenerator r, ref Color baseBlue, System.Collections.Generic.List<MeshInstance3D> track)
	{
		const int cols = 7;
		// Holds one tear depth per column edge, cols + 1 values. About 30% of edges get a deep
		// notch of 0.07 to 0.16 and the rest get 0 to 0.045; untorn sheets get zeros.
		var tear = new float[cols + 1];
		for (int c = 0; c <= cols; c++)
			tear[c] = torn
				? (r.Randf() < 0.3f ? r.RandfRange(0.07f, 0.16f) : r.RandfRange(0f, 0.045f))
				: 0f;
		var verts = new System.Collections.Generic.List<Vector3>();
		var norms = new System.Collections.Generic.List<Vector3>();
		var cols2 = new System.Collections.Generic.List<Color>();
		for (int row = 0; row < rows; row++)
		{
			for (int c = 0; c < cols; c++)
			{
				// The roll is drawn before the skip, so a dropped patch still advances the random
				// sequence.
				if (torn && row == rows - 1 && r.Randf() < 0.12f) continue;   // torn-away patch
				// band is the centre of the row, for example 0.125 for row 0 of 4, so the fade is
				// sampled mid-row.
				float band = (row + 0.5f) / rows;
				float fade = Mathf.Lerp(fade0, fade1, band);
				Color shade = baseBlue.Lerp(new Color(0.34f, 0.4f, 0.52f), r.RandfRange(0f, 0.3f)) // lining shows
					.Darkened(r.RandfRange(0f, 0.16f) + fade);
				if (r.Randf() < 0.07f) shade = new Color(0.3f, 0.27f, 0.23f); // dirt
				var v00 = P(c, row);
				var v10 = P(c + 1, row);
				var v11 = P(c + 1, row + 1);
				var v01 = P(c, row + 1);
				// All six vertices of a quad share one normal and one colour, which gives
				// flat-shaded patches.
				var n = (v10 - v00).Cross(v01 - v00).Normalized();
				foreach (var v in new[] { v00, v10, v11, v00, v11, v01 })
				{
					verts.Add(v);
					norms.Add(n);
					cols2.Add(shade);
				}
			}
		}
		var arrays = new Godot.Collections.Array();
		// Every array slot must exist. Slots left unset stay null, so the surface carries only
		// positions, normals and colours.
		arrays.Resize((int)Godot.Mesh.ArrayType.Max);
		arrays[(int)Godot.Mesh.ArrayType.Vertex] = verts.ToArray();
		arrays[(int)Godot.Mesh.ArrayType.Normal] = norms.ToArray();
		arrays[(int)Godot.Mesh.ArrayType.Color] = cols2.ToArray();
		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
		mesh.SurfaceSetMaterial(0, Avatar.CapeMaterial);
		return mesh;

		// Width and height blend from top to bottom; the bottom edge is torn.
		Vector3 P(int c, int row)
		{
			float u = c / (float)cols - 0.5f;
			float v = row / (float)rows;
			float w = Mathf.Lerp(w0, w1, v);
			float y = Mathf.Lerp(y0, y1, v);
			// The tear is added only on the bottom edge, and it raises that edge because y grows
			// upward: -0.47 with a 0.1 tear becomes -0.37.
			if (row == rows) y += tear[c];
			// The bulge is 0.035 at the centre and 0 at the side edges. Scaling by 0.4 + v deepens
			// it from 0.014 at the top to 0.049 at the bottom.
			float z = 0.035f * (1f - 4f * u * u);
			return new Vector3(u * w, y, z * (0.4f + v));
		}
	}

	private static void Mesh(Node3D parent, ArrayMesh mesh, System.Collections.Generic.List<MeshInstance3D> track)
	{
		var mi = new MeshInstance3D { Mesh = mesh };
		parent.AddChild(mi);
		// track is optional; passing null skips recording.
		track?.Add(mi);
	}
}
