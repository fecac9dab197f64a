/*
 * Drives the player pig as a CharacterBody3D state machine. Each physics frame reads movement from
 * input or autopilot, runs the handler for the current PigState, handles interact and sniff
 * presses, then refreshes focus, pose, shadow and the terrain rescue. Springs eaten through a
 * lunge raise SpringLevel, which changes the rest state (Normal, Springy, Crawl), bounce height
 * and the rig. Mud clears them. Other code observes the pig through the Toast, SpringsChanged,
 * Sniffed, Dug and Landed events, and perks take it over through BeginBusy and EndBusy.
 */
using System;
using System.Linq;
using Godot;
using RaltaFen.Ai;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

/// <summary>Third-person piggy: walk, spring-bounce, crawl, dig, sniff. Main-thread only.</summary>
public partial class PigController : CharacterBody3D
{
    public DayTuning Tuning { get; set; } = DayTuning.Default;

    public PigState State { get; private set; } = PigState.Normal;
    public int SpringLevel { get; private set; }
    public bool InputEnabled { get; set; } = true;
    public Interactable? Focus { get; private set; }
    public float InputYaw { get; set; }
    public Vector3? Autopilot { get; set; }

    /// <summary>Scales phase clocks during Dig/Busy so the world keeps animating while you work.</summary>
    public float ClockScale => State switch
    {
        PigState.Dig => Tuning.DigTimeScale,
        PigState.Busy => _busyScale,
        _ => 1f,
    };

    /// <summary>
    /// Any spring blocks digging, as does being airborne or in any non-Normal state.
    /// </summary>
    public bool CanDig => State == PigState.Normal && SpringLevel == 0 && IsOnFloor();

    public bool CanLunge => State is PigState.Normal or PigState.Springy or PigState.Sniff;
    /// <summary>
    /// Runs from 0 at the start of a dig to 1 when the timer reaches zero; e.g. with DigSeconds 2
    /// and 0.5 s left it reads 0.75.
    /// </summary>
    public float DigProgress => State == PigState.Dig ? 1f - _digTimer / Tuning.DigSeconds : 0f;
    public float BusyProgress { get; set; } // 0..1, set by the owning perk
    public float Yaw => _yaw;

    public event Action<string>? Toast;
    public event Action? SpringsChanged;
    /// <summary>Fires when an active sniff picks up a scent, with its horizontal distance.</summary>
    public event Action<ISniffTarget, float>? Sniffed;
    public event Action<Vector3>? Dug;
    public event Action? Landed;
    public PigAnimator? Animator => _animator;
    public bool Crawling => State == PigState.Crawl;
    /// <summary>
    /// Height the body rides above the ground on its springs, one SegmentHeight per level; it is
    /// zero while crawling because the springs are splayed.
    /// </summary>
    public float Lift => Crawling ? 0f : SpringLevel * SpringRig.SegmentHeight;
    public float CrawlPhase => _crawlPhase;
    /// <summary>
    /// The state to fall back to after a lunge, sniff or busy spell: Crawl at or above CrawlLevel,
    /// Springy for any lower non-zero level, otherwise Normal.
    /// </summary>
    PigState RestState => SpringLevel >= Tuning.CrawlLevel ? PigState.Crawl
        : SpringLevel > 0 ? PigState.Springy : PigState.Normal;
    /// <summary>
    /// Yaw 0 faces -Z, so the nose sits 0.85 ahead along (-sin, 0, -cos) and 0.65 up (0.4 when
    /// crawling), plus the spring lift.
    /// </summary>
    public Vector3 Nose => GlobalPosition + new Vector3(-Mathf.Sin(_visualYaw), 0, -Mathf.Cos(_visualYaw)) * 0.85f
        + Vector3.Up * ((Crawling ? 0.4f : 0.65f) + Lift);

    Node3D _visual = null!, _body = null!, _carry = null!;
    SpringRig _springs = null!;
    MeshInstance3D _shadow = null!;
    RayCast3D _groundRay = null!;
    readonly System.Collections.Generic.List<Interactable> _nearby = [];
    AnimationPlayer? _anim;
    string? _walkAnim;
    ShaderMaterial? _silhouette;
    /// <summary>
    /// _busyScale is returned by ClockScale only while State is Busy.
    /// </summary>
    float _digTimer, _busyScale = 1f;
    Action<PigController, double>? _busyTick;
    Action<PigController>? _busyCancel;

    // Lunge
    SpringMushroom? _lungeTarget;
    Vector3 _lungeFrom;
    float _lungeT;
    /// <summary>
    /// The wind-up holds the pig still for WindupTime, then the leap itself takes LungeTime.
    /// </summary>
    float _lungeWindup;          // >0 = crouch wind-up before the leap
    const float LungeTime = 0.35f;
    const float WindupTime = 0.22f;

    PigAnimator? _animator;
    float _airVy;

    // Sniff
    float _sniffT, _sniffYaw;
    bool _sniffFound;
    float _sniffCooldown;

    // Passive glance: every few seconds the pig looks toward a nearby mushroom and puffs a
    // short scent stream, a cue for where to search.
    float _passiveIn = 2f;
    float _glanceT = 0f, _glanceYaw = 0f;

    /// <summary>
    /// _bounceBuffer is set to 0.2 s on a bounce press and counts down, so a press shortly before
    /// touching the floor still gives a big bounce.
    /// </summary>
    float _bounceBuffer, _yaw, _visualYaw, _time;
    string? _carrySlot;
    bool _xray;

    // Crawl flop loop phase
    float _crawlPhase;

    public override void _Ready()
    {
        CollisionLayer = Layers.Pig;
        UpdateMovementRules();
        FloorSnapLength = 0.35f;

        // A 0.5-radius sphere raised by its radius, so its bottom rests at the body's origin.
        AddChild(new CollisionShape3D { Shape = new SphereShape3D { Radius = 0.5f }, Position = new Vector3(0, 0.5f, 0) });

        _visual = new Node3D { Name = "Visual" };
        AddChild(_visual);
        _body = new Node3D { Name = "Body" };
        _visual.AddChild(_body);

        var model = AssetLibrary.Instantiate("pig");
        _body.AddChild(model);
        _anim = GlbLoader.FindAnimationPlayer(model);
        var feet = GlbLoader.FindFeet(model);
        // The first clip whose name isn't RESET is used as the walk cycle; this is null when the
        // model has no player or no other clip.
        _walkAnim = _anim?.GetAnimationList().FirstOrDefault(a => a != "RESET");

        _springs = new SpringRig
        {
            Name = "Springs",
            Body = _body,
            Sockets = SocketsFor(model),
            Skeleton = feet?.skel,
            FootBones = feet?.legs,
        };
        _visual.AddChild(_springs);

        _animator = new PigAnimator { Name = "Animator" };
        AddChild(_animator);
        _animator.Setup(this, _visual, _body, _anim, _walkAnim, feet);

        _carry = new Node3D { Name = "Carry", Position = new Vector3(0, 1.35f, 0) };
        _body.AddChild(_carry);

        _shadow = Placeholders.BlobShadow(0.55f);
        // TopLevel lets the shadow be placed in world space on the ground, independent of the
        // pig's transform.
        _shadow.TopLevel = true;
        AddChild(_shadow);

        _groundRay = new RayCast3D { TargetPosition = new Vector3(0, -60, 0), CollisionMask = Layers.World, Position = new Vector3(0, 0.3f, 0) };
        AddChild(_groundRay);

        // Without the shader file _silhouette stays null, and x-ray mode then changes nothing.
        if (ResourceLoader.Exists("res://shaders/silhouette.gdshader"))
            _silhouette = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/silhouette.gdshader") };
    }

    public void SetXray(bool on)
    {
        // An unchanged setting skips the recursive walk over the visual tree.
        if (_xray == on) return;
        _xray = on;
        ApplyOverlay(_visual);
    }

    void ApplyOverlay(Node node)
    {
        if (_silhouette == null) return;
        if (node is GeometryInstance3D gi) gi.MaterialOverlay = _xray ? _silhouette : null;
        // Recurses through every descendant, so nested meshes from the imported model also get or
        // lose the overlay.
        foreach (var c in node.GetChildren()) ApplyOverlay(c);
    }

    static Vector3[] SocketsFor(Node3D model)
    {
        // Only nodes named with the _model suffix get sockets measured from their bounds; any
        // other model uses the placeholder sockets.
        if (!model.Name.ToString().EndsWith("_model")) return Placeholders.LegSockets;
        var aabb = GlbLoader.LocalAabb(model);
        var c = aabb.GetCenter();
        // The four leg sockets sit at the corners of a rectangle around the AABB centre: e.g. a
        // size of 2 by 3 gives offsets 0.48 on X and 0.84 on Z.
        float tx = aabb.Size.X * 0.24f, tz = aabb.Size.Z * 0.28f;
        return [new Vector3(c.X - tx, 0, c.Z - tz), new Vector3(c.X + tx, 0, c.Z - tz),
                new Vector3(c.X - tx, 0, c.Z + tz), new Vector3(c.X + tx, 0, c.Z + tz)];
    }

    public void AddSpring()
    {
        // Frozen ignores springs, and once at CrawlLevel no further spring is added, so the (4/4)
        // message cannot repeat.
        if (State == PigState.Frozen || SpringLevel >= Tuning.CrawlLevel) return;
        // A perk's busy state is cancelled first, running its cancel callback, because RestState
        // below would otherwise replace Busy without it.
        if (State == PigState.Busy) CancelBusy();
        SpringLevel = Math.Min(SpringLevel + 1, Tuning.CrawlLevel);
        _springs.SetLevel(SpringLevel);
        _springs.Splayed = SpringLevel >= Tuning.CrawlLevel;
        // Re-applied to the rig so newly grown spring meshes pick up the x-ray overlay when it is
        // on.
        ApplyOverlay(_springs);
        State = RestState;
        if (State == PigState.Crawl) _animator!.OnTopple();
        UpdateMovementRules();
        Toast?.Invoke(SpringLevel switch
        {
            1 => "Boing! A spring sprouted: you bounce faster along the paths. (1/4)",
            2 => "Two springs: even bouncier! SPACE for a big bounce. (2/4)",
            3 => "Three springs... one more and you'll topple over! (3/4)",
            _ => "Too many springs! You topple over and crawl... find mud to wash them off. (4/4)",
        });
        SpringsChanged?.Invoke();
    }

    public void ClearSprings()
    {
        if (SpringLevel == 0 || State == PigState.Frozen) return;
        SpringLevel = 0;
        _springs.SetLevel(0);
        _springs.Splayed = false;
        // Busy, Dig, Sniff and Lunge are left alone; those states return to RestState themselves,
        // which now resolves to Normal.
        if (State is PigState.Springy or PigState.Crawl) State = PigState.Normal;
        UpdateMovementRules();
        Toast?.Invoke("Squelch! The mud washed your springs off.");
        SpringsChanged?.Invoke();
    }

    void UpdateMovementRules()
    {
        CollisionMask = 21u;
        FloorMaxAngle = Mathf.DegToRad(40f);
    }

    public void Freeze()
    {
        State = PigState.Frozen;
        Velocity = Vector3.Zero;
    }

    /// <summary>
    /// A null slot clears the carried model; otherwise the asset is instantiated under the slot
    /// name used as the key.
    /// </summary>
    public void SetCarry(string? slot) => SetCarry(slot, slot != null ? AssetLibrary.Instantiate(slot) : null);

    /// <summary>Mount a caller-built model under a stable key; repeating the current key frees
    /// the unused model.</summary>
    public void SetCarry(string key, Node3D? model)
    {
        // Same key as now: nothing is replaced, and a model that was never attached is freed so it
        // doesn't linger outside the tree.
        if (_carrySlot == key)
        {
            if (model != null && model.GetParent() == null) model.QueueFree();
            return;
        }
        _carrySlot = key;
        // Children are queued for freeing, so they stay until the end of the frame.
        foreach (var c in _carry.GetChildren()) c.QueueFree();
        if (model != null) _carry.AddChild(model);
    }

    public void Say(string message) => Toast?.Invoke(message);

    // ---- generic busy state ----

    /// <summary>Interact cancels. Cancel semantics belong to the perk that started the busy state.</summary>
    public void BeginBusy(float clockScale, Action<PigController, double> tick, Action<PigController>? onCancel = null)
    {
        // The perk's tick runs every physics frame with the raw delta until EndBusy or an interact
        // press ends it.
        State = PigState.Busy;
        _busyScale = clockScale;
        _busyTick = tick;
        _busyCancel = onCancel;
        BusyProgress = 0f;
        Velocity = Vector3.Zero;
    }

    public void EndBusy()
    {
        if (State != PigState.Busy) return;
        State = RestState;
        _busyTick = null;
        _busyCancel = null;
        BusyProgress = 0f;
    }

    void CancelBusy()
    {
        // The callback is read before EndBusy clears it, then invoked after the state has already
        // reverted.
        var onCancel = _busyCancel;
        EndBusy();
        onCancel?.Invoke(this);
    }

    // ---- dig ----

    public void StartDig()
    {
        if (!CanDig) return;
        // The timer counts down in TickDig; Dug fires with the position when it reaches zero.
        _digTimer = Tuning.DigSeconds;
        State = PigState.Dig;
        Velocity = Vector3.Zero;
    }

    // ---- lunge ----

    public void LungeTo(SpringMushroom target)
    {
        if (!CanLunge || !target.Active) return;
        _lungeTarget = target;
        _lungeFrom = GlobalPosition;
        _lungeT = 0;
        _lungeWindup = WindupTime;
        State = PigState.Lunge;
        // Face the mushroom
        var d = target.GlobalPosition - GlobalPosition;
        // Same yaw convention as movement: atan2 of the negated offset so yaw 0 faces -Z.
        _yaw = Mathf.Atan2(-d.X, -d.Z);
        _animator!.OnSpotMushroom();
    }

    /// <summary>
    /// Duplicates are ignored so one interactable is listed once however many times it reports
    /// entry.
    /// </summary>
    internal void AddNearby(Interactable i) { if (!_nearby.Contains(i)) _nearby.Add(i); }
    internal void RemoveNearby(Interactable i) => _nearby.Remove(i);

    public void Teleport(Vector3 pos)
    {
        GlobalPosition = pos;
        Velocity = Vector3.Zero;
    }

    // ---- update ----

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        // Animation clock
        _time += dt;

        Vector3 dir = ReadMove();
        // Resets to 0.2 on the frame bounce is pressed, otherwise decays; it goes negative freely,
        // and only a positive value counts.
        _bounceBuffer = InputEnabled && Input.IsActionJustPressed("bounce") ? 0.2f : _bounceBuffer - dt;
        // The cooldown can run negative; StartActiveSniff sets it back to 1.4 s.
        _sniffCooldown -= dt;

        switch (State)
        {
            case PigState.Normal: Walk(dir, Tuning.WalkSpeed, dt); break;
            case PigState.Springy: Bounce(dir, dt); break;
            case PigState.Crawl: Crawl(dir, dt); break;
            case PigState.Lunge: TickLunge(dt); break;
            case PigState.Sniff: TickSniff(dt); GravityOnly(dt); break;
            case PigState.Dig: TickDig(dt); GravityOnly(dt); break;
            case PigState.Busy: _busyTick?.Invoke(this, delta); GravityOnly(dt); break;
            default: GravityOnly(dt); break;
        }

        // Actions run after movement, so a dig or sniff started here takes effect from the next
        // frame.
        if (InputEnabled && State != PigState.Frozen) HandleActions();
        TickPassiveSniff(dt);

        UpdateFocus();
        UpdateVisual(dir, dt);
        UpdateShadow();

        // Heightfield terrain can slide the pig underground on slopes; snap back onto the
        // surface when that happens, and recall runaway pigs.
        var hf = Heightfield.Get();
        var p = GlobalPosition;
        // If the pig is more than 0.8 below the lowest height in its terrain cell it is lifted to
        // 0.3 above the cell's highest point, so it cannot land back underground.
        if (p.Y < hf.CellMin(p.X, p.Z) - 0.8f)
            Teleport(new Vector3(p.X, hf.CellMax(p.X, p.Z) + 0.3f, p.Z));
        // A fall below -40 returns the pig to the level start, one unit up.
        if (GlobalPosition.Y < -40f)
            Teleport(LevelLayout.PigStart + Vector3.Up);
    }

    Vector3 ReadMove()
    {
        if (State == PigState.Frozen) return Vector3.Zero;
        // Autopilot overrides input even when InputEnabled is false; only Frozen stops it.
        if (Autopilot is Vector3 ap) return ap;
        if (!InputEnabled) return Vector3.Zero;
        Vector2 input = Input.GetVector("move_left", "move_right", "move_up", "move_down");
        // Stick input is rotated about the up axis by InputYaw so it moves relative to that yaw
        // rather than world axes.
        return new Basis(Vector3.Up, InputYaw) * new Vector3(input.X, 0, input.Y);
    }

    void HandleActions()
    {
        // Interact has one meaning per press in priority order: cancel busy, use the focus, show
        // its hint, dig, then explain why digging is impossible.
        if (Input.IsActionJustPressed("interact"))
        {
            if (State == PigState.Busy) { CancelBusy(); return; }
            if (Focus?.Prompt(this) != null) Focus.Interact(this);
            else if (Focus?.Hint(this) is string hint) Toast?.Invoke(hint);
            else if (CanDig) StartDig();
            else if (State == PigState.Springy) Toast?.Invoke("Your springs keep your snout off the ground. Find mud!");
            else if (State == PigState.Crawl) Toast?.Invoke("Too wobbly to dig! Crawl to some mud (Q to sniff it out).");
        }

        if (Input.IsActionJustPressed("sniff") && _sniffCooldown <= 0f
            && State is PigState.Normal or PigState.Springy or PigState.Crawl)
            StartActiveSniff();
    }

    void Walk(Vector3 dir, float speed, float dt)
    {
        var v = Velocity;
        // In the air horizontal acceleration drops from 30 to 12 units per second squared.
        float accelFactor = IsOnFloor() ? 1f : 0.4f;
        v.X = Mathf.MoveToward(v.X, dir.X * speed, 30f * accelFactor * dt);
        v.Z = Mathf.MoveToward(v.Z, dir.Z * speed, 30f * accelFactor * dt);
        // A small constant downward speed on the floor keeps MoveAndSlide reporting floor contact
        // between frames.
        v.Y = IsOnFloor() ? -1f : v.Y - Tuning.Gravity * dt;
        Velocity = v;
        MoveAndSlide();
        CheckLanding();
    }

    void Bounce(Vector3 dir, float dt)
    {
        var v = Velocity;
        v.X = Mathf.MoveToward(v.X, dir.X * Tuning.SpringMoveSpeed, 40f * dt);
        v.Z = Mathf.MoveToward(v.Z, dir.Z * Tuning.SpringMoveSpeed, 40f * dt);

        if (IsOnFloor())
        {
            // A big bounce comes from a buffered press, a held bounce key, or autopilot; otherwise
            // the pig makes a small automatic hop.
            bool pressing = _bounceBuffer > 0 || (InputEnabled && Input.IsActionPressed("bounce")) || Autopilot != null;
            // Big bounces index BounceHeights by level, clamped to the array; auto hops grow 0.08
            // per spring above AutoHopHeight.
            float h = pressing ? Tuning.BounceHeights[Math.Clamp(SpringLevel, 0, Tuning.BounceHeights.Length - 1)] : Tuning.AutoHopHeight + 0.08f * SpringLevel;
            // Launch speed sqrt(2gh) reaches height h: e.g. gravity 20 and h 1.6 give 8. The 0.05
            // floor keeps the hop from being zero.
            v.Y = Mathf.Sqrt(2f * Tuning.Gravity * Mathf.Max(0.05f, h));
            // The buffer is spent on takeoff so one press gives one big bounce.
            _bounceBuffer = 0;
            _springs.Squash(pressing ? 0.45f : 0.75f);
            _animator!.OnTakeoff(pressing, SpringLevel, v.Y);
        }
        else
        {
            v.Y -= Tuning.Gravity * dt;
        }
        Velocity = v;
        MoveAndSlide();
        CheckLanding();
    }

    void Crawl(Vector3 dir, float dt)
    {
        // Belly-skid speed flop
        _crawlPhase += dt * Mathf.Tau * 1.3f * (dir.LengthSquared() > 0.05f ? 1 : 0);
        // Speed swings between 0.25 and 1.75 times CrawlSpeed over each cycle.
        float speed = Tuning.CrawlSpeed * (1f + 0.75f * Mathf.Sin(_crawlPhase));

        var v = Velocity;
        v.X = Mathf.MoveToward(v.X, dir.X * speed, 12f * dt);
        v.Z = Mathf.MoveToward(v.Z, dir.Z * speed, 12f * dt);
        v.Y = IsOnFloor() ? -1f : v.Y - Tuning.Gravity * dt;
        Velocity = v;
        MoveAndSlide();
        CheckLanding();
    }

    void GravityOnly(float dt)
    {
        var v = Velocity;
        // Horizontal speed bleeds off at 30 per second squared while gravity still applies.
        v.X = Mathf.MoveToward(v.X, 0, 30f * dt);
        v.Z = Mathf.MoveToward(v.Z, 0, 30f * dt);
        v.Y = IsOnFloor() ? -1f : v.Y - Tuning.Gravity * dt;
        Velocity = v;
        MoveAndSlide();
        CheckLanding();
    }

    bool _wasOnFloor = true;
    void CheckLanding()
    {
        // Must run after MoveAndSlide so IsOnFloor reflects this frame's move.
        bool onFloor = IsOnFloor();
        if (onFloor && !_wasOnFloor)
        {
            if (SpringLevel > 0) _springs.Squash(0.6f);
            _animator!.OnLanded(-_airVy, SpringLevel > 0);
            Landed?.Invoke();
        }
        _wasOnFloor = onFloor;
        // The last airborne vertical speed is kept, so on landing -_airVy is the positive impact
        // speed passed to the animator.
        if (!onFloor) _airVy = Velocity.Y;
    }

    void TickLunge(float dt)
    {
        // A freed or missing target ends the lunge by returning to the rest state.
        if (_lungeTarget == null || !GodotObject.IsInstanceValid(_lungeTarget)) { State = RestState; return; }

        if (_lungeWindup > 0f)
        {
            _lungeWindup -= dt;
            Velocity = Vector3.Zero;
            if (_lungeWindup > 0f) return;
            // The start point is re-read after the wind-up so the leap begins where the pig is.
            _lungeFrom = GlobalPosition;
            _animator!.OnLeap();
        }

        _lungeT += dt / LungeTime;
        // The target position is read every frame, so the arc follows a moving mushroom.
        var toPos = _lungeTarget.GlobalPosition;
        float t = Mathf.Min(_lungeT, 1f);
        var p = _lungeFrom.Lerp(toPos, t);
        // A sine hump adds up to 1.1 height at the midpoint, zero at both ends.
        p.Y += Mathf.Sin(t * Mathf.Pi) * 1.1f;
        GlobalPosition = p;
        Velocity = Vector3.Zero;

        if (_lungeT >= 1f)
        {
            State = RestState;
            // A spring is added only when Consume reports success; either way the target is
            // dropped.
            if (_lungeTarget.Consume())
            {
                AddSpring();
                _animator!.OnEat();
            }
            _lungeTarget = null;
        }
    }

    void StartActiveSniff()
    {
        // The cooldown starts whether or not a scent is found.
        _sniffCooldown = 1.4f;
        var scent = SniffSystem.NearestScent(GlobalPosition, SniffSystem.ActiveRange);
        _sniffFound = scent != null;
        if (scent != null)
            Sniffed?.Invoke(scent, new Vector2(scent.SniffPosition.X - GlobalPosition.X, scent.SniffPosition.Z - GlobalPosition.Z).Length());
        _sniffT = 0f;
        State = PigState.Sniff;
        // Horizontal motion stops at once while vertical speed is kept, so a sniff in the air
        // still falls.
        Velocity = new Vector3(0, Velocity.Y, 0);

        var fx = GameRoot.Current?.Fx;
        if (scent != null)
        {
            var d = scent.SniffPosition - GlobalPosition;
            _sniffYaw = Mathf.Atan2(-d.X, -d.Z);
            fx?.SniffBubble(this, "*sniff sniff*");
        }
        else
        {
            // With nothing found the pig keeps its current heading.
            _sniffYaw = _yaw;
            fx?.SniffBubble(this, "?");
        }
    }

    void TickSniff(float dt)
    {
        _sniffT += dt;
        // Three short streams toward the scent
        var fx = GameRoot.Current?.Fx;
        if (_sniffFound && fx != null)
        {
            foreach (float beat in new[] { 0.12f, 0.38f, 0.64f })
                if (_sniffT - dt < beat && _sniffT >= beat) fx.SniffStream(this, _sniffYaw, 7, 7f, 0.42f);
        }
        // The sniff lasts 0.9 s, after all three beats.
        if (_sniffT >= 0.9f) State = RestState;
    }

    // ---- passive sniffing ----

    void TickPassiveSniff(float dt)
    {
        _glanceT = Mathf.Max(0f, _glanceT - dt);
        _passiveIn -= dt;
        if (_passiveIn > 0f) return;
        // The next check is 2.5 to 3.5 s away; the timer is reset before the state test so a
        // skipped check still waits a full interval.
        _passiveIn = 2.5f + GD.Randf();
        if (State is not (PigState.Normal or PigState.Springy)) return;

        var target = SniffSystem.NearestMushroom(GlobalPosition, SniffSystem.PassiveRange);
        if (target == null) return;
        var to = target.SniffPosition - GlobalPosition;
        _glanceYaw = Mathf.Atan2(-to.X, -to.Z);
        // The glance lasts 0.6 s and UpdateVisual turns it into a sine ease in and out.
        _glanceT = 0.6f;
        GameRoot.Current?.Fx.SniffStream(this, _glanceYaw, 4, 4f, 0.26f);
    }

    // ---- dig ----

    void TickDig(float dt)
    {
        _digTimer -= dt;
        if (_digTimer > 0f) return;
        // Goes straight to Normal rather than RestState, since CanDig required zero springs to
        // start.
        State = PigState.Normal;
        Dug?.Invoke(GlobalPosition);
    }

    // ---- focus ----

    void UpdateFocus()
    {
        // Freed interactables are pruned first so nothing below touches a disposed node.
        _nearby.RemoveAll(i => !GodotObject.IsInstanceValid(i));
        // Focus is the nearest visible interactable that offers a prompt or a hint, or null.
        Focus = _nearby
            .Where(i => i.Visible && (i.Prompt(this) != null || i.Hint(this) != null))
            .OrderBy(i => i.GlobalPosition.DistanceSquaredTo(GlobalPosition))
            .FirstOrDefault();
    }

    // ---- visuals ----

    void UpdateVisual(Vector3 dir, float dt)
    {
        bool moving = dir.LengthSquared() > 0.05f && State is PigState.Normal or PigState.Springy or PigState.Crawl;
        if (moving)
        {
            float targetYaw = Mathf.Atan2(-dir.X, -dir.Z);
            float rate = Crawling ? 4f : 12f;
            // Exponential smoothing independent of frame rate; crawling turns at a third of the
            // walking rate.
            _yaw = Mathf.LerpAngle(_yaw, targetYaw, 1f - Mathf.Exp(-dt * rate));
        }
        if (State == PigState.Sniff) _yaw = Mathf.LerpAngle(_yaw, _sniffYaw, 1f - Mathf.Exp(-dt * 18f));

        _visualYaw = _yaw;

        // Glance: a brief head turn toward the scent
        _animator!.GlanceYaw = Mathf.Clamp(Mathf.Wrap(_glanceYaw - _yaw, -Mathf.Pi, Mathf.Pi), -0.7f, 0.7f);
        _animator.Glance = _glanceT > 0f ? Mathf.Sin(_glanceT / 0.6f * Mathf.Pi) : 0f;

        // Pose + overlays, routed through PigAnimator
        float sniffFace = 0f, sniffPitch = 0f, bob = 0f;
        switch (State)
        {
            case PigState.Sniff:
                // A successful sniff nods the snout down and up; a failed one wiggles it side to
                // side.
                if (_sniffFound) sniffPitch = -0.25f + Mathf.Sin(_sniffT / 0.26f * Mathf.Pi) * 0.22f;
                else sniffFace = Mathf.Sin(_sniffT * 30f) * 0.18f;
                break;
            case PigState.Busy:
                bob = Mathf.Abs(Mathf.Sin(_time * 5f)) * 0.04f;
                break;
        }
        _animator!.Update(dt, _visualYaw, new Vector3(sniffPitch, 0, sniffFace), bob, IsOnFloor());
    }

    // ---- shadow ----

    void UpdateShadow()
    {
        _groundRay.ForceRaycastUpdate();
        if (_groundRay.IsColliding())
        {
            var p = _groundRay.GetCollisionPoint();
            float h = GlobalPosition.Y - p.Y;
            _shadow.Visible = true;
            _shadow.GlobalPosition = p + new Vector3(0, 0.05f, 0);
            // The shadow shrinks 6% per unit of height, clamped to 0.35 to 1: e.g. 5 units up
            // gives 0.7.
            float s = Mathf.Clamp(1f - h * 0.06f, 0.35f, 1f);
            _shadow.Scale = new Vector3(s, 1f, s);
        }
        else _shadow.Visible = false;
    }
}
