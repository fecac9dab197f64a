// Stand-in for Godot's engine API (stubs/GodotSharp): World3D (one per viewport), PhysicsServer3D's static bodies, and the plain (never hitting) ray/shape queries.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot.Collections;

namespace Godot;

/// <summary>One collision shape placed in the world, with the body it belongs to.</summary>
internal readonly record struct PlacedShape(Shape3D Shape, Transform3D Xf, GodotObject? Owner, Rid Rid)
{
    /// <summary>Radius of a world-space ball around Xf.Origin holding the shape (infinity for height maps and face soups).</summary>
    public float Reach { get; } = Shape.BoundRadius * Node3DMath.MaxScale(Xf.Basis);
}

public partial class World3D : Resource
{
    static readonly ConditionalWeakTable<Viewport, World3D> Worlds = new();
    static readonly Dictionary<Rid, WeakReference<World3D>> BySpace = new();

    internal readonly List<CollisionObject3D> Objects = new();
    internal readonly List<PhysicsServer3D.Body> ServerBodies = new();

    internal World3D()
    {
        Space = Rid.Allocate();
        BySpace[Space] = new WeakReference<World3D>(this);
    }

    public Rid Space { get; }

    public PhysicsDirectSpaceState3D DirectSpaceState { get; } = new();

    /// <summary>The world a node draws into: its viewport's own world, else the nearest ancestor viewport's.</summary>
    internal static World3D? Of(Node node)
    {
        var vp = node.GetViewport();
        while (vp != null && !vp.OwnWorld3D && vp.GetParent() is Node parent && parent.GetViewport() is { } outer)
            vp = outer;
        return vp == null ? null : Worlds.GetValue(vp, _ => new World3D());
    }

    internal static World3D? OfSpace(Rid space) => BySpace.GetValueOrDefault(space) is { } w && w.TryGetTarget(out var world) ? world : null;

    /// <summary>Every shape of the physics bodies (not areas) on a layer in mask, skipping one object.</summary>
    internal List<PlacedShape> Colliders(uint mask, CollisionObject3D? skip)
    {
        var list = new List<PlacedShape>();
        foreach (var o in Objects)
            if (o != skip && o is PhysicsBody3D && (o.CollisionLayer & mask) != 0) o.AddShapes(list);
        foreach (var b in ServerBodies)
            if ((b.Layer & mask) != 0)
                list.AddRange(b.Shapes);
        return list;
    }
}

public partial class PhysicsDirectSpaceState3D : GodotObject
{
    internal PhysicsDirectSpaceState3D() { }

    /// <summary>Plain: rays never hit anything here (empty result).</summary>
    public Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters) => new Dictionary();

    /// <summary>Plain: shape queries never hit anything here (empty result).</summary>
    public Array<Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32) => new Array<Dictionary>();
}

public partial class PhysicsRayQueryParameters3D : RefCounted
{
    public PhysicsRayQueryParameters3D() { }

    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
}

public partial class PhysicsShapeQueryParameters3D : RefCounted
{
    public PhysicsShapeQueryParameters3D() { }

    public Resource? Shape { get; set; }
    public Transform3D Transform { get; set; } = Transform3D.Identity;
    public uint CollisionMask { get; set; } = uint.MaxValue;
}

public partial class RayCast3D : Node3D
{
    public RayCast3D() { }

    public Vector3 TargetPosition { get; set; } = new Vector3(0, -1, 0);
    public uint CollisionMask { get; set; } = 1;

    /// <summary>Plain: rays never hit anything here.</summary>
    public bool IsColliding() => false;

    public Vector3 GetCollisionPoint() => Vector3.Zero;

    public void ForceRaycastUpdate() { }
}

/// <summary>Static bodies made straight on the server (no nodes): shapes, layers and a space.</summary>
public static partial class PhysicsServer3D
{
    public enum BodyMode : long { Static = 0 }

    internal sealed class Body
    {
        public Rid Rid;
        public uint Layer = 1, Mask = 1;
        public World3D? Space;
        public readonly List<PlacedShape> Shapes = new();
    }

    static readonly Dictionary<Rid, Body> Bodies = new();
    static readonly Dictionary<Rid, Shape3D> ShapesByRid = new();

    public static Rid BodyCreate()
    {
        var b = new Body { Rid = Rid.Allocate() };
        Bodies[b.Rid] = b;
        return b.Rid;
    }

    public static Rid SphereShapeCreate() => AddShape(new SphereShape3D());

    public static Rid CylinderShapeCreate() => AddShape(new CylinderShape3D());

    static Rid AddShape(Shape3D shape)
    {
        var rid = Rid.Allocate();
        ShapesByRid[rid] = shape;
        return rid;
    }

    /// <summary>Sphere: the radius. Cylinder: a Dictionary with "radius" and "height".</summary>
    public static void ShapeSetData(Rid shape, Variant data)
    {
        var target = ShapesByRid.GetValueOrDefault(shape);
        switch (target)
        {
            case SphereShape3D s:
                s.Radius = (float)data.AsDouble();
                break;
            case CylinderShape3D c:
                var d = data.AsGodotDictionary();
                c.Radius = (float)d["radius"].AsDouble();
                c.Height = (float)d["height"].AsDouble();
                break;
        }
        // Shapes already on a body get their reach measured again.
        if (target == null) return;
        foreach (var b in Bodies.Values)
            for (int i = 0; i < b.Shapes.Count; i++)
                if (b.Shapes[i].Shape == target) b.Shapes[i] = new PlacedShape(target, b.Shapes[i].Xf, null, b.Rid);
    }

    public static void BodySetMode(Rid body, BodyMode mode) { }

    public static void BodySetSpace(Rid body, Rid space)
    {
        if (Bodies.GetValueOrDefault(body) is not { } b) return;
        b.Space?.ServerBodies.Remove(b);
        b.Space = World3D.OfSpace(space);
        b.Space?.ServerBodies.Add(b);
    }

    public static void BodySetCollisionLayer(Rid body, uint layer)
    {
        if (Bodies.GetValueOrDefault(body) is { } b) b.Layer = layer;
    }

    public static void BodySetCollisionMask(Rid body, uint mask)
    {
        if (Bodies.GetValueOrDefault(body) is { } b) b.Mask = mask;
    }

    public static void BodyAddShape(Rid body, Rid shape, Transform3D? transform = null, bool disabled = false)
    {
        if (disabled || Bodies.GetValueOrDefault(body) is not { } b || ShapesByRid.GetValueOrDefault(shape) is not { } s) return;
        b.Shapes.Add(new PlacedShape(s, transform ?? Transform3D.Identity, null, b.Rid));
    }

    public static void FreeRid(Rid rid)
    {
        if (Bodies.Remove(rid, out var b)) b.Space?.ServerBodies.Remove(b);
        else if (ShapesByRid.Remove(rid, out var s))
            foreach (var body in Bodies.Values) body.Shapes.RemoveAll(x => x.Shape == s);
    }
}
