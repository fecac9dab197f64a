/*
 * Wraps the world-generation HTTP API. An image is first registered and then uploaded by PUT, a
 * generate call starts an operation, and polling that operation yields the finished world JSON.
 * Each generate call places a SpendGuard credit hold sized by Estimate and drops the hold if the
 * submission throws; WaitForWorld later records the credits. Every request except the raw upload
 * PUT goes through AiHttp.SendJson with the key header from Headers. Callers pass the id returned
 * by a Generate method to WaitForWorld.
 */
using System.Text.Json.Nodes;

namespace RaltaFen.Ai;

/// <summary>
/// World Labs Marble API (docs: https://docs.worldlabs.ai/api). Flow: prepare_upload → PUT bytes →
/// generate (returns operation_id) → poll operation → world. Spend is recorded from the finished
/// operation's cost.total_credits.
/// </summary>
public sealed class WorldLabsClient
{
    public const string Service = "WorldLabs";
    public static readonly string BaseUrl = System.Environment.GetEnvironmentVariable("WLT_BASE_URL") ?? "https://api.worldlabs.ai/marble/v1";

    public const string DraftModel = "marble-1.0-draft";
    public const string StandardModel = "marble-1.1";

    /// <summary>
    /// As an iterator, this method runs its missing-key check only when the sender enumerates the
    /// headers, not when Headers() is called, so the exception surfaces from inside the request
    /// call.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>> Headers()
    {
        var key = ApiKeys.WorldLabs;
        if (key.Length == 0) throw new AiException(Service, "WLT_API_KEY is not set");
        yield return new("WLT-Api-Key", key);
    }

    /// <summary>
    /// Reads the key on every access, so a key set after construction is picked up.
    /// </summary>
    public bool HasKey => ApiKeys.WorldLabs.Length > 0;

    public async Task<double> Credits(CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get, BaseUrl + "/credits", Headers(), ct: ct).ConfigureAwait(false);
        // A missing or unparsable remaining_credits value yields 0 rather than an error.
        return double.TryParse(AiHttp.Str(json, "remaining_credits"), System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 0;
    }

    /// <summary>Text prompt → world. The display name is cut to 64 characters. Returns operation_id.</summary>
    public async Task<string> GenerateFromText(string displayName, string prompt,
        string model = DraftModel, long? seed = null, CancellationToken ct = default)
    {
        // The range slice keeps the first 64 characters, so a 70-character name loses its last 6
        // and shorter names pass unchanged.
        var body = new JsonObject
        {
            ["display_name"] = displayName.Length > 64 ? displayName[..64] : displayName,
            ["model"] = model,
            ["world_prompt"] = new JsonObject { ["type"] = "text", ["text_prompt"] = prompt },
        };
        // Without a seed the body has no seed key at all.
        if (seed.HasValue) body["seed"] = seed.Value;
        return await Generate(body, model, hasText: true, ct).ConfigureAwait(false);
    }

    /// <summary>Image → world, with an optional text prompt. is_pano is only sent when given.
    /// Returns operation_id.</summary>
    public async Task<string> GenerateFromImage(string displayName, byte[] png, string? prompt = null,
        string model = DraftModel, CancellationToken ct = default, bool? isPano = null)
    {
        // The upload runs before Generate authorizes any spend, so a failed upload leaves no
        // credit hold; the file name is fixed whatever image is passed.
        var assetId = await UploadImage(png, "moment.png", ct).ConfigureAwait(false);
        var worldPrompt = new JsonObject
        {
            ["type"] = "image",
            ["image_prompt"] = new JsonObject { ["source"] = "media_asset", ["media_asset_id"] = assetId },
        };
        // A null or empty prompt is omitted rather than sent as an empty string.
        if (!string.IsNullOrEmpty(prompt)) worldPrompt["text_prompt"] = prompt;
        if (isPano.HasValue) worldPrompt["is_pano"] = isPano.Value;
        var body = new JsonObject
        {
            ["display_name"] = displayName.Length > 64 ? displayName[..64] : displayName,
            ["model"] = model,
            ["world_prompt"] = worldPrompt,
        };
        return await Generate(body, model, hasText: false, ct).ConfigureAwait(false);
    }

    /// <summary>Estimated credits: 80 for the input plus the model's output cost.</summary>
    public static int Estimate(string model)
    {
        // Unknown names take the default branch. For example, the standard model costs 80 + 1500 =
        // 1580, the draft model 230 and the plus model 3080.
        var output = model switch
        {
            DraftModel => 150,
            "marble-1.1-plus" => 3000,
            _ => 1500,
        };
        return 80 + output;
    }

    private async Task<string> Generate(JsonObject body, string model, bool hasText, CancellationToken ct)
    {
        // Released when the submission fails; otherwise the real cost is recorded by WaitForWorld
        // when the operation finishes.
        SpendGuard.Authorize(Service, Estimate(model), "world (" + model + ")");
        // The release recomputes Estimate(model), so it matches the authorized amount. A
        // cancellation or a missing operation_id thrown inside the try also releases the hold.
        try
        {
            var json = await AiHttp.SendJson(Service, HttpMethod.Post, BaseUrl + "/worlds:generate", Headers(), body, ct).ConfigureAwait(false);
            return AiHttp.Str(json, "operation_id") ?? throw new AiException(Service, "generate: no operation_id");
        }
        catch
        {
            SpendGuard.Release(Service, Estimate(model));
            throw;
        }
    }

    /// <summary>Prepares a media asset, then PUTs the bytes to the returned upload URL with the headers the
    /// prepare step requires. Returns the media asset id.</summary>
    public async Task<string> UploadImage(byte[] png, string fileName, CancellationToken ct = default)
    {
        var prep = await AiHttp.SendJson(Service, HttpMethod.Post, BaseUrl + "/media-assets:prepare_upload",
            Headers(), new JsonObject { ["file_name"] = fileName, ["extension"] = "png", ["kind"] = "image" }, ct).ConfigureAwait(false);
        // The asset id is read from media_asset_id first, then from id. If both are missing, the
        // method throws before any bytes are sent.
        var assetId = AiHttp.Str(prep, "media_asset", "media_asset_id") ?? AiHttp.Str(prep, "media_asset", "id")
                      ?? throw new AiException(Service, "prepare_upload: no media_asset_id");
        var url = AiHttp.Str(prep, "upload_info", "upload_url") ?? throw new AiException(Service, "prepare_upload: no upload_url");
        // The PUT goes straight through AiHttp.Client, so it carries no API key, only the headers
        // that prepare_upload listed.
        using var put = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(png) };
        if (prep["upload_info"]?["required_headers"] is JsonObject headers)
            foreach (var (name, value) in headers)
            {
                var v = value?.ToString() ?? "";
                // Request headers reject content headers such as Content-Type by returning false,
                // so those headers go onto the content instead.
                if (!put.Headers.TryAddWithoutValidation(name, v)) put.Content.Headers.TryAddWithoutValidation(name, v);
            }
        using var response = await AiHttp.Client.SendAsync(put, ct).ConfigureAwait(false);
        // The status code is passed into the exception so that callers can branch on StatusCode.
        if (!response.IsSuccessStatusCode)
            throw new AiException(Service, $"media upload failed: HTTP {(int)response.StatusCode}", (int)response.StatusCode);
        return assetId;
    }

    public async Task<JsonObject> GetOperation(string operationId, CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get, BaseUrl + "/operations/" + operationId, Headers(), ct: ct).ConfigureAwait(false);
        return json as JsonObject ?? throw new AiException(Service, "operation: unexpected response");
    }

    public async Task<JsonObject> GetWorld(string worldId, CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Get, BaseUrl + "/worlds/" + worldId, Headers(), ct: ct).ConfigureAwait(false);
        var obj = json as JsonObject ?? throw new AiException(Service, "world: unexpected response");
        return obj["world"] as JsonObject ?? obj; // detail wraps the world in a "world" key
    }

    /// <summary>One page of the account's worlds.</summary>
    public async Task<JsonArray> ListWorlds(int pageSize = 20, CancellationToken ct = default)
    {
        var json = await AiHttp.SendJson(Service, HttpMethod.Post, BaseUrl + "/worlds:list",
            Headers(), new JsonObject { ["page_size"] = pageSize }, ct).ConfigureAwait(false);
        // A response without a worlds array gives an empty array. Only one page is fetched, and no
        // further pages are requested.
        return json["worlds"] as JsonArray ?? [];
    }

    /// <summary>Poll every 5 s until the operation is done → world JSON.</summary>
    public async Task<JsonObject> WaitForWorld(string operationId, Action<string>? status = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(12));
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var op = await GetOperation(operationId, ct).ConfigureAwait(false);
            // An error object is checked before done, so a finished operation that carries an
            // error still throws and records no credits.
            if (op["error"] is JsonObject err)
                throw new AiException(Service, "operation failed: " + AiHttp.Str(err, "message"));
            // Done is compared as a string, so only a value rendered as "true" ends the loop.
            if (AiHttp.Str(op, "done") == "true")
            {
                // Credits are recorded only when total_credits parses; otherwise nothing is
                // recorded for this operation.
                if (double.TryParse(AiHttp.Str(op, "cost", "total_credits"), System.Globalization.CultureInfo.InvariantCulture, out var spent))
                    SpendGuard.Record(Service, "world " + operationId, spent);
                // A response that already carries a pano URL is returned directly, which skips the
                // GetWorld request.
                if (op["response"] is JsonObject response && PanoUrl(response) is not null) return response;
                // The world id comes from the response first, then from metadata. With neither,
                // the method throws, even though credits may already be recorded.
                var worldId = (op["response"] is JsonObject wrap ? WorldId(wrap) : null)
                              ?? AiHttp.Str(op, "metadata", "world_id")
                              ?? throw new AiException(Service, "operation done without a world id");
                return await GetWorld(worldId, ct).ConfigureAwait(false);
            }
            status?.Invoke(op["metadata"]?.ToJsonString() ?? "running");
            // The deadline is checked only after a poll, so an operation reported done on the
            // first poll past the deadline is still returned. With the defaults, that is at most
            // about 144 polls.
            if (DateTime.UtcNow > deadline) throw new AiException(Service, "operation " + operationId + " timed out");
            await Task.Delay(5000, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Pano image URL of a world.</summary>
    public static string? PanoUrl(JsonObject world) => AiHttp.Str(world, "assets", "imagery", "pano_url");

    /// <summary>
    /// Prefers world_id and falls back to id.
    /// </summary>
    public static string? WorldId(JsonObject world) => AiHttp.Str(world, "world_id") ?? AiHttp.Str(world, "id");
}
