using Godot;

namespace RaltaFen.Game;

/// An endless natural terrain shell surrounding the walkable map, so the horizon
/// is actual rolling hills (not an abrupt cliff) and faraway peaks slide past.
public static class FarLand
{
	const float Extent = 1200f, CellSize = 16f;

	public static Node3D Build()
	{
		var root = new Node3D { Name = "FarLand" };
		var hf = Terrain.Heightfield.Get();

		// Same atmospheric grassland shader as the play field, so the town and the
		// rolling hills read as one coherent green world.
		var farGrass = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/outer_land.gdshader") };
		farGrass.SetShaderParameter("tex_grass", GD.Load<Texture2D>("res://assets/textures/terrain_grass.png"));
		farGrass.SetShaderParameter("noise_tex", Terrain.TerrainBuilder.NoiseTexture);
		farGrass.SetShaderParameter("fade_start", 420f);
		farGrass.SetShaderParameter("fade_end", 1150f);
		SkyController.RegisterFade(farGrass);

		var centre = new Vector2(0, -65);                          // ring hole = the real field centre
		var noise = new FastNoiseLite { Seed = 44, Frequency = 0.0035f, FractalOctaves = 4 };
		const int n = 150;
		float H(float x, float z)
		{
			// Inside the map the game's heightfield is used directly; beyond it,
			// the edge height blends into rolling outer hills.
			float dx = Mathf.Max(Terrain.MountainDesign.MinX - x, Mathf.Max(0f, x - Terrain.MountainDesign.MaxX));
			float dz = Mathf.Max(Terrain.MountainDesign.MinZ - z, Mathf.Max(0f, z - Terrain.MountainDesign.MaxZ));
			float d = Mathf.Sqrt(dx*dx + dz*dz);
			// Sinks the shell 2.5 below the real terrain inside the map, so the shell does not
			// poke through the terrain where the two overlap.
			if (d <= 0f) return hf.Sample(x, z) - 2.5f;
			float edge = hf.Sample(Mathf.Clamp(x, Terrain.MountainDesign.MinX, Terrain.MountainDesign.MaxX), Mathf.Clamp(z, Terrain.MountainDesign.MinZ, Terrain.MountainDesign.MaxZ));
			float outer = Mathf.SmoothStep(0f, 1f, d / 260f);
			float land = (noise.GetNoise2D(x, z) * 0.5f + 0.45f) * Mathf.Lerp(6f, 55f, outer);
			// Across the first 70 units beyond the edge, the height blends from the clamped edge
			// height to noise hills. The hills grow from about 6 up to 55 tall by 260 units out.
			return Mathf.Lerp(edge - 0.3f, land, Mathf.SmoothStep(0f, 1f, d / 70f));
		}
		var heights = new float[(n + 1) * (n + 1)];
		// The grid spans 2 * Extent centred on the field centre, so n = 150 cells of 16 units
		// covers 2400 units.
		Vector3 V(int i, int j) => new Vector3(centre.X - Extent + i * CellSize, heights[j * (n + 1) + i], centre.Y - Extent + j * CellSize);
		for (int j = 0; j <= n; j++)
		for (int i = 0; i <= n; i++)
			heights[j * (n + 1) + i] = H(centre.X - Extent + i * CellSize, centre.Y - Extent + j * CellSize);

		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		for (int j = 0; j < n; j++)
		for (int i = 0; i < n; i++)
		{
			Vector3 c = V(i, j) + new Vector3(8, 0, 8);            // cell centre
			// Cells are skipped 24 units inside the map rectangle. This leaves an overlap with the
			// real terrain, so no gap shows at the seam.
			if (c.X > -136 && c.X < 136 && c.Z > -276 && c.Z < 146) continue;   // hole for the map
			Vector3 v00 = V(i, j), v10 = V(i + 1, j), v11 = V(i + 1, j + 1), v01 = V(i, j + 1);
			// Two triangles per cell share the diagonal from v00 to v11.
			st.AddVertex(v00); st.AddVertex(v10); st.AddVertex(v11);
			st.AddVertex(v00); st.AddVertex(v11); st.AddVertex(v01);
		}
		st.GenerateNormals();
		root.AddChild(new MeshInstance3D { Name = "OuterLand", Mesh = st.Commit(), MaterialOverride = farGrass, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
		return root;
	}
}
