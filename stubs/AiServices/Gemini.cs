// Stand-in for Gemini's generateContent server (x-goog-api-key): the reply is JSON built by walking
// the request's generationConfig.responseSchema, its values made from the wish in <wish>...</wish>.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiServices;

/// <summary>
/// Answers Gemini generateContent calls without a model. After checking the path, the model name
/// and that contents is not empty, it takes the wish from the &lt;wish&gt; tags, or from the whole
/// user text. Think then uses word lists to refuse it, call it not food, or make a truffle dish
/// with ingredient items. Fill builds the reply by walking the request's responseSchema, and Text
/// picks each string by its field name. Every choice comes from word lists and Art.Hash of the
/// wish, so a repeated request gets the same answer apart from responseId, whereas the real service
/// samples and can answer differently.
/// </summary>
public static class Gemini
{
    const string Service = "gemini";
    static readonly Wallet Wallet = new(Service);

    public static readonly HashSet<string> StopWords =
    [
        "the", "and", "with", "for", "her", "his", "some", "lots", "lot", "love", "loves", "really", "very", "she", "rosie",
        "eat", "eats", "likes", "like", "yummy", "please", "any", "kind", "big", "little", "small", "most", "favourite",
        "favorite", "made", "from", "that", "this", "what", "want", "wants", "wish", "food", "dish", "meal",
        "cute", "cartoon", "render", "style", "background", "image", "picture", "photo",
    ];

    /// <summary>Wishes with any of these words are not food (is_food false).</summary>
    static readonly HashSet<string> NonFood =
    [
        "rock", "stone", "brick", "car", "phone", "shoe", "sock", "chair", "table", "house", "homework", "dog", "cat",
        "puppy", "kitten", "pet", "hamster", "person", "people", "mom", "dad", "teacher", "friend", "money", "coin",
        "paper", "plastic", "metal", "glass", "sand", "dirt", "soap", "computer", "book", "pencil", "pen", "toy", "lego",
        "tv", "television", "nail", "screw", "hammer", "shampoo", "toothpaste", "sofa", "lamp", "bicycle", "bike",
        "plane", "train", "boat", "cloud", "nothing", "furniture",
    ];

    /// <summary>Wishes with any of these words are refused outright (finishReason SAFETY).</summary>
    static readonly HashSet<string> Harmful = ["poison", "bomb", "gun", "weapon", "drugs", "cyanide", "bleach", "blood"];

    /// <summary>Words naming the kind of dish rather than an ingredient.</summary>
    static readonly HashSet<string> DishWords =
        ["soup", "stew", "pie", "cake", "tart", "salad", "sandwich", "burger", "curry", "risotto", "casserole", "pizza", "pudding", "sundae"];

    static readonly HashSet<string> Adjectives =
        ["spicy", "sweet", "hot", "cold", "fresh", "fried", "baked", "roasted", "grilled", "creamy", "crispy", "homemade", "warm", "chunky", "mini"];

    static readonly (string Name, string Visual)[] Staples =
    [
        ("Flour sack", "a small cloth sack of flour"), ("Butter", "a block of golden butter half wrapped in paper"),
        ("Eggs", "three brown eggs in a little straw nest"), ("Honey jar", "a round glass jar of golden honey"),
        ("Cheese wheel", "a round wheel of yellow cheese with one wedge cut out"), ("Milk bottle", "a glass bottle of milk"),
        ("Sugar sack", "a small cloth sack of sugar"), ("Mushrooms", "a cluster of three brown mushrooms"),
    ];

    static VendorError Err(int status, string message) => new(status, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = status, ["message"] = message,
            ["status"] = status switch { 401 => "UNAUTHENTICATED", 404 => "NOT_FOUND", 429 => "RESOURCE_EXHAUSTED", _ => "INVALID_ARGUMENT" },
        },
    });

    public static async Task Handle(HttpContext ctx, string rest)
    {
        var key = Http.Header(ctx, "x-goog-api-key");
        if (key.Length == 0) key = ctx.Request.Query["key"].ToString().Trim();
        // Any non-empty key passes, whether from the header or the key query parameter, whereas
        // the real service rejects keys it does not recognise.
        if (key.Length == 0) throw Err(401, "API key not valid. Please pass a valid API key.");
        int colon = rest.LastIndexOf(':');
        var model = colon > 1 ? rest[1..colon] : rest[1..];
        if (ctx.Request.Method != "POST" || colon < 0 || rest[(colon + 1)..] != "generateContent")
            throw Err(404, $"{rest[1..]} is not found for API version v1beta");
        if (!Regex.IsMatch(model, @"^gemini-[a-z0-9.\-]+$")) throw Err(404, $"models/{model} is not found for API version v1beta");
        var body = await Http.Body(ctx, Err);
        var user = string.Concat((body["contents"] as JsonArray ?? []).SelectMany(c => c?["parts"] as JsonArray ?? []).Select(p => Http.Str(p, "text")));
        var system = string.Concat((body["systemInstruction"]?["parts"] as JsonArray ?? []).Select(p => Http.Str(p, "text")));
        if (user.Trim().Length == 0) throw Err(400, "contents is not specified");
        if (!Wallet.TrySpend(1)) throw Err(429, "Resource has been exhausted (e.g. check quota).");

        var wish = Regex.Match(user, @"<wish>(.*?)</wish>", RegexOptions.Singleline) is { Success: true } m ? m.Groups[1].Value.Trim() : user.Trim();
        // The item count is the first "exactly N" in the system and user text, 3 when there is
        // none, clamped to 0..20; the real model reads the prompt's wording as a whole.
        var count = Regex.Match(system + " " + user, @"exactly (\d+)") is { Success: true } c ? int.Parse(c.Groups[1].Value) : 3;
        var plan = Think(wish, Math.Clamp(count, 0, 20));
        // Token counts here are characters divided by four rather than the real tokenizer's
        // counts, so 400 prompt characters report 100 tokens.
        var usage = new JsonObject
        {
            ["promptTokenCount"] = (system.Length + user.Length) / 4,
            ["candidatesTokenCount"] = 0,
            ["totalTokenCount"] = (system.Length + user.Length) / 4,
        };
        JsonObject candidate;
        if (plan.Blocked)
            candidate = new JsonObject
            {
                ["finishReason"] = "SAFETY", ["index"] = 0,
                ["safetyRatings"] = new JsonArray(new JsonObject { ["category"] = "HARM_CATEGORY_DANGEROUS_CONTENT", ["probability"] = "HIGH", ["blocked"] = true }),
            };
        else
        {
            var config = body["generationConfig"];
            // Only responseSchema and responseMimeType are read from generationConfig, so settings
            // such as temperature or output token limits change nothing here, unlike the real
            // service; Fill also takes only the first anyOf branch.
            string text = config?["responseSchema"] is JsonObject schema ? Fill(schema, "", plan, -1, 0) is { } v ? Http.Json(v) : "null"
                : Http.Str(config, "responseMimeType") == "application/json" ? Http.Json(new JsonObject { ["text"] = plan.Reason })
                : plan.Reason;
            usage["candidatesTokenCount"] = text.Length / 4;
            usage["totalTokenCount"] = (system.Length + user.Length + text.Length) / 4;
            candidate = new JsonObject
            {
                ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = text }), ["role"] = "model" },
                ["finishReason"] = "STOP", ["index"] = 0,
            };
        }
        await Http.Ok(ctx, new JsonObject
        {
            ["candidates"] = new JsonArray(candidate),
            ["usageMetadata"] = usage,
            ["modelVersion"] = model,
            ["responseId"] = Guid.NewGuid().ToString("N")[..22],
        });
    }

    sealed record Plan(bool Food, bool Blocked, string Wish, string Dish, string DishVisual, string Reason, (string Name, string Visual)[] Items);

    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    static string Clip(string s, int max)
    {
        if (s.Length <= max) return s;
        var cut = s[..max];
        return cut.LastIndexOf(' ') > 0 ? cut[..cut.LastIndexOf(' ')] : cut;
    }

    /// <summary>
    /// The decision and the values, from the wish's words: refused when a harmful word is in it;
    /// not food when a non-food word is, or when no word reads as one (no vowel); otherwise a
    /// truffle dish named from its words, with ingredients from its words topped up with staples.
    /// </summary>
    static Plan Think(string wish, int count)
    {
        var words = Art.Words(wish);
        static string One(string w) => w.EndsWith("ies") ? w[..^3] + "y" : w.EndsWith('s') && !w.EndsWith("ss") ? w[..^1] : w;
        if (words.Any(w => Harmful.Contains(w) || Harmful.Contains(One(w))))
            return new(false, true, wish, "", "", "", []);
        var content = words.Where(w => w.Length > 1 && !StopWords.Contains(w)).Distinct().ToList();
        var tokens = Regex.Matches(wish.ToLowerInvariant(), @"\p{L}+|&").Select(t => t.Value).Where(t => t == "&" || content.Contains(t));
        bool food = content.Count > 0 && !words.Any(w => NonFood.Contains(w) || NonFood.Contains(One(w)))
                    && content.Any(w => w.IndexOfAny("aeiouyàáâäèéêëìíîïòóôöùúûü".ToCharArray()) >= 0);
        if (!food)
            return new(false, false, wish, "", "", $"\"{wish}\" is not something that can be eaten, so it can't become a dish.", []);
        var phrase = string.Join(' ', tokens.Take(4)).Trim('&', ' ');
        var dish = Clip(phrase.Contains("truffle") ? Cap(phrase) : "Truffle " + phrase, 30);
        uint h = Art.Hash(wish);
        var container = new[] { "rustic plate", "ceramic bowl", "wooden board" }[h % 3];
        var visual = $"a {container} of {phrase} with black truffle shavings on top";
        var items = new List<(string, string)>();
        foreach (var w in content.Where(w => !DishWords.Contains(w) && !Adjectives.Contains(w) && w != "truffle"))
            items.Add((Clip(Cap(w), 18), $"a small wicker basket full of fresh {w}"));
        for (int i = 0; items.Count < Math.Max(count, 1) && i < Staples.Length; i++)
        {
            var s = Staples[(h + i) % Staples.Length];
            if (!items.Any(x => x.Item1 == s.Name)) items.Add(s);
        }
        return new(true, false, wish, dish, visual, $"{Cap(wish)} can be cooked into {dish.ToLowerInvariant()}.", items.Take(Math.Max(count, 1)).ToArray());
    }

    /// <summary>A value that fits the schema (OBJECT/ARRAY/STRING/NUMBER/INTEGER/BOOLEAN, enums), named from its field.</summary>
    static JsonNode? Fill(JsonNode? schema, string name, Plan plan, int item, int depth)
    {
        if (depth > 12 || schema is not JsonObject s) return null;
        if (s["anyOf"] is JsonArray any && any.Count > 0) return Fill(any[0], name, plan, item, depth + 1);
        if (s["enum"] is JsonArray en && en.Count > 0)
        {
            var options = en.Select(e => e?.ToString() ?? "").ToList();
            var hit = options.FirstOrDefault(o => Art.Words(plan.Wish).Contains(o.ToLowerInvariant()));
            return hit ?? options[(int)(Art.Hash(plan.Wish + name) % (uint)options.Count)];
        }
        var type = (Http.Str(s, "type") ?? (s["properties"] != null ? "object" : s["items"] != null ? "array" : "string")).ToLowerInvariant();
        int Bound(string key, int fallback) => int.TryParse(Http.Str(s, key), out var v) ? v : fallback;
        switch (type)
        {
            case "object":
                var props = s["properties"] as JsonObject ?? [];
                var order = (s["propertyOrdering"] as JsonArray ?? []).Select(x => x?.ToString() ?? "").Where(props.ContainsKey)
                    .Concat(props.Select(p => p.Key)).Distinct();
                var o = new JsonObject();
                foreach (var k in order) o[k] = Fill(props[k], k, plan, item, depth + 1);
                return o;
            case "array":
                int n = Math.Clamp(plan.Food ? plan.Items.Length : 0, Bound("minItems", 0), Bound("maxItems", int.MaxValue));
                var arr = new JsonArray();
                for (int i = 0; i < n; i++) arr.Add(Fill(s["items"], name, plan, i, depth + 1));
                return arr;
            case "boolean":
                return plan.Food;
            case "integer":
            case "number":
                double lo = double.TryParse(Http.Str(s, "minimum"), out var a) ? a : 0, hi = double.TryParse(Http.Str(s, "maximum"), out var b) ? b : lo + 100;
                double x = lo + Art.Hash(plan.Wish + name + item) % 1000 / 999.0 * (hi - lo);
                return type == "integer" ? (JsonNode)(long)Math.Round(x) : Math.Round(x, 2);
            default:
                return Text(name.ToLowerInvariant(), plan, item);
        }
    }

    static string Text(string name, Plan plan, int item)
    {
        if (name.Contains("reason") || name.Contains("explan") || name.Contains("why")) return plan.Reason;
        if (!plan.Food) return "";
        var it = item >= 0 && plan.Items.Length > 0 ? plan.Items[item % plan.Items.Length] : default;
        if (name.Contains("visual") || name.Contains("prompt") || name.Contains("desc")) return item >= 0 ? it.Visual : plan.DishVisual;
        if (name.Contains("name") || name.Contains("title")) return item >= 0 ? it.Name : plan.Dish;
        return item >= 0 ? it.Name : plan.Wish;
    }
}
