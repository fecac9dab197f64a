using System;
using System.Linq;
using Godot;

namespace RaltaFen.Game;

// Drives the pig's feeling of life: a soft, springy squash & stretch over the model — it squashes on
// takeoff, stretches into a leap, bounces on landing; its ears flop back when it runs; its tail wags
// when it's pleased; the crawl wobbles; pitch/roll lean it into the direction it's steering. Applied
// once per frame over the model's gameplay transform. Every stretch falls back on the code if its clip
// is missing.
public partial class PigAnimator : Node
{
    PigController _pig = null;
    Node3D _visual = null;
    Node3D _body = null;                      // the inner body — squash pivots it at its feet
    AnimationPlayer _anim;                    // the model's own clip player (null on the stub)
    string _walk;                             // the clip the trot blends to when running
    const string IdlePose = "idle_pose";      // our own single-frame "stand" clip, built on first use
    bool _hasIdlePose;
    Skeleton3D _skeleton;                     // non-null once the real model is in
    int[] _feet = Array.Empty<int>();         // foot bones to sweep (footstep dust + walk clip measure)
    float[] _footRestY = Array.Empty<float>(); // each foot bone's rest height
    bool[] _footUp = Array.Empty<bool>();
    PigBoneLayer _bones;
    float _trotPhase, _trot;                  // the code trot, layered into the bones
    float _digPhase, _dig;                    // in-place digging for the Dig state
    float _nativeSpeed = 1.8f;                // the gait the walk clip plays at SpeedScale 1 (measured)

    Spring _squash = new(1);
    Spring _roll = new(), _pitch = new();     // steering lean (radians)
    Spring _earL = new(), _earR = new();      // ear droop (+ = back)
    Spring _headYaw = new(), _headPitch = new(), _headScale = new(1);
    float _flipT = -1, _windupT = -1, _leapT = -1, _happyT = -1;
    float _flipDuration;                      // the somersault's length, from the leap's hang time
    float _tailWagT;
    float _nextTailWag = 2, _nextEarTwitch = 1.5f;
    float _lookTimer, _lookTarget;            // idle head-glance waypoints (the spring chases them)
    float _sniffAirT = -1;                    // <0 none, else seconds into a sniff of the air
    readonly RandomNumberGenerator _rng = new();
    float _airTime;                           // hang time of this leap
    float _time, _lastYaw, _lastSpeed;
    float _idleTime;

    bool _walking;                            // running the trot clip rather than holding its rest pose
    float _lastSpeedBeforeStop, _skidCooldown;// skid dust on harsh stops
    float _huffIn;                            // next crawl huff

    // The pig's life is the model's own clips. Idle and Dig are held as a single frame (a one-off
    // "idle_pose" clip built from the walk), so nothing steps the skeleton while standing. Only while
    // walking do we play a clip, a trot whose speed is matched to the pig's, and where one is missing
    // the code's own bob and trot stand in.

    public float DebugRoll => _roll.X;
    public float DebugPitch => _pitch.X;
    public float DebugSquash => _squash.X;
    public float DebugAnimScale => _anim?.SpeedScale ?? 0;
    public float DebugHeadYaw => _headYaw.X;
    public bool DebugWalking => _walking;
    public float DebugNativeSpeed => _nativeSpeed;

    public float GlanceYaw { get; set; }   // world yaw of the camera direction
    public float Glance { get; set; }      // 0..1 — how far the head follows GlanceYaw; above a little, the head-turn spring is the snappier one

    static Fx Fx => GameRoot.Current?.Fx;
    static HdCamera Camera => GameRoot.Current?.Camera;

    public void Setup(PigController pig, Node3D visual, Node3D body, AnimationPlayer anim, string walk,
                      (Skeleton3D skeleton, int[] feet)? feet)
    {
        _pig = pig; _visual = visual; _body = body; _anim = anim; _walk = walk;
        if (feet is {} f)
        {
            _skeleton = f.skeleton;
            _feet = f.feet;
            _footRestY = _feet.Select(b => _skeleton.GetBoneGlobalRest(b).Origin.Y).ToArray();
            _footUp = new bool[_feet.Length];
            _bones = PigBoneLayer.Create(_skeleton);
            // Added as a child of the skeleton, so it processes after the skeleton's parents.
            if (_bones != null) _skeleton.AddChild(_bones);        // children after their parents: nested forward-kinematics
        }
        if (_anim != null && _walk != null) MeasureWalkClip();
    }

    // Hooks from PigController (squash/dust/airtime) and TongueController (leap/windup/eat).
    public void OnTakeoff(bool big, int springLevel, float upSpeed)
    {
        _squash.V += big ? 2.2f : 0.7f;
        _airTime = 0;
        // The flip lasts 85% of a ballistic hang time, 2·v/g, so the roll finishes before she
        // touches down. For example, v = 10 and g = 25 gives 0.8 × 0.85 = 0.68 s. Gravity is
        // floored at 1 so the division can't blow up. The flip only starts on big springs of level
        // 2 or more.
        if (big && springLevel >= 2) { _flipDuration = 2 * upSpeed / Mathf.Max(1, _pig.Tuning.Gravity) * 0.85f; _flipT = 0; }
    }
    public void OnLanded(float impactSpeed, bool springy)
    {
        float k = Mathf.Clamp(impactSpeed / 12, 0.1f, 1);
        // Min keeps a squash that is already deeper, so landing never un-squashes her. Velocity is
        // zeroed so she recovers from rest.
        _squash.X = Mathf.Min(_squash.X, 1 - 0.28f * k); _squash.V = 0;
        _earL.V += 6 * k; _earR.V += 6 * k;              // ears flip up on landing
        _flipT = -1;
        if (impactSpeed > 7.5f)
        {
            Fx?.DustRing(_pig.GlobalPosition);
            Camera?.Shake(0.25f + 0.25f * k);
            if (springy) Fx?.Pop("boing!", _pig.GlobalPosition + Vector3.Up * (1.6f + _pig.Lift), new Color(1, 0.85f, 0.3f, 1), 0.8f, 0.8f);
        }
        else if (impactSpeed > 6 && !springy) Fx?.Dust(_pig.GlobalPosition, 1.3f);
    }
    public void OnSpotMushroom()
    {
        _windupT = 0;
        Fx?.Pop("!", HeadTop() + Vector3.Up * 0.8f, new Color(1, 0.9f, 0.25f, 1), 1.2f, 0.3f);
        _earL.V -= 8; _earR.V -= 8;                      // perk
    }
    public void OnLeap() { _windupT = -1; _leapT = 0; _squash.V += 1.5f; }
    public void OnEat()
    {
        _leapT = -1;
        _squash.X = 0.78f; _squash.V = 0;
        _happyT = 0;
        Camera?.Punch(1f);
        Fx?.Pop("+1", HeadTop() + Vector3.Up * 0.5f, new Color(1, 0.55f, 0.75f, 1), 1.1f, 0.9f);
    }
    public void OnTopple()
    {
        _squash.X = 0.62f; _squash.V = 0;
        _earL.V += 10; _earR.V += 10;
        Fx?.DustRing(_pig.GlobalPosition);
        Fx?.Pop("plop!", HeadTop() + Vector3.Up * 0.6f, new Color(1, 0.6f, 0.4f, 1), 1.1f, 0.6f);
        Camera?.Shake(0.3f);
    }

    Vector3 HeadTop() => _pig.GlobalPosition + Vector3.Up * ((_pig.Crawling ? 0.8f : 1.15f) + _pig.Lift);

    /// <summary>Every frame: build the final model transform from the gameplay pose + life offsets.</summary>
    public void Update(float dt, float yaw, Vector3 gameplay, float gameplayBob, bool onFloor)
    {
        // dt is capped at 0.05 s so a frame hitch can't make the explicit spring integration
        // overshoot, or spike the turn rate and acceleration.
        dt = Mathf.Min(dt, 0.05f);
        _time += dt;

        PigState st = _pig.State;
        Vector3 vel = _pig.Velocity;
        float speed = new Vector2(vel.X, vel.Z).Length();
        bool moving = speed > 0.5f;
        // Mathf.Wrap keeps the yaw delta within ±π, so a heading that crosses the seam reads as a
        // small turn and not a near-full spin. For example, going from 3.1 to -3.1 rad is about
        // +0.08 rad, not -6.2.
        float turnRate = Mathf.Wrap(yaw - _lastYaw, -Mathf.Pi, Mathf.Pi) / dt;       // rad/s
        // Acceleration is only measured in the Normal state, so state changes that set the speed
        // directly don't read as skids or lean.
        float accel = st == PigState.Normal ? (speed - _lastSpeed) / dt : 0;         // m/s²
        _lastYaw = yaw;
        _lastSpeed = speed;

        // ---- the clips: the walk plays at a SpeedScale that tracks her speed ----------------
        // Idle / Dig hold a single frame. Every phase still advances here, so the springs below and
        // the bone layer keep their rhythm; and if a clip is missing, the code trot rides the bob.
        bool crawling = st == PigState.Crawl;
        UpdateWalkCycle(dt, speed, moving && (st == PigState.Normal || crawling) && onFloor);
        if (crawling && moving && (_huffIn -= dt) <= 0)
        {
            _huffIn = _rng.RandfRange(1.1f, 1.8f);
            Fx?.Puff(_pig.Nose + Vector3.Up * 0.15f, new Color(1, 1, 1, 0.7f));       // a little huff of breath while she drags herself forward
        }
        UpdateFootsteps(st == PigState.Normal && onFloor && moving);

        // skid dust: harsh straight-line stops on the ground
        if (st == PigState.Normal && onFloor && accel < -25 && _lastSpeedBeforeStop > 4 && _skidCooldown <= 0)
        { Fx?.Dust(_pig.GlobalPosition + Forward(yaw) * 0.5f, 1.4f); _skidCooldown = 0.6f; }
        _skidCooldown -= dt;
        // This remembers a slowly decaying peak speed, so a hard stop is recognised as a skid only
        // if she was recently going faster than 4. It resets once she is nearly still.
        _lastSpeedBeforeStop = speed > 0.5f ? Mathf.Max(_lastSpeedBeforeStop * 0.98f, speed) : 0;

        // squash & stretch — the target the spring chases
        float target = 1f;
        if (!onFloor && st == PigState.Springy) target = 1f + Mathf.Clamp(vel.Y * 0.02f, -0.08f, 0.16f);
        if (_windupT >= 0) target = 0.84f;
        if (_leapT >= 0) target = 1.12f;
        if (st == PigState.Normal && moving && onFloor) target = 1f - 0.035f * TrotPulse();    // a little breathing, in time with the stride
        if (IdleNow(st, moving, onFloor)) target = 1f + Mathf.Sin(_time * 2.4f) * 0.012f;      // + a breath
        if (st == PigState.Dig) target = 1f - 0.03f * Mathf.Abs(Mathf.Sin(_digPhase));
        if (crawling) target = 0.72f + 0.05f * Mathf.Sin(_pig.CrawlPhase * 2) * (moving ? 1 : 0.3f);   // squashes heavily down
        _squash.Step(target, 260f, 24f, dt);
        // Conserve volume like rubber: squash down ⇒ spread sideways (and vice versa).
        float sy = Mathf.Clamp(_squash.X, 0.6f, 1.22f);
        _squash.X = sy;
        // Volume is kept by scaling the sides by 1/√y. At y = 0.64 the sides become 1.25, so x·y·z
        // stays at 1.
        float sxz = 1 / Mathf.Sqrt(sy);
        _body.Scale = new Vector3(sxz, sy, sxz);

        // body lean into steering / flight
        float leanRoll = moving ? Mathf.Clamp(turnRate * 0.05f, -0.28f, 0.28f) : 0;
        float leanPitch = onFloor ? Mathf.Clamp(-accel * 0.012f, -0.22f, 0.22f) : 0;
        if (st == PigState.Springy && !onFloor) leanPitch = Mathf.Clamp(vel.Y * 0.015f, -0.12f, 0.12f);
        _roll.Step(leanRoll, 120f, 14f, dt);
        _pitch.Step(leanPitch, 140f, 12f, dt);

        // one-shot poses -> offsets (radians): pitch about X, roll about Z
        float pitchOffset = 0, rollOffset = 0;
        if (_windupT >= 0) { _windupT += dt; rollOffset = Mathf.Sin(_windupT * 38) * 0.12f; pitchOffset = -0.12f; }
        if (_leapT >= 0)
        {
            _leapT += dt;
            pitchOffset = Mathf.Lerp(0.25f, -0.25f, Mathf.Clamp(_leapT / 0.35f, 0, 1));   // nose up into the leap, level-ish on contact
        }
        if (st == PigState.Crawl)
        {
            rollOffset = Mathf.Sin(_pig.CrawlPhase) * (moving ? 0.17f : 0.04f);
            pitchOffset = -0.08f - Mathf.Max(0, Mathf.Sin(_pig.CrawlPhase)) * 0.06f;
        }
        if (_dig > 0) { pitchOffset += (-0.2f + 0.04f * Mathf.Sin(_digPhase * 2)) * _dig; rollOffset += 0.06f * Mathf.Sin(_digPhase) * _dig; }
        if (_happyT >= 0)
        {
            _happyT += dt;
            float hw = 1 - Mathf.Clamp(_happyT / 0.7f, 0, 1);
            rollOffset += Mathf.Sin(_happyT * 26) * 0.16f * hw;                          // a little joyful wobble
            // The wobble fades out by 0.7 s. The timer runs on to 0.9 s so the head bounce and
            // tail wag keyed on it can finish.
            if (_happyT > 0.9f) _happyT = -1;
        }
        // somersault: the nose goes down and around once, the model back upright when it ends.
        // The turn is timed by the leap's hang time, not a fixed animation length.
        float flip = 0;
        if (_flipT >= 0)
        {
            _flipT += dt;
            // The 0.2 s floor keeps a tiny or zero duration from dividing by zero or snapping the
            // flip through in one frame. SmoothStep eases the full turn in and out.
            float u = Mathf.Clamp(_flipT / Mathf.Max(0.2f, _flipDuration), 0, 1);
            flip = -Mathf.Tau * Mathf.SmoothStep(0, 1, u);
            if (u >= 1) _flipT = -1;
        }

        if (!onFloor) _airTime += dt;

        // hold the gameplay pose and add the life offsets on top, tilting about a pivot at the body's centre
        float pitchAngle = gameplay.X + _pitch.X + pitchOffset + flip;
        float rollAngle = gameplay.Z + _roll.X + rollOffset;
        Basis tilt = Basis.FromEuler(new Vector3(pitchAngle, yaw, rollAngle), EulerOrder.Yxz);
        Vector3 pivot = new Vector3(0, 0.45f + _pig.Lift, 0);
        float bob = gameplayBob + (st == PigState.Normal && moving && onFloor ? TrotPulse() * 0.05f : 0) - 0.04f * _dig;

        // The offset pivot - tilt * pivot turns the model about a point at the body's centre, not
        // its origin at the feet. Without it, pitch and roll would swing the body around the
        // ground point.
        _visual.Transform = new Transform3D(tilt, pivot - tilt * pivot + new Vector3(0, bob, 0));

        // ---- the bone layer: target curves (+1 = up/back) ----
        UpdateBones(dt, st, moving, onFloor, speed, turnRate);
    }

    static Vector3 Forward(float yaw) => new(-Mathf.Sin(yaw), 0, -Mathf.Cos(yaw));

    // Standing still on the floor with no windup or leap running: she breathes, blinks her ears,
    // wags her tail now and then and glances about.
    bool IdleNow(PigState state, bool moving, bool onFloor) =>
        state == PigState.Normal && !moving && onFloor && _windupT < 0 && _leapT < 0;

    /// <summary>The little 0..1 beat of her stride. The code trot's phase when it's running, the walk
    /// clip's position when she's walking one, otherwise a synthetic rate.</summary>
    float TrotPulse()
    {
        // Once the code trot is more than half blended in, its phase sets the beat, so the bob and
        // ears match the trot layered into the bones.
        if (_trot > 0.5f) return Mathf.Abs(Mathf.Sin(_trotPhase));
        if (_anim == null || _walk == null || !_walking) return Mathf.Abs(Mathf.Sin(_time * 14));
        float len = (float)_anim.CurrentAnimationLength;
        float u = len > 0 ? (float)_anim.CurrentAnimationPosition / len : 0;
        // Two dips per clip cycle match one per footfall.
        return Mathf.Abs(Mathf.Sin(u * Mathf.Tau * 2));                 // the clip's contact pair: two dips a stride
    }

    /// <summary>The clip layer, if the model has one: her walk clip plays while she's running, at a
    /// speed scale that tracks her speed, blended into and out of standing.</summary>
    void UpdateWalkCycle(float dt, float speed, bool walking)
    {
        if (_anim == null || _walk == null) return;
        if (walking)
        {
            if (!_walking || _anim.CurrentAnimation != _walk)
                _anim.Play(_walk, customBlend: 0.15);
            // Dividing by the measured native gait keeps the paws from sliding: at 1.8 m/s against
            // a 1.8 native speed the clip plays at 1×. The 0.5..2.6 clamp stops a slow start from
            // freezing the clip and a fast sprint from blurring it.
            _anim.SpeedScale = Mathf.Clamp(speed / _nativeSpeed, 0.5f, 2.6f);
            _walking = true;
        }
        else if (_walking)
        {
            _walking = false;
            if (_hasIdlePose) _anim.Play(IdlePose, customBlend: 0.25);
            else _anim.Pause();                                           // no idle pose: the pose it last struck stands
        }
    }

    // Her foot dust reads the real paws, now they're clip-driven: a contact strikes when a foot bone's
    // height is back to its rest after being off the floor.
    void UpdateFootsteps(bool walking)
    {
        if (_skeleton == null || _feet.Length == 0) return;
        for (int i = 0; i < _feet.Length; i++)
        {
            float y = _skeleton.GetBoneGlobalPose(_feet[i]).Origin.Y - _footRestY[i];
            // Hysteresis between 0.03 and 0.012 stops a foot hovering near rest from firing dust
            // every frame. A step only counts once the foot has risen clear.
            if (y > 0.03f) _footUp[i] = true;
            else if (y < 0.012f && _footUp[i])
            {
                _footUp[i] = false;
                // _footUp is still cleared when not walking, so a foot that lands while stopped
                // can't fire dust later.
                if (!walking) continue;                               // no dust while not walking
                Vector3 p = _skeleton.ToGlobal(_skeleton.GetBoneGlobalPose(_feet[i]).Origin);
                Fx?.Dust(new Vector3(p.X, _pig.GlobalPosition.Y + 0.05f, p.Z), 0.7f);
                _squash.V -= 0.25f;                                   // the foot braces
            }
        }
    }

    /// <summary>The walk clip's own footprint, once, at load: the sweep of each foot bone over the
    /// cycle (which gives the speed the clip walks at), and the point in it where the feet are most
    /// like their rest pose (so "idle_pose" is a stance with its feet at rest).</summary>
    void MeasureWalkClip()
    {
        Animation clip = _anim.GetAnimation(_walk);
        float len = clip.Length;
        if (_skeleton == null || _feet.Length == 0 || len <= 0.05f) return;
        Vector2[] min = new Vector2[_feet.Length], max = new Vector2[_feet.Length];
        Array.Fill(min, new Vector2(float.MaxValue, float.MaxValue));
        Array.Fill(max, new Vector2(float.MinValue, float.MinValue));
        float bestTime = 0, bestScore = float.MaxValue;
        // Play the clip and seek through it with an update, so the skeleton takes each sampled pose.
        _anim.Play(_walk);
        for (int k = 0; k < 24; k++)
        {
            // There are 24 evenly spaced samples over one cycle, with the end time excluded
            // because it repeats the start.
            float t = len * k / 24f;
            _anim.Seek(t, update: true);
            float score = 0;
            for (int i = 0; i < _feet.Length; i++)
            {
                Vector3 o = _skeleton.GetBoneGlobalPose(_feet[i]).Origin, r = _skeleton.GetBoneGlobalRest(_feet[i]).Origin;
                min[i] = new Vector2(Mathf.Min(min[i].X, o.X), Mathf.Min(min[i].Y, o.Z));
                max[i] = new Vector2(Mathf.Max(max[i].X, o.X), Mathf.Max(max[i].Y, o.Z));
                score += new Vector2(o.X - r.X, o.Z - r.Z).Length() + Mathf.Abs(o.Y - r.Y);
            }
            // The flattest frame is the one whose feet sit nearest their rest pose, summing
            // horizontal distance and vertical offset over all feet. The idle pose is copied from
            // that frame.
            if (score < bestScore) { bestScore = score; bestTime = t; }
        }
        _anim.Stop();
        float sx = Enumerable.Average(Enumerable.Range(0, _feet.Length), i => max[i].X - min[i].X);
        float sz = Enumerable.Average(Enumerable.Range(0, _feet.Length), i => max[i].Y - min[i].Y);
        float sweep = Mathf.Max(sx, sz);
        float scale = ModelScale();
        // One clip cycle covers two steps, so the stride per second is the average foot sweep over
        // half the clip length. A 0.4-unit sweep at model scale 1 on a 0.8 s clip gives 0.4 / 0.4
        // = 1 m/s. The result is clamped to 0.6..6 so a bad sample can't send SpeedScale to an
        // extreme.
        if (sweep > 0.01f) _nativeSpeed = Mathf.Clamp(sweep * scale / (len * 0.5f), 0.6f, 6);   // one clip cycle is TWO steps: metres per step -> metres per second
        GD.Print($"[anim] walk clip {len:0.00}s, foot sweep x {sx:0.000} z {sz:0.000} (skeleton units), scale {scale:0.000} -> {_nativeSpeed:0.00} m/s");
        BuildIdlePose(clip, bestTime);
    }

    float ModelScale()
    {
        Transform3D to = Transform3D.Identity;       // bones -> the pig (the rig's nodes, their
        // The walk multiplies the local transforms from the skeleton up to the pig, so the rig's
        // scale converts skeleton units into metres. It stops early if the pig is not an ancestor.
        for (Node n = _skeleton; n != null && n != _pig; n = n.GetParent())   // scale and flip included)
            if (n is Node3D t) to = t.Transform * to;
        return to.Basis.Scale.Y;                     // Uniform, so this is the global scale
    }

    /// <summary>Her at-rest posture, held forever: a one-frame clip copied from the walk at the moment
    /// her feet were flattest. Position, rotation and scale tracks carry the pose; every other track
    /// is dropped, since a frozen clip must never re-fire anything.</summary>
    void BuildIdlePose(Animation clip, float time)
    {
        var a = new Animation { Length = 0.1f, LoopMode = Animation.LoopModeEnum.None };
        for (int t = 0; t < clip.GetTrackCount(); t++)
        {
            Animation.TrackType type = clip.TrackGetType(t);
            NodePath path = clip.TrackGetPath(t);
            int n = a.AddTrack(type);
            a.TrackSetPath(n, path);
            switch (type)
            {
                case Animation.TrackType.Position3D: a.PositionTrackInsertKey(n, 0, clip.PositionTrackInterpolate(t, time)); break;
                case Animation.TrackType.Rotation3D: a.RotationTrackInsertKey(n, 0, clip.RotationTrackInterpolate(t, time)); break;
                case Animation.TrackType.Scale3D: a.ScaleTrackInsertKey(n, 0, clip.ScaleTrackInterpolate(t, time)); break;
                // Every track that isn't position, rotation or scale is removed, so the held pose
                // can never fire method, audio or value keys again.
                default: a.RemoveTrack(n); break;
            }
        }
        // The pose goes into the walk clip's own library, falling back to the default one. If
        // neither exists, _hasIdlePose stays false and stopping pauses the walk clip instead.
        var lib = _anim.GetAnimationLibrary(_anim.FindAnimationLibrary(clip)) ?? _anim.GetAnimationLibrary("");
        if (lib == null) return;
        // The idle pose is added only if it's absent, so a second setup on the same player reuses
        // the existing pose instead of adding another.
        if (!lib.HasAnimation(IdlePose)) lib.AddAnimation(IdlePose, a);
        _hasIdlePose = true;
        _anim.Play(IdlePose);
    }

    /// <summary>Target per-bone curves from the current state: ears droop when she's running and flop
    /// in the air, the tail wags when she's pleased, the head glances about (targets in +1 = up/back);
    /// the springs chase them and add follow-through.</summary>
    void UpdateBones(float dt, PigState state, bool moving, bool onFloor,
                     float speed, float turnRate)
    {
        if (_bones == null) return;
        bool idle = IdleNow(state, moving, onFloor);
        // Ears: droop back with speed; while standing still they flick about now and then.
        float earL = moving ? 0.15f + speed * 0.03f : 0.1f;
        if (!onFloor) earL = -0.35f;                                          // ears flop up and out of a jump
        if (_windupT >= 0) earL = -0.3f;
        if (state == PigState.Crawl) earL = 0.6f;
        float cant = Mathf.Clamp(turnRate * 0.06f, -0.4f, 0.4f);              // ear on the outside of a turn rises
        if (state == PigState.Normal && moving && onFloor)
        {
            float pulse = TrotPulse();
            // The nudge is scaled by dt, so the shake from the stride stays the same at any frame
            // rate.
            _earL.V += (pulse - 0.5f) * 5 * dt * 10;                          // the stride shakes them, the spring smooths it
            _earR.V += (pulse - 0.5f) * 5 * dt * 10;
        }
        if (idle && (_nextEarTwitch -= dt) <= 0) { _nextEarTwitch = _rng.RandfRange(1.5f, 4.5f); if (_rng.Randf() < 0.5f) _earL.V -= 9; else _earR.V -= 9; }
        _earL.Step(earL + cant, 90f, 5f, dt);
        _earR.Step(earL - cant, 90f, 5f, dt);

        // tail: a quick wag while running or pleased, an occasional one at idle, a lazy one in the air
        float tail = 0;
        if (state == PigState.Normal && moving) tail = Mathf.Sin(_time * 12) * 0.45f;
        else if (_happyT >= 0) tail = Mathf.Sin(_time * 22) * 0.6f;
        else if (idle) { if ((_nextTailWag -= dt) <= 0) { _tailWagT = 1.1f; _nextTailWag = _rng.RandfRange(2.5f, 6); } if (_tailWagT > 0) { _tailWagT -= dt; tail = Mathf.Sin(_time * 16) * 0.5f * Mathf.Min(1, _tailWagT * 2); } }
        else if (!onFloor) tail = Mathf.Sin(_time * 8) * 0.25f;
        if (state == PigState.Crawl) tail = Mathf.Sin(_time * 3) * 0.08f;

        // head: glances idly when standing, follows the camera glance, nose twitch when sniffing
        _idleTime = idle ? _idleTime + dt : 0;
        float hy = 0, hp = 0;
        if (_idleTime > 3.5f)
        {
            if ((_lookTimer -= dt) <= 0)
            {
                _lookTimer = _rng.RandfRange(1.2f, 2.2f);
                // Each new glance target takes the opposite side from the last one, so the head
                // alternates left and right.
                _lookTarget = _lookTarget > 0 ? -_rng.RandfRange(0.25f, 0.5f) : _rng.RandfRange(0.25f, 0.5f);
                if (_rng.Randf() < 0.35f) _sniffAirT = 0;   // sometimes a little sniff of the air
            }
            hy = _lookTarget;
        }
        hy += GlanceYaw * Glance;                     // turning to see where the camera looks
        float nose = Glance > 0.05f ? Glance : 0;     // scenting the air as it turns
        if (_sniffAirT >= 0)
        {
            _sniffAirT += dt;
            hp = 0.3f;                                 // nose up
            nose = 1;
            if (_sniffAirT > 1.1f) _sniffAirT = -1;
        }
        if (state == PigState.Sniff) nose = 1;
        if (state == PigState.Crawl) hp = -0.2f;
        // The idle glance and the camera-driven turn don't belong on one spring's gear: while the
        // camera glance is in, the snappier of the two.
        if (Glance > 0.05f) _headYaw.Step(hy, 140f, 20f, dt); else _headYaw.Step(hy, 40f, 9f, dt);
        _headPitch.Step(hp, 60f, 10f, dt);
        float hs = (_happyT >= 0 && _happyT < 0.5f) ? 1 + 0.14f * Mathf.Abs(Mathf.Sin(_happyT * Mathf.Pi * 4)) : 1;    // the eat's little bounce
        _headScale.Step(hs, 400f, 20f, dt);

        _trot = Mathf.MoveToward(_trot, state == PigState.Normal && moving && onFloor ? 1 : 0,
                                  dt * (state == PigState.Normal && moving && onFloor ? 6 : 4));
        // The trot rate is clamped to 1.2..3.6 cycles/s. Speed maps in at 0.9 m/s per cycle, so
        // 2.7 m/s gives 3 cycles/s.
        if (_trot > 0) _trotPhase = Mathf.PosMod(_trotPhase + Mathf.Tau * Mathf.Clamp(speed / 0.9f, 1.2f, 3.6f) * dt, Mathf.Tau);
        _bones.TrotPhase = _trotPhase;
        _bones.Trot = _trot;

        _dig = Mathf.MoveToward(_dig, state == PigState.Dig ? 1 : 0, dt * 8);
        if (_dig > 0)
        {
            float prev = _digPhase;
            _digPhase = Mathf.PosMod(_digPhase + Mathf.Tau * 4.2f * dt, Mathf.Tau);
            // A jab is counted either when the phase crosses π or when it wraps past 2π back
            // toward 0. That gives two dirt kicks per cycle, even though the phase is stored
            // modulo τ.
            bool jab = (prev < Mathf.Pi && _digPhase >= Mathf.Pi) || (_digPhase < prev);   // a downswing began
            if (state == PigState.Dig && jab) { Vector3 fwd = Forward(_pig.Yaw); Fx?.DirtKick(_pig.GlobalPosition + fwd * 0.25f + Vector3.Up * 0.12f, (-fwd + Vector3.Up * 0.9f).Normalized()); }
        }

        _bones.DigPhase = _digPhase;
        _bones.Dig = _dig;
        _bones.EarDroopLeft = _earL.X;
        _bones.EarDroopRight = _earR.X;
        _bones.TailWag = tail;
        _bones.HeadYaw = _headYaw.X;
        _bones.HeadPitch = _headPitch.X;
        _bones.HeadScale = _headScale.X;
        _bones.NoseWiggle = nose * Mathf.Sin(_time * 42) * 0.12f;
    }

    // A damped spring: X chases a target, V is its velocity.
    struct Spring
    {
        public float X;
        public float V;

        public Spring(float x)
        {
            X = x;
            V = 0;
        }

        /// <summary>
        /// This is a semi-implicit Euler step: velocity updates first and position uses the new
        /// velocity. It stays stable at these gains only with the dt cap.
        /// </summary>
        public void Step(float target, float stiffness, float damping, float dt)
        {
            V += (stiffness * (target - X) - damping * V) * dt;
            X += V * dt;
        }
    }
}
