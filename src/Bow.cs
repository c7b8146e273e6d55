/*
 * Holds fixed tables of per-element bow looks and bow definitions, each looked up by a linear scan
 * that returns null when nothing matches. BowDef turns the time a shot is held into two clamped
 * fractions: a draw fraction for posing the string and a power fraction that stays zero until
 * MinDraw has passed. Power then blends speed and damage between their minimum and maximum values.
 * AsGun wraps that damage as a single-round gun definition.
 */
using Godot;

namespace ZaltaNia;

/// <summary>The element written into the limbs. It changes nothing of how the bow performs and everything of how it looks and what it smokes.</summary>
public sealed class BowLook
{
    public BowElement Element;
    public string Name = "";
    public Color Metal, Limb, LimbTip;
    public Color Glow, Gem;
    /// <summary>0 nock-tips, 1 arcing forks, 2 curled points.</summary>
    public int Tip;
    public bool Wraps;
    public Vector3 MoteGravity;
    public float MoteSpeed = 0.1f, MoteLife = 1f;
    /// <summary>How many specks smoke off it.</summary>
    public int Motes = 26;

    /// <summary>
    /// Returns the first entry whose Element matches, or null if there is none, so callers must
    /// handle a missing element.
    /// </summary>
    public static BowLook Of(BowElement e)
    {
        foreach (var c in All) if (c.Element == e) return c;
        return null;
    }

    public static readonly BowLook[] All =
    {
        new()
        {
            Element = BowElement.Fire, Name = "fire",
            Metal = new Color(0.62f, 0.46f, 0.20f), Limb = new Color(0.12f, 0.09f, 0.08f), LimbTip = new Color(0.24f, 0.13f, 0.09f),
            Glow = new Color(1.0f, 0.36f, 0.04f), Gem = new Color(1.0f, 0.50f, 0.07f),
            Tip = 0, MoteGravity = new Vector3(0f, 0.55f, 0f), MoteSpeed = 0.10f, MoteLife = 0.8f, Motes = 30,
        },
        new()
        {
            Element = BowElement.Ice, Name = "ice",
            Metal = new Color(0.66f, 0.70f, 0.76f), Limb = new Color(0.6f, 0.79f, 0.92f), LimbTip = new Color(0.84f, 0.94f, 1.0f),
            Glow = new Color(0.42f, 0.84f, 1.0f), Gem = new Color(0.30f, 0.90f, 1.0f),
            Tip = 0, MoteGravity = new Vector3(0f, -0.22f, 0f), MoteSpeed = 0.05f, MoteLife = 1.5f, Motes = 22,
        },
        new()
        {
            Element = BowElement.Electric, Name = "electric",
            Metal = new Color(0.44f, 0.40f, 0.31f), Limb = new Color(0.36f, 0.38f, 0.42f), LimbTip = new Color(0.50f, 0.52f, 0.56f),
            Glow = new Color(1.0f, 0.90f, 0.28f), Gem = new Color(1.0f, 0.95f, 0.45f),
            Tip = 1, Wraps = true, MoteGravity = Vector3.Zero, MoteSpeed = 0.75f, MoteLife = 0.22f, Motes = 34,
        },
        new()
        {
            Element = BowElement.Magic, Name = "magic",
            Metal = new Color(0.72f, 0.57f, 0.27f), Limb = new Color(0.28f, 0.17f, 0.13f), LimbTip = new Color(0.36f, 0.20f, 0.40f),
            Glow = new Color(0.66f, 0.26f, 1.0f), Gem = new Color(0.78f, 0.38f, 1.0f),
            Tip = 2, MoteGravity = new Vector3(0f, 0.07f, 0f), MoteSpeed = 0.06f, MoteLife = 1.7f, Motes = 24,
        },
    };
}

/// <summary>
/// A bow's numbers: how a held draw turns into power, speed and damage, how the arrow flies, and where the bow and hands sit in view.
/// </summary>
public sealed class BowDef
{
    public ItemId Id;
    public string Name = "";
    /// <summary>
    /// Measured in the same units as the held time passed to DrawOf and PowerOf, and shared by
    /// both. It should stay above MinDraw, or every draw jumps straight to full power.
    /// </summary>
    public float DrawTime = 0.9f;
    /// <summary>A blink of a draw is still a shot, just not a hard one.</summary>
    public float MinDraw = 0.25f;
    public float ArrowLength = 0.74f;
    /// <summary>
    /// These pairs are the values reached at power 0 and power 1 by Speed and Damage.
    /// </summary>
    public float SpeedMin = 28f, SpeedMax = 62f;
    public float DamageMin = 22f, DamageMax = 70f;
    public float HeadMult = 2f;
    /// <summary>The arrow falls in flight, and it is what makes holding the point above the head do anything at all.</summary>
    public float Gravity = 11f;
    public float Cooldown = 0.45f;
    public float MaxFlight = 7f, StickTime = 20f;
    public float AimFov = 62f;

    public float Limb = 0.68f;
    public float Riser = 0.09f;
    public float Brace = 0.145f;
    public float Pull = 0.46f;
    public float Bend = 0.2f;
    public float NockY = 0.032f;

    public Vector3 ViewHip = new(0.12f, -0.26f, -0.52f);
    public Vector3 ViewHipTurn = new(0.05f, 0.1f, -0.62f);
    public Vector3 ViewDrawn = new(0.095f, -0.125f, -0.74f);
    public Vector3 ViewDrawnTurn = new(0f, 0f, -0.26f);

    public GunModels.HoldDef Grip = new()
    {
        C = new Vector3(0f, -0.005f, 0f), Axis = Vector3.Up, Palm = new Vector3(1f, 0f, -0.3f),
        R = 0.017f, Slant = 0.1f, ThumbAcross = 1f, ThumbFold = 1f,
    };
    public GunModels.HoldDef String = new()
    {
        C = new Vector3(0f, -0.012f, 0f), Axis = Vector3.Up, Palm = new Vector3(-1f, 0f, 0.25f),
        R = 0.004f, Slant = 0f, ThumbAcross = 0.4f, ThumbFold = 0.6f,
    };
    public float Blade = -1.15f;
    public Vector3 Anchor = new(0.085f, 0.15f, 0.07f);
    public Vector3 Low = new(0.02f, -0.3f, 0.36f);

    /// <summary>
    /// This is the fraction of a full draw, clamped to 0..1. With DrawTime 0.9, a hold of 0.45
    /// gives 0.5, and any hold past 0.9 stays at 1.
    /// </summary>
    public float DrawOf(float held) => Mathf.Clamp(held / DrawTime, 0f, 1f);

    /// <summary>
    /// Power starts at MinDraw and rises linearly to 1 at DrawTime. With the defaults, a hold of
    /// 0.575 gives (0.575 - 0.25) / 0.65 = 0.5. The Max keeps the divisor positive when DrawTime
    /// does not exceed MinDraw.
    /// </summary>
    public float PowerOf(float held) => Mathf.Clamp((held - MinDraw) / Mathf.Max(0.01f, DrawTime - MinDraw), 0f, 1f);

    /// <summary>
    /// Lerp does not clamp, so power should come from PowerOf. With the defaults, power 0.5 gives a
    /// speed of 45.
    /// </summary>
    public float Speed(float power) => Mathf.Lerp(SpeedMin, SpeedMax, power);

    public float Damage(float power) => Mathf.Lerp(DamageMin, DamageMax, power);

    /// <summary>
    /// The string point moves back along z from Brace at rest to Brace + Pull at full draw, which
    /// is 0.145 to 0.605 with the defaults.
    /// </summary>
    public Vector3 Nock(float draw) => new(0f, NockY, Brace + Pull * Mathf.Clamp(draw, 0f, 1f));

    /// <summary>
    /// Damage is rounded to a whole number, so power 0.5 gives 46. Mag 1 and Rpm 60 make it one
    /// arrow per shot.
    /// </summary>
    public GunDef AsGun(float power) => new()
    {
        Id = Id, Name = Name, Damage = Mathf.RoundToInt(Damage(power)), Rpm = 60, Mag = 1, HeadMult = HeadMult,
    };

    /// <summary>
    /// Same scan as BowLook.Of: it returns null for an id with no entry.
    /// </summary>
    public static BowDef Of(ItemId id)
    {
        foreach (var c in All) if (c.Id == id) return c;
        return null;
    }

    public static readonly BowDef[] All =
    {
        new() { Id = ItemId.Bow, Name = "Longbow" },
    };
}
