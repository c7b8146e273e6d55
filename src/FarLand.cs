/*
 * Builds one coarse mesh over the whole map and a huge flat sea plane, both drawn with one shader
 * that discards fragments within a horizontal radius of the camera. Build frees any earlier root
 * and adds the sea straight away. It then computes heights, normals, colours and triangle indices
 * on a worker task and hands the finished arrays back to the main thread through a deferred call.
 * Frame sets the hole radius on both materials from the view distance, and does nothing until
 * Build has created them.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using System.Threading.Tasks;
using Vec3 = Godot.Vector3;

namespace ZaltaNia;

/// Low detail terrain filling the distance the loaded chunks do not reach.
/// One grid over the whole map at a 48 unit step, sampled from the same height and colour
/// functions as the chunks, meshed once off the main thread. Its shader drops whatever is
/// within the loaded chunk radius of the camera, measured horizontally, so the loaded chunks show there.
public static class FarLand
{
    private const float Step = 48f;
    private static Node3D _root;
    private static ShaderMaterial _land, _sea;

    private const string Code = @"
shader_type spatial;
render_mode cull_disabled;
uniform float hole = 340.0;
uniform vec3 flat_color : source_color = vec3(0.0);
uniform float use_flat = 0.0;
varying vec3 wp;
void vertex() {
	wp = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
	if (length(wp.xz - CAMERA_POSITION_WORLD.xz) < hole) {
		discard;
	}
	ALBEDO = mix(COLOR.rgb, flat_color, use_flat);
	ROUGHNESS = mix(1.0, 0.25, use_flat);
	SPECULAR = mix(0.1, 0.5, use_flat);
}
";

    /// Mesh the whole reachable area, flat sea and all. The land is lowered a metre and a half
    /// under the terrain so it does not show through the loaded chunks.
    public static void Build(World w, TerrainGen gen, bool render)
    {
        // _root is cleared before the early-return checks, so a rejected build leaves no far land.
        // A worker still running for an older root then finds a mismatch and throws its mesh away.
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _root = null;
        if (gen.Atlas == null || !render || Game.IsHeadless) return;
        var root = new Node3D { Name = "FarLand" };
        _root = root;
        w.AddChild(root);
        // Land and sea share one shader. The sea material only sets use_flat to 1 and a flat
        // colour, which switches the fragment output to that colour with roughness 0.25 and
        // specular 0.5.
        _land ??= new ShaderMaterial { Shader = new Shader { Code = Code } };
        if (_sea == null)
        {
            _sea = new ShaderMaterial { Shader = _land.Shader };
            _sea.SetShaderParameter("use_flat", 1f);

            _sea.SetShaderParameter("flat_color", new Color(0.035f, 0.13f, 0.19f, 1f));
        }
        var sea = new PlaneMesh { Size = new Vector2(60000f, 60000f), Material = _sea };
        root.AddChild(new MeshInstance3D { Mesh = sea, Position = new Vector3(0f, -0.35f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });

        // The point counts include both edges. For example, HalfX 1000 gives ceil(2000 / 48) = 42,
        // plus 1, which is 43 columns reaching from -1000 to 1016.
        int nx = Mathf.CeilToInt(gen.HalfX * 2 / Step) + 1;
        int nz = Mathf.CeilToInt(gen.HalfZ * 2 / Step) + 1;
        Task.Run(() =>
        {
            try
            {
                ulong began = Time.GetTicksMsec();

                float[] h = new float[nx * nz];
                // Height sampling runs rows in parallel, capped at half the processor count and
                // never below one thread.
                System.Threading.Tasks.Parallel.For(0, nz, new System.Threading.Tasks.ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, System.Environment.ProcessorCount / 2)
                }, j =>
                {
                    for (int i = 0; i < nx; i++)
                        h[j * nx + i] = gen.Height(-gen.HalfX + i * Step, -gen.HalfZ + j * Step);
                });

                var verts = new Vec3[nx * nz];
                var norms = new Vec3[nx * nz];
                var cols = new Color[nx * nz];
                System.Threading.Tasks.Parallel.For(0, nz, j =>
                {
                    for (int i = 0; i < nx; i++)
                    {
                        int idx = j * nx + i;
                        float x = -gen.HalfX + i * Step, z = -gen.HalfZ + j * Step;
                        // Normals come from central differences of neighbouring heights. Indices
                        // are clamped at the grid border, so edge points reuse their own height on
                        // the missing side. The 2 * Step Y term matches the two-step span of the
                        // difference.
                        float hl = h[j * nx + Math.Max(i - 1, 0)], hr = h[j * nx + Math.Min(i + 1, nx - 1)];
                        float hd = h[Math.Max(j - 1, 0) * nx + i], hu = h[Math.Min(j + 1, nz - 1) * nx + i];
                        var nrm = new Vec3(hl - hr, 2f * Step, hd - hu).Normalized();
                        // Every vertex sits 1.5 below its sampled height.
                        verts[idx] = new Vec3(x, h[idx] - 1.5f, z);
                        norms[idx] = nrm;
                        // The slope term is the Y of the generator's normal taken with a 6 unit
                        // sample. The resulting colour is then darkened to about 60 to 66 percent
                        // per channel.
                        Color c = gen.ColorAt(x, z, h[idx], gen.Normal(x, z, 6f).Y);
                        cols[idx] = new Color(c.R * 0.62f, c.G * 0.66f, c.B * 0.6f, 1f);
                    }
                });

                var idxL = new List<int>(nx * nz * 6);
                for (int j = 0; j < nz - 1; j++)
                    for (int i = 0; i < nx - 1; i++)
                    {
                        int a = j * nx + i, b = a + 1, c = a + nx, d = c + 1;
                        // A cell is skipped only when all four of its corners are below -3, so the
                        // sea plane shows there instead.
                        if (h[a] < -3f && h[b] < -3f && h[c] < -3f && h[d] < -3f) continue;
                        idxL.Add(a); idxL.Add(b); idxL.Add(c);
                        idxL.Add(b); idxL.Add(d); idxL.Add(c);
                    }
                var indices = idxL.ToArray();

                // Godot objects are created on the main thread through CallDeferred. If Build ran
                // again or the root was freed in the meantime, the arrays are discarded.
                Callable.From(() =>
                {
                    if (_root != root || !GodotObject.IsInstanceValid(root)) return;
                    var arr = new Godot.Collections.Array(); arr.Resize((int)Mesh.ArrayType.Max);
                    arr[(int)Mesh.ArrayType.Vertex] = verts;
                    arr[(int)Mesh.ArrayType.Normal] = norms;
                    arr[(int)Mesh.ArrayType.Color] = cols;
                    arr[(int)Mesh.ArrayType.Index] = indices;
                    var mesh = new ArrayMesh();
                    mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
                    mesh.SurfaceSetMaterial(0, _land);
                    root.AddChild(new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
                    Game.Log($"FarLand: {nx}x{nz} points, {indices.Length / 3} triangles in {Time.GetTicksMsec() - began} ms");
                }).CallDeferred();
            }
            catch (Exception e) { Game.Log($"FarLand failed: {e.Message}"); }
        });
    }

    /// Keep the hole in the far land just inside the loaded chunk radius; the sea's hole is capped.
    public static void Frame(int viewChunks)
    {
        if (_land == null) return;
        // For example, viewChunks 12 gives 11 * 32 - 10 = 342. viewChunks 3 gives 54, which is
        // raised to the minimum of 96. The sea hole stops growing at 660, which first applies at
        // viewChunks 22 (662).
        float hole = Mathf.Max(96f, (viewChunks - 1) * 32f - 10f);
        _land.SetShaderParameter("hole", hole);
        _sea?.SetShaderParameter("hole", Mathf.Min(hole, 660f));
    }
}
