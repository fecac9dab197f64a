/*
 * Drives the generation command-line script through the host, with environment variables pointing
 * every vendor client at a local AI server that finishes each task on its first status read, then
 * checks the files, JSON and log lines each step leaves behind. Each test makes one fresh project
 * folder and runs several Gen steps against it in order. Later steps read the review images,
 * state.json and baseline_manifest.json that earlier steps wrote. Ok fails with the full output on
 * a non-zero exit, and PngSize and Json read results back from disk.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RaltaFen.Tests;

public class GenCliTests(QuickAiServer server) : IClassFixture<QuickAiServer>
{
    /// <summary>
    /// With keys false, only base URLs are passed and the API keys are left unset, so the script
    /// has to find keys some other way, as the bundle test needs.
    /// </summary>
    HostRun Gen(string opts, string project, bool keys = true) =>
        Host.Run("--script res://src/Tools/GenCli.cs -- " + opts, env: server.Env(keys), project: project);

    static HostRun Ok(HostRun run) { Assert.True(run.ExitCode == 0, run.ToString()); return run; }

    static (int W, int H) PngSize(string path)
    {
        var b = File.ReadAllBytes(path);
        // Reads width and height as big-endian 32-bit integers from bytes 16–19 and 20–23, where a
        // PNG keeps them after its 8-byte signature and the IHDR chunk's length and type; the
        // signature is not checked, and a file under 24 bytes throws.
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>The spend line matches the [spend] lines the run recorded.</summary>
    static void SpendLineAddsUp(HostRun run)
    {
        // Adds the credit figure of every spend line for one vendor tag; lines of 10 and 2.5 give
        // 12.5, and a vendor with no lines gives 0, which the summary must print as "0 credits".
        double Sum(string s) => Regex.Matches(run.Out, $@"\[spend\] {s} .*: ([\d.]+) credits").Sum(m => double.Parse(m.Groups[1].Value));
        Assert.Contains($"[gencli] spent this run: Tripo {Sum("Tripo")} credits, World Labs {Sum("WorldLabs")} credits", run.Out);
    }

    [Fact]
    public void EstimateListsTheNamedBatchesAndAnUnknownBatchExits1()
    {
        var p = Host.NewProject();
        var run = Ok(Gen("--estimate=A,B", p));
        Assert.Contains("Batch A:", run.Out);
        Assert.Contains("Batch B:", run.Out);
        Assert.DoesNotContain("Batch C:", run.Out);
        // The worst-case total must equal the sum of the subtotals of the batches listed, here
        // only A and B.
        var sub = Regex.Matches(run.Out, @"subtotal\s+Tripo\s+(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
        Assert.Contains($"TOTAL worst case: Tripo {sub} credits", run.Out);

        // One unknown batch name fails the whole estimate with exit 1, yet the spend summary is
        // still printed with zero.
        var bad = Gen("--estimate=A,Z", p);
        Assert.Equal(1, bad.ExitCode);
        Assert.Contains("[gencli] FAILED", bad.Err);
        Assert.Contains("[gencli] spent this run: Tripo 0 credits", bad.Out);
    }

    [Fact]
    public void BalanceIsReadButAPaidStepWithoutCapIsRefused()
    {
        // The balance line is printed before the refusal: the paid sky-concept step has no cap
        // flag, so the run exits 1 and writes no concept image.
        var run = Gen("--balance --sky-concepts --only=day --n=1", Host.NewProject());
        Assert.Equal(1, run.ExitCode);
        Assert.Matches(@"\[gencli\] Tripo [\d.]+ credits, World Labs [\d.]+ credits", run.Out);
        Assert.Contains("budget guard", run.Err);
        Assert.Contains("[gencli] spent this run: Tripo 0 credits, World Labs 0 credits", run.Out);
        Assert.False(File.Exists(run.Res("assets/review/skies/concept_day_1.png")));
    }

    [Fact]
    public void SkiesAreMadeFromTextAndImagesThenApprovedAndCropped()
    {
        var p = Host.NewProject();
        var review = Path.Combine(p, "assets/review/skies");
        // sky concept, then a sky from that image
        var run = Ok(Gen("--sky-concepts --skies --only=day --n=1 --from-image=res://assets/review/skies/concept_day_1.png " +
                         "--cap-tripo=100 --cap-worldlabs=2000", p));
        SpendLineAddsUp(run);
        Assert.True(File.Exists(Path.Combine(review, "concept_day_1.png")), run.ToString());
        Assert.Equal("res://assets/review/skies/concept_day_1.png", (string?)Json(Path.Combine(review, "sky_day.json"))["image_prompt"]);

        run = Ok(Gen("--approve-sky=day --style-crop=day", p));
        // Approval copies the review sky byte for byte; the style reference is a crop of a quarter
        // of its width and half its height with integer division, so a 4000×2000 sky gives
        // 1000×1000.
        Assert.Equal(File.ReadAllBytes(Path.Combine(review, "sky_day.png")), File.ReadAllBytes(run.Res("assets/generated/sky_day.png")));
        var world = (string?)Json(Path.Combine(review, "sky_day.json"))["world_id"];
        Assert.Equal(world, (string?)Json(run.Res("assets/baseline_manifest.json"))["skies"]!["day"]!["world_id"]);
        var (w, h) = PngSize(run.Res("assets/generated/sky_day.png"));
        Assert.Equal((w / 4, h / 2), PngSize(run.Res("assets/baseline/style_reference.png")));

        // a tagged sky from a crop of the approved one, text prompt, approved under its base name
        run = Ok(Gen("--skies --only=night --sky-ref=day --tag=v2 --approve-sky=night_v2 --cap-worldlabs=2000", p));
        // --sky-ref=day writes ref_day.png from the approved day sky, and the tagged name night_v2
        // is approved into the untagged sky_night.png.
        Assert.True(File.Exists(Path.Combine(review, "ref_day.png")));
        Assert.Equal("sky_day crop", (string?)Json(Path.Combine(review, "sky_night_v2.json"))["image_prompt"]);
        Assert.True(File.Exists(run.Res("assets/generated/sky_night.png")), run.ToString());
        Assert.NotNull(Json(run.Res("assets/baseline_manifest.json"))["skies"]!["night"]);
    }

    [Fact]
    public void SlotGoesFromConceptsToApprovedRiggedModel()
    {
        var p = Host.NewProject();
        var dir = Path.Combine(p, "assets/review/pig");
        var run = Ok(Gen("--concepts --slot=pig --n=2 --cap-tripo=1000", p));
        // The first concept task id is kept for the recovery step in the last run.
        var conceptTask = Regex.Match(run.Out, @"\[spend\] Tripo generate_image (\S+):").Groups[1].Value;

        // Two concepts exist, --append with n=1 adds concept_3 and the edit of 1 and 2 adds
        // concept_4, so state.json counts 4; --pick=3 makes concept_3 the baseline pig reference.
        run = Ok(Gen("--concepts --slot=pig --n=1 --append --ref=res://assets/review/pig/concept_1.png " +
                     "--edit --from=1,2 --instruction=rounder --model --pick=3 --turntable --approve --cap-tripo=1000", p));
        SpendLineAddsUp(run);
        Assert.Contains("as the character in image[1]", run.Out);
        Assert.True(File.Exists(Path.Combine(dir, "concept_4.png")), run.ToString());
        var state = Json(Path.Combine(dir, "state.json"));
        Assert.Equal(4, (int)state["concepts"]!);
        Assert.Equal((1920, 640), PngSize(Path.Combine(dir, "turntable.png")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "model.glb")), File.ReadAllBytes(run.Res("assets/generated/pig.glb")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "concept_3.png")), File.ReadAllBytes(run.Res("assets/baseline/pig_reference.png")));
        var modelTask = (string)state["model_task"]!;
        Assert.Equal(modelTask, (string?)Json(run.Res("assets/baseline_manifest.json"))["slots"]!["pig"]!["model_task"]);

        run = Ok(Gen("--rig --slot=pig --textures --icons=pig_reference --cap-tripo=1000", p));
        // Rigging keeps the unrigged model beside the rigged one as model_static.glb.
        Assert.True(File.Exists(Path.Combine(dir, "model_static.glb")));
        foreach (var t in new[] { "grass", "path", "rock" }) Assert.True(File.Exists(run.Res($"assets/review/textures/{t}.png")));
        Assert.True(File.Exists(run.Res("assets/baseline/icons/pig_reference.png")));

        // Uses ids from earlier runs: conceptTask from the first spend line and modelTask from
        // state.json.
        run = Ok(Gen($"--inspect-glb=res://assets/review/pig/model.glb --recover-images={conceptTask} --recover-model " +
                     $"--slot=pig --task={modelTask} --pick=2 --lineup --impostors=pig", p));
        Assert.Contains("[gencli] bones: ", run.Out);
        Assert.True(File.Exists(run.Res($"assets/review/_recovered/{conceptTask}.png")));
        // --pick=2 overwrites the pick of 3 stored by the earlier run.
        Assert.Equal(2, (int)Json(Path.Combine(dir, "state.json"))["pick"]!);
        Assert.Contains("[gencli] lineup (1 assets", run.Out);
        Assert.Equal((2600, 900), PngSize(run.Res("assets/review/lineup.png")));
        Assert.Equal((512, 512), PngSize(run.Res("assets/generated/impostor_pig.png")));
    }

    [Fact]
    public void KeysAreBundledEncryptedAndReadBack()
    {
        var p = Host.NewProject();
        // Without --worldlabs the bundle step exits 1 and writes no api_keys.cfg.
        var run = Gen("--bundle-keys", p);
        Assert.Equal(1, run.ExitCode);
        Assert.False(File.Exists(run.Res("api_keys.cfg")));

        run = Ok(Gen("--bundle-keys --worldlabs --tripo-per-day=50", p));
        // The key value must not appear as plain text in the written file.
        Assert.DoesNotContain("test-key", File.ReadAllText(run.Res("api_keys.cfg")));

        // With keys off, the keys that are found can only come from the file bundled above; the
        // per-day cap of 50 from --tripo-per-day is read back from it as well.
        run = Ok(Gen("--key-sources", p, keys: false));
        Assert.Contains("[gencli] TRIPO_API_KEY: bundle", run.Out);
        Assert.Contains("[gencli] WLT_API_KEY: bundle", run.Out);
        Assert.Contains("[gencli] PIXVERSE_API_KEY: missing", run.Out);
        Assert.Contains("[gencli] live cap Tripo: 50 per day", run.Out);
    }
}
