// Stand-in for Godot's engine API (stubs/GodotSharp): Camera3D (projection values, current camera, screen rays and the view frustum; nothing is drawn).
using System;
using System.Runtime.CompilerServices;

namespace Godot;

public partial class Camera3D : Node3D
{
    public enum ProjectionType : long { Perspective = 0, Orthogonal = 1 }

    static readonly ConditionalWeakTable<Viewport, Camera3D> Current = new();

    public Camera3D() { }

    /// <summary>Vertical field of view in degrees (the height is kept, as Godot's default KeepAspect does).</summary>
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;
    /// <summary>Orthogonal: the view's height in world units.</summary>
    public float Size { get; set; } = 1f;
    public ProjectionType Projection { get; set; } = ProjectionType.Perspective;

    public void MakeCurrent()
    {
        if (GetViewport() is { } vp) Current.AddOrUpdate(vp, this);
    }

    /// <summary>The viewport's size in pixels (the window's default size when outside the tree).</summary>
    Vector2 ViewSize()
    {
        var s = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1152, 648);
        return new Vector2(MathF.Max(s.X, 1), MathF.Max(s.Y, 1));
    }

    /// <summary>Half extents of the view at distance 1 (perspective) or in world units (orthogonal), plus the screen point in -1..1.</summary>
    (float HalfW, float HalfH, float Nx, float Ny) Frame(Vector2 screenPoint)
    {
        var size = ViewSize();
        float aspect = size.X / size.Y;
        float halfH = Projection == ProjectionType.Orthogonal ? Size / 2 : MathF.Tan(Fov * MathF.PI / 360f);
        return (halfH * aspect, halfH, screenPoint.X / size.X * 2 - 1, 1 - screenPoint.Y / size.Y * 2);
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint)
    {
        var xf = GlobalTransform;
        if (Projection != ProjectionType.Orthogonal) return xf.Origin;
        var (hw, hh, nx, ny) = Frame(screenPoint);
        return xf * new Vector3(nx * hw, ny * hh, -Near);
    }

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var b = GlobalTransform.Basis;
        if (Projection == ProjectionType.Orthogonal) return (b * Vector3.Forward).Normalized();
        var (hw, hh, nx, ny) = Frame(screenPoint);
        return (b * new Vector3(nx * hw, ny * hh, -1)).Normalized();
    }

    public bool IsPositionInFrustum(Vector3 worldPoint)
    {
        var p = GlobalTransform.AffineInverse() * worldPoint;
        float depth = -p.Z;
        if (depth < Near || depth > Far) return false;
        var (hw, hh, _, _) = Frame(Vector2.Zero);
        float k = Projection == ProjectionType.Orthogonal ? 1f : depth;
        return MathF.Abs(p.X) <= hw * k && MathF.Abs(p.Y) <= hh * k;
    }
}
