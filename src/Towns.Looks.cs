/*
 * Builds and caches the shared look of frontier towns: materials made once on first use and kept
 * in static fields, chimney smoke and steam emitters, a per-region palette, and house parts laid
 * out as boxes and glow panels through a Kit. Painted surfaces are drawn from fixed seeds, so they
 * come out the same every run, and they stay untextured when there is no display. The house-part
 * methods work in the house's local frame, with the front on -z. Shell and Window save and restore
 * the Kit's Force around the parts they change. SetDaylight acts only on the one cached glow
 * material, so it does nothing until that material has been created.
 */
using Godot;

namespace ZaltaNia;

public static partial class Towns
{
    /// <summary>The quiet river water.</summary>
    static StandardMaterial3D WaterMaterial => _water ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.16f, 0.33f, 0.38f, 0.82f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        Roughness = 0.06f,
        Metallic = 0.25f,
        MetallicSpecular = 0.8f,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>A wide, faint shaft of light, added onto whatever is behind it. Unshaded, since it carries no
    /// light of its own.</summary>
    static StandardMaterial3D BeamMaterial => _beam ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(1.0f, 0.93f, 0.7f, 0.10f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        DisableReceiveShadows = true,
    };

    /// <summary>Smoke or steam rising from a chimney. GPU particles on a shared billboard puff, CastShadow off,
    /// visible to 260 m, AABB fixed.</summary>
    static GpuParticles3D Puffs(Vector3 at, float size, bool steam)
    {
        // The puff quad is made once and shared by every emitter. Its radial texture runs from the
        // centre to the top edge, so alpha falls 0.8, 0.35, 0 across half the quad and the corners
        // stay clear.
        _smokePuff ??= new QuadMesh
        {
            Size = new Vector2(1f, 1f),
            Material = new StandardMaterial3D
            {
                AlbedoColor = new Color(1f, 1f, 1f, 1f),
                VertexColorUseAsAlbedo = true,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                DisableReceiveShadows = true,
                AlbedoTexture = new GradientTexture2D
                {
                    Width = 48, Height = 48, Fill = GradientTexture2D.FillEnum.Radial,
                    FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
                    Gradient = new Gradient
                    {
                        Colors = new[] { new Color(1, 1, 1, 0.8f), new Color(1, 1, 1, 0.35f), new Color(1, 1, 1, 0f) },
                        Offsets = new[] { 0f, 0.5f, 1f },
                    },
                },
            },
        };

        // Colour fades in from transparent over the first 12% of a puff's life and shifts from
        // `from` to `to` by 60%, then fades out. The scale curve grows each puff from 0.35 to 2.6
        // of its start size over its life.
        ParticleProcessMaterial Move(Color from, Color to)
        {
            var m = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.12f,
                Direction = new Vector3(0.25f, 1, 0.1f), Spread = 9f,
                Gravity = new Vector3(0.35f, 0.12f, 0.15f),
                InitialVelocityMin = 0.7f, InitialVelocityMax = 1.2f,
                ScaleMin = 0.5f, ScaleMax = 0.9f,
                ScaleCurve = new CurveTexture { Curve = Ramp(0.35f, 2.6f) },
                ColorRamp = new GradientTexture1D
                {
                    Gradient = new Gradient
                    {
                        Colors = new[] { new Color(from.R, from.G, from.B, 0), from, to, new Color(to.R, to.G, to.B, 0) },
                        Offsets = new[] { 0f, 0.12f, 0.6f, 1f },
                    },
                },
                TurbulenceEnabled = true,
                TurbulenceNoiseStrength = 0.5f,
                TurbulenceNoiseScale = 2.2f,
                TurbulenceInfluenceMin = 0.03f,
                TurbulenceInfluenceMax = 0.1f,
            };
            return m;
        }
        // These are built on the first call only and shared by every later smoke or steam emitter,
        // so changing one changes them all.
        _smokeMove ??= Move(new Color(0.36f, 0.35f, 0.34f, 0.55f), new Color(0.62f, 0.62f, 0.63f, 0.22f));
        _steamMove ??= Move(new Color(0.95f, 0.96f, 0.97f, 0.40f), new Color(1f, 1f, 1f, 0.14f));

        // A preprocess of 6 s against a 6.5 s lifetime makes a new emitter appear with its column
        // already risen. The fixed visibility box is in local units, so Scale grows it along with
        // the puffs: 12 wide, and from 1 below to 13 above the emitter before scaling.
        return new GpuParticles3D
        {
            Name = steam ? "Steam" : "Smoke",
            Amount = 22,
            Lifetime = 6.5f, Preprocess = 6f,
            ProcessMaterial = steam ? _steamMove : _smokeMove,
            DrawPass1 = _smokePuff,
            Position = at,
            Scale = new Vector3(size, size, size),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-6, -1, -6), new Vector3(12, 14, 12)),
            VisibilityRangeEnd = 260f,
        };
    }

    /// <summary>
    /// Both ends get zero, free tangents, so the curve eases out of `from` and into `to` instead of
    /// ramping straight. MaxValue is raised to the larger end because a Curve's range otherwise
    /// stops at 1, which would cap the 2.6 that Move asks for.
    /// </summary>
    static Curve Ramp(float from, float to)
    {
        var c = new Curve { MaxValue = Mathf.Max(from, to) };
        c.AddPoint(new Vector2(0, from), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        c.AddPoint(new Vector2(1, to), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        return c;
    }

    /// A system serif with MSDF and mipmaps is what makes a sign come out sharp at ten metres and at two
    /// hundred, which a sampled image does not.
    static Font SignFont => _signFont ??= new SystemFont
    {
        FontNames = new[] { "Palatino Linotype", "Book Antiqua", "Georgia", "Constantia", "Cambria",
                            "DejaVu Serif", "Liberation Serif", "Times New Roman" },
        FontWeight = 700,
        MultichannelSignedDistanceField = true,
        GenerateMipmaps = true,
        MsdfPixelRange = 12,
        MsdfSize = 64,
        AllowSystemFallback = true,
    };

    /// Pushes a colour's saturation up and lifts it a little, darker colours more.
    static Color Vivid(Color c)
    {
        // Each channel is pushed 20% further from this weighted luminance and multiplied by a lift
        // of 1.03 to 1.09. For (0.5, 0.4, 0.3), lum is 0.419 and lift 1.065, so red becomes 0.516
        // then 0.550 and blue 0.276 then 0.294. Results are clamped to 0..1 and alpha passes
        // through.
        float lum = c.R * 0.3f + c.G * 0.59f + c.B * 0.11f;
        float lift = 1.03f + 0.06f * (1f - lum);
        return new Color(Mathf.Clamp((lum + (c.R - lum) * 1.2f) * lift, 0, 1),
                         Mathf.Clamp((lum + (c.G - lum) * 1.2f) * lift, 0, 1),
                         Mathf.Clamp((lum + (c.B - lum) * 1.2f) * lift, 0, 1), c.A);
    }

    /// <summary>A lit material with a grey, softly mottled texture: plain (0), rounded boards in rows (1) or a
    /// plank deck (2). Drawn once per kind; without a display it stays untextured.</summary>
    static StandardMaterial3D Painted(int which)
    {
        // One material per kind, cached by index; only 1 and 2 add a pattern, and any other index
        // gets the plain mottle.
        if (_painted[which] is { } done) return done;

        // The material is cached before the texture is drawn, so a headless run keeps this plain
        // white lit material and never builds the image.
        var mat = PropMeshes.Lit(new Color(1, 1, 1), roughness: 0.95f);
        _painted[which] = mat;
        if (Game.IsHeadless) return mat;

        const int res = 256;
        var img = Image.CreateEmpty(res, res, false, Image.Format.Rgb8);
        // Seeded per kind, so each texture is the same on every run.
        var rng = new Pcg(9917UL + (ulong)which);
        float[] blot = new float[8 * 8];
        for (int i = 0; i < 64; i++) blot[i] = rng.NextF();
        // Smooth value noise over an 8×8 grid of the random values, 32 pixels per cell, with
        // smoothstep between the four corners. Indices are wrapped with & 7, so the last cell
        // blends back into the first and the texture tiles without a seam.
        float Soft(float x, float y)
        {
            float gx = x * 8f / res, gy = y * 8f / res;
            int x0 = (int)gx & 7, y0 = (int)gy & 7, x1 = (x0 + 1) & 7, y1 = (y0 + 1) & 7;
            float fx = gx - Mathf.Floor(gx), fy = gy - Mathf.Floor(gy);
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            return Mathf.Lerp(Mathf.Lerp(blot[y0 * 8 + x0], blot[y0 * 8 + x1], fx),
                              Mathf.Lerp(blot[y1 * 8 + x0], blot[y1 * 8 + x1], fx), fy);
        }
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                // A gentle mottle between 0.92 and 1.0 lies under every kind.
                float v = 0.92f + 0.08f * Soft(x, y);
                if (which == 1)
                {
                    // Rounded boards in rows, every other row shifted by half a board, each with a bright lip near
                    // its lower edge and a dark seam below it.
                    int band = y / (res / 4);
                    // Four rows of 64 px. v2 is the place across one 64 px board, from -0.5 to
                    // 0.5, with odd rows shifted 32 px; along runs from 0 to 1 down the row.
                    float v2 = (x + (band & 1) * (res / 4) / 2) % (res / 4) / (float)(res / 4) - 0.5f;
                    float along = y % (res / 4) / (float)(res / 4);
                    // One shade per board. The whole index is taken & 63, so it always falls
                    // within the 64 blot values.
                    float noise = 0.90f + 0.10f * blot[band * 5 + ((x + (band & 1) * (res / 4) / 2) / 64 * 3) & 63];
                    // The bulge term is 0 at a board's middle and 0.42 at its ends, so the seam
                    // bends up toward the ends. At the middle, along 0.95 gives bx 0.95 and the
                    // bright lip (1.08); at an end, along 0.6 already gives bx 1.02 and the dark
                    // seam (0.62).
                    float bx = along + (1 - Mathf.Sqrt(Mathf.Max(0f, 1 - v2 * v2 * 4))) * 0.42f;
                    float bands = bx > 1f ? 0.62f : Mathf.Lerp(0.78f, 1.04f, Mathf.Clamp(bx, 0f, 1f));
                    if (bx > 0.9f && bx <= 1f) bands = 1.08f;
                    v *= noise * bands;
                }
                else if (which == 2)
                {
                    // A porch deck: planks with their grain along their length, two lengths in alternate rows.
                    int band = y / 64;
                    // Even rows use 128 px planks and odd rows 96 px. Each row is shifted by 37 px
                    // times its index.
                    int plank = band % 2 == 0 ? res / 2 : res * 3 / 8;
                    // Shift every band by a different offset so the joints never line up.
                    int off = band * 37;
                    int bx = (x + off) / plank;
                    float alongBoard = (float)((x + off) % plank) / plank;
                    float acrossBoard = y % 64 / 64f;
                    // Darken toward the nearest plank edge, in pixels.
                    float gap = Mathf.Min(Mathf.Min(alongBoard, 1f - alongBoard) * plank, Mathf.Min(acrossBoard, 1f - acrossBoard) * 64f);
                    float grain = 0.84f + 0.16f * blot[band * 7 + bx * 3 & 63];
                    // The edge darkening reaches full brightness 5 px in: a pixel 2 px from an
                    // edge gets lerp(0.58, 1, 0.4) = 0.748, times a per-plank grain of 0.84 to 1.
                    v *= grain * Mathf.Lerp(0.58f, 1.0f, Mathf.Clamp(gap / 5, 0, 1));
                }
                // The clamp is needed because the rounded-board lip can lift v as high as 1.08.
                v = Mathf.Clamp(v, 0f, 1f);
                img.SetPixel(x, y, new Color(v, v, v, 1f));
            }
        // Mipmaps are built for the anisotropic filter set below, which samples them on slanted
        // surfaces.
        img.GenerateMipmaps();
        mat.AlbedoTexture = ImageTexture.CreateFromImage(img);
        mat.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
        // How much surface one texture tile covers.
        float tile = which switch { 2 => 1.9f, 1 => 1.5f, _ => 3.2f };
        // A Uv1Scale of 1/tile makes the texture repeat once every `tile` UV units: 3.2 for plain,
        // 1.5 for rounded boards and 1.9 for the deck.
        mat.Uv1Scale = new Vector3(1f / tile, 1f / tile, 1f / tile);
        // An albedo above 1 lifts the texture, whose values sit at or below 1, by 10%.
        mat.AlbedoColor = new Color(1.1f, 1.1f, 1.1f);
        return mat;
    }

    /// Eight rows of boards, each its own shade with a gentle wavy grain, a dark seam along its top and one
    /// butt joint somewhere along its length.
    static StandardMaterial3D PlankMaterial
    {
        get
        {
            // The material is made once on first read; a headless run gets it plain and
            // untextured.
            if (_plank is not null) return _plank;
            _plank = PropMeshes.Lit(new Color(1, 1, 1), roughness: 0.95f);
            if (!Game.IsHeadless)
            {
                var img = Image.CreateEmpty(256, 256, false, Image.Format.Rgb8);
                // The fixed seed gives the same boards and joints on every run.
                var rng = new Pcg(4711UL);
                for (int row = 0; row < 8; row++)
                {
                    // Each 32 px row gets its own shade between 0.82 and 1 and one random joint
                    // column.
                    float shade = rng.Range(0.82f, 1f);
                    int joint = rng.Range(0, 256);
                    for (int py = 0; py < 32; py++)
                        for (int px = 0; px < 256; px++)
                        {
                            // The grain is a sine along the board whose phase wobbles with a
                            // second sine down it, varying brightness by ±4%. The row terms offset
                            // the pattern from row to row.
                            float grain = 0.96f + 0.04f * Mathf.Sin(px * 0.19f + row * 2.1f + Mathf.Sin(py * 0.7f + row) * 1.4f);
                            float v = shade * grain;
                            // The top 2 px of each row form the seam. Since |px - joint| < 1 holds
                            // only at px == joint, the butt joint is one pixel wide. Both are
                            // darkened to 55%.
                            if (py < 2 || Mathf.Abs(px - joint) < 1) v *= 0.55f;
                            img.SetPixel(px, row * 32 + py, new Color(v, v, v, 1f));
                        }
                }
                img.GenerateMipmaps();
                _plank.AlbedoTexture = ImageTexture.CreateFromImage(img);
                _plank.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
                // Lifts the texture by 12%, since its rows top out at 1.
                _plank.AlbedoColor = new Color(1.12f, 1.12f, 1.12f);
            }
            return _plank;
        }
    }

    /// <summary>
    /// A dark, glossy base with a warm emission. Energy stays at 1 until SetDaylight first writes
    /// it.
    /// </summary>
    static StandardMaterial3D GlowMaterial => _glow ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.10f, 0.12f, 0.15f, 1f),
        Roughness = 0.12f,
        MetallicSpecular = 0.9f,
        EmissionEnabled = true,
        Emission = new Color(1.0f, 0.74f, 0.36f, 1f),
        EmissionEnergyMultiplier = 1.0f,
    };

    /// <summary>Kindles the windows and lanterns as the dark comes on.</summary>
    public static void SetDaylight(float daylight)
    {
        if (_glow is not null)
        {
            // Energy runs from 2.6 when Atlas.Smooth(0.15, 0.7, daylight) gives 0 down to 0.02
            // when it gives 1, following Smooth in between.
            float e = Mathf.Lerp(2.6f, 0.02f, Atlas.Smooth(0.15f, 0.7f, daylight));
            // Energy is written only when it changes by more than 0.02, so repeated calls with
            // nearly the same daylight leave the material untouched.
            if (Mathf.Abs(_glow.EmissionEnergyMultiplier - e) > 0.02f) _glow.EmissionEnergyMultiplier = e;
        }
    }

    /// A town kind's palette; Snow puts snow on its roofs.
    sealed class Look
    {
        public Color[] Walls;
        public Color Trim, Roof, Floor, Stone;
        public bool Snow;
    }

    /// The colours one kind of town is built in.
    static Look LookOf(TownKind kind)
    {
        // One snow colour serves both snowy kinds, and each call returns a new Look. Any kind not
        // listed falls to the last and broadest palette. Snow is set only for Summit and North,
        // and Porch reads it.
        var snowRoof = new Color(0.9f, 0.91f, 0.93f);
        return kind switch
        {
            TownKind.Desert => new()
            {
                // Pale, sun-baked tones.
                Walls = new Color[] { new(0.72f, 0.58f, 0.40f), new(0.63f, 0.47f, 0.31f), new(0.78f, 0.67f, 0.50f), new(0.56f, 0.40f, 0.28f), new(0.70f, 0.50f, 0.36f) },
                Trim = new(0.36f, 0.24f, 0.16f), Roof = new(0.50f, 0.30f, 0.20f),
                Floor = new(0.50f, 0.38f, 0.26f), Stone = new(0.66f, 0.56f, 0.44f),
            },
            TownKind.Summit => new()
            {
                // Dark timber under a snow-covered roof.
                Walls = new Color[] { new(0.42f, 0.30f, 0.20f), new(0.36f, 0.25f, 0.17f), new(0.48f, 0.36f, 0.25f), new(0.30f, 0.22f, 0.16f) },
                Trim = new(0.20f, 0.14f, 0.10f), Roof = snowRoof,
                Floor = new(0.36f, 0.27f, 0.19f), Stone = new(0.50f, 0.50f, 0.52f),
                Snow = true,
            },
            TownKind.North => new()
            {
                // Weathered board in greys and reds, white trim, and a snow-covered roof.
                Walls = new Color[] { new(0.33f, 0.40f, 0.46f), new(0.48f, 0.30f, 0.26f), new(0.40f, 0.42f, 0.40f), new(0.30f, 0.33f, 0.40f), new(0.50f, 0.44f, 0.36f), new(0.42f, 0.24f, 0.20f) },
                Trim = new(0.86f, 0.86f, 0.84f), Roof = snowRoof,
                Floor = new(0.36f, 0.30f, 0.24f), Stone = new(0.46f, 0.47f, 0.50f),
                Snow = true,
            },
            // Dark greens and browns under a green roof.
            TownKind.Lake => new()
            {
                Walls = new Color[] { new(0.30f, 0.36f, 0.30f), new(0.36f, 0.30f, 0.24f), new(0.26f, 0.32f, 0.36f), new(0.42f, 0.36f, 0.28f) },
                Trim = new(0.16f, 0.14f, 0.12f), Roof = new(0.22f, 0.30f, 0.24f),
                Floor = new(0.34f, 0.27f, 0.20f), Stone = new(0.40f, 0.42f, 0.40f),
            },
            _ => new()
            {
                Walls = new Color[] { new(0.55f, 0.40f, 0.26f), new(0.62f, 0.50f, 0.34f), new(0.46f, 0.32f, 0.22f), new(0.50f, 0.52f, 0.40f), new(0.60f, 0.36f, 0.26f), new(0.44f, 0.46f, 0.50f), new(0.70f, 0.62f, 0.46f) },
                Trim = new(0.26f, 0.18f, 0.12f), Roof = new(0.34f, 0.22f, 0.16f),
                Floor = new(0.42f, 0.32f, 0.22f), Stone = new(0.50f, 0.48f, 0.45f),
            },
        };
    }

    /// The floor, four walls and ceiling of a house, with a framed door in the front (-z) wall and, unless told
    /// otherwise, windows beside the door and along both sides.
    static void Shell(Kit k, float w, float d, float h, Color wall, Look l, float door = 1.5f, float doorH = 2.3f,
        bool windows = true, float baseY = 0f)
    {
        // Force is replaced only when it is already set. With a forced surface, the floor becomes
        // "deck" and the frame "wood"; when Force is null it stays null. It is restored after each
        // part.
        string f = k.Force;
        k.Force = f is null ? null : "deck";
        k.Box(new Vector3(0, baseY + 0.1f, 0), new Vector3(w - 0.06f, 0.2f, d - 0.06f), l.Floor, true, 0f);
        k.Force = f;
        // Back (+z) and side walls. The side walls run the full depth, so they overlap the front
        // and back at the corners.
        k.Box(new Vector3(0, baseY + h * 0.5f, d * 0.5f - 0.125f), new Vector3(w, h, 0.25f), wall, true, 0f);
        k.Box(new Vector3(-w * 0.5f + 0.125f, baseY + h * 0.5f, 0), new Vector3(0.25f, h, d), wall, true, 0f);
        k.Box(new Vector3(w * 0.5f - 0.125f, baseY + h * 0.5f, 0), new Vector3(0.25f, h, d), wall, true, 0f);
        // The front wall either side of the door, and over it.
        float side = (w - door) * 0.5f;
        // Each front piece is side wide and centred at ±(door + side)/2. With w 8 and door 1.5,
        // side is 3.25 and each piece runs from 0.75 to 4 out from the middle, meeting the door
        // opening exactly.
        k.Box(new Vector3(-(door + side) * 0.5f, baseY + h * 0.5f, -d * 0.5f + 0.125f), new Vector3(side, h, 0.25f), wall, true, 0f);
        k.Box(new Vector3((door + side) * 0.5f, baseY + h * 0.5f, -d * 0.5f + 0.125f), new Vector3(side, h, 0.25f), wall, true, 0f);
        // This piece fills from doorH up to the wall top above the opening.
        k.Box(new Vector3(0, baseY + doorH + (h - doorH) * 0.5f, -d * 0.5f + 0.125f), new Vector3(door, h - doorH, 0.25f), wall, true, 0f);
        // The ceiling slab is shaded to 85% of the wall colour.
        k.Box(new Vector3(0, baseY + h - 0.1f, 0), new Vector3(w - 0.06f, 0.2f, d - 0.06f), wall * 0.85f, true, 0f);
        // The door frame.
        k.Force = f is null ? null : "wood";
        // The frame stands 0.07 outside each edge of the opening, sits just in front of the wall's
        // outer face and is not solid.
        k.Box(new Vector3(-door * 0.5f - 0.07f, baseY + doorH * 0.5f, -d * 0.5f - 0.03f), new Vector3(0.14f, doorH + 0.14f, 0.1f), l.Trim, false, 0f);
        k.Box(new Vector3(door * 0.5f + 0.07f, baseY + doorH * 0.5f, -d * 0.5f - 0.03f), new Vector3(0.14f, doorH + 0.14f, 0.1f), l.Trim, false, 0f);
        k.Box(new Vector3(0, baseY + doorH + 0.07f, -d * 0.5f - 0.03f), new Vector3(door + 0.28f, 0.14f, 0.1f), l.Trim, false, 0f);
        k.Force = f;
        if (!windows) return;
        // Front windows appear only when each side piece is over 2.2 wide. They are at most 1.5
        // wide and always 1 less than the piece, so at least 0.5 of wall shows on either side:
        // side 2.5 gives 1.5 and side 2.3 gives 1.3.
        if (side > 2.2f)
        {
            Window(k, new Vector3(-(door + side) * 0.5f, baseY + 1.55f, -d * 0.5f), 0f, Mathf.Min(1.5f, side - 1f), l);
            Window(k, new Vector3((door + side) * 0.5f, baseY + 1.55f, -d * 0.5f), 0f, Mathf.Min(1.5f, side - 1f), l);
        }
        // Side windows start 2.4 in from the front and step by 3.6 while they are more than 1.4
        // from the back: depth 10 gives windows at -2.6 and 1.0. Yaw ±π/2 turns each window to
        // face out of its own wall.
        for (float z = -d * 0.5f + 2.4f; z < d * 0.5f - 1.4f; z += 3.6f)
        {
            Window(k, new Vector3(-w * 0.5f, baseY + 1.55f, z), Mathf.Pi * 0.5f, 1.2f, l);
            Window(k, new Vector3(w * 0.5f, baseY + 1.55f, z), -Mathf.Pi * 0.5f, 1.2f, l);
        }
    }

    /// A lit window pane in a frame, with a glazing bar across and one down, set just proud of the wall.
    static void Window(Kit k, Vector3 at, float yaw, float w, Look l, float h = 1.15f)
    {
        // This is the direction the pane faces: -z at yaw 0, -x at π/2 and +x at -π/2. Each layer
        // is pushed further along it, so the pane shows in front of the frame and the bars in
        // front of the pane.
        var outward = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        string f = k.Force;
        k.Force = f is null ? null : "wood";
        // The frame is 0.22 larger than the pane, leaving 0.11 of trim round it.
        k.Box(at + outward * 0.02f, new Vector3(w + 0.22f, h + 0.22f, 0.08f), l.Trim, false, yaw);
        k.Glow(at + outward * 0.05f, new Vector3(w, h, 0.06f), yaw);
        k.Box(at + outward * 0.085f, new Vector3(0.07f, h, 0.02f), l.Trim, false, yaw);
        k.Box(at + outward * 0.085f, new Vector3(w, 0.07f, 0.02f), l.Trim, false, yaw);
        k.Force = f;
    }

    /// A deck along the front (-z) face, with posts along its outer edge and, if asked, a roof over it.
    static void Porch(Kit k, float w, float d, float y, Look l, float depth = 2.6f, bool roof = true)
    {
        // The deck is centred half its depth in front of the front face, so its back edge meets
        // the wall.
        float z = -d * 0.5f - depth * 0.5f;
        k.Box(new Vector3(0, 0.12f, z), new Vector3(w, 0.24f, depth), l.Floor, solid: true, yaw: 0f);
        if (roof)
        {
            // The roof overhangs by 0.15 on each side. A snowy roof keeps the roof colour;
            // otherwise it is brightened by 5%.
            k.Box(new Vector3(0, y, z), new Vector3(w + 0.3f, 0.12f, depth + 0.3f), l.Snow ? l.Roof : l.Roof * 1.05f, solid: false, yaw: 0f);
        }
        // Posts step by (w - 0.4) / max(1, round(w / 3.6)), starting 0.2 in: w 8 gives a step of
        // 3.8 and posts at -3.8, 0 and 3.8. Each post is y tall, stands 0.15 inside the outer edge
        // and is solid only when there is a roof.
        for (float x = -w * 0.5f + 0.2f; x <= w * 0.5f; x += (w - 0.4f) / Mathf.Max(1f, Mathf.Round(w / 3.6f)))
        {
            k.Box(new Vector3(x, y * 0.5f, -d * 0.5f - depth + 0.15f), new Vector3(0.16f, y, 0.16f), l.Trim, solid: roof, yaw: 0f);
        }
    }

    /// A stone chimney stack with a wider cap.
    static void Chimney(Kit k, Vector3 at, float h, Look l)
    {
        // Forces "brick" for both boxes and leaves Force null afterwards, whatever it was before.
        // The cap is 0.2 wider and 15% darker than the stack.
        k.Force = "brick";
        k.Box(at + new Vector3(0, h * 0.5f, 0), new Vector3(0.9f, h, 0.9f), l.Stone, solid: true, yaw: 0f);
        k.Box(at + new Vector3(0, h + 0.08f, 0), new Vector3(1.1f, 0.16f, 1.1f), l.Stone * 0.85f, solid: false, yaw: 0f);
        k.Force = null;
    }

    /// A lantern hung from an arm on a post.
    static void Lantern(Kit k, Vector3 at, Look l)
    {
        // A 3.1 post, an arm reaching 0.6 toward -z at its top, the glowing lantern body hanging
        // under the arm's end from 2.6 to 2.96, and a flat cap above it. None of these parts is
        // solid.
        k.Box(at + new Vector3(0, 1.55f, 0), new Vector3(0.13f, 3.1f, 0.13f), l.Trim, solid: false, yaw: 0f);
        k.Box(at + new Vector3(0, 3.05f, -0.3f), new Vector3(0.08f, 0.08f, 0.6f), l.Trim, solid: false, yaw: 0f);
        k.Glow(at + new Vector3(0, 2.78f, -0.55f), new Vector3(0.28f, 0.36f, 0.28f), 0f);
        k.Box(at + new Vector3(0, 3.0f, -0.55f), new Vector3(0.36f, 0.06f, 0.36f), l.Trim, solid: false, yaw: 0f);
    }

    /// A ring of piles around the edge of a footprint, reaching from `top` well down into the ground.
    static void Stilts(Kit k, float w, float d, Look l, float top = -0.3f)
    {
        // Each side gets one more pile than w / 6 rounded, and never fewer than two: w 10 and d 8
        // give a 3 × 2 grid. Only grid points on the border are built, inset 0.3 from the
        // footprint edge.
        int nx = Mathf.Max(2, Mathf.RoundToInt(w / 6f) + 1), nz = Mathf.Max(2, Mathf.RoundToInt(d / 6f) + 1);
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
                if (i == 0 || i == nx - 1 || j == 0 || j == nz - 1)
                    k.Box(new Vector3(-w * 0.5f + 0.3f + (w - 0.6f) * i / (nx - 1), top - 2.6f,
                                      -d * 0.5f + 0.3f + (d - 0.6f) * j / (nz - 1)),
                          new Vector3(0.3f, 5.2f, 0.3f), l.Trim * 0.9f, solid: false, yaw: 0f);
    }
}
