/*
 * Groups references to level objects: single items stay null until assigned, while the three lists
 * start empty and are filled in place.
 */
using System.Collections.Generic;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game
{
    /// <summary>The GameRoot's references into level things (zones + interactables).</summary>
    public sealed class LevelRefs
    {
        public MountainDesign? Design { get; set; }
        public Heightfield? Heights { get; set; }
        public ZoneTrigger? HomeZone { get; set; }
        public ZoneTrigger? Lookout { get; set; }
        public TruffleSpot? Truffle { get; set; }
        /// <summary>
        /// Get-only, so callers add to and clear this same list instead of replacing it.
        /// </summary>
        public List<IngredientSpot> Ingredients { get; } = new();
        public List<MudPuddle> Mud { get; } = new();
        public List<SpringMushroom> Mushrooms { get; } = new();
    }
}
