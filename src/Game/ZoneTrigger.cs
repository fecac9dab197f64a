using System;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Область, которая сообщает, когда поросёнок входит в неё или выходит из неё.
/// </summary>
public partial class ZoneTrigger : Area3D
{
    public override void _Ready()
    {
        // Clearing the layer means the area itself is never detected by others; the mask 2 limits
        // what it detects, and only PigController bodies raise Changed.
        CollisionLayer = 0;
        CollisionMask = Layers.Pig;
        // Size is read here, so it must be set at construction; later changes do not resize the
        // box.
        AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Size } });
        BodyEntered += b => { if (b is PigController p) Changed?.Invoke(p, true); };
        BodyExited += b => { if (b is PigController p) Changed?.Invoke(p, false); };
    }

    /// <summary>Поросёнок вошёл в область (true) или вышел из неё (false).</summary>
    public Action<PigController, bool>? Changed { get; set; }

    /// <summary>
    /// Must be set before the node enters the tree; _Ready builds the box from it once.
    /// </summary>
    public Vector3 Size { get; init; } = Vector3.One;
}
