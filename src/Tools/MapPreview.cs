/*
 * Prints diagnostics for the generated mountain and saves a shaded top-down map of it. _Ready
 * reads the design and heightfield singletons and prints trail lengths, shortest graph distances,
 * feature counts, the steepest single-cell height step and a sampled river line. Given a
 * --probe=x,z user argument, it instead prints a 15x15 height grid around that point with
 * walkability marks and the nearest graph vertex, then quits before drawing. Otherwise it colours
 * each cell by surface, shades it by its normal against a fixed light, adds contour bands, stamps
 * markers through Mark, doubles the image size and saves it as a PNG.
 */
using Godot;
using RaltaFen.Game.Terrain;
using RaltaFen.Game;
using System;

namespace RaltaFen.Tools;

/// <summary>Generates the terrain from the live MountainDesign and renders it top-down, and prints the graph stats.
/// Run: <code>godot --headless --script res://src/Tools/MapPreview.cs</code></summary>
public partial class MapPreview : Node
{
	public override void _Ready()
	{
		var d = MountainDesign.Get();
		var hf = Heightfield.Get();
		GD.Print($"main trail: {d.Main.Length:0} m, {d.Main.Points.Count} pts, {d.HairpinIndices.Count} hairpins, top {d.Main.Points[^1].Y:0.0} m");
		foreach (var t in d.Branches)
			GD.Print($"  {t.Name}: {t.Length:0} m from junction {t.JunctionIndex}, end h={t.Points[^1].Y:0.0}");
		var distances = d.Graph.Distances(d.Graph.TrailheadVertex);
		GD.Print($"shortest trailhead->summit: {distances[d.Graph.SummitVertex]:0} m; yard->trailhead: {d.Graph.Distances(d.Graph.YardVertex)[d.Graph.TrailheadVertex]:0} m");
		GD.Print($"mud candidates {d.MudCandidates.Count}, mountain mushrooms {d.MountainMushrooms.Count}, clearings {d.Clearings.Count}");
		int over80 = 0, over84 = 0;
		float maxSlope = 0;
		for (int z = 0; z < hf.Nz - 1; z++)
			for (int x = 0; x < hf.Nx - 1; x++)
			{
				// Slope is the larger of the forward x and z height differences per cell, read as
				// m/m. The loops stop one short of Nx and Nz so that x+1 and z+1 stay on the grid.
				float s = Mathf.Max(Mathf.Abs(hf.At(x + 1, z) - hf.At(x, z)), Mathf.Abs(hf.At(x, z + 1) - hf.At(x, z)));
				maxSlope = Mathf.Max(maxSlope, s);
				// The thresholds compare the rise per cell with tan of the angle: 80 deg is about
				// 5.67 m and 84 deg about 9.51 m.
				if (s > Mathf.Tan(Mathf.DegToRad(80f))) over80++;
				if (s > Mathf.Tan(Mathf.DegToRad(84f))) over84++;
			}
		GD.Print($"grid steps: max {maxSlope:0.0} m/m ({Mathf.RadToDeg(Mathf.Atan(maxSlope)):0.0} deg), {over80} cells > 80 deg, {over84} cells > 84 deg");
		var river = RaltaFen.Game.Water.River;
		// Every third river point is printed as index:height/trail distance.
		string riverLine = "river:"; for (int i = 0; i < river.Count; i += 3) riverLine += $" {i}:{river[i].Y:0}/{hf.TrailDistanceAt(river[i].X, river[i].Z):0.0}";
		GD.Print(riverLine);

		var args = OS.GetCmdlineUserArgs();
		string probe = Array.Find(args, a => a.StartsWith("--probe="));
		if (probe != null)
		{
			// Skips the 8 characters of "--probe=" and expects "x,z" in world metres with a dot as
			// the decimal separator.
			var coords = probe[8..].Split(',');
			// World coordinates become cells by subtracting the grid origin and truncating, e.g.
			// x=12.7 with MinX=-130 gives cell 142.
			int psx = (int)(float.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture) - hf.MinX), psz = (int)(float.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture) - hf.MinZ);
			float probeX = float.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture), probeZ = float.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture);
			GD.Print($"probe: road distance {hf.MountainPathDistance[hf.Index(psx, psz)]:0.00} m (half width {2.3f}), height {hf.Sample(probeX, probeZ):0.00}");
			GD.Print("heights around probe (rows = z, * = walkable, # = steep, ! = guard to a neighbour):");
			// Covers 7 cells on each side of the probe, giving 15 rows of 15 cells.
			for (int z = psz - 7; z <= psz + 7; z++)
			{
				string row = $"z={hf.MinZ + z,6:0} ";
				for (int x = psx - 7; x <= psx + 7; x++)
				{
					bool ok = hf.Normal(x, z).Y >= TerrainBuilder.WalkableNormalY;
					bool guard = false;
					foreach (var (ox, oz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
						if (ok && hf.MassifAt(x, z) >= 0.8f && hf.At(x, z) - hf.At(x + ox, z + oz) >= 0.6f && hf.Normal(x + ox, z + oz).Y < TerrainBuilder.WalkableNormalY) guard = true;
					// '!' wins over '*' because a guard cell must already be walkable.
					row += $"{hf.At(x, z),5:0.0}{(guard ? '!' : ok ? '*' : '#')}";
				}
				GD.Print(row);
			}
			// A negative result means no vertex was found, and the position is then printed as
			// Vector3.Zero.
			int vertex = d.Graph.Nearest(new Vector3(hf.MinX + psx, hf.At(psx, psz), hf.MinZ + psz), 15);
			GD.Print($"nearest graph vertex {vertex} at {(vertex >= 0 ? d.Graph.Vertices[vertex] : Vector3.Zero)}");
			// Returning here means a probe run never writes the image.
			GetTree().Quit(); return;
		}

		// ---- top-down image ----
		var img = Image.CreateEmpty(hf.Nx, hf.Nz, false, Image.Format.Rgb8);
		var light = new Vector3(-0.5f, 0.8f, -0.4f).Normalized();
		for (int z = 0; z < hf.Nz; z++)
			for (int x = 0; x < hf.Nx; x++)
			{
				var n = hf.Normal(x, z);
				// Maps the dot product from [-1,1] to [-0.1,1.1], and the 0.2 floor lifts faces
				// turned away from the light. A flat cell gets about 0.78*0.6+0.5 = 0.97.
				float shade = Mathf.Clamp(n.Dot(light) * 0.6f + 0.5f, 0.2f, 1.2f);
				Color c = hf.SurfaceAt(x, z) switch { Heightfield.Surface.MountainPath => new Color(0.95f, 0.8f, 0.5f), Heightfield.Surface.ForestTrail => new Color(0.8f, 0.65f, 0.4f), Heightfield.Surface.Rock => new Color(0.75f, 0.55f, 0.4f), _ => new Color(0.35f, 0.7f, 0.3f) };
				float h = hf.At(x, z);
				// Darkens cells lying within 0.6 m below a multiple of 8 m. For example, h=7.5
				// rounds down to 0 and h+0.6=8.1 to 1, so the cell is dark, while h=7.3 is not.
				if ((int)(h / 8f) != (int)((h + 0.6f) / 8f)) c = c.Darkened(0.25f);
				img.SetPixel(x, z, new Color(c.R * shade, c.G * shade, c.B * shade));
			}
		// Markers are drawn over the finished terrain in order, so later ones overwrite earlier
		// ones and the trailhead and summit (7x7 squares) end on top.
		foreach (var t in d.Branches) Mark(t.Points[^1], new Color(1, 0, 1), 2, hf, img);
		foreach (var v in d.MudCandidates) Mark(v, new Color(0.3f, 0.15f, 0.05f), 2, hf, img);
		foreach (var v in d.MountainMushrooms) Mark(v, new Color(0.2f, 0.5f, 1), 2, hf, img);
		foreach (var v in d.Clearings) Mark(v, new Color(0.2f, 0.5f, 1), 2, hf, img);
		Mark(d.Trailhead, new Color(1, 0, 0), 3, hf, img);
		Mark(d.SummitPoint, new Color(1, 1, 0), 3, hf, img);
		// Nearest-neighbour scaling keeps marker and contour edges hard.
		img.Resize(hf.Nx * 2, hf.Nz * 2, Image.Interpolation.Nearest);
		img.SavePng("user://map_preview.png");
		GD.Print("saved user://map_preview.png");
		GetTree().Quit();
	}

	static void Mark(Vector3 p, Color c, int r, Heightfield hf, Image img)
	{
		for (int dz = -r; dz <= r; dz++)
			for (int dx = -r; dx <= r; dx++)
			{
				// Paints a (2r+1)-cell square centred on the point's cell and clips it to the
				// image bounds.
				int x = (int)(p.X - hf.MinX) + dx, z = (int)(p.Z - hf.MinZ) + dz;
				if (x >= 0 && z >= 0 && x < hf.Nx && z < hf.Nz) img.SetPixel(x, z, c);
			}
	}
}
