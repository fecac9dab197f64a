// Stand-in for Tripo's API v2 server (Authorization: Bearer <key>; envelope {"code":0,"data":{...}}):
// balance, uploads, tasks (images, models, rig, retarget) and their polling.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace AiServices;

public static class Tripo
{
    const string Service = "tripo";
    static readonly Wallet Wallet = new(Service);
    static readonly ConcurrentDictionary<string, byte[]> Uploads = new();

    static VendorError Err(int status, string message) => new(status, new JsonObject
    {
        ["code"] = status switch { 401 => 1002, 403 => 2010, 404 => 2001, _ => 2002 },
        ["message"] = message,
        ["suggestion"] = status == 403 ? "Please top up your balance." : "Check the request.",
    });

    static JsonObject Data(JsonNode data) => new() { ["code"] = 0, ["data"] = data };

    /// <summary>Credits per task, as the client's TripoClient.Estimate prices them.</summary>
    static int Price(string type, string? model) => type switch
    {
        "text_to_image" => 5,
        "generate_image" => model is "gpt_image_1.5" or "gpt_image_2" or "midjourney" or "gemini_3_pro_image_preview"
            or "gemini_3.1_flash_image_preview" ? 10 : 5,
        "image_to_model" => 60,
        "text_to_model" => model == "P1-20260311" ? 50 : 30,
        "animate_rig" => 25,
        "animate_retarget" => 10,
        _ => 30,
    };

    public static async Task Handle(HttpContext ctx, string rest)
    {
        var auth = Http.Header(ctx, "Authorization");
        // Any non-empty bearer token passes in this stub, whereas the real Tripo service answers
        // 401 for keys it did not issue.
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
            throw Err(401, "Authentication failed: missing or invalid API key.");
        var method = ctx.Request.Method;
        if (method == "GET" && rest == "/user/balance")
            await Http.Ok(ctx, Data(new JsonObject { ["balance"] = Wallet.Balance, ["frozen"] = 0 }));
        else if (method == "POST" && rest is "/upload/sts" or "/upload")
        {
            var (bytes, _) = await Http.FormFile(ctx, "file", Err);
            var token = Guid.NewGuid().ToString();
            Uploads[token] = bytes;
            await Http.Ok(ctx, Data(new JsonObject { ["image_token"] = token }));
        }
        else if (method == "POST" && rest == "/task") await Submit(ctx);
        else if (method == "GET" && rest.StartsWith("/task/")) await Query(ctx, rest[6..]);
        else throw Err(404, $"no such endpoint: {method} {rest}");
    }

    /// <summary>The referenced input files' bytes (file or files: file_token or a URL this server made).</summary>
    static List<byte[]> Refs(JsonObject body)
    {
        var refs = body["files"] is JsonArray many ? many.ToList() : body["file"] is JsonObject one ? [one] : [];
        return refs.Select(r => Http.Str(r, "file_token") is { } t
            ? Uploads.GetValueOrDefault(t) ?? throw Err(404, $"file_token {t} not found")
            : Files.FromUrl(Http.Str(r, "url")) ?? throw Err(404, $"file url {Http.Str(r, "url")} could not be fetched")).ToList();
    }

    static Pic Decoded(byte[] bytes) => Pic.Decode(bytes) ?? throw new InvalidOperationException("input image could not be decoded");

    static async Task Submit(HttpContext ctx)
    {
        var body = await Http.Body(ctx, Err);
        var type = Http.Str(body, "type") ?? "";
        var prompt = (Http.Str(body, "prompt") ?? "").Trim();
        void NeedPrompt() { if (prompt.Length == 0) throw Err(400, "prompt is required for " + type); }
        Job? Original(params string[] kinds)
        {
            var id = Http.Str(body, "original_model_task_id") ?? throw Err(400, "original_model_task_id is required");
            var job = Job.Find(Service, id) ?? throw Err(404, $"task {id} not found");
            return kinds.Contains(job.Kind) ? job : throw Err(400, $"task {id} is a {job.Kind} task, not {string.Join(" or ", kinds)}");
        }
        Func<Job, Dictionary<string, string>> make;
        switch (type)
        {
            case "text_to_image":
                NeedPrompt();
                make = _ => new() { ["generated_image"] = Files.Put(Art.Concept(prompt, null).Png(), "png") };
                break;
            case "generate_image":
                NeedPrompt();
                var refs = Refs(body);
                make = _ => new() { ["generated_image"] = Files.Put(Art.Concept(prompt, refs.Select(Decoded).FirstOrDefault()).Png(), "png") };
                break;
            case "image_to_model":
            case "text_to_model":
                var input = type == "image_to_model" ? Refs(body).FirstOrDefault() ?? throw Err(400, "file is required for image_to_model") : null;
                if (input == null) NeedPrompt();
                int faces = int.TryParse(Http.Str(body, "face_limit"), out var f) && f > 0 ? f : 10000;
                bool pbr = Http.Str(body, "pbr") != "false";
                make = job =>
                {
                    var pic = input != null ? Decoded(input) : Art.Concept(prompt, null);
                    job.Source = pic;
                    return new() { [pbr ? "pbr_model" : "model"] = Files.Put(Models.FromPicture(pic, faces), "glb"), ["rendered_image"] = Files.Put(pic.Cover(512, 512).Png(), "png") };
                };
                break;
            case "animate_rig":
            case "animate_retarget":
                var original = type == "animate_rig" ? Original("image_to_model", "text_to_model") : Original("animate_rig");
                var clip = type == "animate_rig" ? "walk" : (Http.Str(body, "animation") ?? "preset:walk").Split(':')[^1];
                make = job =>
                {
                    try { original!.Work.Wait(); } catch { throw new InvalidOperationException("the original task failed"); }
                    job.Source = original!.Source ?? throw new InvalidOperationException("the original task has no model");
                    return new() { ["model"] = Files.Put(Models.Quadruped(job.Source, clip), "glb") };
                };
                break;
            default:
                throw Err(400, $"unsupported task type '{type}'");
        }
        double price = Price(type, Http.Str(body, "model_version"));
        if (!Wallet.TrySpend(price)) throw Err(403, $"You don't have enough credits: {type} costs {price}, balance {Wallet.Balance}.");
        var id = Guid.NewGuid().ToString();
        Job.Start(new Job { Id = id, Service = Service, Kind = type, Input = (JsonObject)body.DeepClone(), Price = price, Wallet = Wallet }, make);
        await Http.Ok(ctx, Data(new JsonObject { ["task_id"] = id }));
    }

    static async Task Query(HttpContext ctx, string id)
    {
        var job = Job.Find(Service, id) ?? throw Err(404, $"task {id} not found");
        // Task status here moves forward with each read of this endpoint (Settings.Polls) and with
        // the local render's completion, not with elapsed generation time as on the real service.
        var (state, progress) = job.Poll();
        var output = new JsonObject();
        if (state == "success")
            foreach (var (k, v) in job.Work.Result) output[k] = Files.Url(ctx, v);
        var data = new JsonObject
        {
            ["task_id"] = job.Id, ["type"] = job.Kind, ["status"] = state,
            ["input"] = job.Input.DeepClone(), ["output"] = output, ["progress"] = progress,
            ["create_time"] = new DateTimeOffset(job.Created).ToUnixTimeSeconds(),
            ["consumed_credit"] = state == "failed" ? 0 : job.Price,
        };
        if (state == "failed") data["error_msg"] = job.Error;
        await Http.Ok(ctx, Data(data));
    }
}
