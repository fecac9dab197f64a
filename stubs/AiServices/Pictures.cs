// Stand-in for the AI vendors' servers: the pictures it makes (concept images, panoramas, video
// frames), drawn from the request's prompt words and any input image.
using System.IO.Compression;
using StbImageSharp;

namespace AiServices;

/// <summary>
/// Makes pictures without a generative model. Pic holds RGBA bytes with blending, shape drawing,
/// cover-scaling and its own PNG writer (Up filter, zlib, CRC-32 chunks), and Art turns prompt
/// words into drawings. Art.Hash is 32-bit FNV-1a; each content word's hash fixes its shape, size
/// and place, and its hue unless the word names a listed colour. One prompt therefore always yields
/// one picture, where a generative service can return a different picture each time. Concept
/// centres the first word's shape over a light backdrop with any reference laid beneath it, and
/// Panorama paints a 2:1 sky whose hills use whole sine periods so the left and right edges meet.
/// </summary>
public readonly record struct Rgb(float R, float G, float B)
{
    public Rgb Lerp(Rgb o, float t) => new(R + (o.R - R) * t, G + (o.G - G) * t, B + (o.B - B) * t);
    public Rgb Scale(float k) => new(Math.Clamp(R * k, 0, 1), Math.Clamp(G * k, 0, 1), Math.Clamp(B * k, 0, 1));

    public static Rgb Hsv(float h, float s, float v)
    {
        h = (h % 1 + 1) % 1 * 6;
        int i = (int)h;
        float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t), 3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q) };
    }
}

/// <summary>An RGBA picture with the few drawing operations the stand-in needs.</summary>
public sealed class Pic
{
    public int W { get; }
    public int H { get; }
    public byte[] Px { get; }

    public Pic(int w, int h, byte[]? px = null) { W = w; H = h; Px = px ?? new byte[w * h * 4]; }

    /// <summary>PNG or JPEG bytes decoded; null when they are not a picture.</summary>
    public static Pic? Decode(byte[]? bytes)
    {
        if (bytes == null || bytes.Length < 8) return null;
        try
        {
            var r = ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            return r.Width > 0 && r.Height > 0 ? new Pic(r.Width, r.Height, r.Data) : null;
        }
        catch { return null; }
    }

    /// <summary>PNG bytes (RGBA 8-bit, each row "Up"-filtered, zlib through .NET).</summary>
    public byte[] Png()
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[W * 4 + 1];
            for (int y = 0; y < H; y++)
            {
                row[0] = 2;
                for (int i = 0, o = y * W * 4; i < W * 4; i++) row[i + 1] = (byte)(Px[o + i] - (y > 0 ? Px[o + i - W * 4] : 0));
                z.Write(row);
            }
        }
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, W);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), H);
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4)) crc = Crc[(crc ^ b) & 255] ^ (crc >> 8);
        foreach (var b in data) crc = Crc[(crc ^ b) & 255] ^ (crc >> 8);
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        s.Write(head); s.Write(data); s.Write(tail);
    }

    public Rgb Get(int x, int y)
    {
        int i = (Math.Clamp(y, 0, H - 1) * W + Math.Clamp(x, 0, W - 1)) * 4;
        return new(Px[i] / 255f, Px[i + 1] / 255f, Px[i + 2] / 255f);
    }

    public void Blend(int x, int y, Rgb c, float a)
    {
        if ((uint)x >= W || (uint)y >= H || a <= 0) return;
        int i = (y * W + x) * 4;
        a = Math.Min(a, 1);
        Px[i] = (byte)(Px[i] + (c.R * 255 - Px[i]) * a);
        Px[i + 1] = (byte)(Px[i + 1] + (c.G * 255 - Px[i + 1]) * a);
        Px[i + 2] = (byte)(Px[i + 2] + (c.B * 255 - Px[i + 2]) * a);
        Px[i + 3] = 255;
    }

    public void Gradient(Rgb top, Rgb bottom)
    {
        for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) Blend(x, y, top.Lerp(bottom, y / (float)H), 1);
    }

    /// <summary>A soft-edged ellipse.</summary>
    public void Disc(float cx, float cy, float rx, float ry, Rgb c, float a = 1)
    {
        for (int y = (int)(cy - ry - 1); y <= cy + ry + 1; y++)
        for (int x = (int)(cx - rx - 1); x <= cx + rx + 1; x++)
        {
            float dx = (x - cx) / rx, dy = (y - cy) / ry, d = MathF.Sqrt(dx * dx + dy * dy);
            Blend(x, y, c, a * Math.Clamp((1 - d) * Math.Min(rx, ry), 0, 1));
        }
    }

    public void Box(float x0, float y0, float x1, float y1, Rgb c, float a = 1)
    {
        for (int y = (int)y0; y < y1; y++)
        for (int x = (int)x0; x < x1; x++) Blend(x, y, c, a);
    }

    public void Tri(float ax, float ay, float bx, float by, float cx, float cy, Rgb c, float a = 1)
    {
        float E(float x0, float y0, float x1, float y1, float px, float py) => (x1 - x0) * (py - y0) - (y1 - y0) * (px - x0);
        float area = E(ax, ay, bx, by, cx, cy);
        for (int y = (int)Math.Min(ay, Math.Min(by, cy)); y <= Math.Max(ay, Math.Max(by, cy)); y++)
        for (int x = (int)Math.Min(ax, Math.Min(bx, cx)); x <= Math.Max(ax, Math.Max(bx, cx)); x++)
        {
            float w0 = E(bx, by, cx, cy, x, y) / area, w1 = E(cx, cy, ax, ay, x, y) / area;
            if (w0 >= 0 && w1 >= 0 && w0 + w1 <= 1) Blend(x, y, c, a);
        }
    }

    /// <summary>This picture scaled to cover w x h, the overflow cropped evenly (bilinear).</summary>
    public Pic Cover(int w, int h)
    {
        var o = new Pic(w, h);
        float s = Math.Max(w / (float)W, h / (float)H), ox = (W * s - w) / 2, oy = (H * s - h) / 2;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float sx = (x + ox) / s - 0.5f, sy = (y + oy) / s - 0.5f;
            int x0 = (int)MathF.Floor(sx), y0 = (int)MathF.Floor(sy);
            float fx = sx - x0, fy = sy - y0;
            var c = Get(x0, y0).Lerp(Get(x0 + 1, y0), fx).Lerp(Get(x0, y0 + 1).Lerp(Get(x0 + 1, y0 + 1), fx), fy);
            o.Blend(x, y, c, 1);
        }
        return o;
    }

    public void Tint(Rgb c, float amount)
    {
        for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++)
        {
            var o = Get(x, y);
            Blend(x, y, o.Lerp(new Rgb(o.R * c.R, o.G * c.G, o.B * c.B).Scale(1.6f), amount), 1);
        }
    }

    /// <summary>The mean colour of the pixels that differ from the corners (the subject), or of all.</summary>
    public Rgb SubjectColour()
    {
        var bg = Background();
        double r = 0, g = 0, b = 0, n = 0, ar = 0, ag = 0, ab = 0;
        for (int y = 0; y < H; y += 2)
        for (int x = 0; x < W; x += 2)
        {
            var c = Get(x, y);
            ar += c.R; ag += c.G; ab += c.B;
            if (Dist(c, bg) < 0.12f) continue;
            r += c.R; g += c.G; b += c.B; n++;
        }
        double all = ((H + 1) / 2) * ((W + 1) / 2);
        return n > 0 ? new((float)(r / n), (float)(g / n), (float)(b / n)) : new((float)(ar / all), (float)(ag / all), (float)(ab / all));
    }

    public Rgb Background() => Get(0, 0).Lerp(Get(W - 1, 0), .5f).Lerp(Get(0, H - 1).Lerp(Get(W - 1, H - 1), .5f), .5f);

    public static float Dist(Rgb a, Rgb b) => MathF.Sqrt(((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B)) / 3);
}

/// <summary>Pictures made from prompt words: a stable hash of each word picks its colour, shape and place.</summary>
public static class Art
{
    /// <summary>Words that name a colour: word:rrggbb.</summary>
    static readonly Dictionary<string, Rgb> Named = (
        "red:d92626 tomato:e6331a strawberry:e61a40 apple:cc1a1a cherry:b20d26 pink:ff99bf pig:ffadb8 " +
        "orange:ff8c1a carrot:f2801a golden:ffbf40 gold:ffcc33 yellow:ffe633 cheese:ffd94c butter:ffe680 " +
        "honey:e6a61a lemon:fff24c green:40b240 grass:4cbf33 leaf:4ca633 lettuce:80d94c tree:338c33 " +
        "blue:3366e6 sky:73b2ff sea:1a73bf water:338cd9 purple:8c40bf grape:73268c brown:804c26 " +
        "chocolate:59331a wood:8c6133 wooden:8c6133 bread:cc994c mushroom:99734c truffle:33261f black:1a1a1a " +
        "white:f2f2f2 snow:f2f7ff milk:f7f7f2 rice:f5f2e6 grey:808080 gray:808080 stone:8c8c80 night:141a4c " +
        "sunset:ff734c").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToDictionary(e => e.Split(':')[0],
            e => new Rgb(Convert.ToInt32(e[^6..^4], 16) / 255f, Convert.ToInt32(e[^4..^2], 16) / 255f, Convert.ToInt32(e[^2..], 16) / 255f));

    public static uint Hash(string s)
    {
        uint h = 2166136261;
        foreach (char ch in s) h = (h ^ ch) * 16777619;
        return h;
    }

    public static string[] Words(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Select(m => m.Value).ToArray();

    /// <summary>A word's colour: its name when it names one (plural s dropped), else a hue from its hash.</summary>
    public static Rgb Colour(string word)
    {
        if (Named.TryGetValue(word, out var c) || (word.EndsWith('s') && Named.TryGetValue(word[..^1], out c))
            || (word.EndsWith("ies") && Named.TryGetValue(word[..^3] + "y", out c))) return c;
        uint h = Hash(word);
        return Rgb.Hsv((h & 1023) / 1024f, .45f + (h >> 10 & 255) / 255f * .45f, .6f + (h >> 18 & 255) / 255f * .35f);
    }

    static IEnumerable<string> Content(string prompt) => Words(prompt).Where(w => w.Length > 2 && !Gemini.StopWords.Contains(w)).Distinct();

    /// <summary>
    /// A studio-style concept picture: a plain light background and a centred subject whose shapes
    /// and colours come from the prompt's words; a reference picture, when given, is laid in as
    /// the subject's base (cropped square and tinted by the prompt).
    /// </summary>
    public static Pic Concept(string prompt, Pic? reference, int size = 512)
    {
        // Only the first 12 distinct words longer than two letters and not in Gemini.StopWords
        // shape the picture and the rest of the prompt is ignored; a prompt with none draws a
        // single shape for "thing".
        var words = Content(prompt).Take(12).ToArray();
        if (words.Length == 0) words = ["thing"];
        var p = new Pic(size, size);
        p.Gradient(new(.95f, .95f, .94f), new(.9f, .9f, .89f));
        float s = size;
        p.Disc(s * .5f, s * .82f, s * .3f, s * .05f, new(.6f, .6f, .6f), .35f);   // ground shadow
        if (reference != null)
        {
            var r = reference.Cover((int)(s * .6f), (int)(s * .6f));
            r.Tint(Colour(words[0]), .25f);
            for (int y = 0; y < r.H; y++)
            for (int x = 0; x < r.W; x++)
            {
                float dx = (x - r.W / 2f) / (r.W / 2f), dy = (y - r.H / 2f) / (r.H / 2f);
                p.Blend((int)(s * .2f) + x, (int)(s * .18f) + y, r.Get(x, y), Math.Clamp((1 - MathF.Sqrt(dx * dx + dy * dy)) * 6, 0, 1));
            }
        }
        for (int i = words.Length - 1; i >= 0; i--)   // the first word, the subject, is drawn last (on top)
        {
            uint h = Hash(words[i]);
            var c = Colour(words[i]);
            float scale = reference == null ? 1 : .45f;
            float r = s * (.08f + (h >> 4 & 63) / 63f * .16f) * scale * (i == 0 ? 1.4f : 1);
            float cx = s * (.5f + ((h >> 10 & 255) / 255f - .5f) * .36f), cy = s * (.5f + ((h >> 18 & 255) / 255f - .5f) * .3f);
            if (i == 0) (cx, cy) = (s * .5f, s * .52f);
            switch (h % 3)
            {
                case 0: p.Disc(cx, cy, r, r * (.7f + (h >> 26) / 64f * .5f), c); break;
                case 1: p.Box(cx - r, cy - r * .8f, cx + r, cy + r * .8f, c); break;
                default: p.Tri(cx, cy - r, cx - r, cy + r * .8f, cx + r, cy + r * .8f, c); break;
            }
            p.Disc(cx - r * .3f, cy - r * .35f, r * .25f, r * .15f, c.Lerp(new(1, 1, 1), .6f), .5f);   // highlight
        }
        return p;
    }

    /// <summary>
    /// A 2:1 equirectangular sky: time of day and colours from the prompt's words, a sun or moon,
    /// hills that wrap around the seam, and the input picture laid underneath when given.
    /// </summary>
    public static Pic Panorama(string prompt, Pic? image, int w = 2048)
    {
        int h = w / 2;
        var words = Words(prompt);
        // Time of day comes only from a few keywords: night words win over golden-hour ones, and
        // anything else is daytime.
        bool night = words.Any(x => x is "night" or "moon" or "moonlit" or "stars" or "midnight");
        bool golden = !night && words.Any(x => x is "golden" or "sunset" or "dusk" or "evening" or "sunrise" or "dawn");
        var content = Content(prompt).ToArray();
        var accent = content.Length > 0 ? Colour(content[Hash(prompt) % (uint)content.Length]) : new Rgb(.4f, .7f, .3f);
        Rgb top = night ? new(.02f, .03f, .12f) : golden ? new(.35f, .4f, .75f) : new(.25f, .5f, .95f);
        Rgb horizon = night ? new(.1f, .12f, .3f) : golden ? new(1f, .6f, .3f) : new(.75f, .88f, 1f);
        var p = image?.Cover(w, h) ?? new Pic(w, h);
        float skyA = image == null ? 1 : .45f;
        for (int y = 0; y < h / 2; y++)
        {
            var c = top.Lerp(horizon, MathF.Pow(y / (h / 2f), 1.6f)).Lerp(accent, .08f);
            for (int x = 0; x < w; x++) p.Blend(x, y, c, skyA);
        }
        uint seed = Hash(prompt);
        var rng = new Random((int)seed);
        if (night)
            for (int i = 0; i < w / 4; i++) p.Blend(rng.Next(w), rng.Next(h * 2 / 5), new(1, 1, .9f), .5f + (float)rng.NextDouble() * .5f);
        float sunX = (seed & 1023) / 1024f * w, sunY = h * (golden ? .42f : .2f);
        var sun = night ? new Rgb(.9f, .92f, 1f) : golden ? new Rgb(1f, .75f, .35f) : new Rgb(1f, .98f, .85f);
        p.Disc(sunX, sunY, w * .06f, w * .06f, sun, .25f);
        p.Disc(sunX, sunY, w * .025f, w * .025f, sun, 1);
        var ground = (night ? new Rgb(.1f, .2f, .15f) : new Rgb(.3f, .65f, .25f)).Lerp(accent, .3f);
        for (int layer = 0; layer < 3; layer++)
        {
            var c = ground.Scale(golden ? .8f + layer * .12f : .7f + layer * .15f).Lerp(horizon, (2 - layer) * .25f);
            float base_ = h * (.47f + layer * .03f), amp = h * (.05f + layer * .02f);
            double[] ph = [rng.NextDouble() * 6.3, rng.NextDouble() * 6.3, rng.NextDouble() * 6.3];
            for (int x = 0; x < w; x++)
            {
                double t = x * 2 * Math.PI / w;   // whole periods only, so the panorama wraps
                float top_ = base_ - amp * (float)(Math.Sin(t * (2 + layer) + ph[0]) * .6 + Math.Sin(t * (5 + layer * 2) + ph[1]) * .3 + Math.Sin(t * 11 + ph[2]) * .1);
                for (int y = (int)top_; y < h; y++) p.Blend(x, y, c.Scale(1 - (y - top_) / h * .6f), image == null ? 1 : .55f);
            }
        }
        return p;
    }
}
