using Godot;

namespace RaltaFen.Game
{
    /// <summary>
    /// Base class for things the pig can interact with. The pig tracks the
    /// interactables whose sphere it's standing in.
    /// </summary>
    public abstract partial class Interactable : Area3D
    {
        public override void _Ready()
        {
            // Make the collision setup explicit: on no layer of our own (0), and
            // we watch for the pig (layer bit 1).
            CollisionLayer = 0u;
            CollisionMask = Layers.Pig;
            // Entering adds this interactable to the pig's nearby set and exiting removes it, so
            // the pig only ever holds interactables whose sphere it is inside.
            BodyEntered += b => { if (b is PigController p) p.AddNearby(this); };
            BodyExited += b => { if (b is PigController p) p.RemoveNearby(this); };
        }

        /// <summary>Verb prompt suitable for the HUD.</summary>
        public abstract string Prompt(PigController pig);

        /// <summary>What the pig does when it interacts.</summary>
        public abstract void Interact(PigController pig);

        /// <summary>Optional short informational line; none by default.</summary>
        public virtual string? Hint(PigController pig) => null;

        /// <summary>
        /// Reads GameRoot.Current on every access, so it reflects whichever root is current at call
        /// time.
        /// </summary>
        protected static GameRoot Game => GameRoot.Current;
        protected void AddSphereShape(float radius, Vector3 offset = default)
        {
            // The sphere is added as a child shape, so it must be called for the area to detect
            // anything.
            AddChild(new CollisionShape3D { Shape = new SphereShape3D { Radius = radius }, Position = offset });
        }
    }
}
