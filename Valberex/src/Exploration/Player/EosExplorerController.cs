/*
 * Drives a third-person explorer body from keyboard, touch, mouse and gamepad input, moving it
 * relative to the camera's yaw. _Ready builds the capsule collision, the avatar child and a
 * top-level camera rig holding a collision-aware spring arm. _yaw and _pitch are target camera
 * angles set by drags, the stick and recentering, and _Process eases the rig toward them every
 * frame. Body facing is kept separately in _visualYaw and turns only toward movement. Configure
 * works before or after _Ready, because _Ready applies any appearance stored earlier.
 */
using Godot;
using Valberex.Domain;

namespace Valberex.Exploration.Player;

public partial class EosExplorerController : CharacterBody3D
{
    /// <summary>
    /// Pitch limits are radians applied to the rig's X rotation; StepHeight is the tallest rise
    /// TrySmallStep will climb.
    /// </summary>
    public const float WalkSpeed = 2.4f, RunSpeed = 5.3f, MinimumCameraPitch = -0.95f, MaximumCameraPitch = 0.16f, StepHeight = 0.26f;
    private EosAvatar _appearance;
    private EosWorldAvatar _avatar;
    private Node3D _cameraRig;
    private SpringArm3D _spring;
    private Camera3D _camera;
    /// <summary>
    /// The -0.28 default pitch is also the setter's fallback and the pitch that recentering eases
    /// back to.
    /// </summary>
    private float _yaw, _pitch = -0.28f, _visualYaw, _smoothYaw, _smoothPitch = -0.28f;
    private bool _dragging, _inputLocked, _recentering;
    private Vector3 _lastPosition;

    public float MouseSensitivity { get; set; } = 0.004f;
    public float GamepadCameraSensitivity { get; set; } = 1.9f;
    public bool InputLocked
    {
        get => _inputLocked;
        set
        {
            _inputLocked = value;
            // Clearing _dragging means that after unlocking, orbiting waits for a fresh
            // right-button press.
            if (value) _dragging = false;
        }
    }

    public Vector2 TouchMove { get; set; }
    public bool TouchRun { get; set; }
    /// <summary>
    /// Wraps into [-π, π], so 4.0 is stored as about -2.28; NaN or infinity resets to 0.
    /// </summary>
    public float CameraYaw { get => _yaw; set => _yaw = float.IsFinite(value) ? Mathf.Wrap(value, -Mathf.Pi, Mathf.Pi) : 0.0f; }
    public float CameraPitch { get => _pitch; set => _pitch = float.IsFinite(value) ? Mathf.Clamp(value, MinimumCameraPitch, MaximumCameraPitch) : -0.28f; }
    public Camera3D Camera => _camera ?? throw new System.InvalidOperationException("EOS camera is not ready.");
    public Node3D VisualRoot => _avatar ?? throw new System.InvalidOperationException("EOS presentation is not ready.");
    public EosWorldAvatar Avatar => _avatar;
    public string MovementState => _avatar?.MovementState ?? "Idle";
    public bool IsPresentationReady => _avatar?.IsPresentationReady == true && _camera is not null;
    /// <summary>
    /// Also checks the physical button, so a lost release event cannot leave orbiting stuck on.
    /// </summary>
    public bool CameraDragging => _dragging && Input.IsMouseButtonPressed(MouseButton.Right);

    public void Configure(EosAvatar appearance) { _appearance = appearance ?? throw new System.ArgumentNullException(nameof(appearance)); _avatar?.Configure(appearance); }
    /// <summary>
    /// With sensitivity 0.004, a 100-pixel drag to the right lowers yaw by 0.4 rad; manual input
    /// cancels recentering.
    /// </summary>
    public void Orbit(Vector2 delta) { if (InputLocked) return; CameraYaw -= delta.X * MouseSensitivity; CameraPitch -= delta.Y * MouseSensitivity; _recentering = false; }
    /// <summary>
    /// Takes the avatar's current yaw as the target that _PhysicsProcess eases the camera toward.
    /// </summary>
    public void Recenter() { _visualYaw = _avatar?.Rotation.Y ?? _visualYaw; _recentering = true; }
    public void React() => _avatar?.React();

    public override void _Ready()
    {
        CollisionLayer = 2;
        CollisionMask = 1;
        FloorStopOnSlope = true;
        FloorConstantSpeed = true;
        FloorBlockOnWall = true;
        FloorMaxAngle = Mathf.DegToRad(46.0f);
        FloorSnapLength = 0.36f;
        SafeMargin = 0.012f;
        MaxSlides = 5;
        // The centre at 0.925 with height 1.82 puts the capsule bottom 0.015 above the body
        // origin.
        using var capsule = new CapsuleShape3D { Radius = 0.25f, Height = 1.82f };
        var collision = new CollisionShape3D { Name = "HiddenLocomotionCollision", Shape = capsule, Position = new Vector3(0.0f, 0.925f, 0.0f) };
        AddChild(collision);
        // The avatar inherits the body's initial yaw, then the body is zeroed, so facing lives
        // only on the avatar and movement uses _yaw alone.
        _avatar = new EosWorldAvatar { Name = "EOS", Rotation = new Vector3(0.0f, Rotation.Y, 0.0f) };
        if (_appearance is not null) _avatar.Configure(_appearance);
        AddChild(_avatar);
        _visualYaw = Rotation.Y;
        Rotation = Vector3.Zero;
        // TopLevel stops the rig inheriting the body transform, letting _Process smooth its
        // position by hand.
        _cameraRig = new Node3D { Name = "SmoothCameraAnchor", TopLevel = true };
        AddChild(_cameraRig);
        _cameraRig.GlobalPosition = GlobalPosition + Vector3.Up * 1.43f;
        // The spring casts an actual world shape, so walls/trees/buildings move
        // the camera in front instead of letting the avatar and voxels clip.
        using var cameraShape = new SphereShape3D { Radius = 0.22f };
        _spring = new SpringArm3D { Name = "CollisionCameraArm", SpringLength = 4.8f, CollisionMask = 1, Margin = 0.23f, Shape = cameraShape };
        _cameraRig.AddChild(_spring);
        // Excluding the player's own body keeps the spring from retracting onto the capsule.
        _spring.AddExcludedObject(GetRid());
        _camera = new Camera3D { Name = "ExplorerCamera", Current = true, Position = new Vector3(0.0f, 0.0f, _spring.SpringLength), Near = 0.1f, Far = 160.0f, Fov = 61.0f, KeepAspect = Camera3D.KeepAspectEnum.Height };
        _spring.AddChild(_camera);
        // Starting the smoothed angles at their targets avoids an initial camera swing.
        _smoothYaw = _yaw; _smoothPitch = _pitch;
        _cameraRig.Rotation = new Vector3(_smoothPitch, _smoothYaw, 0.0f);
        _camera.Position = new Vector3(0.0f, 0.0f, _spring.SpringLength);
        _lastPosition = GlobalPosition;
    }

    public override void _Input(InputEvent input)
    {
        // _Input runs before GUI handling, so a release over UI still ends the drag.
        if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Right && !button.Pressed)
            _dragging = false;
    }

    public override void _UnhandledInput(InputEvent input)
    {
        // A drag starts only from unhandled presses, so clicks consumed by UI never orbit.
        if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Right) { _dragging = button.Pressed && !InputLocked; return; }
        if (input is InputEventMouseMotion motion && CameraDragging && !InputLocked) Orbit(motion.Relative);
        if (!InputLocked && input.IsActionPressed("earth_recenter")) Recenter();
    }

    public override void _Notification(int what)
    {
        // Focus loss can swallow the release event, so the drag is dropped here.
        if (what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
            _dragging = false;
    }

    public override void _PhysicsProcess(double delta)
    {
        // Capping dt at 0.05 keeps a frame hitch from producing one huge acceleration or fall
        // step.
        var dt = Mathf.Min((float)delta, 0.05f);
        var move = InputLocked ? Vector2.Zero : ReadMovement();
        var run = !InputLocked && (TouchRun || Input.IsActionPressed("earth_run"));
        var basis = new Basis(Vector3.Up, _yaw);
        // Forward input gives a negative move.Y, which maps to -Z rotated by the camera yaw.
        var forward = basis * new Vector3(move.X, 0.0f, move.Y);
        var targetVelocity = forward * (run ? RunSpeed : WalkSpeed);
        // Each axis changes by at most 15·dt while moving; at 60 Hz that is 0.25 per tick, so
        // walking speed 2.4 takes about 10 ticks. Braking at 21 is faster.
        var acceleration = move.LengthSquared() > 0.0001f ? 15.0f : 21.0f;
        var velocity = Velocity;
        velocity.X = Mathf.MoveToward(velocity.X, targetVelocity.X, acceleration * dt);
        velocity.Z = Mathf.MoveToward(velocity.Z, targetVelocity.Z, acceleration * dt);
        // On the floor a small downward speed keeps contact; in the air gravity is 22 per second
        // squared, capped at -26.
        velocity.Y = IsOnFloor() ? -0.25f : Mathf.Max(velocity.Y - 22.0f * dt, -26.0f);
        if (InputLocked) velocity.X = velocity.Z = 0.0f;
        Velocity = velocity;
        // The step test uses this tick's horizontal displacement before MoveAndSlide consumes it.
        if (IsOnFloor() && move.LengthSquared() > 0.001f) TrySmallStep(new Vector3(velocity.X, 0.0f, velocity.Z) * dt);
        MoveAndSlide();
        if (IsOnFloor() && Velocity.Y < 0.0f) ApplyFloorSnap();
        // Real velocity is used so that walking into a wall shows a slower gait.
        var actual = new Vector2(GetRealVelocity().X, GetRealVelocity().Z).Length();
        _avatar?.SetLocomotion(InputLocked ? 0.0f : actual);
        // Turn the EOS body only after movement intent. The camera can look
        // freely; only the body yaw follows input.
        if (forward.LengthSquared() > 0.003f)
        {
            // Gives the yaw whose -Z points along the motion, e.g. forward (0,0,-1) yields
            // atan2(0,1) = 0.
            var target = Mathf.Atan2(-forward.X, -forward.Z);
            // Exponential smoothing is frame-rate independent; at 60 Hz each tick closes about 18%
            // of the gap.
            _visualYaw = Mathf.LerpAngle(_visualYaw, target, 1.0f - Mathf.Exp(-12.0f * dt));
            if (_avatar is not null) _avatar.Rotation = new Vector3(0.0f, _visualYaw, 0.0f);
        }
        if (!InputLocked && _avatar?.MovementState != "Interact") UpdateGamepadCamera(dt);
        if (_recentering)
        {
            _yaw = Mathf.LerpAngle(_yaw, _visualYaw, 1.0f - Mathf.Exp(-4.5f * dt));
            _pitch = Mathf.Lerp(_pitch, -0.28f, 1.0f - Mathf.Exp(-4.5f * dt));
            // Recentering ends once both yaw and pitch are within 0.009 rad of their targets.
            if (Mathf.Abs(Mathf.AngleDifference(_yaw, _visualYaw)) < 0.009f && Mathf.Abs(_pitch + 0.28f) < 0.009f) _recentering = false;
        }
    }

    public override void _Process(double delta)
    {
        if (_cameraRig is null) return;
        var dt = Mathf.Min((float)delta, 0.1f);
        var focus = GlobalPosition + Vector3.Up * 1.43f;
        // Snap only after a real teleport/respawn. Normal centimetre-scale
        // attack or movement root motion must still be smoothed, otherwise the
        // camera delta cancels the gameplay delta and the body appears in place.
        if (GlobalPosition.DistanceSquaredTo(_lastPosition) > 25.0f)
            _cameraRig.GlobalPosition = focus;
        else
            _cameraRig.GlobalPosition = _cameraRig.GlobalPosition.Lerp(focus, 1.0f - Mathf.Exp(-12.0f * dt));
        _lastPosition = GlobalPosition;
        // Rotation eases at rate 16, faster than the position's 12, so turning feels responsive.
        _smoothYaw = Mathf.LerpAngle(_smoothYaw, _yaw, 1.0f - Mathf.Exp(-16.0f * dt));
        _smoothPitch = Mathf.Lerp(_smoothPitch, _pitch, 1.0f - Mathf.Exp(-16.0f * dt));
        _cameraRig.Rotation = new Vector3(_smoothPitch, _smoothYaw, 0.0f);
        // Hide the own avatar while the spring pulls the camera close to it;
        // the gap between the two thresholds keeps it from flickering.
        if (_avatar is not null && _spring is not null)
        {
            var safeDistance = _spring.GetHitLength();
            // Hidden below 0.82 and shown above 1.02; between those values the avatar keeps its
            // previous visibility.
            if (safeDistance < 0.82f) _avatar.Visible = false;
            else if (safeDistance > 1.02f) _avatar.Visible = true;
            // Publishes the occlusion state as node metadata for other code to read.
            SetMeta("own_mesh_occluded", !_avatar.Visible);
        }
    }

    private Vector2 ReadMovement()
    {
        var keyboard = Input.GetVector("earth_move_left", "earth_move_right", "earth_move_forward", "earth_move_back");
        var touch = TouchMove.LimitLength(1.0f);
        // Clamping the sum keeps keyboard plus touch from exceeding full speed.
        return (keyboard + touch).LimitLength(1.0f);
    }

    private void UpdateGamepadCamera(float dt)
    {
        var pads = Input.GetConnectedJoypads();
        // Only the first connected joypad steers the camera.
        using var padArray = (Godot.Collections.Array)pads;
        if (pads.Count == 0) return;
        var stick = new Vector2(Input.GetJoyAxis(pads[0], JoyAxis.RightX), Input.GetJoyAxis(pads[0], JoyAxis.RightY));
        if (stick.Length() < 0.18f) return;
        // Radial deadzone with a linear response beyond it.
        stick = stick.Normalized() * Mathf.Clamp((stick.Length() - 0.18f) / 0.82f, 0.0f, 1.0f);
        CameraYaw -= stick.X * GamepadCameraSensitivity * dt;
        CameraPitch -= stick.Y * GamepadCameraSensitivity * dt;
        _recentering = false;
    }

    private void TrySmallStep(Vector3 forward)
    {
        // A curb or duck step is allowed; bookcases, walls, and roofs are not.
        if (forward.LengthSquared() < 0.00002f) return;
        using var blocked = new KinematicCollision3D();
        // Climbing is skipped if nothing blocks the move, or if what blocks it is walkable floor
        // (normal Y above 0.68).
        if (!TestMove(GlobalTransform, forward, blocked, 0.001f) || blocked.GetNormal(0).Y > 0.68f) return;
        var up = GlobalTransform; up.Origin += Vector3.Up * StepHeight;
        // Climbing is aborted if the lift itself is blocked or the raised body still collides
        // going forward.
        if (TestMove(GlobalTransform, Vector3.Up * StepHeight, null, 0.001f) || TestMove(up, forward, null, 0.001f)) return;
        up.Origin += forward;
        using var floor = new KinematicCollision3D();
        // Short downward test only. If there is no floor in the raised stair
        // volume, the movement is rejected instead of creating a 26 m/s drop.
        if (!TestMove(up, Vector3.Down * 0.32f, floor, 0.001f) || floor.GetNormal(0).Y < 0.70f) return;
        // Measure the riser height from the reported downward travel.
        var riserHeight = StepHeight + floor.GetTravel().Y;
        // Only low floor lips are acceptable. If the downward test does not
        // contact a new surface within StepHeight, leave the player in place
        // rather than turning part of a taller wall/furniture face into a mount.
        if (riserHeight <= 0.015f || riserHeight > StepHeight) return;
        // The body rises by the riser plus 0.008 clearance so that MoveAndSlide carries it onto
        // the step.
        GlobalPosition += Vector3.Up * (riserHeight + 0.008f);
    }
}
