// Stand-in for Godot's engine API (stubs/GodotSharp): Font, FontFile, ThemeDB, StyleBox(Flat), AudioStream(MP3), VideoStream(Theora).
using System;

namespace Godot;

public class Font : Resource
{
    internal Font() { }

    /// <summary>A plausible size without glyph metrics: 0.6 x fontSize per character, fontSize per line.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, JustificationFlag justificationFlags = JustificationFlag.Kashida | JustificationFlag.WordBound, Direction direction = Direction.Auto, Orientation orientation = Orientation.Horizontal)
    {
        int longest = 0, lines = 1, run = 0;
        foreach (var c in text ?? "")
        {
            if (c == '\n') { lines++; run = 0; continue; }
            longest = Math.Max(longest, ++run);
        }
        // Alignment, justification, direction and orientation are ignored, and a positive width
        // only caps the estimate without wrapping any text.
        float w = longest * fontSize * 0.6f;
        return new Vector2(width > 0 ? Math.Min(w, width) : w, lines * fontSize);
    }
}

public class FontFile : Font
{
    public FontFile() { }

    internal string FilePath { get; set; } = "";
    public bool MultichannelSignedDistanceField { get; set; }
    public int MsdfPixelRange { get; set; } = 16;
    public int MsdfSize { get; set; } = 48;
}

public static class ThemeDB
{
    private static Font? _fallback;

    /// <summary>
    /// The fallback is a FontFile with no font data, made on first use and then reused, rather than
    /// the engine's built-in font. It measures through the same estimate as any Font.
    /// </summary>
    public static Font FallbackFont => _fallback ??= new FontFile();
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }

    public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1);
    public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f, 1);
    public Color ShadowColor { get; set; } = new Color(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }
    public bool AntiAliasing { get; set; } = true;
    internal int BorderWidth { get; private set; }
    internal int CornerRadius { get; private set; }

    public void SetBorderWidthAll(int width) => BorderWidth = width;

    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
}

public class AudioStream : Resource
{
    public virtual double GetLength() => 0;
}

public class AudioStreamMP3 : AudioStream
{
    private byte[] _data = Array.Empty<byte>();
    private double _length;

    public bool Loop { get; set; }

    /// <summary>The file's bytes; setting them measures the length from the MPEG frame headers.</summary>
    internal byte[] Data
    {
        get => _data;
        set { _data = value ?? Array.Empty<byte>(); _length = Measure(_data); }
    }

    public override double GetLength() => _length;

    private static readonly int[] Mpeg1L3Rates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    private static readonly int[] Mpeg2L3Rates = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

    /// <summary>Seconds of audio: walks the Layer III frames (after any ID3v2 tag) and sums their samples.</summary>
    private static double Measure(byte[] d)
    {
        int i = 0;
        if (d.Length > 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
            i = 10 + ((d[6] & 0x7f) << 21 | (d[7] & 0x7f) << 14 | (d[8] & 0x7f) << 7 | (d[9] & 0x7f));
        double seconds = 0;
        while (i + 4 <= d.Length)
        {
            if (d[i] != 0xff || (d[i + 1] & 0xe0) != 0xe0) { i++; continue; }
            int version = (d[i + 1] >> 3) & 3, layer = (d[i + 1] >> 1) & 3;
            int rateIdx = d[i + 2] >> 4, srIdx = (d[i + 2] >> 2) & 3, pad = (d[i + 2] >> 1) & 1;
            if (version == 1 || layer != 1 || rateIdx == 0 || rateIdx == 15 || srIdx == 3) { i++; continue; }
            bool v1 = version == 3;
            int sr = new[] { 44100, 48000, 32000 }[srIdx] >> (v1 ? 0 : version == 2 ? 1 : 2);
            int kbps = (v1 ? Mpeg1L3Rates : Mpeg2L3Rates)[rateIdx];
            int samples = v1 ? 1152 : 576;
            int size = samples / 8 * kbps * 1000 / sr + pad;
            if (size < 4) { i++; continue; }
            seconds += (double)samples / sr;
            i += size;
        }
        return seconds;
    }
}

public class VideoStream : Resource
{
    public string File { get; set; } = "";
}

public class VideoStreamTheora : VideoStream
{
    public VideoStreamTheora() { }
}
