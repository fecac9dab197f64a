/*
 * Runs the MapPreview and RouteSim tools as root scripts through Host. Each printed line is
 * checked against values computed in this test process from the game's MountainDesign, Heightfield
 * and PathGraph, using the same format strings. RouteSim's private ForestSearch and Simulate are
 * invoked by reflection to rebuild every route block the tool prints.
 */
using System.Buffers.Binary;
using System.Reflection;
using RaltaFen.Game;
using RaltaFen.Game.Terrain;
using RaltaFen.Tools;

namespace RaltaFen.Tests;

/// <summary>MapPreview and RouteSim started as root scripts; their prints are checked against the
/// game's own MountainDesign, Heightfield, PathGraph and RouteSim, run here in the test process.</summary>
public class ToolTests
{
    static readonly MountainDesign D = MountainDesign.Get();
    static readonly PathGraph G = D.Graph;
    static readonly Heightfield Hf = Heightfield.Get();
    /// <summary>
    /// Shortest graph distance from the trailhead to the summit, read from the trailhead's distance
    /// array; Home likewise reads the yard's array at the trailhead.
    /// </summary>
    static float Road => G.Distances(G.TrailheadVertex)[G.SummitVertex];
    static float Home => G.Distances(G.YardVertex)[G.TrailheadVertex];

    [Fact]
    public void MapPreviewPrintsTheDesignAndWritesTheMap()
    {
        var run = Host.Run("--script res://src/Tools/MapPreview.cs");
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains($"main trail: {D.Main.Length:0} m, {D.Main.Points.Count} pts", run.Out);
        foreach (var b in D.Branches)
            Assert.Contains($"  {b.Name}: {b.Length:0} m from junction {b.JunctionIndex}, end h={b.Points[^1].Y:0.0}", run.Out);
        Assert.Contains($"shortest trailhead->summit: {Road:0} m; yard->trailhead: {Home:0} m", run.Out);
        Assert.Contains($"mud candidates {D.MudCandidates.Count}, mountain mushrooms {D.MountainMushrooms.Count}, clearings {D.Clearings.Count}", run.Out);
        // Largest absolute height step between a cell and its right or lower neighbour, over the
        // cells that have both neighbours.
        float max = 0;
        for (int z = 0; z < Hf.Nz - 1; z++)
            for (int x = 0; x < Hf.Nx - 1; x++)
                max = Math.Max(max, Math.Max(Math.Abs(Hf.At(x + 1, z) - Hf.At(x, z)), Math.Abs(Hf.At(x, z + 1) - Hf.At(x, z))));
        Assert.Contains($"grid steps: max {max:0.0} m/m", run.Out);
        var river = Water.River;
        // Every third river point is checked for its index, its rounded height and the trail
        // distance at its X and Z.
        for (int i = 0; i < river.Count; i += 3)
            Assert.Contains($" {i}:{river[i].Y:0}/{Hf.TrailDistanceAt(river[i].X, river[i].Z):0.0}", run.Out);

        var png = File.ReadAllBytes(run.User("map_preview.png"));
        // A PNG's IHDR stores the width at byte 16 and the height at byte 20 as big-endian
        // integers. The map must be twice the grid in each direction.
        Assert.Equal(2 * Hf.Nx, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(2 * Hf.Nz, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void MapPreviewProbePrintsTheGridAroundThePointInstead()
    {
        int x = (int)MathF.Round(D.Trailhead.X), z = (int)MathF.Round(D.Trailhead.Z);
        var run = Host.Run($"--script res://src/Tools/MapPreview.cs -- --probe={x},{z}");
        Assert.True(run.ExitCode == 0, run.ToString());
        // Grid indices of the rounded trailhead, offset from the heightfield's minimum X and Z and
        // truncated.
        int i = (int)(x - Hf.MinX), j = (int)(z - Hf.MinZ);
        Assert.Contains($"probe: road distance {Hf.MountainPathDistance[Hf.Index(i, j)]:0.00} m", run.Out);
        Assert.Contains($"height {Hf.Sample(x, z):0.00}", run.Out);
        // Fifteen z rows run from z-7 to z+7. The first row starts with the cell at i-7, j-7,
        // printed right-aligned.
        Assert.Equal(15, run.Out.Split('\n').Count(l => l.StartsWith("z=")));
        Assert.Contains($"z={z - 7,6:0} {Hf.At(i - 7, j - 7),5:0.0}", run.Out);
        int v = G.Nearest(new Godot.Vector3(x, Hf.At(i, j), z), 15);
        Assert.Contains($"nearest graph vertex {v} at {G.Vertices[v]}", run.Out);
        // In probe mode the tool prints the grid and neither saves nor reports the map image.
        Assert.DoesNotContain("saved user://map_preview.png", run.Out);
        Assert.False(File.Exists(run.User("map_preview.png")));
    }

    [Fact]
    public void RouteSimPrintsTheSearchAndEveryRouteAgainstGoldenHour()
    {
        var run = Host.Run("--script res://src/Tools/RouteSim.cs");
        Assert.True(run.ExitCode == 0, run.ToString());
        const BindingFlags priv = BindingFlags.NonPublic | BindingFlags.Static;
        // ForestSearch is private, so it is reached by reflection and given the design and the
        // trailhead vertex.
        float search = (float)typeof(RouteSim).GetMethod("ForestSearch", priv)!.Invoke(null, [D, G.Vertices[G.TrailheadVertex]])!;
        Assert.Contains($"forest search {search:0} m, road {Road:0} m, home->trailhead {Home:0} m", run.Out);

        // Text before the first "== " heading is dropped, leaving one block per simulated route.
        var blocks = run.Out.Split("== ")[1..];
        Assert.Equal(8, blocks.Length);
        var t = DayTuning.Default;
        int k = 0;
        // The nesting order typical, up, down must match the tool's print order, because block k
        // is compared with the k-th combination, starting with walk up, walk down, plain.
        foreach (bool typical in new[] { false, true })
            foreach (bool up in new[] { false, true })
                foreach (bool down in new[] { false, true })
                {
                    var r = typeof(RouteSim).GetMethod("Simulate", priv)!.Invoke(null, [t, up, down, typical, search, Home, Road])!;
                    float arrival = (float)r.GetType().GetProperty("Arrival")!.GetValue(r)!;
                    float real = (float)r.GetType().GetProperty("Real")!.GetValue(r)!;
                    var b = blocks[k++];
                    Assert.StartsWith($"{(up ? "bounce" : "walk")} up, {(down ? "bounce" : "walk")} down, {(typical ? "typical" : "plain")}", b);
                    // A route is in time when its arrival is at or before GoldenHourStart, and
                    // late otherwise.
                    Assert.Contains($"home at {DayClock.Format(arrival)} ({real:0} s), golden hour {DayClock.Format(t.GoldenHourStart)}: "
                        + (arrival <= t.GoldenHourStart ? "in time" : "late"), b);
                }
    }
}
