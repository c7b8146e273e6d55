/*
 * Builds the water meshes for every river once per world build, then keeps their animation in step
 * each frame. Build frees any earlier set, creates the two shader materials and their noise
 * textures on first use, and passes each river to BuildRiver. BuildRiver lays a strip three
 * vertices wide for each course point into ArrayMeshes under one root node. At each fall index the
 * strip is closed, Sheet adds a curtain mesh and, for tall drops, a particle mist textured by
 * Puff, and a new strip starts below. Frame must then run every frame: it writes the current river
 * flow into the global lw_flow that both shaders read.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaNia;

// The rivers and falls as meshes. A ribbon of water down each course, widening where the land opens out, and every fall built as the run that goes over the lip: the column of it, pouring, and a mist of it at the foot.
// One mesh for the whole game. Headless none of this exists, because none of it has anything to say to a player.
public static class Waters
{
    /// <summary>
    /// Parent of every water mesh and mist emitter, so one QueueFree clears the whole set on a
    /// rebuild; null when nothing is drawn.
    /// </summary>
    static Node3D _root;
    /// <summary>
    /// Both materials are made on the first rendered Build and reused by every later build, so
    /// their textures are generated once per run.
    /// </summary>
    static ShaderMaterial _river;
    static ShaderMaterial _fall;
    /// <summary>
    /// Kept even when nothing is rendered, so Frame and the drift log can still read Flow.
    /// </summary>
    static Rivers _rivers;

    // The ribbon. World x/z at y, width across it, how fast the water goes over it, and how much of it is breaking into white water. Normals up. The along-channel coordinate runs with the stream, so the ripples slide it.
    // The water is dark with depth: the bottom shows through it, most in the shallows by the bank where it is thin.
    const string RiverCode = @"
shader_type spatial;
render_mode cull_disabled, depth_draw_always, specular_schlick_ggx;
global uniform float lw_flow;
uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;
uniform sampler2D wave_tex : hint_normal, filter_linear_mipmap, repeat_enable;
varying float foamy;
varying float pace;
void vertex() {
	foamy = COLOR.r;
	pace = COLOR.g * 4.0;
}
void fragment() {
	// UV: x = across (-1 .. 1), y = metres downstream. The ripples travel down the river.
	float run = TIME * pace * lw_flow;
	vec2 a = vec2(UV.x * 1.7, UV.y * 0.16 - run * 0.16);
	vec2 b = vec2(UV.x * 3.9 + 0.37, UV.y * 0.41 - run * 0.52);
	vec2 c = vec2(UV.x * 0.9 + 0.71, UV.y * 0.07 - run * 0.06);
	vec3 n = (texture(wave_tex, a).rgb + texture(wave_tex, b).rgb + texture(wave_tex, c).rgb) / 3.0;
	NORMAL_MAP = n;
	NORMAL_MAP_DEPTH = 0.55 + 0.5 * clamp(pace * lw_flow / 4.0, 0.0, 1.0);
	float depth = texture(depth_tex, SCREEN_UV).r;
	vec4 behind = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
	behind.xyz /= behind.w;
	float through = max(0.0, VERTEX.z - behind.z);
	float murk = 1.0 - exp(-through * 0.55);
	vec3 col = mix(vec3(0.16, 0.36, 0.30), vec3(0.03, 0.12, 0.13), murk);
	// white water: at the banks and over the shallows, in streaks that run with the current, and all over below a fall
	float streak = texture(wave_tex, vec2(UV.x * 2.6, UV.y * 0.09 - run * 0.11)).r;
	float fleck = texture(wave_tex, vec2(UV.x * 6.0 + 0.2, UV.y * 0.6 - run * 0.7)).g;
	float edge = smoothstep(0.42, 0.0, through);
	float rough = clamp(pace * lw_flow / 3.2 - 0.25, 0.0, 1.0);
	float foam = edge * (0.5 + 0.5 * fleck);
	foam += rough * smoothstep(0.56, 0.72, streak) * (0.35 + 0.65 * fleck) * 0.7;
	foam += foamy * smoothstep(0.75 - foamy * 0.55, 0.9 - foamy * 0.4, streak * 0.55 + fleck * 0.55);
	foam = clamp(foam, 0.0, 1.0);
	ALBEDO = mix(col, vec3(0.9, 0.94, 0.94), foam);
	ALPHA = clamp(mix(0.22, 0.95, murk) + foam * 0.6, 0.0, 1.0) * smoothstep(1.0, 0.86, abs(UV.x));
	ROUGHNESS = mix(0.06, 0.6, foam);
	SPECULAR = 0.7;
}
";

    public static void Build(World w, TerrainGen gen, bool render)
    {
        // The check guards against a root that was already freed along with its parent; QueueFree
        // defers removal to the end of the frame.
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _root = null;
        _rivers = gen.Rivers;
        _world = w;
        // The old meshes are cleared first, so a headless or non-render rebuild leaves no stale
        // water behind.
        if (gen.Rivers == null || !render || Game.IsHeadless) return;
        var t0 = Time.GetTicksMsec();

        _root = new Node3D { Name = "Rivers" };

        if (_river == null)
        {
            // Registered once at run time because both shaders declare lw_flow as a global
            // uniform; Frame overwrites its value every frame.
            RenderingServer.GlobalShaderParameterAdd("lw_flow", RenderingServer.GlobalShaderParameterType.Float, 1f);
            var nn = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.022f, FractalOctaves = 4, Seed = 9 };
            // A seamless image tiles without seams under the shaders' repeat_enable sampling.
            var img = nn.GetSeamlessImage(512, 512, false, false, 0.1f, true);
            img.Convert(Image.Format.Rgb8);
            var n2 = (Image)img.Duplicate();
            // The height noise becomes the river's ripple normals, while the undistorted heights
            // in img are kept for the fall texture.
            n2.BumpMapToNormalMap(6f);
            n2.GenerateMipmaps();
            _river = new ShaderMaterial { Shader = new Shader { Code = RiverCode } };
            _river.SetShaderParameter("wave_tex", ImageTexture.CreateFromImage(n2));
            var cell = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin, Frequency = 0.03f, FractalOctaves = 4, Seed = 19 };
            var cells = cell.GetSeamlessImage(512, 512, false, false, 0.1f, true);
            // The fall texture packs two noises: red copies the simplex red byte, three bytes per
            // pixel, and green takes the Perlin byte at the same pixel index. FallCode samples
            // these as .r and .g.
            var ab = img.GetData(); var c = cells.GetData();
            var rg = new byte[512 * 512 * 3];
            for (int i = 0; i < 512 * 512; i++) { rg[i*3] = ab[i*3]; rg[i*3+1] = c[i]; rg[i*3+2] = 0; }
            var m = Image.CreateFromData(512, 512, false, Image.Format.Rgb8, rg);
            m.GenerateMipmaps();
            _fall = new ShaderMaterial { Shader = new Shader { Code = FallCode } };
            _fall.SetShaderParameter("wave_tex", ImageTexture.CreateFromImage(m));
        }

        int falls = 0;
        foreach (var r in gen.Rivers.All) BuildRiver(r, ref falls);
        // The root joins the world only after every mesh is attached, so the tree takes one
        // insertion.
        w.AddChild(_root);
        Game.Log($"Rivers: {gen.Rivers.All.Count} rivers, {falls} waterfalls drawn in {Time.GetTicksMsec() - t0} ms");
    }

    // Drifting is how you see movement in a straight capture, where the mouse will not do it.
    static readonly bool _drift = Environment.GetEnvironmentVariable("ZALTANIA_DRIFT") == "1";
    /// <summary>
    /// Starts at zero, so the first drift line is logged on the first eligible frame, then at most
    /// once per 1000 ms.
    /// </summary>
    static ulong _driftNext;
    static World _world;

    public static void Frame()
    {
        // Logs only when the environment variable is exactly "1" and a local player exists.
        if (_drift && _world != null && GodotObject.IsInstanceValid(_world) && _world.Local != null && Time.GetTicksMsec() >= _driftNext)
        {
            _driftNext = Time.GetTicksMsec() + 1000;
            var q = _world.Local.GlobalPosition;
            bool w = _world.Gen.WaterAt(q.X, q.Z, out float top, out Vector2 flow);
            Game.Log($"DRIFT tick {Engine.GetPhysicsFrames()} at {q.X:0.0},{q.Y:0.00},{q.Z:0.0} ground {_world.Gen.Height(q.X, q.Z):0.00} water {(w ? top.ToString("0.00") : "none")} flow {flow.Length():0.00} day {_rivers?.Flow:0.00} health {_world.Local.State.Health:0}");
        }
        // Skipped until a rendered Build has made the materials; until then the global parameter
        // has not been registered.
        if (_river != null && _rivers != null)
            RenderingServer.GlobalShaderParameterSet("lw_flow", _rivers.Flow);
    }

    // One ribbon of water. Its width is the channel, not what fills it: what fills it is the flow, and that is something else.
    static void BuildRiver(River river, ref int falls)
    {
        // Course arrays P, W and Hw are indexed together, one entry per course point.
        int n = river.P.Length;
        var at = new HashSet<int>(river.Falls);
        var v = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color>(); var idx = new List<int>();

        // Counts rows in the unflushed strip; Row links a new row to the previous one only when
        // this is above zero.
        int rows = 0;
        void Flush()
        {
            // A single row has no triangles, so it is dropped rather than emitted.
            if (rows >= 2 && _root != null)
            {
                var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = v.ToArray();
                arrays[(int)Mesh.ArrayType.Normal] = nrm.ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
                arrays[(int)Mesh.ArrayType.Color] = col.ToArray();
                arrays[(int)Mesh.ArrayType.Index] = idx.ToArray();
                var mesh = new ArrayMesh();
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                mesh.SurfaceSetMaterial(0, _river);
                // Each strip piece is its own instance with its own 700 m visibility range and 40
                // m fade margin.
                _root.AddChild(new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    VisibilityRangeEnd = 700f, VisibilityRangeEndMargin = 40f });
            }
            // Buffers are cleared even when nothing was emitted, so the next strip's vertex
            // indices start at zero.
            v.Clear(); nrm.Clear(); uv.Clear(); col.Clear(); idx.Clear(); rows = 0;
        }

        // Across the course.
        Vector2 Side(int r) { var d = (river.P[Math.Min(r + 1, n - 1)] - river.P[Math.Max(r - 1, 0)]).Normalized(); return new Vector2(-d.Y, d.X); }

        // White water below a drop, fading over the eight rows after it, and some at the lip itself.
        float FoamAt(int u)
        {
            float f = 0f;
            // Example: with a fall at index 10, row 11 gets 1, row 14 gets 1 - 3/8 = 0.625, row 18
            // gets 0.125 and row 19 gets none from it.
            for (int x = 0; x <= 7; x++) if (at.Contains(u - 1 - x)) f = Mathf.Max(f, 1f - x / 8f);
            if (at.Contains(u) || at.Contains(u + 1)) f = Mathf.Max(f, 0.45f);
            return f;
        }

        // Inside Row, at is the point on the course, shadowing the set of fall indices.
        void Row(Vector2 at, Vector2 side, float y, float half, float along, float foam)
        {
            // The banks go a little further out than the water: there is wet rock all round a course that is running.
            float wet = half + 0.9f;
            // Narrow channels run faster, wide ones slower. Example: Speed 2 with half 3 gives
            // 4.5/3 = 1.5 and 2·1.5/4 = 0.75; with half 9 the factor clamps to 0.7, giving 0.35.
            // The river shader multiplies green by 4, so speeds up to 4 survive the 0–1 colour
            // channel.
            float speed = Mathf.Clamp(river.Speed * Mathf.Clamp(4.5f / half, 0.7f, 1.5f) / 4f, 0f, 1f);
            for (int q = 0; q < 3; q++)
            {
                // The vertices sit at the left bank, centre and right bank. UV x runs -1..1, which
                // the river shader fades to transparent past 0.86 so the wet-rock margin blends
                // out.
                float o = q - 1f;
                var p = at + side * (o * wet);
                v.Add(new Vector3(p.X, y, p.Y)); nrm.Add(Vector3.Up); uv.Add(new Vector2(o, along));
                col.Add(new Color(foam, speed, 0f));
            }
            if (rows > 0)
            {
                // j is the first vertex of the previous row. With rows 0 and 1 (vertices 0–5), the
                // triangles are (0,1,3), (1,4,3), (1,2,4) and (2,5,4).
                int j = v.Count - 6;
                for (int q = 0; q < 2; q++)
                {
                    idx.Add(j + q); idx.Add(j + q + 1); idx.Add(j + q + 3);
                    idx.Add(j + q + 1); idx.Add(j + q + 4); idx.Add(j + q + 3);
                }
            }
            rows++;
        }

        for (int u = 0; u < n; u++)
        {
            // Rows are spaced six units apart downstream, which keeps ripple scale constant along
            // the course.
            float xz = u * 6f;
            // The mouth is drawn to the sea, but only to where it meets it: past the point where the level reaches the water the channel has already run under, and the ribbon would show again over the beach.
            if (river.W[u] < 0.02f && u > 0 && river.W[u - 1] < 0.02f) break;
            Row(river.P[u], Side(u), river.W[u] + 0.02f, river.Hw[u], xz, FoamAt(u));

            // And at a fall, the lip between this row and the next: one ribbon can only fall straight, so a bend with a drop in it would be a ribbon at the top and a sheet at the bottom with nothing between them. The sheet is handed over at the top of the drop, then the ribbon picks it up again below.
            if (u < n - 1 && at.Contains(u))
            {
                var a = river.P[u]; var nx = river.P[u + 1];
                // The lip is 45% and the far row 60% along the segment. The along coordinate
                // advances by the same fraction of 6, so ripples stay continuous across the fall.
                float lipS = 0.45f, endS = 0.6f;
                // The sheet is a little narrower than the channel across the brink.
                var farDir = (nx - a).Normalized();
                float pinch = Mathf.Lerp(river.Hw[u], river.Hw[u + 1], 0.45f);
                var lip = a + (nx - a) * lipS; var far = a + (nx - a) * endS;
                float y0 = river.W[u], y1 = river.W[u + 1];
                var s = new Vector2(-farDir.Y, farDir.X);
                // The lip row closes the upper strip with heavy foam, and Flush emits it before
                // the sheet is built.
                Row(lip, s, y0 + 0.02f, river.Hw[u], xz + lipS * 6f, 0.7f);
                Flush();
                Sheet(lip, farDir, s, y0, y1, pinch * 0.95f);
                falls++;
                // The far row at the lower level, fully white, opens the new strip that the next
                // loop row continues.
                Row(far, s, y1 + 0.02f, river.Hw[u + 1], xz + endS * 6f, 1f);
            }
            else if (rows >= 60) { Flush(); Row(river.P[u], Side(u), river.W[u] + 0.02f, river.Hw[u], xz, FoamAt(u)); }
        }
        // Emits whatever remains after the break or the last point.
        Flush();
    }

    // One arm of the fall: a column over the lip, flung out a little way past it and straight down, with white all down it and a mist of it where it lands.
    static void Sheet(Vector2 lip, Vector2 dir, Vector2 side, float hi, float lo, float half)
    {
        if (_root == null) return;
        float drop = hi - lo;
        // Eight segments down give nine rows of three vertices.
        int cols = 8;
        var v = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var idx = new List<int>();
        for (int row = 0; row <= cols; row++)
        {
            float t = row / (float)cols;
            // Thrown out a little way off the lip and falling, rather than running straight down: from out there a dead vertical reads as a flat sheet, and a shear is what makes it a mass of water coming over. Fast at first then slowing onto the rock, which is how a drop looks.
            float along = -0.25f + 1.7f * Mathf.Sqrt(t) + 0.5f * t;
            // The power makes the drop slow near the top and steep lower down. At t = 0.5 the
            // column has fallen 0.5^1.35 ≈ 39% of the way, ending 0.2 below the lower level.
            float y = Mathf.Lerp(hi + 0.02f, lo - 0.2f, Mathf.Pow(t, 1.35f));
            var c = lip + dir * along;
            // The normal tilts mostly downstream with a little lift, so the curtain catches light
            // as a face turned outward.
            var n = new Vector3(dir.X, 0.25f, dir.Y).Normalized();
            for (int q = 0; q < 3; q++)
            {
                float o = q - 1f;
                // The curtain widens by 12% from lip to foot.
                var p = c + side * (o * half * (1f + 0.12f * t));
                // UV y is metres fallen, as FallCode expects. No colour array is built, since the
                // fall shader reads none.
                v.Add(new Vector3(p.X, y, p.Y)); nrm.Add(n); uv.Add(new Vector2(o, drop * t));
            }
            if (row > 0)
            {
                int j = v.Count - 6;
                for (int q = 0; q < 2; q++)
                {
                    idx.Add(j + q); idx.Add(j + q + 1); idx.Add(j + q + 3);
                    idx.Add(j + q + 1); idx.Add(j + q + 4); idx.Add(j + q + 3);
                }
            }
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = v.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = nrm.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = idx.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, _fall);
        _root.AddChild(new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityRangeEnd = 900f, VisibilityRangeEndMargin = 40f });

        // And a mist of it where the water goes in, only below a drop of some height.
        if (drop < 4f) return;
        // The mist centre sits 2.2 units downstream of the lip.
        var foot = lip + dir * 2.2f;
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.94f, 0.97f, 1f, 0.16f),
            AlbedoTexture = Puff(),
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            ProximityFadeEnabled = true, ProximityFadeDistance = 1.2f,
        };
        var quad = new QuadMesh { Size = new Vector2(1f, 1f), Material = mat };
        // Example: a 10-unit drop gives 2.2; the smallest allowed drop of 4 gives 0.88, raised to
        // 1.6.
        float size = Mathf.Clamp(drop * 0.22f, 1.6f, 6f);
        var curve = new Curve();
        // Puffs grow from 35% to full size over their life.
        curve.AddPoint(new Vector2(0f, 0.35f)); curve.AddPoint(new Vector2(1f, 1f));
        var grad = new Gradient();
        // Alpha is zero at birth and death and full at 20% of life, so each puff fades in quickly
        // and thins out slowly.
        grad.SetColor(0, new Color(1, 1, 1, 0)); grad.SetColor(1, new Color(1, 1, 1, 0));
        grad.AddPoint(0.2f, new Color(1, 1, 1, 1));
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(half, 0.3f, 1.2f),
            Direction = new Vector3(0f, 1f, 0.6f),
            Spread = 40f, InitialVelocityMin = 0.6f, InitialVelocityMax = 2.2f + drop * 0.05f,
            Gravity = new Vector3(0, -0.25f, 0), ScaleMin = size * 0.7f, ScaleMax = size * 1.5f,
            ScaleCurve = new CurveTexture { Curve = curve }, ColorRamp = new GradientTexture1D { Gradient = grad },
            AngleMin = 0f, AngleMax = 360f,
        };
        var gp = new GpuParticles3D
        {
            Amount = Mathf.Clamp((int)(half * 5 + drop * 0.6f), 10, 44),
            Lifetime = 3.2, Preprocess = 3.0, ProcessMaterial = pm, DrawPass1 = quad,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-half - 8, -2, -8), new Vector3(half * 2 + 16, 14 + drop * 0.3f, 20)),
            VisibilityRangeEnd = 260f,
            Transform = new Transform3D(new Basis(new Vector3(side.X, 0, side.Y), Vector3.Up, new Vector3(dir.X, 0, dir.Y)),
                new Vector3(foot.X, lo + 0.4f, foot.Y))
        };
        _root.AddChild(gp);
    }

    static Texture2D _puff;
    /// <summary>
    /// Built once and shared by every mist material.
    /// </summary>
    static Texture2D Puff()
    {
        if (_puff != null) return _puff;
        var px = new byte[64 * 64 * 4];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // Pixel centres are mapped to -1..1, so the falloff is symmetric about the middle.
            float dx = (x + 0.5f) / 64 * 2 - 1, dy = (y + 0.5f) / 64 * 2 - 1;
            float r = Mathf.Clamp(1f - Mathf.Sqrt(dx * dx + dy * dy), 0f, 1f);
            int k = (y * 64 + x) * 4;
            px[k] = 255; px[k + 1] = 255; px[k + 2] = 255;
            // Alpha is the square of one minus the distance from centre. Example: halfway out
            // gives 0.25·255 ≈ 63, and the corners are fully transparent.
            px[k + 3] = (byte)(r * r * 255f);
        }
        _puff = ImageTexture.CreateFromImage(Image.CreateFromData(64, 64, false, Image.Format.Rgba8, px));
        return _puff;
    }

    // The fall itself: long streaks of it coming straight down, white where it turned over, thin at the edges. Lit, rather than an unlit card.
    const string FallCode = @"
shader_type spatial;
render_mode cull_disabled, depth_draw_opaque, specular_schlick_ggx;
global uniform float lw_flow;
uniform sampler2D wave_tex : filter_linear_mipmap, repeat_enable;
void fragment() {
	// UV: x = across (-1 .. 1), y = metres fallen. Long streaks that speed up as they drop.
	float t = TIME * (0.8 + 0.5 * lw_flow);
	float fallen = sqrt(UV.y + 0.4) * 1.9;
	float a = texture(wave_tex, vec2(UV.x * 1.9, fallen * 0.07 - t * 0.16)).r;
	float b = texture(wave_tex, vec2(UV.x * 4.3 + 0.3, fallen * 0.13 - t * 0.31)).g;
	float c = texture(wave_tex, vec2(UV.x * 0.6 + 0.6, fallen * 0.05 - t * 0.09)).r;
	float body = a * 0.45 + b * 0.3 + c * 0.25;
	// thinner in a dry spell: gaps open in the curtain and the rock shows through
	float fill = clamp(0.3 + 0.36 * lw_flow, 0.0, 1.0);
	float sides = smoothstep(1.0, 0.8, abs(UV.x) + (a - 0.5) * 0.25);
	float cover = smoothstep(0.50 - fill * 0.42, 0.56 - fill * 0.38, body) * sides;
	float white = smoothstep(0.3, 0.7, body);
	vec3 col = mix(vec3(0.62, 0.76, 0.78), vec3(0.97, 0.99, 0.99), white);
	ALBEDO = col;
	EMISSION = col * 0.10;                                 // falling water scatters light: never quite in shadow
	ALPHA = cover;
	ALPHA_SCISSOR_THRESHOLD = 0.5;
	ROUGHNESS = 0.45;
	SPECULAR = 0.5;
}
";
}
