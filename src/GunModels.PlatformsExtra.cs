/*
 * Builds the three long-gun bodies with the same Builder calls as the handguns, one routine per
 * gun adding its parts in turn. Parts are separate overlapping solids, not one joined surface.
 * Widths are set so details such as vents, cross bars, slots and grip ribs stand a millimetre or
 * less proud of the part beneath them. Barrel axes, muzzle ends and sight tops here are the
 * numbers the anchor lookups return.
 */
using Godot;

namespace ZaltaNia;

/// The three long guns: Wolfram, Hornet and Longwatch.
public static partial class GunModels
{
    private static void Wolfram(Builder b)
    {
        // Receiver and its top cover.
        b.Prism(Mat.Metal, Blued, 0.042f, 0.005f, 0,
            -0.06f, 0.012f, 0.24f, 0.012f, 0.24f, 0.07f, 0.228f, 0.078f, -0.05f, 0.078f, -0.06f, 0.066f);
        // The top cover is 0.037 thick, inside the 0.042 receiver. Its 0.01 bevel stays within the
        // 0.0148 limit from its half thickness.
        b.Prism(Mat.Metal, Dark, 0.037f, 0.01f, 0,
            -0.052f, 0.076f, 0.222f, 0.076f, 0.216f, 0.091f, -0.044f, 0.091f);
        // Four cross bars 0.0385 wide, each 0.00075 proud of the cover on both sides.
        for (int i = 0; i < 4; i++)
            b.Box(Mat.Metal, Blued, 0.01f + i * 0.05f, 0.086f, 0.004f, 0.012f, 0.0385f, 0, 0.001f, 0);
        b.Box(Mat.Metal, Blued, 0.222f, 0.0955f, 0.036f, 0.016f, 0.022f, 0, 0.003f, 0);
        b.Box(Mat.Metal, Dark, 0.196f, 0.101f, 0.06f, 0.005f, 0.011f, 0, 0.001f, 0);
        foreach (float z in new[] { -0.0042f, 0.0042f })
            b.Box(Mat.Metal, Dark, 0.17f, 0.105f, 0.006f, 0.006f, 0.0036f, 0, 0.0006f, z);

        // Walnut fore-end.
        b.Prism(Mat.Wood, Walnut, 0.047f, 0.01f, 0,
            0.24f, 0.018f, 0.47f, 0.023f, 0.47f, 0.06f, 0.24f, 0.06f);
        // The upper fore-end is 0.034 thick, set inside the 0.047 lower piece.
        b.Prism(Mat.Wood, Walnut, 0.034f, 0.01f, 0,
            0.25f, 0.062f, 0.44f, 0.062f, 0.44f, 0.089f, 0.25f, 0.089f);
        // Black boxes 0.0476 wide, 0.0003 proud of the fore-end on each side.
        for (int i = 0; i < 3; i++)
            b.Box(Mat.Matte, Black, 0.3f + i * 0.05f, 0.047f, 0.03f, 0.007f, 0.0476f, 0, 0.002f, 0);
        // Band from u 0.469 to 0.479 over the fore-end's front edge at 0.47.
        b.Box(Mat.Metal, Blued, 0.474f, 0.044f, 0.01f, 0.05f, 0.044f, 0, 0.003f, 0);

        // Barrel, muzzle device and bore.
        b.Lathe(Mat.Metal, Blued, 0.044f, 0, 16,
            0.24f, 0.0102f, 0.7f, 0.0102f, 0.702f, 0.0086f, 0.74f, 0.0086f);
        // The muzzle device overlaps the barrel from 0.728 to 0.74 and ends at 0.782, the Muzzle
        // value. The bore disc at 0.7815 to 0.7826 stands 0.0006 beyond it.
        b.Lathe(Mat.Metal, Dark, 0.044f, 0, 14, 0.728f, 0.013f, 0.774f, 0.013f, 0.782f, 0.0108f);
        b.Lathe(Mat.Matte, Black, 0.044f, 0, 10, 0.7815f, 0.0055f, 0.7826f, 0.0055f);
        b.Box(Mat.Matte, Black, 0.75f, 0.044f, 0.014f, 0.007f, 0.0266f, 0, 0.001f, 0);
        b.Rod(Mat.Metal, Blued, 0.44f, 0.53f, 0.078f, 0.0072f, 0, 14);
        b.Prism(Mat.Metal, Blued, 0.022f, 0.004f, 0,
            0.508f, 0.04f, 0.54f, 0.04f, 0.536f, 0.088f, 0.516f, 0.088f);

        // Front sight base, protective ears and post.
        b.Prism(Mat.Metal, Blued, 0.018f, 0.003f, 0,
            0.652f, 0.036f, 0.68f, 0.036f, 0.676f, 0.078f, 0.656f, 0.078f);
        // Ears at x ±0.0075, either side of the post.
        foreach (float z in new[] { -0.0075f, 0.0075f })
            b.Prism(Mat.Metal, Blued, 0.003f, 0.0005f, z,
                0.656f, 0.076f, 0.676f, 0.076f, 0.672f, 0.11f, 0.66f, 0.11f);
        // The post is centred at 0.0915 and is 0.03 tall, so it tops out at 0.1065, the Sight
        // value for this gun.
        b.Box(Mat.Metal, Dark, 0.666f, 0.0915f, 0.003f, 0.03f, 0.003f, 0, 0.0004f, 0);
        b.Rod(Mat.Metal, Steel, 0.474f, 0.726f, 0.0295f, 0.003f, 0, 8);

        // Curved magazine and its ribs.
        b.Prism(Mat.Metal, Dark, 0.028f, 0.005f, 0,
            0.104f, 0.014f, 0.17f, 0.014f, 0.174f, -0.04f, 0.19f, -0.09f,
            0.216f, -0.132f, 0.166f, -0.166f, 0.134f, -0.118f, 0.112f, -0.058f);
        // Rib rakes step from -8 to -32 degrees, following the magazine's forward curve, and the
        // base plate at -34 continues it.
        foreach (var (u, y, deg) in new[] { (0.141f, -0.03f, -8f), (0.15f, -0.072f, -20f), (0.168f, -0.112f, -32f) })
            b.Box(Mat.Metal, Blued, u, y, 0.05f, 0.004f, 0.0296f, deg, 0.001f, 0);
        b.Box(Mat.Metal, Blued, 0.191f, -0.15f, 0.062f, 0.006f, 0.03f, -34f, 0.002f, 0);

        // Pistol grip.
        b.Prism(Mat.Wood, WalnutDark, 0.031f, 0.007f, 0,
            0.004f, 0.014f, 0.04f, 0.014f, 0.034f, -0.02f, 0.01f, -0.098f,
            -0.03f, -0.106f, -0.036f, -0.096f, -0.008f, -0.03f);
        Guard(b, Blued, 0.04f, 0.1f, -0.026f, 0.012f);

        // Stock and butt plate.
        b.Prism(Mat.Wood, Walnut, 0.041f, 0.011f, 0,
            -0.056f, 0.073f, -0.056f, 0.016f, -0.31f, -0.054f, -0.314f, 0.05f);
        b.Box(Mat.Metal, Blued, -0.06f, 0.044f, 0.012f, 0.06f, 0.043f, 0, 0.003f, 0);
        b.Prism(Mat.Metal, Blued, 0.042f, 0.004f, 0,
            -0.31f, -0.058f, -0.32f, -0.058f, -0.324f, 0.052f, -0.314f, 0.054f);

        // Charging handle, ejection port, sling swivel.
        b.Box(Mat.Metal, Bright, 0.12f, 0.069f, 0.022f, 0.008f, 0.016f, 0, 0.002f, 0.027f);
        // At xc 0.0222 and 0.0025 thick, the port spans x 0.02095 to 0.02345, standing 0.00245 out
        // from the receiver face at 0.021.
        b.Box(Mat.Metal, Dark, 0.05f, 0.046f, 0.094f, 0.012f, 0.0025f, -7f, 0.0006f, 0.0222f);
        b.Box(Mat.Metal, Steel, -0.3f, -0.062f, 0.014f, 0.01f, 0.01f, 0, 0.003f, 0);
    }

    private static void Hornet(Builder b)
    {
        // Upper and lower receiver.
        b.Prism(Mat.Metal, Blued, 0.04f, 0.009f, 0,
            -0.08f, 0.03f, 0.25f, 0.03f, 0.25f, 0.084f, -0.07f, 0.084f, -0.08f, 0.074f);
        b.Prism(Mat.Matte, Poly, 0.035f, 0.005f, 0,
            -0.06f, 0.032f, 0.196f, 0.032f, 0.196f, 0.008f, 0.16f, 0f, -0.05f, 0f, -0.06f, 0.01f);

        // Handguard and its vents.
        b.Lathe(Mat.Metal, Dark, 0.056f, 0, 18, 0.25f, 0.0192f, 0.398f, 0.0192f, 0.404f, 0.016f);
        // Two staggered rows of 45 degree vents, half a step (0.0135) apart. The lower row on the
        // axis is 0.0392 wide against the 0.0384 handguard, so it shows on both sides. The upper
        // row is 0.028 wide, enough to show where the round handguard is only about 0.027 across.
        for (int i = 0; i < 5; i++)
        {
            b.Box(Mat.Matte, Black, 0.272f + i * 0.027f, 0.056f, 0.011f, 0.011f, 0.0392f, 45f, 0.0008f, 0);
            b.Box(Mat.Matte, Black, 0.2855f + i * 0.027f, 0.0698f, 0.011f, 0.011f, 0.028f, 45f, 0.0008f, 0);
        }

        // Barrel, crown and bore.
        b.Lathe(Mat.Metal, Blued, 0.056f, 0, 14,
            0.4f, 0.0105f, 0.468f, 0.0105f, 0.47f, 0.0128f, 0.482f, 0.0128f);
        // The bore disc's front face at 0.4826 stands 0.0006 ahead of the 0.482 muzzle.
        b.Lathe(Mat.Matte, Black, 0.056f, 0, 10, 0.4815f, 0.0058f, 0.4826f, 0.0058f);

        // Top rail.
        b.Box(Mat.Metal, Dark, 0.085f, 0.0875f, 0.29f, 0.007f, 0.021f, 0, 0.002f, 0);
        // Fourteen slots at a 0.0205 pitch, from u -0.048 to 0.2185. At 0.0925 they span y 0.0905
        // to 0.0945, over the rail's top at 0.091.
        for (int i = 0; i < 14; i++)
            b.Box(Mat.Metal, Blued, -0.048f + i * 0.0205f, 0.0925f, 0.011f, 0.004f, 0.021f, 0, 0.0008f, 0);

        // Rear and front sight ears, rear aperture and front post.
        foreach (float z in new[] { -0.0062f, 0.0062f })
        {
            b.Prism(Mat.Metal, Dark, 0.0034f, 0.0006f, z,
                -0.05f, 0.094f, -0.03f, 0.094f, -0.034f, 0.114f, -0.046f, 0.114f);
            b.Prism(Mat.Metal, Dark, 0.003f, 0.0006f, z,
                0.196f, 0.094f, 0.214f, 0.094f, 0.21f, 0.114f, 0.2f, 0.114f);
        }
        b.Box(Mat.Metal, Dark, -0.04f, 0.0975f, 0.012f, 0.007f, 0.014f, 0, 0.001f, 0);
        // The post spans y 0.094 to 0.110.
        b.Box(Mat.Metal, Dark, 0.205f, 0.102f, 0.003f, 0.016f, 0.003f, 0, 0.0004f, 0);

        // Pistol grip and its texture.
        b.Prism(Mat.Matte, Poly, 0.031f, 0.007f, 0,
            0.004f, 0.002f, 0.04f, 0.002f, 0.034f, -0.022f, 0.01f, -0.098f,
            -0.03f, -0.106f, -0.036f, -0.096f, -0.008f, -0.03f);
        // Ribs step 0.0048 back and 0.013 down per band and are raked -17 degrees along the grip.
        for (int i = 0; i < 5; i++)
            b.Box(Mat.Matte, Rubber, 0.006f - i * 0.0048f, -0.036f - i * 0.013f, 0.03f, 0.0022f, 0.0318f, -17f, 0.0004f, 0);
        Guard(b, Poly, 0.04f, 0.096f, -0.028f, 0.012f);

        // Magazine well, magazine and base plate.
        b.Box(Mat.Matte, Poly, 0.128f, -0.014f, 0.062f, 0.036f, 0.033f, 0, 0.004f, 0);
        b.Prism(Mat.Metal, Dark, 0.022f, 0.003f, 0,
            0.106f, 0f, 0.15f, 0f, 0.139f, -0.2f, 0.095f, -0.198f);
        b.Box(Mat.Metal, Blued, 0.117f, -0.2015f, 0.05f, 0.007f, 0.025f, 2.5f, 0.002f, 0);

        // Fore-grip.
        b.Prism(Mat.Matte, Poly, 0.031f, 0.008f, 0,
            0.212f, 0.032f, 0.252f, 0.032f, 0.247f, -0.052f, 0.22f, -0.054f);

        // Rod stock and butt pad.
        foreach (float z in new[] { -0.0145f, 0.0145f })
            b.Rod(Mat.Metal, Steel, -0.262f, -0.076f, 0.07f, 0.0048f, z, 8);
        b.Prism(Mat.Matte, Rubber, 0.037f, 0.006f, 0,
            -0.258f, 0.088f, -0.272f, 0.086f, -0.276f, -0.022f, -0.262f, -0.024f);

        // Charging handle and ejection port.
        b.Box(Mat.Metal, Bright, 0.17f, 0.07f, 0.014f, 0.01f, 0.014f, 0, 0.003f, -0.025f);
        // The port box, 0.0404 wide and centred at x 0.0002, spans -0.02 to 0.0204, standing
        // 0.0004 proud of the receiver's +x face.
        b.Box(Mat.Matte, Black, 0.11f, 0.066f, 0.05f, 0.014f, 0.0404f, 0, 0.001f, 0.0002f);
    }

    private static void Longwatch(Builder b)
    {
        // One-piece walnut stock, cheek riser and recoil pad.
        b.Prism(Mat.Wood, Walnut, 0.048f, 0.008f, 0,
            0.52f, 0.028f, 0.52f, 0.05f, 0.06f, 0.055f, -0.04f, 0.047f, -0.09f, 0.03f,
            -0.13f, 0.05f, -0.34f, 0.058f, -0.38f, 0.052f, -0.38f, -0.082f, -0.35f, -0.088f,
            -0.15f, -0.03f, -0.11f, -0.036f, -0.06f, -0.086f, -0.02f, -0.092f, -0.008f, -0.08f,
            -0.02f, -0.02f, 0.02f, 0.002f, 0.1f, 0.006f, 0.3f, 0.014f);
        // The riser runs from u -0.14 back to -0.33, on top of the stock's comb.
        b.Prism(Mat.Wood, WalnutDark, 0.04f, 0.01f, 0,
            -0.14f, 0.054f, -0.33f, 0.06f, -0.33f, 0.08f, -0.16f, 0.08f);
        // The pad is 0.142 tall, from y -0.087 to 0.055, just behind the stock's rear at -0.38.
        b.Box(Mat.Matte, Rubber, -0.387f, -0.016f, 0.014f, 0.142f, 0.047f, 0, 0.005f, 0);
        // Fore-end tip.
        b.Prism(Mat.Wood, WalnutDark, 0.049f, 0.012f, 0,
            0.48f, 0.027f, 0.522f, 0.027f, 0.522f, 0.051f, 0.48f, 0.052f);

        // Receiver and barrel in one turning, then the muzzle brake and bore.
        b.Lathe(Mat.Metal, Blued, 0.064f, 0, 18,
            -0.09f, 0.01f, -0.064f, 0.0125f, -0.06f, 0.0165f, 0.222f, 0.0165f,
            0.226f, 0.0142f, 0.3f, 0.0118f, 0.8f, 0.0096f);
        // The brake runs from 0.796 to 0.862, the Muzzle value, over the barrel's last 0.004. The
        // bore disc stands 0.0006 beyond it.
        b.Lathe(Mat.Metal, Dark, 0.064f, 0, 14, 0.796f, 0.0142f, 0.856f, 0.0142f, 0.862f, 0.0122f);
        b.Lathe(Mat.Matte, Black, 0.064f, 0, 10, 0.8615f, 0.0052f, 0.8626f, 0.0052f);
        // Three black boxes across the brake, at u 0.81, 0.826 and 0.842.
        for (int i = 0; i < 3; i++)
            b.Box(Mat.Matte, Black, 0.81f + i * 0.016f, 0.064f, 0.007f, 0.008f, 0.029f, 0, 0.001f, 0);

        // Ejection port and bolt handle with its knob.
        b.Box(Mat.Matte, Black, 0.06f, 0.068f, 0.07f, 0.012f, 0.0336f, 0, 0.001f, 0.0002f);
        // The bolt-handle parts sit off the +x side of the receiver, whose radius there is 0.0165:
        // the rod at x 0.03, the prism at 0.04.
        b.Rod(Mat.Metal, Bright, -0.046f, -0.034f, 0.06f, 0.0052f, 0.03f, 8);
        b.Prism(Mat.Metal, Bright, 0.008f, 0.002f, 0.04f,
            -0.045f, 0.064f, -0.035f, 0.064f, -0.04f, 0.03f, -0.05f, 0.03f);
        // Ball takes an engine-space centre, not (u, y), so z 0.046 here means u -0.046, just
        // below the prism's lower end at y 0.03.
        b.Ball(Mat.Matte, Rubber, new Vector3(0.043f, 0.026f, 0.046f), new Vector3(0.022f, 0.022f, 0.022f), null, 10);

        // Magazine.
        b.Prism(Mat.Metal, Dark, 0.03f, 0.004f, 0,
            0.092f, 0.01f, 0.172f, 0.012f, 0.168f, -0.03f, 0.096f, -0.032f);
        // The shallow -0.014 yLow gives a short guard: a post 0.022 tall and a blade about 0.010
        // tall.
        Guard(b, Blued, 0.004f, 0.062f, -0.014f, 0.012f);

        // Scope tube, lenses and eyecup.
        b.Lathe(Mat.Matte, Poly, 0.128f, 0, 20,
            -0.078f, 0.021f, -0.052f, 0.021f, -0.04f, 0.0135f, 0.084f, 0.0135f,
            0.088f, 0.0172f, 0.124f, 0.0172f, 0.128f, 0.0135f, 0.244f, 0.0135f,
            0.276f, 0.024f, 0.346f, 0.024f);
        // The lens discs sit inside the tube's end radii. The front one runs from 0.3462 to 0.347,
        // just ahead of the tube end at 0.346; the rear one runs from -0.079 to -0.0782, just
        // behind the tube start at -0.078. The scope axis at 0.128 is the default Sight value.
        b.Lathe(Mat.Metal, Lens, 0.128f, 0, 16, 0.3462f, 0.0215f, 0.347f, 0.0215f);
        b.Lathe(Mat.Metal, Lens, 0.128f, 0, 16, -0.079f, 0.0185f, -0.0782f, 0.0185f);
        // The eyecup's radius of 0.0222 stands 0.0012 over the tube's rear 0.021.
        b.Lathe(Mat.Matte, Rubber, 0.128f, 0, 20, -0.074f, 0.0222f, -0.06f, 0.0222f);
        // Turrets.
        b.Box(Mat.Matte, Poly, 0.106f, 0.152f, 0.022f, 0.02f, 0.022f, 0, 0.005f, 0);
        // The top turret spans y 0.142 to 0.162, on the tube top at 0.1415. This side turret,
        // centred at x 0.024, reaches from 0.015 to 0.033, outside the tube radius of 0.0135.
        b.Box(Mat.Matte, Poly, 0.106f, 0.128f, 0.022f, 0.022f, 0.018f, 0, 0.005f, 0.024f);
        // Scope rings and their bases.
        foreach (float u in new[] { 0.018f, 0.196f })
        {
            // The rings sit on the tube's two thin 0.0135 sections, at u 0.018 and 0.196. They
            // span y 0.1 to 0.146, around the tube's 0.1145 to 0.1415.
            b.Box(Mat.Metal, Blued, u, 0.123f, 0.016f, 0.046f, 0.0335f, 0, 0.005f, 0);
            b.Box(Mat.Metal, Blued, u, 0.085f, 0.03f, 0.012f, 0.02f, 0, 0.002f, 0);
        }

        // Sling swivels.
        b.Box(Mat.Metal, Steel, 0.43f, 0.022f, 0.012f, 0.01f, 0.01f, 0, 0.003f, 0);
        // The rear swivel hangs under the stock's lower edge, at the same u as the Wolfram's.
        b.Box(Mat.Metal, Steel, -0.3f, -0.064f, 0.012f, 0.01f, 0.01f, 0, 0.003f, 0);
    }
}
