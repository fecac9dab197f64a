/*
 * Builds a square RGBA icon from an image by removing its background. The image is copied,
 * converted to RGB and stretched to a work×work grid. The background colour is taken as the
 * per-channel median of the border pixels. A background mask is then grown in stages: a flood from
 * the border, large neutral regions, shadow passes, fringe trimming and speck removal. Each stage
 * writes the shared per-pixel arrays, indexed p = y*w + x, that the local functions read. Edge
 * pixels then take core colours, the blurred mask becomes alpha with a dark rim outside it, and
 * the result is cropped square around the opaque area and resized.
 */
namespace RaltaFen.Game;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 背景切り抜きを、プログラムから使えるようにしたもの。
/// 体は主要カラーを見つけて落とすと消えやすく、皿や盛り付けは灰色寄りで残りやすい。
/// </summary>
public static class IconCutout {
    /// <summary>
    /// work is the side of the square working grid, and the source is stretched to it whatever its
    /// aspect. It also scales the pass count and blur widths, so work=512 gives 7 shadow passes,
    /// and any value below 74 gives none.
    /// </summary>
    public static Image Make(Image source, int work = 1024, int size = 512, bool mipmaps = true) {
        int w = work;
        var img = (Image)source.Duplicate(false);
        if (img.IsCompressed()) img.Decompress();
        // Rgb8 stores exactly three bytes per pixel, which the loop below relies on when it reads
        // data[i*3], data[i*3+1] and data[i*3+2].
        img.Convert(Image.Format.Rgb8);
        if (img.GetWidth() != w || img.GetHeight() != w) img.Resize(w, w, Image.Interpolation.Lanczos);
        int n = w * w;
        byte[] data = img.GetData();
        var fr = new float[n]; var fg = new float[n]; var fb = new float[n];
        for (int i = 0; i < n; i++) {
            fr[i] = data[i * 3]; fg[i] = data[i * 3 + 1]; fb[i] = data[i * 3 + 2];
        }

        // Lists each edge pixel exactly once: full top and bottom rows, then the side columns
        // without the corners. For w=4 that is 8+4 = 12 = 4w-4 pixels.
        var border = new List<int>();
        for (int x = 0; x < w; x++) { border.Add(x); border.Add((w - 1) * w + x); }
        for (int y = 1; y < w - 1; y++) { border.Add(y * w); border.Add(y * w + w - 1); }
        // Takes the median of one channel over the border pixels, using the upper middle value
        // when the count is even. Because each channel is taken separately, the background colour
        // need not match any real pixel.
        float Med(float[] ch) {
            var s = border.ConvertAll(p => ch[p]); s.Sort(); return s[s.Count / 2];
        }

        float bgR = Med(fr), bgG = Med(fg), bgB = Med(fb);
        float bgLum = bgR * 0.299f + bgG * 0.587f + bgB * 0.114f;
        var lum = new float[n];
        var chroma = new float[n];
        var diff = new float[n];
        for (int i = 0; i < n; i++) {
            lum[i] = fr[i] * 0.299f + fg[i] * 0.587f + fb[i] * 0.114f;
            // chroma is the max minus the min channel, and diff is the largest per-channel
            // distance from the background. For example, pixel (200,180,170) against background
            // (240,240,240) gives chroma 30 and diff 70.
            chroma[i] = Mathf.Max(fr[i], Mathf.Max(fg[i], fb[i])) - Mathf.Min(fr[i], Mathf.Min(fg[i], fb[i]));
            diff[i] = Mathf.Max(Mathf.Abs(fr[i] - bgR), Mathf.Max(Mathf.Abs(fg[i] - bgG), Mathf.Abs(fb[i] - bgB)));
        }

        // A pixel joins the border flood only if it is within 90 of the background on every
        // channel and has chroma under 22. Its luma must also be within 5 of each in-image
        // 4-neighbour, so the flood halts at edges and gradients even when the colours are close.
        bool BgPx(int p) {
            if (diff[p] >= 90f || chroma[p] >= 22f) return false;
            int x = p % w, y = p / w;
            float l = lum[p];
            return (x == 0 || Mathf.Abs(l - lum[p - 1]) < 5f)
                && (x == w - 1 || Mathf.Abs(l - lum[p + 1]) < 5f)
                && (y == 0 || Mathf.Abs(l - lum[p - w]) < 5f)
                && (y == w - 1 || Mathf.Abs(l - lum[p + w]) < 5f);
        }

        var back = new bool[n];
        bool[] fore;
        // Neutral reads back live, so regions marked during the loop below are excluded from later
        // regions.
        bool Neutral(int p) => !back[p] && diff[p] < 12f && chroma[p] < 10f;
        // IsFore reads fore, which is assigned only after the shadow passes; it is called only
        // after that point.
        bool IsFore(int p) => fore[p];

        var q = new Queue<int>();
        foreach (int p in border) {
            if (!back[p] && BgPx(p)) {
                back[p] = true;
                q.Enqueue(p);
            }
        }
        // Flood marks pixels before enqueueing them, so each pixel enters the queue at most once.
        Flood(w, back, q, BgPx);

        var seen = new bool[n];
        // Neutral regions not reached from the border become background only if they are strictly
        // larger than this. At work=1024 the limit is (int)157.28 = 157 pixels. Unlike the flood,
        // these regions have no luma-smoothness test.
        int minRegion = (int)(w * w * 0.00015f);
        for (int p = 0; p < n; p++) {
            if (seen[p] || back[p] || diff[p] >= 12f || chroma[p] >= 10f) continue;
            var region = Region(w, p, seen, Neutral);
            if (region.Count > minRegion) foreach (int i in region) back[i] = true;
        }

        int shadowPasses = 14 * w / 1024;
        // Each pass collects its candidates first and applies them afterwards. The background
        // therefore grows by at most one pixel ring per pass. A candidate is low-chroma, has luma
        // above 60 and at least 25 below the background, and touches background.
        for (int pass = 0; pass < shadowPasses; pass++) {
            var add = new List<int>();
            for (int p = 0; p < n; p++) {
                if (!back[p] && chroma[p] < 14f && lum[p] > 60f && lum[p] < bgLum - 25f
                    && TouchesBack(w, back, p)) {
                    add.Add(p);
                }
            }
            foreach (int p in add) back[p] = true;
        }

        fore = new bool[n];
        for (int i = 0; i < n; i++) fore[i] = !back[i];
        // Erode then dilate keeps only parts wide enough to survive three erosions. Foreground
        // outside that, in thin fringes, is dropped when it is close to the background and grey.
        bool[] halo = Dilate(w, Erode(w, fore, 3), 3);
        for (int p = 0; p < n; p++) {
            if (fore[p] && !halo[p] && diff[p] < 70f && chroma[p] < 20f) fore[p] = false;
        }

        var speckSeen = new bool[n];
        // Foreground components at or below this size are cleared. At work=1024 the limit is
        // (int)314.57 = 314 pixels.
        int minSpeck = (int)(w * w * 0.0003f);
        for (int p = 0; p < n; p++) {
            if (speckSeen[p] || !fore[p]) continue;
            var region = Region(w, p, speckSeen, IsFore);
            if (region.Count <= minSpeck) foreach (int i in region) fore[i] = false;
        }

        // Core pixels keep their own colour; the flood below gives every other pixel the colour of
        // its nearest core pixel by 4-neighbour distance, so edge pixels do not carry background
        // tint. With no core pixels, nearestCore stays -1 and pixels keep their own colour.
        var core = Erode(w, fore, 2);
        int[] nearestCore = new int[n];
        Array.Fill(nearestCore, -1);
        var coreQueue = new Queue<int>();
        for (int p = 0; p < n; p++) {
            if (core[p]) { nearestCore[p] = p; coreQueue.Enqueue(p); }
        }
        // Breadth-first order makes each pixel take a core pixel reached in the fewest steps; on
        // ties the core dequeued first wins.
        while (coreQueue.Count > 0) {
            int p = coreQueue.Dequeue();
            int px = p % w, py = p / w;
            foreach (int nb in Neighbours(w, px, py)) {
                if (nearestCore[nb] >= 0) continue;
                nearestCore[nb] = nearestCore[p];
                coreQueue.Enqueue(nb);
            }
        }

        // At work=1024 the sigma is 0.8, giving a kernel radius of ceil(2.4) = 3, so alpha softens
        // over a few pixels.
        float[] mask = Blur(w, Array.ConvertAll(fore, o => o ? 1f : 0f), 0.8f * w / 1024f);
        var rim = new float[n];
        for (int i = 0; i < n; i++)
            rim[i] = fore[i] ? 0f : Mathf.Clamp((bgLum - lum[i] - 10f) / bgLum * 2.6f, 0f, 0.7f);
        rim = Blur(w, rim, 1.5f * w / 1024f);

        var outData = new byte[n * 4];
        int minX = w, minY = w, maxX = -1, maxY = -1;
        for (int i = 0; i < n; i++) {
            // Non-core pixels that have a core take its colour; core pixels, and all pixels when
            // there are no cores, keep their own.
            int c = (nearestCore[i] >= 0 && !core[i]) ? nearestCore[i] : i;
            float m = mask[i];
            // The foreground colour, weighted by m, is blended over a fixed dark rim colour,
            // weighted by alpha, and then divided by the total opacity to give straight alpha. For
            // m=0.5 and rim 0.4: alpha 0.2, opacity 0.7.
            float alpha = (1f - m) * rim[i];
            float opacity = m + alpha;
            // When opacity is 0, both numerators are 0 as well, so the colour comes out 0 instead
            // of dividing by zero.
            float inv = 1f / Mathf.Max(opacity, 0.0001f);
            outData[i * 4] = (byte)Mathf.Clamp((fr[c] * m + 45f * alpha) * inv, 0f, 255f);
            outData[i * 4 + 1] = (byte)Mathf.Clamp((fg[c] * m + 30f * alpha) * inv, 0f, 255f);
            outData[i * 4 + 2] = (byte)Mathf.Clamp((fb[c] * m + 40f * alpha) * inv, 0f, 255f);
            outData[i * 4 + 3] = (byte)Mathf.Clamp(opacity * 255f, 0f, 255f);
            // The crop box counts only pixels above 0.06 opacity, so faint blur tails do not widen
            // it.
            if (opacity > 0.06f) {
                int x = i % w, y = i / w;
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
            }
        }

        var result = Image.CreateFromData(w, w, false, Image.Format.Rgba8, outData);
        // With no pixel above the threshold, the whole frame is resized without cropping.
        if (maxX < 0) {
            result.Resize(size, size, Image.Interpolation.Lanczos);
            if (mipmaps) result.GenerateMipmaps();
            return result;
        }

        // The larger box extent plus 6%, plus 2. For a 400×300 box: (int)(400*1.06)+2 = 426.
        int side = (int)(Mathf.Max(maxX - minX, maxY - minY) * 1.06f) + 2;
        var sq = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
        int cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        // The window is centred on the box and clamped to the image. The destination offset keeps
        // the copied part in its centred place, and any area outside the image is not copied.
        var src0 = new Vector2I(Mathf.Max(0, cx - side / 2), Mathf.Max(0, cy - side / 2));
        var src1 = new Vector2I(Mathf.Min(w, cx - side / 2 + side), Mathf.Min(w, cy - side / 2 + side));
        sq.BlitRect(result, new Rect2I(src0, src1 - src0), src0 - new Vector2I(cx - side / 2, cy - side / 2));
        // Runs before the Lanczos resize and mipmaps so that low-alpha pixels are blended with
        // nearby colour first.
        sq.FixAlphaEdges();
        sq.Resize(size, size, Image.Interpolation.Lanczos);
        if (mipmaps) sq.GenerateMipmaps();
        return sq;
    }

    /// <summary>
    /// In-bounds 4-neighbours in the order left, right, up, down; Flood, Region, TouchesBack,
    /// Dilate and the core flood all depend on it.
    /// </summary>
    private static IEnumerable<int> Neighbours(int w, int x, int y) {
        if (x > 0) yield return y * w + x - 1;
        if (x < w - 1) yield return y * w + x + 1;
        if (y > 0) yield return (y - 1) * w + x;
        if (y < w - 1) yield return (y + 1) * w + x;
    }

    /// <summary>
    /// A breadth-first fill. Queued pixels must already be set in mask, and each newly reached
    /// pixel is marked before it is enqueued.
    /// </summary>
    private static void Flood(int w, bool[] mask, Queue<int> queue, Func<int, bool> pass) {
        while (queue.Count > 0) {
            int p = queue.Dequeue();
            foreach (int nb in Neighbours(w, p % w, p / w)) {
                if (mask[nb] || !pass(nb)) continue;
                mask[nb] = true;
                queue.Enqueue(nb);
            }
        }
    }

    /// <summary>
    /// The list doubles as the BFS queue. The start pixel is added and marked seen without being
    /// tested by member.
    /// </summary>
    private static List<int> Region(int w, int start, bool[] seen, Func<int, bool> member) {
        var region = new List<int> { start };
        seen[start] = true;
        for (int i = 0; i < region.Count; i++) {
            int p = region[i];
            foreach (int nb in Neighbours(w, p % w, p / w)) {
                if (seen[nb] || !member(nb)) continue;
                seen[nb] = true;
                region.Add(nb);
            }
        }
        return region;
    }

    private static bool TouchesBack(int w, bool[] back, int p) {
        foreach (int nb in Neighbours(w, p % w, p / w)) if (back[nb]) return true;
        return false;
    }

    /// <summary>
    /// Each pass keeps a pixel only if it and all four neighbours are set, so image-edge pixels are
    /// always cleared. With times=0 the input array itself is returned.
    /// </summary>
    private static bool[] Erode(int w, bool[] m, int times) {
        int n = m.Length;
        for (int k = 0; k < times; k++) {
            var e = new bool[n];
            for (int p = 0; p < n; p++) {
                if (!m[p]) continue;
                int x = p % w, y = p / w;
                e[p] = x > 0 && x < w - 1 && y > 0 && y < w - 1
                    && m[p - 1] && m[p + 1] && m[p - w] && m[p + w];
            }
            m = e;
        }
        return m;
    }

    private static bool[] Dilate(int w, bool[] m, int times) {
        int n = m.Length;
        for (int k = 0; k < times; k++) {
            // The pass reads from the previous m and writes into a clone, so growth is one pixel
            // per pass.
            var e = (bool[])m.Clone();
            for (int p = 0; p < n; p++) {
                if (!m[p]) continue;
                foreach (int nb in Neighbours(w, p % w, p / w)) e[nb] = true;
            }
            m = e;
        }
        return m;
    }

    /// <summary>
    /// A separable Gaussian: horizontal then vertical, with radius ceil(3·sigma) and at least 1.
    /// Samples past the edge repeat the edge value. For example, sigma 1.5 gives r=5, an 11-tap
    /// kernel that is normalised to sum 1.
    /// </summary>
    private static float[] Blur(int w, float[] v, float sigma) {
        int r = Mathf.Max(1, (int)Mathf.Ceil(sigma * 3f));
        var kernel = new float[r * 2 + 1];
        float sum = 0f;
        for (int d = -r; d <= r; d++) sum += kernel[d + r] = Mathf.Exp(-d * d / (2f * sigma * sigma));
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
        var tmp = new float[v.Length];
        var outv = new float[v.Length];
        for (int y = 0; y < w; y++) {
            for (int x = 0; x < w; x++) {
                float s = 0f;
                for (int d = -r; d <= r; d++) s += v[y * w + Mathf.Clamp(x + d, 0, w - 1)] * kernel[d + r];
                tmp[y * w + x] = s;
            }
        }
        for (int y = 0; y < w; y++) {
            for (int x = 0; x < w; x++) {
                float s = 0f;
                for (int d = -r; d <= r; d++) s += tmp[Mathf.Clamp(y + d, 0, w - 1) * w + x] * kernel[d + r];
                outv[y * w + x] = s;
            }
        }
        return outv;
    }
}
