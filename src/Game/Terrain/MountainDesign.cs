/*
 * Builds a procedural mountain and its trail network, created once and cached by Get. A radial
 * height profile (Drop and its inverse) is bent by azimuthal sine terms to give MassifHeight for
 * any ground point, and RadiusAt inverts it so trails can be placed at a chosen height on the
 * face. The constructor traces the main climb from the foot to the plateau and centre. It then
 * grows false-hairpin branches off it at set fractions of its length, dropping any that crowd
 * earlier trails, lays flat Catmull-Rom forest trails from the yard to the trailhead and scatters
 * clearings. Pads, mud and mushroom spots are collected along the way, and a PathGraph is built
 * last from the finished trails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>
/// A single trail spirals up the massif face at a constant grade to the summit
/// plateau. <see cref="PathGraph"/> joins the main climb, the false-hairpin
/// branches, and the forest trails from the yard to the trailhead.
/// </summary>
public sealed class MountainDesign
{
    public const float MinX = -160, MaxX = 160, MinZ = -300, MaxZ = 170;
    public const float PeakHeight = 96, PlateauRadius = 28;
    /// <summary>
    /// The slope falls linearly from SlopeTop to SlopeBase over the first ProfileLength metres
    /// outward from the plateau edge, then stays at SlopeBase; see Drop.
    /// </summary>
    public const float SlopeTop = 1.7f, SlopeBase = 1.1f, ProfileLength = 55;
    public const float FaceSlope = 1.3f, Grade = 0.063f;
    public const float TrailWidth = 4.6f, TurnRadius = 5;
    public const float ThetaMax = 1.25f;
    /// <summary>
    /// Horizontal spacing of traced trail vertices. MassifHeight also uses it as the flat-ground
    /// level of its plateau ramp, where it cancels out.
    /// </summary>
    private const float Step = 1.2f;
    /// <summary>
    /// Length over which a branch's initial inset from the face shrinks linearly to zero.
    /// </summary>
    private const float OffsetDecay = 90;
    public const float YardNorthZ = 118;
    /// <summary>
    /// Massif centre in the X/Z plane; the Y of this vector is a Z coordinate.
    /// </summary>
    public static readonly Vector2 Center = new(0, -178);

    private static MountainDesign _cached;
    public static MountainDesign Get() => _cached ??= new MountainDesign();

    /// <summary>
    /// Height lost at horizontal distance s beyond the plateau edge, the integral of the falling
    /// slope: Drop(55) = 1.7*55 - 0.6*55²/110 = 93.5 - 16.5 = 77, and each further metre adds 1.1.
    /// Zero or negative s gives 0.
    /// </summary>
    public static float Drop(float s)
    {
        if (s <= 0) return 0;
        float a = SlopeTop - SlopeBase;
        if (s <= ProfileLength) return SlopeTop * s - a * s * s / (2 * ProfileLength);
        return Drop(ProfileLength)
            + SlopeBase * (s - ProfileLength);
    }

    /// <summary>
    /// Inverse of Drop. Below Drop(ProfileLength) = 77 it takes the smaller root of k*s² -
    /// SlopeTop*s + d = 0; otherwise it uses the linear part. For d = 77 the root is (1.7 -
    /// sqrt(2.89 - 1.68)) / 0.0109 = 0.6 / 0.0109 = 55, matching the linear branch at its start.
    /// </summary>
    public static float DistanceForDrop(float d)
    {
        if (d <= 0) return 0;
        float a = SlopeTop - SlopeBase;
        float topDrop = Drop(ProfileLength);
        if (d >= topDrop) return ProfileLength + (d - topDrop) / SlopeBase;
        float k = a / (2 * ProfileLength);
        return (SlopeTop - Mathf.Sqrt(SlopeTop * SlopeTop - 4 * k * d)) / (2 * k);
    }

    public Trail Main { get; }
    public Vector3 Trailhead => Main.Points[0];
    public Vector3 SummitPoint { get; }
    public List<Trail> Branches { get; } = [];
    public List<Trail> ForestTrails { get; } = [];
    public List<Pad> Pads { get; } = [];
    public List<int> HairpinIndices { get; } = [];
    public List<Vector3> MudCandidates { get; } = [];
    public List<Vector3> MountainMushrooms { get; } = [];
    public List<Vector3> Clearings { get; } = [];
    public PathGraph Graph { get; }

    /// <summary>
    /// Main comes first, then branches, then forest trails in AllTrails; PathGraph assigns vertex
    /// ranges in this order.
    /// </summary>
    public IEnumerable<Trail> MountainTrails => Branches.Prepend(Main);
    public IEnumerable<Trail> AllTrails => MountainTrails.Concat(ForestTrails);

    /// <summary>
    /// Order matters: branches are traced off the finished main trail, the forest trail ends on
    /// Main's first point, and the graph reads every list, so it must come last.
    /// </summary>
    private MountainDesign()
    {
        Main = new Trail { Name = "main", Mountain = true };
        TraceMain();
        SummitPoint = new Vector3(Center.X, MassifHeight(Center.X, Center.Y), Center.Y);
        TraceBranches();
        BuildForest();
        Graph = new PathGraph(this);
    }

    /// <summary>
    /// Azimuthal wobble of the face radius in metres, at most about ±10 (5.5 + 3.0 + 1.6).
    /// </summary>
    public static float Warp(float theta) => 5.5f * Mathf.Sin(3 * theta + 0.7f)
        + 3.0f * Mathf.Sin(5 * theta + 2.1f) + 1.6f * Mathf.Sin(9 * theta + 0.3f);

    public static float Azimuth(float x, float z) => Mathf.Atan2(x - Center.X, z - Center.Y);
    /// <summary>
    /// Height bump along the face by azimuth, at most 4.8 m.
    /// </summary>
    public static float Ridge(float theta) => 3.0f * Mathf.Sin(5 * theta + 0.4f) + 1.8f * Mathf.Sin(8 * theta + 1.7f);
    /// <summary>
    /// Weight for Ridge by radius: 0 inside the plateau, rising to 1 at 58 m, then easing down to
    /// 0.4 past 118 m.
    /// </summary>
    private static float RidgeFade(float re) => Mathf.SmoothStep(PlateauRadius, 58, re) * (1 - 0.6f * Mathf.SmoothStep(78, 118, re));

    /// <summary>
    /// Radius at azimuth theta where the face reaches height h, inverting the outer-slope part of
    /// MassifHeight. The ridge weight depends on the radius being sought, so three fixed-point
    /// passes refine re, and the warp is added last. At h = 0 and before the ridge term, re = 28 +
    /// 55 + 19/1.1 ≈ 100.3.
    /// </summary>
    public static float RadiusAt(float h, float theta)
    {
        float re = PlateauRadius + DistanceForDrop(PeakHeight - h);
        float ridge = Ridge(theta);
        for (int i = 0; i < 3; i++) re = PlateauRadius + DistanceForDrop(PeakHeight - h + ridge * RidgeFade(re));
        return re + Warp(theta);
    }
    /// <summary>
    /// TraceMain stops spiralling 1.5 m below this height and heads straight for the centre.
    /// </summary>
    public static float PlateauHeight => PeakHeight - 1.35f;

    public static float MassifHeight(float x, float z)
    {
        float dx = x - Center.X, dz = z - Center.Y;
        float r = Mathf.Sqrt(dx * dx + dz * dz);
        // Fades the warp out within 14 m of the centre, where the azimuth changes rapidly and is
        // undefined at r = 0.
        float blend = Mathf.SmoothStep(0, 14, r);
        float re = r - Warp(Mathf.Atan2(dx, dz)) * blend;
        float u = re - PlateauRadius;
        // Smooth max(0, u): about u far outside the plateau, 1.5 at its edge and near 0 deep
        // inside, so there is no crease at the rim.
        float v = 0.5f * (u + Mathf.Sqrt(u * u + 9));
        float h = Drop(v);
        // Inside the plateau a dome of up to 6 m is added that vanishes at the rim, where it joins
        // the constant Step. Step is subtracted again below, so outside the plateau it cancels. At
        // the centre v ≈ 0.08 and ramp = 7.2, so the height is ≈ 96 - 0.14 + 7.2 - 1.2 ≈ 101.9.
        float ramp = re < PlateauRadius ? Step + 6 * (1
            - (re * re) / (PlateauRadius * PlateauRadius))
            * (1 - re / 61.6f) : Step;
        float ridge = Ridge(Mathf.Atan2(dx, dz)) * RidgeFade(re);
        return Mathf.Max(0, PeakHeight - h + ramp - Step + ridge);
    }

    /// <summary>
    /// A positive inset moves the point toward the centre.
    /// </summary>
    private static Vector3 OnFace(float h, float theta, float inset)
    {
        float r = RadiusAt(h, theta) - inset;
        return new(Center.X + r * Mathf.Sin(theta), h, Center.Y + r * Mathf.Cos(theta));
    }

    /// <summary>
    /// Each step advances the azimuth by Step / radius (about 1.2 m of arc) and climbs Grade * Step
    /// ≈ 0.076 m, so reaching 93.15 m takes about 1,230 steps; the 5000-point cap bounds the loop.
    /// </summary>
    private void TraceMain()
    {
        var pts = Main.Points;
        float h = 0, theta = -0.25f;
        pts.Add(OnFace(h, theta, 0));
        while (h < PlateauHeight - 1.5f && pts.Count < 5000)
        {
            theta += Step / RadiusAt(h, theta);
            h += Grade * Step;
            pts.Add(OnFace(h, theta, 0));
        }
        // A straight run to the centre follows in pieces of at most 1.5 m. Its height blends from
        // the trail height to the ground, reaching the ground at 70% of the run, and the final
        // point lands exactly on the centre.
        var last = pts[^1];
        var dir = new Vector3(Center.X - last.X, 0, Center.Y - last.Z);
        float distance = dir.Length();
        dir /= distance;
        int count = Mathf.CeilToInt(distance / 1.5f);
        for (int i = 1; i <= count; i++)
        {
            float x = last.X + dir.X * distance * i / count;
            float z = last.Z + dir.Z * distance * i / count;
            float t = Mathf.Min(1, i / (count * 0.7f));
            pts.Add(new(x, Mathf.Lerp(last.Y, MassifHeight(x, z), t), z));
        }
    }

    /// <summary>
    /// Appends a half circle whose centre lies from the last point toward the massif centre
    /// (inward) or away from it. The turn ends 2*radius further in or out, heading opposite to the
    /// incoming direction. It needs two points for the incoming tangent, which is made
    /// perpendicular to the inward direction. With radius 3.6 it adds ceil(11.31/1.2) = 10 points
    /// and changes height by ±0.71 m.
    /// </summary>
    private static float TurnAround(List<Vector3> pts, float h, bool inward,
        float grade, float radius = TurnRadius)
    {
        var last = pts[^1];
        var previous = pts[^2];
        var tangent = new Vector3(last.X - previous.X, 0, last.Z - previous.Z).Normalized();
        var toward = new Vector3(Center.X - last.X, 0, Center.Y - last.Z).Normalized();
        if (!inward) toward = -toward;
        tangent = (tangent - toward * tangent.Dot(toward)).Normalized();
        var turnCenter = new Vector3(last.X, 0, last.Z) + toward * radius;
        int count = Mathf.CeilToInt(Mathf.Pi * radius / Step);
        for (int i = 1; i <= count; i++)
        {
            float angle = Mathf.Pi * i / count;
            h += grade * Mathf.Pi * radius / count;
            var p = turnCenter - toward * (radius * Mathf.Cos(angle))
                + tangent * (radius * Mathf.Sin(angle));
            pts.Add(new(p.X, h, p.Z));
        }
        return h;
    }

    /// <summary>False hairpins: each branch leaves the main trail, turns around
    /// and runs back along the face until it is long enough or blocked.</summary>
    private void TraceBranches()
    {
        // Each entry gives the fraction of Main's length where the branch leaves, the hairpin
        // direction and the maximum run in metres. The last field picks whether the end spot goes
        // to MudCandidates (true) or MountainMushrooms (false).
        var marks = new[]
        {
            (0.04f, BranchMode.FalseHairpinUp, 160f, true),
            (0.11f, BranchMode.FalseHairpinDown, 110f, false),
            (0.18f, BranchMode.FalseHairpinUp, 150f, true),
            (0.25f, BranchMode.FalseHairpinDown, 120f, true),
            (0.31f, BranchMode.FalseHairpinUp, 130f, false),
            (0.38f, BranchMode.FalseHairpinDown, 110f, true),
            (0.45f, BranchMode.FalseHairpinUp, 110f, true),
            (0.52f, BranchMode.FalseHairpinDown, 100f, false),
            (0.59f, BranchMode.FalseHairpinUp, 90f, true),
            (0.66f, BranchMode.FalseHairpinDown, 90f, true),
            (0.73f, BranchMode.FalseHairpinUp, 70f, false),
            (0.80f, BranchMode.FalseHairpinDown, 70f, true),
            (0.87f, BranchMode.FalseHairpinUp, 50f, true),
        };
        float[] cumulative = Cumulative(Main.Points);
        float total = cumulative[^1];
        int n = 0;
        // Branches are accepted in order, and Collides checks each new one against those already
        // added, so reordering marks changes the result.
        foreach (var (at, mode, maxLength, clockwise) in marks)
        {
            // First main vertex at or beyond the fraction, or -1 if none. The next check drops
            // that case along with junctions too close to the start.
            int junction = Array.FindIndex(cumulative, c => c >= at * total);
            if (junction < 2) continue;
            // n advances even for rejected branches, so names stay unique but may skip numbers.
            var branch = TraceBranch(junction, mode, maxLength, $"branch{n++}");
            if (branch == null || branch.Length < 20) continue;
            Branches.Add(branch);
            Pads.Add(new(Main.Points[junction], 4.5f));
            Pads.Add(new(branch.Points[^1], 4.2f));
            if (clockwise) MudCandidates.Add(branch.Points[^1]);
            else MountainMushrooms.Add(branch.Points[^1]);
        }

        // Extra spots on the summit plateau.
        foreach (var (theta, frac) in new[] { (2.4f, 0.75f), (-2.2f, 0.70f) })
            MudCandidates.Add(PlateauPoint(theta, frac));
        foreach (var (theta, frac) in new[] { (0.6f, 0.65f), (-0.9f, 0.55f), (3.0f, 0.5f) })
            MountainMushrooms.Add(PlateauPoint(theta, frac));
    }

    /// <summary>
    /// frac scales the warped plateau radius; the height comes from the ground.
    /// </summary>
    public static Vector3 PlateauPoint(float theta, float frac)
    {
        float radius = (PlateauRadius + Warp(theta)) * frac;
        float x = Center.X + radius * Mathf.Sin(theta);
        float z = Center.Y + radius * Mathf.Cos(theta);
        return new(x, MassifHeight(x, z), z);
    }

    private enum BranchMode { FalseHairpinUp, FalseHairpinDown, Overlook }

    /// <summary>
    /// The branch is seeded with main's vertices before and at the junction. tangentDirection is
    /// the sign of main's azimuth change there, defaulting to 1.
    /// </summary>
    private Trail TraceBranch(int junction, BranchMode mode, float maxLen, string name)
    {
        var branch = new Trail { Name = name, Mountain = true, JunctionIndex = junction };
        var points = branch.Points;
        var join = Main.Points[junction];
        points.Add(Main.Points[junction - 1]);
        points.Add(join);

        float h = join.Y, theta = Azimuth(join.X, join.Z);
        int tangentDirection = Mathf.Sign(Mathf.AngleDifference(
            Azimuth(Main.Points[junction - 1].X, Main.Points[junction - 1].Z), theta));
        if (tangentDirection == 0) tangentDirection = 1;
        float grade, initialOffset;
        int thetaDirection;
        if (mode == BranchMode.Overlook)
        {
            grade = 0;
            thetaDirection = tangentDirection;
            initialOffset = 0;
        }
        else
        {
            bool up = mode == BranchMode.FalseHairpinUp;
            grade = up ? Grade : -Grade;
            // Up hairpins turn inward and climb; down hairpins turn outward and descend.
            // initialOffset then records how far inside the face contour for the new height the
            // turn ended, and the run continues in the reverse azimuth direction.
            h = TurnAround(points, h, inward: up, grade: grade, radius: 3.6f);
            var afterTurn = points[^1];
            theta = Azimuth(afterTurn.X, afterTurn.Z);
            initialOffset = RadiusAt(h, theta) -
                new Vector2(afterTurn.X - Center.X, afterTurn.Z - Center.Y).Length();
            thetaDirection = -tangentDirection;
        }
        // Afterwards the branch starts on main's junction vertex, which PathGraph joins to Main.
        points.RemoveAt(0);   // the previous main vertex only set the turn's tangent
        float length = 0;
        while (length < maxLen)
        {
            // The inset eases the branch onto the face contour: 45 m in, half of it remains, and
            // from 90 m on it is zero.
            float offset = initialOffset * Mathf.Max(0, 1 - length / OffsetDecay);
            float radius = RadiusAt(h, theta) - offset;
            float nextTheta = theta + thetaDirection * Step / radius;
            float nextH = h + grade * Step;
            float nextOffset = initialOffset * Mathf.Max(0, 1 - (length + Step) / OffsetDecay);
            var candidate = OnFace(nextH, nextTheta, nextOffset);
            // Stops below 2 m or when the next point would crowd another trail; that candidate is
            // discarded.
            if (nextH < 2 || Collides(candidate, branch, junction)) break;
            points.Add(candidate);
            theta = nextTheta; h = nextH; length += Step;
        }
        return branch;
    }

    /// <summary>
    /// A point collides if it is within 6.8 m horizontally of any main vertex more than 29 indices
    /// (about 35 m) from the junction, or of any point of an already accepted branch.
    /// </summary>
    private bool Collides(Vector3 p, Trail self, int junction)
    {
        const float clearance = 6.8f;
        const float clearanceSquared = clearance * clearance;
        for (int i = 0; i < Main.Points.Count; i++)
        {
            if (Math.Abs(i - junction) < 30) continue;   // the main trail near the junction
            var o = Main.Points[i];
            if ((o.X - p.X) * (o.X - p.X) + (o.Z - p.Z) * (o.Z - p.Z)
                < clearanceSquared)
                return true;
        }
        foreach (var other in Branches)
            foreach (var o in other.Points)
                if ((o.X - p.X) * (o.X - p.X) + (o.Z - p.Z) * (o.Z - p.Z) < clearanceSquared) return true;
        return false;
    }

    /// <summary>
    /// Running path length at each vertex, 0 at the first; the last entry is the total.
    /// </summary>
    public static float[] Cumulative(List<Vector3> pts)
    {
        var dist = new float[pts.Count];
        for (int i = 1; i < pts.Count; i++) dist[i] = dist[i - 1] + pts[i - 1].DistanceTo(pts[i]);
        return dist;
    }

    /// <summary>
    /// Control points lie at Y = 0, so forest trails are flat, and the main forest trail ends on
    /// Trailhead itself.
    /// </summary>
    private void BuildForest()
    {
        var trailhead = Trailhead;
        var mainForest = new Trail { Name = "forest-main", Width = 3.6f };
        AddSpline(mainForest.Points, new[]
        {
            new Vector3(0, 0, YardNorthZ), new(10, 0, 92), new(-12, 0, 55),
            new(8, 0, 18), new(-6, 0, -20),
            new(trailhead.X + 6, 0, trailhead.Z + 22),
            new(trailhead.X, 0, trailhead.Z + 4), trailhead
        });
        ForestTrails.Add(mainForest);

        // Side trails east and west, starting on the main forest trail.
        var east = new Trail { Name = "forest-east", Width = 3.0f };
        // East begins and ends at forest-main control points, and west begins at one. AddSpline
        // emits control points exactly, so PathGraph finds these within its 4 m joining distance.
        AddSpline(east.Points, new[] { new Vector3(10, 0, 92), new(55, 0, 85), new(95, 0, 50), new(80, 0, 5), new(35, 0, -15), new(-6, 0, -20) });
        ForestTrails.Add(east);
        var west = new Trail { Name = "forest-west", Width = 3.0f };
        AddSpline(west.Points, new[] { new Vector3(-12, 0, 55), new(-60, 0, 70), new(-110, 0, 35), new(-95, 0, -10), new(-50, 0, -35) });
        ForestTrails.Add(west);

        // Clearings on flat ground off the massif, apart from each other.
        var rng = new Random(77);
        // Seeded, so the same clearings return each run. Up to 18 are kept from at most 4000
        // samples in x ∈ [-140, 140), z ∈ [-70, 110); each must be on flat ground (height ≤ 0.1),
        // not north of z = 106, and at least 26 m from the others.
        for (int attempts = 0; Clearings.Count < 18 && attempts++ < 4000;)
        {
            float x = (float)(rng.NextDouble() * 280 - 140);
            float z = (float)(rng.NextDouble() * 180 - 70);
            float r = 6 + (float)rng.NextDouble() * 3.5f;
            if (MassifHeight(x, z) > 0.1f || z > 106) continue;
            // Y carries the clearing radius (6 to 9.5 m), not a height.
            var v = new Vector3(x, r, z);
            if (Clearings.Any(c => new Vector2(c.X - x, c.Z - z).Length() < 26)) continue;
            Clearings.Add(v);
        }
    }

    /// <summary>
    /// Each span from ctrl[i] to ctrl[i+1] is sampled at t in [0, 1), with the end control points
    /// repeated as neighbours, and the last control point is appended, so every control point
    /// appears exactly. A 37 m span gives max(2, ceil(18.5)) = 19 samples.
    /// </summary>
    private static void AddSpline(List<Vector3> output, Vector3[] ctrl)
    {
        for (int i = 0; i < ctrl.Length - 1; i++)
        {
            var p0 = ctrl[Math.Max(0, i - 1)];
            var p1 = ctrl[i];
            var p2 = ctrl[i + 1];
            var p3 = ctrl[Math.Min(ctrl.Length - 1, i + 2)];
            int segments = Math.Max(2, Mathf.CeilToInt(p1.DistanceTo(p2) / 2));
            for (int s = 0; s < segments; s++)
            {
                float t = (float)s / segments;
                output.Add(CatmullRom(p0, p1, p2, p3, t));
            }
        }
        output.Add(ctrl[^1]);
    }

    /// <summary>
    /// Uniform Catmull-Rom: returns p1 at t = 0 and p2 at t = 1, with tangents taken from the
    /// neighbouring points.
    /// </summary>
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2
            + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }
}
