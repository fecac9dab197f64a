/*
 * Runs the cooking pot that turns the gathered ingredients and the truffle into the dish. Prompt
 * offers cooking only when the truffle and all ingredients are held, no dish exists yet, the pig
 * is not busy and there is time to finish. Hint picks a status message for the remaining cases.
 * Interact starts a busy task on the pig that fills _progress each tick and, on reaching 1, ends
 * the task and reports the dish to Game.
 */
using System.Collections.Generic;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// A cooking pot with fire. Once every ingredient and the black truffle are gathered, the dish
/// can be cooked, provided the cooking finishes before the deadline.
/// </summary>
public partial class CookingPot : Interactable
{
    private float _progress;

    public override void _Ready()
    {
        base._Ready();
        AddSphereShape(2f, new Vector3(0, 0.5f, 0));
        AddChild(AssetLibrary.Instantiate("pot"));
        Fx.AttachFire(this, new Vector3(0, 0.22f, 0), 0.9f);
    }

    /// <summary>
    /// Cooking must end by the deadline hour: with CookHours 2 and deadline 18, starting at 16
    /// passes (16 + 2 &lt;= 18) but starting at 16.5 fails.
    /// </summary>
    private bool TimeToCook => Game.Clock.Hour + Game.Tuning.CookHours <= Game.Tuning.CookDeadlineHour;

    /// <summary>Cook the dish once every ingredient and the truffle are gathered, so long as it finishes before the deadline.</summary>
    public override string? Prompt(PigController pig)
    {
        var gs = GameState.Instance;
        return gs.HasTruffle && gs.AllIngredients && !gs.HasDish && TimeToCook && pig.State != PigState.Busy
            ? $"Cook the {gs.Food.Dish} ({Game.Tuning.CookHours:0}h)" : null;
    }

    public override string Hint(PigController pig)
    {
        var gs = GameState.Instance;
        var missing = new List<string>();
        for (var i = 0; i < gs.Food.Ingredients.Length; i++)
            if (!gs.IngredientFound[i]) missing.Add(gs.Food.Ingredients[i].Name.ToLowerInvariant());

        // Checks run in priority order; null is returned when everything is gathered and cooking
        // is still possible, since Prompt covers that case.
        if (gs.HasDish) return $"The {gs.Food.Dish} is ready. Wait for golden hour!";
        if (gs.HasTruffle && gs.AllIngredients && !TimeToCook) return $"No time left to cook before golden hour ends. Gift the truffle!";
        if (missing.Count > 0 && !gs.HasTruffle) return $"For the {gs.Food.Dish}: {string.Join(", ", missing)} (forest) + the truffle (summit).";
        if (missing.Count > 0) return $"Still missing: {string.Join(", ", missing)}. Or just gift the truffle at golden hour.";
        if (!gs.HasTruffle) return $"All the ingredients! Now the truffle on the summit.";
        return null;
    }

    public override void Interact(PigController pig)
    {
        // Each cook starts from zero, so interrupted progress is lost.
        _progress = 0f;
        pig.Say("Cooking... (E to stop)");
        pig.BeginBusy(Game.Tuning.CookTimeScale, (p, dt) =>
        {
            // Each tick adds dt as a fraction of CookSeconds, so progress reaches 1 once the dt
            // values passed in total CookSeconds.
            _progress += (float)dt / Game.Tuning.CookSeconds;
            p.BusyProgress = _progress;
            // About 30% of ticks emit a steam puff above the pot.
            if (GD.Randf() < 0.30f)
                Game.Fx.Puff(GlobalPosition + new Vector3(0, 1.2f, 0), new Color(1f, 1f, 1f, 0.8f));
            if (_progress >= 1f)
            {
                p.EndBusy();
                Game.OnDishCooked();
            }
        }, p => p.Say("Cooking interrupted."));
    }
}
