using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game
{
    /// Constantes de mise en scène du niveau : départ du cochon, maison, pot, banc,
    /// place du cadeau devant la maison, départ de la route des amies, flaques de boue.
    public static class LevelLayout
    {
        /// <summary>
        /// Half of the level's width.
        /// </summary>
        public const float HalfWidth = 160f;

        /// <summary>
        /// North edge of the home zone, on Z.
        /// </summary>
        public const float HomeZoneNorthZ = 124f;

        public static readonly Vector3 PigStart = new(0, 0, 146f);

        public static readonly Vector3 HousePos = new(-16f, 0, 157f);

        public static readonly Vector3 PotPos = new(7f, 0, 151f);

        public static readonly Vector3 BenchPos = new(19f, 0, 156f);

        public static readonly Vector3 GiftSpot = new(-4f, 0, 138f);

        /// Point de départ de la route des amies.
        public static readonly Vector3 FriendRoadStart = new(44f, 0, 140f);

        /// <summary>
        /// Number of active mud puddles.
        /// </summary>
        public const int ActiveMudCount = 4;

        public const int ForestMudCount = 2;

        /// <summary>
        /// Radius of each mud puddle.
        /// </summary>
        public const float MudRadius = 1.9f;

        /// <summary>
        /// Distance within which a truffle is found.
        /// </summary>
        public const float TruffleFindRadius = 2f;
    }
}
