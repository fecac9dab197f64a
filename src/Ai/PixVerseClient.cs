/*
 * Wraps a remote video-generation API. Every request gets its headers from Headers(), goes out
 * through AiHttp, and is unwrapped by Check, which throws AiException unless ErrCode is "0". A
 * typical run calls UploadImage for an img_id and passes it to ImageToVideo, or calls TextToVideo
 * directly. Both go through SubmitVideo, which reserves credits with SpendGuard before posting.
 * The returned video_id then goes to WaitForVideo, which polls until it gets a url or a terminal
 * status. The instance keeps no state, and the key is read from ApiKeys on every call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RaltaFen.Ai;

/// <summary>
/// PixVerse OpenAPI v2 client: balance, image upload, image/text-to-video
/// submission and result polling.
/// </summary>
public sealed class PixVerseClient
{
    public const string Service = "PixVerse";

    /// <summary>
    /// The PIXVERSE_BASE_URL environment variable overrides the default base address; it is read
    /// once, when the type is initialized.
    /// </summary>
    public static readonly string BaseUrl = System.Environment.GetEnvironmentVariable("PIXVERSE_BASE_URL") ?? "https://app-api.pixverse.ai/openapi/v2";

    public const string DefaultModel = "v6";

    /// <summary>PixVerse-common headers: API-KEY + Ai-trace-id.</summary>
    private IEnumerable<KeyValuePair<string, string>> Headers()
    {
        // Because this is an iterator, the missing-key check runs only when AiHttp enumerates the
        // headers, not when Headers() is called. Each enumeration also creates a fresh trace id.
        var key = ApiKeys.PixVerse;
        if (key.Length == 0) throw new AiException(Service, "PIXVERSE_API_KEY is not set");
        yield return new("API-KEY", key);
        yield return new("Ai-trace-id", Guid.NewGuid().ToString());   // traceId for log reports
    }

    /// <summary>
    /// Makes the same empty-key test that Headers() uses, but without throwing.
    /// </summary>
    public bool HasKey => ApiKeys.PixVerse.Length > 0;

    /// <summary>Account balance — monthly + package, read-only.</summary>
    public async Task<double> Credits(CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get,
            BaseUrl + "/account/balance", Headers(), ct: ct).ConfigureAwait(false);
        var resp = Check(json, "balance");
        // A failed parse leaves the value at 0, so a missing or non-numeric field counts as zero.
        // For example, a credit_monthly of "120" with no credit_package returns 120.
        double.TryParse(AiHttp.Str(resp, "credit_monthly"), System.Globalization.CultureInfo.InvariantCulture, out var monthly);
        double.TryParse(AiHttp.Str(resp, "credit_package"), System.Globalization.CultureInfo.InvariantCulture, out var package);
        return monthly + package;
    }

    /// <summary>Image upload (multipart). The returned img_id feeds a
    /// video submit.</summary>
    public async Task<long> UploadImage(byte[] bytes, string fileName, CancellationToken ct = default)
    {
        // Any name not ending in .png (case-insensitive) is sent as JPEG: "cat.PNG" goes as
        // image/png, "cat.webp" as image/jpeg.
        string mime = fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        var json = await AiHttp.SendMultipart(Service, BaseUrl + "/image/upload",
            Headers(), "image", bytes, fileName, mime, ct).ConfigureAwait(false);
        var resp = Check(json, "upload");
        if (!long.TryParse(AiHttp.Str(resp, "img_id"), out long id)) throw new AiException(Service, "upload: no img_id");
        return id;
    }

    /// <summary>Image-to-video → video_id.</summary>
    public async Task<long> ImageToVideo(long imgId, string prompt, string? negativePrompt = null,
        string model = DefaultModel, int duration = 5, string quality = "540p", CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["img_id"] = imgId, ["prompt"] = prompt, ["model"] = model,
            ["duration"] = duration, ["quality"] = quality,
            ["motion_mode"] = "normal"
        };
        // The negative prompt is added only when it is non-empty, so null and "" leave the key out
        // of the body.
        if (!string.IsNullOrEmpty(negativePrompt)) body["negative_prompt"] = negativePrompt;
        return await SubmitVideo("video/img/generate", body, ct).ConfigureAwait(false);
    }

    /// <summary>Text-to-video → video_id.</summary>
    public async Task<long> TextToVideo(string prompt, string? negativePrompt = null, string model = DefaultModel,
        int duration = 5, string quality = "540p", string aspectRatio = "16:9", CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["prompt"] = prompt, ["model"] = model, ["duration"] = duration,
            ["quality"] = quality, ["aspect_ratio"] = aspectRatio, ["motion_mode"] = "normal"
        };
        if (!string.IsNullOrEmpty(negativePrompt)) body["negative_prompt"] = negativePrompt;
        return await SubmitVideo("video/text/generate", body, ct).ConfigureAwait(false);
    }

    /// <summary>Poll every 4s until status 1 or a terminal error (6 deleted,
    /// 7 moderation, 8 failed); returns the result url.</summary>
    public async Task<string> WaitForVideo(long videoId, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The deadline is checked only after a poll, so a call can run past the timeout by up to
        // one 4-second delay plus the request time.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(5));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var json = await AiHttp.SendJson(Service, HttpMethod.Get,
                $"{PixVerseClient.BaseUrl}/video/result/{videoId}", Headers(), ct: ct).ConfigureAwait(false);
            var resp = Check(json, "result");
            var status = AiHttp.Str(resp, "status");
            // Any other status, including null when the field is missing, counts as still pending
            // and falls through to the deadline check.
            switch (status)
            {
                case "1": return AiHttp.Str(resp, "url") ?? throw new AiException(Service, "video ready without url");
                case "6": throw new AiException(Service, "video deleted");
                case "7": throw new AiException(Service, "video failed content moderation");
                case "8": throw new AiException(Service, "video generation failed");
            }
            if (DateTime.UtcNow > deadline) throw new AiException(Service, $"video {videoId} timed out (status {status})");
            // The delay observes ct, so cancelling during the wait throws instead of waiting out
            // the 4 seconds.
            await Task.Delay(4000, ct).ConfigureAwait(false);
        }
    }

    private async Task<long> SubmitVideo(string path, JsonObject body, CancellationToken ct)
    {
        // Reserves 45 credits before the POST, so a request over the cap is never sent; the
        // reservation is released when the call fails.
        SpendGuard.Authorize(Service, 45, path);
        // The bare catch also covers cancellation and Check failures, so the 45 credits are
        // released on any exception before it is rethrown. On success the reservation stays,
        // because this method never calls SpendGuard.Record.
        try
        {
            var json = await AiHttp.SendJson(Service, HttpMethod.Post,
                PixVerseClient.BaseUrl + "/" + path, Headers(), body, ct).ConfigureAwait(false);
            var resp = Check(json, path);
            if (!long.TryParse(AiHttp.Str(resp, "video_id"), out long id)) throw new AiException(Service, $"{path}: no video_id");
            return id;
        }
        catch
        {
            SpendGuard.Release(Service, 45);
            throw;
        }
    }

    private static JsonNode Check(JsonNode json, string what)
    {
        // ErrCode is compared as a string, so a missing ErrCode (null) also throws.
        var code = AiHttp.Str(json, "ErrCode");
        if (code != "0") throw new AiException(Service, $"{what}: ErrCode {code} {AiHttp.Str(json, "ErrMsg")}");
        // A missing Resp yields an empty object, so callers see absent fields rather than a null
        // node.
        return json["Resp"] ?? new JsonObject();
    }
}
