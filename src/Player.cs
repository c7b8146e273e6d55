/*
 * Drives one player body in three roles chosen at Setup: the local player, a remote copy, or the
 * server's simulation of a client. The local role gathers input each physics tick, steps MoveSim,
 * records the state in a 256-slot history and sends its newest inputs. Server snapshots from
 * OnServerState are applied on the next tick, and a mismatch rewinds to the server state and
 * replays the pending inputs. The server role queues received inputs in EnqueueInputs, and
 * ServerTick consumes them under a token budget. Remote bodies only buffer snapshots and draw an
 * interpolated pose each frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Godot.Collections;

namespace ZaltaNia;

/// <summary>
/// One body (ADR-0001). Local: predicts from intents on the shared physics tick.
/// Remote: interpolates snapshots ~100 ms behind. The server runs the same
/// MoveSim.Step over buffered intents, so it carries ~100 ms while
/// input is steady. When the intent buffer runs dry it predicts forward and
/// brakes with friction (server prediction, ADR-0003): packet loss shows as the
/// mover slowing rather than frozen, and the client's next periodic snapshot
/// reconciles. See NETCODE.md.
/// </summary>
public partial class Player : CharacterBody3D
{
	public long PeerId;
	public string PlayerName = "Player";
	public PlayerRole Role;
	/// <summary>
	/// Set for a host's own body, which simulates itself: it sends no inputs, ignores server
	/// snapshots and reports its own fall damage.
	/// </summary>
	public bool Authoritative;

	public MoveState State;        // Local/Server: authoritative sim state; Remote: last snapshot's flags and pose
	public int Hotbar;
	public float Yaw;
	public float Pitch;
	public bool InputBlocked;
	public float Ping;

	/// <summary>
	/// Returns terrain height at (x, z); the default of -1000 means the camera ground clamps never
	/// lift anything until a real sampler is assigned.
	/// </summary>
	public Func<float, float, float> GroundHeight = (_, _) => -1000f;
	/// <summary>
	/// Map half-extents, passed unchanged to every MoveSim.Step call.
	/// </summary>
	public float MapHalf = 100000f;
	public float MapHalfZ = 100000f;
	/// <summary>
	/// Local offset of the glued camera under the head, reapplied every frame the first-person view
	/// is active.
	/// </summary>
	public Vector3 CamOffset;

	// --- visuals ---
	CapsuleShape3D _capsule;
	CollisionShape3D _shape;
	Node3D _head;              // top-level, interpolated
	Camera3D _cam;
	MeshInstance3D _bodyMesh, _visor;
	Label3D _label;
	/// <summary>
	/// Length of the history rings. The tick indexing below uses the literal 256, so the two must
	/// match, and a server tick more than 256 ticks old reads an overwritten slot.
	/// </summary>
	const int HistorySize = 256;
	/// <summary>
	/// Local simulation tick, incremented before each step, so the first input carries tick 1.
	/// </summary>
	uint _tick;
	// Offset of the mount/dismount motion, set each frame in _Process.
	public Vector3 MountAnimOffset { get; private set; }
	public bool MountAnimating => _mountT > 0;
	/// <summary>
	/// True while free look is held or the look-back camera is engaged; GatherInput then withholds
	/// the mounted aim button.
	/// </summary>
	public bool ViewTurnedAway => _freeHeld || _lookBackT > 0.02f;
	bool _mountSeen, _mountKnown;
	float _mountT, _mountDur;
	Vector3 _mountFrom;        // distance from the saddle at the switch
	Vector3 _lastDrawn;        // where the view currently is — the lag is judged against it
	/// <summary>
	/// Returns a world offset that eases the drawn body from where it was drawn before a mount
	/// change to the new sim position. It must be called once per frame because it also advances
	/// the timer and records the drawn position.
	/// </summary>
	Vector3 MountAnim(Vector3 target, float dt)
	{
		bool m = Mounted;
		// The first call only records the current mount state, so a body that starts out mounted
		// plays no animation.
		if (!_mountKnown) { _mountKnown = true; _mountSeen = m; }
		else if (m != _mountSeen)
		{
			_mountSeen = m;
			// Play only when the switch happens close by (not on a teleport): the
			// gap is judged against the drawn position, not the sim position,
			// which already moved.
			var gap = _lastDrawn - target;
			if (gap.Length() < 7f)
			{
				// The offset starts as the full gap and shrinks to zero; a mount takes 1.15 s and
				// a dismount 0.9 s. A switch in mid-animation measures its gap from the offset
				// position already on screen.
				_mountFrom = gap; _mountDur = m ? 1.15f : 0.9f; _mountT = _mountDur;
			}
		}
		Vector3 off = Vector3.Zero;
		if (_mountT > 0)
		{
			_mountT = Mathf.Max(0, _mountT - dt);
			// t is normalized progress from 0 to 1, so the fractions below are shares of the
			// duration, not seconds.
			float t = 1 - _mountT / _mountDur;
			// Mount: the horizontal gap closes by 80% of the duration (0.92 s of 1.15 s) and the
			// vertical gap from 25% to 85%. A 0.32 m hop peaks at t = 0.65, where (0.65 - 0.3) /
			// 0.7 = 0.5.
			if (m) // reach (0.8 s) then settle (0.6 s)
			{
				float reach = Mathf.SmoothStep(0, 1, Mathf.Clamp(t / 0.8f, 0, 1));
				float seat = Mathf.SmoothStep(0, 1, Mathf.Clamp((t - 0.25f) / 0.6f, 0, 1));
				off = new Vector3(_mountFrom.X * (1 - reach), _mountFrom.Y * (1 - seat)
					+ 0.32f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - 0.3f) / 0.7f, 0, 1)),
					_mountFrom.Z * (1 - reach));
			}
			else
			{
				// Dismount: the horizontal gap closes by 75% and the vertical gap from 20% to the
				// end. A 0.25 m hop peaks at t = 0.25 and is over by t = 0.5.
				float lift = Mathf.SmoothStep(0, 1, Mathf.Clamp(t / 0.75f, 0, 1));
				float drop = Mathf.SmoothStep(0, 1, Mathf.Clamp((t - 0.2f) / 0.8f, 0, 1));
				off = new Vector3(_mountFrom.X * (1 - lift),
					_mountFrom.Y * (1 - drop) + 0.25f * Mathf.Sin(Mathf.Pi * Mathf.Clamp(t / 0.5f, 0, 1)),
					_mountFrom.Z * (1 - lift));
			}
		}
		MountAnimOffset = off;
		// Kept for the next switch's gap test, including the offset just applied.
		_lastDrawn = target + off;
		return off;
	}
	public Camera3D Camera => _cam;
	public Node3D Head => _head;
	public uint Tick => _tick;

	/// <summary>
	/// Must run before the node processes, because it builds the capsule, shape and head that the
	/// tick and frame code use without null checks. The body sits on layer bit 2 and collides with
	/// bits 0, 1 and 3.
	/// </summary>
	public void Setup(long peerId, string name, PlayerRole role, bool authoritative, Vector3 spawn)
	{
		PeerId = peerId;
		PlayerName = name;
		Role = role;
		Authoritative = authoritative;
		Name = peerId.ToString();
		State = MoveState.Spawn(spawn);
		_prevPos = _curPos = spawn;
		Position = spawn;
		CollisionLayer = Layers.Players;
		CollisionMask = Layers.Solid;
		FloorMaxAngle = Mathf.DegToRad(48);
		FloorSnapLength = 0.35f;
		FloorStopOnSlope = true;
		FloorConstantSpeed = true;
		FloorBlockOnWall = true;
		WallMinSlideAngle = Mathf.DegToRad(12);
		MaxSlides = 6;
		SafeMargin = 0.01f;
		_capsule = new CapsuleShape3D { Radius = 0.38f, Height = 1.8f };
		_shape = new CollisionShape3D { Shape = _capsule, Position = new Vector3(0, 0.9f, 0) };
		AddChild(_shape);
		// Remote copies take no part in physics; they are hit only through the separate hit shapes
		// added below.
		if (role == PlayerRole.Remote)
		{
			CollisionLayer = 0;
			CollisionMask = 0;
			_shape.Disabled = true;
		}
		// Top level so the head ignores the body's transform; both render paths place it
		// explicitly each frame.
		_head = new Node3D { Name = "Head", TopLevel = true };
		AddChild(_head);
		_head.GlobalPosition = spawn + Vector3.Up * 1.62f;
		_bodyMesh = new MeshInstance3D { Name = "Body" };
		AddChild(_bodyMesh);
		_visor = new MeshInstance3D();
		_bodyMesh.AddChild(_visor);
		// Set before SetLook, which reads it to show only the local player's shadow.
		_isLocal = role == PlayerRole.Local;
		if (!Game.IsHeadless && role != PlayerRole.ServerSim)
			SetLook(role == PlayerRole.Local ? ClientSettings.Character : Looks.Get(peerId));
		if (role == PlayerRole.Local && !Game.IsHeadless)
		{
			_cam = new Camera3D { Fov = ClientSettings.Fov, Near = 0.015f, Far = 9000f, Current = true };
			_head.AddChild(_cam);
		}
		if (role == PlayerRole.Remote && !Game.IsHeadless)
		{
			_label = new Label3D
			{
				Text = name, FontSize = 48, PixelSize = 0.006f, Position = new Vector3(0, 2.15f, 0),
				Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, OutlineSize = 8,
				Modulate = new Color(0.95f, 0.95f, 0.9f)
			};
			AddChild(_label);
		}
		// The server's copy of a client is simulation only and is never drawn.
		if (role == PlayerRole.ServerSim) Visible = false;
		if (role == PlayerRole.Remote && !Game.IsHeadless)
		{
			// Hit shapes exist only on visible remote copies; PoseExtras moves and rescales them
			// for crouch and mounted heights.
			_hitBody = HitShape(new CapsuleShape3D { Radius = 0.33f, Height = 1.5f }, new Vector3(0, 0.75f, 0), false);
			_hitHead = HitShape(new SphereShape3D { Radius = 0.17f }, new Vector3(0, 1.63f, 0), true);
		}
	}

	public ItemId HeldShown { get; private set; }
	public Node3D HeldModel => _gunModel;
	/// <summary>Draw the held bow: visually at once, and in the wire form so every
	/// viewer sees the same draw. NaN clears it.</summary>
	public void SetBowDraw(float draw)
	{
		// NaN is passed through to both the wire field and the pose; held models that are not bows
		// are left alone.
		if (Real is { } r) r.BowDraw = draw;
		// The model is freed along with its pivot when SetHeld swaps items, so the reference is
		// checked before posing.
		if (_gunModel != null && GodotObject.IsInstanceValid(_gunModel))
		{
			var bow = BowDef.Of(HeldShown);
			if (bow != null) Bows.Pose(_gunModel, bow, draw, true);
		}
	}
	public bool Mounted => State.Has(MoveFlags.Mounted);

	/// <summary>Feet position the player is drawn at: for the local player the
	/// body mesh (interpolation + the step smoother), otherwise the node itself.
	/// Where hands must land for prop contact (resources, design-8) and the local
	/// player's work rays.</summary>
	public Vector3 VisualPos => _bodyMesh != null && Role == PlayerRole.Local ? _bodyMesh.GlobalPosition : GlobalPosition;
	/// <summary>
	/// Builds a static body on layer bit 6 that detects nothing itself (mask 0). It carries the
	/// owning peer id and a head flag as metadata, so a ray that hits it can be mapped back to this
	/// player and zone.
	/// </summary>
	StaticBody3D HitShape(Shape3D shape, Vector3 at, bool head)
	{
		var body = new StaticBody3D { CollisionLayer = 1u << 6, CollisionMask = 0 };
		body.Position = at;
		body.SetMeta("hit_peer", PeerId);
		body.SetMeta("hit_head", head);
		body.AddChild(new CollisionShape3D { Shape = shape });
		AddChild(body);
		return body;
	}
	public void SetHeld(ItemId id)
	{
		// Repeated calls with the same item do nothing, and neither do headless or body-less
		// instances.
		if (id == HeldShown || Game.IsHeadless || _bodyMesh == null) return;
		HeldShown = id;
		_gunPivot?.QueueFree();
		_gunPivot = null;
		var gun = GunDef.Of(id);
		// HeldShown is already updated here, so an unknown item leaves the hands empty and is not
		// retried until a different id is set.
		if (gun == null && !HeldItems.Has(id)) return;
		_gunPivot = new Node3D { Name = "Held" };
		var m = gun != null ? Guns.BuildModel(gun) : HeldItems.Build(id);
		// Initial placement only; PoseExtras overrides the pivot and model positions every frame.
		m.Position = new Vector3(0.17f, -0.10f, -0.38f);
		_gunModel = m;
		_gunPivot.AddChild(m);
		_bodyMesh.AddChild(_gunPivot);
	}
	/// <summary>Pose by state (design-7): crouch height, mounted height, rider
	/// sway; tool hidden while mounted. Returns the height to place the head at.</summary>
	float PoseExtras(float crouchT)
	{
		bool mounted = Mounted;
		// Standing eye height runs from 1.62 m upright to 1.02 m fully crouched, or 1.74 m plus
		// the ride bob when mounted; crouchT 0.5 gives 1.32 m.
		float stand = mounted ? 1.74f + Mounts.RideBob(PeerId)
			: Mathf.Lerp(1.62f, 1.02f, crouchT);
		if (_avatar != null)
		{
			_avatar.Riding = mounted;
			bool hasTool = _gunPivot != null && GunDef.Of(HeldShown) != null;
			_avatar.Armed = hasTool; // a held bow is a carry (design-21)
			_avatar.Gun = hasTool ? HeldShown : ItemId.None;
			// Anything held that is not a gun is passed to the avatar as a tool.
			_avatar.Tool = _gunPivot != null && !hasTool ? HeldShown : ItemId.None;
			_avatar.Sprinting = State.Has(MoveFlags.Sprinting) || _testSprint;
			if (Real is { } body)
			{
				body.RollT = State.RollT;
				body.RollYaw = State.RollYaw;
				body.Sliding = State.Has(MoveFlags.Sliding);
				body.Mantle = State.Has(MoveFlags.Mantling)
					? Mathf.Clamp(State.MantleT, 0.0f, 1.0f) : -1.0f;
				// Normalized mount-animation progress, or -1 when idle. It is routed to Mounting
				// or Dismounting depending on the direction of the switch.
				float anim = MountAnimating && _mountDur > 0
					? 1 - _mountT / _mountDur : -1;
				body.Mounting = mounted ? anim : -1;
				body.Dismounting = mounted ? -1 : anim;
			}
			_avatar.Root.Position = new Vector3(0, mounted ? 0.14f + Mounts.RideBob(PeerId) : 0, 0);
		}
		// Hit shapes without the prop skeleton (design-9).
		if (_hitHead != null && _hitBody != null)
		{
			// The head sphere tracks eye height, and the body capsule is stretched from its 1.62 m
			// design height. Fully crouched (1.02 m) gives a vertical scale of 0.63 centred at
			// 0.47 m.
			_hitHead.Position = new Vector3(0, stand + 0.02f, 0);
			_hitBody.Position = new Vector3(0, stand * 0.46f, 0);
			_hitBody.Scale = new Vector3(1, stand / 1.62f, 1);
		}
		if (_gunPivot != null)
		{
			// For the local player, the held model shows only while the full body is shown
			// (look-back or free look). It hides for everyone while the body is stroking.
			_gunPivot.Visible = (!_isLocal || _bodyShown) && !(Real?.Stroking ?? false);
			if (_avatar?.GunHold is { } pose && _gunModel != null)
			{
				// A real item model: held exactly where it spawns, so the hold
				// point is authored (design-21 §5).
				_gunPivot.Transform = pose;
				_gunModel.Position = Vector3.Zero;
			}
			else
			{
				// Placeholders sit further forward of the body; real models (the
				// wizard, design-19) are posed per-model and already sit in hand.
				bool sidearm = GunDef.Of(HeldShown) != null;
				_gunPivot.Position = new Vector3(0, stand - 0.16f, 0);
				// Only guns follow the view pitch; other placeholders hang level.
				_gunPivot.Rotation = new Vector3(sidearm ? Pitch : 0, 0, 0);
				if (_gunModel != null)
					_gunModel.Position = sidearm
						? new Vector3(0.17f, -0.10f, -0.38f) : new Vector3(0.3f, -0.62f, -0.22f);
			}
		}
		return stand;
	}
	Node3D _gunPivot, _gunModel;  // gun or picked-up item, child of body
	IBody _avatar;            // the body on either pipeline
	RealBody Real => _avatar is WizardBody wb ? wb.Inner : _avatar as RealBody;
	bool _isLocal;
	bool _bodyShown;

	public void SetLook(Appearance look)
	{
		// Stored even when headless, so effects can read the appearance without a body.
		LookData = look;
		if (Game.IsHeadless || _bodyMesh == null) return;
		// The previous avatar is freed and replaced; pose fields set on it are restored by the
		// next PoseExtras.
		_avatar?.Root.QueueFree();
		_avatar = Wizard.TryCreate(look) ?? (IBody)new Avatar(look);
		_bodyMesh.AddChild(_avatar.Root);
		_avatar.SetShadowsOnly(_isLocal && !_bodyShown); // shadow, never first-person sight
	}
	/// <summary>Shows the full body, or for the local first-person view only its shadow.</summary>
	void SetBodyVisible(bool shown)
	{
		// Acts only on a change, so the per-frame calls from _Process leave the avatar alone.
		if (shown != _bodyShown)
		{
			_bodyShown = shown;
			_avatar?.SetShadowsOnly(_isLocal && !shown);
		}
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Free look takes the mouse first and returns. Body Yaw and Pitch, and with them the
		// movement input, stay fixed while the camera orbits.
		if (Role == PlayerRole.Local && !InputBlocked && _freeHeld
			&& e is InputEventMouseMotion fm && Input.MouseMode == Input.MouseModeEnum.Captured)
		{
			_freeYaw -= Mathf.DegToRad(fm.Relative.X * ClientSettings.Sensitivity);
			_freePitch = Mathf.Clamp(_freePitch - Mathf.DegToRad(fm.Relative.Y * ClientSettings.Sensitivity),
				Mathf.DegToRad(-85), Mathf.DegToRad(80));
			return;
		}
		if (Role == PlayerRole.Local && !InputBlocked
			&& e is InputEventMouseMotion mm && Input.MouseMode == Input.MouseModeEnum.Captured)
		{
			// Body look scales by the settings sensitivity and the weapon's aim multiplier; pitch
			// stops at ±89° and yaw wraps into -π to π.
			Yaw -= Mathf.DegToRad(mm.Relative.X * ClientSettings.Sensitivity * Guns.AimSensitivity);
			Pitch -= Mathf.DegToRad(mm.Relative.Y * ClientSettings.Sensitivity * Guns.AimSensitivity);
			Pitch = Mathf.Clamp(Pitch, Mathf.DegToRad(-89), Mathf.DegToRad(89));
			Yaw = Mathf.Wrap(Yaw, -Mathf.Pi, Mathf.Pi);
		}
	}

	/// <summary>
	/// Environment switches are read once when the class loads, so changing them needs a restart.
	/// </summary>
	static readonly bool _reconAll = Environment.GetEnvironmentVariable("ZALTANIA_RECON_ALL") == "1";
	static readonly bool _reconLog = Environment.GetEnvironmentVariable("ZALTANIA_RECON_LOG") == "1";
	/// <summary>
	/// Lets a server-side bot rewrite the gathered input in place before it is simulated.
	/// </summary>
	public delegate void BotInputFn(ref MoveInput input);
	public BotInputFn BotInput;
	public MoveSim.Events LastEvents;

	static readonly bool _testSprint = Environment.GetEnvironmentVariable("ZALTANIA_VM_TEST") == "sprint";
	static readonly bool _testSide = Environment.GetEnvironmentVariable("ZALTANIA_LOOKSIDE") == "1";
	static readonly bool _forceLookBack = Environment.GetEnvironmentVariable("ZALTANIA_LOOKBACK") == "1";
	public Appearance? LookData; // the appearance this body is dressed in (for hit/water FX)
	bool _freeHeld;
	float _freeYaw, _freePitch, _freeT;
	public bool FreeLooking => _freeT > 0.001f;

	void FreeLookFrame(float dt)
	{
		// The hold is ignored when input is blocked, when running headless, or when no free_look
		// action is mapped.
		bool held = !InputBlocked && !Game.IsHeadless && InputMap.HasAction("free_look")
			&& Input.IsActionPressed("free_look");
		if (_testFree != null) held = true;
		if (held && !_freeHeld)
		{
			_freeYaw = Yaw;
			// Seeded from the body's view so the orbit starts where the player was looking; free
			// pitch is limited to -85° to 80°.
			_freePitch = Mathf.Clamp(Pitch, Mathf.DegToRad(-85), Mathf.DegToRad(80));
			// Preview only (design-11): ZALTANIA_FREELOOK="sideDeg,pitchDeg"
			// lets the drift review hold the free look at exact angles instead
			// of random mouse motion through a synthesized event.
			if (_testFree != null)
			{
				var parts = _testFree.Split(',');
				// Malformed values keep the angles taken from the body.
				if (parts.Length == 2
					&& float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float sg)
					&& float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float pg))
				{
					_freeYaw = Yaw + Mathf.DegToRad(sg);
					_freePitch = Mathf.DegToRad(pg);
				}
			}
		}
		_freeHeld = held;
		// The blend weight moves at 1/0.16 per second, so free look fully engages or releases in
		// 0.16 s.
		_freeT = Mathf.MoveToward(_freeT, held ? 1 : 0, dt / 0.16f);
		if (_freeT <= 0.001f || _cam == null) return;
		// Free look (design-11): the camera orbits on its own and the
		// body keeps running its own thing — the camera never drags the feet.
		var anchor = _head.GlobalPosition + Vector3.Up * (Mounted ? 0.9f : 0.15f);
		var basis = Basis.FromEuler(new Vector3(_freePitch, _freeYaw, 0), EulerOrder.Yxz);
		var pos = anchor + basis.Z * (Mounted ? 8.5f : 3.3f);
		var q = PhysicsRayQueryParameters3D.Create(anchor, pos, Layers.Solid);
		q.Exclude = RayExclude();
		var hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
		// A hit pulls the camera 0.25 m back toward the anchor, and the ground check then keeps it
		// at least 0.3 m above terrain.
		if (hit.Count > 0) pos = (Vector3)hit["position"] + (anchor - pos).Normalized() * 0.25f;
		float gy = GroundHeight(pos.X, pos.Z) + 0.3f;
		if (pos.Y < gy) pos.Y = gy;
		// Smoothstep of the ramp: 0.5 stays 0.5 and 0.25 becomes 0.156, so the move away from the
		// head starts and ends gently.
		float t = _freeT * _freeT * (3 - 2 * _freeT);
		var here = Basis.FromEuler(new Vector3(Pitch, Yaw, 0), EulerOrder.Yxz);
		_cam.TopLevel = true;
		_cam.GlobalTransform = new Transform3D(here.Slerp(basis, t).Orthonormalized(),
			_head.GlobalPosition.Lerp(pos, t));
		// Runs after the normal camera logic each frame, so free look overrides it. On release,
		// the early return leaves the camera that code already set.
		SetBodyVisible(true);
	}

	MoveInput GatherInput()
	{
		// Yaw, Pitch and Hotbar are recorded even when input is blocked, so the sim always
		// receives the current view.
		var i = new MoveInput { Tick = _tick, Yaw = Yaw, Pitch = Pitch, Hotbar = (byte)Hotbar };
		if (!InputBlocked && !Game.IsHeadless)
		{
			var mv = Input.GetVector("move_left", "move_right", "move_back", "move_forward");
			i.MoveX = mv.X; i.MoveY = mv.Y;
			// Test-only overrides: ZALTANIA_HOTBAR and ZALTANIA_WALK drive
			// the hotbar and walking without a keyboard.
			if (_testHotbar != null) { Hotbar = int.Parse(_testHotbar); i.Hotbar = (byte)Hotbar; }
			if (_testWalk != null)
			{
				// "w" forward, plus optional modifiers: "w,sprint"
				i.MoveY = float.Parse(_testWalk.Split(',')[0], CultureInfo.InvariantCulture);
				if (_testWalk.Contains("sprint")) i.Buttons |= MoveButtons.Sprint;
			}
			if (Input.IsActionPressed("jump"))   i.Buttons |= MoveButtons.Jump;
			if (Input.IsActionPressed("sprint")) i.Buttons |= MoveButtons.Sprint;
			if (Input.IsActionPressed("crouch")) i.Buttons |= MoveButtons.Crouch;
			if (Input.IsActionPressed("roll"))   i.Buttons |= MoveButtons.Roll;
			if (Input.IsActionPressed("primary")) i.Buttons |= MoveButtons.Primary;
			// Aim is a held-weapon stance (design-19): ADS, or scoping a ride lance.
			if (Guns.Aiming || (Mounted && !ViewTurnedAway && Input.IsActionPressed("secondary")))
				i.Buttons |= MoveButtons.Aim;
		}
		if (BotInput != null) BotInput.Invoke(ref i); // server setup (design-20): the hireling's bot
		if (_testJump && _tick % 72 < 6) i.Buttons |= MoveButtons.Jump; // ~1.2 s pulse
		if (_testRoll && _tick % 120 < 6) i.Buttons |= MoveButtons.Roll;
		// During the mount animation, movement is zeroed and every button except Primary and
		// Aim is cleared, keeping the body inside the motion.
		if (MountAnimating) { i.MoveX = i.MoveY = 0; i.Buttons &= MoveButtons.Primary | MoveButtons.Aim; }
		return i;
	}

	/// <summary>Position at a physics tick with interpolation + present step-up smoothing.</summary>
	Vector3 _prevPos, _curPos;
	float _bobT;
	float _bobAmp;
	float _landDip;
	float _roll;
	float _lookBackT;
	public bool LookingBack;
	float _sendAccum;
	public int Reconciliations;
	double _remoteClock;

	/// <summary>
	/// A waiting server snapshot is applied first, so this tick's local step starts from the
	/// reconciled state. Non-local roles stop there; the server drives its copy through ServerTick.
	/// </summary>
	public override void _PhysicsProcess(double delta)
	{
		if (_srvWaiting)
		{
			_srvWaiting = false;
			ApplyServerState(in _srvLatest);
		}
		if (Role != PlayerRole.Local) return;
		// The tick advances before gathering, so the input, the stepped state and both history
		// slots share the new tick.
		_tick++;
		var input = GatherInput();
		_prevPos = _curPos;
		LastEvents = MoveSim.Step(this, _capsule, _shape, ref State, in input, GroundHeight, MapHalf, MapHalfZ);
		// Preview only (design-11): report each roll's start and the ground it
		// actually covered. Printing every step floods the capture for a minute.
		if (_testRoll && (LastEvents.RollStarted || LastEvents.RollEnded))
		{
			if (LastEvents.RollStarted)
			{
				_rollFrom = State.Pos;
				Game.Log($"ROLL start tick={State.Tick} yaw={State.RollYaw:0.00}");
			}
			if (LastEvents.RollEnded)
			{
				var gone = new Vector2(State.Pos.X - _rollFrom.X, State.Pos.Z - _rollFrom.Z);
				Game.Log($"ROLL end dist={gone.Length():0.00}");
			}
		}
		// Landing dip: a landing faster than 6 m/s dips 0.22 m with fall damage or 0.08 m without.
		// Any landing dips at least 0.075 m and a jump at least 0.04 m.
		if (LastEvents.Landed && -State.FallVel > 6f)
			_landDip = Mathf.Min(0.22f, LastEvents.FallDamage > 0 ? 0.22f : 0.08f);
		if (LastEvents.Landed) _landDip = Mathf.Max(_landDip, 0.075f);
		if (LastEvents.Jumped) _landDip = Mathf.Max(_landDip, 0.04f);
		_curPos = State.Pos;
		if (LastEvents.StepRise > 0)
		{
			_prevPos.Y += LastEvents.StepRise; // present at the old height, settle up
			// The lag is capped at 0.7 m. _Process subtracts it and decays it by e^(-13 dt), so a
			// 0.3 m step is down to about 0.08 m after 0.1 s.
			_stepLag = Mathf.Min(_stepLag + LastEvents.StepRise, 0.7f);
		}

		// Both rings are indexed by tick modulo 256; ApplyServerState compares against the state
		// slot for the server's tick.
		_inputHist[_tick % 256] = input;
		_stateHist[_tick % 256] = State;
		if (!Authoritative)
		{
			// Unconfirmed inputs are kept for replay, at most the newest 120. Each send repeats
			// the last three, so a single lost packet loses no inputs.
			_pending.Add(input);
			if (_pending.Count > 120) _pending.RemoveRange(0, _pending.Count - 120);
			SendInputs();
		}
		// Host: an authoritative body reports its own fall damage.
		if (Authoritative && LastEvents.FallDamage > 0) World.I?.OnLocalAuthorityDamage(LastEvents.FallDamage);
	}
	void SendInputs()
	{
		// Jitter: a roll below the percentage skips this send and the next one. The send after
		// that always goes out before another roll.
		if (_testJitter > 0)
		{
			if (_testHold == 2) { _testHold = 1; return; }
			if (_testHold == 1) _testHold = 0;
			else if (_testRng.Next(100) < _testJitter) { _testHold = 2; return; }
		}
		using var w = new NetWriter();
		// Packet layout is one count byte followed by up to three inputs, oldest first.
		int n = Math.Min(3, _pending.Count);
		w.B((byte)n);
		for (int k = _pending.Count - n; k < _pending.Count; k++) _pending[k].Write(w);
		World.I?.SendInput(w.ToArray());
	}

	/// <summary>
	/// Server snapshot for us: reconcile (ADR-0003). Authoritative-host bodies
	/// (ADR-0001) simulate themselves and ignore corrections.
	/// </summary>
	MoveState _srvLatest;
	bool _srvWaiting;
	public void OnServerState(in MoveState srv)
	{
		// Health is taken from every snapshot at once, while the state waits for the next physics
		// tick. A snapshot older than the one already waiting is discarded.
		if (Role != PlayerRole.Local || Authoritative) return;
		State.Health = srv.Health;
		if (_srvWaiting && srv.Tick < _srvLatest.Tick) return;
		_srvLatest = srv;
		_srvWaiting = true;
	}

	void ApplyServerState(in MoveState srv)
	{
		int drop = 0;
		while (drop < _pending.Count && _pending[drop].Tick <= srv.Tick) drop++;
		if (drop > 0) _pending.RemoveRange(0, drop);
		State.Health = srv.Health;

		var mine = _stateHist[srv.Tick % 256];
		// A reconcile is needed if any of these hold: the slot no longer holds that tick
		// (overwritten or never written); the position is off by more than 5 cm; the floor, slide
		// or mantle flags differ; or stamina differs by more than 3.
		bool diverged = mine.Tick != srv.Tick || mine.Pos.DistanceSquaredTo(srv.Pos) > 0.05f * 0.05f
			|| (mine.Flags & (MoveFlags.OnFloor | MoveFlags.Sliding | MoveFlags.Mantling)) !=
			   (srv.Flags & (MoveFlags.OnFloor | MoveFlags.Sliding | MoveFlags.Mantling))
			|| Mathf.Abs(mine.Stamina - srv.Stamina) > 3f;
		if (!diverged) return; // server matched us
		Reconciliations++;
		// With logging on, reports the 1st, 21st, 41st reconcile and so on, or every one when
		// RECON_ALL is set.
		if (_reconLog && (Reconciliations % 20 == 1 || _reconAll))
			Game.Log($"RECON #{Reconciliations} tick {srv.Tick} have {mine.Tick}: pos off {mine.Pos.DistanceTo(srv.Pos):0.000} (mine {mine.Pos:0.00} server {srv.Pos:0.00}) flags {mine.Flags}/{srv.Flags} stamina {mine.Stamina:0.0}/{srv.Stamina:0.0}");

		// Replay the pending inputs from the server state through the same step
		// code the server runs (NETCODE.md).
		float savedYaw = Yaw, savedPitch = Pitch;
		State = srv;
		foreach (var i in _pending)
		{
			MoveSim.Step(this, _capsule, _shape, ref State, in i, GroundHeight, MapHalf, MapHalfZ);
			// History is rewritten with the replayed states, so the next snapshot is compared
			// against the corrected prediction.
			_stateHist[i.Tick % 256] = State;
		}
		Yaw = savedYaw; Pitch = savedPitch;
		_curPos = State.Pos;
		// Moving only the previous position halfway spreads the correction over the frame
		// interpolation.
		_prevPos = _prevPos.Lerp(_curPos, 0.5f); // soft visual correction instead of a warp
	}

	// --- server-side driving ---
	public void EnqueueInputs(byte[] data, double now)
	{
		// Decodes the packet written by SendInputs. Inputs at or below the newest tick already
		// queued are repeats from the resend window and are skipped.
		using var r = new NetReader(data);
		int n = r.B();
		for (int k = 0; k < n; k++)
		{
			var i = MoveInput.Read(r);
			if (i.Tick > _lastInputTick)
			{
				// The queue holds at most 61 inputs; on overflow the oldest is dropped before the
				// new one is added.
				if (_inputQueue.Count > 60) _inputQueue.Dequeue(); // drop oldest on overflow
				_inputQueue.Enqueue(i);
				_lastInputTick = i.Tick;
				LastInputTime = now;
			}
		}
		if (n > 0) Hotbar = _lastInput.Hotbar;
	}

	readonly MoveInput[] _inputHist = new MoveInput[HistorySize]; // client: what we sent, for reconciliation
	readonly MoveState[] _stateHist = new MoveState[HistorySize];
	readonly List<MoveInput> _pending = new();

	readonly Queue<MoveInput> _inputQueue = new();
	MoveInput _lastInput;
	/// <summary>
	/// Only ever increases; any input at or below it counts as already received.
	/// </summary>
	uint _lastInputTick;
	public double LastInputTime, LastStateSent;

	int _inputCredit = 60; // tokens: +1 per tick up to 90, -1 per PROCESSED input

	/// <summary>Server only: runs buffered inputs through the sim and returns the
	/// combined events (fall damage, landing, jump).</summary>
	public MoveSim.Events ServerTick()
	{
		var ev = new MoveSim.Events();
		// The credit limits how many inputs a tick may run. A client sending faster than the tick
		// rate drains it and is then held to one input per tick. With a backlog of 20, four run
		// per tick for a net drain of 3, so a full 60 lasts about 20 ticks.
		_inputCredit = Math.Min(_inputCredit + 1, 90);
		int iterations;
		if (_inputQueue.Count == 0)
		{
			// No fresh input for 45 ticks: repeat the last one with movement and
			// jump cleared, so the sim keeps running (friction, stamina, fall
			// damage) (ADR-0003).
			if (++_starved <= 45) return ev;
			_lastInput.Buttons &= ~MoveButtons.Jump;
			_lastInput.MoveX = _lastInput.MoveY = 0;
			var ev2 = MoveSim.Step(this, _capsule, _shape, ref State, in _lastInput, GroundHeight, MapHalf, MapHalfZ);
			ev.FallDamage += ev2.FallDamage;
			ev.Landed |= ev2.Landed;
			return ev;
		}
		_starved = 0;
		// Consume more per tick when inputs arrive in late bursts, so the
		// simulation stays current.
		int backlog = _inputQueue.Count;
		// A backlog of up to 3 runs one input, 4 to 12 runs two, and more runs four.
		iterations = backlog <= 3 ? 1 : backlog <= 12 ? 2 : 4;
		for (int k = 0; k < iterations && _inputQueue.Count > 0 && _inputCredit > 0; k++)
		{
			var input = _inputQueue.Dequeue();
			_inputCredit--;
			_lastInput = input;
			Hotbar = input.Hotbar;
			// Look follows each input, so AimRay on the server matches the input being simulated.
			Yaw = input.Yaw; Pitch = input.Pitch;
			var step = MoveSim.Step(this, _capsule, _shape, ref State, in input, GroundHeight, MapHalf, MapHalfZ);
			ev.FallDamage += step.FallDamage;
			ev.Landed |= step.Landed;
			ev.Jumped |= step.Jumped;
		}
		return ev;
	}

	/// <summary>
	/// Hard teleport: sim state, body transform, interpolation buffers, and
	/// pending intents all move together, or snapshots drag it back (the
	/// portal-net-late bug — see NETCODE.md "Server teleport").
	/// </summary>
	public void Teleport(Vector3 pos)
	{
		// Roll and mantle are cancelled along with all velocity, so the body arrives standing
		// still.
		State.Pos = pos; State.Vel = Vector3.Zero; State.FallVel = 0;
		State.Set(MoveFlags.Mantling, false); State.RollT = 0;
		GlobalPosition = pos;
		_prevPos = _curPos = pos;
		_inputQueue.Clear();
		_pending.Clear();
		_snaps.Clear();
	}

	// --- remote ---
	struct Snap { public double T; public Vector3 Pos; public float Yaw, Pitch; public MoveFlags Flags; public float RollT, RollYaw; }
	/// <summary>
	/// Remote snapshot buffer, oldest first, capped at 30 entries.
	/// </summary>
	readonly List<Snap> _snaps = new();

	public void PushSnapshot(Vector3 pos, float yaw, float pitch, MoveFlags flags,
		double now, float rollT = 0f, float rollYaw = 0f)
	{
		_snaps.Add(new Snap { T = now, Pos = pos, Yaw = yaw, Pitch = pitch, Flags = flags,
			RollT = rollT, RollYaw = rollYaw });
		if (_snaps.Count > 30) _snaps.RemoveAt(0);
		// State mirrors the newest snapshot at once, ahead of the delayed interpolated drawing.
		State.Pos = pos;
		State.Flags = flags;
	}

	float _stepLag;

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		if (Role == PlayerRole.Remote)
		{
			// Renders 100 ms behind the engine clock in seconds, so the now passed to PushSnapshot
			// must come from that same clock.
			_remoteClock = Time.GetTicksMsec() / 1000.0;
			double t = _remoteClock - 0.100;
			if (_snaps.Count >= 2)
			{
				int i = _snaps.Count - 1;
				while (i > 0 && _snaps[i - 1].T > t) i--;
				var a = _snaps[Math.Max(0, i - 1)];
				var b = _snaps[i];
				// f may reach 1.2, extrapolating 20% past b when the next snapshot is late. For a
				// at 10.00 s, b at 10.05 s and t at 10.03 s, f is 0.6.
				float f = b.T > a.T ? (float)Mathf.Clamp((t - a.T) / (b.T - a.T), 0, 1.2) : 1;
				GlobalPosition = a.Pos.Lerp(b.Pos, f);
				Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, f);
				Pitch = Mathf.Lerp(a.Pitch, b.Pitch, f);
				State.Flags = b.Flags;
				// Roll progress blends only within one ongoing roll; a new or ended roll takes b's
				// value directly.
				State.RollT = b.RollT <= 0 ? 0
					: a.RollT > 0 && a.RollT <= b.RollT ? Mathf.Lerp(a.RollT, b.RollT, Mathf.Min(f, 1f))
					: b.RollT;
				State.RollYaw = b.RollYaw;
				// Mantle progress is not in the snapshot, so it advances locally at 1/0.42 per
				// second while the flag is set.
				State.MantleT = State.Has(MoveFlags.Mantling) ? State.MantleT + dt / 0.42f : 0;
			}
			else if (_snaps.Count == 1)
				GlobalPosition = _snaps[0].Pos;
			// The mount offset is added after interpolation, so MountAnim judges the gap against
			// the interpolated position.
			GlobalPosition += MountAnim(GlobalPosition, dt);
			// Visuals
			float ct = State.Has(MoveFlags.Crouched) ? 1f : 0f;
			// Crouch blends at 7 per second, about 0.14 s from standing to fully crouched.
			State.CrouchT = Mathf.MoveToward(State.CrouchT, ct, dt * 7f);
			_bodyMesh.Rotation = new Vector3(0, Yaw, 0);
			_visor.Rotation = new Vector3(Pitch, 0, 0);
			float standH = PoseExtras(State.CrouchT);
			_avatar?.Animate(_bodyMesh.GlobalPosition, Pitch, State.CrouchT,
				State.Has(MoveFlags.OnFloor), dt);
			_head.GlobalPosition = GlobalPosition + Vector3.Up * standH;
			Mounts.AfterPlayerFrame(this, dt);
		}
		else if (Role == PlayerRole.Local)
		{
			// Draws between the last two physics positions by the engine's interpolation fraction,
			// lowered by the remaining step lag.
			float f = (float)Engine.GetPhysicsInterpolationFraction();
			var pos = _prevPos.Lerp(_curPos, f);
			_stepLag = _stepLag < 0.002f ? 0 : _stepLag * Mathf.Exp(-13f * dt);
			pos.Y -= _stepLag;
			// Mount/dismount motion offsets the drawn position.
			pos += MountAnim(pos, dt);
			// Pose (design-7): crouch then sprint (tighter squat), mounted
			// standing height, rider sway, tool holster.
			float headH = PoseExtras(State.CrouchT);
			// Head behavior (design-11): head bob scales with speed, a landing
			// dip settles, and strafing leans the head a degree or two into the
			// movement.
			var flatV = new Vector3(State.Vel.X, 0, State.Vel.Z);
			float speed = flatV.Length();
			bool bobbing = ClientSettings.HeadBob && State.Has(MoveFlags.OnFloor) && speed > 0.8f
				&& !State.Has(MoveFlags.Sliding) && !Mounted;
			// Bob strength follows speed, from 0.35 up to full at 7.9 m/s, and eases at 6 per
			// second; the phase also runs faster with speed.
			_bobAmp = Mathf.MoveToward(_bobAmp, bobbing ? Mathf.Clamp(speed / 7.9f, 0.35f, 1f) : 0f, dt * 6f);
			if (bobbing) _bobT += dt * (5.5f + speed * 0.9f);
			// The vertical bob runs at twice the sideways sway's frequency: at full strength ±0.03
			// m vertically and ±0.02 m sideways.
			float bobAmt = Mathf.Sin(_bobT * 2f) * 0.030f * _bobAmp;
			float sway = Mathf.Cos(_bobT) * 0.020f * _bobAmp;
			// The landing dip recovers at a fixed rate.
			_landDip = Mathf.MoveToward(_landDip, 0f, dt * 0.9f);
			// Strafe head roll while moving, up to a couple of degrees (design-11).
			float targetRoll = State.Has(MoveFlags.Sliding) ? Mathf.DegToRad(-4f)
				: (-flatV.Dot(MoveSim.Right(Yaw))) / 7.9f * Mathf.DegToRad(1.5f);
			_roll = Mathf.Lerp(_roll, targetRoll, dt * 8f);
			var right = MoveSim.Right(Yaw);
			_head.GlobalPosition = pos + Vector3.Up * (headH + bobAmt - _landDip) + right * sway;
			_head.Rotation = new Vector3(Pitch, Yaw, _roll);
			_bodyMesh.GlobalPosition = pos;
			_bodyMesh.Rotation = new Vector3(0, Yaw, 0);
			_visor.Rotation = new Vector3(Pitch, 0, 0);
			_avatar?.Animate(_bodyMesh.GlobalPosition, Pitch, State.CrouchT,
				State.Has(MoveFlags.OnFloor), dt);
			// FOV: weapon zoom plus the mount's kick.
			float targetFov = Guns.Fov(ClientSettings.Fov) + Mounts.FovKick(this);
			if (_cam != null && Mathf.Abs(_cam.Fov - targetFov) > 0.02f) _cam.Fov = targetFov;
			// Operator precedence lets the forced look-back apply even when input is blocked. The
			// weight jumps straight to 0 or 1.
			bool lookback = !InputBlocked && !Game.IsHeadless && Input.IsActionPressed("look_back") || _forceLookBack;
			_lookBackT = lookback ? 1f : 0f;
			LookingBack = lookback && !_testSide;
			// The held viewmodel is always player-drawn (design-11): the glued
			// camera shows it in place, the third-person cameras show it on the hand.
			if (_cam != null && !_testSide)
			{
				_cam.TopLevel = false;
				_cam.Position = CamOffset;
				if (lookback) _cam.GlobalBasis = Basis.FromEuler(new Vector3(Pitch, Yaw + Mathf.Pi, 0), EulerOrder.Yxz);
				else _cam.Basis = Basis.Identity;
				SetBodyVisible(false);
			}
			else if (_cam != null)
			{
				var fwd = MoveSim.Forward(Yaw);
				var spot = LookBackPos(pos, headH, fwd);
				// Testing-only angle check: ZALTANIA_LOOKSIDE=1 puts the camera
				// at shoulder height on the body's right.
				if (_testSide) spot = _head.GlobalPosition + right * 1.9f + fwd * 1.1f - Vector3.Up * 0.25f;
				// The camera is top level only while the weight is above zero, so it can be placed
				// in world space.
				_cam.TopLevel = _lookBackT > 0.001f;
				if (_cam.TopLevel)
				{
					var glued = _head.GlobalPosition;
					var camPos = glued.Lerp(spot, _lookBackT);
					var aim = glued + fwd * 0.5f;
					if (_testSide) aim = glued + fwd * 0.25f - Vector3.Up * 0.35f;
					_cam.GlobalPosition = camPos;
					var want = Basis.LookingAt((aim - spot).Normalized(), Vector3.Up);
					// Ride with the body's own lean while easing to the new view.
					var lean = _head.GlobalTransform.Basis;
					// Blends from the head's rolled basis toward the basis looking at the aim
					// point, by the same weight.
					_cam.GlobalTransform = new Transform3D(lean.Slerp(want, _lookBackT), camPos);
					SetBodyVisible(true); // the player wanted to look around (design-11)
				}
				else
				{
					_cam.Position = CamOffset;
					_cam.Basis = Basis.Identity;
					SetBodyVisible(false); // glued again: back to first-person
				}
			}
			// Runs after the cameras above, so an active free look replaces their transform.
			FreeLookFrame(dt);
			Mounts.AfterPlayerFrame(this, dt);
		}

		// Camera spot in front of the body looking back at it, pulled in by walls
		// and kept above the ground.
		Vector3 LookBackPos(Vector3 feet, float eyeH, Vector3 forward)
		{
			// Mounted, the spot is 5.6 m ahead, 3.4 m right and 1.1 m above eye height; on foot it
			// is 2.6 m ahead and 0.35 m up. A wall pulls it 0.25 m back toward the body, and it
			// stays at least 0.3 m above ground.
			var spot = Mounted
				? feet + Vector3.Up * (eyeH + 1.1f) + forward * 5.6f + MoveSim.Right(Yaw) * 3.4f
				: feet + Vector3.Up * (eyeH + 0.35f) + forward * 2.6f;
			var q = PhysicsRayQueryParameters3D.Create(feet + Vector3.Up * eyeH, spot, Layers.Solid);
			q.Exclude = RayExclude();
			var hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
			if (hit.Count > 0) spot = (Vector3)hit["position"] - forward * 0.25f;
			float gy = GroundHeight(spot.X, spot.Z) + 0.3f;
			if (spot.Y < gy) spot.Y = gy;
			return spot;
		}
	}
	public Godot.Collections.Array<Rid> RayExclude()
	{
		// Rays skip this body and any mount it rides, so a ray from the head hits neither.
		var ex = new Godot.Collections.Array<Rid> { GetRid() };
		var m = Mounts.RiddenBody(this);
		if (m != null) ex.Add((Rid)m);
		return ex;
	}
	/// <summary>Camera ray in world space: from the head along the full pitch,
	/// independent of the view lag and the look-back camera (design-9).</summary>
	public (Vector3 From, Vector3 To) AimRay(float distance)
	{
		var org = _head.GlobalPosition;
		// Yaw 0 and pitch 0 point along -Z, and positive pitch tilts up. The origin is the head
		// node, never the camera.
		var dir = new Vector3(-Mathf.Sin(Yaw) * Mathf.Cos(Pitch), Mathf.Sin(Pitch),
			-Mathf.Cos(Yaw) * Mathf.Cos(Pitch));
		return (org, org + dir * distance);
	}
	/// <summary>Simple world query on this body (checks, interactions, tests).
	/// Must never swallow the target's own hit shapes (design-9 §12).</summary>
	public Dictionary Raycast(float distance, uint mask)
	{
		var (from, to) = AimRay(distance);
		var q = PhysicsRayQueryParameters3D.Create(from, to, mask);
		q.Exclude = RayExclude();
		return GetWorld3D().DirectSpaceState.IntersectRay(q);
	}
	StaticBody3D _hitBody, _hitHead;
	public Vector3? RiderHand(bool right)
	{
		// Prefers the real body's hand; otherwise estimates the position from the body mesh
		// transform.
		if (Real is { } body) return body.HandWorld(right); // the hand itself (§2.3)
		if (_bodyMesh == null) return null;

		// World offset in the body's own frame: hand toward the right shoulder, up to the
		// shoulder height, a touch forward. Generic, no bone lookup.
		float dir = right ? 0.16f : -0.16f;
		// In the body's frame: 0.16 m to the side, 1.19 m up and 0.38 m along the body's -Z.
		return _bodyMesh.GlobalTransform * new Vector3(dir, 1.19f, -0.38f);
	}
	static readonly bool _testJump = Environment.GetEnvironmentVariable("ZALTANIA_JUMP") == "1";
	static readonly bool _testRoll = Environment.GetEnvironmentVariable("ZALTANIA_ROLL") == "1";
	Vector3 _rollFrom;
	static readonly string _testHotbar = Environment.GetEnvironmentVariable("ZALTANIA_HOTBAR");
	static readonly string _testWalk = Environment.GetEnvironmentVariable("ZALTANIA_WALK");
	static readonly string _testFree = Environment.GetEnvironmentVariable("ZALTANIA_FREELOOK");
	/// <summary>
	/// Jitter percentage; an unset or non-numeric value gives 0 and disables send skipping.
	/// </summary>
	static readonly int _testJitter = int.TryParse(Environment.GetEnvironmentVariable("ZALTANIA_NET_JITTER"), out var tj) ? tj : 0;
	/// <summary>
	/// The fixed seed makes the pattern of skipped sends repeat from run to run.
	/// </summary>
	static readonly Random _testRng = new(7);
	int _testHold;

	/// <summary>
	/// Consecutive ServerTick calls with an empty queue; reset as soon as input is available.
	/// </summary>
	int _starved;

}
