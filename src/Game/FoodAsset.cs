using System;
using Godot;
using RaltaFen.Ai;

namespace RaltaFen.Game;

/// <summary>
/// One food-prop slot. A slot has an icon immediately and may receive
/// a generated mesh when its background job finishes.
/// </summary>
public sealed class FoodAsset
{
	public string Name { get; init; } = "";
	public string Prompt { get; init; } = "";
	public bool IsDish { get; init; }
	public string Status { get; set; } = "waiting";

	/// Claim key in AssetLibrary's index.
	public string Slot { get; init; }

	public Texture2D Icon { get; set; }
	public string ModelPath { get; set; }
	/// <summary>
	/// A claimed slot is ready once the library holds its generated mesh. Without a slot, readiness
	/// is a set model path.
	/// </summary>
	public bool ModelReady => Slot != null ? AssetLibrary.HasGenerated(Slot) : ModelPath != null;
	public bool Failed { get; set; }
	public float Progress { get; set; }
	/// <summary>
	/// A slot-backed asset counts as settled at once. Any other asset is settled on failure or once
	/// its model path is loaded.
	/// </summary>
	public bool Settled => Slot != null || Failed || ModelPath != null && AssetLibrary.IsLoaded(ModelPath);
}
