/*
 * Packs Cx, Cz and Index into one long and unpacks it again.
 */
namespace ZaltaNia;

/// <summary>
/// Deterministic per node identity, packed into a long.
/// </summary>
public readonly record struct NodeKey(int Cx, int Cz, int Index)
{
	/// <summary>
	/// Each coordinate is offset by 32768 so that negatives pack as non-negative. For (0, -1, 5),
	/// 32768 lands at bit 40 and up, 32767 in bits 16–39, and 5 in the low 16 bits.
	/// </summary>
	public long Packed => ((long)(Cx + 32768) << 40) | ((long)(Cz + 32768) << 16) | (uint)Index;
	public static NodeKey Unpack(long v) => new((int)(v >> 40) - 32768, (int)((v >> 16) & 0xFFFFFF) - 32768, (int)(v & 0xFFFF));
}
