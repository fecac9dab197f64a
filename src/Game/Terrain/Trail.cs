/*
 * Stores a named polyline trail with a width, a mountain flag and a settable junction index that
 * defaults to -1. Length sums the segment distances and gives 0 for fewer than two points.
 */
using System.Collections.Generic;
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>一段带顶点的小径：顶点 + 宽度 + 是否为山路。</summary>
public sealed class Trail
{
    public string Name { get; init; } = "";
    public List<Vector3> Points { get; } = new();
    public float Width { get; init; } = MountainDesign.TrailWidth;
    public int JunctionIndex { get; set; } = -1;
    public bool Mountain { get; init; }
    /// <summary>沿顶点的折线总长。</summary>
    public float Length
    {
        get { float l = 0; for (int i = 1; i < Points.Count; i++) l += Points[i - 1].DistanceTo(Points[i]); return l; }
    }
}
