/*
 * Builds and runs one game day on a Godot scene root. _Ready adds the loading screen, sky and
 * effects, then starts an async staged build that constructs the level, clock, pig, camera,
 * post-processing, grass, HUD and ending director, wires their events, and may wait for
 * ingredients still being cooked. The clock stays paused and the pig disabled until the build sets
 * Started, and _Process does nothing before then. Handlers for digs, finds, cooking, the lookout,
 * golden hour, sunset and night update GameState and the HUD. The shared _ending flag lets only
 * one ending, gift or dragon, begin.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game
{
    public partial class GameRoot : Node3D
    {
        /// <summary>
        /// Built once and reused by every _Process call for the post shader and the global shader
        /// parameter.
        /// </summary>
        private static readonly StringName WarmthParam = "warmth";
        private static readonly StringName PigPositionParam = "pig_position";

        /// <summary>
        /// Tuning is shared by reference with the clock and the pig when they are created.
        /// </summary>
        public DayTuning Tuning { get; } = DayTuning.Default;
        /// <summary>
        /// Clock, Pig, Camera, Hud, Cine, Endings and Level stay null until BuildDay reaches their
        /// stage. Sky and Fx exist from _Ready. _Process reads any of them only once Started is
        /// true.
        /// </summary>
        public DayClock Clock { get; private set; }
        public PigController Pig { get; private set; }
        public HdCamera Camera { get; private set; }
        public Hud Hud { get; private set; }
        public SkyController Sky { get; private set; }
        public Fx Fx { get; private set; }
        public EndingDirector Endings { get; private set; }
        public CinematicPlayer Cine { get; private set; }
        /// <summary>
        /// Null until golden hour first starts and SpawnFriend creates it, so every use checks it
        /// first.
        /// </summary>
        public FriendPig Friend { get; private set; }
        /// <summary>
        /// Assigned only once the build has finished, so during loading it does not refer to this
        /// root.
        /// </summary>
        public static GameRoot Current { get; private set; }
        public LevelRefs Level { get; private set; }

        /// <summary>
        /// Created in BuildDay. _Process writes the sky's warmth into it each frame.
        /// </summary>
        private ShaderMaterial _post;
        public bool PigAtHome => _pigAtHome;
        /// <summary>
        /// Kept current by the HomeZone.Changed callback set in BuildDay.
        /// </summary>
        private bool _pigAtHome;
        public bool PigOnSummit
        {
            // True when the pig is above the plateau height minus 4 and its horizontal distance
            // from the mountain centre is within the plateau radius plus the warp at its azimuth.
            // For example, with a radius of 20 and a warp of 2, a distance of 21 counts. Center.Y
            // pairs with world Z.
            get { var p = Pig.GlobalPosition; var c = MountainDesign.Center; return p.Y > MountainDesign.PlateauHeight - 4f && new Vector2(p.X - c.X, p.Z - c.Y).Length() < MountainDesign.PlateauRadius + MountainDesign.Warp(MountainDesign.Azimuth(p.X, p.Z)); }
        }
        public bool PigInForest
        {
            // The forest is anywhere the massif height at the pig's XZ is below 0.1, meaning off
            // the mountain, with Z under 114.
            get { var p = Pig.GlobalPosition; return MountainDesign.MassifHeight(p.X, p.Z) < 0.1f && p.Z < 114f; }
        }
        /// <summary>
        /// Makes the lookout pause run only once per day.
        /// </summary>
        private bool _lookoutDone;
        /// <summary>
        /// Set by whichever ending starts first, night or gift. It blocks the other ending, the
        /// retry key, and further golden hour or sunset handling.
        /// </summary>
        private bool _ending;
        private bool _sunsetHandled;
        public bool Started { get; private set; }
        private DevHooks _dev;
        private LoadingScreen _loading;
        /// <summary>
        /// One query object is reused by every UpdateXray call. Mask 25 selects layers 1, 4 and 5
        /// (1 + 8 + 16).
        /// </summary>
        private readonly PhysicsRayQueryParameters3D _xrayQuery = new()
        {
            CollisionMask = 25u,
        };

        public override void _Ready()
        {
            Music.Ensure(this);
            var state = GameState.Instance;
            // Called before anything reads the state's run seed or food plan in the build.
            state.BeginDay();

            // Added first so it is on screen while the build stages run.
            _loading = new LoadingScreen { Name = "Loading" };
            AddChild(_loading);

            Sky = new SkyController { Name = "Sky" };
            AddChild(Sky);

            Fx = new Fx { Name = "Fx" };
            AddChild(Fx);

            // The task is discarded. BuildDaySafely catches its exceptions itself, so a failure is
            // logged and shown instead of being lost.
            _ = BuildDaySafely(state);
        }

        /// <summary>Runs the staged build and shows a readable message if anything throws.</summary>
        private async Task BuildDaySafely(GameState state)
        {
            try { await BuildDay(state); }
            catch (Exception e)
            {
                GD.PushError($"[load] the world build failed: {e}");
                // _loading is null once the build has called Finish, so a failure after that point
                // is only logged.
                _loading?.ShowError("Something went wrong while getting the day ready:\n"
                    + $"{e.GetType().Name}: {e.Message}\n"
                    + $"(details in the log: {ProjectSettings.GlobalizePath("user://logs/godot.log")})");
            }
        }

        private async Task BuildDay(GameState state)
        {
            var timer = Stopwatch.StartNew();
            long stageStart = 0;
            string stageName = "start";
            float worldShare = 1f;
            // Logs how long the stage that just ended took, under that stage's name, then shows
            // the next label and bar value. It waits two process frames so the loading screen can
            // update before the next heavy step.
            async Task Stage(string next, float progress)
            {
                // The first call reports the time spent before any stage under the name "start".
                GD.Print($"[load] {stageName}: {timer.ElapsedMilliseconds - stageStart} ms");
                stageName = next;
                stageStart = timer.ElapsedMilliseconds;
                _loading?.Set(next, progress * worldShare);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            // While ingredients are still being cooked, the world only fills 35% of the bar.
            var food = state.FoodAssets;
            // worldShare is set once, before any stage runs. A single unsettled item with no
            // model path makes it 0.35, and the ingredient wait later fills the bar from there up
            // to 0.97, after which the last stage shows unscaled.
            worldShare = food.Items.Any(i => !i.Settled && i.ModelPath == null) ? 0.35f : 1f;
            // The stages fill refs, which is published as Level only after every stage has run.
            var refs = new LevelRefs();
            foreach (var (name, progress) in LevelBuilder.Stages(this, state.RunSeed, refs))
                await Stage(name, progress);
            Level = refs;

            await Stage("Waking the pig", 0.74f);
            // The clock starts paused and the pig disabled, so neither advances before the build
            // is done. Both are released together near the end of BuildDay.
            Clock = new DayClock { Name = "Clock", Tuning = Tuning, Paused = true };
            AddChild(Clock);
            Pig = new PigController { Name = "Pig", Tuning = Tuning, ProcessMode = ProcessModeEnum.Disabled };
            AddChild(Pig);
            Pig.GlobalPosition = LevelLayout.PigStart;
            // The clock reads the pig's ClockScale through this callback, so the pig sets how fast
            // the day runs.
            Clock.ScaleProvider = () => Pig.ClockScale;

            await Stage("Warming up the springs", 0.76f);
            // First-use costs (shader pipelines, model boots) are paid here, out of sight.
            WarmUpSpawnables();

            Camera = new HdCamera { Name = "Camera", Target = Pig };
            AddChild(Camera);
            Camera.MakeCurrent();

            // Post-process tilt-shift on top
            var postLayer = new CanvasLayer { Layer = 1, Name = "PostFx" };
            // The BackBufferCopy is added before the rect, so the viewport is copied into the back
            // buffer before the full-screen shader rect draws. Layer 1 keeps this above the
            // default canvas, and the Ignore filter keeps the rect from swallowing mouse input.
            _post = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tilt_shift.gdshader") };
            postLayer.AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
            var rect = new ColorRect { Material = _post, MouseFilter = Control.MouseFilterEnum.Ignore };
            rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            postLayer.AddChild(rect);
            AddChild(postLayer);

            await Stage("Growing the grass", 0.87f);
            AddChild(new Life { Name = "Life" });
            // Grass is skipped when "--gfx-nograss" is among the user arguments passed after "--"
            // on the command line.
            if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--gfx-nograss") < 0)
                AddChild(new GrassField { Name = "GrassField" });

            Hud = new Hud { Name = "Hud" };
            AddChild(Hud);
            Cine = new CinematicPlayer { Name = "Cinematics" };
            AddChild(Cine);
            Endings = new EndingDirector { Name = "Endings", Game = this };
            AddChild(Endings);

            Pig.Toast += t => Hud.Toast(t, 3.2f);
            Pig.Dug += OnDug;
            // Only ingredient and truffle scents within the minimap's mark distance are marked;
            // other sniff kinds are ignored.
            Pig.Sniffed += (target, distance) =>
            {
                if ((target.Kind == SniffKind.Ingredient || target.Kind == SniffKind.Truffle) && distance <= Minimap.MarkScentDistance)
                    Hud.Minimap.MarkScent(target);
            };

            // These callbacks are assigned rather than added, so each replaces any earlier handler
            // on that zone.
            Level.HomeZone.Changed = (pig, inside) => _pigAtHome = inside;
            Level.Lookout.Changed = (pig, inside) => { if (inside) OnLookout(); };

            Clock.GoldenHourStarted += OnGoldenHour;
            Clock.SunsetReached += OnSunset;
            Clock.NightFell += OnNight;

            // Waits up to ten minutes for ingredients that are still being cooked.
            if (food.Pending)
            {
                GD.Print($"[load] waiting for Rosie's ingredients ({food.Activity})");
                var waitStart = timer.ElapsedMilliseconds;
                while (food.Pending && timer.ElapsedMilliseconds - waitStart < 600_000)
                {
                    // The bar runs from worldShare up to 0.97 as food.Progress goes from 0 to 1.
                    // With worldShare 0.35 and progress 0.5, it shows 0.35 + 0.62 × 0.5 = 0.66.
                    // After the ten-minute limit the build continues with whatever statuses the
                    // items have.
                    _loading?.Set(food.Activity, worldShare + (0.97f - worldShare) * food.Progress);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                GD.Print($"[load] ingredients: {timer.ElapsedMilliseconds - waitStart} ms "
                    + $"({string.Join(", ", food.Items.Select(i => $"{i.Name}: {i.Status}"))})");
                // From here on, stage values are shown unscaled, so the last stage displays 0.95.
                worldShare = 1f;
            }

            // Current and Started are set before the clock unpauses and the pig is enabled, so
            // _Process starts working in the same frame that play begins.
            Current = this;
            Started = true;
            Clock.Paused = false;
            Pig.ProcessMode = ProcessModeEnum.Inherit;
            _dev = DevHooks.FromArgs(this);

            // Graphics toggles for A/B comparison
            ApplyGraphicsOptions(rect);

            // This Stage call logs the grass stage's time, including any ingredient wait. This
            // stage's own time is covered only by the total.
            await Stage("Here we go", 0.95f);
            GD.Print($"[load] total {timer.ElapsedMilliseconds} ms");
            // Cleared after Finish so nothing touches the loading screen again, including the
            // error path in BuildDaySafely.
            _loading?.Finish();
            _loading = null;

            var plan = state.Food;
            Hud.Toast($"Rosie wishes for {plan.Dish}!", 4.5f);
            Hud.Toast($"Sniff out the {string.Join(", ", plan.Ingredients.Select(i => i.Name.ToLowerInvariant()))} "
                      + "in the forest and the truffle on the summit.", 5f);
            Hud.Toast("Cook it at home and give it at golden hour (18:00-19:00). Night brings the dragon!", 5f);
        }

        public override void _Process(double delta)
        {
            // Every field read below is unset until the build finishes.
            if (!Started) return;
            Sky.Apply(Clock.Hour);
            // The sky's warmth is applied to the tilt-shift shader at 60% strength.
            _post.SetShaderParameter(WarmthParam, Sky.Warmth * 0.6f);
            UpdateCameraOrbit();
            UpdateXray();
            // Publishes the pig's position as a global shader parameter so any shader can read it
            // each frame.
            RenderingServer.GlobalShaderParameterSet(PigPositionParam, Pig.GlobalPosition);
            LevelDressing.UpdateLife(Clock.Hour);
            Hud.Refresh(this);
            _dev?.Tick((float)delta);
            // The retry key reloads the whole scene, but only while no ending has begun.
            if (!_ending && Input.IsActionJustPressed("retry"))
            {
                GetTree().ReloadCurrentScene();
                return;
            }

            var state = GameState.Instance;
            // The gift moment is captured once, when the friend has arrived, it is golden hour,
            // the pig carries the truffle or the dish, and it is within 7 units of the friend. The
            // HasDish flag tells the capture which gift it is.
            if (!_ending && Friend != null && Friend.Arrived && Clock.IsGoldenHour
                && (state.HasTruffle || state.HasDish)
                && Pig.GlobalPosition.DistanceTo(Friend.GlobalPosition) < 7f
                && !Endings.GiftMomentCaptured)
                Endings.CaptureGiftMoment(state.HasDish);
        }

        /// <summary>
        /// Each flag is checked on its own. If both tonemapper flags are given, AgX wins because it
        /// is applied after Reinhard.
        /// </summary>
        private void ApplyGraphicsOptions(ColorRect post)
        {
            var args = OS.GetCmdlineUserArgs();
            bool Has(string a) => Array.IndexOf(args, a) >= 0;
            if (Has("--gfx-noshadow")) Sky.Sun.ShadowEnabled = false;
            if (Has("--gfx-nohud")) Hud.Visible = false;
            if (Has("--gfx-nopost")) post.Visible = false;
            if (Has("--gfx-noglow")) Sky.WorldEnv.Environment.GlowEnabled = false;
            if (Has("--gfx-nomsaa")) GetViewport().Msaa3D = Viewport.Msaa.Disabled;
            if (Has("--gfx-half")) GetViewport().Scaling3DScale = 0.5f;
            if (Has("--gfx-nosun")) Sky.Sun.Visible = false;
            if (Has("--gfx-reinhard")) Sky.WorldEnv.Environment.TonemapMode = Godot.Environment.ToneMapper.Reinhardt;
            if (Has("--gfx-agx")) Sky.WorldEnv.Environment.TonemapMode = Godot.Environment.ToneMapper.Agx;
            if (Has("--gfx-dim")) Sky.EnergyScale = 0.7f;
            if (Has("--gfx-nofog")) Sky.WorldEnv.Environment.FogEnabled = false;
            if (Has("--gfx-noadjust")) Sky.WorldEnv.Environment.AdjustmentEnabled = false;
            if (Has("--gfx-colorambient"))
            {
                Sky.WorldEnv.Environment.AmbientLightSource = Godot.Environment.AmbientSource.Color;
                Sky.WorldEnv.Environment.AmbientLightEnergy = 0.5f;
            }
        }

        public void OnTruffleFound()
        {
            var state = GameState.Instance;
            // Only sets HasTruffle. Cooking later clears it in favour of HasDish.
            state.HasTruffle = true;
            Pig.SetCarry("truffle");
            Fx.Sparkles(Pig.GlobalPosition + Vector3.Up, new Color(1f, 0.9f, 0.4f), 24);
            Hud.Celebrate("TRUFFLE!", null);
            Hud.Toast(state.AllIngredients
                ? $"You found the TRUFFLE! Hurry home to cook the {state.Food.Dish}."
                : "You found the TRUFFLE! Don't forget the forest ingredients.", 4f);
        }

        public void OnIngredientFound(IngredientSpot spot)
        {
            var state = GameState.Instance;
            int i = spot.Index;
            // spot.Index selects both the found flag and the food asset, so spots and
            // FoodAssets.Items must share their order.
            state.IngredientFound[i] = true;
            var asset = state.FoodAssets.Items[i];

            // Pops up out of the earth with a wobbly hop, then drifts down over the pig into
            // whatever he's carrying it in.
            var model = state.FoodAssets.Instantiate(i);
            AddChild(model);
            Vector3 from = spot.GlobalPosition;
            model.GlobalPosition = from;
            model.Scale = Vector3.One * 0.2f;
            // The first step lasts 1.2 s, because the rise and grow (0.45 s) run in parallel with
            // one and a half turns of spin (1.2 s). After a 0.7 s pause, the flight lasts 0.45 s,
            // and then the model is freed, about 2.35 s in all.
            var t = model.CreateTween();
            t.TweenProperty(model, "global_position", from + Vector3.Up * 1.6f, 0.45f)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            t.Parallel().TweenProperty(model, "scale", Vector3.One * 1.25f, 0.45f)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            t.Parallel().TweenProperty(model, "rotation:y", Mathf.Tau * 1.5f, 1.2f);
            t.TweenInterval(0.7f);
            t.TweenMethod(Callable.From((float progress) =>
            {
                // The model can be freed before a tween step runs, so each step checks it first.
                if (!GodotObject.IsInstanceValid(model)) return;
                // The target is recomputed on every step, so the flight follows the pig as he
                // moves.
                var hands = Pig.GlobalPosition + Vector3.Up * (1.1f + Pig.Lift);
                // The model moves on a straight line from the pop-up point to the pig's hands,
                // plus a sine arc that peaks 1.2 units higher halfway, at progress = 0.5.
                model.GlobalPosition = (from + Vector3.Up * 1.6f).Lerp(hands, progress)
                                       + Vector3.Up * Mathf.Sin(progress * Mathf.Pi) * 1.2f;
                // The model shrinks from 1.25 to 0.15 during the flight.
                model.Scale = Vector3.One * Mathf.Lerp(1.25f, 0.15f, progress);
            }), 0f, 1f, 0.45f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            t.TweenCallback(Callable.From(model.QueueFree));
            Fx.Sparkles(from + Vector3.Up * 1.2f, new Color(1f, 0.85f, 0.4f), 22);
            Camera.Punch(0.6f);
            Hud.Celebrate(asset.Name, asset.Icon);
            // Three forest ingredients are expected. For example, a count of 1 leaves 2, and at 0
            // the message depends on whether the truffle is already carried.
            int missing = 3 - state.IngredientCount;
            Hud.Toast(
                missing > 0 ? $"{asset.Name}! {missing} more to find in the forest."
                : state.HasTruffle ? "All the ingredients! Hurry home and cook!"
                : "All three ingredients! Now the truffle on the summit.", 3.5f);
        }

        public void OnDishCooked()
        {
            var state = GameState.Instance;
            // Cooking replaces the carried truffle with the dish. Food item index 3 is the dish
            // model.
            state.HasDish = true;
            state.HasTruffle = false;
            Pig.SetCarry("dish", state.FoodAssets.Instantiate(3));
            Fx.Sparkles(Level.HomeZone.GlobalPosition, new Color(1f, 0.8f, 0.3f), 10);
            Hud.Celebrate(state.Food.Dish, state.FoodAssets.Dish.Icon);
            Hud.Toast($"{state.Food.Dish}, ready! Rest on the bench until golden hour.", 4f);
        }

        public void OnFriendArrived() => Hud.Toast($"{GameState.Instance.RecipientName} arrived! Bring the gift during golden hour.", 4f);

        /// <summary>
        /// Runs once per day and never after an ending starts. The clock is paused and the pig's
        /// input is disabled until the camera's sky look completes, then both are restored.
        /// </summary>
        private async void OnLookout()
        {
            if (_lookoutDone || _ending) return;
            _lookoutDone = true;
            Clock.Paused = true;
            Pig.InputEnabled = false;
            Hud.Toast("What a view from the summit!", 3f);
            await Camera.LookAtSky(1.6f, 0.8f);
            Pig.InputEnabled = true;
            Clock.Paused = false;
        }

        private void OnGoldenHour()
        {
            if (_ending) return;
            SpawnFriend();
            // With nothing to give, the dragon moment is captured as soon as golden hour begins.
            if (WillMissGoldenHour()) Endings.CaptureDragonMoment();
        }

        /// <summary>The gift needs the truffle or the dish carried (see the gift check in
        /// _PhysicsProcess), so carrying neither when golden hour starts misses it.</summary>
        private bool WillMissGoldenHour()
        {
            var state = GameState.Instance;
            return !state.HasTruffle && !state.HasDish;
        }

        private void OnSunset()
        {
            // Runs once. The friend walks back to the road start, and the dragon moment is
            // captured unless golden hour already captured it.
            if (_ending || _sunsetHandled) return;
            _sunsetHandled = true;
            string friendName = GameState.Instance.RecipientName;
            Hud.Toast($"The sun has set... {friendName} had to go home. Something big stirs in the mountains!", 5f);
            if (Friend != null)
            {
                Friend.WalkTo(LevelLayout.FriendRoadStart);
                Friend.Celebrating = false;
            }
            if (!Endings.DragonMomentCaptured) Endings.CaptureDragonMoment();
        }

        private async void OnNight()
        {
            if (_ending) return;
            // Claims the single ending before any await, so a gift or a second night call returns
            // early.
            _ending = true;
            GameState.Instance.Ending = EndingKind.Dragon;
            Pig.Freeze();
            Clock.Paused = true;
            Hud.Toast("ROOOOAR!", 3f);

            var dragon = AssetLibrary.Instantiate("dragon");
            AddChild(dragon);
            var pigPos = Pig.GlobalPosition;
            var target = pigPos + new Vector3(0, 2.5f, 0);
            // The dragon starts 26 units up and 45 units toward -Z from a point 2.5 above the pig.
            // LookAt aims its -Z axis at that point, and the half turn about local up makes its +Z
            // side face the pig instead.
            dragon.GlobalPosition = target + new Vector3(0, 26, -45);
            dragon.LookAt(target, Vector3.Up);
            dragon.RotateObjectLocal(Vector3.Up, Mathf.Pi);

            Camera.TweenTo("SkyBlend", 0.35f, 1.5f);
            Camera.Shake(1.2f);
            var tw = CreateTween();
            // A 3.2 s quadratic ease-in dive. The burst and the pig's disappearance wait until it
            // finishes.
            tw.TweenProperty(dragon, "global_position", target, 3.2f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            await ToSignal(tw, Tween.SignalName.Finished);
            Fx.Burst(target, new Color(1f, 0.4f, 0.2f), 40, 8f, 0.3f);
            Pig.Visible = false;
            Camera.Shake(1.5f);

            // Waits 1.5 s after the impact, then hides the HUD before the ending plays.
            await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);
            Hud.SetVisibleHud(false);
            await Endings.PlayDragonEnding();
        }

        public async void GiveGift()
        {
            if (_ending) return;
            // _ending blocks a second gift and the night ending. The outcome is Meal when the
            // dish is carried and Truffle when only the truffle is.
            _ending = true;
            var state = GameState.Instance;
            bool meal = state.HasDish;
            // Carrying the dish gives the Meal ending. Otherwise it is the Truffle ending.
            state.Ending = meal ? EndingKind.Meal : EndingKind.Truffle;
            Pig.Freeze();
            Clock.Paused = true;

            if (Friend != null)
            {
                Friend.Celebrating = true;
                Fx.Hearts(Friend.GlobalPosition + Vector3.Up * 1.2f);
            }
            Fx.Hearts(Pig.GlobalPosition + Vector3.Up * 1.2f);
            Pig.SetCarry(null);
            Hud.Toast(meal ? $"{state.RecipientName} loves the {state.Food.Dish}!" : $"{state.RecipientName} loves the truffle!", 3f);

            // Waits 1.2 s so the hearts and the toast show before the ending plays.
            await ToSignal(GetTree().CreateTimer(1.2), SceneTreeTimer.SignalName.Timeout);
            await Endings.PlayGiftEnding(meal);
        }

        private void SpawnFriend()
        {
            // Only one friend is ever spawned. Later golden hour calls return here.
            if (Friend != null) return;
            var state = GameState.Instance;
            Friend = new FriendPig { Name = "Friend", FriendName = state.RecipientName };
            AddChild(Friend);
            Friend.GlobalPosition = LevelLayout.FriendRoadStart;
            Friend.SetModel(AssetLibrary.Instantiate("friend"), false);
            Friend.WalkTo(LevelLayout.GiftSpot);
            Hud.Toast($"Golden hour! {state.RecipientName} is coming over.", 4f);
        }

        private void OnDug(Vector3 at)
        {
            GD.Print($"[dig] at {at}, truffle at {Level.Truffle.GlobalPosition}, ingredients at {string.Join(" ", Level.Ingredients.Select(i => i.GlobalPosition))}");
            // The burst and a dirt mound appear for every dig, whether or not something is found.
            Fx.Burst(at + Vector3.Up * 0.3f, new Color(0.5f, 0.34f, 0.2f), 26, 4f, 0.12f);
            // Dirt mound marking the dig spot
            var mound = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.7f, BottomRadius = 0.8f, Height = 0.04f, RadialSegments = 12, Rings = 1 },
                MaterialOverride = Placeholders.Mat(new Color(0.42f, 0.28f, 0.17f), 1f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            AddChild(mound);
            // The 0.04-tall cylinder is centred 0.03 above the dig point, so its bottom sits 0.01
            // above it.
            mound.GlobalPosition = at + Vector3.Up * 0.03f;

            // The truffle is checked first. Among ingredients, only the first spot whose TryFind
            // accepts the point is handled.
            if (Level.Truffle.TryFind(at)) { OnTruffleFound(); return; }
            var ingredient = Level.Ingredients.FirstOrDefault(i => i.TryFind(at));
            if (ingredient != null)
            {
                OnIngredientFound(ingredient);
                return;
            }

            // Nothing here
            Pig.Say("Just dirt...");
        }

        /// <summary>Spawns each first-use piece once, tiny and briefly, at the pig's start so
        /// its first real appearance doesn't stall a frame.</summary>
        private void WarmUpSpawnables()
        {
            // "friend" and "dragon" are only preloaded here. "spring" and "truffle" are also
            // instanced by the loop below.
            AssetLibrary.Preload(new[] { "spring", "truffle", "friend", "dragon" });
            var food = GameState.Instance.FoodAssets;
            // Food items without a slot yet can't be warmed up.
            for (int i = 0; i < 6; i++)
            {
                if (i < 4 && food.Items[i].Slot == null) continue;
                var n = i < 4 ? food.Instantiate(i) : AssetLibrary.Instantiate(i == 4 ? "spring" : "truffle");
                n.Scale = Vector3.One * 0.01f;
                AddChild(n);
                n.GlobalPosition = LevelLayout.PigStart + new Vector3(0, 0.3f, 0);
                GetTree().CreateTimer(0.3).Timeout += n.QueueFree;
            }
            // Fires the pop and dirt-kick effects once at the start point so they have been used
            // before real play.
            Fx.Pop("!+1 boing", LevelLayout.PigStart + new Vector3(0f, 0.5f, 0f), Colors.White, 0.02f, 0.8f);
            Fx.DirtKick(LevelLayout.PigStart + new Vector3(0f, 0.2f, 0f), Vector3.Up);
        }

        private void UpdateXray()
        {
            var camPos = Camera.GlobalPosition;
            // The ray runs from the camera to a point 0.8 plus Lift above the pig. Any hit on the
            // mask's layers turns the pig's x-ray view on, and no hit turns it off.
            var pigPos = Pig.GlobalPosition + Vector3.Up * (0.8f + Pig.Lift);
            _xrayQuery.From = camPos;
            _xrayQuery.To = pigPos;
            var hit = GetWorld3D().DirectSpaceState.IntersectRay(_xrayQuery);
            Pig.SetXray(hit.Count > 0);
        }

        /// <summary>Turns the camera toward the pig's azimuth around the mountain as he moves away from it.</summary>
        private void UpdateCameraOrbit()
        {
            Vector3 p = Pig.GlobalPosition;
            Vector2 c = MountainDesign.Center;
            float horiz = new Vector2(p.X - c.X, p.Z - c.Y).Length();
            float baseRadius = MountainDesign.RadiusAt(0f, MountainDesign.Azimuth(p.X, p.Z));
            // With edges reversed, t is 1 within baseRadius + 5 of the centre and 0 beyond
            // baseRadius + 35. For example, with baseRadius 60 and a distance of 80, x = (80 − 95)
            // / (65 − 95) = 0.5, which gives t = 0.5.
            float t = Mathf.SmoothStep(baseRadius + 35f, baseRadius + 5f, horiz);
            // Pig input follows the camera's yaw every frame, even when the orbit update is
            // skipped below.
            Pig.InputYaw = Camera.Yaw;
            // Within 24 units of the centre the azimuth is unstable, so TargetYaw keeps its last
            // value.
            if (horiz < 24f) return;
            float azimuth = MountainDesign.Azimuth(p.X, p.Z);
            // With t = 0.5 and an azimuth of 1 radian, the target yaw becomes 0.5 radians.
            Camera.TargetYaw = Mathf.LerpAngle(0f, azimuth, t);
        }
    }
}
