using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

/// <summary>
/// Developer-only scenario controls, active when Godot is launched with user args:
///   --dev-hour=14          set the in-game clock before the first frame
///   --dev-pos=x,y,z        teleport the pig right after scene load
///   --dev-springs=N        give the pig N spring levels
///   --dev-hold=action@t1-t2   hold an action down between game seconds t1..t2
///   --dev-shots=10,30,60   save a PNG of the viewport at each listed game-second (user://shots/)
///   --dev-quit=80          quit the game at game-second 80
/// The tooling is: godot --path game --write-movie /tmp/frames.avi --fixed-fps 60 -- --dev-...
/// Frames from the viewport capture are fully rendered, unlike screen-space tools.
/// </summary>
public sealed class DevHooks
{
    private readonly GameRoot _game;
    private readonly List<float> _shots = new();
    private readonly List<(string action, float from, float to)> _holds = new();
    private readonly List<float> _addSpringAt = new();
    private readonly string _tag = "shot";
    private float _quit = -1;
    private float _t;
    private int _shotIndex;
    private float _perfTimer;

    private List<Vector3>? _route;
    private string _routeName = "";
    private int _routeIndex;
    private float _routeStart;
    private float _routeHourStart;
    private float _stallTimer;
    private Vector3? _bridgeWalk;

    private DevHooks(GameRoot game) => _game = game;

    public static DevHooks? FromArgs(GameRoot game)
    {
        var args = OS.GetCmdlineUserArgs();
        if (args.Length == 0) return null;
        var hooks = new DevHooks(game);
        bool any = false;
        foreach (var arg in args)
        {
            // Splits at the first '='; an argument without one gets an empty value. Values later
            // parsed with int.Parse or F throw on an empty or bad value.
            var kv = arg.Contains('=') ? (k: arg[..arg.IndexOf('=')], v: arg[(arg.IndexOf('=') + 1)..]) : (k: arg, v: "");
            switch (kv.k)
            {
                case "--dev-hour":
                    // Advances by the difference, so the hour is reached from the current one; the
                    // clock code decides how a negative step is handled.
                    game.Clock.Advance(F(kv.v) - game.Clock.Hour);
                    any = true;
                    break;
                case "--dev-pos":
                {
                    var p = kv.v.Split(',');
                    game.Pig.Teleport(new Vector3(F(p[0]), F(p[1]), F(p[2])));
                    any = true;
                    break;
                }
                case "--dev-springs":
                {
                    // The count is parsed again each loop pass; zero or negative adds none.
                    for (int i = 0; i < int.Parse(kv.v); i++) game.Pig.AddSpring();
                    any = true;
                    break;
                }
                case "--dev-stage":
                {
                    // A flat bare stage for trajectory screenshots at real scale:
                    // the pig at the origin in front of the camera, and optionally
                    // one mushroom 4.5 m to its left (screen left).
                    var home = new Vector3(0, 0, 130);
                    game.Pig.Teleport(home + Vector3.Up * 0.3f);
                    game.Camera.SetManual(0, 18);
                    game.Camera.CloseUp = 0.75f;
                    if (kv.v.Contains("mushroom"))
                    {
                        var prop = new SpringMushroom { RespawnSeconds = 999, Name = "StageMushroom" };
                        game.AddChild(prop);
                        prop.GlobalPosition = home + new Vector3(-4.5f, 0, 0);
                    }

                    any = true;
                    break;
                }
                case "--dev-at-branch":
                {
                    // Stand the pig nine points before the end of a branch and follow
                    // the rest of its length - tests local geometry, not fast travel
                    // along the main path.
                    var trail = game.Level.Design.Branches[int.Parse(kv.v)];
                    int start = Math.Max(0, trail.Points.Count - 9);
                    var at = trail.Points[start];
                    game.Pig.Teleport(new Vector3(at.X, Heightfield.Get().Sample(at.X, at.Z) + 0.5f, at.Z));
                    hooks._route = trail.Points.Skip(start).ToList();
                    hooks._routeName = $"branch{kv.v}-end";
                    hooks._routeIndex = 0;
                    hooks._routeStart = -1;
                    any = true;
                    break;
                }
                case "--dev-addspring-at":
                    foreach (var t in kv.v.Split(',')) hooks._addSpringAt.Add(F(t));
                    any = true;
                    break;
                case "--dev-truffle":
                    game.OnTruffleFound();
                    any = true;
                    break;
                case "--dev-ingredients":
                    // Empty value means the first three spots.
                    foreach (var spot in game.Level.Ingredients.Take(kv.v == "" ? 3 : int.Parse(kv.v)))
                    {
                        spot.MarkFound();
                        GameState.Instance.IngredientFound[spot.Index] = true;
                    }

                    any = true;
                    break;
                case "--dev-cam":
                {
                    var p = kv.v.Split(',');
                    game.Camera.SetManual(Mathf.DegToRad(F(p[0])), F(p[1]));
                    any = true;
                    break;
                }
                case "--dev-probe":
                {
                    // Sample a grid of terrain around (x,z): height and trail-distance.
                    // For diagnosing routing and geometry, no perspective involved.
                    var p = kv.v.Split(',');
                    float px = F(p[0]), pz = F(p[1]);
                    var hf = Heightfield.Get();
                    var sb = new System.Text.StringBuilder($"[dev] probe around ({px},{pz}) rows z, cols x, height/roadDist:\n");
                    for (int dz = -5; dz <= 5; dz++)
                    {
                        for (int dx = -5; dx <= 5; dx++)
                        {
                            float x = Mathf.Round(px) + dx, z = Mathf.Round(pz) + dz;
                            sb.Append($"{hf.Sample(x, z),6:0.0}/{hf.TrailDistanceAt(x, z),-4:0.0}");
                        }

                        sb.Append($"   z={Mathf.Round(pz) + dz}\n");
                    }

                    GD.Print(sb.ToString());
                    GD.Print($"[dev] river points within 6 m: {Water.River.Count(r => new Vector2(r.X - px, r.Z - pz).Length() < 6)}, bridges: {string.Join(" ", Water.BridgeSpots.Select(bs => bs.Place))}");
                    any = true;
                    break;
                }
                case "--dev-at-bridge":
                {
                    // Stand the pig 9 m before a bridge and walk it across.
                    var (a, b) = Water.BridgeSpots[int.Parse(kv.v) % Water.BridgeSpots.Count];
                    var start = a - b * 9f;
                    game.Pig.Teleport(new Vector3(start.X, Heightfield.Get().Sample(start.X, start.Z) + 0.6f, start.Z));
                    hooks._bridgeWalk = b;
                    any = true;
                    break;
                }
                case "--dev-at-ingredient":
                {
                    // Stand the pig next to an ingredient spot (journal crops).
                    var p = game.Level.Ingredients[int.Parse(kv.v) % 3].GlobalPosition;
                    game.Pig.Teleport(p + new Vector3(1.2f, 0.8f, 0));
                    any = true;
                    break;
                }
                case "--dev-dish":
                    // Realise the goal: truffle in hand, dish cooked.
                    GameState.Instance.HasTruffle = true;
                    game.OnDishCooked();
                    any = true;
                    break;
                case "--dev-crawl":
                    while (game.Pig.SpringLevel < game.Tuning.CrawlLevel) game.Pig.AddSpring();
                    any = true;
                    break;
                case "--dev-shots":
                    foreach (var t in kv.v.Split(','))
                        hooks._shots.Add(F(t));
                    any = true;
                    break;
                case "--dev-quit":
                    hooks._quit = F(kv.v);
                    any = true;
                    break;
                case "--dev-follow":
                    hooks.StartFollow(kv.v);
                    any = true;
                    break;
                case "--dev-wander":
                    // Wander on autopilot until the given time, then quit. The random seed
                    // comes from the value ("45,1" = run to 45 s, seed 1). The pig starts on
                    // the nearest trail found in rings around (0, 20). Run repeatedly with
                    // different seeds to find hazards.
                    {
                        var p = kv.v.Split(',');
                        hooks._wanderUntil = F(p[0]);
                        // Seed defaults to 7 when the value has no second part.
                        hooks._wanderRng = new Random(p.Length > 1 ? int.Parse(p[1]) : 7);
                        var hf = Heightfield.Get();
                        Vector2 d = new(0, 20);
                        // Search rings of growing radius around (0, 20), 24 points each, until a
                        // point within 0.8 m of a trail is found; after 60 rings the last point
                        // tried is used.
                        for (int ring = 0; ring < 60 && hf.TrailDistanceAt(d.X, d.Y) > 0.8f; ring++)
                            for (int step = 0; step < 24 && hf.TrailDistanceAt(d.X, d.Y) > 0.8f; step++)
                                d = new Vector2(Mathf.Sin(step * Mathf.Tau / 24) * ring, 20 + Mathf.Cos(step * Mathf.Tau / 24) * ring);
                        game.Pig.Teleport(new Vector3(d.X, hf.Sample(d.X, d.Y) + 0.6f, d.Y));
                        any = true;
                        break;
                    }
                case "--dev-near-mushroom":
                {
                    // Stand the pig 6.5 m from a low mushroom, with room to jump over it.
                    var mush = game.Level.Mushrooms
                        .Where(m => m.GlobalPosition.Y < 10f).ToList();
                    var m = mush[int.Parse(kv.v) % mush.Count].GlobalPosition;
                    game.Pig.Teleport(m + new Vector3(0, 0.6f, 6.5f));
                    any = true;
                    break;
                }
                case "--dev-sniff":
                    hooks._sniffAt = F(kv.v);
                    any = true;
                    break;
                case "--dev-at-truffle":
                {
                    var t = game.Level.Truffle.GlobalPosition;
                    game.Pig.Teleport(t + new Vector3(F(kv.v), 0.8f, 0));
                    any = true;
                    break;
                }
                case "--dev-at-mud":
                {
                    var m = game.Level.Mud[int.Parse(kv.v) % game.Level.Mud.Count].GlobalPosition;
                    game.Pig.Teleport(m + new Vector3(0, 1.5f, F("0" + kv.v[1..].Replace(",", "")) * 0));
                    any = true;
                    break;
                }
                // Spacing in path length between trail tests, 8 m when no value is given.
                case "--dev-leaktest":
                    hooks.BuildLeakTests(kv.v == "" ? 8 : F(kv.v));
                    any = true;
                    break;
                case "--dev-leak-springs":
                    hooks._leakSprings = int.Parse(kv.v);
                    any = true;
                    break;
                case "--dev-lumalog":
                    hooks._lumaUntil = F(kv.v);
                    any = true;
                    break;
                case "--dev-skyblend":
                    game.Camera.SkyBlend = F(kv.v);
                    any = true;
                    break;
                case "--dev-road":
                {
                    // stand on the main path at fraction p of its length
                    var pts = game.Level.Design.Main.Points;
                    // Fraction of the path's point count, clamped to its ends: 0.5 on 200 points
                    // gives point 100.
                    var a = pts[Math.Clamp((int)(F(kv.v) * pts.Count), 0, pts.Count - 1)];
                    game.Pig.Teleport(new Vector3(a.X, Heightfield.Get().Sample(a.X, a.Z) + 0.6f, a.Z));
                    any = true;
                    break;
                }
                // Read at construction; listed so that they alone turn the hooks on.
                case "--dev-camlog":
                case "--dev-animlog":
                case "--dev-perf":
                    any = true;
                    break;
                case "--dev-hold":
                {
                    // Format action@from-to; the window includes both ends.
                    var parts = kv.v.Split('@');
                    var window = parts[1].Split('-');
                    hooks._holds.Add((parts[0], F(window[0]), F(window[1])));
                    any = true;
                    break;
                }
            }
        }

        // Null when no recognised --dev argument was seen, so unknown arguments alone leave hooks
        // off.
        return any ? hooks : null;
    }

    /// <summary>
    /// Invariant culture so "1.5" parses the same on any locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Flag arguments are read straight from the command line at construction, not in FromArgs.
    /// </summary>
    private bool _camLog = Array.IndexOf(OS.GetCmdlineUserArgs(), "--dev-camlog") >= 0;
    private string _camState = "";

    private void TickLuma()
    {
        // The first 1.5 s are skipped so the first frames do not set the baseline.
        if (_lumaUntil < 0 || _t < 1.5f) return;
        if (_t > _lumaUntil)
        {
            GD.Print($"[dev] luma: {_lumaFrames} frames, {_lumaDips} dark dips, avg {_lumaAvg:0.000}");
            _lumaUntil = -1;
            return;
        }

        var img = _game.GetViewport().GetTexture().GetImage();
        // Scaled to 48x27 so the mean is cheap over 1296 pixels; the ratio follows a 16:9 view.
        img.Resize(48, 27);
        float sum = 0;
        for (int y = 0; y < 27; y++)
            for (int x = 0; x < 48; x++)
                sum += img.GetPixel(x, y).Luminance;
        float l = sum / (48 * 27);
        _lumaFrames++;
        // The first sampled frame seeds the baseline.
        if (_lumaAvg < 0) _lumaAvg = l;
        // A dip is a frame more than 20% darker than the running baseline. Every dip saves an
        // image; only the first 12 print.
        if (l < _lumaAvg * 0.8f)
        {
            _lumaDips++;
            if (_lumaDips <= 12)
                GD.Print($"[dev] DARK frame t={_t:0.00} luma={l:0.000} avg={_lumaAvg:0.000} hour={DayClock.Format(_game.Clock.Hour)} sky-updates?");
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("user://shots"));
            img.SavePng(ProjectSettings.GlobalizePath($"user://shots/dark_{_lumaDips}.png"));
        }
        // Track the baseline slowly.
        _lumaAvg = Mathf.Lerp(_lumaAvg, l, 0.1f);
    }

    /// <summary>
    /// Stand the pig at points along the mountain trails, the plateau rim, bridge
    /// spans, river banks and pond rims, and push it in set directions, to find
    /// places where it can leave the paths. Tests run one after another in
    /// <see cref="TickLeak"/>.
    /// </summary>
    private void BuildLeakTests(float spacing)
    {
        var design = _game.Level.Design;
        var hf = Heightfield.Get();

        foreach (var trail in design.MountainTrails)
        {
            float acc = 0;
            for (int i = 1; i < trail.Points.Count; i++)
            {
                acc += trail.Points[i - 1].DistanceTo(trail.Points[i]);
                if (acc < spacing) continue;
                acc = 0;
                if (trail.Points[i].Y < 2f) continue; // skip the foot, it is flat
                AddTestAt(trail.Points[i], $"{trail.Name}[{i}]");
            }
        }

        // Rim tests every 0.12 rad, about 53 points, at 0.97 of the plateau radius.
        for (float a = 0; a < Mathf.Tau; a += 0.12f)
            AddTestAt(MountainDesign.PlateauPoint(a, 0.97f), $"rim[{a:0.00}]");

        // Bridge spans: stand on the middle of each one and push sideways and
        // diagonally, both ways, so both railings get pushed.
        for (int bi = 0; bi < Water.Spans.Count; bi++)
        {
            var span = Water.Spans[bi];
            var mid = span.Centre;
            // Stand height is the mean of the span's end heights plus 0.7 m, which the drop check
            // takes back off.
            mid.Y = (span.YStart + span.YEnd) * 0.5f + 0.7f;
            var from = mid;
            // Horizontal perpendicular to the span, so pushes go at the railings.
            var side = new Vector3(-span.Along.Z, 0, span.Along.X);
            foreach (float sign in new[] { 1f, -1f })
            {
                Vector3[] dirs =
                {
                    side * sign,
                    (side * sign + span.Along * 0.7f).Normalized(),
                    (side * sign - span.Along * 0.7f).Normalized(),
                };
                foreach (var d in dirs) _leakTests.Add((from, d, $"bridge[{bi}]"));
            }
        }

        // River heads: stand 5.1 m either side of each river point down to the
        // second pond, on gentle ground, and push along the river, straight and
        // toward the channel.
        var (pondCentre, pondRadius) = Water.Ponds.Count > 1 ? Water.Ponds[1] : (Vector3.Zero, 0f);
        var river = Water.River;
        for (int i = 1; i < river.Count; i++)
        {
            var r = river[i];
            // Inside the second pond: skip.
            if (new Vector2(r.X - pondCentre.X, r.Z - pondCentre.Z).Length() < pondRadius) continue;
            // Stops once the ground drops 2.5 m below the second pond's centre height; river
            // points are taken as ordered downhill.
            if (hf.Sample(r.X, r.Z) < pondCentre.Y - 2.5f) break;
            // Direction from the previous to the next point, clamped at the last point, flattened
            // to the ground plane.
            var along = (river[Math.Min(river.Count - 1, i + 1)] - river[i - 1]);
            along.Y = 0;
            along = along.Normalized();
            var side = new Vector3(-along.Z, 0, along.X);
            foreach (float d in new[] { 5.1000004f, -5.1000004f })
            {
                var start = r + side * d;
                // Starts on ground steeper than a normal Y of 0.79 are skipped.
                if (hf.NormalAt(start.X, start.Z).Y < 0.79f) continue;
                Vector3[] dirs = { along, (along - side * Mathf.Sign(d)).Normalized() };
                foreach (var dir in dirs)
                    _leakTests.Add((new Vector3(start.X, hf.CellMax(start.X, start.Z) + 0.6f, start.Z), dir, $"slicehead[{i},{d:0}]"));
            }
        }

        // Ponds: stand 2 m outside each pond's rim, away from the river, and push
        // across the pond, straight and diagonally.
        for (int pi = 0; pi < Water.Ponds.Count; pi++)
        {
            var (pc, pr) = Water.Ponds[pi];
            for (float a = 0; a < Mathf.Tau; a += 0.25f)
            {
                var ground = new Vector3(pc.X + Mathf.Sin(a) * (pr + 2f), 0, pc.Z + Mathf.Cos(a) * (pr + 2f));
                // Rim points next to the river channel are skipped.
                if (Water.InSlice(ground.X, ground.Z, 0.5f)) continue;
                var to = new Vector3(pc.X - ground.X, 0, pc.Z - ground.Z);
                var f = to.Normalized();
                var s = new Vector3(-f.Z, 0, f.X);
                Vector3[] ds = { f, (f + s * 0.6f).Normalized(), (f - s * 0.6f).Normalized() };
                foreach (var d in ds)
                    _leakTests.Add((new Vector3(ground.X, hf.CellMax(ground.X, ground.Z) + 0.6f, ground.Z), d, $"pond{pi}[{a:0.00}]"));
            }
        }

        // River feet: stand 5.5 m either side of each river point, on gentle
        // ground off the bridges, and push toward the channel.
        for (int i = 1; i < river.Count; i++)
        {
            var r = river[i];
            // Skip points with high ground on both sides.
            if (hf.Sample(r.X + 6, r.Z) > 6 && hf.Sample(r.X - 6, r.Z) > 6) continue;
            // Stops at the first river point inside a pond.
            if (Water.InPond(r.X, r.Z, 0f)) break;
            var along = (river[Math.Min(river.Count - 1, i + 1)] - river[i - 1]);
            along.Y = 0;
            along = along.Normalized();
            var side = new Vector3(-along.Z, 0, along.X);
            foreach (float dir in new[] { 1f, -1f })
            {
                var foot = r + side * dir * 5.5f;
                if (Water.InBridgeSpan(foot.X, foot.Z, 0.5f) || hf.NormalAt(foot.X, foot.Z).Y < 0.79f) continue;
                var outward = -side * dir;
                Vector3[] dirs = { outward, (outward + along * 0.6f).Normalized(), (outward - along * 0.6f).Normalized() };
                foreach (var d in dirs)
                    _leakTests.Add((new Vector3(foot.X, hf.CellMax(foot.X, foot.Z) + 0.6f, foot.Z), d, $"slicefoot[{i},{dir:0}]"));
            }
        }

        // Reproducer hook: --dev-leakonly=branch1,bridge3 runs only matching tests.
        var only = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--dev-leakonly="))?[15..]
            .Split(',');
        // Filter by name prefix, so "bridge" matches every bridge test and "bridge3" the fourth.
        if (only != null) _leakTests.RemoveAll(t => !only.Any(o => t.where.StartsWith(o)));
        GD.Print($"[leak] {_leakTests.Count} tests");
        _leakIndex = 0;
        _leakT = 0;
    }
    private readonly List<(Vector3 from, Vector3 dir, string where)> _leakTests = new();
    private int _leakIndex = -1;
    private int _leakSprings;
    private Vector3? _offPath;

    private void AddTestAt(Vector3 p, string where)
    {
        // No tests within 6 m of a mushroom, whose bounce would throw the pig off on purpose.
        if (_game.Level.Mushrooms.Any(m => m.GlobalPosition.DistanceTo(p) < 6)) return;
        if (Water.InSlice(p.X, p.Z, 0.5f)) return; // the river's own story, its own tests
        var to = new Vector2(p.X, p.Z) - MountainDesign.Center;
        var outward = new Vector3(to.X, 0, to.Y).Normalized();
        var side = new Vector3(outward.Z, 0, -outward.X);
        // Pushes straight away from the mountain centre and 45 degrees either side.
        Vector3[] dirs = { outward, (outward + side).Normalized(), (outward - side).Normalized() };
        var hf = Heightfield.Get();
        foreach (var d in dirs)
            _leakTests.Add((new Vector3(p.X, hf.CellMax(p.X, p.Z) + 0.6f, p.Z), d, where));
    }

    private float _leakT;
    private int _leaks;

    private void TickLeak(float dt)
    {
        if (_leakIndex < 0) return;
        var pig = _game.Pig;
        // Past the last test: print the total, drop autopilot and quit. _leakIndex of -1 marks
        // leak testing off.
        if (_leakIndex >= _leakTests.Count)
        {
            GD.Print($"[leak] DONE: {_leaks} leaks in {_leakTests.Count} tests");
            pig.Autopilot = null;
            _leakIndex = -1;
            _game.GetTree().Quit(0);
            return;
        }

        var (from, dir, where) = _leakTests[_leakIndex];
        // _leakT of exactly 0 marks the first frame of a test, since it is reset to 0 when the
        // index advances.
        if (_leakT == 0)
        {
            // Springs are only rebuilt when the level differs, which saves clearing and re-adding
            // on every test.
            if (pig.SpringLevel != _leakSprings)
            {
                if (pig.SpringLevel > 0) pig.ClearSprings();
                for (int i = 0; i < _leakSprings; i++) pig.AddSpring();
            }

            pig.Teleport(from);
            // Zero autopilot for the first 0.3 s lets the pig settle after the teleport before the
            // push starts.
            pig.Autopilot = Vector3.Zero;
        }

        _leakT += dt;
        if (_leakT > 0.3f) pig.Autopilot = dir;

        var here = pig.GlobalPosition;
        var hf = Heightfield.Get();
        // Note where the pig first stands on the massif away from any path, the
        // summit or a pad: that alone counts as a leak.
        if (_offPath == null && _leakT > 0.3f && pig.IsOnFloor()
            && hf.MassifAt((int)(here.X - hf.MinX), (int)(here.Z - hf.MinZ)) > 0.5f
            && hf.TrailDistanceAt(here.X, here.Z) > 4.8f && !_game.PigOnSummit
            && !_game.Level.Design.Pads.Any(pad => new Vector2(pad.Center.X - here.X, pad.Center.Z - here.Z).Length() < pad.Radius + 1.5f))
            _offPath = here;
        // A test runs at least 2.3 s, or 3.2 s with springs, and with springs it waits up to 5 s
        // while the pig is airborne, so a jump lands before it is judged.
        if (_leakT < (_leakSprings > 0 ? 3.2f : 2.3f) || (_leakSprings > 0 && !pig.IsOnFloor() && _leakT < 5)) return;
        var p = pig.GlobalPosition;
        // On a bridge span the ground under the stand-point is the deck.
        float startGround = Water.InBridgeSpan(from.X, from.Z, 0f) ? from.Y - 0.7f : hf.Sample(from.X, from.Z);
        // drop is start ground minus end height. Without springs it compares against the pig's own
        // Y; with springs it compares terrain under the pig, unless it is on a bridge. Example:
        // start ground 10, end ground 6 gives drop 4, which counts as a leak unless anchored.
        float drop = startGround - (_leakSprings <= 0 || Water.InBridgeSpan(p.X, p.Z, 0f)
            ? p.Y
            : hf.Sample(p.X, p.Z));
        // Near a path, on the summit or down at water level counts as anchored.
        bool anchored = (hf.TrailDistanceAt(p.X, p.Z) < 3.8f) || _game.PigOnSummit
            || hf.Sample(p.X, p.Z) < 1.5f;

        // In a pond, or in the river channel off a bridge, counts as off the paths.
        if (Water.InPond(p.X, p.Z, 0f) || (Water.InSlice(p.X, p.Z, -0.5f) && !Water.InBridgeSpan(p.X, p.Z, 0.3f)))
            _offPath ??= p;
        // A leak is either an off-path point noted during the test, or a fall of more than 2.5 m
        // or a climb of more than 3.5 m that did not end anchored.
        if (_offPath != null || ((drop > 2.5f || drop < -3.5f) && !anchored))
        {
            _leaks++;
            float nearest = _game.Level.Design.MountainTrails.SelectMany(t => t.Points)
                .Min(q => new Vector2(q.X - p.X, q.Z - p.Z).Length());
            GD.Print($"[leak] LEAK {where} from {from} dir {dir} -> {p} ({(drop > 0 ? $"dropped {drop:0.0}" : $"climbed {-drop:0.0}")} m, {nearest:0.0} m from a path centre){(_offPath is { } offPath ? $", off the paths at {offPath}" : "")}");
        }
        // Cleared for every test, leak or not, so one test's off-path point never carries into the
        // next.
        _offPath = null;

        _leakIndex++;
        _leakT = 0;
    }

    private bool _animLog = Array.IndexOf(OS.GetCmdlineUserArgs(), "--dev-animlog") >= 0;
    private float _aSec, _aSpeedMin = 99, _aSpeedMax, _aScaleMin = 99, _aScaleMax;
    private float _aRoll, _aPitch, _aSqMax, _aCrab, _aHead;
    private float _aSqMin = 9;
    private float _aPrevRoll, _aPrevPitch, _aJump;
    private int _aToggles, _aFrames;
    private bool _aPrevWalking;

    /// <summary>Movement residue: speed range, gait scale range, peak body tilt,
    /// squash range, peak head/crab angle, how often walking toggles in the window,
    /// and the largest frame-to-frame jump in either tilt.</summary>
    private void TickAnimLog()
    {
        if (!_animLog || _t < 2f) return;
        var pig = _game.Pig;
        var anim = pig.Animator;
        var v = pig.Velocity;
        float speed = new Vector2(v.X, v.Z).Length();
        _aFrames++;
        _aSpeedMin = Mathf.Min(_aSpeedMin, speed);
        _aSpeedMax = Mathf.Max(_aSpeedMax, speed);
        _aScaleMin = Mathf.Min(_aScaleMin, anim.DebugAnimScale);
        _aScaleMax = Mathf.Max(_aScaleMax, anim.DebugAnimScale);
        _aRoll = Mathf.Max(_aRoll, Mathf.Abs(anim.DebugRoll));
        _aPitch = Mathf.Max(_aPitch, Mathf.Abs(anim.DebugPitch));
        _aSqMin = Mathf.Min(_aSqMin, anim.DebugSquash);
        _aSqMax = Mathf.Max(_aSqMax, anim.DebugSquash);
        _aHead = Mathf.Max(_aHead, Mathf.Abs(anim.DebugHeadYaw));
        // Crab is the angle between facing and travel, wrapped to -pi..pi, only while moving over
        // 1.5 m/s on the floor, where travel has a clear direction.
        if (speed > 1.5f && pig.IsOnFloor())
            _aCrab = Mathf.Max(_aCrab, Mathf.Abs(Mathf.Wrap(pig.Yaw - Mathf.Atan2(-v.X, -v.Z), -Mathf.Pi, Mathf.Pi)));
        _aJump = Mathf.Max(_aJump, Mathf.Max(Mathf.Abs(anim.DebugRoll - _aPrevRoll), Mathf.Abs(anim.DebugPitch - _aPrevPitch)));
        _aPrevRoll = anim.DebugRoll;
        _aPrevPitch = anim.DebugPitch;
        if (anim.DebugWalking != _aPrevWalking) { _aToggles++; _aPrevWalking = anim.DebugWalking; }
        // Values accumulate over frames and print once a second, then reset; 99 and 9 start the
        // minima above any expected reading.
        if (_t - _aSec < 1f) return;
        GD.Print($"[anim] t={_t:0} {pig.State} speed {_aSpeedMin:0.0}-{_aSpeedMax:0.0} clip x{_aScaleMin:0.00}-{_aScaleMax:0.00} (native {anim.DebugNativeSpeed:0.00} m/s) roll<{Mathf.RadToDeg(_aRoll):0} pitch<{Mathf.RadToDeg(_aPitch):0} max step {Mathf.RadToDeg(_aJump):0.0}deg squash {_aSqMin:0.00}-{_aSqMax:0.00} crab<{Mathf.RadToDeg(_aCrab):0} head<{Mathf.RadToDeg(_aHead):0} walk/idle toggles {_aToggles} frames {_aFrames}");
        _aSec = _t;
        _aSpeedMin = 99;
        _aSpeedMax = 0;
        _aScaleMin = 99;
        _aScaleMax = 0;
        _aRoll = _aPitch = _aSqMax = _aCrab = _aHead = _aJump = 0;
        _aSqMin = 9;
        _aToggles = 0;
        _aFrames = 0;
    }

    private float _wanderUntil = -1;
    private float _wanderTurn;
    private Random _wanderRng = new(7);
    private Vector3 _wanderDir = Vector3.Forward;

    /// <summary>Autopilot wander: every few seconds pick a new heading and steer
    /// along it until the wander time is up, then quit. Finds hazards on ground
    /// that hand-driven tests never cover.</summary>
    private void TickWander()
    {
        if (_wanderUntil < 0 || _t < 2f) return;
        var pig = _game.Pig;
        if (_t > _wanderUntil) { GD.Print($"[dev] wander done t={_t:0.0}"); pig.Autopilot = null; _game.GetTree().Quit(0); return; }
        var here = pig.GlobalPosition;
        var hf = Heightfield.Get();
        // Blocked if the pig is off the map or up on high ground: then pick a new
        // heading at once instead of waiting out the turn timer.
        bool blocked = here.X < -140 || here.X > 140 || here.Z < -88 || here.Z > 105
            || hf.Sample(here.X, here.Z) > 4f;
        // A new heading every 2 to 5 s. Unblocked, it aims roughly at (0, 10), turned by -0.3 to
        // about +0.33 rad; blocked, any direction is picked.
        if (_t > _wanderTurn || blocked)
        {
            var a = (float)(_wanderRng.NextDouble() * Mathf.Tau);
            _wanderDir = blocked
                ? new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a))
                : new Vector3(0 - here.X, 0, 10 - here.Z).Normalized().Rotated(Vector3.Up, a * 0.1f - 0.3f);
            _wanderTurn = _t + 2 + (float)_wanderRng.NextDouble() * 3;
        }

        pig.Autopilot = _wanderDir;
        // One position line each 15 s, when _t crosses a multiple of 15 this frame.
        if ((int)(_t / 15) != (int)((_t - (float)_game.GetProcessDeltaTime()) / 15))
            GD.Print($"[dev] wander t={_t:0} pig={here}");
    }

    private float _camStateSince;
    private readonly PhysicsShapeQueryParameters3D _camProbe = new()
    {
        Shape = new SphereShape3D { Radius = 1.2f },
        CollisionMask = 24,
    };

    /// <summary>
    /// Camera / canopy-phasing log: transitions only, because the camera runs every
    /// frame. Reports when the camera's origin sphere overlaps prop or terrain
    /// geometry, and when the boom was shortened or the camera lifted.
    /// </summary>
    private void TickCamLog()
    {
        if (!_camLog || _t < 2f) return;
        var cam = _game.Camera;

        // Sphere of 1.2 m at the camera on mask 24, reporting at most 4 hits; any hit counts as in
        // canopy.
        _camProbe.Transform = new Transform3D(Basis.Identity, cam.GlobalPosition);
        int overlaps = _game.GetWorld3D().DirectSpaceState.IntersectShape(_camProbe, 4).Count;

        // The state string is built from flags only, so logging happens on change, not each frame.
        var s = $"{(overlaps > 0 ? "IN-CANOPY " : "")}" +
                (cam.BoomWanted - cam.BoomActual > 3
                    ? $"PULLED({((cam.BoomBlocker as Node3D) is { } b ? $"{b.GetParent()?.Name}/{b.Name}" : "easing")}) "
                    : "") +
                (cam.Lift > 12 ? "LIFTED " : "");

        if (s == _camState) return;
        GD.Print($"[cam] t={_t:0.0} {(s == "" ? "ok" : s)}(was {(_camState == "" ? "ok" : _camState)} for {_t - _camStateSince:0.0}s) pig={_game.Pig.GlobalPosition} cam={cam.GlobalPosition} boom {cam.BoomActual:0.0}/{cam.BoomWanted:0.0} lift {cam.Lift:0} yaw={Mathf.RadToDeg(cam.Yaw):0}");
        _camState = s;
        _camStateSince = _t;
    }

    private float _lumaUntil = -1, _lumaAvg = -1;
    private int _lumaFrames, _lumaDips;

    private float _sniffAt = -2;

    private void StartFollow(string which)
    {
        var graph = _game.Level.Design.Graph;
        GD.Print($"[dev] follow {which}: computing route over {graph.Vertices.Count} vertices");
        if (which.StartsWith("branch"))
        {
            // Route from the trailhead to the end of the branch, starting 40 points
            // before the branch leaves the network.
            var (first, count) = graph.TrailRanges[which];
            var path = graph.Path(graph.TrailheadVertex, first + count - 1);
            // Cuts the route to begin 40 points before it first comes within 1 m of the branch's
            // first vertex. If no such point exists FindIndex gives -1 and the route starts at 0.
            int skip = Math.Max(0, path.FindIndex(v => v.DistanceTo(graph.Vertices[first]) < 1f) - 40);
            _route = path.Skip(skip).ToList();
        }
        else
        {
            _route = which switch
            {
                "down" => graph.Path(graph.SummitVertex, graph.TrailheadVertex),
                "home" => graph.Path(graph.SummitVertex, graph.YardVertex),
                "top" => graph.Path(graph.TrailheadVertex, graph.SummitVertex).TakeLast(60).ToList(),
                _ => graph.Path(graph.TrailheadVertex, graph.SummitVertex),
            };
        }

        _routeName = which;
        GD.Print($"[dev] follow {which}: route has {_route.Count} points");
        var start = _route[0];
        _game.Pig.Teleport(new Vector3(start.X, Heightfield.Get().Sample(start.X, start.Z) + 0.6f, start.Z));
        _routeIndex = 0;
        _routeStart = -1;
    }

    private void TickFollow()
    {
        if (_route == null) return;
        var pig = _game.Pig;
        // _routeStart below zero means the route was set but not yet started; start time and hour
        // are taken on the first tick.
        if (_routeStart < 0)
        {
            _routeStart = _t;
            _routeHourStart = _game.Clock.Hour;
        }

        var pos = pig.GlobalPosition;
        // Advance along the route near-greedily, with a local window anchor to
        // avoid ratcheting onto the wrong pass of the same trail.
        int best = _routeIndex;
        // Only the next 25 points are searched, and the index never moves back, so a trail that
        // passes near itself cannot pull the index onto a later pass or an earlier one.
        for (int i = _routeIndex; i < Math.Min(_route.Count, _routeIndex + 25); i++)
            if (_route[i].DistanceSquaredTo(pos) < _route[best].DistanceSquaredTo(pos)) best = i;
        if (best > _routeIndex)
        {
            _routeIndex = best;
            _stallTimer = 0;
        }
        else _stallTimer += (float)_game.GetProcessDeltaTime();

        // Re-aim every frame from where the pig actually IS, at the point four
        // points ahead on the route.
        var target = _route[Math.Min(_route.Count - 1, _routeIndex + 4)];
        var delta = target - pos;
        delta.Y = 0;
        pig.Autopilot = delta.LengthSquared() > 0.01f ? delta.Normalized() : Vector3.Zero;

        // Moving, but far from the next route point: not a stall.
        float jump = _routeIndex < _route.Count - 1 ? pos.DistanceTo(_route[_routeIndex + 1]) : 0;
        bool moving = new Vector2(pig.Velocity.X, pig.Velocity.Z).Length() > 1f;
        // Far from the next point yet moving above 1 m/s is treated as progress: the stall timer
        // is capped at 0.5 s.
        if (jump > 4 && moving) _stallTimer = Mathf.Min(_stallTimer, 0.5f);

        // Prints about four times a second once stalled over 1 s, by detecting when stallTimer*4
        // crosses an integer this frame.
        if (_stallTimer > 1f
            && (int)(_stallTimer * 4) != (int)((_stallTimer - (float)_game.GetProcessDeltaTime()) * 4))
        {
            var hits = string.Join("; ", Enumerable.Range(0, pig.GetSlideCollisionCount())
                .Select(k => pig.GetSlideCollision(k))
                .Select(c => $"{(c.GetCollider(0) as Node)?.Name ?? (StringName)c.GetColliderRid(0).ToString()} n={c.GetNormal(0)} at {c.GetPosition(0)}"));
            GD.Print($"[dev] stall {_stallTimer:0.0}s state={pig.State} springs={pig.SpringLevel} input={pig.InputEnabled} clockPaused={_game.Clock.Paused} pos={pos} target={target} vel={pig.Velocity} floor={pig.IsOnFloor()} wall={pig.IsOnWall()} hits=[{hits}]");
        }

        // Same crossing test: one progress line each 30 s of route time.
        if ((int)((_t - _routeStart) / 30) != (int)((_t - _routeStart - (float)_game.GetProcessDeltaTime()) / 30))
            GD.Print($"[dev] follow progress t={_t - _routeStart:0}s idx={_routeIndex}/{_route.Count} pos={pos} state={pig.State} springs={pig.SpringLevel}");

        var end = _route[^1];
        // Close on arriving within 3 m, or when stuck for 5 s.
        bool arrived = pos.DistanceTo(end) < 3f;
        // Quits on finish only when no --dev-quit time was given; otherwise that time governs.
        if (arrived || _stallTimer > 5f)
        {
            GD.Print($"[dev] follow {_routeName}: {(arrived ? "ARRIVED" : "STALLED")} after {_t - _routeStart:0.0}s real, {_game.Clock.Hour - _routeHourStart:0.00} in-game h, progress {_routeIndex}/{_route.Count} at {pos}");
            pig.Autopilot = null;
            _route = null;
            if (_quit < 0) _game.GetTree().Quit();
        }
    }

    public void Tick(float dt)
    {
        _t += dt;
        // Walks backwards so RemoveAt does not shift entries not yet checked. Several times due in
        // the same frame each add one spring.
        for (int i = _addSpringAt.Count - 1; i >= 0; i--)
            if (_t >= _addSpringAt[i]) { _addSpringAt.RemoveAt(i); _game.Pig.AddSpring(); GD.Print($"[dev] add spring at t={_t:0.00}"); }

        TickFollow();

        // Walk the pig across the bridge once planted there.
        if (_bridgeWalk is { } a && _t > 2f)
            _game.Pig.Autopilot = _t < 5.5f ? a : Vector3.Zero;
        TickLuma();

        TickLeak(dt);
        TickCamLog();
        TickAnimLog();
        TickWander();

        // -2 marks no sniff pending; -1 releases the pressed sniff on the next frame, once.
        if (_sniffAt > 0 && _t >= _sniffAt)
        {
            _sniffAt = -1;
            Input.ActionPress("sniff");
        }
        else if (_sniffAt < 0 && _sniffAt > -2 && Input.IsActionPressed("sniff"))
        {
            _sniffAt = -2;
            Input.ActionRelease("sniff");
        }
        // Every hitch printed with what was happening at that moment, so a hitch seen
        // in play can be catalogued without guessing.
        if (dt > 0.04f && _t > 2f && Array.IndexOf(OS.GetCmdlineUserArgs(), "--dev-perf") >= 0)
            GD.Print($"[hitch] {dt * 1000:0}ms at t={_t:0.00} state={_game.Pig.State} springs={_game.Pig.SpringLevel} process={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0}ms physics={Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000:0}ms gc={System.GC.CollectionCount(0)}/{System.GC.CollectionCount(1)}/{System.GC.CollectionCount(2)} heap={System.GC.GetTotalMemory(false) / (1024 * 1024)}MB");
        _perfTimer += dt;
        if (_perfTimer >= 1f && Array.IndexOf(OS.GetCmdlineUserArgs(), "--dev-perf") >= 0)
        {
            _perfTimer = 0;
            GD.Print($"[perf] fps={Performance.GetMonitor(Performance.Monitor.TimeFps)} process={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0}ms physics={Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000:0.0}ms draws={Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)} objects={Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)} prims={Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame)} nodes={Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)}");
        }

        foreach (var (action, from, to) in _holds)
        {
            bool want = _t >= from && _t <= to;
            if (want && !Input.IsActionPressed(action))
                Input.ActionPress(action);
            else if (!want && Input.IsActionPressed(action) && _t > to && _t - dt <= to)
                Input.ActionRelease(action);
        }

        // Uses while rather than if so that one long frame can pass several listed times; each is
        // saved in this frame under its own index. The list is read in order as given, so times
        // should be listed ascending or later entries wait for earlier ones.
        while (_shotIndex < _shots.Count && _t >= _shots[_shotIndex])
        {
            var img = _game.GetViewport().GetTexture().GetImage();
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("user://shots"));
            var path = ProjectSettings.GlobalizePath($"user://shots/{_tag}_{_shotIndex}.png");
            img.SavePng(path);
            GD.Print($"[dev] screenshot {path} t={_t:0.0} hour={DayClock.Format(_game.Clock.Hour)} pig={_game.Pig.GlobalPosition} state={_game.Pig.State} springs={_game.Pig.SpringLevel}");
            _shotIndex++;
        }

        // A quit time of zero or below never fires; -1 marks it unset.
        if (_quit > 0 && _t >= _quit)
        {
            GD.Print($"[dev] quit t={_t:0.0} hour={DayClock.Format(_game.Clock.Hour)} pig={_game.Pig.GlobalPosition} state={_game.Pig.State} springs={_game.Pig.SpringLevel} truffle={GameState.Instance.HasTruffle} dish={GameState.Instance.HasDish} truffleAt={_game.Level.Truffle.GlobalPosition}");
            _game.GetTree().Quit(0);
        }
    }
}
