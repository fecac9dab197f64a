using System.Collections.Generic;
using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

/// <summary>
/// Circular map of the landscape, baked once from the heightfield. Fog is lifted where rays from the camera reach the
/// ground; markers show the pig, the friend, spotted mud puddles and lasting scent crosses.
/// </summary>
public partial class Minimap : Control
{
    const int RaysX = 24, RaysY = 14;     // the real 3-D view is sampled here, not assumed as flat ground
    const float MaxRevealDistance = 45f;  // forward ray hits: ground revealed up to this far
    const float SpotRadius = 3f;          // reveal radius around the pig and each ground hit
    static readonly StringName P_pigxz = "pig_xz", P_yaw = "yaw", P_arrowangle = "arrow_angle", P_tint = "tint",
                               P_rosie = "rosie_xz", P_rosieAlpha = "rosie_alpha",
                               P_mud = "mud_xz", P_mudCount = "mud_count",
                               P_cross = "cross_xz", P_crossCount = "cross_count";
    ShaderMaterial _mat;
    readonly List<Vector3> _spots = new();
    readonly HashSet<MudPuddle> _seenMud = new();
    readonly List<ISniffTarget> _crosses = new();
    readonly Vector2[] _mudXz = new Vector2[MaxMud];
    readonly Vector2[] _crossXz = new Vector2[MaxCrosses];
    float _timer;
    static ImageTexture _mapTexture;

    // ── Scent marks: a smelt target leaves a lasting cross here ──
    /// <summary>A world reveal within this horizontal distance leaves a map cross at that target.</summary>
    public const float MarkScentDistance = 5f;
    const int MaxMud = 12, MaxCrosses = 4;

    /// <summary>Show a lasting cross for a smelt target. It stays while the target is still sniffable.</summary>
    public void MarkScent(ISniffTarget target)
    {
        // A duplicate mark is ignored, so one target never takes two shader slots.
        if (!_crosses.Contains(target)) _crosses.Add(target);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var hf = Heightfield.Get();
        var state = GameState.Instance;
        // The fog texture must be sized to the heightfield grid before it is bound below.
        state.EnsureExplored(hf.Nx, hf.Nz);

        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/minimap.gdshader") };
        // The baked texture is static and built only on the first _Ready, so later minimaps reuse
        // it and terrain changes after that are not reflected.
        _mat.SetShaderParameter("map_tex", _mapTexture ??= BuildMap(hf));
        _mat.SetShaderParameter("fog_tex", state.ExploredTexture);
        _mat.SetShaderParameter("world_min", new Vector2(hf.MinX, hf.MinZ));
        _mat.SetShaderParameter("world_size", new Vector2(hf.Nx, hf.Nz));
        _mat.SetShaderParameter("home_xz", new Vector2(LevelLayout.HousePos.X, LevelLayout.HousePos.Z));
        _mat.SetShaderParameter("summit_xz", MountainDesign.Center);

        var rect = new ColorRect { Material = _mat, MouseFilter = MouseFilterEnum.Ignore };
        rect.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(rect);
    }

    public void Refresh(GameRoot game)
    {
        var pigPos = game.Pig.GlobalPosition;
        _mat.SetShaderParameter(P_pigxz, new Vector2(pigPos.X, pigPos.Z));
        float yaw = game.Camera.Yaw;
        _mat.SetShaderParameter(P_yaw, yaw);
        var fwd = new Vector2(-Mathf.Sin(game.Pig.Yaw), -Mathf.Cos(game.Pig.Yaw));
        var right = new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        var up = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
        // Arrow angle is the pig's facing measured in the camera's screen frame, so the map arrow
        // turns with the camera yaw; e.g. pig facing the same way as the camera gives fwd·right 0,
        // fwd·up 1, angle 0.
        _mat.SetShaderParameter(P_arrowangle, Mathf.Atan2(fwd.Dot(right), fwd.Dot(up)));

        // Tint ramps from white to blue between hour 18.8 and 19.6; e.g. hour 19.2 gives dusk 0.5.
        float dusk = Mathf.Clamp((game.Clock.Hour - 18.8f) / 0.8f, 0f, 1f);
        _mat.SetShaderParameter(P_tint, new Color(1f, 1f, 1f, 1f).Lerp(new Color(.45f, .50f, .80f, 1f), dusk));

        // Without a friend node the marker sits at the gift spot, drawn at 0.55 alpha.
        var friendPos = game.Friend?.GlobalPosition ?? LevelLayout.GiftSpot;
        _mat.SetShaderParameter(P_rosie, new Vector2(friendPos.X, friendPos.Z));
        _mat.SetShaderParameter(P_rosieAlpha, game.Friend != null ? 1f : 0.55f);

        // Lasting smelt crosses — drop inactive ones and cap how many reach the shader.
        _crosses.RemoveAll(t => !t.SniffActive);
        int n = 0;
        foreach (var t in _crosses)
            if (n < MaxCrosses) _crossXz[n++] = new Vector2(t.SniffPosition.X, t.SniffPosition.Z);
        _mat.SetShaderParameter(P_cross, _crossXz);
        _mat.SetShaderParameter(P_crossCount, n);

        // Throttled: reveal the ground in view and spot visible mud four times a second.
        _timer -= (float)GetProcessDeltaTime();
        // The timer starts at 0, so the first Refresh reveals at once; afterwards reveals run
        // every 0.25 s.
        if (_timer > 0) return;
        _timer = 0.25f;

        RevealVisibleGround(game, pigPos);
        SpotMud(game, pigPos);
    }

    /// <summary>A mud puddle that is in view, within reveal distance and not hidden behind the terrain is marked on
    /// the map for good.</summary>
    void SpotMud(GameRoot game, Vector3 pig)
    {
        var cam = game.Camera;
        var hf = Heightfield.Get();
        bool changed = false;
        foreach (var m in game.Level.Mud)
        {
            if (_seenMud.Contains(m) || !m.IsInsideTree()) continue;
            var p = m.GlobalPosition + Vector3.Up * .3f;
            if (new Vector2(p.X - pig.X, p.Z - pig.Z).Length() > MaxRevealDistance || !cam.IsPositionInFrustum(p)) continue;
            var origin = cam.GlobalPosition; var d = (p - origin);
            float len = d.Length();
            // The march stops 1.5 m short of the puddle so the ground the puddle sits on is not
            // counted as blocking it; any earlier hit means terrain lies between camera and
            // puddle.
            if (MarchToGround(hf, origin, d / len, len - 1.5f) != null) continue; // still hidden behind the world
            _seenMud.Add(m); changed = true;
        }
        // Even with no new sighting the list is re-sent while any mud is known, so freed puddles
        // drop out and the count shrinks.
        if (!changed && _seenMud.Count == 0) return;
        int n = 0;
        // Only the first MaxMud (12) seen puddles reach the shader, in set order; freed puddles and
        // puddles no longer in the tree stay in the set but are skipped.
        foreach (var m in _seenMud) if (n < MaxMud && GodotObject.IsInstanceValid(m) && m.IsInsideTree()) _mudXz[n++] = new Vector2(m.GlobalPosition.X, m.GlobalPosition.Z);
        _mat.SetShaderParameter(P_mud, _mudXz);
        _mat.SetShaderParameter(P_mudCount, n);
    }

    /// <summary>Visibility comes from camera rays marched against the real terrain, not from a flat-ground model.</summary>
    void RevealVisibleGround(GameRoot game, Vector3 pig)
    {
        var cam = game.Camera;
        var hf = Heightfield.Get();
        var screen = cam.GetViewport().GetVisibleRect().Size;

        // A grid of screen rays; each ground hit near enough to the pig is revealed, as is the pig's own spot.
        _spots.Clear();
        _spots.Add(pig);
        for (int ry = 0; ry < RaysY; ry++)
            for (int rx = 0; rx < RaysX; rx++)
            {
                var screenPoint = new Vector2((rx + .5f) / RaysX * screen.X, (ry + .5f) / RaysY * screen.Y);
                var origin = cam.ProjectRayOrigin(screenPoint);
                var dir = cam.ProjectRayNormal(screenPoint);
                // The march length adds the camera-to-pig distance so rays still reach ground up
                // to MaxRevealDistance past a camera that trails behind; hits are then filtered by
                // horizontal distance from the pig, not from the camera.
                if (MarchToGround(hf, origin, dir, MaxRevealDistance + cam.GlobalPosition.DistanceTo(pig)) is not Vector3 groundHit || new Vector2(groundHit.X - pig.X, groundHit.Z - pig.Z).Length() > MaxRevealDistance)
                    continue;
                _spots.Add(groundHit);
            }

        GameState.Instance.Reveal(_spots, SpotRadius);
    }

    static Vector3? MarchToGround(Heightfield hf, Vector3 from, Vector3 dir, float maxLength)
    {
        // March along the ray in 1 m steps until it passes below the terrain, then bisect to refine the hit.
        const float step = 1f;
        var air = from; // previous sample: known air, never reported as the surface
        // Steps of 1 m can skip ridges thinner than a step; the reported point may lie up to 1 m
        // past the first contact before bisection.
        for (float t = step; t <= maxLength; t += step)
        {
            var p = from + dir * t;
            if (p.Y <= hf.Sample(p.X, p.Z)) // solid surface reached; refine the hit point
            {
                // Five halvings narrow the 1 m bracket to about 3 cm; the returned point is always
                // on or below the surface.
                for (int i = 0; i < 5; i++) // bisect between the last airborne sample and the first buried one
                {
                    var mid = (air + p) * 0.5f;
                    if (mid.Y > hf.Sample(mid.X, mid.Z)) air = mid; else p = mid;
                }
                return p;
            }
            air = p; // still above the terrain
        }
        return null;
    }

    static ImageTexture BuildMap(Heightfield hf)
    {
        var img = Image.CreateEmpty(hf.Nx, hf.Nz, false, Image.Format.Rgba8);
        var lightDir = new Vector3(-0.5f, 0.8f, -0.4f).Normalized();
        for (int z = 0; z < hf.Nz; z++)
        {
            for (int x = 0; x < hf.Nx; x++)
            {
                var n = hf.Normal(x, z);
                float shade = Mathf.Clamp(n.Dot(lightDir) * 0.55f + 0.55f, 0.35f, 1.15f);
                // The row index is offset by MinZ and used as a world Z coordinate, not an
                // elevation, for the 118 threshold and the water checks.
                float wz = hf.MinZ + z;
                var c = hf.SurfaceAt(x, z) switch
                {
                    Heightfield.Surface.MountainPath => new Color(.96f, .86f, .62f, 1f),
                    Heightfield.Surface.ForestTrail => new Color(.86f, .72f, .5f, 1f),
                    Heightfield.Surface.Rock => new Color(.72f, .48f, .32f, 1f),
                    _ => hf.MassifAt(x, z) > 1f ? new Color(.50f, .76f, .34f, 1f)
                        : wz > 118f ? new Color(.60f, .86f, .42f, 1f) : new Color(.27f, .56f, .24f, 1f)
                };
                c = new Color(c.R * shade, c.G * shade, c.B * shade, 1f);
                float wx = hf.MinX + x;
                // Bridge colour wins over water so a span over a river stays visible.
                if (Water.InBridgeSpan(wx, wz, 0f)) c = new Color(.72f, .50f, .30f, 1f);
                else if (Water.NearWater(wx, wz, 0.4f)) c = new Color(.40f, .70f, .95f, 1f);
                img.SetPixel(x, z, c);
            }
        }
        return ImageTexture.CreateFromImage(img);
    }
}
