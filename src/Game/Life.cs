/*
 * Keeps ambient life around the pig every frame, using the game clock and the pig's position.
 * _Ready creates ten butterflies, five hidden birds and three particle emitters as children.
 * _Process then moves the emitters onto the pig and switches each one on by hour or forest band.
 * It also fires water splashes and hands off to the butterfly and bird updaters. Butterflies hover
 * around ground anchors that are picked again when the pig moves away. Birds cross the scene as a
 * timed V formation, driven by _flockIn and _flockT.
 */
using System.Collections.Generic;
using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game
{
    /// <summary>Moving life: papillons et merles loin devant le cochon (ouverture large),
    /// pollen et lucioles autour de lui, feuilles le long du chemin sylvestre. Le tout calé sur
    /// l'horloge : papillons et pollen le jour, lucioles la nuit.</summary>
    public partial class Life : Node3D
    {
        /// <summary>
        /// Each frame is skipped while GameRoot.Current is null, since every update reads the pig,
        /// clock, camera or effects from it.
        /// </summary>
        private static GameRoot Game => GameRoot.Current;

        private readonly List<Flyer> _butterflies = new();
        private readonly List<Flyer> _birds = new();
        /// <summary>
        /// Seconds left before the next flock launches; it counts down only while _flockT is
        /// negative.
        /// </summary>
        private float _flockIn = 6f;     // le premier vol n'attend pas deux minutes
        /// <summary>
        /// Flock progress from 0 to 1 along _flockFrom to _flockTo; -1 means no flock is flying.
        /// </summary>
        private float _flockT = -1f;
        private Vector3 _flockFrom, _flockTo;
        private CpuParticles3D _fireflies, _leaves, _pollen;
        /// <summary>
        /// A fixed seed gives the same phases, anchors and flock paths on every run, as long as the
        /// calls come in the same order.
        /// </summary>
        private readonly RandomNumberGenerator _rng = new() { Seed = 31 };
        private float _t;
        /// <summary>
        /// Splash cooldown in seconds; it starts at zero, so the first frame that qualifies
        /// splashes at once.
        /// </summary>
        private float _splashIn;

        private sealed class Flyer
        {
            public Node3D Node;
            public float Phase, Speed;
            public Vector3 Anchor;     // le papillon vole autour d'un point posé sur le sol
        }

        public override void _Ready()
        {
            for (int i = 0; i < 10; i++)
            {
                var fly = AssetLibrary.Instantiate("butterfly", i);
                fly.Scale = Vector3.One * 2.6f;
                AddChild(fly);
                LevelDressing.Animate(fly, LevelDressing.AnimKind.Wings);   // ça VOLE
                // The anchor starts a million units away, so the first daytime update finds it
                // more than 34 units from the pig and picks a real one.
                _butterflies.Add(new Flyer { Node = fly, Phase = _rng.RandfRange(0f, 10f),
                    Speed = _rng.RandfRange(0.6f, 1.1f), Anchor = new Vector3(1e6f, 0, 0) });
            }
            for (int i = 0; i < 5; i++)
            {
                var bird = AssetLibrary.Instantiate("bird", 100 + i);
                bird.Scale = Vector3.One * 1.7f;
                // Birds stay hidden until UpdateBirds launches a flock.
                bird.Visible = false;
                AddChild(bird);
                LevelDressing.Animate(bird, LevelDressing.AnimKind.Wings);
                _birds.Add(new Flyer { Node = bird, Phase = _rng.RandfRange(0f, 6f) });
            }

            // pollen le jour, lucioles la nuit (on bascule selon l'horloge)
            _fireflies = Particles("Fireflies", 40, 4.0f, new Vector3(14, 2.5f, 14),
                new Color(0.85f, 1f, 0.45f), 0.05f, glow: true, drift: new Vector3(0, 0.05f, 0));
            _pollen = Particles("Pollen", 26, 6f, new Vector3(12, 3, 12),
                new Color(1f, 1f, 0.9f, 0.7f), 0.03f, glow: false, drift: new Vector3(0.1f, 0.03f, 0.05f));
            _leaves = Leaves();
        }

        public override void _Process(double delta)
        {
            if (Game == null) return;
            float dt = (float)delta;
            _t += dt;
            Vector3 pig = Game.Pig.GlobalPosition;
            float hour = Game.Clock.Hour;
            // The day and night windows overlap and leave gaps. At hour 18.5 both are true, so
            // fireflies and pollen emit together. At 6.3 neither is true.
            bool day = hour > 6.5f && hour < 18.6f;
            bool night = hour > 18.4f || hour < 6.2f;
            // Pollen stops and falling leaves start inside this band: Z between -96 and 108,
            // height below 4.
            bool inForest = pig.Z < 108f && pig.Z > -96f && pig.Y < 4f;

            // The emitters use world coordinates, so moving them only moves where new particles
            // spawn; particles already emitted stay where they are.
            _fireflies.GlobalPosition = pig + Vector3.Up * 1.5f;
            _fireflies.Emitting = night;
            _pollen.GlobalPosition = pig + Vector3.Up * 2f;
            _pollen.Emitting = day && !inForest;
            _leaves.GlobalPosition = pig + Vector3.Up * 9f;
            _leaves.Emitting = inForest;

            // éclaboussures quand le cochon court près de l'eau
            _splashIn -= dt;
            // Only horizontal speed counts, so falling or jumping in place does not splash.
            Vector3 flatVel = new(Game.Pig.Velocity.X, 0f, Game.Pig.Velocity.Z);
            // With the 0.28 s cooldown, a running pig near water makes at most about three to four
            // bursts per second.
            if (_splashIn <= 0f && flatVel.Length() > 1f && Water.NearWater(pig.X, pig.Z, -0.2f))
            {
                _splashIn = 0.28f;
                Game.Fx.Burst(pig + Vector3.Up * 0.15f, new Color(0.85f, 0.95f, 1f, 0.9f), 6, 2.2f, 0.07f);
            }

            UpdateButterflies(dt, pig, day);
            UpdateBirds(dt, pig);
        }

        private void UpdateButterflies(float dt, Vector3 pig, bool day)
        {
            var field = Heightfield.Get();
            foreach (var f in _butterflies)
            {
                // At night butterflies are hidden and skipped, and their anchors are left
                // unchanged.
                f.Node.Visible = day;
                if (!day) continue;
                if (f.Anchor.DistanceTo(pig) > 34f)
                {
                    // Up to six random points in a 7 to 24 unit ring around the pig are tried.
                    // Points whose ground normal has Y below 0.8 (steep slopes) are rejected. If
                    // all six fail, the old anchor stays and the search repeats next frame.
                    for (int tries = 0; tries < 6; tries++)
                    {
                        float a = _rng.RandfRange(0f, Mathf.Tau);
                        float r = _rng.RandfRange(7f, 24f);
                        float x = pig.X + Mathf.Cos(a) * r, z = pig.Z + Mathf.Sin(a) * r;
                        if (field.NormalAt(x, z).Y < 0.8f) continue;
                        f.Anchor = new Vector3(x, field.Sample(x, z), z);
                        break;
                    }
                }
                // vol erratique : dérive lente + zigzag sur place, vers l'emplacement posé
                float tt = _t * f.Speed + f.Phase;
                // X swings up to ±3.0 (2.4 + 0.6), Z up to ±2.4, and height stays between 0.45 and
                // 1.35 above the anchor's ground point.
                var drift = new Vector3(Mathf.Sin(tt * 0.7f) * 2.4f + Mathf.Sin(tt * 1.9f) * 0.6f,
                    0.9f + Mathf.Sin(tt * 1.3f) * 0.45f, Mathf.Cos(tt * 0.53f) * 2.4f);
                Vector3 target = f.Anchor + drift;
                Vector3 move = target - f.Node.GlobalPosition;
                // Position is set directly, so move serves only to turn the model toward its
                // direction of travel. Below the 1e-5 squared threshold the previous heading is
                // kept.
                f.Node.GlobalPosition = target;     // suffisamment lent pour ne pas être saccadé
                if (move.LengthSquared() > 1e-5f)
                    f.Node.Rotation = new Vector3(0f, Mathf.Atan2(move.X, move.Z) + Mathf.Pi / 2f, 0f);
            }
        }

        /// Petit vol des merles : un V qui passe loin devant le cochon, jamais dessus.
        private void UpdateBirds(float dt, Vector3 pig)
        {
            if (_flockT < 0f)
            {
                _flockIn -= dt;
                if (_flockIn > 0f) return;
                var cam = Game.Camera;
                // fwd and right are perpendicular horizontal vectors built from the camera yaw.
                Vector3 fwd = new Vector3(Mathf.Cos(cam.Yaw), 0, -Mathf.Sin(cam.Yaw));
                Vector3 right = new Vector3(-Mathf.Sin(cam.Yaw), 0, -Mathf.Cos(cam.Yaw));
                float side = _rng.Randf() < 0.5f ? 1f : -1f;
                float height = pig.Y + _rng.RandfRange(9f, 15f);
                // The path runs 90 units along fwd and side picks its direction. Start and end are
                // each pushed 4 to 16 units along right, so it passes beside the pig, never over
                // it. The flock starts 9 to 15 units above the pig and climbs 3 more by the end.
                _flockFrom = pig - fwd * side * 45f + right * _rng.RandfRange(4f, 16f) + Vector3.Up * (height - pig.Y);
                _flockTo = pig + fwd * side * 45f + right * _rng.RandfRange(4f, 16f) + Vector3.Up * (height - pig.Y + 3f);
                _flockT = 0f;
                foreach (var b in _birds) b.Node.Visible = true;
            }
            // One pass always takes 9 seconds, whatever its length.
            _flockT += dt / 9f;
            Vector3 dir = (_flockTo - _flockFrom).Normalized();
            Vector3 lateral = new Vector3(-dir.Z, 0, dir.X);
            for (int i = 0; i < _birds.Count; i++)
            {
                var b = _birds[i];
                // un V derrière le chef (i=0), qui reste le milieu de la trajectoire
                int rank = (i + 1) / 2;
                Vector3 pos = -dir * rank * 1.6f + lateral * (i % 2 == 0 ? 1 : -1) * rank * 1.3f
                    + Vector3.Up * Mathf.Sin(_t * 3f + b.Phase) * 0.25f;
                b.Node.GlobalPosition = _flockFrom.Lerp(_flockTo, _flockT) + pos;
                b.Node.Rotation = new Vector3(0f, Mathf.Atan2(dir.X, dir.Z) - Mathf.Pi / 2f, 0f);
            }
            // The last frame can push _flockT a little past 1 before the birds are hidden. The
            // next pass then waits 16 to 32 seconds.
            if (_flockT >= 1f)
            {
                _flockT = -1f;
                _flockIn = _rng.RandfRange(16f, 32f);
                foreach (var b in _birds) b.Node.Visible = false;
            }
        }

        private CpuParticles3D Particles(string name, int amount, float life, Vector3 box,
            Color color, float size, bool glow, Vector3 drift)
        {
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = color,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha
            };
            // Glowing particles emit their own colour at 2.5 times energy on top of the unshaded
            // alpha colour.
            if (glow) { mat.EmissionEnabled = true; mat.Emission = color; mat.EmissionEnergyMultiplier = 2.5f; }
            // The scale grows from 0 to full over the first 20% of a particle's life and shrinks
            // over the last 20%, so particles appear and vanish smoothly.
            var curve = new Curve();
            curve.AddPoint(new Vector2(0f, 0f));
            curve.AddPoint(new Vector2(0.2f, 1f));
            curve.AddPoint(new Vector2(0.8f, 1f));
            curve.AddPoint(new Vector2(1f, 0f));
            // Gravity is used as a constant drift. A spread of 180 degrees lets initial velocity
            // point anywhere. The unit sphere scaled by size ±30% gives fireflies a diameter near
            // 0.05. Emitting starts off until _Process turns it on.
            var p = new CpuParticles3D
            {
                Name = name, Amount = amount, Lifetime = life, LocalCoords = false, Emitting = false,
                Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 6, Rings = 3, Material = mat },
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box, EmissionBoxExtents = box,
                Direction = Vector3.Up, Spread = 180f, Gravity = drift,
                InitialVelocityMin = 0.05f, InitialVelocityMax = 0.3f,
                ScaleAmountMin = size * 0.7f, ScaleAmountMax = size * 1.3f,
                ScaleAmountCurve = curve
            };
            AddChild(p);
            return p;
        }

        private CpuParticles3D Leaves()
        {
            // feuilles ocre/vert qui tombent le long du chemin sylvestre
            var mat = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Roughness = 0.9f
            };
            // A new Gradient has two points at offsets 0 and 1, and these calls recolour them from
            // orange to green. ColorInitialRamp then gives each leaf a starting colour between the
            // two, which shows only because the material uses vertex colour as albedo.
            var grad = new Gradient();
            grad.SetColor(0, new Color(0.95f, 0.6f, 0.2f, 1f));
            grad.SetColor(1, new Color(0.55f, 0.75f, 0.25f, 1f));
            // Leaves spawn in a 32 by 4 by 32 box centred 9 units above the pig. They sink under
            // -0.9 gravity with a slight sideways drift, and damping slows them as they fall.
            var p = new CpuParticles3D
            {
                Name = "Leaves", Amount = 34, Lifetime = 7.0, LocalCoords = false, Emitting = false,
                Mesh = new SphereMesh { Radius = 0.08f, Height = 0.03f, RadialSegments = 7, Rings = 2, Material = mat },
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(16, 2f, 16),
                Direction = Vector3.Down, Spread = 25f,
                Gravity = new Vector3(0.25f, -0.9f, 0.1f),
                InitialVelocityMin = 0.1f, InitialVelocityMax = 0.4f,
                DampingMin = 0.6f, DampingMax = 1.2f,
                AngularVelocityMin = -180f, AngularVelocityMax = 180f,
                AngleMin = 0f, AngleMax = 360f,
                ScaleAmountMin = 0.8f, ScaleAmountMax = 1.3f,
                ColorInitialRamp = grad
            };
            AddChild(p);
            return p;
        }
    }
}
