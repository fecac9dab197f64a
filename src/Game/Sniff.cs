// 「嗅找」目标注册表。
//
// 被动——发现蘑菇（18m）；主动——闻近处（30m）。
// 目标对象自行注册 / 注销。
namespace RaltaFen.Game
{
    /// <summary>
    /// Holds a static list of targets that add and remove themselves, and answers nearest-target
    /// queries split by mushroom or non-mushroom kind.
    /// </summary>
    public static class SniffSystem
    {
        public const float PassiveRange = 18f;
        public const float ActiveRange = 30f;

        private static readonly System.Collections.Generic.List<ISniffTarget> Targets = new System.Collections.Generic.List<ISniffTarget>();
        /// <summary>
        /// Skips duplicates, so each target appears at most once.
        /// </summary>
        public static void Register(ISniffTarget t) { if (!Targets.Contains(t)) Targets.Add(t); }
        public static void Unregister(ISniffTarget t) => Targets.Remove(t);

        public static ISniffTarget NearestMushroom(Godot.Vector3 from, float range = PassiveRange) => Nearest(from, range, true);
        public static ISniffTarget NearestScent(Godot.Vector3 from, float range = ActiveRange) => Nearest(from, range, false);

        private static ISniffTarget Nearest(Godot.Vector3 from, float range, bool mushroomsOnly)
        {
            ISniffTarget best = null;
            // Compares squared distances; a range of 18 starts the bar at 324. A target must be
            // strictly closer, so the result is null if none is in range.
            float bestDist = range * range;
            foreach (var t in Targets)
            {
                // Skips inactive targets. With mushroomsOnly set, only Mushroom kinds pass;
                // otherwise only non-Mushroom kinds pass.
                if (!t.SniffActive || (mushroomsOnly != (t.Kind == SniffKind.Mushroom))) continue;
                float d = t.SniffPosition.DistanceSquaredTo(from);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }
    }
}
