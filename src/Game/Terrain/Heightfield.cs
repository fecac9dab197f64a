using System;
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>
/// Единственное место, где считается высота земли: физика и визуал читают
/// одну и ту же карту, поэтому коллизия совпадает с сеткой рельефа.
///
/// Помимо высоты, здесь же сразу считается и расстояние до троп и площадок.
/// </summary>
public sealed class Heightfield
{
    public enum Surface : byte { Grass, ForestTrail, MountainPath, Rock }

    public readonly int Nx, Nz;                        // число вершин
    public readonly float MinX = MountainDesign.MinX, MinZ = MountainDesign.MinZ;
    public readonly float[] H;                         // высота в вершинах
    /// <summary>Расстояние до дорожки в вершинах; Far — дорожки рядом нет.</summary>
    public readonly float[] TrailDistance;
    public readonly float[] MountainPathDistance;
    public readonly bool[] OnPad;

    private readonly float[] _massif;
    private float[] _sumW = System.Array.Empty<float>();
    private float[] _sumWH = System.Array.Empty<float>();

    private const float Shoulder = 1.6f;
    private const float BlendReach = 1.2f;
    private const float Far = 99f;

    /// <summary>Карта строится один раз и дальше берётся из кеша.</summary>
    private static Heightfield _cached;
    /// <summary>
    /// The static cache is filled on the first call and not guarded, so concurrent first calls may
    /// build the field twice.
    /// </summary>
    public static Heightfield Get() => _cached ?? (_cached = new Heightfield(MountainDesign.Get()));

    private Heightfield(MountainDesign d)
    {
        Nx = 321; Nz = 471;
        H = new float[Nx * Nz];
        _massif = new float[Nx * Nz];
        TrailDistance = new float[Nx * Nz]; System.Array.Fill(TrailDistance, Far);
        MountainPathDistance = new float[Nx * Nz]; System.Array.Fill(MountainPathDistance, Far);
        OnPad = new bool[Nx * Nz];

        // базовый рельеф из шума и горный массив
        var n = new FastNoiseLite { Seed = 3, Frequency = 1f / 70f, FractalOctaves = 3 };
        for (int j = 0; j < Nz; j++)
            for (int i = 0; i < Nx; i++)
            {
                // One vertex per metre: vertex (i, j) sits at world (MinX + i, MinZ + j), covering
                // x -160..160 and z -300..170.
                float x = MinX + i, z = MinZ + j;
                float baseH = 2.6f * n.GetNoise2D(x, z) + 1.2f;
                float flatten = Mathf.SmoothStep(104, 118, z);
                baseH = Mathf.Lerp(baseH, 0, flatten);
                float massif = MountainDesign.MassifHeight(x, z);
                _massif[Index(i, j)] = massif;
                H[Index(i, j)] = Mathf.Max(baseH, massif);
            }

        // Лесные тропы: только расстояние, без высоты.
        foreach (var t in d.ForestTrails)
            RasterizeDistance(t, TrailDistance, null);

        // Горные тропы и площадки: расстояние и высота полотна.
        var pathDistance = new float[Nx * Nz];
        var bedH = new float[Nx * Nz];
        _sumW = new float[Nx * Nz];
        _sumWH = new float[Nx * Nz];
        System.Array.Fill(pathDistance, Far);
        foreach (var t in d.MountainTrails)
            RasterizeDistance(t, pathDistance, bedH);
        foreach (var pad in d.Pads)
            RasterizePad(pad, pathDistance, bedH);

        // Высота полотна — взвешенное среднее всех троп и площадок рядом.
        for (int i = 0; i < H.Length; i++)
            if (_sumW[i] > 0) bedH[i] = _sumWH[i] / _sumW[i];

        // Сглаживание массива вдали от горных троп; каждый проход читает копию
        // предыдущего, а не сетку, которую сам же меняет.
        {
            // Smoothing runs on a copy and is written back in one go, so vertices near mountain
            // paths keep their unsmoothed height.
            float[] src = (float[])H.Clone();
            for (int pass = 0; pass < 3; pass++)
            {
                float[] prev = (float[])src.Clone();
                for (int j = 1; j < Nz - 1; j++)
                    for (int i = 1; i < Nx - 1; i++)
                    {
                        int at = Index(i, j);
                        // Only massif vertices at least 5.4 m from a mountain path are averaged,
                        // so path beds and shoulders are left alone.
                        if (_massif[at] < 1f || pathDistance[at] < 5.4f) continue;
                        float acc = 0;
                        for (int dj = -1; dj <= 1; dj++)
                            for (int di = -1; di <= 1; di++)
                                acc += prev[Index(i + di, j + dj)];
                        // Each pass reads prev, a snapshot of the previous pass, so the result does
                        // not depend on scan order.
                        src[at] = acc / 9f;
                    }
            }
            System.Array.Copy(src, H, H.Length);
        }

        // полотно горной тропы и плавная обочина поверх всего
        for (int i = 0; i < H.Length; i++)
        {
            float m = pathDistance[i];
            MountainPathDistance[i] = m;
            TrailDistance[i] = Mathf.Min(TrailDistance[i], m);
            float roadHalf = 2.3f;
            // Within 2.3 m of a path the ground is set to the bed height; from 2.3 to 3.9 m it
            // eases back to the terrain, e.g. at 3.1 m the smoothstep weight is 0.5.
            if (m <= roadHalf)                                    H[i] = bedH[i];
            else if (m < roadHalf + Shoulder)
                H[i] = Mathf.Lerp(bedH[i], H[i], Mathf.SmoothStep(0, 1, (m - roadHalf) / Shoulder));
        }

        // Lips are rounded after the bed is laid, otherwise the bed overwrite would restore the
        // sharp edge.
        RoundRoadLips(pathDistance);
        // Ditch filling runs last so it also catches dips left by the lip rounding.
        FillDitches(pathDistance);
    }

    /// <summary>
    /// Скругляет бровки вдоль обочины дороги взвешенным средним соседей.
    /// </summary>
    private void RoundRoadLips(float[] roadDistance)
    {
        float roadHalf = 2.3f;
        for (int pass = 0; pass < 2; pass++)
        {
            float[] src = (float[])H.Clone();
            for (int j = 1; j < Nz - 1; j++)
                for (int i = 1; i < Nx - 1; i++)
                {
                    int at = Index(i, j);
                    float d = roadDistance[at];
                    // Only the band from 2.6 to 6.4 m from the path is touched: the bed and the
                    // outer terrain stay as they are.
                    if (_massif[at] < 0.5f || d <= roadHalf + 0.3f || d > roadHalf + Shoulder + 2.5f)
                        continue;
                    // центр весит 4, соседи по осям 2, по диагонали 1
                    float acc = src[at] * 4;
                    float wsum = 4;
                    for (int vj = -1; vj <= 1; vj++)
                        for (int vi = -1; vi <= 1; vi++)
                        {
                            if (vi == 0 && vj == 0) continue;
                            float wgt = (vi != 0 && vj != 0) ? 1f : 2f;
                            acc += src[Index(i + vi, j + vj)] * wgt;
                            wsum += wgt;
                        }
                    // Weights sum to 16 (4 + 4*2 + 4*1); src is a copy per pass, so neighbours are
                    // read before any change.
                    H[at] = acc / wsum;
                }
        }
    }

    /// <summary>
    /// Заполняет канавы: вершину, которая ниже соседей больше чем на 0.8 м,
    /// поднимает до 0.2 м ниже них.
    /// </summary>
    private void FillDitches(float[] roadDistance)
    {
        float roadHalf = 2.3f;
        for (int pass = 0; pass < 4; pass++)
        {
            int changed = 0;
            for (int j = 1; j < Nz - 1; j++)
                for (int i = 1; i < Nx - 1; i++)
                {
                    int at = Index(i, j);
                    // Vertices on the path bed are never raised, so a path cut below the terrain
                    // stays open.
                    if (_massif[at] < 1f || roadDistance[at] <= roadHalf) continue;
                    float here = H[at];
                    float a = Mathf.Min(H[Index(i - 1, j)], H[Index(i + 1, j)]);
                    float c = Mathf.Min(H[Index(i, j - 1)], H[Index(i, j + 1)]);
                    // A vertex counts as a ditch only if it is lower along both axes: the higher
                    // of the two axis minima is the target.
                    float want = Mathf.Max(a, c);
                    if (want - here <= 0.8f) continue;
                    H[at] = want - 0.2f;
                    changed++;
                }
            // Stops early once a pass raises nothing; at most four passes run.
            if (changed == 0) break;
        }
    }

    public int Index(int i, int j) => j * Nx + i;

    /// <summary>Растеризует полилинию тропы: расстояние до неё и, если нужно,
    /// высоту полотна вместе с весами для среднего.</summary>
    void RasterizeDistance(Trail t, float[] bestD, float[] bestH)
    {
        float half = t.Width * 0.5f;
        float reach = half + Shoulder + 0.5f;
        for (int k = 1; k < t.Points.Count; k++)
        {
            var a = t.Points[k - 1]; var b = t.Points[k];
            int i0 = Math.Max(0, (int)Mathf.Floor(Mathf.Min(a.X, b.X) - reach - MinX));
            int i1 = Math.Min(Nx - 1, (int)Mathf.Ceil(Mathf.Max(a.X, b.X) + reach - MinX));
            int j0 = Math.Max(0, (int)Mathf.Floor(Mathf.Min(a.Z, b.Z) - reach - MinZ));
            int j1 = Math.Min(Nz - 1, (int)Mathf.Ceil(Mathf.Max(a.Z, b.Z) + reach - MinZ));
            var ab = new Vector2(b.X - a.X, b.Z - a.Z);
            // The floor avoids division by zero when two points coincide; u then clamps to the
            // start point.
            float lenSq = Mathf.Max(1e-6f, ab.LengthSquared());
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    var p = new Vector2(MinX + i - a.X, MinZ + j - a.Z);
                    float u = Mathf.Clamp(p.Dot(ab) / lenSq, 0, 1);
                    // The distance is shifted by half width minus 2.3, so the bed always reads as
                    // 2.3 m half-wide: 2.3 here marks the edge for any trail width.
                    float d = (p - ab * u).Length() - (half - 2.3f);
                    int idx = Index(i, j);
                    float y = Mathf.Lerp(a.Y, b.Y, u);
                    // Every segment within 3.5 m adds its squared weight, so overlapping trails
                    // and pads blend instead of the nearest one winning; e.g. d = 1.5 gives weight
                    // 4.
                    if (bestH != null && d < 3.5f)
                    {
                        float w = 3.5f - d;
                        _sumW[idx] += w * w;
                        _sumWH[idx] += w * w * y;
                    }
                    if (d >= bestD[idx]) continue;
                    bestD[idx] = d;
                    if (bestH != null) bestH[idx] = y;
                }
        }
    }

    void RasterizePad(Pad pad, float[] bestD, float[] bestH)
    {
        // toRing makes d equal 2.3 at the pad rim, matching the trail convention, so pad and trail
        // shoulders line up.
        float toRing = pad.Radius - 2.3f;
        float reach = pad.Radius + Shoulder + 0.5f;
        // Casting truncates toward zero, and the +1 on the upper bound covers the rounding, so the
        // box always spans reach.
        int i0 = Math.Max(0, (int)(pad.Center.X - reach - MinX));
        int i1 = Math.Min(Nx - 1, (int)(pad.Center.X + reach - MinX) + 1);
        int j0 = Math.Max(0, (int)(pad.Center.Z - reach - MinZ));
        int j1 = Math.Min(Nz - 1, (int)(pad.Center.Z + reach - MinZ) + 1);
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                float dist = new Vector2(MinX + i - pad.Center.X,
                                         MinZ + j - pad.Center.Z).Length();
                float d = dist - toRing;       // расстояние от кольца площадки
                int idx = Index(i, j);
                if (d <= 2.3f) OnPad[idx] = true;
                if (d < 2.3f + BlendReach)
                {
                    float w = 2.3f + BlendReach - d;
                    _sumW[idx] += w * w;
                    _sumWH[idx] += w * w * pad.Center.Y;
                }
                if (d >= bestD[idx]) continue;
                bestD[idx] = d;
                bestH[idx] = pad.Center.Y;
            }
    }

    public float At(int i, int j) =>
        H[Index(Math.Clamp(i, 0, Nx - 1), Math.Clamp(j, 0, Nz - 1))];

    /// <summary>Высота земли в точке мира — билинейная через вершины, как её
    /// строит меш.</summary>
    public float Sample(float x, float z)
    {
        // The upper clamp stays just below Nx - 1 so i + 1 is still a valid vertex; beyond the
        // grid the edge height is returned.
        float fx = Mathf.Clamp(x - MinX, 0, Nx - 1.001f);
        float fz = Mathf.Clamp(z - MinZ, 0, Nz - 1.001f);
        int i = (int)fx, j = (int)fz;
        float u = fx - i, v = fz - j;
        float h00 = At(i, j), h10 = At(i + 1, j), h01 = At(i, j + 1), h11 = At(i + 1, j + 1);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, u), Mathf.Lerp(h01, h11, u), v);
    }

    /// <summary>Наименьшая высота в центре и в восьми точках окружности
    /// радиуса radius.</summary>
    public float FootprintMin(float x, float z, float radius)
    {
        const int N = 8;
        float h = Sample(x, z);
        // With a near-zero radius all eight points would repeat the centre, so the centre alone is
        // returned.
        if (radius <= 0.01f) return h;
        for (int n = 0; n < N; n++)
        {
            float a = n * Mathf.Tau / N;
            float cx = x + Mathf.Cos(a) * radius;
            float cz = z + Mathf.Sin(a) * radius;
            h = Mathf.Min(h, Sample(cx, cz));
        }
        return h;
    }

    /// <summary>То же по минимумам ячеек: ниже этой высоты не опускается ни одна
    /// вершина под следом.</summary>
    public float GroundUnder(float x, float z, float radius)
    {
        // Using cell minima instead of bilinear samples gives a height no vertex of the covered
        // cells is below, at the cost of being more conservative.
        float h = CellMin(x, z);
        for (int n = 0; n < 8; n++)
        {
            float a = n * Mathf.Tau / 8;
            float cx = x + Mathf.Cos(a) * radius;
            float cz = z + Mathf.Sin(a) * radius;
            h = Mathf.Min(h, CellMin(cx, cz));
        }
        return h;
    }

    /// <summary>Наименьшая высота вершин ячейки, в которую попадает точка.</summary>
    public float CellMin(float x, float z)
    {
        var (i, j) = CellOf(x, z);
        return Mathf.Min(Mathf.Min(At(i, j), At(i + 1, j)), Mathf.Min(At(i, j + 1), At(i + 1, j + 1)));
    }
    public float CellMax(float x, float z)
    {
        var (i, j) = CellOf(x, z);
        return Mathf.Max(Mathf.Max(At(i, j), At(i + 1, j)), Mathf.Max(At(i, j + 1), At(i + 1, j + 1)));
    }

    (int, int) CellOf(float x, float z)
    {
        int i = (int)Mathf.Clamp(x - MinX, 0, Nx - 1.001f);
        int j = (int)Mathf.Clamp(z - MinZ, 0, Nz - 1.001f);
        return (i, j);
    }

    public Vector3 Normal(int i, int j)
    {
        float dx = At(i + 1, j) - At(i - 1, j), dz = At(i, j + 1) - At(i, j - 1);
        // Central differences over 2 m, hence the 2 in Y; e.g. a flat grid gives (0,1,0). At edges
        // At clamps, so the slope is one-sided.
        return new Vector3(-dx, 2f, -dz).Normalized();
    }

    /// <summary>
    /// Rounds to the nearest vertex instead of interpolating, so the normal jumps at cell
    /// midpoints.
    /// </summary>
    public Vector3 NormalAt(float x, float z) => Normal((int)Mathf.Round(x - MinX), (int)Mathf.Round(z - MinZ));

    public float MassifAt(int i, int j) => _massif[Index(Math.Clamp(i, 0, Nx - 1), Math.Clamp(j, 0, Nz - 1))];
    public float TrailDistanceAt(float x, float z)
    {
        int i = Math.Clamp((int)Mathf.Round(x - MinX), 0, Nx - 1);
        int j = Math.Clamp((int)Mathf.Round(z - MinZ), 0, Nz - 1);
        return TrailDistance[Index(i, j)];
    }

    /// <summary>Тип поверхности в вершине — по расстоянию до троп и по уклону.</summary>
    public Surface SurfaceAt(int i, int j)
    {
        // Index is not clamped here: i and j must be inside the grid.
        int idx = Index(i, j);
        // Mountain path is checked first because TrailDistance also holds mountain path distance
        // after construction.
        if (MountainPathDistance[idx] <= 2.5f) return Surface.MountainPath;
        if (TrailDistance[idx] <= 1.7f) return Surface.ForestTrail;
        // A normal Y below 0.78 marks steep ground as rock regardless of noise or massif.
        return Normal(i, j).Y < 0.78f ? Surface.Rock : Surface.Grass;
    }
}
