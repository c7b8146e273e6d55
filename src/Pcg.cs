/*
 * Provides a small seeded random stream for generation and a stateless hash that mixes a seed with
 * two integers.
 */
using System;

namespace ZaltaNia;

/// <summary>Tiny PCG32 so generation is reproducible and cheap, independent of Godot.RandomNumberGenerator.</summary>
public struct Pcg
{
	/// <summary>
	/// Pcg is a struct, so copying it copies this state, and each copy then yields the same
	/// sequence.
	/// </summary>
	private ulong _state;

	public Pcg(ulong seed)
	{
		_state = 0UL;
		NextU();
		_state += seed;
		NextU();
	}

	public uint NextU()
	{
		ulong old = _state;
		_state = old * 6364136223846793005UL + 1442695040888963407UL;
		uint xs = (uint)(((old >> 18) ^ old) >> 27);
		int rot = (int)(old >> 59);
		// The output comes from the old state: its top 5 bits choose a rotation of the xorshifted
		// bits.
		return (xs >> rot) | (xs << ((-rot) & 31));
	}

	/// <summary>
	/// The top 24 bits are scaled by 2^-24, giving a value in [0, 1).
	/// </summary>
	public float NextF() => (NextU() >> 8) * (1.0f / 16777216f);
	public float Range(float a, float b) => a + (b - a) * NextF();
	/// <summary>
	/// The result lies in [a, b). If a equals b, the modulo divides by zero and throws.
	/// </summary>
	public int Range(int a, int b) => a + (int)(NextU() % (uint)(b - a));

	public static ulong Hash(long seed, int a, int b)
	{
		unchecked
		{
			ulong h = (ulong)seed * 0x9E3779B97F4A7C15UL;
			h ^= (uint)a * 0xC2B2AE3D27D4EB4FUL;
			h = (h << 31) | (h >> 33);
			h ^= (uint)b * 0x165667B19E3779F9UL;
			h *= 0x27D4EB2F165667C5UL;
			return h ^ (h >> 29);
		}
	}
}
