using Godot;

namespace RaltaFen.Game;

// Close shoulder-camera; 100% code-written.
public partial class HdCamera : Camera3D
{
	public Node3D? Target { get; set; }
	public float Distance { get; set; } = 24f;
	public float PitchDeg { get; set; } = 42f;
	public float MinX { get; set; } = -151f;
	public float MaxX { get; set; } = 151f;
	public float TargetYaw { get; set; }
	public float Yaw { get; private set; }
	[Export] public float SkyBlend { get; set; }

	// Third-person sky lift: 0 = normal over-shoulder view, 1 = "eyes up" camera looking over the forehead at the sky.
	[Export] public float CloseUp { get; set; }
	public bool Manual { get; private set; }
	private float _manualYaw;
	private float _manualPitch = 42f;
	private bool _dragging;
	private Vector3 _focus;
	private float _shake;
	private bool _snapped;
	private float _punch;

	// The boom ray only tests collision layer 1, so the pig and items it carries never pull the camera in.
	private readonly PhysicsRayQueryParameters3D _boomQuery = new() { CollisionMask = Layers.World };

	private static readonly StringName PositionKey = "position";
	private static readonly StringName ColliderKey = "collider";

	public override void _Ready()
	{
		Near = 0.3f;
		Far = 2000;
	}

	/// <summary>
	/// Shake and Punch keep the larger of the current and new strength, so overlapping hits don't
	/// stack.
	/// </summary>
	public void Shake(float amount) { _shake = Mathf.Max(_shake, amount); }
	public void Punch(float amount) { _punch = Mathf.Max(_punch, amount); }

	/// <summary>
	/// Seeds the manual angles from the current view so taking over never jumps; repeat calls keep
	/// the values already steered.
	/// </summary>
	private void TakeOver() { if (Manual) return; Manual = true; _manualYaw = Yaw; _manualPitch = PitchDeg; }
	public void ResetToAuto() => Manual = false;
	public void SetManual(float yaw, float pitchDeg) { Manual = true; _manualYaw = yaw; _manualPitch = pitchDeg; Yaw = yaw; }

	public override void _UnhandledInput(InputEvent e)
	{
		if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right) _dragging = mb.Pressed;
		else if (e is InputEventMouseMotion mm && _dragging)
		{
			// Mouse pitch here is not clamped; the next ReadCameraInput clamp to 10–85° catches it
			// once Manual is set.
			TakeOver(); _manualYaw -= mm.Relative.X * 0.008f; _manualPitch += mm.Relative.Y * 0.25f;
		}
	}

	// Keyboard/pad camera: cam_reset returns to auto-follow; the rotate and pitch actions steer the manual view.
	private void ReadCameraInput(float dt)
	{
		if (Input.IsActionJustPressed("cam_reset")) ResetToAuto();
		float rot = Input.GetAxis("cam_rotate_left", "cam_rotate_right");
		float tilt = Input.GetAxis("cam_pitch_down", "cam_pitch_up");
		// Any noticeable nudge switches from auto-follow to manual control.
		if (Mathf.Abs(rot) + Mathf.Abs(tilt) > 0.05f) TakeOver();
		if (!Manual) return;
		_manualYaw += rot * dt * 2.2f; _manualPitch += tilt * dt * 60f;
		_manualPitch = Mathf.Clamp(_manualPitch, 10f, 85f);
	}

	public override void _Process(double delta)
	{
		if (Target == null) return;
		float dt = (float)delta;
		ReadCameraInput(dt);
		// Manual yaw follows quickly (rate 12) so input feels direct; auto-follow eases at 2.5 so
		// heading changes don't whip the view.
		Yaw = Manual ? Mathf.LerpAngle(Yaw, _manualYaw, 1f - Mathf.Exp(-dt * 12f))
		             : Mathf.LerpAngle(Yaw, TargetYaw, 1f - Mathf.Exp(-dt * 2.5f));
		Basis orbit = new(Vector3.Up, Yaw);
		Vector3 focus = Target.GlobalPosition + new Vector3(0, 0.8f, 0) + orbit * new Vector3(0, 0, -2.5f);
		// Leading the focus by a quarter of horizontal velocity keeps more of the path ahead in
		// view.
		if (Target is CharacterBody3D mover) focus += new Vector3(mover.Velocity.X, 0, mover.Velocity.Z) * 0.25f;
		// First frame only: jump straight to the focus and target yaw so the camera never sweeps
		// in from the origin.
		if (!_snapped) { _focus = focus; Yaw = TargetYaw; _snapped = true; }
		_focus = _focus.Lerp(focus, 1f - Mathf.Exp(-dt * 4.5f));
		_punch = Mathf.MoveToward(_punch, 0f, dt * 2.5f);
		// FOV widens from 30° to 62° with the sky blend; a punch narrows it by up to 16% along a
		// quarter sine, so punch values above 1 only hold the peak longer.
		Fov = Mathf.Lerp(30f, 62f, SkyBlend) * (1f - 0.16f * Mathf.Sin(Mathf.Min(_punch, 1f) * Mathf.Pi * 0.5f));
		float basePitch = Manual ? _manualPitch : PitchDeg;
		float dist = Mathf.Lerp(Distance, 11f, SkyBlend) * Mathf.Lerp(1f, 0.55f, CloseUp);
		// Lift is skipped once the sky blend passes 0.05; the sky cutscene sets its own tilt and
		// the decay returns the lift to zero.
		float lift = SkyBlend < 0.05f ? LiftNeeded(_focus, orbit, basePitch, dist) : 0f;
		// Lift rises at a fixed 70°/s so a hill pops the view up promptly, but decays
		// exponentially so the camera settles back down gently instead of bobbing.
		_lift = lift > _lift ? Mathf.MoveToward(_lift, lift, dt * 70f) : Mathf.Lerp(_lift, lift, 1f - Mathf.Exp(-dt * 1.2f));
		// The lifted pitch keeps LiftNeeded's 84° cap, so a lift on a steep pitch never tips the
		// boom over the top.
		float tilt = Mathf.DegToRad(Mathf.Lerp(Mathf.Min(basePitch + _lift, 84f), 6f, SkyBlend));
		dist = KeepOutOfTerrain(_focus, orbit * new Vector3(0, Mathf.Sin(tilt), Mathf.Cos(tilt)), dist, dt);
		Vector3 offset = orbit * new Vector3(0, Mathf.Sin(tilt) * dist, Mathf.Cos(tilt) * dist);
		Vector3 look = _focus + orbit * new Vector3(0, SkyBlend * 6f, -SkyBlend * 30f); // aim up when blended toward sky
		_shake = Mathf.MoveToward(_shake, 0, dt * 1.5f);
		// Sway is applied to both position and look target, so the view shifts sideways without
		// rotating.
		Vector3 sway = new Vector3((float)GD.RandRange(-1.0, 1.0), (float)GD.RandRange(-1.0, 1.0), 0) * _shake * 0.4f;
		GlobalPosition = _focus + offset + sway;
		LookAt(look + sway, Vector3.Up);
	}

	// Debug observables: which body the boom is currently pulling in against, the actual vs wanted boom
	// length, and the current lift.
	public Node? BoomBlocker { get; private set; }
	public float BoomWanted { get; private set; }
	public float BoomActual => _collideDistance;
	public float Lift => _lift;

	// Pitch (above the shoulder view) needed for the camera to no longer clip a hill in front of it, capped.
	// Tried in 5° steps: a thin ray from the focus first, then a sphere at the final position against obstacles.
	private float _lift;
	private readonly PhysicsRayQueryParameters3D _liftQuery = new() { CollisionMask = Layers.World };
	private readonly PhysicsShapeQueryParameters3D _canopyQuery = new() { Shape = new SphereShape3D { Radius = 1.5f }, CollisionMask = Layers.Occluder };
	private float LiftNeeded(Vector3 focus, Basis orbit, float basePitch, float dist)
	{
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null) return 0f;
		for (float lift = 0f; lift <= 40f; lift += 5f)
		{
			// Capped at 84° so the boom never goes fully vertical, where LookAt with Vector3.Up
			// would degenerate.
			float tilt = Mathf.DegToRad(Mathf.Min(basePitch + lift, 84f));
			var end = focus + orbit * new Vector3(0, Mathf.Sin(tilt), Mathf.Cos(tilt)) * dist;
			_liftQuery.From = focus; _liftQuery.To = end;
			if (space.IntersectRay(_liftQuery).Count > 0) continue;
			// The thin ray is clear; a sphere test at the final position catches what the ray passed by.
			_canopyQuery.Transform = new Transform3D(Basis.Identity, end);
			if (space.IntersectShape(_canopyQuery, 1).Count > 0) continue;
			return lift;
		}
		// Nothing within 40° was clear, so the largest lift tried is used.
		return 40f;
	}

	// Boom blow-out: pull the camera in when a hill or trunk stands between the pig and the shoulder
	// position, and ease back out once clear — otherwise you stare at a rock.
	private float _collideDistance = -1;
	private float KeepOutOfTerrain(Vector3 focus, Vector3 dir, float wanted, float dt)
	{
		var space = GetWorld3D()?.DirectSpaceState;
		float target = wanted;
		if (space != null)
		{
			_boomQuery.From = focus;
			_boomQuery.To = focus + dir * wanted;
			var hit = space.IntersectRay(_boomQuery);
			BoomBlocker = hit.Count > 0 ? hit[ColliderKey].AsGodotObject() as Node : null;
			if (hit.Count > 0)
				target = Mathf.Max(2.5f, focus.DistanceTo((Vector3)hit[PositionKey]) - 0.8f);
		}
		BoomWanted = wanted;
		// A negative value marks "never measured"; the first call adopts the target directly
		// rather than easing from -1.
		if (_collideDistance < 0) _collideDistance = target;
		// slide in fast to avoid clipping, back out slowly
		_collideDistance = target < _collideDistance ? target : Mathf.Lerp(_collideDistance, target, 1f - Mathf.Exp(-dt * 2f));
		return _collideDistance;
	}

	// Cutscene: camera eases toward the sky, holds, and eases back. `blend` also drives the sky band.
	public async System.Threading.Tasks.Task LookAtSky(float hold, float blend = 1f)
	{
		// SkyBlend goes up in 1.4 s, holds for `hold` seconds, then returns to 0 in 1.2 s;
		// awaiting completes after all three.
		Tween tw = CreateTween();
		tw.TweenProperty(this, "SkyBlend", blend, 1.4f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		tw.TweenInterval(hold);
		tw.TweenProperty(this, "SkyBlend", 0f, 1.2f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		await ToSignal(tw, Tween.SignalName.Finished);
	}

	/// <summary>The one Tween recipe for every scripted move this camera does: a Sine-InOut
	/// tween of a single property. Callers await on the returned Tween.</summary>
	public Tween TweenTo(string property, float value, float seconds)
	{
		Tween tw = CreateTween();
		tw.TweenProperty(this, property, value, seconds).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		return tw;
	}
}
