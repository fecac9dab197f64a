// Stand-in for Godot's engine API (stubs/GodotSharp): MultiMesh instance buffers, laid out as Godot lays them.
using System;

namespace Godot;

/// <summary>Per instance: 12 floats (a Transform3D as three rows: basis row then origin component) or 8 for
/// Transform2D, then 4 colour floats when UseColors.</summary>
public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform2D = 0, Transform3D = 1 }

    private float[] _buffer = Array.Empty<float>();
    private int _count;
    private bool _useColors;
    private TransformFormatEnum _format = TransformFormatEnum.Transform2D;

    public MultiMesh() { }

    public Mesh Mesh { get; set; }

    /// <summary>Format and colours can only change while there are no instances (as in Godot).</summary>
    public TransformFormatEnum TransformFormat
    {
        get => _format;
        set { if (_count > 0) GD.PushError("MultiMesh: set TransformFormat before InstanceCount"); else _format = value; }
    }

    public bool UseColors
    {
        get => _useColors;
        set { if (_count > 0) GD.PushError("MultiMesh: set UseColors before InstanceCount"); else _useColors = value; }
    }

    internal int Stride => (_format == TransformFormatEnum.Transform3D ? 12 : 8) + (_useColors ? 4 : 0);

    /// <summary>Changing the count drops the old data (the new buffer is all zeros).</summary>
    public int InstanceCount
    {
        get => _count;
        set
        {
            _count = Math.Max(0, value);
            _buffer = new float[_count * Stride];
        }
    }

    public float[] Buffer
    {
        get => (float[])_buffer.Clone();
        set
        {
            if (value == null || value.Length != _count * Stride)
            {
                GD.PushError($"MultiMesh.Buffer: expected {_count * Stride} floats, got {value?.Length ?? 0}");
                return;
            }
            _buffer = (float[])value.Clone();
        }
    }

    internal override void CopyBuffers() => _buffer = (float[])_buffer.Clone();

    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        if (instance < 0 || instance >= _count) { GD.PushError($"MultiMesh: instance {instance} out of range"); return; }
        int o = instance * Stride;
        Vector3 x = MeshMath.Col(transform.Basis, 0), y = MeshMath.Col(transform.Basis, 1), z = MeshMath.Col(transform.Basis, 2), p = transform.Origin;
        if (_format == TransformFormatEnum.Transform2D)
        {
            float[] r2 = { x.X, y.X, 0, p.X, x.Y, y.Y, 0, p.Y };
            r2.CopyTo(_buffer, o);
            return;
        }
        float[] r = { x.X, y.X, z.X, p.X, x.Y, y.Y, z.Y, p.Y, x.Z, y.Z, z.Z, p.Z };
        r.CopyTo(_buffer, o);
    }

    public void SetInstanceColor(int instance, Color color)
    {
        if (!_useColors) { GD.PushError("MultiMesh.SetInstanceColor: UseColors is off"); return; }
        if (instance < 0 || instance >= _count) { GD.PushError($"MultiMesh: instance {instance} out of range"); return; }
        int o = instance * Stride + (_format == TransformFormatEnum.Transform3D ? 12 : 8);
        _buffer[o] = color.R; _buffer[o + 1] = color.G; _buffer[o + 2] = color.B; _buffer[o + 3] = color.A;
    }
}
