// Stand-in for Godot's engine API (stubs/GodotSharp): Image (8-bit L/RGB/RGBA pixels, PNG/JPEG decode, PNG encode, resize, blit).
using System;
using System.IO;

namespace Godot;

public class Image : Resource
{
    /// <summary>
    /// This enum has only three formats, and their numbers differ from Godot's Image.Format. In
    /// Godot, L8 is 0, Rgb8 is 4 and Rgba8 is 5, so integer casts don't line up with Godot's
    /// values.
    /// </summary>
    public enum Format { L8, Rgb8, Rgba8 }
    public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

    private int _width, _height;
    private Format _format = Format.Rgba8;
    private bool _mipmaps;
    private byte[] _data = Array.Empty<byte>();

    public Image() { }

    private static int Channels(Format f) => f switch { Format.L8 => 1, Format.Rgb8 => 3, _ => 4 };

    private int Bpp => Channels(_format);

    internal override void CopyBuffers() => _data = (byte[])_data.Clone();

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var img = new Image();
        img.SetData(width, height, useMipmaps, format, new byte[Math.Max(0, width) * Math.Max(0, height) * Channels(format)]);
        return img;
    }

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var img = new Image();
        img.SetData(width, height, useMipmaps, format, data);
        return img;
    }

    /// <summary>Copies the data in; it must hold exactly width x height pixels of that format.</summary>
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        // Data longer than width x height x channels is accepted here and cut to size. Godot
        // rejects any buffer whose length doesn't match the format, and with useMipmaps set it
        // expects the mipmap levels to be included.
        if (width < 0 || height < 0 || data == null || data.Length < width * height * Channels(format))
        {
            GD.PrintErr($"Image.SetData: {data?.Length ?? 0} bytes don't fit {width}x{height} {format}");
            return;
        }
        _width = width; _height = height; _format = format; _mipmaps = useMipmaps;
        _data = data.AsSpan(0, width * height * Channels(format)).ToArray();
    }

    /// <summary>A copy of the pixels (the base level only; mipmaps aren't stored).</summary>
    public byte[] GetData() => (byte[])_data.Clone();

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    public bool IsEmpty() => _width == 0 || _height == 0;

    public bool IsCompressed() => false;

    public Error Decompress() => Error.Ok;

    /// <summary>Marks the image as mipmapped; the levels themselves aren't kept.</summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        _mipmaps = !IsEmpty();
        return Error.Ok;
    }

    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    private static byte Luma(int r, int g, int b) => (byte)((r * 299 + g * 587 + b * 114 + 500) / 1000);

    public Color GetPixel(int x, int y)
    {
        // Coordinates out of range return transparent black silently here, whereas Godot reports
        // an index error.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) return new Color(0, 0, 0, 0);
        int i = (y * _width + x) * Bpp;
        return _format switch
        {
            Format.L8 => new Color(_data[i] / 255f, _data[i] / 255f, _data[i] / 255f, 1f),
            Format.Rgb8 => new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, 1f),
            _ => new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f),
        };
    }

    public void SetPixel(int x, int y, Color color)
    {
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) return;
        int i = (y * _width + x) * Bpp;
        byte r = ToByte(color.R), g = ToByte(color.G), b = ToByte(color.B);
        if (_format == Format.L8) { _data[i] = Luma(r, g, b); return; }
        _data[i] = r; _data[i + 1] = g; _data[i + 2] = b;
        if (_format == Format.Rgba8) _data[i + 3] = ToByte(color.A);
    }

    public void Convert(Format format)
    {
        if (format == _format) return;
        int n = _width * _height, sc = Bpp, dc = Channels(format);
        var dst = new byte[n * dc];
        for (int p = 0; p < n; p++)
        {
            int s = p * sc, d = p * dc;
            byte r = _data[s], g = sc == 1 ? r : _data[s + 1], b = sc == 1 ? r : _data[s + 2];
            byte a = sc == 4 ? _data[s + 3] : (byte)255;
            if (dc == 1) { dst[d] = sc == 1 ? r : Luma(r, g, b); continue; }
            dst[d] = r; dst[d + 1] = g; dst[d + 2] = b;
            if (dc == 4) dst[d + 3] = a;
        }
        _format = format;
        _data = dst;
    }

    public Image GetRegion(Rect2I region)
    {
        var img = CreateEmpty(Math.Max(0, region.Size.X), Math.Max(0, region.Size.Y), false, _format);
        img.BlitRect(this, new Rect2I(region.Position, region.Size), new Vector2I(0, 0));
        return img;
    }

    /// <summary>Copies src's rect (clipped to both images) to dst; src is converted to this format first if it differs.</summary>
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        if (src == null) return;
        // Godot refuses to blit between different formats and reports an error. This stub converts
        // a duplicate of src instead.
        if (src._format != _format) { src = (Image)src.Duplicate(); src.Convert(_format); }
        int sx = srcRect.Position.X, sy = srcRect.Position.Y, w = srcRect.Size.X, h = srcRect.Size.Y;
        int dx = dst.X, dy = dst.Y;
        if (sx < 0) { dx -= sx; w += sx; sx = 0; }
        if (sy < 0) { dy -= sy; h += sy; sy = 0; }
        if (dx < 0) { sx -= dx; w += dx; dx = 0; }
        if (dy < 0) { sy -= dy; h += dy; dy = 0; }
        w = Math.Min(w, Math.Min(src._width - sx, _width - dx));
        h = Math.Min(h, Math.Min(src._height - sy, _height - dy));
        if (w <= 0 || h <= 0) return;
        int bpp = Bpp;
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(src._data, ((sy + y) * src._width + sx) * bpp, _data, ((dy + y) * _width + dx) * bpp, w * bpp);
    }

    /// <summary>Gives nearly transparent pixels the colour of the nearest solid pixel (within 4 px), keeping their alpha.</summary>
    public void FixAlphaEdges()
    {
        if (_format != Format.Rgba8 || IsEmpty()) return;
        const int radius = 4, solid = 128;
        var src = _data;
        var dst = (byte[])src.Clone();
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
            {
                int i = (y * _width + x) * 4;
                if (src[i + 3] >= solid) continue;
                int best = int.MaxValue, bi = -1;
                for (int oy = Math.Max(0, y - radius); oy <= Math.Min(_height - 1, y + radius); oy++)
                    for (int ox = Math.Max(0, x - radius); ox <= Math.Min(_width - 1, x + radius); ox++)
                    {
                        int j = (oy * _width + ox) * 4, dist = (ox - x) * (ox - x) + (oy - y) * (oy - y);
                        if (src[j + 3] >= solid && dist < best) { best = dist; bi = j; }
                    }
                if (bi < 0) continue;
                dst[i] = src[bi]; dst[i + 1] = src[bi + 1]; dst[i + 2] = src[bi + 2];
            }
        _data = dst;
    }

    /// <summary>Nearest samples; Bilinear interpolates (a tent filter widened when shrinking); Lanczos uses a 3-lobe kernel.
    /// Colour is weighted by alpha for RGBA so clear pixels don't bleed.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (width <= 0 || height <= 0 || IsEmpty()) return;
        if (width == _width && height == _height) return;
        int c = Bpp;
        if (interpolation == Interpolation.Nearest)
        {
            var dst = new byte[width * height * c];
            for (int y = 0; y < height; y++)
            {
                int sy = Math.Min(_height - 1, (int)((y + 0.5) * _height / height));
                for (int x = 0; x < width; x++)
                {
                    int sx = Math.Min(_width - 1, (int)((x + 0.5) * _width / width));
                    Buffer.BlockCopy(_data, (sy * _width + sx) * c, dst, (y * width + x) * c, c);
                }
            }
            _width = width; _height = height; _data = dst;
            return;
        }
        // Cubic and Trilinear are handled by the bilinear tent filter here, unlike Godot, which
        // resamples cubic and trilinear differently.
        bool lanczos = interpolation == Interpolation.Lanczos;
        // Work in floats, alpha-premultiplied, one axis at a time.
        var f = new float[_data.Length];
        for (int p = 0; p < _width * _height; p++)
        {
            float a = c == 4 ? _data[p * 4 + 3] / 255f : 1f;
            for (int k = 0; k < c; k++) f[p * c + k] = k == 3 ? _data[p * c + k] : _data[p * c + k] * a;
        }
        f = ResampleAxis(f, _width, _height, c, width, true, lanczos);
        f = ResampleAxis(f, width, _height, c, height, false, lanczos);
        var outData = new byte[width * height * c];
        for (int p = 0; p < width * height; p++)
        {
            float a = c == 4 ? Math.Clamp(f[p * 4 + 3], 0f, 255f) / 255f : 1f;
            for (int k = 0; k < c; k++)
            {
                float v = k == 3 ? f[p * c + k] : a > 0 ? f[p * c + k] / a : 0f;
                outData[p * c + k] = (byte)Math.Clamp((int)MathF.Round(v), 0, 255);
            }
        }
        _width = width; _height = height; _data = outData;
    }

    private static float Kernel(float x, bool lanczos)
    {
        x = MathF.Abs(x);
        if (!lanczos) return x < 1f ? 1f - x : 0f;
        if (x < 1e-6f) return 1f;
        if (x >= 3f) return 0f;
        float px = MathF.PI * x;
        return 3f * MathF.Sin(px) * MathF.Sin(px / 3f) / (px * px);
    }

    /// <summary>Resamples rows (horizontal) or columns of a w x h float image with c channels to newSize along that axis.</summary>
    private static float[] ResampleAxis(float[] src, int w, int h, int c, int newSize, bool horizontal, bool lanczos)
    {
        int oldSize = horizontal ? w : h, lines = horizontal ? h : w;
        int nw = horizontal ? newSize : w, nh = horizontal ? h : newSize;
        var dst = new float[nw * nh * c];
        float scale = (float)oldSize / newSize, stretch = Math.Max(1f, scale);
        float support = (lanczos ? 3f : 1f) * stretch;
        var acc = new float[c];
        for (int o = 0; o < newSize; o++)
        {
            float center = (o + 0.5f) * scale - 0.5f;
            int lo = Math.Max(0, (int)MathF.Floor(center - support)), hi = Math.Min(oldSize - 1, (int)MathF.Ceiling(center + support));
            var weights = new float[hi - lo + 1];
            float sum = 0;
            for (int s = lo; s <= hi; s++) sum += weights[s - lo] = Kernel((s - center) / stretch, lanczos);
            if (sum == 0) { weights[Math.Clamp((int)MathF.Round(center), lo, hi) - lo] = 1; sum = 1; }
            for (int l = 0; l < lines; l++)
            {
                Array.Clear(acc);
                for (int s = lo; s <= hi; s++)
                {
                    float wgt = weights[s - lo];
                    if (wgt == 0) continue;
                    int si = (horizontal ? l * w + s : s * w + l) * c;
                    for (int k = 0; k < c; k++) acc[k] += src[si + k] * wgt;
                }
                int di = (horizontal ? l * nw + o : o * nw + l) * c;
                for (int k = 0; k < c; k++) dst[di + k] = acc[k] / sum;
            }
        }
        return dst;
    }

    // ---------------------------------------------------------------- files

    private static readonly byte[] PngMagic = { 0x89, 0x50, 0x4e, 0x47 }, JpgMagic = { 0xff, 0xd8, 0xff };

    /// <summary>Decodes a buffer that starts with the given signature (PNG or JPEG).</summary>
    private Error Decode(byte[] buffer, byte[] magic, string what)
    {
        if (buffer == null || buffer.Length == 0) return Error.InvalidParameter;
        if (!buffer.AsSpan().StartsWith(magic)) return Error.FileUnrecognized;
        try
        {
            var r = StbImageSharp.ImageResult.FromMemory(buffer, StbImageSharp.ColorComponents.Default);
            var format = r.Comp switch
            {
                StbImageSharp.ColorComponents.Grey => Format.L8,
                StbImageSharp.ColorComponents.RedGreenBlue => Format.Rgb8,
                _ => Format.Rgba8,
            };
            var data = r.Data;
            if (r.Comp == StbImageSharp.ColorComponents.GreyAlpha)
            {
                data = new byte[r.Width * r.Height * 4];
                for (int p = 0; p < r.Width * r.Height; p++)
                {
                    data[p * 4] = data[p * 4 + 1] = data[p * 4 + 2] = r.Data[p * 2];
                    data[p * 4 + 3] = r.Data[p * 2 + 1];
                }
            }
            SetData(r.Width, r.Height, false, format, data);
            return Error.Ok;
        }
        catch (Exception e)
        {
            GD.PrintErr($"Image: can't decode {what}: {e.Message}");
            return Error.FileCorrupt;
        }
    }

    public Error LoadPngFromBuffer(byte[] buffer) => Decode(buffer, PngMagic, "PNG");

    public Error LoadJpgFromBuffer(byte[] buffer) => Decode(buffer, JpgMagic, "JPEG");

    /// <summary>WebP isn't decoded by the stand-in.</summary>
    public Error LoadWebpFromBuffer(byte[] buffer) => Error.Unavailable;

    /// <summary>Loads a .png/.jpg/.jpeg file by its extension (res://, user:// or absolute path); null when it can't be read.</summary>
    public static Image LoadFromFile(string path)
    {
        var fs = ResourceLoader.Fs(path);
        byte[] bytes;
        try { bytes = File.ReadAllBytes(fs); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PrintErr($"Image.LoadFromFile: can't open {path}");
            return null!;
        }
        var img = new Image();
        var ext = Path.GetExtension(fs).ToLowerInvariant();
        // Only .png, .jpg and .jpeg are recognised here. Godot's LoadFromFile also loads other
        // formats, such as WebP, BMP, TGA and SVG.
        var err = ext switch
        {
            ".png" => img.LoadPngFromBuffer(bytes),
            ".jpg" or ".jpeg" => img.LoadJpgFromBuffer(bytes),
            _ => Error.FileUnrecognized,
        };
        if (err != Error.Ok) GD.PrintErr($"Image.LoadFromFile: can't load {path} ({err})");
        return (err == Error.Ok ? img : null)!;
    }

    public byte[] SavePngToBuffer()
    {
        if (IsEmpty()) return Array.Empty<byte>();
        var comp = _format switch
        {
            Format.L8 => StbImageWriteSharp.ColorComponents.Grey,
            Format.Rgb8 => StbImageWriteSharp.ColorComponents.RedGreenBlue,
            _ => StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha,
        };
        using var ms = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WritePng(_data, _width, _height, comp, ms);
        return ms.ToArray();
    }

    public Error SavePng(string path)
    {
        if (IsEmpty()) return Error.InvalidData;
        var fs = ResourceLoader.Fs(path);
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(fs));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(fs, SavePngToBuffer());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PrintErr($"Image.SavePng: can't write {path}: {e.Message}");
            return Error.FileCantWrite;
        }
    }
}
