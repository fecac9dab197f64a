using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RaltaFen.Ai;
using Godot;

namespace RaltaFen.Game;

/// <summary>One thing to sculpt: a short AI-facing name and its prompt.</summary>
public sealed record FoodItem(string Name, string Prompt);

/// <summary>
/// What a pig's letter asks for planned into a kitchen recipe: its ingredients,
/// and the name the dish card gets.
/// </summary>
public sealed record FoodPlan(
    string Input, string Dish, string DishPrompt, FoodItem[] Ingredients,
    string Source, string Note = "")
{
    /// <summary>
    /// The slug is derived only from the dish name, so two letters with the same dish share one
    /// cache folder.
    /// </summary>
    [JsonIgnore] public string Slug => FoodPlanner.Slugify(Dish);
    /// <summary>
    /// A plan counts as the default whenever its dish slugs to the same value as the default
    /// plan's.
    /// </summary>
    [JsonIgnore] public bool IsDefault => Slug == FoodPlanner.Default.Slug;
}
