// Stand-in for World Labs' Marble API server (WLT-Api-Key): credits, media-asset uploads,
// world generation as operations, worlds by id and by list; each world's panorama is a 2:1 PNG.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace AiServices;

/// <summary>
/// Imitates a world-generation HTTP API in memory. Handle routes by method and path: PUT uploads
/// are checked against the asset's own token, and every other route first requires a WLT-Api-Key
/// header. Prepare records an asset with a fresh id and token, and Upload stores its bytes.
/// Generate checks the prompt, charges 80 credits plus the model's cost to the shared Wallet, and
/// starts a Job that renders a panorama and a thumbnail and stores the world. Operation and Op
/// report that job's state. Worlds keep relative /files/ URLs, and Absolute prefixes the request
/// origin on every read.
/// </summary>
public static class WorldLabs
{
    const string Service = "worldlabs";
    static readonly Wallet Wallet = new(Service);
    static readonly ConcurrentDictionary<string, (string Token, string Ext, byte[]? Data)> Assets = new();
    static readonly ConcurrentDictionary<string, JsonObject> Worlds = new();

    static VendorError Err(int status, string message) => new(status, new JsonObject { ["detail"] = message });

    /// <summary>Credits per world: 80 for the prompt plus the model's output cost (WorldLabsClient.Estimate).</summary>
    static readonly Dictionary<string, int> Models = new() { ["marble-1.0-draft"] = 150, ["marble-1.1"] = 1500, ["marble-1.0"] = 1500, ["marble-1.1-plus"] = 3000 };

    public static async Task Handle(HttpContext ctx, string rest)
    {
        var method = ctx.Request.Method;
        if (method == "PUT" && rest.StartsWith("/uploads/"))   // the signed upload URL: its token, not the key
        {
            await Upload(ctx, rest[9..]);
            return;
        }
        // Any non-empty key is accepted here, unlike the real service, which checks the key
        // itself.
        if (Http.Header(ctx, "WLT-Api-Key").Length == 0) throw Err(401, "Missing or invalid API key (WLT-Api-Key).");
        if (method == "GET" && rest == "/credits") await Http.Ok(ctx, new JsonObject { ["remaining_credits"] = Wallet.Balance });
        else if (method == "POST" && rest == "/media-assets:prepare_upload") await Prepare(ctx);
        else if (method == "POST" && rest == "/worlds:generate") await Generate(ctx);
        else if (method == "POST" && rest == "/worlds:list") await List(ctx);
        else if (method == "GET" && rest.StartsWith("/operations/")) await Operation(ctx, rest[12..]);
        else if (method == "GET" && rest.StartsWith("/worlds/"))
            await Http.Ok(ctx, new JsonObject { ["world"] = Absolute(ctx, Worlds.GetValueOrDefault(rest[8..]) ?? throw Err(404, "World not found.")) });
        else throw Err(404, "Not Found");
    }

    static async Task Prepare(HttpContext ctx)
    {
        var body = await Http.Body(ctx, Err);
        var ext = (Http.Str(body, "extension") ?? "png").TrimStart('.').ToLowerInvariant();
        if (Http.Str(body, "kind") is { } kind && kind != "image") throw Err(400, $"unsupported media kind '{kind}'");
        var id = Guid.NewGuid().ToString("N");
        var token = Guid.NewGuid().ToString("N");
        Assets[id] = (token, ext, null);
        await Http.Ok(ctx, new JsonObject
        {
            ["media_asset"] = new JsonObject { ["media_asset_id"] = id, ["file_name"] = Http.Str(body, "file_name"), ["kind"] = "image", ["extension"] = ext },
            ["upload_info"] = new JsonObject
            {
                ["upload_url"] = $"{Http.Origin(ctx)}/worldlabs/marble/v1/uploads/{id}?token={token}",
                ["upload_method"] = "PUT",
                ["required_headers"] = new JsonObject { ["Content-Type"] = ext is "jpg" or "jpeg" ? "image/jpeg" : "image/" + ext },
            },
        });
    }

    static async Task Upload(HttpContext ctx, string id)
    {
        if (!Assets.TryGetValue(id, out var asset)) throw Err(404, "media asset not found");
        if (ctx.Request.Query["token"] != asset.Token) throw Err(403, "upload signature does not match");
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        Assets[id] = asset with { Data = ms.ToArray() };
        ctx.Response.StatusCode = 200;
    }

    static async Task Generate(HttpContext ctx)
    {
        var body = await Http.Body(ctx, Err);
        var model = Http.Str(body, "model") ?? "marble-1.1";
        if (!Models.TryGetValue(model, out var output)) throw Err(400, $"unknown model '{model}'");
        var wp = body["world_prompt"] as JsonObject ?? throw Err(400, "world_prompt is required");
        var text = (Http.Str(wp, "text_prompt") ?? "").Trim();
        byte[]? image = null;
        switch (Http.Str(wp, "type"))
        {
            case "text":
                if (text.Length == 0) throw Err(400, "world_prompt.text_prompt is required");
                break;
            case "image":
                var assetId = Http.Str(wp, "image_prompt", "media_asset_id") ?? throw Err(400, "world_prompt.image_prompt.media_asset_id is required");
                var asset = Assets.GetValueOrDefault(assetId);
                if (asset.Token == null) throw Err(404, $"media asset {assetId} not found");
                image = asset.Data ?? throw Err(400, $"media asset {assetId} has not been uploaded");
                break;
            default:
                throw Err(400, "world_prompt.type must be text or image");
        }
        double price = 80 + output;
        if (!Wallet.TrySpend(price)) throw Err(402, $"Insufficient credits: {price} needed, {Wallet.Balance} remaining.");
        var name = Http.Str(body, "display_name") ?? text;
        var opId = Guid.NewGuid().ToString("N");
        var worldId = Guid.NewGuid().ToString("N");
        var job = Job.Start(new Job { Id = opId, Service = Service, Kind = "world", Input = body, Price = price, Wallet = Wallet }, _ =>
        {
            var pic = image == null ? null : Pic.Decode(image) ?? throw new InvalidOperationException("the image prompt could not be decoded");
            var prompt = text.Length > 0 ? text : name;
            var picture = Art.Panorama(prompt, pic);
            var pano = Files.Put(picture.Png(), "png");
            var thumb = Files.Put(picture.Cover(320, 180).Png(), "png");
            var now = Http.Iso(DateTime.UtcNow);
            Worlds[worldId] = new JsonObject
            {
                ["world_id"] = worldId, ["display_name"] = name, ["model"] = model, ["tags"] = new JsonArray(),
                ["world_prompt"] = wp.DeepClone(), ["created_at"] = now, ["updated_at"] = now,
                ["assets"] = new JsonObject
                {
                    ["caption"] = prompt,
                    ["thumbnail_url"] = "/files/" + thumb,
                    ["imagery"] = new JsonObject { ["pano_url"] = "/files/" + pano },
                },
            };
            return new() { ["world_id"] = worldId };
        });
        await Http.Ok(ctx, Op(ctx, job, job.Peek(0)));
    }

    static async Task Operation(HttpContext ctx, string id)
    {
        var job = Job.Find(Service, id) ?? throw Err(404, "Operation not found.");
        await Http.Ok(ctx, Op(ctx, job, job.Poll()));
    }

    static JsonObject Op(HttpContext ctx, Job job, (string State, int Progress) s)
    {
        bool done = s.State is "success" or "failed";
        var op = new JsonObject
        {
            ["operation_id"] = job.Id, ["created_at"] = Http.Iso(job.Created), ["updated_at"] = Http.Iso(DateTime.UtcNow),
            ["expires_at"] = Http.Iso(job.Created.AddDays(1)), ["done"] = done, ["error"] = null, ["response"] = null,
            ["metadata"] = new JsonObject
            {
                ["progress"] = new JsonObject
                {
                    ["status"] = s.State switch { "queued" => "QUEUED", "running" => "IN_PROGRESS", "success" => "SUCCEEDED", _ => "FAILED" },
                    ["description"] = $"{s.Progress}%",
                },
            },
        };
        if (s.State == "failed") op["error"] = new JsonObject { ["code"] = "GENERATION_FAILED", ["message"] = job.Error };
        if (s.State == "success")
        {
            var worldId = job.Work.Result["world_id"];
            op["metadata"]!["world_id"] = worldId;
            op["response"] = Absolute(ctx, Worlds[worldId]);
            op["cost"] = new JsonObject { ["total_credits"] = job.Price };
        }
        return op;
    }

    /// <summary>A world with its asset URLs made absolute for this request's host.</summary>
    static JsonObject Absolute(HttpContext ctx, JsonObject world)
    {
        var w = (JsonObject)world.DeepClone();
        var assets = (JsonObject)w["assets"]!;
        assets["thumbnail_url"] = Http.Origin(ctx) + Http.Str(assets, "thumbnail_url");
        assets["imagery"]!["pano_url"] = Http.Origin(ctx) + Http.Str(assets, "imagery", "pano_url");
        return w;
    }

    static async Task List(HttpContext ctx)
    {
        var body = ctx.Request.ContentLength is > 0 ? await Http.Body(ctx, Err) : [];
        int size = int.TryParse(Http.Str(body, "page_size"), out var n) ? Math.Clamp(n, 1, 100) : 20;
        var worlds = Worlds.Values.OrderByDescending(w => Http.Str(w, "created_at")).Take(size).Select(w => (JsonNode)Absolute(ctx, w));
        await Http.Ok(ctx, new JsonObject { ["worlds"] = new JsonArray(worlds.ToArray()), ["next_page_token"] = null });
    }
}
