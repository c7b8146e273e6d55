/*
 * Advances a player body by one fixed 1/60 s tick at a time. Step reads the buttons and stick from
 * a MoveInput, edits the caller's MoveState in place and returns an Events record of what happened
 * that tick. The MoveState, not the physics node, carries position and velocity between ticks:
 * Step first moves the body to the stored position and writes the result back at the end. Mounted
 * riders leave Step early for one of two mount steppers, and a mantle in progress follows its own
 * scripted path. Every other tick runs crouch, roll, slide, ground or air motion, jump, mantle
 * check, wading or swimming, step-up, landing and map clamping in that order, using the static
 * WaterAt hook and a terrain-height callback supplied by the caller.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// Fixed-tick player movement: one call to <see cref="Step"/> advances the body by <see cref="Dt"/>
/// from a <see cref="MoveState"/> and a <see cref="MoveInput"/>. Mounted riders are routed to the
/// flying-mount or ground-mount stepper.
/// </summary>
public static class MoveSim
{
    /// <summary>
    /// Returns true when there is water at the given X and Z, and gives the surface height and a
    /// horizontal flow whose X and Y components are applied as world X and Z.
    /// </summary>
    public delegate bool WaterQuery(float x, float z, out float surface, out Vector2 flow);

    /// Water lookup supplied by the world; null means there is no water anywhere.
    public static WaterQuery WaterAt;

    public const float SwimDepth = 1.3f;
    public const float SwimSpeed = 2.6f;
    public const float SwimFast = 3.9f;

    /// <summary>
    /// Every per-second rate in this class is multiplied by this tick length, so speeds are in
    /// metres per second and accelerations in metres per second squared.
    /// </summary>
    public const float Dt = 1f / 60f;
    public const float WalkSpeed = 5.2f;
    public const float SprintSpeed = 7.9f;
    public const float CrouchSpeed = 2.4f;
    public const float SlideStartSpeed = 9.6f;
    public const float SlideDecel = 6f;
    public const float SlideMaxTime = 1.4f;
    public const float SlideMinSpeed = 2.6f;
    public const float GroundAccel = 42f;
    public const float GroundDecel = 62f;
    public const float GroundTurn = 80f;
    public const float AirAccel = 9f;
    /// <summary>
    /// Read only by the downhill boost while sliding; airborne motion uses GravityUp and
    /// GravityDown instead.
    /// </summary>
    public const float Gravity = 21f;
    public const float JumpVelocity = 6.5f;
    public const float GravityUp = 25f;
    public const float GravityDown = 31f;
    public const float MaxFallSpeed = 45f;

    public const float StaminaMax = 100f;
    public const float SprintDrain = 9f;
    public const float JumpCost = 8f;
    public const float SlideCost = 6f;
    public const float StaminaRegen = 22f;
    public const float RegenDelayTime = 0.6f;

    public const float HealthMax = 100f;
    /// <summary>
    /// Each metre per second of landing speed above FallDamageSpeed costs FallDamagePerMs health;
    /// the landing block in Step applies it.
    /// </summary>
    public const float FallDamageSpeed = 14.5f;
    public const float FallDamagePerMs = 7f;

    public const float StandHeight = 1.8f;
    public const float CrouchHeight = 1.2f;
    public const float Radius = 0.38f;
    public const float StandEye = 1.62f;
    public const float CrouchEye = 1.02f;

    /// <summary>
    /// A ledge counts for a mantle when its top is 0.45 to 2.1 m above the feet, and the scripted
    /// climb lasts 0.42 s.
    /// </summary>
    public const float MantleMinHeight = 0.45f;
    public const float MantleMaxHeight = 2.1f;
    public const float MantleDuration = 0.42f;
    public const float StepHeight = 0.55f;

    /// <summary>
    /// Works out to 7.9 × 2.4 = 18.96 m/s cruising speed; climbing and diving only unlock above
    /// DragonFlightSpeed.
    /// </summary>
    public const float DragonSpeed = SprintSpeed * 2.4f;
    public const float DragonSlowSpeed = 6f;
    public const float DragonHover = 0.6f;
    public const float DragonFlightSpeed = 12f;
    public const float DragonTurn = 1.1f;
    public const float DragonClimb = 12f;
    public const float DragonDive = 16f;
    public const float DragonSettle = 6f;
    public const float DragonAloft = 3f;
    public const float DragonNose = 3f;
    public const uint CrownLayer = 128u;
    public const float DragonBoxAhead = 0.3f;

    public const float AimWalkSpeed = 3.4f;

    public const float RollTime = 0.75f;
    public const float RollCooldown = 1.2f;
    public const float RollStartSpeed = 9.4f;
    public const float RollEndSpeed = 4.6f;

    public const float PigSpeed = 15f;
    public const float PigTurn = 3f;

    /// <summary>
    /// Step-up heights, tried from lowest to highest, with the last one equal to StepHeight.
    /// </summary>
    private static readonly float[] StepTries = { 0.14f, 0.24f, 0.34f, 0.45f, 0.55f };

    /// <summary>
    /// Highest altitude the flying mount may reach; it is static and writable.
    /// </summary>
    public static float DragonCeiling = 150f;
    /// <summary>
    /// Query shape for the flying mount (3.8 wide, 1.1 tall, 5.4 long), rotated to the mount's yaw
    /// on every query.
    /// </summary>
    public static readonly BoxShape3D DragonBox = new() { Size = new Vector3(3.8f, 1.1f, 5.4f) };
    /// <summary>
    /// Bodies left out of every mount shape and ray query, together with the player's own body.
    /// </summary>
    public static readonly List<Rid> DragonBodies = new();
    /// <summary>
    /// Any value in this environment variable turns on the DRAGONBOX log lines in StepMounted.
    /// </summary>
    public static bool DebugNose = System.Environment.GetEnvironmentVariable("ZALTANIA_NOSE_LOG") != null;
    /// <summary>
    /// When the variable is set, every step-up try uses the full StepHeight instead of the
    /// ascending StepTries.
    /// </summary>
    private static readonly bool OldStep = System.Environment.GetEnvironmentVariable("ZALTANIA_OLD_STEP") != null;

    /// <summary>
    /// Per-tick report for the caller. Step builds a fresh default each tick, and the mount
    /// steppers always return it empty.
    /// </summary>
    public struct Events
    {
        /// <summary>
        /// Health removed by this tick's landing; 0 when the landing did no damage.
        /// </summary>
        public float FallDamage;
        public bool Jumped;
        public bool Landed;
        public bool MantleStarted;
        public bool SlideStarted;
        public bool RollStarted;
        public bool RollEnded;
        /// <summary>
        /// Height climbed by the step-up this tick; 0 when no step-up happened.
        /// </summary>
        public float StepRise;
    }

    /// <summary>
    /// True only off the floor when the water surface is more than 1.0 m (SwimDepth − 0.3) above
    /// the feet. The outputs are zeroed first so they hold defined values when WaterAt is null or
    /// finds no water.
    /// </summary>
    public static bool Swimming(Vector3 feet, bool onFloor, out float surface, out Vector2 flow)
    {
        surface = 0f;
        flow = Vector2.Zero;
        return !onFloor && WaterAt != null && WaterAt(feet.X, feet.Z, out surface, out flow)
            && surface - feet.Y > SwimDepth - 0.3f;
    }

    public static bool Rolling(in MoveState s) => s.RollT > 0f;

    /// <summary>
    /// Yaw 0 faces −Z, so Forward(0) is (0,0,−1) and Right(0) is (1,0,0); both are flat unit
    /// vectors.
    /// </summary>
    public static Vector3 Forward(float yaw) => new(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));

    public static Vector3 Right(float yaw) => new(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));

    /// <summary>
    /// Resizes the capsule only when its height actually changes by more than 1 mm. It then lifts
    /// the shape node by half the height so the capsule's bottom stays at the body origin: the
    /// centre is 0.9 m up standing and 0.6 m up crouched.
    /// </summary>
    public static void ApplyShape(CapsuleShape3D capsule, CollisionShape3D shapeNode, bool crouched)
    {
        float height = crouched ? CrouchHeight : StandHeight;
        if (Mathf.Abs(capsule.Height - height) > 0.001f)
        {
            capsule.Height = height;
            capsule.Radius = Radius;
            shapeNode.Position = new Vector3(0f, height * 0.5f, 0f);
        }
    }

    /// <summary>
    /// groundHeight returns terrain height at X and Z and serves as a last-resort floor. mapHalf
    /// and mapHalfZ bound the playable area on X and Z.
    /// </summary>
    public static Events Step(CharacterBody3D body, CapsuleShape3D capsule, CollisionShape3D shapeNode, ref MoveState s, in MoveInput input, Func<float, float, float> groundHeight, float mapHalf, float mapHalfZ)
    {
        s.Stamina = StaminaMax;
        var ev = default(Events);
        float dt = Dt;
        s.Tick = input.Tick;
        s.Yaw = input.Yaw;
        s.Pitch = input.Pitch;

        // Held states come from this tick's buttons. A press is held now but not in the flag
        // stored last tick, so it fires on exactly one tick however long the button is held.
        bool jumpHeld = (input.Buttons & MoveButtons.Jump) != 0;
        bool crouchHeld = (input.Buttons & MoveButtons.Crouch) != 0;
        bool sprintHeld = (input.Buttons & MoveButtons.Sprint) != 0;
        bool jumpPressed = jumpHeld && !s.Has(MoveFlags.JumpHeld);
        bool crouchPressed = crouchHeld && !s.Has(MoveFlags.CrouchHeld);
        s.Set(MoveFlags.JumpHeld, jumpHeld);
        s.Set(MoveFlags.CrouchHeld, crouchHeld);
        // Physics tests and moves below start from the stored state position, not from wherever
        // the node was left.
        body.GlobalPosition = s.Pos;

        bool rollHeld = (input.Buttons & MoveButtons.Roll) != 0;
        bool rollPressed = rollHeld && !s.RollHeld;
        s.RollHeld = rollHeld;

        // Mounting cancels any roll. MountKind 1 goes to the ground mount stepper, and any other
        // value goes to the flying one.
        if (s.Has(MoveFlags.Mounted))
        {
            s.RollT = 0f;
            if (s.MountKind != 1)
                return StepMounted(body, capsule, shapeNode, ref s, in input, groundHeight, mapHalf, mapHalfZ);
            return StepPig(body, capsule, shapeNode, ref s, in input, groundHeight, mapHalf, mapHalfZ);
        }

        bool aiming = (input.Buttons & MoveButtons.Aim) != 0;

        // The mantle is a scripted lerp from MantleFrom to MantleTo that ignores input and
        // collisions. Rise completes at t ≈ 0.56 (1/1.8), while forward reach only begins at t =
        // 0.35. At t = 0.5, rise is about 0.97 and reach about 0.14, so the body lifts almost
        // clear of the lip before it moves over it.
        if (s.Has(MoveFlags.Mantling))
        {
            s.RollT = 0f;
            s.MantleT += dt / MantleDuration;
            float t = Mathf.Clamp(s.MantleT, 0f, 1f);
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp(t * 1.8f, 0f, 1f));
            float reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp((t - 0.35f) / 0.65f, 0f, 1f));
            s.Pos = new Vector3(
                Mathf.Lerp(s.MantleFrom.X, s.MantleTo.X, reach),
                Mathf.Lerp(s.MantleFrom.Y, s.MantleTo.Y, rise),
                Mathf.Lerp(s.MantleFrom.Z, s.MantleTo.Z, reach));
            s.Vel = Vector3.Zero;
            body.GlobalPosition = s.Pos;
            body.Velocity = Vector3.Zero;
            // When the mantle finishes, the body counts as on the floor with a 1.5 m/s forward
            // velocity. Crouched stays set from the mantle start, so the next ordinary tick stands
            // up only if there is headroom.
            if (t >= 1f)
            {
                s.Set(MoveFlags.Mantling, false);
                s.Set(MoveFlags.OnFloor, true);
                s.Vel = Forward(s.Yaw) * 1.5f;
            }
            s.CrouchT = Mathf.MoveToward(s.CrouchT, 1f, dt * 6f);
            return ev;
        }

        bool onFloor = s.Has(MoveFlags.OnFloor);
        bool wasOnFloor = onFloor;
        bool crouched = s.Has(MoveFlags.Crouched);
        bool sliding = s.Has(MoveFlags.Sliding);
        bool rolling = s.RollT > 0f;

        // The roll cooldown counts down only between rolls. A roll needs a fresh press, floor
        // contact, no slide, an expired cooldown and water no deeper than 0.9 m above the feet.
        if (!rolling)
        {
            s.RollCool = Mathf.Max(0f, s.RollCool - dt);
            bool inWater = WaterAt != null && WaterAt(s.Pos.X, s.Pos.Z, out float surface, out _) && surface - s.Pos.Y > 0.9f;
            if (rollPressed && onFloor && !sliding && !inWater && s.RollCool <= 0f)
            {
                // Direction comes from the stick relative to the camera yaw, falling back to
                // straight ahead when the stick is near centre. Atan2(−x, −z) inverts Forward, so
                // Forward(RollYaw) gives the same direction back. The tiny positive RollT makes
                // the roll active from this tick on.
                Vector3 dir = Forward(input.Yaw) * input.MoveY + Right(input.Yaw) * input.MoveX;
                if (dir.LengthSquared() < 0.01f)
                    dir = Forward(input.Yaw);
                s.RollYaw = Mathf.Atan2(-dir.X, -dir.Z);
                s.RollT = 0.0001f;
                rolling = true;
                ev.RollStarted = true;
            }
        }

        // Holding crouch, sliding or rolling always forces the crouched capsule.
        if (crouchHeld || sliding || rolling)
        {
            crouched = true;
        }
        else if (crouched)
        {
            // Only stand up when there is headroom.
            ApplyShape(capsule, shapeNode, false);
            // The standing capsule is tried first. If a 2 cm upward move would collide, the
            // crouched shape is put back and the player stays crouched.
            if (body.TestMove(body.GlobalTransform, Vector3.Up * 0.02f))
            {
                crouched = true;
                ApplyShape(capsule, shapeNode, true);
            }
            else
            {
                crouched = false;
            }
        }
        ApplyShape(capsule, shapeNode, crouched);
        // CrouchT eases at 7 per second, so a full stand or crouch blend takes about 0.14 s.
        s.CrouchT = Mathf.MoveToward(s.CrouchT, crouched ? 1f : 0f, dt * 7f);

        Vector3 fwd = Forward(input.Yaw);
        Vector3 right = Right(input.Yaw);
        Vector3 wish = fwd * input.MoveY + right * input.MoveX;
        // Only stick lengths above 1 are normalised, so diagonals are no faster while partial
        // stick still gives slow analog walking.
        if (wish.LengthSquared() > 1f)
            wish = wish.Normalized();
        if (rolling)
        {
            wish = Forward(s.RollYaw);
            sprintHeld = false;
            aiming = false;
        }
        bool moving = wish.LengthSquared() > 0.0001f;
        // forwardShare is MoveY over stick length, so the wish scales by 1.0 straight forward,
        // 0.86 on a pure strafe and 0.72 straight back.
        if (moving && !rolling)
        {
            float stick = new Vector2(input.MoveX, input.MoveY).Length();
            float forwardShare = input.MoveY / Mathf.Max(0.001f, stick);
            wish *= 0.86f + 0.14f * forwardShare;
        }

        Vector3 flat = new(s.Vel.X, 0f, s.Vel.Z);
        float vy = s.Vel.Y;
        float speed = flat.Length();
        // Sprinting needs forward stick above 0.2, stamina above 0.5 and no crouch, slide or aim.
        bool sprinting = sprintHeld && input.MoveY > 0.2f && s.Stamina > 0.5f && !crouched && !sliding && !aiming;

        // A slide starts only on the tick crouch is pressed, on the floor, above 5.5 m/s, and when
        // not already crouched last tick. Walking at 5.2 m/s cannot start one; sprinting at 7.9
        // m/s can. Speed is raised to at least SlideStartSpeed along the current direction, or
        // along facing when nearly still.
        if (!sliding && onFloor && crouchPressed && speed > 5.5f && s.Stamina >= SlideCost && !s.Has(MoveFlags.Crouched) && !rolling)
        {
            sliding = true;
            crouched = true;
            ApplyShape(capsule, shapeNode, true);
            s.SlideTime = 0f;
            flat = (speed > 0.01f ? flat / speed : fwd) * Mathf.Max(speed, SlideStartSpeed);
            s.Stamina -= SlideCost;
            s.RegenDelay = RegenDelayTime;
            ev.SlideStarted = true;
        }

        // Roll speed falls off quadratically as left runs from 1 to 0 over RollTime. It starts at
        // 9.4 m/s, is 4.6 + 4.8 × 0.25 = 5.8 m/s halfway, and ends at 4.6. Jump input and both
        // jump timers are cleared, so a roll cannot turn into a jump.
        if (rolling)
        {
            s.RollT += dt;
            float left = 1f - Mathf.Clamp(s.RollT / RollTime, 0f, 1f);
            flat = wish * (RollEndSpeed + (RollStartSpeed - RollEndSpeed) * left * left);
            sliding = false;
            sprinting = false;
            jumpHeld = false;
            jumpPressed = false;
            s.JumpBuffer = 0f;
            s.Coyote = 0f;
        }
        else if (sliding)
        {
            s.SlideTime += dt;
            speed = flat.Length();
            // The floor normal's horizontal part points downhill. Its dot with the slide
            // direction, times half of Gravity, speeds the slide up downhill and slows it uphill.
            // On flat ground a 9.6 m/s slide reaches SlideMinSpeed after (9.6 − 2.6) / 6 ≈ 1.17 s,
            // before SlideMaxTime.
            Vector3 normal = onFloor ? body.GetFloorNormal() : Vector3.Up;
            Vector3 downhill = new(normal.X, 0f, normal.Z);
            if (downhill.LengthSquared() > 0.0001f && speed > 0.01f)
                speed += downhill.Dot(flat / speed) * Gravity * 0.5f * dt;
            speed -= SlideDecel * dt;
            if (speed < 0f)
                speed = 0f;
            flat = flat.LengthSquared() > 0.0001f ? flat.Normalized() * speed : Vector3.Zero;
            // Steering adds a sideways push that grows with the slide speed.
            if (moving)
                flat += right * input.MoveX * 2.5f * dt * speed;
            // The slide ends when it is too slow, has run too long, or is airborne after it has
            // lasted 0.25 s.
            if (speed < SlideMinSpeed || s.SlideTime > SlideMaxTime || (!onFloor && s.SlideTime > 0.25f))
                sliding = false;
        }
        else if (onFloor)
        {
            // Target speed is chosen in priority order: crouch, sprint, aim, walk. Acceleration is
            // 62 with no input, 80 when pushing against current motion, and 42 otherwise. From
            // rest, walk speed 5.2 is reached in about 5.2 / 42 ≈ 0.12 s.
            float target = crouched ? CrouchSpeed : sprinting ? SprintSpeed : aiming ? AimWalkSpeed : WalkSpeed;
            Vector3 wanted = wish * target;
            float accel = !moving ? GroundDecel : flat.Dot(wanted) < 0f ? GroundTurn : GroundAccel;
            flat = flat.MoveToward(wanted, accel * dt);
        }
        else if (moving)
        {
            // Air control adds at most AirAccel × Dt = 0.15 m/s per tick along the wish, and only
            // until speed along it reaches the cap. Faster momentum is never reduced here.
            float cap = sprinting ? SprintSpeed : WalkSpeed;
            float along = flat.Dot(wish);
            float add = Mathf.Min(AirAccel * dt, Mathf.Max(0f, cap - along));
            flat += wish * add;
        }

        // Coyote refreshes to 0.12 s on the floor and counts down in the air, while JumpBuffer
        // keeps a press alive for 0.15 s. Together, a jump fires if pressed up to 0.15 s before
        // landing or up to 0.12 s after walking off an edge.
        if (onFloor && !rolling)
            s.Coyote = 0.12f;
        else
            s.Coyote -= dt;

        if (jumpPressed)
            s.JumpBuffer = 0.15f;
        else
            s.JumpBuffer -= dt;

        // Rising uses 25 m/s² and falling 31, capped at a 45 m/s fall. On the floor, downward
        // speed is pinned at −0.5 so MoveAndSlide keeps pressing into the floor.
        if (!onFloor)
            vy = Mathf.Max(vy - (vy > 0f ? GravityUp : GravityDown) * dt, -MaxFallSpeed);
        else if (vy < 0f)
            vy = -0.5f;

        bool jumped = false;
        if (s.JumpBuffer > 0f && s.Coyote > 0f && s.Stamina >= 1f && !s.Has(MoveFlags.Mantling))
        {
            // Only crouched jumps test for 0.6 m of headroom. Clearing onFloor makes the later
            // sprint and swim checks in this tick treat the body as airborne.
            if (!crouched || !body.TestMove(body.GlobalTransform, Vector3.Up * 0.6f))
            {
                vy = JumpVelocity;
                s.Stamina -= 6f;
                s.RegenDelay = RegenDelayTime;
                s.Coyote = 0f;
                s.JumpBuffer = 0f;
                onFloor = false;
                sliding = false;
                jumped = true;
                ev.Jumped = true;
            }
        }

        // A mantle is attempted in the air while jump is held once upward speed drops below 95% of
        // JumpVelocity. The tick after a jump already qualifies: 6.5 − 25/60 ≈ 6.08 < 6.175. It is
        // also attempted on the floor when a jump press did not become a jump. On success the tick
        // ends before any movement and the scripted branch above takes over from the next tick.
        if ((!onFloor && jumpHeld && !jumped && vy < JumpVelocity * 0.95f) || (onFloor && jumpPressed && !jumped))
        {
            if (TryMantle(body, capsule, shapeNode, ref s, fwd, out Vector3 from, out Vector3 to))
            {
                s.Set(MoveFlags.Mantling, true);
                s.MantleT = 0f;
                s.MantleFrom = from;
                s.MantleTo = to;
                s.Set(MoveFlags.Crouched, true);
                s.Set(MoveFlags.Sliding, false);
                s.Set(MoveFlags.OnFloor, false);
                s.Vel = Vector3.Zero;
                s.Stamina = Mathf.Max(0f, s.Stamina - 4f);
                ev.MantleStarted = true;
                return ev;
            }
        }

        // Sprinting drains stamina only while moving on the floor, and it keeps resetting the
        // regen delay. Otherwise the delay counts down and regen starts once it reaches zero.
        if (sprinting && moving && onFloor)
        {
            s.Stamina -= 6f * dt;
            s.RegenDelay = RegenDelayTime;
        }
        else
        {
            s.RegenDelay -= dt;
            if (s.RegenDelay <= 0f)
                s.Stamina += StaminaRegen * dt;
        }
        s.Stamina = StaminaMax;

        // Health regenerates 0.6 per second up to HealthMax on every non-mantle tick.
        if (s.Health < HealthMax)
            s.Health = Mathf.Min(HealthMax, s.Health + 0.6f * dt);

        float surfaceY = 0f;
        Vector2 flow = Vector2.Zero;
        // depth is the water surface minus the feet, or 0 with no water. wade ramps from 0 at 0.3
        // m to 1 at 1.2 m. At 0.75 m, wade is 0.5 and wading caps speed at lerp(7.9, 3.1, 0.5) =
        // 5.5 m/s.
        float depth = WaterAt != null && WaterAt(s.Pos.X, s.Pos.Z, out surfaceY, out flow) ? surfaceY - s.Pos.Y : 0f;
        float wade = Mathf.Clamp((depth - 0.3f) / 0.9f, 0f, 1f);
        if (wade > 0f)
        {
            // Swimming needs more than 1.1 m of depth and no floor contact. It cancels a roll and
            // starts the roll cooldown.
            bool swimming = depth > SwimDepth - 0.2f && !onFloor;
            if (swimming && rolling)
            {
                rolling = false;
                s.RollT = 0f;
                s.RollCool = RollCooldown;
            }
            if (swimming)
            {
                bool fast = sprintHeld && moving && s.Stamina > 0.5f;
                // Swimming replaces the ground or air result. Last tick's velocity eases at 7 m/s²
                // toward SwimSpeed, or SwimFast when sprint is held, and fast swimming holds back
                // stamina regen.
                flat = new Vector3(s.Vel.X, 0f, s.Vel.Z).MoveToward(wish * (fast ? SwimFast : SwimSpeed), 7f * dt);
                sliding = false;
                sprinting = fast;
                if (fast)
                    s.RegenDelay = RegenDelayTime;
            }
            else
            {
                flat = flat.LimitLength(Mathf.Lerp(SprintSpeed, 3.1f, wade));
            }
            // Buoyancy eases vy at 40 m/s² toward (depth − 1.3) × 5, clamped to −1.5..3. At depth
            // 1.5 the target is +1 m/s; at 1.3 it is 0, so the body floats with its feet 1.3 m
            // under the surface.
            if (depth > SwimDepth - 0.2f)
                vy = Mathf.MoveToward(vy, Mathf.Clamp((depth - SwimDepth) * 5f, -1.5f, 3f), 40f * dt);
            // Once deeper than 0.8 m, the recorded fall speed is limited to 11 m/s.
            if (depth > 0.8f)
                s.FallVel = Mathf.Max(s.FallVel, -11f);
        }

        // MoveAndSlide resolves collisions, and then water flow pushes the body further by flow ×
        // wade × Dt, so deeper water carries it more.
        body.Velocity = new Vector3(flat.X, vy, flat.Z);
        body.MoveAndSlide();
        if (wade > 0f && flow.LengthSquared() > 0.0001f)
            body.MoveAndCollide(new Vector3(flow.X, 0f, flow.Y) * (wade * dt));

        Vector3 pos = body.GlobalPosition;
        Vector3 vel = body.Velocity;
        bool grounded = body.IsOnFloor();

        // Step up onto low ledges the slide stopped against.
        if (wasOnFloor && moving && !jumped && !sliding && body.IsOnWall())
        {
            // Runs only when the body was on the floor, is moving and pressed into a wall. Each
            // try raises the body by its height (stopping if the raise hits something) and tests a
            // forward move of wish × (5.2 × Dt + 0.08), about 0.17 m at full stick. If the way is
            // clear, the body drops back down to find floor with normal Y above 0.7, and the rise
            // must be between 0.03 m and the tried height. The first height with a clear path
            // decides, so taller tries only run when the way ahead was blocked.
            Transform3D start = body.GlobalTransform;
            Vector3 ahead = wish * (WalkSpeed * dt + 0.08f);
            for (int i = 0; i < StepTries.Length; i++)
            {
                float height = OldStep ? StepHeight : StepTries[i];
                Vector3 up = Vector3.Up * height;
                if (body.TestMove(start, up))
                    break;
                Transform3D raised = start;
                raised.Origin += up;
                if (!body.TestMove(raised, ahead))
                {
                    raised.Origin += ahead;
                    var hit = new KinematicCollision3D();
                    if (!body.TestMove(raised, Vector3.Down * height, hit) || !(hit.GetNormal().Y > 0.7f))
                        break;
                    Vector3 landing = raised.Origin + hit.GetTravel();
                    float rise = landing.Y - pos.Y;
                    if (!(rise > 0.03f) || !(rise <= height + 0.01f))
                        break;
                    pos = landing;
                    body.GlobalPosition = landing;
                    // Vertical velocity is dropped so the step does not throw the body upward.
                    vel = new Vector3(flat.X, 0f, flat.Z);
                    grounded = true;
                    ev.StepRise = rise;
                    break;
                }
            }
        }

        // FallVel keeps the lowest vertical velocity of the current airborne stretch, and any
        // grounded tick resets it.
        if (!grounded)
            s.FallVel = Mathf.Min(s.FallVel, vy);
        // On landing, an impact over 4.5 m/s trims horizontal speed by 16%. An impact over 14.5
        // costs (impact − 14.5) × 7 health, so landing at 20 m/s loses 38.5.
        if (grounded && !wasOnFloor)
        {
            ev.Landed = true;
            float impact = -s.FallVel;
            if (impact > 4.5f)
                vel = new Vector3(vel.X * 0.84f, vel.Y, vel.Z * 0.84f);
            if (impact > FallDamageSpeed)
            {
                ev.FallDamage = (impact - FallDamageSpeed) * FallDamagePerMs;
                s.Health -= ev.FallDamage;
            }
            s.FallVel = 0f;
        }
        if (grounded)
            s.FallVel = 0f;

        // Last-resort floor: a body more than 0.15 m below the terrain callback's height is put
        // back 0.02 m above it and counted as grounded.
        float ground = groundHeight(pos.X, pos.Z);
        if (pos.Y < ground - 0.15f)
        {
            pos.Y = ground + 0.02f;
            vel.Y = 0f;
            grounded = true;
        }

        // The body is kept 1 m inside the map, with X within ±(mapHalf − 1) and Z within
        // ±(mapHalfZ − 1).
        float limit = mapHalf - 1f;
        pos.X = Mathf.Clamp(pos.X, -limit, limit);
        pos.Z = Mathf.Clamp(pos.Z, 1f - mapHalfZ, mapHalfZ - 1f);
        body.GlobalPosition = pos;

        s.Pos = pos;
        s.Vel = vel;
        s.Set(MoveFlags.OnFloor, grounded);
        s.Set(MoveFlags.Crouched, crouched);
        s.Set(MoveFlags.Sliding, sliding);
        // The stored Sprinting flag is set only while actually moving and not rolling.
        s.Set(MoveFlags.Sprinting, sprinting && moving && !rolling);

        // A roll ends once RollTime (0.75 s) has built up, and the 1.2 s cooldown starts.
        if (rolling && s.RollT >= RollTime)
        {
            s.RollT = 0f;
            s.RollCool = RollCooldown;
            ev.RollEnded = true;
        }
        return ev;
    }

    /// Flying mount: turns toward the camera yaw, holds a hover height over ground, water and
    /// props, and climbs or dives on demand under the ceiling.
    private static Events StepMounted(CharacterBody3D body, CapsuleShape3D capsule, CollisionShape3D shapeNode, ref MoveState s, in MoveInput input, Func<float, float, float> groundHeight, float mapHalf, float mapHalfZ)
    {
        // The rider always uses the standing capsule, and on-foot movement flags are cleared.
        ApplyShape(capsule, shapeNode, false);
        s.Set(MoveFlags.Crouched | MoveFlags.Sliding | MoveFlags.Mantling | MoveFlags.Sprinting, false);
        s.CrouchT = Mathf.MoveToward(s.CrouchT, 0f, 0.116666675f);

        bool slow = (input.Buttons & MoveButtons.Crouch) != 0;
        // The mount turns toward the camera yaw at 2.2 times the angle gap per second, capped at
        // DragonTurn. A 0.3 rad gap turns at 0.66 rad/s. Yaw is wrapped into −π..π.
        float turn = Mathf.AngleDifference(s.MountYaw, input.Yaw);
        s.MountYaw = Mathf.Wrap(s.MountYaw + Mathf.Clamp(turn * 2.2f, -DragonTurn, DragonTurn) * Dt, -Mathf.Pi, Mathf.Pi);
        float yaw = s.MountYaw;
        Vector3 fwd = Forward(yaw);
        // Backward stick counts for half and strafing for 0.7, relative to the mount's own yaw
        // rather than the camera's.
        Vector3 wish = fwd * (input.MoveY >= 0f ? input.MoveY : input.MoveY * 0.5f) + Right(yaw) * (input.MoveX * 0.7f);
        if (wish.LengthSquared() > 1f)
            wish = wish.Normalized();
        bool moving = wish.LengthSquared() > 0.0001f;

        Vector3 flat = new(s.Vel.X, 0f, s.Vel.Z);
        Vector3 wanted = wish * (slow ? DragonSlowSpeed : DragonSpeed);
        // With no input the mount brakes at 24 when slow is held and 7 otherwise. Reversing uses
        // 30 and anything else 17, so cruising speed 18.96 is reached from rest in about 1.1 s.
        float accel = !moving ? (slow ? 24f : 7f) : (flat.Dot(wanted) < 0f ? 30f : 17f);
        flat = flat.MoveToward(wanted, accel * Dt);

        Vector3 start = s.Pos;
        float scale = 1f;
        // climb is the ground under next tick's position (never below 0), plus 0.15, minus the
        // current height. Above the per-tick limit, horizontal motion is scaled by limit / climb
        // but never below 0.12, so a climb twice the limit halves the move.
        float climb = Mathf.Max(groundHeight(start.X + flat.X * Dt, start.Z + flat.Z * Dt), 0f) + 0.15f - start.Y;
        if (climb > 0.36666667f)
            scale = Mathf.Clamp(0.36666667f / climb, 0.12f, 1f);

        // The collision mask is swapped for this whole stepper and restored right after the
        // vertical move.
        uint oldMask = body.CollisionMask;
        body.CollisionMask = 138u;
        PhysicsDirectSpaceState3D space = body.GetWorld3D().DirectSpaceState;
        var exclude = new Godot.Collections.Array<Rid> { body.GetRid() };
        foreach (Rid rid in DragonBodies)
            exclude.Add(rid);

        Basis basis = new(Vector3.Up, yaw);
        // The box centre sits 0.95 m above the feet and 0.3 m ahead, rotated to the mount's yaw.
        Vector3 boxCenter = start + Vector3.Up * 0.95f + fwd * DragonBoxAhead;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = DragonBox,
            Transform = new Transform3D(basis, boxCenter),
            CollisionMask = 138u,
            Exclude = exclude,
            Margin = 0.02f,
        };

        // Push out of anything the box already overlaps.
        Vector3 pushOut = Vector3.Zero;
        // When the box already overlaps something, it is pushed 0.1 m horizontally away from the
        // contact point and the velocity part heading into it is removed. If the point lies within
        // 2 cm of the centre horizontally, the push goes backward.
        var rest = space.GetRestInfo(query);
        if (rest.Count > 0)
        {
            Vector3 away = boxCenter - (Vector3)rest["point"];
            away.Y = 0f;
            if (away.LengthSquared() < 0.0004f)
                away = -fwd;
            away = away.Normalized();
            if (flat.Dot(away) < 0f)
                flat = flat.Slide(away);
            pushOut = away * 0.10000001f;
            if (DebugNose)
                Game.Log($"DRAGONBOX touching {GodotObject.InstanceFromId((ulong)rest["collider_id"])} away {away:0.00}");
        }

        // This tick's motion is the scaled velocity plus any push-out.
        Vector3 motion = flat * (scale * Dt) + pushOut;
        if (motion.LengthSquared() > 1e-08f)
        {
            query.Motion = motion;
            // CastMotion returns the safe and unsafe fractions of the motion. A blocked cast is
            // handled only when the box was not already overlapping. The box is then probed at the
            // full end plus 6 cm further along the motion to find what stopped it.
            float[] cast = space.CastMotion(query);
            if (cast.Length == 2 && cast[0] < 1f && rest.Count == 0)
            {
                Vector3 full = motion;
                query.Transform = new Transform3D(basis, boxCenter + full + full.Normalized() * 0.06f);
                query.Motion = Vector3.Zero;
                var stop = space.GetRestInfo(query);
                motion = full * cast[0];
                if (stop.Count > 0)
                {
                    Vector3 hitNormal = (Vector3)stop["normal"];
                    Vector3 wall = new(hitNormal.X, 0f, hitNormal.Z);
                    wall = wall.LengthSquared() > 0.01f ? wall.Normalized() : -fwd;
                    Vector3 side = Right(yaw);
                    // The sign of offset tells which side of the centre the contact lies on. The
                    // slide is the wall-tangent part of the motion plus a 3.2 m/s sidestep away
                    // from that side, cast again from the safe point so it stays clear.
                    float offset = ((Vector3)stop["point"] - boxCenter).Dot(side);
                    Vector3 slide = full.Slide(wall) + side * ((offset >= 0f ? -1f : 1f) * 3.2f * Dt);
                    query.Transform = new Transform3D(basis, boxCenter + motion);
                    query.Motion = slide;
                    float[] cast2 = space.CastMotion(query);
                    if (cast2.Length == 2)
                        motion += slide * cast2[0];
                    if (DebugNose && s.Tick % 30u == 0u)
                        Game.Log($"DRAGONBOX blocked by {GodotObject.InstanceFromId((ulong)stop["collider_id"])} at {(Vector3)stop["point"] - start:0.0} n {wall:0.0} cast {cast[0]:0.00} cast2 {(cast2.Length == 2 ? cast2[0] : -1f):0.00} slid {slide.Length() / Dt:0.0} m/s");
                    // Velocity into the wall is removed so the mount does not keep pushing into it
                    // next tick.
                    if (flat.Dot(wall) < 0f)
                        flat = flat.Slide(wall);
                }
                else
                {
                    if (DebugNose && s.Tick % 30u == 0u)
                        Game.Log($"DRAGONBOX blocked, nothing found at the stop; cast {cast[0]:0.00}/{cast[1]:0.00}");
                    // When the cast is blocked but no contact turns up at the stop, speed is
                    // halved instead.
                    flat *= 0.5f;
                }
            }
        }

        // Up to three collide-and-slide passes use the body's own shape, and each wall hit also
        // removes the velocity part into that wall.
        for (int i = 0; i < 3 && motion.LengthSquared() > 1e-08f; i++)
        {
            KinematicCollision3D hit = body.MoveAndCollide(motion);
            if (hit == null)
                break;
            Vector3 normal = hit.GetNormal();
            motion = hit.GetRemainder().Slide(normal);
            Vector3 wall = new(normal.X, 0f, normal.Z);
            if (wall.LengthSquared() > 0.01f)
                flat = flat.Slide(wall.Normalized());
        }

        Vector3 pos = body.GlobalPosition;
        float speed = flat.Length();
        // Heading is the travel direction above 0.5 m/s, otherwise the facing. The look distance
        // is speed × 0.2 within 0.6..3.8, or 3.79 m at full cruise.
        Vector3 heading = speed > 0.5f ? flat / speed : fwd;
        float look = Mathf.Clamp(speed * 0.2f, 0.6f, 3.8f);
        float floor = -1000f;
        PhysicsDirectSpaceState3D rays = body.GetWorld3D().DirectSpaceState;
        // Four probes sit under the mount, half and full look distance ahead, and 0.35 m behind.
        // Each takes the terrain (never below 0), any water surface, and a ray hit from 2.2 m
        // above down to 0.2 m below that height; the floor is the highest result.
        for (int i = 0; i < 4; i++)
        {
            Vector3 probe = i switch
            {
                0 => pos,
                1 => pos + heading * (look * 0.5f),
                2 => pos + heading * look,
                _ => pos - heading * 0.35f,
            };
            float height = Mathf.Max(groundHeight(probe.X, probe.Z), 0f);
            if (WaterAt != null && WaterAt(probe.X, probe.Z, out float surface, out _))
                height = Mathf.Max(height, surface);
            floor = Mathf.Max(floor, height);
            var ray = PhysicsRayQueryParameters3D.Create(new Vector3(probe.X, pos.Y + 2.2f, probe.Z), new Vector3(probe.X, height - 0.2f, probe.Z), 10u);
            ray.Exclude = exclude;
            var hit = rays.IntersectRay(ray);
            if (hit.Count > 0)
                floor = Mathf.Max(floor, ((Vector3)hit["position"]).Y);
        }

        // Hover works as a proportional controller: vy is 12 times the gap to floor + 0.6, clamped
        // to −20..22, so being 1 m low gives 12 m/s up.
        float vy = Mathf.Clamp((floor + DragonHover - pos.Y) * 12f, -20f, 22f);
        bool flying = speed >= DragonFlightSpeed;
        bool primary = (input.Buttons & MoveButtons.Primary) != 0;
        bool aim = (input.Buttons & MoveButtons.Aim) != 0;
        bool aloft = pos.Y > floor + DragonHover + DragonAloft;
        // Holding primary without aim while flying climbs at least 12 m/s. Otherwise, more than 3
        // m above hover height, flying holds altitude, flying with aim alone descends no faster
        // than 16 m/s, and below flight speed the mount settles no faster than 6.
        if (flying && primary && !aim)
            vy = Mathf.Max(vy, DragonClimb);
        else if (aloft)
            vy = Mathf.Max(vy, flying ? (aim && !primary ? -DragonDive : 0f) : -DragonSettle);
        // Vertical speed is limited so the next position does not pass the ceiling.
        if (pos.Y + vy * Dt > DragonCeiling)
            vy = Mathf.Min(vy, Mathf.Max(0f, DragonCeiling - pos.Y) / Dt);

        body.MoveAndCollide(new Vector3(0f, vy * Dt, 0f));
        body.CollisionMask = oldMask;

        pos = body.GlobalPosition;
        // The mount is kept 0.12 m above the terrain, taking the terrain as never below 0.
        float minY = Mathf.Max(groundHeight(pos.X, pos.Z), 0f) + 0.12f;
        if (pos.Y < minY)
            pos.Y = minY;
        float limit = mapHalf - 1f;
        pos.X = Mathf.Clamp(pos.X, -limit, limit);
        pos.Z = Mathf.Clamp(pos.Z, 1f - mapHalfZ, mapHalfZ - 1f);
        body.GlobalPosition = pos;
        body.Velocity = flat;

        // The mount always reports being on the floor with no fall speed or jump timers, so
        // stepping off it starts clean.
        s.Pos = pos;
        s.Vel = new Vector3(flat.X, 0f, flat.Z);
        s.FallVel = 0f;
        s.Coyote = 0f;
        s.JumpBuffer = 0f;
        s.Set(MoveFlags.OnFloor, true);
        // Stamina and health regenerate by fixed amounts per tick; stamina waits for the regen
        // delay.
        s.RegenDelay -= Dt;
        if (s.RegenDelay <= 0f)
            s.Stamina = Mathf.Min(StaminaMax, s.Stamina + 0.36666667f);
        if (s.Health < HealthMax)
            s.Health = Mathf.Min(HealthMax, s.Health + 0.010000001f);
        return default;
    }

    /// Ground mount: fast, turns quickly, follows the terrain and floats at the water line.
    private static Events StepPig(CharacterBody3D body, CapsuleShape3D capsule, CollisionShape3D shapeNode, ref MoveState s, in MoveInput input, Func<float, float, float> groundHeight, float mapHalf, float mapHalfZ)
    {
        // The rider uses the standing capsule, and on-foot flags are cleared, as on the flying
        // mount.
        ApplyShape(capsule, shapeNode, false);
        s.Set(MoveFlags.Crouched | MoveFlags.Sliding | MoveFlags.Mantling | MoveFlags.Sprinting, false);
        s.CrouchT = Mathf.MoveToward(s.CrouchT, 0f, 0.116666675f);

        float turn = Mathf.AngleDifference(s.MountYaw, input.Yaw);
        // The mount turns at 5 times the angle gap per second, capped at PigTurn. Backward stick
        // counts for 0.35 and strafing for 0.3.
        s.MountYaw = Mathf.Wrap(s.MountYaw + Mathf.Clamp(turn * 5f, -PigTurn, PigTurn) * Dt, -Mathf.Pi, Mathf.Pi);
        float yaw = s.MountYaw;
        Vector3 fwd = Forward(yaw);
        Vector3 wish = fwd * (input.MoveY >= 0f ? input.MoveY : input.MoveY * 0.35f) + Right(yaw) * (input.MoveX * 0.3f);
        if (wish.LengthSquared() > 1f)
            wish = wish.Normalized();
        bool moving = wish.LengthSquared() > 0.0001f;

        Vector3 flat = new(s.Vel.X, 0f, s.Vel.Z);
        // Velocity eases toward PigSpeed at 34 m/s² with input and brakes at 22 without.
        flat = flat.MoveToward(wish * PigSpeed, (moving ? 34f : 22f) * Dt);

        Vector3 start = s.Pos;
        float scale = 1f;
        // Climb scaling works as on the flying mount, but uses the raw terrain height with a lower
        // limit and a minimum scale of 0.15.
        float climb = groundHeight(start.X + flat.X * Dt, start.Z + flat.Z * Dt) - start.Y;
        if (climb > 0.26666668f)
            scale = Mathf.Clamp(0.26666668f / climb, 0.15f, 1f);

        uint oldMask = body.CollisionMask;
        body.CollisionMask = 10u;
        Vector3 motion = flat * (scale * Dt);
        // Hits with a nearly vertical normal (floor or ceiling) stop the loop. Otherwise the
        // remainder slides along the horizontal wall normal with no vertical part.
        for (int i = 0; i < 3 && motion.LengthSquared() > 1e-08f; i++)
        {
            KinematicCollision3D hit = body.MoveAndCollide(motion);
            if (hit == null)
                break;
            Vector3 normal = hit.GetNormal();
            Vector3 wall = new(normal.X, 0f, normal.Z);
            if (wall.LengthSquared() < 0.01f)
                break;
            wall = wall.Normalized();
            motion = hit.GetRemainder().Slide(wall);
            motion.Y = 0f;
            flat = flat.Slide(wall);
        }

        Vector3 pos = body.GlobalPosition;
        float speed = flat.Length();
        Vector3 heading = speed > 0.5f ? flat / speed : fwd;
        PhysicsDirectSpaceState3D space = body.GetWorld3D().DirectSpaceState;
        var exclude = new Godot.Collections.Array<Rid> { body.GetRid() };
        foreach (Rid rid in DragonBodies)
            exclude.Add(rid);

        // Probes sit under the mount and 0.45 m ahead. Height is the terrain or 0.5 m below any
        // water surface, whichever is higher, so the mount floats half a metre deep. Only the
        // probe under the mount sets the base floor; the one ahead adds ray hits whose normal Y
        // exceeds 0.6.
        float floor = -1000f;
        for (int i = 0; i < 2; i++)
        {
            Vector3 probe = i == 0 ? pos : pos + heading * 0.45f;
            float height = groundHeight(probe.X, probe.Z);
            float water = 0f;
            if (WaterAt != null && WaterAt(probe.X, probe.Z, out float surface, out _))
                water = Mathf.Max(water, surface);
            height = Mathf.Max(height, water - 0.5f);
            if (i == 0)
                floor = height;
            // The ray runs from 0.7 m above the mount to 0.3 m below the lower of the probe height
            // and the current height.
            var ray = PhysicsRayQueryParameters3D.Create(new Vector3(probe.X, pos.Y + 0.7f, probe.Z), new Vector3(probe.X, Mathf.Min(height, pos.Y) - 0.3f, probe.Z), Layers.Props);
            ray.Exclude = exclude;
            var hit = space.IntersectRay(ray);
            if (hit.Count > 0 && ((Vector3)hit["normal"]).Y > 0.6f)
                floor = Mathf.Max(floor, ((Vector3)hit["position"]).Y);
        }

        // vy is 16 times the gap to floor + 0.02, clamped to −26..16, so the mount snaps to the
        // surface quickly.
        float vy = Mathf.Clamp((floor + 0.02f - pos.Y) * 16f, -26f, 16f);
        body.MoveAndCollide(new Vector3(0f, vy * Dt, 0f));
        body.CollisionMask = oldMask;

        pos = body.GlobalPosition;
        // The last-resort floor is the terrain, never taken as below −0.5, plus 0.02.
        float minY = Mathf.Max(groundHeight(pos.X, pos.Z), -0.5f) + 0.02f;
        if (pos.Y < minY)
            pos.Y = minY;
        float limit = mapHalf - 1f;
        pos.X = Mathf.Clamp(pos.X, -limit, limit);
        pos.Z = Mathf.Clamp(pos.Z, 1f - mapHalfZ, mapHalfZ - 1f);
        body.GlobalPosition = pos;
        body.Velocity = flat;

        // State is written back as on the flying mount, but without stamina regen.
        s.Pos = pos;
        s.Vel = new Vector3(flat.X, 0f, flat.Z);
        s.FallVel = 0f;
        s.Coyote = 0f;
        s.JumpBuffer = 0f;
        s.Set(MoveFlags.OnFloor, true);
        if (s.Health < HealthMax)
            s.Health = Mathf.Min(HealthMax, s.Health + 0.010000001f);
        return default;
    }

    /// Looks for a wall ahead at chest height with a walkable top within mantle range and
    /// enough room to stand crouched on it.
    private static bool TryMantle(CharacterBody3D body, CapsuleShape3D capsule, CollisionShape3D shapeNode, ref MoveState s, Vector3 fwd, out Vector3 from, out Vector3 to)
    {
        // Both outputs default to the current position for every failed check.
        from = s.Pos;
        to = s.Pos;
        PhysicsDirectSpaceState3D space = body.GetWorld3D().DirectSpaceState;
        Vector3 feet = s.Pos;
        Vector3 chest = feet + Vector3.Up * 1f;

        // A chest ray 1 m up reaches 0.95 m forward. A hit with normal Y above 0.6 is a slope or
        // floor, not a wall.
        var wallRay = PhysicsRayQueryParameters3D.Create(chest, chest + fwd * 0.95f, Layers.Solid);
        wallRay.Exclude = new Godot.Collections.Array<Rid> { body.GetRid() };
        var wallHit = space.IntersectRay(wallRay);
        if (wallHit.Count == 0)
            return false;
        Vector3 wallPoint = (Vector3)wallHit["position"];
        Vector3 wallNormal = (Vector3)wallHit["normal"];
        if (wallNormal.Y > 0.6f)
            return false;

        // A downward ray starts 0.53 m past the wall face and 0.4 m above the highest allowed
        // ledge, and ends 0.1 m below the lowest. Any top within mantle range is therefore inside
        // its span.
        Vector3 inward = -new Vector3(wallNormal.X, 0f, wallNormal.Z).Normalized() * 0.53f;
        Vector3 top = new Vector3(wallPoint.X, feet.Y + MantleMaxHeight + 0.4f, wallPoint.Z) + inward;
        var topRay = PhysicsRayQueryParameters3D.Create(top, new Vector3(top.X, feet.Y + MantleMinHeight - 0.1f, top.Z), Layers.Solid);
        topRay.Exclude = wallRay.Exclude;
        var topHit = space.IntersectRay(topRay);
        if (topHit.Count == 0)
            return false;
        Vector3 ledge = (Vector3)topHit["position"];
        // The top must be walkable (normal Y at least 0.6), and its height above the feet must be
        // within MantleMinHeight..MantleMaxHeight.
        if (((Vector3)topHit["normal"]).Y < 0.6f)
            return false;

        float height = ledge.Y - feet.Y;
        if (height < MantleMinHeight || height > MantleMaxHeight)
            return false;

        // The crouched capsule is applied before the headroom test because the mantle ends
        // crouched. The target 6 cm above the ledge must allow a 2 cm upward move.
        ApplyShape(capsule, shapeNode, true);
        Vector3 target = ledge + Vector3.Up * 0.06f;
        Transform3D probe = body.GlobalTransform;
        probe.Origin = target;
        if (body.TestMove(probe, Vector3.Up * 0.02f))
            return false;

        from = feet;
        to = target;
        return true;
    }
}
