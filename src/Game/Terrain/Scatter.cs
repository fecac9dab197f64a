using System;
using System.Collections.Generic;
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>
/// The terrain's own scatter: the forest between the glade and the wall, the valley's trees and
/// rock, stumps, logs and the ground cover. A Poisson pass decides WHERE; the trail, the
/// clearings, the massif and the slope decide WHAT. Instances are batched per kind and chunk into
/// MultiMeshes, so a forest is thousands of instances and only a handful of meshes.
/// </summary>
public partial class Scatter : Node3D
{
	private Rid _shapeTrunk;
	private Rid _shapeRock;
	/// <summary>Spatial chunk for instance batches and collider bodies.</summary>
	private const float ChunkSize = 48f;

	private static readonly Kind RoundA = new("tree_round_a", 1, 0.55f, 260f, true, 2.6f, 5.5f, Sway: 0.22f);
	private static readonly Kind RoundB = new("tree_round_b", 2, 0.55f, 260f, true, 2.4f, 6.8f, Sway: 0.28f);
	private static readonly Kind PineA = new("tree_pine_a", 3, 0.45f, 320f, true, 2.2f, 5f, Sway: 0.20f);
	private static readonly Kind PineB = new("tree_pine_b", 4, 0.5f, 320f, true, 2.3f, 4.2f, Sway: 0.18f);
	private static readonly Kind BushA = new("bush_a", 5, 0f, 140f, false, Sway: 0.07f);
	private static readonly Kind BushB = new("bush_b", 6, 0f, 140f, false, Sway: 0.06f);
	private static readonly Kind BoulderA = new("boulder_a", 7, 1.1f, 220f, true);
	private static readonly Kind BoulderB = new("boulder_b", 8, 0.5f, 170f, false);
	private static readonly Kind CliffRock = new("cliff_rock", 9, 0f, 320f, true);
	private static readonly Kind CliffRockB = new("cliff_rock_b", 13, 0f, 320f, true);
	private static readonly Kind Border = new("border_stone", 10, 0f, 150f, false);
	private static readonly Kind Stump = new("stump", 11, 0.4f, 140f, false);
	private static readonly Kind Flower = new("flower", 12, 0f, 90f, false);
	// ---- The life pass — grass, flowers, ferns, mushrooms. Small, near, no shadows ----
	private static readonly Kind GrassTuft = new("grass_tuft", 20, 0f, 90f, false, Sway: 0.05f);
	private static readonly Kind GrassTall = new("grass_tall", 21, 0f, 95f, false, Sway: 0.09f);
	private static readonly Kind FlowerY = new("flower_yellow", 22, 0f, 100f, false, Sway: 0.06f);
	private static readonly Kind FlowerP = new("flower_pink", 23, 0f, 100f, false, Sway: 0.06f);
	private static readonly Kind FlowerB = new("flower_blue", 24, 0f, 100f, false, Sway: 0.06f);
	private static readonly Kind Fern = new("fern", 25, 0f, 110f, false, Sway: 0.07f);
	private static readonly Kind DecoMush = new("deco_mushrooms", 26, 0f, 90f, false);
	private static readonly Kind Pebbles = new("pebbles", 27, 0f, 80f, false);
	private static readonly Kind Log = new("log", 28, 0.5f, 150f, true);

	/// <summary>Leaf-card kinds that cast shadows do it through a separate shadows-only instance
	/// of the same MultiMesh, drawn with this unshaded material.</summary>
	private static readonly StandardMaterial3D ShadowCasterMaterial = new()
	{
		ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
	};

	/// <summary>The close pass: leaf-card trees near the pig or the camera are hidden in their
	/// chunk batch and drawn from a per-kind near batch instead. Beyond
	/// <see cref="ImpostorDistance"/> the impostor twins take over.</summary>
	private const float NearCell = 8f;
	private const float NearRadius = 20f;
	private const float NearCameraRadius = 11f;
	private const float ImpostorDistance = 115f;
	/// <summary>
	/// A near-zero scale 500 m under the ground takes a tree out of its chunk batch without
	/// changing the batch's instance count or indices.
	/// </summary>
	private static readonly Transform3D Hidden =
		new(Basis.Identity.Scaled(Vector3.One * 0.0001f), new Vector3(0f, -500f, 0f));

	/// <summary>Collider footprints placed by the build, as (x, radius, z).</summary>
	public static readonly List<Vector3> Blockers = new();

	public int InstanceCount { get; private set; }

	/// <summary>
	/// The near set is rebuilt only when the pig's 4 m cell or the camera's 3 m cell changes, not
	/// every frame. _nearCells starts at int.MinValue, so the first frame with near batches always
	/// rebuilds.
	/// </summary>
	public override void _Process(double delta)
	{
		var game = GameRoot.Current;
		if (game is null || _near.Count == 0) return;
		var pig = game.Pig.GlobalPosition;
		var cam = game.Camera.GlobalPosition;
		var cells = ((int)Mathf.Floor(pig.X / 4f), (int)Mathf.Floor(pig.Z / 4f),
			(int)Mathf.Floor(cam.X / 3f), (int)Mathf.Floor(cam.Z / 3f));
		if (cells == _nearCells) return;
		_nearCells = cells;
		var want = new HashSet<TreeRef>();
		Gather(pig, NearRadius, want);
		Gather(cam, NearCameraRadius, want);
		// Restoring comes before hiding, and both compare against the old _hidden set, so a tree
		// that stays near is written to neither pass.
		foreach (var r in _hidden)
			if (!want.Contains(r)) r.Static.SetInstanceTransform(r.Index, r.Xf);
		foreach (var r in want)
			if (!_hidden.Contains(r)) r.Static.SetInstanceTransform(r.Index, Hidden);
		_hidden.Clear();
		_hidden.UnionWith(want);
		foreach (var b in _near.Values) b.Items.Clear();
		foreach (var r in want) _near[r.Kind].Items.Add(r);
		foreach (var b in _near.Values)
		{
			var mm = b.Instance.Multimesh;
			// Resizing the MultiMesh drops its old buffer, so every item is written again below,
			// even those that were already near.
			mm.InstanceCount = b.Items.Count;
			for (int i = 0; i < b.Items.Count; i++)
			{
				mm.SetInstanceTransform(i, b.Items[i].Xf);
				mm.SetInstanceColor(i, b.Items[i].Tint);
			}
		}
	}

	private void Gather(Vector3 at, float radius, HashSet<TreeRef> want)
	{
		// With radius 20 and NearCell 8 this gives range 3, a 7×7 block of cells. The exact
		// distance test below trims it to a circle.
		int range = (int)Mathf.Ceil(radius / NearCell);
		var cx = (int)Mathf.Floor(at.X / NearCell);
		var cz = (int)Mathf.Floor(at.Z / NearCell);
		for (int i = cz - range; i <= cz + range; i++)
			for (int j = cx - range; j <= cx + range; j++)
			{
				if (!_treeGrid.TryGetValue((j, i), out var refs)) continue;
				foreach (var r in refs)
					if (new Vector2(r.Xf.Origin.X - at.X, r.Xf.Origin.Z - at.Z).Length() < radius)
						want.Add(r);
			}
	}

	/// <summary>Clearance query for anything anchored after the scatter: true when (x,z) is at
	/// least <paramref name="clearance"/> away from every footprint in <see cref="Blockers"/>.</summary>
	public static bool Clear(float x, float z, float clearance)
	{
		// The two axis tests are cheap rejections, so the square root only runs for footprints
		// inside the bounding square.
		foreach (var b in Blockers)
			if (Mathf.Abs(b.X - x) < b.Y + clearance && Mathf.Abs(b.Z - z) < b.Y + clearance
				&& new Vector2(b.X - x, b.Z - z).Length() < b.Y + clearance) return false;
		return true;
	}

	/// <summary>A seed, an array of transforms per (kind,chunk), flushed to MultiMeshes by chunk.</summary>
	public void Build(Heightfield hf, MountainDesign d, int seed)
	{
		// Blockers is static and shared, so a rebuild has to start it empty or it keeps the last
		// build's footprints.
		Blockers.Clear();
		var rng = new Random(seed);
		// Forest: between the glade and the wall, off the trail, out of the clearings, where the
		// ground is flat enough.
		foreach (var p in Poisson(rng, -152, 110, 152, -95, 6.2f))
		{
			var mass = hf.MassifAt((int)(p.X - hf.MinX), (int)(p.Y - hf.MinZ));
			// Forest only on open ground: massif weight at most 0.2, at least 4 m from the trail,
			// outside clearings widened by 0.8, and a normal Y of at least 0.86.
			if (mass > 0.2f) continue;
			if (hf.TrailDistanceAt(p.X, p.Y) < 4f || InClearing(p.X, p.Y, 0.8f) || NormalY(p.X, p.Y) < 0.86f)
				continue;
			Add(rng.NextDouble() < 0.6 ? RoundA : RoundB, hf, p, rng, 0.8f, 1.3f);
		}
		// Bushes: closer to the trail, kept a little inside the clearings' edges.
		foreach (var p in Poisson(rng, -152, 114, 152, -95, 9.5f))
		{
			var mass = hf.MassifAt((int)(p.X - hf.MinX), (int)(p.Y - hf.MinZ));
			if (mass > 0.2f || hf.TrailDistanceAt(p.X, p.Y) < 2.8f) continue;
			// A negative margin shrinks the clearings, so bushes may stand 2 m inside their edge.
			// 40% of the survivors are then dropped at random.
			if (InClearing(p.X, p.Y, -2f) || rng.NextDouble() < 0.4) continue;
			Add(rng.NextDouble() < 0.5 ? BushA : BushB, hf, p, rng, 0.8f, 1.4f);
		}
		// Stumps: in the forest, a few metres off the trail, a little apart.
		foreach (var p in Poisson(rng, -150, 110, 150, -90, 34f))
		{
			var margin = hf.TrailDistanceAt(p.X, p.Y);
			// Stumps sit in a 2.6–6 m band beside the trail.
			if (margin is < 2.6f or > 6f
				|| hf.MassifAt((int)(p.X - hf.MinX), (int)(p.Y - hf.MinZ)) > 0.2f) continue;
			Add(Stump, hf, p, rng, 0.8f, 1.2f);
		}
		// The valley: trees by height band — mostly broadleaves low, scrub and pines higher up.
		foreach (var w in Poisson(rng, -150, -55, 150, -298, 7f))
		{
			var mass = hf.MassifAt((int)(w.X - hf.MinX), (int)(w.Y - hf.MinZ));
			// The valley passes need a massif weight of at least 1, the opposite of the forest
			// passes.
			if (mass < 1f || hf.TrailDistanceAt(w.X, w.Y) < 4.6f) continue;
			var y = hf.Sample(w.X, w.Y);
			var u = rng.NextDouble();
			if (y < 25f)
				Add(u < 0.45 ? RoundA : (u < 0.75 ? RoundB : PineB), hf, w, rng, 0.75f, 1.15f, 0.6f);
			else if (y < 50f)
			{
				// In this band u < 0.25 gives RoundB and 0.25–0.45 gives BushB. Above 0.45 nothing
				// is placed.
				if (u < 0.45) Add(u < 0.25 ? RoundB : BushB, hf, w, rng, 0.8f, 1.2f, 0.4f);
			}
			else if (y < 75f)
			{
				if (u < 0.4) Add(PineB, hf, w, rng, 0.7f, 1f, 0.6f);
			}
			else if (y < MountainDesign.PlateauHeight - 4f)
				Add(u < 0.7 ? PineA : PineB, hf, w, rng, 0.75f, 1.2f, 0.6f);
			else if (u < 0.35)
				Add(RoundA, hf, w, rng, 0.8f, 1.1f, 0.4f);
		}
		// Valley rock: cliff rocks on steep ground well clear of the trail, boulders elsewhere.
		foreach (var w in Poisson(rng, -150, -55, 150, -298, 13f))
		{
			var mass = hf.MassifAt((int)(w.X - hf.MinX), (int)(w.Y - hf.MinZ));
			if (mass < 1f || hf.TrailDistanceAt(w.X, w.Y) < 3.6f) continue;
			// The random draw runs only on ground steeper than 0.75, so flat ground consumes no
			// draw here. Steep points near the trail get no cliff rock and no boulder either.
			if (NormalY(w.X, w.Y) < 0.75f && rng.NextDouble() < 0.35)
			{
				if (hf.TrailDistanceAt(w.X, w.Y) >= 5.5f)
					Add(rng.NextDouble() < 0.5 ? CliffRock : CliffRockB, hf, w, rng, 0.7f, 1.15f, sink: 1.6f);
			}
			else
				Add(rng.NextDouble() < 0.5 ? BoulderA : BoulderB, hf, w, rng, 0.7f, 1.6f, sink: 0.4f);
		}
		foreach (var b in Poisson(rng, -150, 118, 150, -95, 30f))
		{
			if (hf.MassifAt((int)(b.X - hf.MinX), (int)(b.Y - hf.MinZ)) > 0.2f || hf.TrailDistanceAt(b.X, b.Y) < 3f) continue;
			Add(rng.NextDouble() < 0.5 ? BoulderA : BoulderB, hf, b, rng, 0.4f, 0.8f, sink: 0.2f);
		}
		// Border stones, thinned: the trees are the border now.
		int bi = 0;
		foreach (var p in TerrainBuilder.BorderStones)
		{
			// Keeps every sixth border stone and drops 30% of those. The draw happens only for the
			// sixth ones.
			if (bi++ % 6 != 0 || rng.NextDouble() < 0.3) continue;
			var sc = 0.8f + (float)rng.NextDouble() * 0.8f;
			// Same rule as Add: footprint minimum, sunk 0.12 × scale, with a slight random tilt of
			// up to ±0.2 rad.
			var origin = new Vector3(p.X, hf.FootprintMin(p.X, p.Z, 0.2f * sc) - 0.12f * sc, p.Z);
			var b = Basis.FromEuler(new Vector3((float)(rng.NextDouble() - 0.5) * 0.4f, (float)rng.NextDouble() * Mathf.Tau, 0), EulerOrder.Yxz)
				.Scaled(Vector3.One * sc);
			AddInstance(Border, new Transform3D(b, origin), Colors.White);
		}
		// Ground cover: ferns, mushrooms and tall grass in the forest, pebbles on the middle
		// band of the valley, flower clumps in the meadows and clearings.
		var patchNoise = new FastNoiseLite { Seed = 808, Frequency = 0.045f };
		var flowerNoise = new FastNoiseLite { Seed = 909, Frequency = 0.02f };
		foreach (var f in Poisson(rng, -150, 166, 150, -298, 1.9f))
		{
			var margin = hf.TrailDistanceAt(f.X, f.Y);
			if (margin < 2f || NormalY(f.X, f.Y) < 0.8f) continue;
			var y = hf.Sample(f.X, f.Y);
			var onMassif = hf.MassifAt((int)(f.X - hf.MinX), (int)(f.Y - hf.MinZ)) > 1f;
			var onPlateau = onMassif && y > MountainDesign.PlateauHeight - 4f;
			var inMeadow = (onMassif && y >= 25f && y < 50f) || onPlateau || InClearing(f.X, f.Y, 1f) || f.Y > 118f;
			var onMiddleBand = onMassif && y >= 50f && y < 75f;
			// r and patch are taken for every surviving point, whichever branch follows.
			var r = rng.NextDouble();
			var patch = Patch(f.X, f.Y);
			// Forest wins over the valley bands. Pebbles only appear on the 50–75 m band, and
			// flowers only where neither of those applies.
			if (InForest(f.X, f.Y))
			{
				if (patch > 0.68f && r < 0.35) Add(Fern, hf, f, rng, 0.8f, 1.4f, sink: 0.02f);
				else if (r < 0.008) Add(DecoMush, hf, f, rng, 0.8f, 1.4f, sink: 0.02f);
				else if (patch < 0.3f && r < 0.2) Add(GrassTall, hf, f, rng, 0.8f, 1.3f, sink: 0.02f);
			}
			else if (onMiddleBand)
			{
				if (patch > 0.72f && r < 0.2) Add(Pebbles, hf, f, rng, 0.8f, 1.8f, sink: 0.02f);
			}
			else if (inMeadow && patch > 0.7f && r < 0.55)
			{
				// Yellow/pink/blue patches from a second noise, so each reads as a clump.
				var hue = flowerNoise.GetNoise2D(f.X, f.Y) * 0.5f + 0.5f;
				Add(hue < 0.4f ? FlowerY : (hue < 0.65f ? FlowerP : FlowerB), hf, f, rng, 0.8f, 1.4f, sink: 0.02f);
			}
		}
		// Logs on the forest floor, clear of the trail.
		foreach (var lg in Poisson(rng, -150, 108, 150, -95, 40f))
			if (InForest(lg.X, lg.Y) && hf.TrailDistanceAt(lg.X, lg.Y) > 4f)
				Add(Log, hf, lg, rng, 0.9f, 1.4f, sink: 0.05f);
		Flush();
		GD.Print($"[scatter] {InstanceCount} instances in {GetChildCount()} multimeshes, {_bodies.Count} collider bodies");

		bool InClearing(float x, float z, float margin)
		{
			foreach (var c in d.Clearings)
				if (new Vector2(c.X - x, c.Z - z).Length() < c.Y + margin) return true;
			return false;
		}

		float NormalY(float x, float z) => hf.NormalAt(x, z).Y;

		bool InForest(float x, float z) => z < 108f && z > -96f
			&& hf.MassifAt((int)(x - hf.MinX), (int)(z - hf.MinZ)) < 0.2f && !InClearing(x, z, 0f);

		float Patch(float x, float z) => patchNoise.GetNoise2D(x, z) * 0.5f + 0.5f;
	}

	private void Add(Kind kind, Heightfield hf, Vector2 p, Random rng, float sMin, float sMax, float sink = 0.1f)
	{
		// Water tests come before any draw from rng, so a point rejected here consumes no random
		// numbers. Trees keep the widest margin, collider kinds a middle one, and ground cover the
		// narrowest.
		if (Water.NearWater(p.X, p.Y, kind.Canopy > 0f ? 2.4f : (kind.Collider > 0f ? 1.2f : 0.3f))) return;
		if (Water.InSlice(p.X, p.Y, kind.Canopy > 0f ? 1.5f : 0.4f)) return;
		var scale = sMin + (float)rng.NextDouble() * (sMax - sMin);
		// The scale is drawn before this slope test, so a rock rejected on steep ground still
		// consumes one draw. Cliff rocks are exempt because they are placed on steep ground on
		// purpose.
		if (kind.IsRock && !kind.Slot.StartsWith("cliff") && hf.NormalAt(p.X, p.Y).Y < 0.62f) return;
		// The lowest ground under the scaled footprint, minus sink × scale, keeps the base buried
		// on a slope. For example, a boulder at scale 1.5 with sink 0.4 sits 0.6 m below that
		// minimum.
		var y = hf.FootprintMin(p.X, p.Y, kind.Footprint * scale) - sink * scale;
		var b = Basis.FromEuler(new Vector3(0, (float)rng.NextDouble() * Mathf.Tau, 0), EulerOrder.Yxz).Scaled(Vector3.One * scale);
		var xf = new Transform3D(b, new Vector3(p.X, y, p.Y));
		// Per-instance tint, a little warmer or cooler.
		var t = (float)rng.NextDouble();
		// t pulls red up and blue down together. t = 0 gives about (0.9, g, 1.05), cool, and t = 1
		// gives (1.1, g, 0.9), warm, where g is 0.92–1.08.
		var tint = new Color(0.9f + t * 0.2f, 0.92f + (float)rng.NextDouble() * 0.16f, 0.9f + (1f - t) * 0.15f);
		AddInstance(kind, xf, tint);
		if (kind.Collider > 0f)
		{
			// The bool splits trees from rocks so they get separate bodies: trees on layer 16,
			// rocks on layer 1. Logs count as trees here.
			var key = ((int)Mathf.Floor(p.X / ChunkSize), (int)Mathf.Floor(p.Y / ChunkSize), !kind.IsRock);
			if (!_colliders.TryGetValue(key, out var list)) _colliders[key] = list = new();
			// The cylinder is 2.6 m tall and centred 1.2 m above the placed base, so it spans from
			// 0.1 m below the base to 2.5 m above it.
			list.Add((kind.Collider * scale, new Transform3D(Basis.Identity, new Vector3(p.X, y + 1.2f, p.Y))));
			// Stored as (x, scaled radius, z), matching how Clear reads Y as the radius.
			Blockers.Add(new Vector3(p.X, kind.Collider * scale, p.Y));
		}
		if (kind.Canopy > 0f)
		{
			var key = ((int)Mathf.Floor(p.X / ChunkSize), (int)Mathf.Floor(p.Y / ChunkSize));
			if (!_canopies.TryGetValue(key, out var list)) _canopies[key] = list = new();
			// Sphere at the canopy's middle.
			list.Add((kind.Canopy * scale, new Transform3D(Basis.Identity, new Vector3(p.X, y + kind.CanopyHeight * scale, p.Y))));
		}
	}

	private void AddInstance(Kind kind, Transform3D xf, Color tint)
	{
		var key = (kind, (int)Mathf.Floor(xf.Origin.X / ChunkSize), (int)Mathf.Floor(xf.Origin.Z / ChunkSize));
		if (!_chunks.TryGetValue(key, out var list))
		{
			_chunks[key] = list = new();
			// _tints is created beside _chunks under the same key and appended in step, so index i
			// is the same instance in both.
			_tints[key] = new();
		}
		list.Add(xf);
		_tints[key].Add(tint);
		InstanceCount++;
	}

	/// <summary>Turns the collected instances into MultiMesh children (with impostor, near and
	/// shadow companions for leaf-card trees) and the colliders into static physics bodies.</summary>
	private void Flush()
	{
		var meshes = new Dictionary<Kind, MeshMerge.ScatterMesh>();
		foreach (var ((kind, cx, cz), xfs) in _chunks)
		{
			if (!meshes.TryGetValue(kind, out var sm))
				meshes[kind] = sm = kind.Slot == "flower"
					? new MeshMerge.ScatterMesh(MeshMerge.FromNode(Placeholders.Flower(kind.Seed)), Transform3D.Identity, null)
					: MeshMerge.ForScatter(kind.Slot, kind.Seed, kind.Sway);
			var mm = new MultiMesh
			{
				TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
				UseColors = true,
				Mesh = sm.Mesh,
				InstanceCount = xfs.Count,
			};
			var tints = _tints[(kind, cx, cz)];
			for (int i = 0; i < xfs.Count; i++)
			{
				mm.SetInstanceTransform(i, xfs[i] * sm.Fit);
				mm.SetInstanceColor(i, tints[i]);
			}
			// Only kinds whose override is a ShaderMaterial get the solid twin, near pass and
			// shadow companion.
			var leafCards = sm.Override is ShaderMaterial;
			if (leafCards && !_solid.ContainsKey(sm.Override))
				_solid[sm.Override] = MeshMerge.SolidTwin((ShaderMaterial)sm.Override);
			var inst = new MultiMeshInstance3D
			{
				Name = $"{kind.Slot}_{cx}_{cz}",
				Multimesh = mm,
				MaterialOverride = sm.Override,
				VisibilityRangeEnd = kind.Range,
				VisibilityRangeEndMargin = 8f,
				CastShadow = kind.Shadow && !leafCards
					? GeometryInstance3D.ShadowCastingSetting.On
					: GeometryInstance3D.ShadowCastingSetting.Off,
				LodBias = 1f,
			};
			AddChild(inst);

			MeshMerge.Impostor impostor = null;
			if (leafCards && kind.Canopy > 0f)
				impostor = MeshMerge.ForImpostor(kind.Slot, false);
			if (impostor != null)
			{
				// Chunks with an impostor end at 125 m while the impostor begins at 115 m, and the
				// margins make the two ranges overlap.
				inst.VisibilityRangeEnd = 125f;
				inst.VisibilityRangeEndMargin = 10f;
				var imm = new MultiMesh
				{
					TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
					UseColors = true,
					Mesh = impostor.Mesh,
					InstanceCount = xfs.Count,
				};
				for (int i = 0; i < xfs.Count; i++)
				{
					// Impostors take the raw transform, not xfs × Fit. The fit belongs to the full
					// mesh only.
					imm.SetInstanceTransform(i, xfs[i]);
					imm.SetInstanceColor(i, tints[i]);
				}
				AddChild(new MultiMeshInstance3D
				{
					Name = $"{kind.Slot}_{cx}_{cz}_impostor",
					Multimesh = imm,
					MaterialOverride = impostor.Material,
					VisibilityRangeBegin = ImpostorDistance,
					VisibilityRangeBeginMargin = 10f,
					VisibilityRangeEnd = kind.Range,
					VisibilityRangeEndMargin = 10f,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				});
			}

			if (leafCards && kind.Canopy > 0f)
			{
				inst.MaterialOverride = _solid[sm.Override];
				inst.LodBias = 0.15f;
				if (!_near.TryGetValue(kind, out var batch))
				{
					// One near batch per kind across all chunks. The chunk batch itself is
					// switched to the solid twin, and the leaf-card material is used only close
					// up.
					batch = new NearBatch { Mesh = sm.Mesh, Material = (ShaderMaterial)sm.Override, Fit = sm.Fit };
					batch.Instance = new MultiMeshInstance3D
					{
						Name = kind.Slot + "_near",
						Multimesh = new MultiMesh
						{
							TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
							UseColors = true,
							Mesh = sm.Mesh,
						},
						MaterialOverride = batch.Material,
						CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
						LodBias = 0.6f,
					};
					AddChild(batch.Instance);
					_near[kind] = batch;
				}
				for (int i = 0; i < xfs.Count; i++)
				{
					var o = xfs[i].Origin;
					var cell = ((int)Mathf.Floor(o.X / NearCell), (int)Mathf.Floor(o.Z / NearCell));
					if (!_treeGrid.TryGetValue(cell, out var refs)) _treeGrid[cell] = refs = new();
					// The stored transform is the same fitted one written into mm, so restoring it
					// in _Process puts the tree back exactly.
					refs.Add(new TreeRef(kind, mm, i, xfs[i] * sm.Fit, tints[i]));
				}
			}

			if (kind.Shadow && leafCards)
			{
				AddChild(new MultiMeshInstance3D
				{
					Name = $"{kind.Slot}_{cx}_{cz}_shadow",
					Multimesh = mm,
					MaterialOverride = ShadowCasterMaterial,
					VisibilityRangeEnd = Mathf.Min(kind.Range, 70f),
					CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
					LodBias = 0.2f,
				});
			}
		}

		var space = GetWorld3D().Space;
		foreach (var ((_, _, tree), shapes) in _colliders)
		{
			var body = PhysicsServer3D.BodyCreate();
			PhysicsServer3D.BodySetMode(body, PhysicsServer3D.BodyMode.Static);
			PhysicsServer3D.BodySetSpace(body, space);
			PhysicsServer3D.BodySetCollisionLayer(body, tree ? Layers.Vegetation : Layers.World);
			// A zero mask means these static bodies detect nothing themselves. Other bodies find
			// them through their layers.
			PhysicsServer3D.BodySetCollisionMask(body, 0u);
			foreach (var (radius, xf) in shapes)
			{
				var shape = PhysicsServer3D.CylinderShapeCreate();
				PhysicsServer3D.ShapeSetData(shape, new Godot.Collections.Dictionary { ["radius"] = radius, ["height"] = 2.6f });
				PhysicsServer3D.BodyAddShape(body, shape, xf);
				_shapes.Add(shape);
			}
			_bodies.Add(body);
		}
		foreach (var (_, spheres) in _canopies)
		{
			var body = PhysicsServer3D.BodyCreate();
			PhysicsServer3D.BodySetMode(body, PhysicsServer3D.BodyMode.Static);
			PhysicsServer3D.BodySetSpace(body, space);
			PhysicsServer3D.BodySetCollisionLayer(body, Layers.Occluder);
			PhysicsServer3D.BodySetCollisionMask(body, 0u);
			foreach (var (radius, xf) in spheres)
			{
				var shape = PhysicsServer3D.SphereShapeCreate();
				PhysicsServer3D.ShapeSetData(shape, radius);
				PhysicsServer3D.BodyAddShape(body, shape, xf);
				_shapes.Add(shape);
			}
			_bodies.Add(body);
		}
		// Build data is cleared after flushing. _treeGrid and _near stay because _Process reads
		// them every frame.
		_canopies.Clear();
		_chunks.Clear();
		_tints.Clear();
		_colliders.Clear();
	}

	public override void _ExitTree()
	{
		// Bodies are freed before the shapes attached to them.
		foreach (var body in _bodies) PhysicsServer3D.FreeRid(body);
		foreach (var shape in _shapes) PhysicsServer3D.FreeRid(shape);
		_bodies.Clear();
		_shapes.Clear();
	}

	/// <summary>Poisson-disc samples in the box spanned by (x0,z0)-(x1,z1), at least
	/// <paramref name="r"/> apart, with <paramref name="k"/> attempts per active point.</summary>
	public static List<Vector2> Poisson(Random rng, float x0, float z0, float x1, float z1, float r, int k = 18)
	{
		// The corners may come in any order. The passes above pass the far z first.
		var minX = Mathf.Min(x0, x1);
		var maxX = Mathf.Max(x0, x1);
		var minZ = Mathf.Min(z0, z1);
		var maxZ = Mathf.Max(z0, z1);
		// A cell of r/√2 holds at most one sample, so the grid stores a single index per cell.
		var cell = r / Mathf.Sqrt2;
		int gw = (int)Mathf.Ceil((maxX - minX) / cell) + 1;
		int gh = (int)Mathf.Ceil((maxZ - minZ) / cell) + 1;
		var grid = new int[gw * gh];
		Array.Fill(grid, -1);
		var points = new List<Vector2>();
		var active = new List<int>();

		void Accept(Vector2 p)
		{
			points.Add(p);
			active.Add(points.Count - 1);
			// Candidates are rejected at or past the max edge, so this index always stays inside
			// the grid.
			grid[(int)((p.Y - minZ) / cell) * gw + (int)((p.X - minX) / cell)] = points.Count - 1;
		}

		Accept(new Vector2(minX + (float)rng.NextDouble() * (maxX - minX), minZ + (float)rng.NextDouble() * (maxZ - minZ)));
		while (active.Count > 0)
		{
			int ai = rng.Next(active.Count);
			var from = points[active[ai]];
			bool placed = false;
			for (int attempt = 0; attempt < k; attempt++)
			{
				var angle = (float)rng.NextDouble() * Mathf.Tau;
				// New candidates lie between r and 2r from their parent.
				var dist = r * (1f + (float)rng.NextDouble());
				var c = from + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
				if (c.X < minX || c.X >= maxX || c.Y < minZ || c.Y >= maxZ) continue;
				int gx = (int)((c.X - minX) / cell);
				int gz = (int)((c.Y - minZ) / cell);
				bool ok = true;
				// With cells of r/√2, any sample closer than r is at most two cells away, so a 5×5
				// window is enough.
				for (int z = Math.Max(0, gz - 2); z <= Math.Min(gh - 1, gz + 2) && ok; z++)
					for (int x = Math.Max(0, gx - 2); x <= Math.Min(gw - 1, gx + 2); x++)
					{
						int idx = grid[z * gw + x];
						if (idx >= 0 && points[idx].DistanceSquaredTo(c) < r * r)
						{
							ok = false;
							break;
						}
					}
				if (!ok) continue;
				Accept(c);
				placed = true;
				break;
			}
			// A point with k failed attempts is retired. The loop ends when no active point is
			// left.
			if (!placed) active.RemoveAt(ai);
		}
		return points;
	}

	/// <summary>Instance lists by kind+chunk, tints beside them. Kind and chunk identify the
	/// shared set of instances drawn by one mesh.</summary>
	private readonly Dictionary<(Kind, int, int), List<Transform3D>> _chunks = new();
	private readonly Dictionary<(Kind, int, int), List<Color>> _tints = new();
	/// <summary>Collider cylinders by chunk and tree-or-rock, canopy spheres by chunk, and the
	/// physics bodies made from them.</summary>
	private readonly Dictionary<(int, int, bool), List<(float, Transform3D)>> _colliders = new();
	private readonly Dictionary<(int, int), List<(float, Transform3D)>> _canopies = new();
	private readonly List<Rid> _bodies = new();
	/// <summary>Solid twins of the leaf-card materials, by material.</summary>
	private readonly Dictionary<Material, ShaderMaterial> _solid = new();
	/// <summary>The close pass: one batch per kind, trees indexed by their NearCell grid cell,
	/// the trees currently hidden in their chunk batch, and the last pig/camera cells — rebuilt
	/// only when those cells change.</summary>
	private readonly Dictionary<Kind, NearBatch> _near = new();
	private readonly Dictionary<(int, int), List<TreeRef>> _treeGrid = new();
	private readonly HashSet<TreeRef> _hidden = new();
	private (int, int, int, int) _nearCells = new(int.MinValue, 0, 0, 0);
	private readonly List<Rid> _shapes = new();

	private sealed record Kind(string Slot, int Seed, float Collider, float Range, bool Shadow,
		float Canopy = 0f, float CanopyHeight = 0f, float Sway = 0f)
	{
		/// <summary>
		/// The half-width used for the ground minimum under an instance. Ground cover falls to
		/// 0.08.
		/// </summary>
		public float Footprint => Slot switch
		{
			"tree_round_a" or "tree_round_b" or "tree_pine_a" or "tree_pine_b" => 0.55f,
			"boulder_a" => 0.9f,
			"boulder_b" => 0.45f,
			"cliff_rock" or "cliff_rock_b" => 1.3f,
			"bush_a" or "bush_b" => 0.45f,
			"stump" => 0.35f,
			"log" => 0.5f,
			"border_stone" => 0.2f,
			_ => 0.08f,
		};

		/// <summary>
		/// Border stones count as rock, so they get the slope rejection in Add.
		/// </summary>
		public bool IsRock => Slot.StartsWith("boulder") || Slot.StartsWith("cliff") || Slot == "border_stone";
	}

	/// <summary>One tree instance already in a chunk batch: its kind, the MultiMesh holding it,
	/// its index there, and its fitted transform and tint, restored as they were on settle.</summary>
	private sealed record TreeRef(Kind Kind, MultiMesh Static, int Index, Transform3D Xf, Color Tint);

	/// <summary>One per-kind batch for the close pass, drawn with the kind's own leaf-card material.</summary>
	private sealed class NearBatch
	{
		public Mesh Mesh;
		public ShaderMaterial Material;
		public Transform3D Fit;
		public MultiMeshInstance3D Instance;
		public readonly List<TreeRef> Items = new();
	}
}
