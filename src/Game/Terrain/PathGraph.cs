/*
 * Turns every trail of a MountainDesign into one weighted, undirected graph and answers
 * nearest-vertex and shortest-path queries over it. The constructor copies each trail's points as
 * a run of consecutive vertices chained by edges and records each run in TrailRanges. It then adds
 * the links between trails and a separate summit vertex. A 6 m spatial hash filled by AddVertex
 * serves Nearest, and Distances and Path run Dijkstra with straight-line edge lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>
/// Walkable graph over all trails of <see cref="MountainDesign"/>. Each trail's
/// vertices form a contiguous range; branch, forest and summit links join them.
/// </summary>
public sealed class PathGraph
{
    private const float Cell = 6;
    public int TrailheadVertex { get; }
    public int SummitVertex { get; }
    public int YardVertex { get; }
    /// <summary>
    /// Maps a trail name to its (first vertex, vertex count); a repeated name would overwrite the
    /// earlier entry.
    /// </summary>
    public Dictionary<string, (int First, int Count)> TrailRanges { get; } = [];
    public readonly List<Vector3> Vertices = [];
    private readonly List<List<(int To, float Length)>> _adj = [];
    /// <summary>
    /// Vertex indices bucketed by floor(x/6) and floor(z/6); height is ignored.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _grid = [];

    public PathGraph(MountainDesign d)
    {
        foreach (var trail in d.AllTrails)
        {
            int first = Vertices.Count;
            for (int i = 0; i < trail.Points.Count; i++)
            {
                int v = AddVertex(trail.Points[i]);
                if (i > 0) Connect(v - 1, v);
            }
            TrailRanges[trail.Name] = (first, trail.Points.Count);
        }
        var (mainFirst, mainCount) = TrailRanges["main"];
        // A branch's first point is a copy of its main junction vertex, so this edge has zero
        // length.
        foreach (var b in d.Branches) Connect(TrailRanges[b.Name].First, mainFirst + b.JunctionIndex);
        var (forestFirst, forestCount) = TrailRanges["forest-main"];
        // The forest trail ends on Trailhead, the main trail's first point.
        Connect(forestFirst + forestCount - 1, mainFirst);
        foreach (var name in new[] { "forest-east", "forest-west" })
        {
            var (first, count) = TrailRanges[name];
            foreach (int v in new[] { first, first + count - 1 })
            {
                // Each end of a side trail is joined to the closest forest-main vertex only if
                // that vertex is within 4 m; otherwise that end is left unjoined.
                int attach = NearestInRange(Vertices[v], forestFirst, forestCount);
                if (Vertices[attach].DistanceTo(Vertices[v]) < 4) Connect(v, attach);
            }
        }
        // The summit vertex joins the graph only through main's final vertex.
        SummitVertex = AddVertex(d.SummitPoint);
        Connect(SummitVertex, mainFirst + mainCount - 1);
        TrailheadVertex = mainFirst;
        YardVertex = forestFirst;
    }

    private int AddVertex(Vector3 p)
    {
        Vertices.Add(p);
        _adj.Add([]);
        var key = ((int)Mathf.Floor(p.X / Cell), (int)Mathf.Floor(p.Z / Cell));
        if (!_grid.TryGetValue(key, out var cell)) _grid[key] = cell = [];
        cell.Add(Vertices.Count - 1);
        return Vertices.Count - 1;
    }

    /// <summary>
    /// Edges are undirected; connecting the same pair twice adds a parallel edge.
    /// </summary>
    private void Connect(int a, int b)
    {
        float length = Vertices[a].DistanceTo(Vertices[b]);
        _adj[a].Add((b, length));
        _adj[b].Add((a, length));
    }

    private int NearestInRange(Vector3 p, int first, int count)
    {
        int best = first;
        float bestD = float.MaxValue;
        for (int i = first; i < first + count; i++)
        {
            float d = Vertices[i].DistanceSquaredTo(p);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Scans the 5×5 cells around p, which covers everything within 12 m (two whole cells each
    /// way), matching the default maxDistance. Distance is measured in 3D, and the result is -1 if
    /// no vertex is strictly closer than maxDistance.
    /// </summary>
    public int Nearest(Vector3 p, float maxDistance = 12)
    {
        int cx = (int)Mathf.Floor(p.X / Cell), cz = (int)Mathf.Floor(p.Z / Cell);
        int best = -1;
        float bestD = maxDistance * maxDistance;
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                if (!_grid.TryGetValue((cx + dx, cz + dz), out var v)) continue;
                foreach (int i in v)
                {
                    float d = Vertices[i].DistanceSquaredTo(p);
                    if (d < bestD) { bestD = d; best = i; }
                }
            }
        return best;
    }

    /// <summary>
    /// Dijkstra from source with lazy deletion: stale queue entries whose distance exceeds the
    /// recorded best are skipped. Unreachable vertices keep +∞.
    /// </summary>
    public float[] Distances(int source)
    {
        var best = Enumerable.Repeat(float.PositiveInfinity, Vertices.Count).ToArray();
        var queue = new PriorityQueue<int, float>();
        best[source] = 0; queue.Enqueue(source, 0);
        while (queue.TryDequeue(out int a, out float da))
        {
            if (da > best[a]) continue;
            foreach (var (b, length) in _adj[a])
            {
                float db = da + length;
                if (db >= best[b]) continue;
                best[b] = db; queue.Enqueue(b, db);
            }
        }
        return best;
    }

    /// <summary>
    /// Runs the same search, stops once `to` is dequeued, then walks back through previous.
    /// </summary>
    public List<Vector3> Path(int from, int to)
    {
        var best = Enumerable.Repeat(float.PositiveInfinity, Vertices.Count).ToArray();
        var previous = Enumerable.Repeat(-1, Vertices.Count).ToArray();
        var queue = new PriorityQueue<int, float>();
        best[from] = 0; queue.Enqueue(from, 0);
        while (queue.TryDequeue(out int a, out float da))
        {
            if (a == to) break;
            if (da > best[a]) continue;
            foreach (var (b, length) in _adj[a])
            {
                float db = da + length;
                if (db >= best[b]) continue;
                best[b] = db; previous[b] = a; queue.Enqueue(b, db);
            }
        }
        var path = new List<Vector3>();
        for (int v = to; v >= 0; v = previous[v]) path.Add(Vertices[v]);
        path.Reverse();
        // If `to` was never reached, the walk yields only `to` itself and fails this check, so the
        // result is just the start point. from == to also gives that single point.
        if (path.Count <= 0 || path[0] != Vertices[from]) return [Vertices[from]];
        return path;
    }
}
