// Stand-in for Godot's engine API (stubs/GodotSharp): Texture, Texture2D, ImageTexture, GradientTexture2D, Gradient, Curve.
using System.Collections.Generic;

namespace Godot;

public class Texture : Resource
{
}

/// <summary>Subclasses (ImageTexture, ViewportTexture, GradientTexture2D, NoiseTexture2D) override these three.</summary>
public class Texture2D : Texture
{
    public virtual int GetWidth() => 0;

    public virtual int GetHeight() => 0;

    /// <summary>A new image holding the texture's pixels (null when there are none).</summary>
    public virtual Image GetImage() => null!;
}

public class ImageTexture : Texture2D
{
    private Image? _image;

    public static ImageTexture CreateFromImage(Image image)
    {
        var t = new ImageTexture();
        t.Update(image);
        return t;
    }

    /// <summary>Replaces the pixels with a copy of the image.</summary>
    public void Update(Image image) => _image = image == null ? null : (Image)image.Duplicate();

    public override int GetWidth() => _image?.GetWidth() ?? 0;

    public override int GetHeight() => _image?.GetHeight() ?? 0;

    public override Image GetImage() => (_image == null ? null : (Image)_image.Duplicate())!;
}

public class Gradient : Resource
{
    public Gradient() { }

    public float[] Offsets { get; set; } = { 0f, 1f };
    public Color[] Colors { get; set; } = { new Color(0, 0, 0, 1), new Color(1, 1, 1, 1) };

    public void SetColor(int point, Color color)
    {
        // An out-of-range index is ignored silently, while Godot reports an error.
        if (point < 0 || point >= Colors.Length) return;
        var c = (Color[])Colors.Clone();
        c[point] = color;
        Colors = c;
    }

    internal override void CopyBuffers()
    {
        Offsets = (float[])Offsets.Clone();
        Colors = (Color[])Colors.Clone();
    }

    /// <summary>Linear interpolation between the points around the offset.</summary>
    internal Color Sample(float t)
    {
        int n = System.Math.Min(Offsets.Length, Colors.Length);
        if (n == 0) return new Color(0, 0, 0, 1);
        if (t <= Offsets[0]) return Colors[0];
        for (int i = 1; i < n; i++)
        {
            if (t > Offsets[i]) continue;
            float span = Offsets[i] - Offsets[i - 1];
            return Colors[i - 1].Lerp(Colors[i], span > 0 ? (t - Offsets[i - 1]) / span : 1f);
        }
        return Colors[n - 1];
    }
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear, Radial, Square }

    public GradientTexture2D() { }

    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; } = new Vector2(0, 0);
    public Vector2 FillTo { get; set; } = new Vector2(1, 0);

    public override int GetWidth() => Width;

    public override int GetHeight() => Height;

    public override Image GetImage()
    {
        var img = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
        var g = Gradient ?? new Gradient();
        var d = FillTo - FillFrom;
        float len2 = d.X * d.X + d.Y * d.Y, len = System.MathF.Sqrt(len2);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                var p = new Vector2((x + 0.5f) / Width, (y + 0.5f) / Height) - FillFrom;
                float t = len2 <= 0 ? 0 : Fill switch
                {
                    FillEnum.Radial => System.MathF.Sqrt(p.X * p.X + p.Y * p.Y) / len,
                    FillEnum.Square => System.MathF.Max(System.MathF.Abs(p.X), System.MathF.Abs(p.Y)) / len,
                    _ => (p.X * d.X + p.Y * d.Y) / len2,
                };
                img.SetPixel(x, y, g.Sample(t));
            }
        return img;
    }
}

public class Curve : Resource
{
    public enum TangentMode { Free, Linear }

    private List<Vector2> _points = new();

    public Curve() { }

    /// <summary>Inserts the point in x order; returns its index.</summary>
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int i = 0;
        while (i < _points.Count && _points[i].X <= position.X) i++;
        // Only the position is kept. Both tangents and both modes are dropped, and unlike Godot's
        // Curve this one cannot be sampled.
        _points.Insert(i, position);
        return i;
    }

    internal override void CopyBuffers() => _points = new List<Vector2>(_points);
}
