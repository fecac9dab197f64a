/*
 * Advances the in-game hour each frame by frame time times a scale from ScaleProvider, divided by
 * SecondsPerHour, unless paused. Advance latches each milestone flag so its event fires only once.
 * Phase and IsGoldenHour are read straight from Hour against the tuning thresholds, and Format and
 * PhaseName build display text.
 */
using System;
using Godot;

namespace RaltaFen.Game;

/// <summary>Progresses the day, firing milestone events once each.</summary>
public partial class DayClock : Node
{
    public DayTuning Tuning { get; set; } = DayTuning.Default;
    public float Hour { get; private set; }
    public bool Paused { get; set; }
    /// <summary>Supplies the current time multiplier.</summary>
    public Func<float> ScaleProvider { get; set; } = () => 1f;
    public float CurrentScale { get; private set; } = 1f;

    public event Action? GoldenHourStarted;
    public event Action? SunsetReached;
    public event Action? NightFell;

    /// <summary>
    /// Latches set once and never cleared; one large Advance past several thresholds fires each
    /// event, in order.
    /// </summary>
    private bool _golden, _sunset, _night;

    public override void _Ready() => Hour = Tuning.StartHour;

    public override void _Process(double delta)
    {
        // While paused the reported scale is 0 and time stands still.
        if (Paused) { CurrentScale = 0f; return; }
        // Negative scales are clamped to 0, so time never runs backwards.
        CurrentScale = Math.Max(0f, ScaleProvider());
        // Example: delta 0.5 s, scale 2, SecondsPerHour 60 gives 1/60 hour.
        Advance((float)delta * CurrentScale / Tuning.SecondsPerHour);
    }

    /// <summary>Advance by a number of hours, firing each milestone event the first time it is reached.</summary>
    public void Advance(float hours)
    {
        Hour += hours;
        if (!_golden && Hour >= Tuning.GoldenHourStart) { _golden = true; GoldenHourStarted?.Invoke(); }
        if (!_sunset && Hour >= Tuning.SunsetHour) { _sunset = true; SunsetReached?.Invoke(); }
        if (!_night && Hour >= Tuning.DragonHour) { _night = true; NightFell?.Invoke(); }
    }

    /// <summary>
    /// Tested from the latest threshold down; hours before noon count as Morning.
    /// </summary>
    public DayPhase Phase =>
        Hour >= Tuning.DragonHour ? DayPhase.Night :
        Hour >= Tuning.SunsetHour ? DayPhase.Sunset :
        Hour >= Tuning.GoldenHourStart ? DayPhase.GoldenHour :
        Hour >= 12f ? DayPhase.Afternoon : DayPhase.Morning;

    public bool IsGoldenHour => Hour >= Tuning.GoldenHourStart && Hour < Tuning.SunsetHour;

    public static string Format(float hour)
    {
        // Example: 13.75 gives 13:45; hours past 24 wrap, so 25.5 gives 01:30.
        var h = (int)Math.Floor(hour) % 24;
        var m = (int)Math.Floor((hour - Math.Floor(hour)) * 60);
        return $"{h:00}:{m:00}";
    }

    public static string PhaseName(DayPhase p) => p switch
    {
        DayPhase.Morning => "Morning",
        DayPhase.Afternoon => "Afternoon",
        DayPhase.GoldenHour => "Golden hour",
        DayPhase.Sunset => "Sunset",
        _ => "Night",
    };
}
