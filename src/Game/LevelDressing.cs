using System;
using System.Collections.Generic;
using System.Linq;
using RaltaFen.Ai;
using RaltaFen.Game.Terrain;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Props that dress the mountain: landmarks, the places at the ends of the branch trails,
/// signposts, railings along the downhill runs, the yard at spawn and the clearings. Also
/// drives the lanterns and lights that come on at night.
/// </summary>
public static partial class LevelDressing
{
	static readonly float Hw = 2.3f;
	static Heightfield Hf => Heightfield.Get();

	public enum AnimKind { Flag, Rotor, Lantern, Wings }

	/// <summary>Lights that come on when the sun drops; driven from the game clock.</summary>
	static readonly List<ShaderMaterial> Lanterns = new();
	static readonly List<OmniLight3D> NightLights = new();
	static readonly StringName GlowParam = "glow";

	// Fixed anchors on the plateau.
	public static Vector3 GiantTreeSpot => MountainDesign.PlateauPoint(MathF.PI, 0.55f);
	public static Vector3 FlagSpot => MountainDesign.Get().SummitPoint;
	public static Vector3 WindmillSpot => MountainDesign.PlateauPoint(-MathF.PI / 2f, 0.6f);

	/// <summary>Places where truffles must not be buried.</summary>
	public static bool BlocksTruffle(Vector3 p) =>
		Flat(p).DistanceTo(Flat(GiantTreeSpot)) < 6f ||
		Flat(p).DistanceTo(Flat(FlagSpot)) < 3f ||
		Flat(p).DistanceTo(Flat(WindmillSpot)) < 5f;

	/// <summary>A dead-end place: its name, the line said on arrival ({0} is the recipient)
	/// and how its props are built from the trail end, the heading and the side direction.</summary>
	sealed record Place(string Name, string Line, Action<Node3D, Vector3, Vector3, Vector3> Build);

	static readonly Place[] Places =
	{
		new("picnic", "A secret picnic spot... I'll bring {0} here for a snack!", (root, end, ahead, side) =>
		{
			Put(root, "picnic", end + ahead * 2.6f, Yaw(ahead) + 15f);
			Put(root, "flower_pot", end + ahead * 2.4f + side * 2.2f, 0f);
			Put(root, "stump", end + ahead * 2.2f - side * 2.4f, 40f, 1f, 0.4f);
		}),
		new("hut", "A tiny hut! {0} and I could shelter here when it rains.", (root, end, ahead, side) =>
		{
			Put(root, "hut", end + ahead * 2.9f, Yaw(-ahead), 0.72f, 1.4f);
			Put(root, "flower_pot", end + ahead * 1.6f + side * 1.9f, 0f);
		}),
		new("viewpoint", "What a view! {0} has to see this at sunset.", (root, end, ahead, side) =>
		{
			Put(root, "bench", end + ahead * 2.8f + side * 1.3f, Yaw(ahead), 1f, 0.5f);
			Put(root, "telescope", end + ahead * 2.8f - side * 1.5f, Yaw(ahead), 1f, 0.3f);
		}),
		new("campfire", "A campfire spot. Roasting chestnuts here with {0} would be perfect.", (root, end, ahead, side) =>
		{
			var fire = Put(root, "campfire", end + ahead * 2.4f, 0f);
			Fx.AttachFire(fire, new Vector3(0, 0.15f, 0), 0.8f, NightLights);
			Put(root, "log", end + ahead * 2.4f + side * 1.8f, Yaw(ahead), 1f, 0.4f);
			Put(root, "log", end + ahead * 3.9f, Yaw(side), 1f, 0.4f);
		}),
		new("haybales", "Warm hay bales in the sun... the perfect nap spot for {0} and me.", (root, end, ahead, side) =>
		{
			Put(root, "hay_bale", end + ahead * 2.8f + side * 1.2f, Yaw(side), 1f, 0.7f);
			Put(root, "hay_bale", end + ahead * 2.6f - side * 1.4f, Yaw(side) + 60f, 1f, 0.7f);
			Put(root, "hay_bale", end + ahead * 3.8f, Yaw(ahead) + 20f, 0.85f, 0.6f);
			Put(root, "flower_pot", end + ahead * 1.6f + side * 2.4f, 0f);
		}),
		new("garden", "Wild flowers! I'd pick a bouquet for {0}... right after the truffle.", (root, end, ahead, side) =>
		{
			Put(root, "garden_bed", end + ahead * 2.8f, Yaw(side), 1f, 0.7f);
			Put(root, "flower_pot", end + ahead * 2.4f + side * 2.4f, 0f);
			Put(root, "flower_pot", end + ahead * 2.4f - side * 2.4f, 0f);
			for (int k = 0; k < 7; k++)
				Put(root, k % 3 == 0 ? "flower_pink" : k % 3 == 1 ? "flower_yellow" : "flower_blue",
					end + ahead * (1.2f + k % 3 * 0.9f) + side * (k - 3) * 0.7f, k * 51f);
		}),
		new("lanterns", "Lanterns everywhere! This must glow at night... a date spot for {0} and me?", (root, end, ahead, side) =>
		{
			foreach (float s in new[] { -1f, 1f })
				Lantern(root, end + ahead * 2.6f + side * s * 2.4f, Yaw(-ahead), s > 0f);
			Put(root, "bench", end + ahead * 3f, Yaw(-ahead) + 180f, 1f, 0.5f);
		}),
		new("well", "A wishing well... I wish {0} the happiest day ever.", (root, end, ahead, side) =>
		{
			Put(root, "well", end + ahead * 2.8f, Yaw(-ahead), 1f, 1.1f);
			Put(root, "flower_pot", end + ahead * 1.8f + side * 2f, 0f);
		}),
	};

	public static void Build(Node3D world)
	{
		// The lists are static and would otherwise keep nodes from an earlier world.
		Lanterns.Clear();
		NightLights.Clear();
		var root = new Node3D { Name = "Dressing" };
		world.AddChild(root);
		var design = MountainDesign.Get();

		// Each part is built on its own: one that fails must not take the rest of the
		// mountain with it.
		Guarded("landmarks", () => Landmarks(root, design));
		Guarded("dead ends", () => DeadEnds(root, design));
		Guarded("signposts", () => Signposts(root, design));
		Guarded("railings", () => Railings(root, design));
		Guarded("yard", () => Yard(root));
		Guarded("clearings", () => Clearings(root, design));

		GD.Print($"[dressing] {root.GetChildCount()} props, {Lanterns.Count} lanterns");
	}

	internal static void Guarded(string name, Action build)
	{
		try { build(); }
		catch (Exception ex) { GD.PushError($"[dressing] {name} skipped: {ex}"); }
	}

	/// <summary>Lanterns and night lights follow the game clock.</summary>
	public static void UpdateLife(float hour)
	{
		// 1 at night: fades in between 18:12 and 19:18, out between 05:48 and 06:48.
		float night = Mathf.Max(Mathf.SmoothStep(18.2f, 19.3f, hour),
			1f - Mathf.SmoothStep(5.8f, 6.8f, hour));
		foreach (var m in Lanterns)
			m.SetShaderParameter(GlowParam, night);
		foreach (var l in NightLights)
		{
			// Hidden below 5% glow, so unlit lights cost nothing.
			l.Visible = night > 0.05f;
			l.LightEnergy = 1.6f * night;
		}
	}

	/// <summary>The giant tree, the summit flag, the windmill and the arch on the forest trail.</summary>
	static void Landmarks(Node3D root, MountainDesign d)
	{
		Put(root, "giant_tree", GiantTreeSpot, 20f, 1f, 1.6f);
		Animate(Put(root, "summit_flag", FlagSpot, 0f, 1f, 0.25f), AnimKind.Flag);
		var away = FlagSpot - WindmillSpot;
		away.Y = 0;
		Animate(Put(root, "windmill", WindmillSpot, Yaw(away.Normalized()), 1f, 2f), AnimKind.Rotor);

		// An arch over the main trail out of the forest.
		var trail = d.ForestTrails.FirstOrDefault(t => t.Name == "forest-main");
		if (trail != null && trail.Points.Count > 10)
		{
			// Count > 10 keeps i - 1 and i + 1 in range. For 11 points, i = 4, so points 3 and 5
			// are read.
			int i = (int)(trail.Points.Count * 0.42f);
			var at = trail.Points[i];
			var tangent = trail.Points[i + 1] - trail.Points[i - 1];
			tangent.Y = 0;
			ArchOverTrail(root, at, tangent.Normalized());
		}
	}

	/// <summary>A rock arch turned so the trail runs between its pillars, with a collider
	/// under each pillar.</summary>
	static void ArchOverTrail(Node3D root, Vector3 at, Vector3 tangent)
	{
		// The collider argument is 0, so Put adds no centre cylinder; each pillar gets its own
		// below. The rotation is set later, after the mesh is measured.
		var arch = Put(root, "rock_arch", at, 0f, 1.25f, 0f);
		var skin = FindMesh(arch);
		if (skin?.Mesh == null) return;

		// Mesh space to the arch's space, so every node transform on the way is applied.
		var meshToNode = Transform3D.Identity;
		// Each parent's transform is applied after the child's, walking up until the arch itself.
		// The arch's own transform is left out, since its rotation is set below.
		for (Node n = skin; n != null && n != arch; n = n.GetParent())
			if (n is Node3D nd) meshToNode = nd.Transform * meshToNode;
		var verts = skin.Mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex].AsVector3Array()
			.Select(v => meshToNode * v).ToArray();

		float minY = verts.Min(v => v.Y), height = verts.Max(v => v.Y) - minY;
		// Feet are the vertices in the lowest 18% of the arch's height.
		var feet = verts.Where(v => v.Y < minY + height * 0.18f).ToArray();
		float cx = feet.Average(v => v.X), cz = feet.Average(v => v.Z);
		float span = feet.Max(v => v.X) - feet.Min(v => v.X);
		float depth = feet.Max(v => v.Z) - feet.Min(v => v.Z);
		// The pillars stand apart along the long axis of the feet.
		bool longX = span >= depth;
		// Splitting at the feet centroid along the long axis gives one group per pillar. Neither
		// group is empty, as long as the feet are not all at one coordinate.
		var left = feet.Where(v => (longX ? v.X - cx : v.Z - cz) < 0f).ToArray();
		var right = feet.Where(v => (longX ? v.X - cx : v.Z - cz) >= 0f).ToArray();

		// Turn the arch so the line between its pillars runs across the trail.
		var wdir = new Vector3(-tangent.Z, 0, tangent.X); // across the trail, world
		var mdir = longX ? Vector3.Right : Vector3.Back;  // across the trail, in the mesh
		// Difference of the two headings, measured from +Z. It turns the mesh's across-axis onto
		// the world's across-trail direction.
		float yaw = Mathf.Atan2(wdir.X, wdir.Z) - Mathf.Atan2(mdir.X, mdir.Z);
		arch.Rotation = new Vector3(0, yaw, 0);

		foreach (var pillar in new[] { left, right })
		{
			var c = Mid(pillar);
			var local = new Vector3(c.X, minY, c.Z);
			var world = arch.GlobalTransform * local;
			// The radius is 85% of the farthest foot vertex from the pillar centre, scaled like
			// the arch. The arch is scaled evenly, so X stands for all axes.
			Collider(root, world, FootReach(pillar, c) * arch.Scale.X, Layers.World);
		}
	}

	static Vector3 Mid(Vector3[] f) => new(f.Average(v => v.X), 0, f.Average(v => v.Z));
	static float FootReach(Vector3[] f, Vector3 c) =>
		f.Max(v => new Vector2(v.X - c.X, v.Z - c.Z).Length()) * 0.85f;

	/// <summary>Each branch trail ends in one of the places, with a zone that says its line
	/// the first time the player walks in.</summary>
	static void DeadEnds(Node3D root, MountainDesign d)
	{
		// Branches past the number of places get no place. With fewer branches, the last places go
		// unused.
		for (int i = 0; i < d.Branches.Count && i < Places.Length; i++)
		{
			var t = d.Branches[i];
			var list = t.Points;
			var end = list[^1];
			// The heading is taken over the last five steps, or from the first point on short
			// trails.
			var before = t.Points[Math.Max(0, t.Points.Count - 6)];
			var heading = end - before; heading.Y = 0;
			// A near-zero heading would normalise badly, so it falls back to Forward.
			heading = heading.LengthSquared() > 0.01f ? heading.Normalized() : Vector3.Forward;
			var side = new Vector3(-heading.Z, 0, heading.X);

			var place = Places[i];
			place.Build(root, end, heading, side);

			var zone = new ZoneTrigger
			{
				Name = "Spot_" + place.Name,
				Size = new Vector3(7, 5, 7),
				// Pushed into the place and raised a little.
				Position = end + heading * 1.5f + Vector3.Up * 1.5f,
			};
			// Each zone has its own flag, so each line is said once per build.
			bool said = false;
			zone.Changed = (pig, inside) =>
			{
				if (!inside || said) return;
				said = true;
				GameRoot.Current?.Fx.SpeechBubble(pig,
					string.Format(place.Line, GameState.Instance.RecipientName), 4f);
			};
			root.AddChild(zone);
		}
	}

	/// <summary>A sign at each fork, set toward the mountain centre and facing back out.</summary>
	static void Signposts(Node3D root, MountainDesign d)
	{
		foreach (var t in d.Branches)
		{
			var fork = d.Main.Points[t.JunctionIndex];
			var toward = (new Vector3(MountainDesign.Center.X - fork.X, 0,
				MountainDesign.Center.Y - fork.Z)).Normalized();
			Put(root, "signpost", fork + toward * 3.4f, Yaw(-toward), 1f, 0.2f);
		}
	}

	// ---------- railings along the downhill routes ----------

	static void Railings(Node3D root, MountainDesign d)
	{
		// Posts go into one MultiMesh per map cell, ropes into one mesh per cell.
		const float RailLen = 5f;
		var mesh = MeshMerge.ForScatter(AssetLibrary.HasGenerated("post") ? "post" : "railing");
		float height = AssetLibrary.HeightFor(AssetLibrary.HasGenerated("post") ? "post" : "railing");
		float poleHeight = height - 0.14f;
		var posts = new Dictionary<(int, int), List<Transform3D>>();
		var ropes = new Dictionary<(int, int), SurfaceTool>();
		int total = 0;

		foreach (var run in TerrainBuilder.DownhillRuns(Hf, d))
		{
			// Starting at RailLen puts a post at the first point of each run.
			float since = RailLen;
			Vector3? prev = null;
			for (int i = 0; i < run.Count; i++)
			{
				if (i > 0) since += run[i].C.DistanceTo(run[i - 1].C);
				if (since < RailLen) continue;
				since = 0;
				var (cl, dir) = run[i];
				// Posts stand at the width Hw minus 0.1 to the side of the centreline.
				var p = cl + dir * (Hw - 0.1f);
				// No posts on the bridge or in the water.
				if (Water.InBridgeSpan(p.X, p.Z, 0.8f) || Water.InSlice(p.X, p.Z, 0.3f))
				{
					// Clearing prev stops a rope from spanning a bridge or water gap.
					prev = null;
					continue;
				}
				p.Y = Hf.GroundUnder(p.X, p.Z, 0.18f) - 0.1f;
				var cell = CellOf(p);
				if (!posts.TryGetValue(cell, out var list)) posts[cell] = list = new();
				list.Add(new Transform3D(
					Basis.FromEuler(new Vector3(0, (float)GD.RandRange(0, Mathf.Tau), 0)), p));
				total++;

				var pole = p + Vector3.Up * poleHeight;
				// A rope is strung only to a post less than 8.5 away and less than 0.7 higher or
				// lower.
				if (prev is Vector3 a && a.DistanceTo(pole) < RailLen + 3.5f &&
				    Mathf.Abs(a.Y - pole.Y) < 0.7f)
				{
					if (!ropes.TryGetValue(cell, out var st))
					{
						ropes[cell] = st = new();
						st.Begin(Mesh.PrimitiveType.Triangles);
					}
					// The rope goes into the cell of the post it ends at.
					RopeSegment(st, a, pole, 0.1f);
				}
				prev = pole;
			}
		}
		var railMat = new StandardMaterial3D { AlbedoColor = new Color(0.8f, 0.62f, 0.34f), Roughness = 0.9f };
		foreach (var ((cx, cz), list) in posts)
		{
			var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh.Mesh, InstanceCount = list.Count };
			for (int k = 0; k < list.Count; k++) mm.SetInstanceTransform(k, list[k] * mesh.Fit);
			root.AddChild(new MultiMeshInstance3D
			{
				Name = $"Posts_{cx}_{cz}", Multimesh = mm, MaterialOverride = mesh.Override,
				VisibilityRangeEnd = 240, VisibilityRangeEndMargin = 10,
			});
			// Every rope lies in a cell that has a post, so this loop reaches every rope mesh.
			if (!ropes.TryGetValue((cx, cz), out var st)) continue;
			st.GenerateNormals();
			root.AddChild(new MeshInstance3D
			{
				Name = $"Ropes_{cx}_{cz}", Mesh = st.Commit(),
				MaterialOverride = railMat,
				VisibilityRangeEnd = 240, VisibilityRangeEndMargin = 10,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			});
		}
		GD.Print($"[dressing] {total} railing posts");
	}

	/// <summary>The 48 m map cell a point falls in.</summary>
	internal static (int, int) CellOf(Vector3 p) =>
		((int)Mathf.Floor(p.X / 48f), (int)Mathf.Floor(p.Z / 48f));

	/// <summary>One hanging strand: six segments with a sag, appended to the cell's surface.</summary>
	static void RopeSegment(SurfaceTool st, Vector3 a, Vector3 b, float sag)
	{
		const int Segs = 6;
		const int Sides = 5;
		const float R = 0.035f;
		Vector3 Sample(int i)
		{
			float u = i / (float)Segs;
			// A parabola that is 0 at both ends and sags most at u = 0.5, where 4·0.25 = 1, so the
			// drop equals sag.
			return a.Lerp(b, u) + Vector3.Down * (sag * 4 * u * (1 - u));
		}
		var t = (b - a).Normalized();
		var u1 = t.Cross(Vector3.Up).Normalized();
		// A vertical rope has a zero cross product, so Right is used instead.
		if (u1.LengthSquared() < 0.01f) u1 = Vector3.Right;
		var v1 = u1.Cross(t);
		for (int i = 0; i < Segs; i++)
		{
			var p = Sample(i); var q = Sample(i + 1);
			for (int s = 0; s < Sides; s++)
			{
				float a0 = s * Mathf.Tau / Sides, a1 = (s + 1) * Mathf.Tau / Sides;
				var o0 = (u1 * Mathf.Cos(a0) + v1 * Mathf.Sin(a0)) * R;
				var o1 = (u1 * Mathf.Cos(a1) + v1 * Mathf.Sin(a1)) * R;
				st.AddVertex(p + o0); st.AddVertex(q + o0); st.AddVertex(q + o1);
				st.AddVertex(p + o0); st.AddVertex(q + o1); st.AddVertex(p + o1);
			}
		}
	}

	// ---------- the yard at spawn ----------

	static void Yard(Node3D root)
	{
		// A little garden around the yard at spawn.
		Put(root, "well", new Vector3(-34, 0, 147), 30, 1f, 1.1f);
		Put(root, "mailbox", new Vector3(30, 0, 134), -90, 1f, 0.2f);
		Put(root, "washing_line", new Vector3(-31, 0, 163), 10);
		// A stack of hay bales.
		Put(root, "hay_bale", new Vector3(35, 0, 161), 20, 1f, 0.7f);
		Put(root, "hay_bale", new Vector3(37.6f, 0, 158.4f), 70, 1f, 0.7f);
		Put(root, "hay_bale", new Vector3(34.2f, 0, 156.8f), 110, 0.9f, 0.6f);
		// Veg patch and pots.
		Put(root, "garden_bed", new Vector3(-6, 0, 165), 0, 1f, 0.8f);
		Put(root, "garden_bed", new Vector3(1.5f, 0, 165), 0, 1f, 0.8f);
		Put(root, "flower_pot", new Vector3(-10.5f, 0, 152.2f), 0);
		Put(root, "flower_pot", new Vector3(-21.5f, 0, 152.2f), 40);
		Put(root, "flower_pot", new Vector3(16.5f, 0, 154.5f), 80);
		// Lanterns: two by the doors (with light), one on the path.
		Lantern(root, new Vector3(-7, 0, 141), 0, true);
		Lantern(root, new Vector3(11, 0, 141), 180, true);
		Lantern(root, new Vector3(6, 0, 121), 90, false);
	}

	/// <summary>Every other clearing gets, in turn, a ring of mushrooms, a log and a stump,
	/// or a patch of flowers.</summary>
	static void Clearings(Node3D root, MountainDesign d)
	{
		// A fixed seed gives the same clearing props on every build.
		var rnd = new RandomNumberGenerator { Seed = 4242 };
		for (int i = 0; i < d.Clearings.Count; i += 2)
		{
			var c = d.Clearings[i];
			var flat = new Vector3(c.X, 0, c.Z);
			// Cycles through mushrooms, log and stump, then flowers, over the clearings used.
			switch (i / 2 % 3)
			{
				case 0: // a ring of mushrooms
					for (int k = 0; k < 9; k++)
					{
						float a = k * Mathf.Tau / 9 + rnd.RandfRange(-0.15f, 0.15f);
						Put(root, "deco_mushrooms", flat + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * c.Y * 0.75f, rnd.RandfRange(0, 360));
					}
					break;
				case 1: // a log on one side, a stump on the other
					Put(root, "log", flat + new Vector3(c.Y * 0.6f, 0, 0), rnd.RandfRange(0, 360), 1f, 0.4f);
					Put(root, "stump", flat + new Vector3(-c.Y * 0.55f, 0, c.Y * 0.3f), rnd.RandfRange(0, 360), 1f, 0.4f);
					break;
				default: // a patch of flowers of one colour
					// Here i/2 % 3 is 2, so i/2 % 9 is 2, 5 or 8, and the colours cycle pink,
					// yellow, blue.
					string flower = (i / 2 % 9 < 3) ? "flower_pink" : (i / 2 % 9 < 6) ? "flower_yellow" : "flower_blue";
					for (int k = 0; k < 7; k++)
					{
						float a = rnd.RandfRange(0, Mathf.Tau);
						// The square root spreads the flowers evenly over the disc instead of
						// bunching them at the centre.
						float dist = c.Y * Mathf.Sqrt(rnd.Randf()) * 0.6f;
						Put(root, flower, flat + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * dist, rnd.RandfRange(0, 360));
					}
					break;
			}
		}
	}

	static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);

	static float Yaw(Vector3 dir) => Mathf.RadToDeg(Mathf.Atan2(dir.X, dir.Z));

	/// <summary>Places a prop on the lowest ground under its footprint, so it does not
	/// float on a slope, with an optional cylinder collider.</summary>
	static Node3D Put(Node3D parent, string slot, Vector3 at, float yawDeg,
		float scale = 1f, float collider = 0f)
	{
		// Flowers and mushrooms planned near the water are moved 3 m along X.
		if ((slot.StartsWith("flower_") || slot == "deco_mushrooms")
			&& Water.NearWater(at.X, at.Z, 0.3f)) at = at with { X = at.X + 3f };
		// The variant seed comes from the position, so the same spot always picks the same
		// variant.
		var node = AssetLibrary.Instantiate(slot, (int)(at.X * 13 + at.Z * 7));
		parent.AddChild(node);
		var box = GlbLoader.LocalAabb(node).Size * scale;
		// The ground is sampled over 40% of the smaller footprint side, and the prop is set on the
		// lowest point found.
		float footprint = Mathf.Min(box.X, box.Z) * 0.4f;
		node.GlobalPosition = new Vector3(at.X, Hf.FootprintMin(at.X, at.Z, footprint) - 0.05f, at.Z);
		node.RotationDegrees = new Vector3(0, yawDeg, 0);
		node.Scale = Vector3.One * scale;
		if (collider > 0f)
			Collider(parent, at, collider, slot is "windmill" or "hut" or "well" ? Layers.World : Layers.Vegetation);
		return node;
	}

	static void Collider(Node3D parent, Vector3 at, float radius, uint layer = Layers.World)
	{
		var body = new StaticBody3D { Name = "PropCollider", CollisionLayer = layer, CollisionMask = 0 };
		body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = 3f } });
		parent.AddChild(body);
		// A cylinder 3 high centred 1.5 up covers from the sampled ground up to 3.
		body.GlobalPosition = new Vector3(at.X, Hf.Sample(at.X, at.Z) + 1.5f, at.Z);
	}

	static void Lantern(Node3D parent, Vector3 at, float yawDeg, bool light)
	{
		var lamp = Put(parent, "lantern", at, yawDeg, collider: 0.15f);
		var mat = Animate(lamp, AnimKind.Lantern);
		if (mat != null) Lanterns.Add(mat);
		if (!light) return;
		var l = new OmniLight3D
		{
			LightColor = new Color(1, 0.78f, 0.45f),
			OmniRange = 9f, LightEnergy = 0f, Visible = false, ShadowEnabled = false,
		};
		parent.AddChild(l);
		// The light sits 1.9 above the lantern's base.
		l.GlobalPosition = lamp.GlobalPosition + Vector3.Up * 1.9f;
		NightLights.Add(l);
	}

	// ---------------------------------------------------------------- motion

	/// <summary>
	/// Gives a prop motion through a shader, without editing the asset:
	///   flag    the cloth is split off the pole and waves.
	///   rotor   the sails are cut out of the mesh and turned by a spinner node.
	///   lantern glows at night.
	///   wings   flap about the thinner axis of the model, with a random phase.
	/// Returns the shader material when the prop itself got one, otherwise null.
	/// </summary>
	public static ShaderMaterial Animate(Node3D prop, AnimKind kind)
	{
		var mi = FindMesh(prop);
		if (mi?.Mesh == null) return null;
		// Material lookup order: instance override first, then the surface override, then the
		// mesh's own material.
		var src = mi.MaterialOverride ?? mi.GetSurfaceOverrideMaterial(0) ?? mi.Mesh.SurfaceGetMaterial(0);
		var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/prop_anim.gdshader") };
		if (src is BaseMaterial3D bs)
		{
			mat.SetShaderParameter("albedo_tex", bs.AlbedoTexture);
			mat.SetShaderParameter("albedo_color", bs.AlbedoColor);
		}
		var verts = mi.Mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
		var box = mi.Mesh.GetAabb();

		switch (kind)
		{
			case AnimKind.Flag:
			{
				// The pole runs up through the cloth, so height alone does not separate them.
				// Find the pole from the middle band first; a cloth vertex is then anything
				// well off it, and only those move.
				var pole = verts.Where(v => v.Y > box.Position.Y + box.Size.Y * 0.30f
					&& v.Y < box.Position.Y + box.Size.Y * 0.55f).ToArray();
				if (pole.Length == 0) return null;
				var axis = new Vector3(pole.Average(v => v.X), 0, pole.Average(v => v.Z));
				float poleRadius = pole.Select(v => new Vector2(v.X - axis.X, v.Z - axis.Z).Length())
					.OrderBy(r => r).ElementAt((int)(pole.Length * 0.9f));
				float clothY = box.Position.Y + box.Size.Y * 0.5f;
				var off = verts.Where(v => v.Y > clothY
					&& new Vector2(v.X - axis.X, v.Z - axis.Z).Length() > poleRadius * 1.6f)
					.Select(v => new Vector3(v.X - axis.X, 0, v.Z - axis.Z)).ToArray();
				if (off.Length == 0) return null;
				var dir = new Vector3(off.Average(v => v.X), 0, off.Average(v => v.Z));
				// Fall back to +X if the cloth sits evenly around the pole.
				dir = dir.LengthSquared() > 1e-6f ? dir.Normalized() : Vector3.Right;
				float width = off.Max(v => v.Dot(dir));
				mat.SetShaderParameter("mode", 1);
				mat.SetShaderParameter("pole", axis + dir * poleRadius);
				mat.SetShaderParameter("cloth_dir", dir);
				mat.SetShaderParameter("wave_dir", new Vector3(-dir.Z, 0, dir.X));
				mat.SetShaderParameter("cloth_width", width);
				mat.SetShaderParameter("cloth_min_y", box.Position.Y);
				mat.SetShaderParameter("amount", width * 0.2f);
				mat.SetShaderParameter("speed", 1.1f);
				// Only the cloth gets the shader; the pole keeps its material and stays still.
				var cloth = SplitMesh(mi, (c, _, _, _) => c.Y > clothY
					&& new Vector2(c.X - axis.X, c.Z - axis.Z).Length() > poleRadius * 1.5f);
				if (cloth != null) cloth.MaterialOverride = mat;
				// Returns null, so a flag never joins the lantern list, even when it is animated.
				return null;
			}
			case AnimKind.Rotor:
			{
				// The model has no separate sails: find the hub at the front of the upper part
				// along the facing axis, then cut out the faces around it.
				var front = verts.Where(v => v.Y > box.Position.Y + box.Size.Y * 0.4f).ToArray();
				var tail = verts.Where(v => v.Y < box.Position.Y + box.Size.Y * 0.35f).ToArray();
				if (front.Length == 0 || tail.Length == 0) return null;
				float fx = front.Max(v => v.X) - front.Min(v => v.X);
				float fz = front.Max(v => v.Z) - front.Min(v => v.Z);
				var axis = fx > fz ? Vector3.Back : Vector3.Right;
				// Point the axis the way the upper part leans away from the base.
				if (tail.Average(v => v.Dot(axis)) > front.Average(v => v.Dot(axis))) axis = -axis;
				float withFront = front.Max(v => v.Dot(axis));
				float size = Mathf.Max(box.Size.X, box.Size.Z);
				// The nose is the front 14% of the largest horizontal size along the axis.
				var nose = front.Where(v => v.Dot(axis) > withFront - size * 0.14f).ToArray();
				var hub = new Vector3(nose.Average(v => v.X), nose.Average(v => v.Y), nose.Average(v => v.Z));
				float hubRadius = nose.Max(v => {
					var rel = v - hub;
					return (rel - axis * rel.Dot(axis)).Length();
				});
				// Only faces less than 10.5% of the size behind the hub can be cut as sails.
				float minAlong = hub.Dot(axis) - size * 0.105f;
				float reach = hubRadius * 1.55f;
				SplitRotor(mi, axis, hub, minAlong, reach);
				return null;
			}
			case AnimKind.Lantern:
				mat.SetShaderParameter("mode", 0);
				break;
			case AnimKind.Wings:
				var sz = box.Size;
				// The wings span the longer horizontal axis and flap about the thinner of the
				// other two.
				var span = sz.X >= sz.Z ? Vector3.Right : Vector3.Back;
				var flap = span == Vector3.Right
					? (sz.Y < sz.Z ? Vector3.Up : Vector3.Back)
					: (sz.Y < sz.X ? Vector3.Up : Vector3.Right);
				mat.SetShaderParameter("mode", 3);
				mat.SetShaderParameter("body", box.GetCenter());
				mat.SetShaderParameter("span_axis", span);
				mat.SetShaderParameter("flap_axis", flap);
				mat.SetShaderParameter("amount", 0.9f);
				mat.SetShaderParameter("speed", 1.0f);
				// A random phase, so props of the same kind do not flap in step.
				mat.SetShaderParameter("phase", (float)GD.RandRange(0, 6.28));
				break;
		}
		mi.MaterialOverride = mat;
		return mat;
	}

	/// <summary>Moves the picked triangles into a child mesh instance and leaves the rest in
	/// the original. Returns the child, or null when nothing (or everything) was picked.</summary>
	static MeshInstance3D SplitMesh(MeshInstance3D mi, Func<Vector3, Vector3, Vector3, Vector3, bool> pick)
	{
		var mesh = mi.Mesh;
		var arrays = mesh.SurfaceGetArrays(0);
		var p = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
		var idx = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
		if (idx.Length == 0) return null;
		var keep = new List<int>();
		var move = new List<int>();
		for (int t = 0; t < idx.Length; t += 3)
		{
			var a = p[idx[t]]; var b = p[idx[t + 1]]; var c = p[idx[t + 2]];
			(pick((a + b + c) / 3f, a, b, c) ? move : keep).Add(idx[t]);
			(pick((a + b + c) / 3f, a, b, c) ? move : keep).Add(idx[t + 1]);
			(pick((a + b + c) / 3f, a, b, c) ? move : keep).Add(idx[t + 2]);
		}
		// Returns null when every triangle lands on one side, so the prop keeps its single mesh.
		if (move.Count == 0 || keep.Count == 0) return null;
		var material = mi.MaterialOverride ?? mi.GetSurfaceOverrideMaterial(0) ?? mesh.SurfaceGetMaterial(0);
		mi.Mesh = Rebuild(keep, arrays, material);
		var part = new MeshInstance3D { Name = "Part", Mesh = Rebuild(move, arrays, material) };
		mi.AddChild(part);
		return part;
	}

	/// <summary>
	/// One surface rebuilt from the given indices over the full vertex arrays, with the
	/// material carried over.
	/// </summary>
	static ArrayMesh Rebuild(List<int> idx, Godot.Collections.Array arrays, Material material)
	{
		// Works on a copy, so the arrays read from the source mesh stay unchanged. Every vertex is
		// kept, and only the index list differs.
		var a = arrays.Duplicate();
		a[(int)Mesh.ArrayType.Index] = idx.ToArray();
		var m = new ArrayMesh();
		m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, a);
		m.SurfaceSetMaterial(0, material);
		return m;
	}

	sealed partial class Spinner : Node3D
	{
		public Vector3 Axis = Vector3.Forward, Hub;
		public float Speed = 1f;
		float _angle;
		public override void _Process(double delta)
		{
			_angle += Speed * (float)delta;
			var rot = new Basis(Axis, _angle);
			// Turns about the line through Hub rather than the origin. The offset Hub - rot*Hub
			// brings the hub back to where it was, so the sails spin in place.
			Transform = new Transform3D(rot, Hub - rot * Hub);
		}
	}

	/// <summary>
	/// Cuts the sails out of a rotor model: faces in front of the hub and within reach of
	/// it, connected to the hub itself, go onto a spinner; everything else stays.
	/// </summary>
	static void SplitRotor(MeshInstance3D mi, Vector3 axis, Vector3 hub, float minAlong, float maxRadius)
	{
		var mesh = mi.Mesh;
		var arrays = mesh.SurfaceGetArrays(0);
		var p = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
		var idx = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
		if (idx.Length == 0) return;
		int nt = idx.Length / 3;
		var band = new bool[nt];
		var onHub = new bool[nt];
		for (int t = 0; t < nt; t++)
		{
			var c = (p[idx[t * 3]] + p[idx[t * 3 + 1]] + p[idx[t * 3 + 2]]) / 3f;
			var rel = c - hub;
			float radial = (rel - axis * rel.Dot(axis)).Length();
			band[t] = c.Dot(axis) > minAlong && radial < maxRadius;
			// A triangle within 20% of the reach from the axis counts as touching the hub. Only
			// sets that hold such a triangle turn.
			onHub[t] = radial < maxRadius * 0.2f;
		}

		// Merge band triangles that share a corner position, so a blade meeting the hub at
		// one corner still comes off whole.
		var parent = Enumerable.Range(0, nt).ToArray();
		var first = new Dictionary<(int, int, int), int>();
		for (int t = 0; t < nt; t++)
		{
			if (!band[t]) continue;
			for (int k = 0; k < 3; k++)
			{
				var pt = p[idx[t * 3 + k]];
				// Positions are rounded to 1/2000 of a unit, so split vertices at the same spot,
				// such as seams with their own normals or UVs, count as one corner. For example, X
				// = 1.00024 and 1.00026 both round to 2000.
				var key = ((int)Mathf.Round(pt.X * 2000), (int)Mathf.Round(pt.Y * 2000),
					(int)Mathf.Round(pt.Z * 2000));
				// Joins this triangle's set to the set of the first band triangle seen at this
				// corner. Only band triangles are keyed, so a blade cannot join the tower through
				// a shared corner.
				if (first.TryGetValue(key, out int o)) parent[Find(t)] = Find(o);
				else first[key] = t;
			}
		}
		// The pieces of the band that reach the hub are the sails.
		var sails = new HashSet<int>();
		// Roots are taken after every merge is done, so each connected piece appears here once.
		for (int t = 0; t < nt; t++) if (band[t] && onHub[t]) sails.Add(Find(t));
		// Union-find lookup with path halving. As a local function it can be called above its
		// declaration, as the merge loop does.
		int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

		var spin = new List<int>();
		var stay = new List<int>();
		for (int t = 0; t < nt; t++)
		{
			var dest = band[t] && sails.Contains(Find(t)) ? spin : stay;
			dest.Add(idx[t * 3]); dest.Add(idx[t * 3 + 1]); dest.Add(idx[t * 3 + 2]);
		}

		// A model with no separate piece has no blade to turn.
		if (spin.Count == 0 || stay.Count == 0) return;
		var material = mi.MaterialOverride ?? mi.GetSurfaceOverrideMaterial(0) ?? mesh.SurfaceGetMaterial(0);
		mi.Mesh = Rebuild2(stay, arrays, material);
		mi.AddChild(new Spinner { Name = "Sails", Axis = axis, Hub = hub, Speed = 0.7f }
			.WithChild(new MeshInstance3D { Mesh = Rebuild2(spin, arrays, material) }));
	}

	/// <summary>Rebuild from indices into a fresh mesh over the full vertex arrays.</summary>
	static ArrayMesh Rebuild2(List<int> idx, Godot.Collections.Array arrays, Material material)
	{
		var a = arrays.Duplicate();
		a[(int)Mesh.ArrayType.Index] = idx.ToArray();
		var m = new ArrayMesh();
		m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, a);
		m.SurfaceSetMaterial(0, material);
		return m;
	}

	static MeshInstance3D FindMesh(Node node)
	{
		if (node is MeshInstance3D m && m.Mesh != null) return m;
		foreach (var c in node.GetChildren())
		{
			var f = FindMesh(c);
			if (f != null) return f;
		}
		return null;
	}
}
