// Stand-in for Godot's engine API (stubs/GodotSharp): Aabb, Rect2 and Rect2I.
using System;

namespace Godot;

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position;
    public Vector3 Size;

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    /// <summary>
    /// End is internal and read-only in this stub. Godot's Aabb exposes a public End that can also
    /// be set, which changes Size.
    /// </summary>
    internal readonly Vector3 End => Position + Size;

    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    /// <summary>The smallest box enclosing both boxes.</summary>
    public readonly Aabb Merge(Aabb with)
    {
        Vector3 a = End, b = with.End;
        var min = new Vector3(MathF.Min(Position.X, with.Position.X), MathF.Min(Position.Y, with.Position.Y), MathF.Min(Position.Z, with.Position.Z));
        var max = new Vector3(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
        return new Aabb(min, max - min);
    }

    public readonly bool Equals(Aabb other) => Position.Equals(other.Position) && Size.Equals(other.Size);
    public override readonly bool Equals(object? obj) => obj is Aabb a && Equals(a);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;

    public readonly bool Equals(Rect2 other) => Position.Equals(other.Position) && Size.Equals(other.Size);
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public readonly bool Equals(Rect2I other) => Position.Equals(other.Position) && Size.Equals(other.Size);
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
