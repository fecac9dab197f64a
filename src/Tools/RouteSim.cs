/*
 * Estimates how long a day's route takes and whether it ends before golden hour. _Ready reads
 * graph distances for the mountain road and for the yard-to-trailhead leg, and estimates the
 * forest search length with a fixed-seed Monte Carlo so the output repeats between runs. It then
 * runs Simulate for all eight combinations of plain or typical play with walking or bouncing up
 * and down. Simulate advances real seconds and an in-game hour through local Move and Dig steps,
 * logs each step and returns the arrival hour.
 */
using Godot;
using RaltaFen.Game.Terrain;
using RaltaFen.Game;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaltaFen.Tools;

/// <summary>Deterministic route metrics: the forest search distance and the time budget of a day's route.</summary>
public partial class RouteSim : Node
{
	public override void _Ready()
	{
		var d = MountainDesign.Get();
		var g = d.Graph;
		// The search starts at LevelLayout.PigStart and ends at the trailhead vertex's position.
		float search = ForestSearch(d, g.Vertices[g.TrailheadVertex]);
		float road = g.Distances(g.TrailheadVertex)[g.SummitVertex];
		float homeToTrailhead = g.Distances(g.YardVertex)[g.TrailheadVertex];
		GD.Print($"forest search {search:0} m, road {road:0} m, home->trailhead {homeToTrailhead:0} m");
		var t = DayTuning.Default;
		foreach (bool typical in new[] { false, true })
			foreach (bool up in new[] { false, true })
				foreach (bool down in new[] { false, true })
				{
					var r = Simulate(t, up, down, typical, search, homeToTrailhead, road);
					GD.Print($"== {(up ? "bounce" : "walk")} up, {(down ? "bounce" : "walk")} down, {(typical ? "typical" : "plain")}");
					foreach (var line in r.Log) GD.Print("  " + line);
					// An arrival exactly at GoldenHourStart counts as in time.
					GD.Print($"  home at {DayClock.Format(r.Arrival)} ({r.Real:0} s), golden hour {DayClock.Format(t.GoldenHourStart)}: {(r.Arrival <= t.GoldenHourStart ? "in time" : "late")}");
				}
		GetTree().Quit();
	}

	// -------------------- Forest search (home -> three spots -> trailhead) --------------------
	// Sample three spots off the massif, 55 m apart, chain them nearest-first from the pig's start and walk on to the trailhead.
	private static float ForestSearch(MountainDesign d, Vector3 trailhead)
	{
		// The fixed seed 5 makes every run produce the same average.
		var rng = new Random(5);
		float totalPath = 0;
		const int samples = 300;
		for (int s = 0; s < samples; s++)
		{
			var pts = new List<Vector2>();
			// Gives up after 2000 draws, so a sample may chain fewer than three spots.
			for (int tries = 0; pts.Count < 3 && tries < 2000; tries++)
			{
				// Draws x from [-130,130] and z from [-55,88].
				float x = -130f + (float)rng.NextDouble() * 260f, z = -55f + (float)rng.NextDouble() * 143f;
				if (MountainDesign.MassifHeight(x, z) > 0.05f) continue; // forest clearings: not on a slope
				var p = new Vector2(x, z);
				// Rejects draws closer than 55 m to an accepted spot, so every pair ends up at
				// least 55 m apart.
				if (pts.Any(q => q.DistanceTo(p) < 55)) continue;
				pts.Add(p);
			}
			// Pig's planning order: nearest first from home, then chain the rest.
			var start = new Vector2(LevelLayout.PigStart.X, LevelLayout.PigStart.Z);
			var remaining = pts.ToList();
			float path = 0; var at = start;
			while (remaining.Count > 0)
			{
				// Greedy nearest-neighbour order, which need not give the shortest tour.
				var next = remaining.OrderBy(q => q.DistanceTo(at)).First();
				// The factor 1.15 turns straight-line distance into walked distance, so 100 m
				// counts as 115 m.
				path += next.DistanceTo(at) * 1.15f; at = next; remaining.Remove(next);
			}
			path += at.DistanceTo(new Vector2(trailhead.X, trailhead.Z)) * 1.15f;
			totalPath += path;
		}
		// Mean path length over the 300 samples.
		return totalPath / samples;
	}

	// -------------------- Route budget --------------------
	private static Result Simulate(RaltaFen.Game.DayTuning t, bool up, bool down, bool typical, float search, float homeToTrailhead, float road)
	{
		float slack = typical ? 1.15f : 1f, real = 0, hour = t.StartHour; var log = new List<string>();
		// Seconds are meters / speed * slack * extra, and game hours are those seconds /
		// SecondsPerHour. For example, 100 m at 2 m/s in typical mode takes 50*1.15 = 57.5 s.
		void Move(string what, float meters, float speed, float extra = 1f) { float d = meters / speed * slack * extra; real += d; hour += d / t.SecondsPerHour; log.Add($"{what,-40} {d,6:0}s -> {DayClock.Format(hour)}"); }
		void Dig(string what, float hours) { real += hours * t.SecondsPerHour; hour += hours; log.Add($"{what,-40} {hours,5:0.0}h -> {DayClock.Format(hour)}"); }
		// In typical mode the search time is multiplied by 1.15*1.45, about 1.67 in total.
		Move("forest: sniff out 3 ingredients", search, t.WalkSpeed, typical ? 1.45f : 1f);
		// Dig converts hours directly into real seconds, and typical mode adds one wasted dig.
		Dig(typical ? "dig 3 ingredients (+1 wrong dig)" : "dig 3 ingredients", (typical ? 4 : 3) * t.DigHours);
		if (up)
		{
			// Detours, sniffing and eating use fixed distances rather than graph lengths.
			Move("detour to eat 2 mushrooms", 40, t.WalkSpeed);
			Move("bounce up the mountain paths", road, t.SpringMoveSpeed);
			Move("find the summit mud (sniffing)", 60, t.SpringMoveSpeed);
		}
		else Move("walk the mountain paths up", road, t.WalkSpeed);
		Move("sniff out the truffle", 70, t.WalkSpeed);
		Dig(typical ? "dig the truffle (+1 wrong dig)" : "dig the truffle", (typical ? 2 : 1) * t.DigHours);
		if (down)
		{
			Move("eat a summit mushroom", 25, t.WalkSpeed);
			Move("bounce down the mountain paths", road, t.SpringMoveSpeed);
			// Bouncing down also covers the forest leg home at spring speed.
			Move("forest: trailhead -> home", homeToTrailhead, t.SpringMoveSpeed);
		}
		else
		{
			Move("walk the mountain paths down", road, t.WalkSpeed);
			Move("forest: trailhead -> home", homeToTrailhead, t.WalkSpeed);
		}
		return new Result(hour, real, log);
	}

	/// <summary>
	/// Arrival is the in-game hour, Real is the elapsed real seconds, and Log holds one line per
	/// step.
	/// </summary>
	private sealed record Result(float Arrival, float Real, List<string> Log);
}
