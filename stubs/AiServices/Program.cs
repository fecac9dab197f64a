// Stand-in for the AI vendors' servers (Tripo, World Labs, PixVerse, Gemini): startup, routing,
// keys, credits, tasks and the files it serves. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace AiServices;

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var urls = builder.Configuration["urls"];
        if (string.IsNullOrEmpty(urls)) builder.WebHost.UseUrls("http://127.0.0.1:5057");
        else if (urls.Split(';').Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
        {
            Console.Error.WriteLine("AiServices binds 127.0.0.1 only: use --urls http://127.0.0.1:PORT");
            Environment.Exit(2);
        }
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64 << 20);
        var app = builder.Build();
        app.Run(Dispatch);
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"AiServices stand-in listening on {string.Join(", ", app.Urls)} (credits {Settings.Credits}, polls {Settings.Polls})"));
        app.Run();
    }

    static async Task Dispatch(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "/";
        try
        {
            if (path.StartsWith("/files/")) await Files.Serve(ctx, path[7..]);
            else if (Strip(path, "/tripo/v2/openapi", out var rest)) await Tripo.Handle(ctx, rest);
            else if (Strip(path, "/worldlabs/marble/v1", out rest)) await WorldLabs.Handle(ctx, rest);
            else if (Strip(path, "/pixverse/openapi/v2", out rest)) await PixVerse.Handle(ctx, rest);
            else if (Strip(path, "/gemini/v1beta/models", out rest)) await Gemini.Handle(ctx, rest);
            else await Http.Reply(ctx, 404, new JsonObject { ["error"] = "no such route: " + path });
        }
        catch (VendorError e)
        {
            await Http.Reply(ctx, e.Status, e.Body);
        }
    }

    static bool Strip(string path, string prefix, out string rest)
    {
        rest = path.StartsWith(prefix + "/") ? path[prefix.Length..] : "";
        return rest.Length > 0;
    }
}

/// <summary>An error answered in the vendor's own envelope.</summary>
public sealed class VendorError(int status, JsonNode body) : Exception(body.ToJsonString())
{
    public int Status { get; } = status;
    public JsonNode Body { get; } = body;
}

public static class Settings
{
    /// <summary>Starting balance of every service (AI_STUB_CREDITS overrides).</summary>
    public static double Credits { get; } =
        double.TryParse(Environment.GetEnvironmentVariable("AI_STUB_CREDITS"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 10000;

    /// <summary>How many status reads a task answers as queued/running before success (AI_STUB_POLLS).</summary>
    public static int Polls { get; } =
        int.TryParse(Environment.GetEnvironmentVariable("AI_STUB_POLLS"), out var p) && p >= 0 ? p : 2;
}

public static class Http
{
    public static async Task Reply(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(Json(body));
    }

    static readonly System.Text.Json.JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>JSON text without \u escapes for quotes, ampersands and the like.</summary>
    public static string Json(JsonNode node) => node.ToJsonString(Plain);

    public static Task Ok(HttpContext ctx, JsonNode body) => Reply(ctx, 200, body);

    /// <summary>The request's JSON object body; a missing or malformed body raises err(400, ...).</summary>
    public static async Task<JsonObject> Body(HttpContext ctx, Func<int, string, VendorError> err)
    {
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? throw err(400, "request body must be a JSON object");
        }
        catch (System.Text.Json.JsonException e) { throw err(400, "malformed JSON: " + e.Message); }
    }

    /// <summary>The bytes of a multipart form file field.</summary>
    public static async Task<(byte[] Data, string Name)> FormFile(HttpContext ctx, string field, Func<int, string, VendorError> err)
    {
        if (!ctx.Request.HasFormContentType) throw err(400, "expected multipart/form-data");
        var form = await ctx.Request.ReadFormAsync();
        var file = form.Files.GetFile(field) ?? throw err(400, $"missing form file '{field}'");
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return (ms.ToArray(), file.FileName);
    }

    public static string Header(HttpContext ctx, string name) => ctx.Request.Headers[name].ToString().Trim();

    public static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    public static string? Str(JsonNode? node, params string[] path)
    {
        foreach (var key in path)
            if (node is not JsonObject o || !o.TryGetPropertyValue(key, out node)) return null;
        return node is JsonValue v ? v.ToString() : node?.ToJsonString();
    }

    public static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
}

/// <summary>Files the stand-in made or was sent, served at /files/{name} without a key (as vendors' signed URLs are).</summary>
public static class Files
{
    static readonly ConcurrentDictionary<string, (byte[] Data, string Mime)> Store = new();

    public static string Put(byte[] data, string ext)
    {
        var name = Guid.NewGuid().ToString("N") + "." + ext;
        Store[name] = (data, ext switch { "png" => "image/png", "glb" => "model/gltf-binary", "mp4" => "video/mp4", _ => "application/octet-stream" });
        return name;
    }

    public static string Url(HttpContext ctx, string name) => Http.Origin(ctx) + "/files/" + name;

    public static byte[]? Get(string name) => Store.TryGetValue(name, out var f) ? f.Data : null;

    /// <summary>The bytes behind a URL this server handed out, if it is one of ours.</summary>
    public static byte[]? FromUrl(string? url)
    {
        int i = url?.IndexOf("/files/", StringComparison.Ordinal) ?? -1;
        return i < 0 ? null : Get(url![(i + 7)..].Split('?')[0]);
    }

    public static async Task Serve(HttpContext ctx, string name)
    {
        if (!Store.TryGetValue(name, out var f))
        {
            await Http.Reply(ctx, 404, new JsonObject { ["error"] = "file not found" });
            return;
        }
        ctx.Response.ContentType = f.Mime;
        ctx.Response.ContentLength = f.Data.Length;
        await ctx.Response.Body.WriteAsync(f.Data);
    }
}

/// <summary>A per-service credit balance; every task's price is taken from it.</summary>
public sealed class Wallet(string service)
{
    double _balance = Settings.Credits;
    public string Service { get; } = service;
    public double Balance { get { lock (this) return _balance; } }

    public bool TrySpend(double price)
    {
        lock (this)
        {
            if (price > _balance) return false;
            _balance -= price;
            return true;
        }
    }

    public void Refund(double price) { lock (this) _balance += price; }
}

/// <summary>
/// One submitted task. Its output is made in the background as soon as it is submitted; its
/// status moves queued -> running -> success (or failed) over Settings.Polls reads, and never
/// reaches success before the output exists.
/// </summary>
public sealed class Job
{
    static readonly ConcurrentDictionary<string, Job> All = new();

    public required string Id { get; init; }
    public required string Service { get; init; }
    public required string Kind { get; init; }
    public required JsonObject Input { get; init; }
    public double Price { get; init; }
    /// <summary>Where the price was taken from; a failed task's price goes back to it.</summary>
    public Wallet? Wallet { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
    /// <summary>Output key -> served file name (or plain value). Faults carry the failure reason.</summary>
    public Task<Dictionary<string, string>> Work { get; private set; } = null!;
    /// <summary>The picture the output was made from, kept for follow-up tasks (rigging a model).</summary>
    public Pic? Source { get; set; }
    int _reads;

    public static Job Start(Job job, Func<Job, Dictionary<string, string>> make)
    {
        job.Work = Task.Run(() => make(job));
        job.Work.ContinueWith(_ => job.Wallet?.Refund(job.Price), TaskContinuationOptions.OnlyOnFaulted);
        All[job.Service + "/" + job.Id] = job;
        return job;
    }

    public static Job? Find(string service, string id) => All.TryGetValue(service + "/" + id, out var j) ? j : null;

    /// <summary>Counts one status read and returns the state it sees.</summary>
    public (string State, int Progress) Poll()
    {
        int k;
        lock (this) k = ++_reads;
        return Peek(k);
    }

    public (string State, int Progress) Peek(int k)
    {
        int p = Settings.Polls;
        if (k <= p) return (k <= 1 ? "queued" : "running", Math.Max(0, 100 * (k - 1) / Math.Max(1, p)));
        if (!Work.IsCompleted) return ("running", 99);
        return Work.IsCompletedSuccessfully ? ("success", 100) : ("failed", 100);
    }

    public string Error => Work.Exception?.GetBaseException().Message ?? "";
}
