using Godot;
using System.Linq;
using System.Threading.Tasks;

namespace RaltaFen.Tools;

/// <summary>Generates the level sky panoramas through Marble.
/// Run: <code>godot --headless --script res://src/Tools/SkyGen.cs</code>;
/// add <code>--only=day|golden|night --model=marble-1.0-draft</code> to experiment cheaply.
///
/// <code>--recover</code> never generates: for each selected sky prompt it looks up the listed world whose display_name
/// matches and finishes the download/crop/save from it.</summary>
public partial class SkyGen : Node
{
	public override async void _Ready()
	{
		var args = OS.GetCmdlineUserArgs();
		// Takes the text after "key=" and falls back to the default when the argument is absent.
		string Arg(string key, string fallback) => args.FirstOrDefault(a => a.StartsWith(key + "="))?[(key.Length + 1)..] ?? fallback;
		var only = Arg("--only", "day,golden,night").Split(',');
		string model = Arg("--model", "marble-1.0-draft");
		GD.Print($"=== SkyGen ({model}) ===");

		if (args.Contains("--recover"))
		{
			// Only the 30 most recently listed worlds are searched, so an older sky cannot be
			// recovered.
			var worlds = await Ai.GenerationService.Instance.WorldLabs.ListWorlds(30);
			foreach (var (name, prompt) in BaselineService.SkyPrompts.Where(s => only.Contains(s.Name)))
			{
				// Worlds are matched by exact display name, so the name used at generation must
				// stay the same for recovery to find it.
				var world = worlds.OfType<System.Text.Json.Nodes.JsonObject>().FirstOrDefault(w => Ai.AiHttp.Str(w, "display_name") == "raltafen sky " + name);
				if (world == null) { GD.Print(name + ": no world found"); continue; }
				// Uses the model recorded on the world, falling back to the command-line model.
				string path = await BaselineService.SavePano(name, prompt, Ai.AiHttp.Str(world, "model") ?? model, world);
				GD.Print($"{name}: recovered {path}");
			}
			GetTree().Quit(); return;
		}

		// All selected skies are generated at once; a null result marks a failure.
		var tasks = BaselineService.SkyPrompts.Where(s => only.Contains(s.Name)).Select(s =>
			BaselineService.GenerateSky(s.Name, s.Prompt, model, st => GD.Print($"  [{s.Name}] {st}"))).ToArray();
		var results = await Task.WhenAll(tasks);
		foreach (var r in results) GD.Print(r != null ? $"saved {r}" : "FAILED (see log)");
		GD.Print("=== done ===");
		// Exits with code 1 if any sky failed, so scripts can detect a partial run.
		GetTree().Quit(results.All(r => r != null) ? 0 : 1);
	}
}
