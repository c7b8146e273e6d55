/*
 * Serializes one player's movement input to a NetWriter and rebuilds it from a NetReader, field by
 * field in the same order on both sides.
 */
using Godot;

namespace ZaltaNia;

public struct MoveInput
{
    public uint Tick;
    public float MoveX, MoveY;
    public float Yaw, Pitch;
    public MoveButtons Buttons;
    public byte Hotbar;

    public void Write(NetWriter w)
    {
        w.U32(Tick);
        // Axes in [-1, 1] are packed into a byte centred on 127.
        int packedX = Mathf.RoundToInt(MoveX * 127f) + 127;
        int packedY = Mathf.RoundToInt(MoveY * 127f) + 127;
        // The clamp keeps out-of-range axes within 0..254, so MoveX 1 packs to 254 and -1 packs to
        // 0.
        w.B((byte)Mathf.Clamp(packedX, 0, 254));
        w.B((byte)Mathf.Clamp(packedY, 0, 254));
        w.F(Yaw);
        w.F(Pitch);
        w.B((byte)Buttons);
        w.B(Hotbar);
    }

    public static MoveInput Read(NetReader r)
    {
        var input = new MoveInput { Tick = r.U32() };
        // Read must take the fields in exactly Write's order. Byte 254 decodes back to
        // (254-127)/127 = 1.
        input.MoveX = (r.B() - 127) / 127f;
        input.MoveY = (r.B() - 127) / 127f;
        input.Yaw = r.F();
        input.Pitch = r.F();
        input.Buttons = (MoveButtons)r.B();
        input.Hotbar = r.B();
        return input;
    }
}
