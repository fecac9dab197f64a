// Stand-in for PixVerse's OpenAPI v2 server (API-KEY; envelope {"ErrCode":0,"ErrMsg":"","Resp":{...}}):
// balance, image upload, image/text-to-video and result polling; videos are MP4s made by ffmpeg.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AiServices;

public static class PixVerse
{
    const string Service = "pixverse";
    static readonly Wallet Wallet = new(Service);
    static readonly ConcurrentDictionary<long, byte[]> Images = new();
    static long _nextId = 380_000_000_000;

    static VendorError Err(int status, string message) => new(status, new JsonObject
    {
        ["ErrCode"] = status switch { 401 => 10005, 402 => 500090, 404 => 400017, _ => 400011 },
        ["ErrMsg"] = message, ["Resp"] = null,
    });

    static JsonObject Resp(JsonNode resp) => new() { ["ErrCode"] = 0, ["ErrMsg"] = "success", ["Resp"] = resp };

    /// <summary>Credits per video: by quality for 5 s, doubled for longer clips (540p 5 s = 45).</summary>
    static int Price(string quality, int duration) =>
        (quality switch { "360p" => 30, "540p" => 45, "720p" => 60, "1080p" => 120, _ => -1 }) * (duration > 5 ? 2 : 1);

    public static async Task Handle(HttpContext ctx, string rest)
    {
        // Any non-empty API-KEY header is accepted in this stub and the value is never checked,
        // whereas the real PixVerse service rejects keys it did not issue.
        if (Http.Header(ctx, "API-KEY").Length == 0) throw Err(401, "API-KEY is missing or invalid");
        var method = ctx.Request.Method;
        if (method == "GET" && rest == "/account/balance")
            await Http.Ok(ctx, Resp(new JsonObject { ["account_id"] = 1, ["credit_monthly"] = Wallet.Balance, ["credit_package"] = 0 }));
        else if (method == "POST" && rest == "/image/upload")
        {
            var (bytes, _) = await Http.FormFile(ctx, "image", Err);
            long id = Interlocked.Increment(ref _nextId);
            Images[id] = bytes;
            await Http.Ok(ctx, Resp(new JsonObject { ["img_id"] = id, ["img_url"] = Files.Url(ctx, Files.Put(bytes, "png")) }));
        }
        else if (method == "POST" && rest is "/video/img/generate" or "/video/text/generate") await Generate(ctx, rest.Contains("/img/"));
        else if (method == "GET" && rest.StartsWith("/video/result/")) await Result(ctx, rest[14..]);
        else throw Err(404, $"no such endpoint: {method} {rest}");
    }

    static async Task Generate(HttpContext ctx, bool fromImage)
    {
        var body = await Http.Body(ctx, Err);
        var prompt = (Http.Str(body, "prompt") ?? "").Trim();
        if (prompt.Length == 0) throw Err(400, "prompt is required");
        var quality = Http.Str(body, "quality") ?? "540p";
        int duration = int.TryParse(Http.Str(body, "duration"), out var d) ? d : 5;
        if (duration is < 1 or > 10) throw Err(400, "duration must be 1-10 seconds");
        int price = Price(quality, duration);
        if (price < 0) throw Err(400, $"unsupported quality '{quality}'");
        byte[]? image = null;
        if (fromImage)
        {
            if (!long.TryParse(Http.Str(body, "img_id"), out var imgId)) throw Err(400, "img_id is required");
            image = Images.GetValueOrDefault(imgId) ?? throw Err(404, $"img_id {imgId} not found");
        }
        if (!Wallet.TrySpend(price)) throw Err(402, $"insufficient balance: {price} credits needed, {Wallet.Balance} left");
        int shortSide = int.Parse(quality[..^1]);
        var aspect = Http.Str(body, "aspect_ratio") ?? "16:9";
        long id = Interlocked.Increment(ref _nextId);
        // The clip is made here from one still frame with a slow ffmpeg zoom rather than generated
        // from the prompt's content as by the real service. The frame is the uploaded image or a
        // panorama drawn from the prompt.
        Job.Start(new Job { Id = id.ToString(), Service = Service, Kind = fromImage ? "img" : "text", Input = body, Price = price, Wallet = Wallet }, job =>
        {
            Pic frame;
            if (image != null)
            {
                var pic = Pic.Decode(image) ?? throw new InvalidOperationException("the uploaded image could not be decoded");
                aspect = pic.W > pic.H * 1.2 ? "16:9" : pic.H > pic.W * 1.2 ? "9:16" : "1:1";
                frame = pic;
            }
            else frame = Art.Panorama(prompt, null, 1024);
            var parts = aspect.Split(':').Select(float.Parse).ToArray();
            float ratio = parts.Length == 2 && parts[1] > 0 ? parts[0] / parts[1] : 16 / 9f;
            int w = ratio >= 1 ? (int)(shortSide * ratio) / 2 * 2 : shortSide, h = ratio >= 1 ? shortSide : (int)(shortSide / ratio) / 2 * 2;
            job.Source = frame.Cover(w, h);
            return new() { ["video"] = Files.Put(Mp4(job.Source, duration), "mp4"), ["w"] = w.ToString(), ["h"] = h.ToString() };
        });
        await Http.Ok(ctx, Resp(new JsonObject { ["video_id"] = id }));
    }

    static async Task Result(HttpContext ctx, string idText)
    {
        var job = long.TryParse(idText, out _) ? Job.Find(Service, idText) : null;
        if (job == null) throw Err(404, $"video {idText} not found");
        // The status here advances by the number of reads of this endpoint (Settings.Polls) and by
        // whether the local render has finished, not by time spent generating as on the real
        // service.
        var (state, _) = job.Poll();
        var resp = new JsonObject
        {
            ["id"] = long.Parse(job.Id), ["status"] = state switch { "success" => 1, "failed" => 8, _ => 5 },
            ["prompt"] = Http.Str(job.Input, "prompt"), ["negative_prompt"] = Http.Str(job.Input, "negative_prompt") ?? "",
            ["resolution_ratio"] = int.Parse((Http.Str(job.Input, "quality") ?? "540p")[..^1]),
            ["seed"] = Art.Hash(Http.Str(job.Input, "prompt") ?? "") % 1_000_000, ["url"] = "",
            ["create_time"] = Http.Iso(job.Created), ["modify_time"] = Http.Iso(DateTime.UtcNow),
        };
        if (state == "success")
        {
            var r = job.Work.Result;
            resp["url"] = Files.Url(ctx, r["video"]);
            resp["outputWidth"] = int.Parse(r["w"]);
            resp["outputHeight"] = int.Parse(r["h"]);
            resp["size"] = Files.Get(r["video"])?.Length ?? 0;
        }
        if (state == "failed") resp["ErrMsg"] = job.Error;
        await Http.Ok(ctx, Resp(resp));
    }

    /// <summary>An H.264 MP4 of the frame with a slow push-in, made by ffmpeg.</summary>
    static byte[] Mp4(Pic frame, int seconds)
    {
        var dir = Directory.CreateTempSubdirectory("aistub-");
        try
        {
            var png = Path.Combine(dir.FullName, "frame.png");
            var mp4 = Path.Combine(dir.FullName, "video.mp4");
            File.WriteAllBytes(png, frame.Png());
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[]
                     {
                         "-y", "-loglevel", "error", "-i", png, "-vf",
                         $"zoompan=z='min(zoom+0.0012,1.2)':d={seconds * 24}:x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)':s={frame.W}x{frame.H}:fps=24",
                         "-t", seconds.ToString(), "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-movflags", "+faststart", mp4,
                     })
                psi.ArgumentList.Add(a);
            Process p;
            try { p = Process.Start(psi)!; }
            catch (Exception e) { throw new InvalidOperationException("ffmpeg could not be started: " + e.Message); }
            using (p)
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120_000)) { p.Kill(); throw new InvalidOperationException("ffmpeg timed out"); }
                if (p.ExitCode != 0 || !File.Exists(mp4)) throw new InvalidOperationException("ffmpeg failed: " + err.Result.Trim());
            }
            return File.ReadAllBytes(mp4);
        }
        finally { dir.Delete(true); }
    }
}
