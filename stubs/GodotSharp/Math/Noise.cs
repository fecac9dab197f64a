// Stand-in for Godot's engine API (stubs/GodotSharp): Noise, FastNoiseLite (own seeded gradient fBm) and NoiseTexture2D.
using System;

namespace Godot;

public abstract partial class Noise : Resource
{
    /// <summary>Noise value at (x, y), about -1..1.</summary>
    public float GetNoise2D(float x, float y) => Sample(x, y);

    internal abstract float Sample(float x, float y);

    /// <summary>
    /// An L8 image that tiles: each pixel blends the noise at (x, y) with its copies one image
    /// width/height away, weighted by position, so opposite edges meet. Values are stretched to
    /// 0..255 when <paramref name="normalize"/>, else mapped from -1..1. (The blend spans the whole
    /// image, so <paramref name="skirt"/> and <paramref name="in3DSpace"/> change nothing here.)
    /// </summary>
    public Image GetSeamlessImage(int width, int height, bool invert = false, bool in3DSpace = false, float skirt = 0.1f, bool normalize = true)
    {
        var v = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            float ty = (float)y / height;
            for (int x = 0; x < width; x++)
            {
                float tx = (float)x / width;
                float a = Sample(x, y), b = Sample(x - width, y), c = Sample(x, y - height), d = Sample(x - width, y - height);
                v[y * width + x] = (a * (1 - tx) + b * tx) * (1 - ty) + (c * (1 - tx) + d * tx) * ty;
            }
        }
        return ToImage(width, height, v, invert, normalize);
    }

    /// <summary>The plain (non-tiling) noise image, as NoiseTexture2D makes when not Seamless.</summary>
    internal Image GetImage(int width, int height, bool invert, bool normalize)
    {
        var v = new float[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                v[y * width + x] = Sample(x, y);
        return ToImage(width, height, v, invert, normalize);
    }

    private static Image ToImage(int width, int height, float[] v, bool invert, bool normalize)
    {
        float min = float.MaxValue, max = float.MinValue;
        foreach (float f in v) { min = MathF.Min(min, f); max = MathF.Max(max, f); }
        var data = new byte[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            float t = normalize ? (max > min ? (v[i] - min) / (max - min) : 0) : (v[i] + 1) * 0.5f;
            t = Math.Clamp(t, 0, 1);
            if (invert) t = 1 - t;
            data[i] = (byte)MathF.Round(t * 255);
        }
        return Image.CreateFromData(width, height, false, Image.Format.L8, data);
    }
}

/// <summary>
/// Gradient (Perlin-style) noise summed as fBm: FractalOctaves octaves, lacunarity 2, gain 0.5,
/// each octave with its own seed; scaled to about -1..1. Deterministic for a Seed.
/// </summary>
public partial class FastNoiseLite : Noise
{
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public int FractalOctaves { get; set; } = 5;

    internal override float Sample(float x, float y)
    {
        float sum = 0, amp = 1, norm = 0, fx = x * Frequency, fy = y * Frequency;
        int octaves = Math.Max(1, FractalOctaves);
        for (int o = 0; o < octaves; o++)
        {
            sum += Gradient(Seed + o, fx, fy) * amp;
            norm += amp;
            amp *= 0.5f;
            fx *= 2;
            fy *= 2;
        }
        return Math.Clamp(sum / norm, -1f, 1f);
    }

    private static float Gradient(int seed, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float dx = x - x0, dy = y - y0;
        float u = Fade(dx), v = Fade(dy);
        float n00 = Dot(seed, x0, y0, dx, dy), n10 = Dot(seed, x0 + 1, y0, dx - 1, dy);
        float n01 = Dot(seed, x0, y0 + 1, dx, dy - 1), n11 = Dot(seed, x0 + 1, y0 + 1, dx - 1, dy - 1);
        float nx0 = n00 + (n10 - n00) * u, nx1 = n01 + (n11 - n01) * u;
        return (nx0 + (nx1 - nx0) * v) * 1.4142135f; // unit gradients peak near +-0.707
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    private static float Dot(int seed, int ix, int iy, float dx, float dy)
    {
        uint h = (uint)seed * 0x27D4EB2Du;
        h ^= (uint)ix * 0x9E3779B1u;
        h = (h ^ (h >> 15)) * 0x85EBCA77u;
        h ^= (uint)iy * 0xC2B2AE3Du;
        h = (h ^ (h >> 13)) * 0x2C1B3C6Du;
        h ^= h >> 16;
        int i = (int)(h & 255) * 2;
        return Grads[i] * dx + Grads[i + 1] * dy;
    }

    /// <summary>256 unit gradient directions, evenly spread around the circle (x, y pairs).</summary>
    private static readonly float[] Grads = MakeGrads();

    private static float[] MakeGrads()
    {
        var g = new float[512];
        for (int i = 0; i < 256; i++) { g[2 * i] = MathF.Cos(i * MathF.PI / 128); g[2 * i + 1] = MathF.Sin(i * MathF.PI / 128); }
        return g;
    }
}

/// <summary>A texture whose image is generated from Noise (L8, Width x Height; tiling when Seamless).</summary>
public partial class NoiseTexture2D : Texture2D
{
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool Seamless { get; set; }
    public bool GenerateMipmaps { get; set; } = true;
    public Noise Noise { get; set; }

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;

    public override Image GetImage()
    {
        Image image = Noise == null
            ? Image.CreateEmpty(Width, Height, false, Image.Format.L8)
            : Seamless ? Noise.GetSeamlessImage(Width, Height) : Noise.GetImage(Width, Height, false, true);
        if (GenerateMipmaps) image.GenerateMipmaps();
        return image;
    }
}
