/*
 * Declares the pig's behaviour states, day phases, endings and sniff kinds, plus the kind,
 * position and active flag each sniffable object exposes.
 */
namespace RaltaFen.Game;

public enum PigState { Normal, Springy, Lunge, Sniff, Dig, Busy, Crawl, Frozen }

public enum DayPhase { Morning, Afternoon, GoldenHour, Sunset, Night }

public enum EndingKind { None, Meal, Truffle, Dragon }

public enum SniffKind { Mushroom, Mud, Truffle, Ingredient }

public interface ISniffTarget
{
    SniffKind Kind { get; }
    Godot.Vector3 SniffPosition { get; }
    bool SniffActive { get; }
}
