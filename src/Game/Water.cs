using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

/// <summary>
/// Meadow water: a river traced down off the plateau, with a lake at its source and a pool at
/// its foot, and a few small still ponds in the clearings, with lily pads on them.
///
/// Water makes the ground lower than the heightfield says it is. The land is carved down under
/// every reach so nothing stands in it, and the ponds are flat at the level they were placed.
/// Mist over the falls is a handful of particles.
/// </summary>
public static class Water
{
	public const float RiverWidth    = 2.6f;
	public const float SourceLakeRadius = 4.4f;
	public const float FootLakeRadius   = 9.0f;
	/// <summary>The river comes down this far off centre in every direction; past it the land climbs away.</summary>
	public const float SliceBed   = 2.5f;
	public const float SliceHalf  = 3.9f;
	public const float SliceDepth = 10.0f;
	public static readonly List<(Vector3 Place, Vector3 Along)> BridgeSpots = [];

	private static List<BridgeSpan> _spans;
	private static Heightfield _carved;
	/// <summary>
	/// Where a bridge stands: its centre, the direction along the trail, half its length, and
	/// how high the road is at each end.
	/// </summary>
	public sealed record BridgeSpan(
		Vector3 Centre, Vector3 Along, float HalfLength, float YStart, float YEnd);
	public static IReadOnlyList<BridgeSpan> Spans => _spans ??= ComputeSpans();

	public static bool InBridgeSpan(float x, float z, float margin = 0f)
	{
		foreach (var bridge in Spans)
		{
			var d = new Vector2(x - bridge.Centre.X, z - bridge.Centre.Z);
			var along = new Vector2(bridge.Along.X, bridge.Along.Z);
			var s = d.Dot(along);
			var t = d.Dot(new Vector2(-along.Y, along.X));
			// 2.3 is the half width across the trail, matching the depth used to find trail
			// crossings.
			if (Mathf.Abs(s) <= bridge.HalfLength + margin && Mathf.Abs(t) <= 2.3f + margin) return true;
		}
		return false;
	}

	public static bool InPond(float x, float z, float margin = 0f)
	{
		foreach (var (place, radius) in Ponds)
			if (new Vector2(place.X - x, place.Z - z).Length() < radius + margin) return true;
		return false;
	}

	public static bool InSlice(float x, float z, float margin = 0f) => RiverDistance(x, z) < SliceHalf + margin;

	private static float RiverDistance(float x, float z)
	{
		var nearest = float.MaxValue;
		var river = River;
		for (var i = 1; i < river.Count; i++)
		{
			var p = new Vector2(river[i - 1].X, river[i - 1].Z);
			var q = new Vector2(river[i].X, river[i].Z);
			var point = new Vector2(x, z);
			// Segments whose start is more than 12 m off on either axis are skipped. The river's
			// steps are about a metre long, so such a segment can't be within SliceHalf.
			if (Mathf.Abs(point.X - p.X) > 12f || Mathf.Abs(point.Y - p.Y) > 12f) continue;
			var ab = q - p;
			// The divisor's floor keeps repeated points from dividing by zero; t is clamped so the
			// distance is taken to the segment and not to its whole line.
			var t = Mathf.Clamp((point - p).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
			nearest = Mathf.Min(nearest, (point - (p + ab * t)).Length());
		}
		return nearest;
	}

	private static List<BridgeSpan> ComputeSpans()
	{
		var result = new List<BridgeSpan>();
		var design = MountainDesign.Get();
		var hf = Hf;
		const float depth = 2.3f;

		// Every trail point that sits over the slice is a candidate; group them into runs along
		// the brook so an S-bend yields one bridge per crossing rather than one per point.
		var points = design.MountainTrails
			.SelectMany(t => t.Points.Select((p, i) => (p, t, i))).ToList();
		var river = River;
		for (var i = 0; i < river.Count; i++)
		{
			if (hf.TrailDistanceAt(river[i].X, river[i].Z) >= depth) continue;
			var j = i;
			while (j + 1 < river.Count && hf.TrailDistanceAt(river[j + 1].X, river[j + 1].Z) < depth) j++;
			var centre = river[(i + j) / 2];

			// The trail point nearest the run, then walk both ways until the trail has left the
			// carved channel: the deck starts where the road stops being open in the air.
			var (place, trail, at) = points.OrderBy(q => q.p.DistanceSquaredTo(centre)).First();
			var poly = trail.Points;
			int a = at, b = at;
			while (a > 0 && InSlice(poly[a].X, poly[a].Z, margin: 1.2f)) a--;
			while (b < poly.Count - 1 && InSlice(poly[b].X, poly[b].Z, margin: 1.2f)) b++;
			var p = poly[a];
			var q = poly[b];
			var along = q - p;
			along.Y = 0f;
			result.Add(new BridgeSpan((p + q) * .5f, along.Normalized(), along.Length() * .5f, p.Y, q.Y));
			// The scan resumes past the run just handled.
			i = j;
		}
		return result;
	}

	private static Heightfield Hf => Heightfield.Get();

	/// <summary>The brook, traced once from the plateau rim down and out.</summary>
	public static IReadOnlyList<Vector3> River => _river ??= TraceRiver();
	private static List<Vector3> _river;

	public static IReadOnlyList<(Vector3 Place, float Radius)> Ponds => _ponds ??= PlacePonds();
	private static List<(Vector3 Place, float Radius)> _ponds;

	public static bool NearWater(float x, float z, float margin)
	{
		// Ponds anywhere they sit; the river within a metre and a bit of its line.
		foreach (var (place, radius) in Ponds)
			if (new Vector2(place.X - x, place.Z - z).Length() < radius + margin) return true;

		var river = River;
		var reach = 1.3f + margin;
		for (var i = 1; i < river.Count; i++)
		{
			var a = river[i - 1];
			var b = river[i];
			if (x < Mathf.Min(a.X, b.X) - reach || x > Mathf.Max(a.X, b.X) + reach ||
				z < Mathf.Min(a.Z, b.Z) - reach || z > Mathf.Max(a.Z, b.Z) + reach) continue;
			var ab = new Vector2(b.X - a.X, b.Z - a.Z);
			var t = Mathf.Clamp(new Vector2(x - a.X, z - a.Z).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
			if ((new Vector2(x - a.X, z - a.Z) - ab * t).Length() < reach) return true;
		}
		return false;
	}

	// Chosen once. Several candidates are traced and the one that passes the fewest pads and
	// mud spots is kept; if they are all poor, the least bad still wins.
	private static List<Vector3> TraceRiver()
	{
		var design = MountainDesign.Get();
		List<Vector3> best = null;
		var bestBad = int.MaxValue;
		// Angles are tried in this order, nearest the preferred heading first, and the first trace
		// with no penalty ends the search.
		foreach (var theta in new[] { 0.35f, 0.65f, 0.05f, 0.95f, -0.3f, 1.3f, -0.65f, 1.7f, -1.1f, 2.2f })
		{
			var sketch = Trace(theta);
			// Traces shorter than 40 steps are dropped; if every trace is dropped the river is
			// empty, and the callers then do nothing.
			if (sketch.Count < 40) continue;
			var bad = 0;
			foreach (var p in sketch)
			{
				// Pads and mud spots both cost the same.
				if (design.Pads.Any(pad => new Vector2(pad.Center.X - p.X, pad.Center.Z - p.Z).Length() < pad.Radius + 4f)) bad += 3;
				if (design.MudCandidates.Any(m => new Vector2(m.X - p.X, m.Z - p.Z).Length() < 7f)) bad += 3;
			}
			if (bad < bestBad) { bestBad = bad; best = sketch; }
			// A perfect trace can't be beaten, so the search stops there.
			if (bad == 0) break;
		}
		return best ?? [];
	}

	private static List<Vector3> Trace(float theta)
	{
		var hf = Hf;
		// Start on the plateau rim at this angle and walk outward, bending downhill, until the
		// walk is a few steps clear of the massif or leaves the map.
		var outward = new Vector3(Mathf.Sin(theta), 0f, Mathf.Cos(theta));
		var rim = MountainDesign.PlateauPoint(theta, .74f);
		var pos = new Vector3(rim.X, hf.Sample(rim.X, rim.Z), rim.Z);
		var sketch = new List<Vector3> { pos };
		var steps = 0;
		for (var i = 0; i < 600; i++)
		{
			var n = hf.NormalAt(pos.X, pos.Z);
			var downhill = new Vector3(n.X, 0, n.Z);
			// The outward heading dominates, with the slope blended in at 0.3, so the walk bends
			// downhill without turning back into hollows. Each step is one metre long.
			var v = (outward + downhill * .3f).Normalized();
			pos += v;
			if (pos.X < -156 || pos.X > 156 || pos.Z < -296 || pos.Z > 166) break;
			pos.Y = hf.Sample(pos.X, pos.Z);
			sketch.Add(pos);
			if (hf.MassifAt((int)(pos.X - hf.MinX), (int)(pos.Z - hf.MinZ)) >= .2f) continue;
			// The walk ends eight steps after leaving the massif; steps still on it do not count.
			if (++steps > 7) break;
		}
		return sketch;
	}

	/// <summary>Flat — but never above the ground, so there is no dam against the ground anywhere.</summary>
	private static Vector3 Level(Vector3 c, float r)
	{
		// Flat as a table — but never above the ground anywhere under it, so the water never
		// bulges up through the bank on one side.
		var y = Hf.Sample(c.X, c.Z);
		foreach (var f in new[] { .8f, 1f, 1.15f, 1.3f })
			for (var i = 0; i < 32; i++)
				y = Mathf.Min(y, Hf.Sample(c.X + Mathf.Cos(i * Mathf.Tau / 32) * r * f,
				                           c.Z + Mathf.Sin(i * Mathf.Tau / 32) * r * f));
		// The water lies 0.12 below the lowest ground sampled on four rings out to 1.3 times the
		// radius, so every bank rises above it.
		return new Vector3(c.X, y - .12f, c.Z);
	}

	/// <summary>The lakes at either end of the river, then small ponds in some of the clearings.</summary>
	private static List<(Vector3, float)> PlacePonds()
	{
		var list = new List<(Vector3 Place, float Radius)>();

		var river = River;
		if (river.Count > 1)
		{
			// One just past the river's end, sized to stay clear of the trails, and one at its
			// source, set back uphill of the first point.
			var lastRun = (river[^1] - river[^3]);
			lastRun.Y = 0f;
			var dir = lastRun.Normalized();
			var foot = river[^1] + dir * 3f;
			// The foot lake is sized from its gap to the nearest trail, minus half the river and a
			// 2 m margin, then held between 5.5 and 9.
			var room = Hf.TrailDistanceAt(foot.X, foot.Z) - RiverWidth / 2f - 2f;
			var radius = Mathf.Clamp(room, 5.5f, 9f);
			list.Add((Level(foot, radius), radius));

			var centre = MountainDesign.Center;
			// MountainDesign.Center is a 2D point, so its Y is used as the Z coordinate here.
			var outward = new Vector3(river[0].X - centre.X, 0f, river[0].Z - centre.Y).Normalized();
			var spring = river[0] - outward * (SourceLakeRadius * 0.75f);
			list.Add((Level(spring, SourceLakeRadius), SourceLakeRadius));
		}

		// A few small ponds, each set off to one side of every sixth clearing.
		var design = MountainDesign.Get();
		// A fixed seed makes the same clearings get the same ponds on every run.
		var rng = new RandomNumberGenerator { Seed = 909 };
		for (var i = 4; i < design.Clearings.Count; i += 6)
		{
			var c = design.Clearings[i];
			var angle = rng.RandfRange(0f, Mathf.Tau);
			// The pond is pushed off the clearing's centre by 0.55 of c.Y, which serves as the
			// clearing's radius, so it sits to one side.
			var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * c.Y * .55f;
			var place = new Vector3(c.X, 0, c.Z) + offset;
			var radius = Mathf.Min(2.8f, c.Y * .45f);
			list.Add((Level(place, radius), radius));
		}
		return list;
	}

	public static void CarveTerrain(Heightfield hf)
	{
		// Carving runs once per heightfield instance; a second call with the same one returns at
		// once, so the terrain is never lowered twice.
		if (_carved == hf) return;
		_carved = hf;
		// Ponds are placed before any ground is lowered, because Level samples the heightfield and
		// would read carved ground otherwise.
		_ = Ponds;
		var river = River;
		// Ponds[1] is the source lake, since PlacePonds adds the foot lake first and the spring
		// lake second; a zero radius turns the basin test off.
		(Vector3 Place, float Radius) source = Ponds.Count > 1 ? Ponds[1] : (Vector3.Zero, 0f);

		// Dig the bed first, one depth per point along the river, then lower every cell of the
		// channel towards it.
		var baseY = new float[river.Count];
		var basinEnd = 0;
		for (var i = 0; i < river.Count; i++)
		{
			var p = river[i];
			var ground = hf.Sample(p.X, p.Z);

			// Inside the source basin every reach agrees on the basin floor, or the water's
			// bottom would step up a metre at the first clear reach downstream of the barrier.
			if (source.Radius > 0 && new Vector2(p.X - source.Place.X, p.Z - source.Place.Z).Length() < source.Radius + 1.5f)
			{
				// Every reach inside the basin shares one floor, 0.32 below the lake level,
				// matching the minimum depth used elsewhere.
				baseY[i] = source.Place.Y - .32f;
				// The smoothstep below counts reaches from the last one inside the basin, so depth
				// ramps up from there rather than from the rim.
				basinEnd = i + 1;
				continue;
			}

			// Deeper the broader the massif under it, and shallow for the first reaches past
			// the basin.
			var broad = Mathf.Clamp(hf.MassifAt((int)(p.X - hf.MinX), (int)(p.Z - hf.MinZ)), 0f, 1f);
			// The ramp saturates ten reaches past the basin. For example, with broad 0.5 the full
			// depth is 5.3, and two reaches past the basin it is scaled by about 0.1.
			var depth = Mathf.Lerp(0.6f, SliceDepth, broad) * Mathf.SmoothStep(0, 10f, i - basinEnd);
			// The bed is always at least 0.32 below the ground, even where the ramp gives almost
			// nothing.
			baseY[i] = ground - Mathf.Max(depth, 0.32f);
			// A brook does not climb; it only drops.
			if (i > 0) baseY[i] = Mathf.Min(baseY[i], baseY[i - 1]);
		}

		var wet = new Dictionary<int, float>();
		for (var i = 0; i < river.Count; i++)
		{
			var p = river[i];
			var reach = SliceHalf;
			var z0 = (int)(p.Z - reach - hf.MinZ);
			for (var z = z0; z <= (int)(p.Z + reach - hf.MinZ) + 1; z++)
				for (var x = (int)(p.X - reach - hf.MinX); x <= (int)(p.X + reach - hf.MinX) + 1; x++)
				{
					if (x < 0 || z < 0 || x >= hf.Nx || z >= hf.Nz) continue;
					var dist = new Vector2(hf.MinX + x - p.X, hf.MinZ + z - p.Z).Length();
					if (dist > SliceHalf) continue;
					var idx = hf.Index(x, z);
					// Inside SliceBed the cell sits at the bed; between SliceBed and SliceHalf it
					// blends back up to the ground, and past SliceHalf it is left alone.
					var here = baseY[i] + (hf.H[idx] - baseY[i]) * Mathf.SmoothStep(SliceBed, SliceHalf, dist);
					// Where the channels of neighbouring points overlap, a cell keeps the lowest
					// height any of them asks for.
					wet[idx] = Mathf.Min(wet.GetValueOrDefault(idx, float.MaxValue), here);
				}
		}
		// Lower every cell the channel cuts below the ground.
		var cuts = new Dictionary<int, float>();
		foreach (var (idx, y) in wet)
			if (y < hf.H[idx]) cuts[idx] = hf.H[idx] - y;
		foreach (var (idx, fall) in cuts) hf.H[idx] -= fall;

		foreach (var (place, radius) in Ponds)
		{
			var level = place.Y;
			var reach = radius * 1.25f;
			var z0 = (int)(place.Z - reach - hf.MinZ);
			for (var z = z0; z <= (int)(place.Z + reach - hf.MinZ) + 1; z++)
				for (var x = (int)(place.X - reach - hf.MinX); x <= (int)(place.X + reach - hf.MinX) + 1; x++)
				{
					if (x < 0 || z < 0 || x >= hf.Nx || z >= hf.Nz) continue;
					var dist = new Vector2(hf.MinX + x - place.X, hf.MinZ + z - place.Z).Length();
					if (dist > reach) continue;
					// Lakes wider than 4 get a deeper floor than ponds. The drop fades to zero
					// between 0.75 and 1.25 of the radius.
					var drop = (radius > 4 ? .6f : .45f) * (1f - Mathf.SmoothStep(radius * .75f, reach, dist));
					var idx = hf.Index(x, z);
					var here = Mathf.Lerp(level - .05f - drop, hf.H[idx], Mathf.SmoothStep(radius * .85f, reach, dist));
					// Carving only lowers; a cell already below the pond's floor keeps its height.
					hf.H[idx] = Mathf.Min(hf.H[idx], here);
				}
		}
	}

	public static void Build(Node3D world)
	{
		var root = new Node3D { Name = "Water" };
		world.AddChild(root);
		// The water is still built when hidden, so the bridge decks keep their collision.
		root.Visible = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--gfx-nowater") < 0;
		var riverMaterial = Material(false);
		var pondMaterial  = Material(true);

		if (River.Count > 1)
		{
			root.AddChild(new MeshInstance3D { Name = "River", Mesh = RiverMesh(), MaterialOverride = riverMaterial,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
			Spring(root);
			Bridges(root);
			Mist(root);
		}
		foreach (var (place, radius) in Ponds)
		{
			root.AddChild(new MeshInstance3D { Name = "Pond", Mesh = PondMesh(place, radius), MaterialOverride = pondMaterial,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
			Shore(root, place, radius);
		}

		GD.Print($"[water] river {River.Count} m from {River.FirstOrDefault()} to {River.LastOrDefault()}, " +
			$"{BridgeSpots.Count} bridges, {Ponds.Count} ponds: " +
			string.Join("; ", Ponds.Select(pd =>
				$"({pd.Place.X:0.0}, {pd.Place.Z:0.0}) r {pd.Radius:0.0} level {pd.Place.Y:0.0} ground {Hf.Sample(pd.Place.X, pd.Place.Z):0.0}")));
		foreach (var bridge in Spans)
			GD.Print($"[water] bridge at ({bridge.Centre.X:0.0}, {bridge.Centre.Y:0.0}, {bridge.Centre.Z:0.0}) " +
				$"along ({bridge.Along.X:0.00}, {bridge.Along.Z:0.00}) length {bridge.HalfLength * 2f:0.0} m, " +
				$"road {bridge.YStart:0.0} -> {bridge.YEnd:0.0}");
	}

	public static ShaderMaterial Material(bool pond)
	{
		var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/water.gdshader") };
		m.SetShaderParameter("noise_tex", new NoiseTexture2D
		{
			Width = 256, Height = 256, Seamless = true, GenerateMipmaps = true,
			Noise = new FastNoiseLite { Seed = 17, Frequency = 0.03f, FractalOctaves = 3 },
		});
		if (pond) m.SetShaderParameter("is_pond", true);
		return m;
	}

	private static ArrayMesh RiverMesh()
	{
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		var run = 0f;
		var spine = new List<(Vector3 Left, Vector3 Right, float Run, float Foam)>();
		var basin = Ponds.Count > 0 ? Ponds[0] : (Pond: new Vector3(0, float.MinValue, 0), Radius: 0f);
		var surface = new float[River.Count];  // the water's own level at each step
		var inBasin = new bool[River.Count];
		var cutoff = River.Count;
		for (var i = 0; i < River.Count; i++)
		{
			// Clear of the ground under it, so every centimetre of water stands over the ground.
			var p = River[i];
			var ground = Hf.Sample(p.X, p.Z);
			surface[i] = ground + .3f;
			// A point whose natural level would sit below the foot lake rides at the lake's level
			// instead, and is drawn lake wide.
			inBasin[i] = surface[i] < basin.Item1.Y - .02f;
			if (inBasin[i]) surface[i] = basin.Item1.Y - .02f;
			// The mesh stops at the first point well inside the foot lake, and the pond mesh takes
			// over from there.
			if (new Vector2(p.X - basin.Item1.X, p.Z - basin.Item1.Z).Length() < basin.Item2 - .6f)
			{
				cutoff = i + 1;
				break;
			}
		}
		// How steep each point of the channel is, from its neighbours on either side.
		var grade = new float[River.Count];
		for (var i = 0; i < cutoff; i++)
			grade[i] = Mathf.Abs(surface[Math.Max(0, i - 1)] - surface[Math.Min(cutoff - 1, i + 1)]) /
				Mathf.Max(.5f, new Vector2(River[Math.Min(cutoff - 1, i + 1)].X - River[Math.Max(0, i - 1)].X,
					River[Math.Min(cutoff - 1, i + 1)].Z - River[Math.Max(0, i - 1)].Z).Length());
		for (var i = 0; i < cutoff; i++)
		{
			var a = River[Math.Max(0, i - 1)];
			var b = River[Math.Min(cutoff - 1, i + 1)];
			var along = b - a; along.Y = 0;
			along = along.LengthSquared() > 1e-6f ? along.Normalized() : Vector3.Forward;
			var cross = new Vector3(-along.Z, 0, along.X);
			// Run is measured along the water's surface, so the texture stretches on falls rather
			// than slipping.
			if (i > 0) run += (new Vector3(River[i].X, surface[i], River[i].Z) - new Vector3(River[i - 1].X, surface[i - 1], River[i - 1].Z)).Length();
			var width = inBasin[i] ? FootLakeRadius * 2f
				: RiverWidth * (i < 4 ? .6f + i * .1f : 1f);
			var y = surface[i];
			var l = River[i] - cross * width * .5f;
			var r = River[i] + cross * width * .5f;
			l.Y = y; r.Y = y;
			var falls = Mathf.SmoothStep(0.3f, 1.2f, grade[i]);
			// White lace under a fall: just past a hard step, or just ahead of one.
			var above = grade[Math.Max(0, i - 2)];
			var below = grade[Math.Min(cutoff - 1, i + 2)];
			var lace = Mathf.SmoothStep(0.6f, 1.4f, above) * (1f - Mathf.SmoothStep(0.25f, 0.6f, grade[i]));
			var flung = (1f - Mathf.SmoothStep(0.25f, 0.6f, grade[i])) * Mathf.SmoothStep(0.6f, 1.4f, below);
			var foam = Mathf.Clamp(0.55f * falls + Mathf.Max(lace, flung * .8f), 0f, 1f);
			spine.Add((l, r, run, foam));
		}
		for (var i = 0; i < spine.Count - 1; i++)
		{
			var (l0, r0, d0, f0) = spine[i];
			var (l1, r1, d1, f1) = spine[i + 1];
			V(l0, 0, d0, f0); V(l1, 0, d1, f1); V(r1, 1, d1, f1);
			V(l0, 0, d0, f0); V(r1, 1, d1, f1); V(r0, 1, d0, f0);
		}
		st.GenerateNormals();
		return st.Commit();

		void V(Vector3 p, float u, float d, float foam)
		{
			st.SetUV(new Vector2(u, d));
			// Foam rides in COLOR.r; UV.x runs across the channel and UV.y along it.
			st.SetColor(new Color(foam, 0, 0));
			st.AddVertex(p);
		}
	}

	// A flat disc of rings around the centre, all at the pond's level.
	private static ArrayMesh PondMesh(Vector3 centre, float radius)
	{
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		const int rings = 4;
		const int N = 40;
		var y = centre.Y;
		// Off-centre shores: each edge radius is wobbled a little, so the outline is a blob and
		// not a circle traced with compasses.
		Vector3 Point(int ring, int k)
		{
			var f = ring / (float)rings;
			var a = k * Mathf.Tau / N;
			var outer = 1f + Mathf.Sin(a * 3 + centre.X) * .07f + Mathf.Sin(a * 5 + centre.Z) * .05f;
			return new(centre.X + Mathf.Cos(a) * radius * f * outer, y, centre.Z + Mathf.Sin(a) * radius * f * outer);
		}
		for (var ring = 0; ring < rings; ring++)
			for (var k = 0; k < N; k++)
			{
				V(Point(ring, k), ring); V(Point(ring + 1, k), ring + 1); V(Point(ring + 1, k + 1), ring + 1);
				// The innermost ring is a fan from the centre and needs one triangle per step; the
				// others are quads.
				if (ring > 0) { V(Point(ring, k), ring); V(Point(ring + 1, k + 1), ring + 1); V(Point(ring, k + 1), ring); }
			}
		return st.Commit();
		void V(Vector3 p, int ring)
		{
			st.SetUV(new Vector2(p.X, p.Z));
			st.SetColor(new Color(0, ring / (float)rings, 0)); // foam ring, for the shader
			st.SetNormal(Vector3.Up);
			st.AddVertex(p);
		}
	}

	// At the spring: a boulder on either side of where the brook starts.
	private static void Spring(Node3D root)
	{
		var spring = River[0];
		var along = River[Math.Min(River.Count - 1, 3)] - spring; along.Y = 0;
		along = along.Normalized();
		var cross = new Vector3(-along.Z, 0, along.X);
		Prop(root, "boulder_b", spring + cross * 2.4f, 40f, 1.2f);
		Prop(root, "boulder_b", spring - cross * SliceBed, 160f, 1f);
	}

	private static void Bridges(Node3D root)
	{
		BridgeSpots.Clear();
		// One bridge per place the trail crosses the brook.
		foreach (var bridge in Spans) { PlaceBridge(root, bridge); BridgeSpots.Add((bridge.Centre, bridge.Along)); }
	}

	/// <summary>
	/// Lay one bridge across the brook: a flat collision deck along the trail, and the model
	/// stretched to the span's length and scaled across to a fixed width, pitched along the
	/// trail with the top of its deck on the road.
	/// </summary>
	private static void PlaceBridge(Node3D root, BridgeSpan span)
	{
		var length = span.HalfLength * 2f;
		var rise = span.YEnd - span.YStart;
		// The direction tilts by the rise over the length, so the deck pitches along with the road
		// between its two ends.
		var dir = new Vector3(span.Along.X, rise / length, span.Along.Z).Normalized();
		var side = dir.Cross(Vector3.Up).Normalized();
		var up = side.Cross(dir).Normalized();
		var center = new Vector3(span.Centre.X, (span.YStart + span.YEnd) * .5f, span.Centre.Z);

		// One flat deck the trail walks on: a box laid over the bridge's road, so the crossing is
		// the trail itself and not small collider slabs the walker can step off the side of.
		var deck = new StaticBody3D { Name = "BridgeDeck", CollisionLayer = Layers.World, CollisionMask = 0 };
		deck.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(4.3f, .5f, length + .6f) } });
		root.AddChild(deck);
		// The box is centred a quarter metre below the road, so its top face, half of 0.5 above
		// its centre, is level with the road.
		deck.GlobalTransform = new(new(side, up, dir), center - up * .25f);

		var bridge = AssetLibrary.Instantiate("bridge");
		root.AddChild(bridge);
		var mesh = FindMesh(bridge);
		if (mesh?.Mesh == null) return;

		var vertices = mesh.Mesh.SurfaceGetArrays(0)[0].AsVector3Array();
		var box = mesh.Mesh.GetAabb();
		var c = box.GetCenter();
		var high = vertices.Where(v => v.Y > box.Position.Y + box.Size.Y * .5f).ToArray();
		float Near(Func<Vector3, float> coord, float centre, float size) =>
			high.Count(v => Mathf.Abs(coord(v) - centre) < size * .2f) / (float)Math.Max(1, high.Length);
		// The deck axis is the horizontal axis along which the upper vertices crowd most closely
		// to the centre line.
		bool along_x = Near(v => v.X, c.X, box.Size.X) > Near(v => v.Z, c.Z, box.Size.Z);
		var middle = vertices.Where(v => Mathf.Abs(v.X - c.X) < box.Size.X * .2f && Mathf.Abs(v.Z - c.Z) < box.Size.Z * .2f);
		// The deck top is the highest vertex in the middle fifth of the model, so railings near
		// the ends don't set the height.
		var top = middle.Any() ? middle.Max(v => v.Y) : box.Position.Y;

		// The mesh's scale counts for every unit it moves, so the fit is noted and divided back
		// out: without that the stretch is whatever the source GLB was authored at.
		var to_root = Transform3D.Identity;
		for (Node node = mesh; node != null && node != bridge; node = node.GetParent())
			if (node is Node3D spatial) to_root = spatial.Transform * to_root;
		var mesh_scale = to_root.Basis.Scale.X;
		var along_size = (along_x ? box.Size.X : box.Size.Z) * mesh_scale;
		var across_size = (along_x ? box.Size.Z : box.Size.X) * mesh_scale;
		// The model runs 0.6 longer than the span, matching the collision box.
		var stretch = (length + .6f) / along_size;
		var girth   = 4.4f / across_size;
		var basis = along_x
			? new Basis(dir * stretch, up, side * girth)
			: new Basis(-side * girth, up, dir * stretch);
		var at = to_root * new Vector3(c.X, top, c.Z);
		bridge.GlobalTransform = new(basis, Vector3.Zero);
		// The model is placed so that its deck-top point at the centre lands 4 cm above the road's
		// middle.
		bridge.GlobalPosition = center + up * .04f - basis * at;
	}

	private static MeshInstance3D FindMesh(Node node)
	{
		if (node is MeshInstance3D m && m.Mesh != null) return m;
		foreach (var child in node.GetChildren())
			if (FindMesh(child) is { } found) return found;
		return null;
	}

	private static void Mist(Node3D root)
	{
		// A puff of mist at the foot of each steep drop, at most eight, and one over the pool
		// at the river's end.
		var river = River;
		for (int i = 2, made = 0; i < river.Count - 2 && made < 8; i++)
		{
			var prev = river[i - 2].Y - river[i].Y;
			var next = river[i].Y - river[i + 2].Y;
			// A mist puff goes at a drop of over 2.5 m in two steps where the flow then levels
			// out; six points are skipped after each, so puffs don't pile up at one fall.
			if (prev > 2.5f && next < .6f) { MistAt(root, river[i]); made++; i += 6; }
		}
		if (Ponds.Count > 0) MistAt(root, Ponds[0].Place);
	}

	/// <summary>
	/// A small cloud of unlit, fading spheres rising slowly from just above the given spot.
	/// </summary>
	private static void MistAt(Node3D root, Vector3 at)
	{
		var scaleCurve = new Curve();
		scaleCurve.AddPoint(new Vector2(0, .5f));
		scaleCurve.AddPoint(new Vector2(1, 1.3f));
		var mist = new CpuParticles3D
		{
			Name = "Mist", Amount = 16, Lifetime = 1.6, LocalCoords = false,
			Mesh = new SphereMesh { Radius = .5f, Height = 1f, RadialSegments = 8, Rings = 4,
				Material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					VertexColorUseAsAlbedo = true, Transparency = BaseMaterial3D.TransparencyEnum.Alpha } },
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = .9f,
			Direction = Vector3.Up, Spread = 60, Gravity = new(0, .4f, 0),
			InitialVelocityMin = .4f, InitialVelocityMax = 1.2f,
			ScaleAmountMin = .35f, ScaleAmountMax = .6f,
			ScaleAmountCurve = scaleCurve,
			ColorRamp = new Gradient
			{
				Colors  = [new Color(1, 1, 1, .5f), new Color(1, 1, 1, 0)],
				Offsets = [0, 1],
			},
		};
		root.AddChild(mist);
		mist.GlobalPosition = at + Vector3.Up * .30f;
	}

	private static void Shore(Node3D root, Vector3 c, float r)
	{
		// The edge of the water, not beside it: bordering stone and tall grass on the outermost
		// ring, skipped where the river runs.
		var rng = new RandomNumberGenerator { Seed = (ulong)(Math.Abs(c.X * 31 + c.Z * 17) + 1) };
		// There is one shore prop about every 1.1 m of rim.
		var rim  = Mathf.CeilToInt(Mathf.Tau * r / 1.1f);
		for (var i = 0; i < rim; i++)
		{
			var angle = i * Mathf.Tau / rim + rng.RandfRange(-.12f, .12f);
			// This matches the wobble of the pond mesh's outline, so the stones follow the drawn
			// shore.
			var bump = 1f + Mathf.Sin(angle * 3 + c.X) * .07f + Mathf.Sin(angle * 5 + c.Z) * .05f;
			var spot = c + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * r * bump * rng.RandfRange(1.0f, 1.12f);
			if (NearRiver(spot.X, spot.Z, 1.2f)) continue;
			Prop(root, i % 3 == 2 ? "grass_tall" : "border_stone", spot,
				rng.RandfRange(0f, 360f), i % 3 == 2 ? rng.RandfRange(.8f, 1.1f) : rng.RandfRange(.9f, 1.4f));
		}
		for (var i = 0; i < 5; i++)
		{
			var a = rng.RandfRange(0f, Mathf.Tau);
			Prop(root, "cattails", c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r * .95f,
				rng.RandfRange(0f, 360f), rng.RandfRange(.8f, 1.2f));
		}
		// Lily pads: three clusters riding the surface.
		for (var i = 0; i < 3; i++)
		{
			var a = rng.RandfRange(0f, Mathf.Tau);
			var model = AssetLibrary.Instantiate("lilypads", i);
			root.AddChild(model);
			var centre = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r * rng.RandfRange(.2f, .6f);
			model.GlobalPosition = new(centre.X, c.Y + .02f, centre.Z);
			model.RotationDegrees = new(0, rng.RandfRange(0f, 360f), 0);
			model.Scale = Vector3.One * rng.RandfRange(2.5f, 4f);
		}
	}

	private static void Prop(Node3D root, string slot, Vector3 at, float yaw, float scale)
	{
		// The variant is chosen from the position, so the same spot always gets the same model.
		var model = AssetLibrary.Instantiate(slot, (int)(at.X * 7 + at.Z));
		root.AddChild(model);
		// Resting over the ground's lowest corner, so a tilted model's downhill edge is not left
		// hanging in the air next to the water.
		var size = RaltaFen.Ai.GlbLoader.LocalAabb(model).Size * scale;
		var radius = Mathf.Min(size.X, size.Z) * .4f;
		// The model is set 5 cm below the lowest ground within 0.4 of its smaller footprint width.
		model.GlobalPosition = new(at.X, Hf.FootprintMin(at.X, at.Z, radius) - .05f, at.Z);
		model.RotationDegrees = new(0, yaw, 0);
		model.Scale = Vector3.One * scale;
	}

	private static bool NearRiver(float x, float z, float margin)
	{
		foreach (var p in River)
			if (Mathf.Abs(p.X - x) < 1.3f + margin && Mathf.Abs(p.Z - z) < 1.3f + margin &&
				new Vector2(p.X - x, p.Z - z).Length() < 1.3f + margin)
				return true;
		return false;
	}

	/// <summary>Truffles are planted in the meadows only, never in the water or against a bank.</summary>
	public static bool BlocksTruffle(Vector3 p) => NearWater(p.X, p.Z, SliceBed);
}
