/*
 * Holds a character's look as fourteen small numbers, turns it into a byte array or
 * comma-separated text and back, and rolls random looks. ToBytes fixes the field order, and
 * FromBytes reads that same order. FromBytes falls back to Default when the input is too short,
 * wraps list indices with modulo and caps sliders at 10. Parse fills a buffer with Default's
 * bytes, overwrites each number that parses, then hands the buffer to FromBytes so text gets the
 * same limits. The static arrays are the option lists whose lengths bound each index.
 */
using Godot;
using System.Linq;

namespace ZaltaNia;

/// <summary>
/// A character's looks. Every value is an index into the option arrays below,
/// so the same numbers always give the same head shape, skin, beard and so on.
/// </summary>
public struct Appearance
{
    /// <summary>
    /// FromBytes wraps this against PersonIds' length, so a stored 13 becomes 3.
    /// </summary>
    public byte Body;
    public byte Skin;
    public byte Hair;
    public byte HairColour;
    public byte Eyes;
    public byte Brows;
    public byte Beard;
    /// <summary>
    /// Shirt and Pants both index ClothColours when loaded.
    /// </summary>
    public byte Shirt;
    public byte Pants;
    /// <summary>An index into CapeNames.</summary>
    public byte Cape;

    /// <summary>The sculpt knobs, each 0..10. Five is the middle.</summary>
    public byte Jaw, Nose, Height, Build;

    /// <summary>How many bytes a save of the player carries.</summary>
    const int Count = 14;

    /// <summary>The player's starting face.</summary>
    public static Appearance Default => new()
    {
        Skin = 1, Hair = 0, HairColour = 1, Eyes = 0, Shirt = 2, Pants = 5, Cape = 0,
        Jaw = 5, Nose = 5, Height = 5, Build = 5,
    };

    /// <summary>What the save stores. Fourteen numbers, in this order, forever.</summary>
    public byte[] ToBytes() => new[]
    {
        Body, Skin, Hair, HairColour, Eyes, Brows, Beard, Shirt, Pants, Cape,
        Jaw, Nose, Height, Build
    };

    /// <summary>
    /// Reads only the first fourteen bytes; anything after them is ignored.
    /// </summary>
    public static Appearance FromBytes(System.ReadOnlySpan<byte> b)
    {
        var a = Default;
        // Any span shorter than fourteen bytes, including an empty one, gives Default unchanged
        // rather than a partial mix.
        if (b.Length < Count) return a;
        // An index past the end of a list wraps round to one we still have,
        // rather than reading past the end of the list.
        a.Body = (byte)(b[0] % PersonIds.Length);
        // With six tones, a stored 8 becomes 8 % 6 = 2, which is Tan.
        a.Skin = (byte)(b[1] % SkinTones.Length);
        a.Hair = (byte)(b[2] % HairNames.Length);
        a.HairColour = (byte)(b[3] % HairColours.Length);
        a.Eyes = (byte)(b[4] % EyeColours.Length);
        a.Brows = (byte)(b[5] % BrowNames.Length);
        a.Beard = (byte)(b[6] % BeardNames.Length);
        a.Shirt = (byte)(b[7] % ClothColours.Length);
        a.Pants = (byte)(b[8] % ClothColours.Length);
        a.Cape = (byte)(b[9] % CapeNames.Length);
        // Sliders are capped rather than wrapped, so a stored 200 becomes 10.
        a.Jaw = System.Math.Min(b[10], (byte)10);
        a.Nose = System.Math.Min(b[11], (byte)10);
        a.Height = System.Math.Min(b[12], (byte)10);
        a.Build = System.Math.Min(b[13], (byte)10);
        return a;
    }

    /// <summary>
    /// Uses the ToBytes order, so Parse(ToString()) gives back any look that FromBytes would keep
    /// as it is.
    /// </summary>
    public override string ToString() => string.Join(",", ToBytes());
    public static Appearance Parse(string s)
    {
        // Null or empty text gives Default.
        if (string.IsNullOrEmpty(s)) return Default;
        var parts = s.Split(',');
        var b = new byte[Count];
        // A face saved with fewer numbers keeps the default values for the rest.
        ToDefault(b);
        // Parts past the fourteenth are ignored.
        for (int i = 0; i < Count && i < parts.Length; i++)
            if (byte.TryParse(parts[i], out var v)) b[i] = v;
        // Passing the buffer through FromBytes puts parsed text under the same wrapping and
        // capping as saved bytes.
        return FromBytes(b);
    }

    /// <summary>
    /// Copies Default's fourteen bytes into the start of b, so b must hold at least fourteen.
    /// </summary>
    static void ToDefault(byte[] b) => Default.ToBytes().CopyTo(b, 0);

    /// <summary>
    /// A stranger's face, rolled at random.
    /// </summary>
    public static Appearance Random(RandomNumberGenerator r)
    {
        // Cape is never rolled, so every stranger keeps Default's cape value of 0.
        var a = Default;
        a.Body = (byte)r.RandiRange(0, Wizard.ChinNames.Length - 1);
        a.Skin = (byte)r.RandiRange(0, SkinTones.Length - 1);
        a.Hair = (byte)r.RandiRange(0, HairNames.Length - 1);
        a.HairColour = (byte)r.RandiRange(0, HairColours.Length - 1);
        a.Eyes = (byte)r.RandiRange(0, EyeColours.Length - 1);
        a.Brows = (byte)r.RandiRange(0, BrowNames.Length - 1);
        // Only 30% of strangers get a beard, chosen from indices 1 to 4 so that branch never gives
        // None; everyone else gets 0.
        a.Beard = (byte)(r.Randf() < 0.3f ? r.RandiRange(1, BeardNames.Length - 1) : 0);
        a.Shirt = (byte)r.RandiRange(0, Wizard.RobeNames.Length - 1);
        a.Pants = (byte)r.RandiRange(0, ClothColours.Length - 1);
        // RandiRange includes both ends, so strangers' jaw and nose fall in 2..8 and their height
        // and build in 3..7, away from the slider extremes.
        a.Jaw = (byte)r.RandiRange(2, 8);
        a.Nose = (byte)r.RandiRange(2, 8);
        a.Height = (byte)r.RandiRange(3, 7);
        a.Build = (byte)r.RandiRange(3, 7);
        return a;
    }

    // Skin tones from fair through browns to deep brown.
    public static readonly Color[] SkinTones =
    {
        new(0.98f, 0.84f, 0.74f), new(0.93f, 0.74f, 0.60f), new(0.82f, 0.61f, 0.45f),
        new(0.66f, 0.46f, 0.32f), new(0.47f, 0.31f, 0.21f), new(0.31f, 0.20f, 0.14f),
    };
    /// <summary>
    /// Matches SkinTones by index, so a name and its colour share a position.
    /// </summary>
    public static readonly string[] SkinNames = { "Fair", "Light", "Tan", "Brown", "Dark", "Deep" };

    /// <summary>
    /// The hair cuts.
    /// </summary>
    public static readonly string[] HairNames =
    {
        "Short", "Buzz cut", "Swept back", "Long", "Mohawk", "Bald", "Ponytail"
    };

    /// <summary>Black, dark brown, brown, blond, ginger, grey, white.</summary>
    public static readonly Color[] HairColours =
    {
        new(0.10f, 0.08f, 0.07f), new(0.26f, 0.16f, 0.09f), new(0.45f, 0.29f, 0.14f),
        new(0.78f, 0.62f, 0.34f), new(0.62f, 0.22f, 0.10f), new(0.62f, 0.62f, 0.64f),
        new(0.90f, 0.90f, 0.88f),
    };

    /// <summary>
    /// Matches HairColours entry for entry.
    /// </summary>
    public static readonly string[] HairColourNames =
        { "Black", "Dark brown", "Brown", "Blond", "Ginger", "Grey", "White" };

    public static readonly Color[] EyeColours =
    {
        new(0.30f, 0.19f, 0.10f), new(0.22f, 0.42f, 0.70f), new(0.24f, 0.50f, 0.28f),
        new(0.45f, 0.47f, 0.50f), new(0.50f, 0.36f, 0.14f),
    };
    /// <summary>
    /// Matches EyeColours by index.
    /// </summary>
    public static readonly string[] EyeNames = { "Brown", "Blue", "Green", "Grey", "Hazel" };

    public static readonly string[] BrowNames = { "Normal", "Thick", "Thin" };

    /// <summary>No beard, stubble, a moustache, a goatee or a full beard.</summary>
    public static readonly string[] BeardNames = { "None", "Stubble", "Moustache", "Goatee", "Full beard" };

    public static readonly Color[] ClothColours =
    {
        new(0.36f, 0.33f, 0.27f), new(0.22f, 0.26f, 0.20f), new(0.42f, 0.20f, 0.16f),
        new(0.18f, 0.24f, 0.36f), new(0.62f, 0.58f, 0.50f), new(0.14f, 0.14f, 0.15f),
        new(0.48f, 0.36f, 0.20f),
    };
    /// <summary>
    /// Names the ClothColours entries in the same order.
    /// </summary>
    public static readonly string[] ClothNames = { "Khaki", "Olive", "Rust", "Navy", "Linen", "Black", "Leather" };

    /// <summary>The capes. "None" is the empty one.</summary>
    public static readonly string[] CapeNames = { "Worn blue", "None" };

    public static readonly string[] BodyNames = { "Type A", "Type B" };

    /// <summary>
    /// The people, in the order the save remembers them.
    /// </summary>
    public static readonly string[] PersonIds = { "p01", "p02", "p03", "p04", "p05", "p06", "p07", "p08", "p09", "p10" };
    /// <summary>
    /// Matches PersonIds by index; PersonIds' ten entries set the range Body wraps to.
    /// </summary>
    public static readonly string[] PersonNames =
    {
        "Man 1", "Man 2", "Man 3", "Man 4", "Man 5", "Man 6", "Woman 1", "Woman 2", "Woman 3", "Woman 4"
    };
}
