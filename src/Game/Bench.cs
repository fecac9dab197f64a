using Godot;

namespace RaltaFen.Game;

/// Sit on the wooden bench; while the sky goes golden the pig watches the sky
/// change, and the wait is played on fast-forward.
public partial class Bench : Interactable
{
	public override void _Ready()
	{
		base._Ready();
		AddSphereShape(1.8f, new Vector3(0f, 0.5f, 0f));
		AddChild(AssetLibrary.Instantiate("bench"));
	}

	public override string Prompt(PigController pig) =>
		Game.Clock.Hour < Game.Tuning.GoldenHourStart && pig.State != PigState.Busy
			? "Wait for golden hour"
			: null;

	public override void Interact(PigController pig)
	{
		pig.Say("Waiting for golden hour... (E to get up)");
		pig.BeginBusy(Game.Tuning.WaitTimeScale, (p, _) =>
		{
			// Progress runs from 0 at the start hour to 1 at golden hour, so halfway between the
			// two hours shows a half-full bar.
			p.BusyProgress = Mathf.InverseLerp(Game.Tuning.StartHour, Game.Tuning.GoldenHourStart, Game.Clock.Hour);
			// The wait ends by itself once the clock reaches golden hour.
			if (Game.Clock.Hour >= Game.Tuning.GoldenHourStart) p.EndBusy();
		});
	}
}
