// Stand-in for Godot's engine API (stubs/GodotSharp): RandomNumberGenerator (seeded PCG32) and Rid.
using System;
using System.Threading;

namespace Godot;

/// <summary>Deterministic for a given Seed: a PCG32 (XSH-RR) generator.</summary>
public partial class RandomNumberGenerator : RefCounted
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong Increment = (1442695040888963407UL << 1) | 1UL;
    private ulong _seed, _state;

    public RandomNumberGenerator() => Seed = 0x5EED_0F_C0FFEEUL;

    /// <summary>The engine's global generator (GD.Randf and friends), seeded from the clock at start.</summary>
    internal static RandomNumberGenerator Global { get; } = new() { Seed = (ulong)DateTime.UtcNow.Ticks };

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            Next();
            _state += value;
            Next();
        }
    }

    private uint Next()
    {
        ulong old = _state;
        _state = old * Multiplier + Increment;
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rot = (int)(old >> 59);
        return (xorShifted >> rot) | (xorShifted << (-rot & 31));
    }

    /// <summary>Uniform over the full 32-bit range.</summary>
    internal uint Randi() => Next();

    /// <summary>Uniform in [0, 1].</summary>
    public float Randf() => Next() / (float)uint.MaxValue;

    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    internal double RandRange(double from, double to) => from + Next() / (double)uint.MaxValue * (to - from);
}

/// <summary>Opaque handle of a server-side object.</summary>
public readonly struct Rid : IEquatable<Rid>
{
    private static long _last;
    internal readonly ulong Id;

    internal Rid(ulong id) => Id = id;

    /// <summary>A fresh, never-before-used id (0 stays the invalid RID).</summary>
    internal static Rid Allocate() => new((ulong)Interlocked.Increment(ref _last));

    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"RID({Id})";
}
