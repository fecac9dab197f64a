using System.Linq;
using System.Text.Json.Nodes;

namespace RaltaFen.Ai;

/// <summary>
/// Tripo 3D API v2 (docs: https://platform.tripo3d.ai/docs/generation). Flow:
/// task submit → poll → output. Image-to-model defaults to the HD model.
/// </summary>
public sealed class TripoClient
{
    /// <summary>
    /// Used as the service name in every AiException and SpendGuard call from this client, so spend
    /// is tracked under this key.
    /// </summary>
    public const string Service = "Tripo";
    public static readonly string BaseUrl = System.Environment.GetEnvironmentVariable("TRIPO_BASE_URL") ?? "https://api.tripo3d.ai/v2/openapi";

    public const string ConceptImageModel = "gemini_2.5_flash_image_preview";

    /// <summary>Image model for live generation — the same model as the concept art.</summary>
    public const string LiveImageModel = ConceptImageModel;
    public const string LowPolyModel = "P1-20260311";
    public const string HdModel = "v3.1-20260211";
    public const string CreatureRigModel = "v2.5-20260210";
    public const string BipedRigModel = "v1.0-20240301";
    public const string BipedWalk = "preset:walk";
    public const string QuadrupedWalk = "preset:quadruped:walk";

    /// <summary>
    /// Credit cost per submitted task. generate_image is priced by the model.
    /// </summary>
    public static int Estimate(string taskType, string? model = null) => taskType switch
    {
        "text_to_image" => 5,
        "generate_image" => model is "gpt_image_1.5" or "gpt_image_2" or "midjourney"
            or "gemini_3_pro_image_preview" or "gemini_3.1_flash_image_preview" ? 10 : 5,
        "image_to_model" => model == LowPolyModel ? 60 : 60,
        "text_to_model" => model == LowPolyModel ? 50 : 30,
        "animate_rig" => 25,
        "animate_retarget" => 10,
        _ => 30,
    };

    /// <summary>
    /// Read on every request rather than once, so a key set after construction is still picked up.
    /// </summary>
    private readonly System.Func<string> _key;

    public TripoClient(System.Func<string>? key = null)
    {
        _key = key ?? (() => ApiKeys.Tripo);
    }

    /// <summary>
    /// Calls the key source each time; false for an empty key, which Headers would reject.
    /// </summary>
    public bool HasKey => _key().Length > 0;

    private IEnumerable<KeyValuePair<string, string>> Headers()
    {
        var key = _key();
        // Thrown lazily: the iterator body only runs when the headers are enumerated by the send
        // call.
        if (key.Length == 0) throw new AiException(Service, "TRIPO_API_KEY is not set");
        yield return new("Authorization", "Bearer " + key);
    }

    /// <summary>Retry quota/rate-limited submissions with a growing delay; any other failure releases the
    /// credit hold.</summary>
    private async Task<string> Submit(JsonObject body, CancellationToken ct)
    {
        // "?" makes Estimate fall to its 30-credit default when the body has no type.
        var type = AiHttp.Str(body, "type") ?? "?";
        var estimate = Estimate(type, AiHttp.Str(body, "model_version"));
        // Credits are held before the first attempt and kept across retries; they are released
        // only when a non-retried failure escapes.
        SpendGuard.Authorize(Service, estimate, type);
        // At most 8 attempts for quota errors; the eighth failure falls through to the release
        // branch.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                var json = await AiHttp.SendJson(Service, HttpMethod.Post, BaseUrl + "/task", Headers(), body, ct).ConfigureAwait(false);
                CheckCode(json, type);
                return AiHttp.Str(json, "data", "task_id") ?? throw new AiException(Service, $"{type}: response had no task_id");
            }
            catch (AiException e) when ((e.StatusCode == 429 || e.Message.Contains("exceeded the limit")) && attempt < 8)
            {
                // Linear backoff: 10 s, 20 s, ... up to 70 s, about 280 s in total before giving
                // up. A cancel during the wait escapes this handler, so it releases the hold itself.
                try { await Task.Delay(TimeSpan.FromSeconds(10 * attempt), ct).ConfigureAwait(false); }
                catch { SpendGuard.Release(Service, estimate); throw; }
            }
            catch
            {
                // A failed CheckCode or missing task_id also releases the hold, since those throw
                // AiException too.
                SpendGuard.Release(Service, estimate);
                throw;
            }
        }
    }

    private static void CheckCode(JsonNode? json, string what)
    {
        var code = AiHttp.Str(json, "code");
        // A missing code counts as success; only a present non-"0" code fails.
        if (code is not null && code != "0")
            throw new AiException(Service, $"{what}: code {code} {AiHttp.Str(json, "message")}");
    }

    public async Task<double> Balance(CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get, BaseUrl + "/user/balance", Headers(), ct: ct).ConfigureAwait(false);
        CheckCode(json, "balance");
        // An absent or unparsable balance reads as 0, not an error.
        return double.TryParse(AiHttp.Str(json, "data", "balance"), System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : 0;
    }

    /// <summary>Upload an image as a reference file through upload/sts; falls back to the plain upload
    /// endpoint if that fails.</summary>
    public async Task<TripoFile> UploadImage(byte[] bytes, string fileName, CancellationToken ct = default)
    {
        // Any name not ending in .png is sent as jpg, whatever its real format.
        var type = fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "png" : "jpg";
        var mime = type == "png" ? "image/png" : "image/jpeg";
        JsonNode? json;
        try
        {
            json = await AiHttp.SendMultipart(Service, BaseUrl + "/upload/sts", Headers(), "file", bytes, fileName, mime, ct).ConfigureAwait(false);
            CheckCode(json, "upload");
        }
        catch (AiException)
        {
            // Any AiException from the sts path, including a bad code, triggers one retry on the
            // plain endpoint; errors there propagate.
            json = await AiHttp.SendMultipart(Service, BaseUrl + "/upload", Headers(), "file", bytes, fileName, mime, ct).ConfigureAwait(false);
            CheckCode(json, "upload");
        }
        // Either token key is accepted; image_token wins when both are present.
        var token = AiHttp.Str(json, "data", "image_token")
                    ?? AiHttp.Str(json, "data", "file_token")
                    ?? throw new AiException(Service, "upload response had no image_token");
        return TripoFile.FromToken(token, type);
    }

    public Task<string> TextToImage(string prompt, string? negative = null, CancellationToken ct = default)
    {
        var body = new JsonObject { ["type"] = "text_to_image", ["prompt"] = prompt };
        if (!string.IsNullOrEmpty(negative)) body["negative_prompt"] = negative;
        return Submit(body, ct);
    }

    /// <summary>
    /// Concept art from a prompt and optional reference files, using the given image model and optional
    /// template. Returns the task id.
    /// </summary>
    public Task<string> GenerateImage(string prompt, IEnumerable<TripoFile>? references = null,
        string model = ConceptImageModel,
        string? template = null, CancellationToken ct = default)
    {
        var body = new JsonObject { ["type"] = "generate_image", ["prompt"] = prompt, ["model_version"] = model };
        var refs = references?.ToList() ?? [];
        // One reference goes under "file", several under "files"; none sends neither key.
        if (refs.Count == 1) body["file"] = refs[0].ToJson();
        else if (refs.Count > 1) body["files"] = new JsonArray(refs.Select(r => r.ToJson()).ToArray());
        if (template is not null) body["template"] = template;
        return Submit(body, ct);
    }

    public Task<string> ImageToModel(TripoFile image, int faceLimit = 40_000, string model = HdModel, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["type"] = "image_to_model",
            ["model_version"] = model,
            ["file"] = image.ToJson(),
            ["face_limit"] = faceLimit,
            ["texture"] = true,
            ["pbr"] = true,
        };
        // HD-only knobs: detailed texture and geometry.
        if (model == HdModel)
        {
            body["texture_quality"] = "detailed";
            body["geometry_quality"] = "detailed";
        }
        return Submit(body, ct);
    }

    /// <summary>
    /// Auto-rig a generated model. "biped" uses the humanoid rig model, every other rig type the creature
    /// rig model. Output is glb.
    /// </summary>
    public Task<string> Rig(string modelTaskId, string rigType = "quadruped", CancellationToken ct = default) =>
        Submit(new JsonObject
        {
            ["type"] = "animate_rig",
            ["original_model_task_id"] = modelTaskId,
            ["model_version"] = rigType == "biped" ? BipedRigModel : CreatureRigModel,
            ["rig_type"] = rigType,
            ["spec"] = "tripo",
            ["out_format"] = "glb",
        }, ct);

    /// <summary>Apply a preset animation to a rigged model, baked into a glb.</summary>
    public Task<string> Retarget(string rigTaskId, string animation = QuadrupedWalk, CancellationToken ct = default) =>
        Submit(new JsonObject
        {
            ["type"] = "animate_retarget",
            ["original_model_task_id"] = rigTaskId,
            ["animation"] = animation,
            ["out_format"] = "glb",
            ["bake_animation"] = true,
        }, ct);

    /// <summary>Never throws on task status — callers decide; only transport/HTTP errors throw.</summary>
    public async Task<JsonObject> GetTask(string taskId, CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get, BaseUrl + "/task/" + taskId, Headers(), ct: ct).ConfigureAwait(false);
        CheckCode(json, "task query");
        return json?["data"] as JsonObject ?? throw new AiException(Service, "task query had no data");
    }

    /// <summary>Poll a task until it succeeds (returns it); a failed status or the deadline throws
    /// AiException. The finished task's estimate is recorded, a failed task's hold released.</summary>
    public async Task<JsonObject> WaitForTask(string taskId, Action<float>? progress = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(10));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var task = await GetTask(taskId, ct).ConfigureAwait(false);
            var status = AiHttp.Str(task, "status");
            var type = AiHttp.Str(task, "type") ?? "?";
            var estimate = Estimate(type, AiHttp.Str(task, "input", "model_version"));
            if (double.TryParse(AiHttp.Str(task, "progress"), System.Globalization.CultureInfo.InvariantCulture, out var p)) progress?.Invoke((float)(p / 100));
            switch (status)
            {
                case "success":
                    SpendGuard.Record(Service, type + " " + taskId, estimate);
                    return task;
                case "failed" or "cancelled" or "banned" or "expired" or "unknown":
                    SpendGuard.Release(Service, estimate);
                    throw new AiException(Service, $"task {taskId} {status}");
            }
            if (DateTime.UtcNow > deadline) throw new AiException(Service, $"task {taskId} timed out (status {status})");
            await Task.Delay(3000, ct).ConfigureAwait(false);
        }
    }

    /// <summary>First output URL among the known keys.</summary>
    public static string? OutputUrl(JsonObject task)
    {
        // Returns null when the task has no output object yet, such as while it is still running.
        if (task["output"] is not JsonObject o) return null;
        foreach (var key in new[] { "generated_image", "pbr_model", "model", "base_model", "rendered_image" })
        {
            var url = AiHttp.Str(o, key);
            // The key order sets priority, so an image beats a model and pbr_model beats model;
            // non-http values are skipped.
            if (!string.IsNullOrEmpty(url) && url.StartsWith("http")) return url;
        }
        return null;
    }

    public static string? RenderedImageUrl(JsonObject task) => AiHttp.Str(task, "output", "rendered_image");
}
