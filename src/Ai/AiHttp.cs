/*
 * Sends requests to remote generation services through one shared HttpClient and turns every
 * failure into an AiException tagged with the service name and HTTP status, using 0 when no
 * response arrived. SendJson and SendMultipart build the request, copy headers unvalidated, and
 * hand it to Send, which maps timeouts and network errors, reads the body and parses it as JSON.
 * Download skips parsing and returns raw bytes. Str then reads nested values out of a parsed reply
 * without throwing on missing keys.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RaltaFen.Ai;

public sealed class AiException : Exception
{
    public string Service { get; }
    public int StatusCode { get; }

    public AiException(string service, string message, int statusCode = 0)
        : base($"[{service}] {message}")
    {
        Service = service;
        StatusCode = statusCode;
    }
}

/// <summary>HTTP helpers shared by the vendor clients. Never logs secrets.</summary>
public static class AiHttp
{
    /// <summary>
    /// The 180-second timeout covers every call through this client; when it expires SendAsync
    /// throws TaskCanceledException, which Send tells apart from caller cancellation.
    /// </summary>
    public static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(180) };

    public static async Task<JsonNode> SendJson(string service, HttpMethod method, string url,
        IEnumerable<KeyValuePair<string, string>> headers, JsonNode? body = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers)
        {
            // Headers that fail to add are dropped without an error.
            request.Headers.TryAddWithoutValidation(name, value);
        }
        if (body != null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        return await Send(service, request, ct).ConfigureAwait(false);
    }

    public static async Task<JsonNode> SendMultipart(string service, string url,
        IEnumerable<KeyValuePair<string, string>> headers, string fieldName,
        byte[] fileBytes, string fileName, string mimeType, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        var content = new MultipartFormDataContent();
        var file = new ByteArrayContent(fileBytes);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
        content.Add(file, fieldName, fileName);
        request.Content = content;
        return await Send(service, request, ct).ConfigureAwait(false);
    }

    /// <summary>Download raw bytes (model files, textures) — no JSON parsing.</summary>
    public static async Task<byte[]> Download(string service, string url, CancellationToken ct = default)
    {
        using var response = await Client.GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only the status is reported; the error body is not read.
            throw new AiException(service, $"download failed: HTTP {(int)response.StatusCode}", (int)response.StatusCode);
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private static async Task<JsonNode> Send(string service, HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter makes this the timeout case: if the caller's token was cancelled, the
            // exception propagates unchanged as a cancellation.
            throw new AiException(service, $"{request.Method} {Path(request)} timed out", 0);
        }
        catch (HttpRequestException e)
        {
            throw new AiException(service, $"{request.Method} {Path(request)} network error: {e.Message}", 0);
        }
        using (response)
        {
            // The body is read before the status check so error messages can quote it.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? json = null;
            try
            {
                // Empty or HTML bodies throw here and leave json null; a body of literal null also
                // parses to null.
                json = JsonNode.Parse(text);
            }
            catch
            {
                // Non-JSON error page; the status still tells the story.
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new AiException(
                    service,
                    $"{request.Method} {Path(request)} HTTP {(int)response.StatusCode}: {Truncate(text)}",
                    (int)response.StatusCode);
            }
            // A success status with an unparseable body still fails, since callers expect a JSON
            // node.
            return json ?? throw new AiException(service, $"{request.Method} {Path(request)} returned non-JSON: {Truncate(text)}");
        }
    }

    /// <summary>
    /// Only the path is quoted in messages, so query strings never reach the exception text.
    /// </summary>
    private static string Path(HttpRequestMessage r) => r.RequestUri?.AbsolutePath ?? "?";

    /// <summary>
    /// Caps quoted bodies at 400 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 400 ? s : s[..400] + "…";

    /// <summary>Safe accessor for nested JSON values: Str(node, "result","model","url").</summary>
    public static string? Str(JsonNode? node, params string[] path)
    {
        JsonNode? cur = node;
        foreach (var key in path)
        {
            // Any step that lands on a non-object, a missing key or a JSON null ends the walk with
            // null.
            if (cur is not JsonObject obj || !obj.TryGetPropertyValue(key, out cur))
            {
                return null;
            }
        }
        // Scalar values come back as plain text, so a JSON string yields no quotes; objects and
        // arrays come back as serialized JSON.
        return cur is JsonValue v ? v.ToString() : cur?.ToJsonString();
    }
}
