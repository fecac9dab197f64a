using System.Net.Http;
using System.Text.Json.Nodes;

namespace RaltaFen.Ai;

/// <summary>
/// Reference to previously uploaded/generated Tripo output (file_token) or an
/// externally hosted URL — same two shapes the task endpoints accept.
/// </summary>
public readonly record struct TripoFile(string? Token, string? Url, string Type = "png")
{
    public static TripoFile FromToken(string token, string type = "png") => new(token, null, type);
    public static TripoFile FromUrl(string url, string type = "png") => new(null, url, type);

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["type"] = Type };
        // Token takes priority; with no token the Url is sent even when it is null.
        if (Token != null) o["file_token"] = Token; else o["url"] = Url!;
        return o;
    }
}
