// Stand-in for Godot's engine API (stubs/GodotSharp): Node3D (local/global transforms, Euler YXZ rotation, look-at).
using System;

namespace Godot;

public partial class Node3D : Node
{
    Vector3 _position, _rotation, _scale = Vector3.One;
    Basis _basis = Basis.Identity; // kept equal to rotation * scale, so transforms cost no trigonometry
    bool _topLevel;

    public Node3D() { }

    public bool Visible { get; set; } = true;

    public bool TopLevel
    {
        get => _topLevel;
        set
        {
            if (_topLevel == value) return;
            if (!IsInsideTree()) { _topLevel = value; return; }
            // Inside the tree the node stays where it is when it becomes (or stops being) top level.
            var g = GlobalTransform;
            _topLevel = value;
            GlobalTransform = g;
        }
    }

    public Vector3 Position { get => _position; set => _position = value; }

    public Vector3 Rotation
    {
        get => _rotation;
        set { _rotation = value; _basis = Node3DMath.Compose(_rotation, _scale); }
    }

    public Vector3 Scale
    {
        get => _scale;
        set { _scale = value; _basis = Node3DMath.Compose(_rotation, _scale); }
    }

    public Vector3 RotationDegrees
    {
        get => _rotation * (180f / MathF.PI);
        set => Rotation = value * (MathF.PI / 180f);
    }

    public Basis Basis
    {
        get => _basis;
        set { _basis = value; (_rotation, _scale) = Node3DMath.Decompose(value); }
    }

    public Transform3D Transform
    {
        get => new Transform3D(_basis, _position);
        set { Basis = value.Basis; _position = value.Origin; }
    }

    /// <summary>The Node3D ancestor whose transform this node follows (null when top level or when a non-Node3D parent breaks the chain).</summary>
    Node3D? SpatialParent => !_topLevel && GetParent() is Node3D p ? p : null;

    public Transform3D GlobalTransform
    {
        get => SpatialParent is { } p ? p.GlobalTransform * Transform : Transform;
        set => Transform = SpatialParent is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => SpatialParent is { } p ? p.GlobalTransform * _position : _position;
        set => _position = SpatialParent is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;

    public void LookAt(Vector3 target, Vector3? up = null) => LookAtFromPosition(GlobalPosition, target, up);

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null)
    {
        var u = up ?? Vector3.Up;
        var dir = target - position;
        // Godot refuses (with an error) a target at the position or straight along the up vector.
        if (dir.LengthSquared() < 1e-10f || dir.Normalized().Cross(u.Normalized()).LengthSquared() < 1e-10f)
        {
            GD.PushError("Node3D.LookAt: target equals the position or is parallel to the up vector.");
            return;
        }
        var scale = _scale;
        GlobalTransform = new Transform3D(Basis.LookingAt(dir, u), position);
        Scale = scale;
    }

    public void RotateObjectLocal(Vector3 axis, float angle)
        => Basis = Basis * new Basis(axis.Normalized(), angle);

    public World3D? GetWorld3D() => World3D.Of(this);
}

/// <summary>Basis helpers that need only the public Math surface (columns read through basis * unit vector).</summary>
internal static class Node3DMath
{
    internal static Vector3 Col(Basis b, int i) => b * (i == 0 ? Vector3.Right : i == 1 ? Vector3.Up : Vector3.Back);

    internal static Basis Compose(Vector3 euler, Vector3 scale)
    {
        var r = Basis.FromEuler(euler);
        return new Basis(Col(r, 0) * scale.X, Col(r, 1) * scale.Y, Col(r, 2) * scale.Z);
    }

    internal static (Vector3 Euler, Vector3 Scale) Decompose(Basis b)
    {
        Vector3 c0 = Col(b, 0), c1 = Col(b, 1), c2 = Col(b, 2);
        float sign = c0.Cross(c1).Dot(c2) < 0 ? -1f : 1f;
        var s = new Vector3(c0.Length(), c1.Length(), c2.Length()) * sign;
        if (s.X != 0) c0 /= s.X;
        if (s.Y != 0) c1 /= s.Y;
        if (s.Z != 0) c2 /= s.Z;
        return (EulerYxz(c0, c1, c2), s);
    }

    /// <summary>Euler angles (order YXZ: R = Ry * Rx * Rz) of a rotation given by its columns.</summary>
    static Vector3 EulerYxz(Vector3 c0, Vector3 c1, Vector3 c2)
    {
        float m12 = c2.Y;
        if (m12 < 0.9999999f && m12 > -0.9999999f)
            return new Vector3(MathF.Asin(-m12), MathF.Atan2(c2.X, c2.Z), MathF.Atan2(c0.Y, c1.Y));
        return new Vector3(m12 < 0 ? MathF.PI / 2 : -MathF.PI / 2, MathF.Atan2(-c0.Z, c0.X), 0);
    }

    /// <summary>Largest axis scale of a basis, used to scale radii.</summary>
    internal static float MaxScale(Basis b) => MathF.Max(Col(b, 0).Length(), MathF.Max(Col(b, 1).Length(), Col(b, 2).Length()));
}
