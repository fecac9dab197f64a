/*
 * Asks Gemini for JSON shaped by a caller-supplied schema, trying each model in Models until one
 * answers. Every attempt goes through AiHttp.SendJson with the key in a request header; the
 * reply's first candidate is flattened to its concatenated text and returned with a blocked flag
 * and the model that answered. Only timeouts, network errors and 5xx statuses move on to the next
 * model; other HTTP errors and caller cancellation propagate at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RaltaFen.Ai;

public readonly record struct GeminiReply(string Json, bool Blocked, string Model);

/// <summary>
/// Gemini's structured-output mode: the schema rides along and the model's
/// reply is parsed JSON, not prose to regex. Models are tried in order.
/// Auth header: the key stays out of the URL.
/// </summary>
public static class GeminiClient
{
    public const string Service = "Gemini";
    /// <summary>
    /// Read once when the type initializes; the environment variable replaces the default endpoint.
    /// </summary>
    public static readonly string BaseUrl = System.Environment.GetEnvironmentVariable("GEMINI_BASE_URL") ?? "https://generativelanguage.googleapis.com/v1beta/models";

    /// <summary>The models, tried in this order.</summary>
    public static readonly string[] Models =
    {
        "gemini-3.8-flash",
        "gemini-3.5-flash-lite",
        "gemini-flash-latest",
        "gemini-flash-lite-latest",
    };

    public static bool HasKey => ApiKeys.Has(ApiKeys.GeminiVar);

    public static async Task<GeminiReply> GenerateJson(string system, string user, JsonObject schema, CancellationToken ct)
    {
        foreach (var model in Models)
        {
            // The schema is cloned per attempt because a JsonNode can belong to only one parent,
            // and an empty system prompt is sent as a JSON null.
            var body = new JsonObject
            {
                ["systemInstruction"] = system == "" ? null : new JsonObject
                {
                    ["parts"] = new JsonArray { new JsonObject { ["text"] = system } }
                },
                ["contents"] = new JsonArray
                {
                    new JsonObject { ["role"] = "user", ["parts"] = new JsonArray { new JsonObject { ["text"] = user } } }
                },
                ["generationConfig"] = new JsonObject
                {
                    ["responseMimeType"] = "application/json",
                    ["responseSchema"] = schema.DeepClone()
                }
            };
            var url = $"{BaseUrl}/{model}:generateContent";
            try
            {
                var json = await AiHttp.SendJson(Service, HttpMethod.Post, url, new[]
                {
                    new KeyValuePair<string, string>("x-goog-api-key", ApiKeys.Gemini)
                }, body, ct).ConfigureAwait(false);

                var candidate = json["candidates"] is JsonArray candidates && candidates.Count > 0 ? candidates[0] : null;
                // A blocked reply is still returned rather than retried on another model.
                var blocked = "SAFETY".Equals(AiHttp.Str(candidate, "finishReason"), StringComparison.OrdinalIgnoreCase)
                              || json["promptFeedback"]?["blockReason"] is not null;
                // Text parts are joined in order; parts without text contribute an empty string.
                var text = candidate?["content"]?["parts"] is JsonArray parts
                    ? string.Concat(parts.Select(p => AiHttp.Str(p, "text") ?? ""))
                    // Blocked replies carry no parts at all.
                    : "";
                return new GeminiReply(text, blocked, model);
            }
            catch (AiException e) when (e.StatusCode >= 500 || e.StatusCode == 0)
            {
                // The next model in the chain may still work.
                continue;
            }
        }
        // Reached only when each model failed with a timeout, network error or 5xx status.
        throw new AiException(Service, "no model produced a reply");
    }
}
