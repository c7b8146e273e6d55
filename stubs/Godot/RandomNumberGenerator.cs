// Stand-in for the Godot engine: RandomNumberGenerator, a PCG32 generator (O'Neill's published
// algorithm); the same Seed always gives the same sequence. A new one starts from a random seed.
using System;

namespace Godot;

public partial class RandomNumberGenerator : RefCounted
{
    private const ulong Inc = 1442695040888963407;
    private ulong _seed, _state;

    public RandomNumberGenerator() { Randomize(); }

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            Randi();
            _state += value;
            Randi();
        }
    }

    public void Randomize() => Seed = (ulong)Random.Shared.NextInt64() ^ (ulong)DateTime.UtcNow.Ticks;

    public uint Randi()
    {
        ulong old = _state;
        _state = old * 6364136223846793005 + Inc;
        uint x = (uint)(((old >> 18) ^ old) >> 27);
        int rot = (int)(old >> 59);
        return (x >> rot) | (x << (-rot & 31));
    }

    public float Randf() => (float)(Randi() / 4294967295.0);
    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    // Inclusive at both ends; unbiased.
    public int RandiRange(int from, int to)
    {
        if (from > to)
            (from, to) = (to, from);
        ulong bound = (ulong)((long)to - from + 1);
        if (bound > uint.MaxValue)
            return (int)(from + (long)Randi());
        uint b = (uint)bound, min = (uint)(-b % b);
        uint r;
        do r = Randi(); while (r < min);
        return (int)(from + (long)(r % b));
    }
}
