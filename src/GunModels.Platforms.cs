/*
 * Builds the two handgun bodies and the trigger guard that all five weapons share, by feeding
 * Builder prisms, boxes and lathed parts laid out in model (u, y) metres. Several heights and ends
 * here are the same numbers the anchor lookups return, such as sight tops, barrel axes and muzzle
 * ends. Moving a sight or barrel here therefore needs the matching lookup changed too.
 */
using Godot;

namespace ZaltaNia;

/// The two handguns, and the trigger guard every platform shares.
public static partial class GunModels
{
    // ---- Platforms -----------------------------------------------------------------

    // Model space: u runs forward along the barrel, y up, metres.

    /// Trigger guard: a bar under the trigger, a raked front post, and the trigger
    /// blade between them.
    private static void Guard(Builder b, Color col, float uBack, float uFront, float yLow, float thick = 0.011f)
    {
        // Bar: centred between the two u values and 0.004 longer than their gap. For the Wren
        // (0.026, 0.072, -0.032) it is 0.050 long, centred on u 0.049 at height -0.032.
        b.Box(Mat.Metal, col, (uBack + uFront) * 0.5f, yLow, uFront - uBack + 0.004f, 0.006f, thick, 0, 0.002f, 0);
        // Front post: yLow is negative, so -yLow + 0.008 is its height, centred about halfway
        // down. For the Wren it stands 0.040 high at y -0.013, raked -14 degrees.
        b.Box(Mat.Metal, col, uFront + 0.001f, yLow * 0.5f + 0.003f, 0.006f, -yLow + 0.008f, thick, -14f, 0.002f, 0);
        // Trigger blade: 42 percent of the way from back to front, at 42 percent of the depth and
        // 72 percent of it tall. It is thinner than the guard and always Bright, whatever col is.
        b.Box(Mat.Metal, Bright, uBack + (uFront - uBack) * 0.42f, yLow * 0.42f, 0.0045f, -yLow * 0.72f,
            thick * 0.55f, 16f, 0.0012f, 0);
    }

    private static void Wren(Builder b)
    {
        // Slide.
        b.Prism(Mat.Metal, Blued, 0.028f, 0.0045f, 0,
            -0.03f, 0.03f, 0.172f, 0.03f, 0.176f, 0.034f, 0.176f, 0.058f,
            0.169f, 0.063f, -0.025f, 0.063f, -0.03f, 0.057f);
        // Slide serrations.
        for (int i = 0; i < 6; i++)
            b.Box(Mat.Metal, Dark, -0.022f + i * 0.0052f, 0.046f, 0.0024f, 0.026f, 0.0292f, -8f, 0.0004f, 0);
        b.Box(Mat.Metal, Dark, 0.086f, 0.0565f, 0.036f, 0.009f, 0.029f, 0, 0.0006f, 0.0002f);
        b.Box(Mat.Metal, Bright, 0.086f, 0.0595f, 0.030f, 0.004f, 0.018f, 0, 0.0006f, 0.004f);

        // Polymer frame with its grip.
        b.Prism(Mat.Matte, Poly, 0.026f, 0.004f, 0,
            -0.034f, 0.030f, 0.17f, 0.030f, 0.17f, 0.015f, 0.152f, 0.01f, 0.078f, 0.01f, 0.072f, 0.002f,
            0.024f, 0.002f, 0.006f, -0.080f, -0.043f, -0.090f, -0.047f, -0.083f, -0.030f, -0.012f,
            -0.041f, 0.012f, -0.041f, 0.024f);
        // Rubber backstrap.
        b.Prism(Mat.Matte, Rubber, 0.0288f, 0.0025f, 0,
            0.013f, -0.014f, 0f, -0.072f, -0.034f, -0.079f, -0.024f, -0.018f);

        // Grip texture.
        for (int i = 0; i < 5; i++)
            b.Box(Mat.Matte, Poly, -0.010f - i * 0.003f, -0.026f - i * 0.011f, 0.028f, 0.0022f, 0.0296f, -10f, 0.0004f, 0);

        // Magazine base.
        b.Box(Mat.Matte, Rubber, -0.019f, -0.0895f, 0.056f, 0.008f, 0.0275f, 11.5f, 0.002f, 0);

        // Controls.
        b.Box(Mat.Metal, Steel, 0.046f, 0.0255f, 0.030f, 0.0045f, 0.030f, 0, 0.0008f, 0);
        b.Box(Mat.Metal, Steel, -0.012f, 0.022f, 0.010f, 0.007f, 0.0305f, 0, 0.0015f, 0);

        b.Box(Mat.Matte, Poly, 0.118f, 0.0125f, 0.05f, 0.005f, 0.02f, 0, 0.001f, 0);

        // Barrel crown, bore and guide rod.
        b.Lathe(Mat.Metal, Bright, 0.047f, 0, 14, 0.17f, 0.0078f, 0.18f, 0.0078f);
        // The bore is a black disc 0.0011 deep whose front face stands 0.0006 ahead of the crown
        // end at 0.18, the Muzzle value, so it shows in front of the crown's cap.
        b.Lathe(Mat.Matte, Black, 0.047f, 0, 12, 0.1795f, 0.0046f, 0.1806f, 0.0046f);
        b.Rod(Mat.Metal, Steel, 0.168f, 0.1775f, 0.0365f, 0.0038f, 0, 14);
        // With these arguments the blade is 0.023 tall, as traced in Guard.
        Guard(b, Poly, 0.026f, 0.072f, -0.032f, 0.012f);
        // Rear sight: two posts and the notch base.
        foreach (float z in new[] { -0.0065f, 0.0065f })
            b.Box(Mat.Metal, Dark, -0.018f, 0.0665f, 0.01f, 0.008f, 0.0055f, 0, 0.001f, z);
        // The posts at x ±0.0065 are 0.0055 thick, leaving a 0.0075 notch. Their tops at 0.0705
        // meet the front sight's top and the Sight value for this gun.
        b.Box(Mat.Metal, Dark, -0.018f, 0.064f, 0.01f, 0.003f, 0.019f, 0, 0.0008f, 0);
        // Front sight and its dot.
        b.Box(Mat.Metal, Dark, 0.163f, 0.0665f, 0.007f, 0.008f, 0.0036f, 0, 0.0008f, 0);
        // Bevel 0 skips Prism's bevel faces. The dot spans u 0.1594 to 0.16, on the rear face of
        // the front sight at 0.1595.
        b.Box(Mat.Matte, new Color(0.90f, 0.9f, 0.85f), 0.1597f, 0.068f, 0.0006f, 0.003f, 0.0024f, 0, 0, 0);
        // Hammer.
        b.Prism(Mat.Metal, Dark, 0.008f, 0.0015f, 0,
            -0.03f, 0.04f, -0.04f, 0.046f, -0.042f, 0.058f, -0.034f, 0.06f, -0.029f, 0.052f);
    }

    private static void Deadwood(Builder b)
    {
        // Frame.
        b.Prism(Mat.Metal, Steel, 0.020f, 0.0035f, 0,
            -0.032f, -0.002f, -0.004f, -0.002f, -0.004f, 0.085f, -0.020f, 0.085f,
            -0.034f, 0.062f, -0.040f, 0.022f);

        b.Box(Mat.Metal, Steel, 0.046f, 0.0795f, 0.104f, 0.011f, 0.018f, 0, 0.003f, 0);
        b.Box(Mat.Metal, Steel, 0.046f, 0.006f, 0.104f, 0.016f, 0.018f, 0, 0.003f, 0);
        b.Box(Mat.Metal, Steel, 0.094f, 0.044f, 0.014f, 0.082f, 0.020f, 0, 0.003f, 0);

        // Cylinder, with six chambers around it.
        b.Lathe(Mat.Metal, Blued, 0.044f, 0, 24,
            0, 0.0245f, 0.004f, 0.0262f, 0.08f, 0.0262f, 0.086f, 0.024f);
        // Six chambers set 0.0232 off the cylinder axis at 30, 90 and on up to 330 degrees. i = 1
        // lands at 90 degrees, straight above the axis at height 0.0672. Each is lathed about its
        // own axis by passing its height as y and its sideways offset as xc.
        for (int i = 0; i < 6; i++)
        {
            float a = (i + 0.5f) * Mathf.Tau / 6;
            // The profile starts at radius 0.0005 and opens to 0.0052 over 0.01 before running at
            // full width.
            b.Lathe(Mat.Metal, Dark, 0.044f + Mathf.Sin(a) * 0.0232f, Mathf.Cos(a) * 0.0232f, 8,
                0.03f, 0.0005f, 0.04f, 0.0052f, 0.084f, 0.0052f);
        }

        // Barrel: taper root to tip, crown, bore, under-lug.
        b.Lathe(Mat.Metal, Steel, 0.058f, 0, 18,
            0.098f, 0.0125f, 0.110f, 0.0108f, 0.284f, 0.0108f, 0.286f, 0.012f, 0.292f, 0.012f);
        // The bore disc's front face at 0.2926 stands 0.0006 ahead of the 0.292 muzzle.
        b.Lathe(Mat.Matte, Black, 0.058f, 0, 12, 0.2915f, 0.006f, 0.2926f, 0.006f);
        b.Prism(Mat.Metal, Steel, 0.014f, 0.003f, 0,
            0.100f, 0.024f, 0.266f, 0.024f, 0.280f, 0.036f, 0.280f, 0.050f, 0.100f, 0.050f);

        // Top rib.
        b.Box(Mat.Metal, Blued, 0.192f, 0.0705f, 0.176f, 0.006f, 0.0085f, 0, 0.0015f, 0);
        // Front sight.
        b.Prism(Mat.Metal, Blued, 0.0042f, 0.0006f, 0,
            0.258f, 0.0725f, 0.288f, 0.0725f, 0.284f, 0.0905f, 0.277f, 0.0905f);
        // Rear sight.
        foreach (float z in new[] { -0.0055f, 0.0055f })
            b.Box(Mat.Metal, Dark, -0.008f, 0.0875f, 0.012f, 0.008f, 0.005f, 0, 0.001f, z);
        b.Box(Mat.Metal, Dark, -0.008f, 0.0855f, 0.012f, 0.003f, 0.016f, 0, 0.0008f, 0);
        // Hammer.
        b.Prism(Mat.Metal, Dark, 0.0085f, 0.0018f, 0,
            -0.022f, 0.07f, -0.013f, 0.075f, -0.03f, 0.103f, -0.041f, 0.1f, -0.035f, 0.086f);

        // Walnut grip and its butt cap.
        b.Prism(Mat.Wood, Walnut, 0.032f, 0.008f, 0,
            -0.006f, -0.002f, -0.001f, -0.030f, -0.020f, -0.086f, -0.027f, -0.118f,
            -0.074f, -0.125f, -0.081f, -0.110f, -0.061f, -0.060f, -0.045f, -0.010f,
            -0.041f, 0.018f, -0.030f, 0.020f);
        // The butt cap is tilted 8.5 degrees under the grip's lowest edge, near y -0.125.
        b.Box(Mat.Metal, Steel, -0.051f, -0.1245f, 0.050f, 0.006f, 0.0255f, 8.5f, 0.002f, 0);
        b.Box(Mat.Metal, Bright, -0.036f, -0.05f, 0.007f, 0.007f, 0.0335f, 0, 0.0025f, 0);

        // The guard here is 0.052 long and thinner, at 0.01, than on the other guns.
        Guard(b, Steel, 0.004f, 0.056f, -0.032f, 0.01f);
        b.Box(Mat.Metal, Dark, 0.06f, 0.04f, 0.022f, 0.008f, 0.0215f, 0, 0.002f, 0.0006f);
    }
}
