// Stand-in for Godot's engine API (stubs/GodotSharp): collision objects, static and character bodies (MoveAndSlide), kinematic collisions and Area3D overlaps.
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

public partial class CollisionObject3D : Node3D
{
    World3D? _world;
    internal Rid BodyRid = Rid.Allocate();

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    /// <summary>The shapes of this object's CollisionShape3D children, placed in the world.</summary>
    internal void AddShapes(List<PlacedShape> into)
    {
        Transform3D? body = null;
        foreach (var child in ChildList)
            if (child is CollisionShape3D { Shape: { } shape } cs)
            {
                body ??= GlobalTransform;
                into.Add(new PlacedShape(shape, cs.TopLevel ? cs.Transform : body.Value * cs.Transform, this, BodyRid));
            }
    }

    internal List<PlacedShape> Shapes()
    {
        var list = new List<PlacedShape>();
        AddShapes(list);
        return list;
    }

    internal World3D? World => _world;

    internal override void InternalEnterTree()
    {
        base.InternalEnterTree();
        _world = GetWorld3D();
        _world?.Objects.Add(this);
    }

    internal override void InternalExitTree()
    {
        _world?.Objects.Remove(this);
        _world = null;
        base.InternalExitTree();
    }

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _world = null;
        BodyRid = Rid.Allocate();
    }
}

public partial class PhysicsBody3D : CollisionObject3D
{
}

public partial class StaticBody3D : PhysicsBody3D
{
    public StaticBody3D() { }
}

public partial class KinematicCollision3D : RefCounted
{
    readonly GodotObject? _collider;
    readonly Rid _rid;
    readonly Vector3 _normal, _position;

    internal KinematicCollision3D(GodotObject? collider, Rid rid, Vector3 normal, Vector3 position)
        => (_collider, _rid, _normal, _position) = (collider, rid, normal, position);

    /// <summary>
    /// The collisionIndex argument is ignored and the one stored contact is returned. Godot's
    /// KinematicCollision3D can hold several collisions, picked by this index up to
    /// GetCollisionCount.
    /// </summary>
    public GodotObject GetCollider(int collisionIndex = 0) => _collider!;
    public Rid GetColliderRid(int collisionIndex = 0) => _rid;
    public Vector3 GetNormal(int collisionIndex = 0) => _normal;
    public Vector3 GetPosition(int collisionIndex = 0) => _position;
}

/// <summary>
/// Moves by Velocity * the physics step, then pushes its shapes out of the static bodies its mask
/// sees: floors (normals within FloorMaxAngle of up) stop the fall, everything else is a wall.
/// </summary>
public partial class CharacterBody3D : PhysicsBody3D
{
    const int MaxPasses = 6;
    double _step = 1.0 / 60.0;
    bool _onFloor, _onWall;
    List<KinematicCollision3D> _collisions = new();

    public Vector3 Velocity { get; set; }
    public float FloorMaxAngle { get; set; } = MathF.PI / 4;
    public float FloorSnapLength { get; set; } = 0.1f;

    public bool IsOnFloor() => _onFloor;
    public bool IsOnWall() => _onWall;
    public int GetSlideCollisionCount() => _collisions.Count;

    public KinematicCollision3D GetSlideCollision(int slideIdx)
    {
        if (slideIdx < 0 || slideIdx >= _collisions.Count) { GD.PushError("GetSlideCollision: index out of range"); return null!; }
        return _collisions[slideIdx];
    }

    internal override void InternalPhysicsProcess(double delta)
    {
        base.InternalPhysicsProcess(delta);
        if (delta > 0) _step = delta;
    }

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _collisions = new();
    }

    /// <summary>The body's own shapes as balls (centre offset from the body origin, radius), world space.</summary>
    List<(Vector3 Offset, float Radius)> Balls(Vector3 origin)
    {
        var balls = new List<(Vector3, float)>();
        foreach (var c in Shapes())
        {
            var scale = Node3DMath.MaxScale(c.Xf.Basis);
            // The body's shapes are reduced to balls: a box to half its smallest side and a
            // cylinder to its radius, each scaled by the largest basis scale. Any other shape, a
            // capsule included, gives zero and is dropped, so a body with none of these shapes
            // moves through everything. Godot tests the real shapes instead.
            float r = c.Shape switch
            {
                SphereShape3D s => s.Radius,
                CylinderShape3D cy => cy.Radius,
                BoxShape3D b => MathF.Min(b.Size.X, MathF.Min(b.Size.Y, b.Size.Z)) / 2,
                _ => 0,
            } * scale;
            if (r > 0) balls.Add((c.Xf.Origin - origin, r));
        }
        return balls;
    }

    public bool MoveAndSlide()
    {
        bool wasOnFloor = _onFloor;
        _onFloor = _onWall = false;
        _collisions.Clear();
        var world = World;
        var start = GlobalPosition;
        var v = Velocity;
        var pos = start + v * (float)_step;
        float floorCos = MathF.Cos(FloorMaxAngle) - 0.01f;
        if (world != null && Balls(start) is { Count: > 0 } balls)
        {
            // Only shapes within reach of this move take part in the passes below.
            float reach = FloorSnapLength + 0.5f;
            foreach (var (offset, radius) in balls) reach = MathF.Max(reach, offset.Length() + radius + FloorSnapLength + 0.5f);
            var colliders = world.Colliders(CollisionMask, this)
                .FindAll(c => c.Reach == float.PositiveInfinity || c.Xf.Origin.DistanceTo(pos) <= c.Reach + reach);
            pos = Resolve(colliders, balls, pos, ref v, floorCos, record: true);
            // Floor snap: keep hugging the ground when walking off a small step or down a slope.
            if (!_onFloor && wasOnFloor && v.Y <= 0 && FloorSnapLength > 0)
            {
                var saveV = v;
                var snapped = pos + new Vector3(0, -FloorSnapLength, 0);
                bool savedWall = _onWall;
                snapped = Resolve(colliders, balls, snapped, ref saveV, floorCos, record: false);
                if (_onFloor && snapped.Y <= pos.Y + 1e-4f) pos = snapped;
                else (_onFloor, _onWall) = (false, savedWall);
            }
        }
        GlobalPosition = pos;
        Velocity = v;
        return _collisions.Count > 0;
    }

    Vector3 Resolve(List<PlacedShape> colliders, List<(Vector3 Offset, float Radius)> balls, Vector3 pos, ref Vector3 v, float floorCos, bool record)
    {
        for (int pass = 0; pass < MaxPasses; pass++)
        {
            Vector3 push = default, normal = default, point = default;
            PlacedShape hit = default;
            foreach (var (offset, radius) in balls)
            {
                var centre = pos + offset;
                foreach (var c in colliders)
                {
                    if (c.Reach < float.PositiveInfinity && c.Xf.Origin.DistanceSquaredTo(centre) > Sq(c.Reach + radius)) continue;
                    if (c.Shape.SphereContact(c.Xf, centre, radius) is not { } k) continue;
                    // Floors lift straight up (no sliding down a slope); walls push sideways only (as with
                    // Godot's FloorBlockOnWall), so walking into a steep slope never climbs it; ceilings push along their normal.
                    var n = k.Normal;
                    var flat = new Vector3(n.X, 0, n.Z);
                    Vector3 p;
                    if (n.Y >= floorCos) p = k.Push.X == 0 && k.Push.Z == 0 ? k.Push : new Vector3(0, k.Depth / n.Y, 0);
                    else if (n.Y > -floorCos && flat.Length() > 0.1f) { p = flat.Normalized() * (k.WallPush.Length() / flat.Length()); n = flat.Normalized(); }
                    else p = k.WallPush;
                    if (p.LengthSquared() > push.LengthSquared()) (push, normal, point, hit) = (p, n, k.Point, c);
                }
            }
            if (push.LengthSquared() < 1e-10f) break;
            pos += push;
            if (normal.Y >= floorCos)
            {
                _onFloor = true;
                if (v.Y < 0) v.Y = 0;
            }
            else
            {
                if (normal.Y > -floorCos) _onWall = true;
                float into = v.Dot(normal);
                if (into < 0) v -= normal * into;
            }
            if (record) _collisions.Add(new KinematicCollision3D(hit.Owner, hit.Rid, normal, point));
        }
        return pos;
    }

    static float Sq(float x) => x * x;
}

public partial class Area3D : CollisionObject3D
{
    public delegate void BodyEnteredEventHandler(Node3D body);
    public delegate void BodyExitedEventHandler(Node3D body);

    public event BodyEnteredEventHandler? BodyEntered;
    public event BodyExitedEventHandler? BodyExited;

    List<Node3D> _overlap = new();

    public Array<Node3D> GetOverlappingBodies()
    {
        var list = new Array<Node3D>();
        foreach (var b in _overlap) if (IsInstanceValid(b)) list.Add(b);
        return list;
    }

    /// <summary>Recomputes the bodies whose shapes overlap this area's, and raises the enter/exit events.</summary>
    internal override void InternalPhysicsProcess(double delta)
    {
        base.InternalPhysicsProcess(delta);
        if (World is not { } world) return;
        var now = new List<Node3D>();
        List<PlacedShape>? mine = null;
        foreach (var o in world.Objects)
        {
            // Only physics bodies are tracked here. Godot also reports overlapping areas through
            // AreaEntered and AreaExited, which this stub never raises.
            if (o is not PhysicsBody3D body || (o.CollisionLayer & CollisionMask) == 0 || o.IsFreed) continue;
            mine ??= Shapes();
            if (Touches(mine, body)) now.Add(body);
        }
        var before = _overlap;
        _overlap = now;
        foreach (var b in now)
            if (!before.Contains(b)) BodyEntered?.Invoke(b);
        foreach (var b in before)
            if (!now.Contains(b) && IsInstanceValid(b)) BodyExited?.Invoke(b);
    }

    static bool Touches(List<PlacedShape> mine, CollisionObject3D body)
    {
        foreach (var theirs in body.Shapes())
            foreach (var m in mine)
                if ((m.Reach == float.PositiveInfinity || theirs.Reach == float.PositiveInfinity
                        || m.Xf.Origin.DistanceSquaredTo(theirs.Xf.Origin) <= (m.Reach + theirs.Reach) * (m.Reach + theirs.Reach))
                    && m.Shape.Overlaps(m.Xf, theirs.Shape, theirs.Xf)) return true;
        return false;
    }

    internal override void InternalExitTree()
    {
        // Leaving the tree forgets the overlaps without raising events.
        _overlap = new();
        base.InternalExitTree();
    }

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _overlap = new();
        BodyEntered = null;
        BodyExited = null;
    }
}
