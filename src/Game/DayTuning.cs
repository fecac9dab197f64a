/*
 * A Godot resource that gathers the day's tuning values (clock hours, activity lengths, movement
 * and bounce settings) so they can be edited together in the inspector. Two read-only properties
 * derive activity time scales from these values.
 */
using Godot;

namespace RaltaFen.Game
{
    /// <summary>
    /// One knob file for the whole clock + activity script: clock hours,
    /// activity durations, movement speeds and bounce heights.
    /// </summary>
    [GlobalClass]
    public partial class DayTuning : Resource
    {
        // Clock
        [ExportGroup("Clock")]
        [Export] public float StartHour { get; set; } = 6.0f;
        [Export] public float GoldenHourStart { get; set; } = 18.0f;
        [Export] public float SunsetHour { get; set; } = 19.0f;
        [Export] public float DragonHour { get; set; } = 19.5f;
        [Export] public float SecondsPerHour { get; set; } = 71.1f;

        // Activities
        [ExportGroup("Activities")]
        [Export] public float DigSeconds { get; set; } = 2.5f;
        [Export] public float DigHours { get; set; } = 0.25f;
        [Export] public float CookSeconds { get; set; } = 8.0f;
        [Export] public float CookHours { get; set; } = 1.0f;
        [Export] public float CookDeadlineHour { get; set; } = 18.75f;
        [Export] public float WaitTimeScale { get; set; } = 10.0f;

        // Movement
        [ExportGroup("Movement")]
        [Export] public float WalkSpeed { get; set; } = 6.0f;
        [Export] public float SpringMoveSpeed { get; set; } = 12.0f;
        [Export] public float CrawlSpeed { get; set; } = 1.6f;
        [Export] public float Gravity { get; set; } = 24.0f;
        [Export] public float AutoHopHeight { get; set; } = 0.35f;

        [Export] public float[] BounceHeights { get; set; } = { 0.0f, 2.4f, 5.0f, 6.5f, 0.0f };
        [Export] public int CrawlLevel { get; set; } = 4;
        // A gathered mushroom regrows after this many seconds.
        [Export] public float MushroomRespawnSeconds { get; set; } = 20.0f;

        /// <summary>
        /// Ratio of clock seconds to real seconds for cooking, CookHours times SecondsPerHour over
        /// CookSeconds; with the defaults, 1.0 × 71.1 / 8.0 = 8.8875. A CookSeconds of zero divides
        /// a float by zero and gives infinity or NaN, not an exception.
        /// </summary>
        public float CookTimeScale => CookHours * SecondsPerHour / CookSeconds;
        /// <summary>
        /// Same ratio for digging; with the defaults, 0.25 × 71.1 / 2.5 = 7.11.
        /// </summary>
        public float DigTimeScale => DigHours * SecondsPerHour / DigSeconds;

        /// <summary>
        /// Builds a fresh instance on each access, so edits to one result don't carry over to the
        /// next.
        /// </summary>
        public static DayTuning Default => new();
    }
}
