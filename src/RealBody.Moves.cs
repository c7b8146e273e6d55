/*
 * Drives the body each frame. Animate measures speed, rise and water from the world position, then
 * takes one of two paths. PoseFromMoves samples the clips into reused AnimPose buffers, writes
 * them through ApplyPose and layers turns and held items on top. Pose instead sets every joint
 * from sines in code. Eased weights such as _carry, _swim, _stroke, _ride and the air, slide,
 * mantle and roll weights carry state between frames, so Animate must be called once per frame.
 * The remaining methods are first-person entry points, which convert the caller's coordinates with
 * ToSkeleton and clasp the hands, and small pose helpers.
 */
using System.Globalization;
using Godot;

namespace ZaltaNia
{
    public sealed partial class RealBody
    {
        // The wrist's offset behind the grip, its lift off it, and the slack in the wrap.
        internal static float[] HandTune = Floats("ZALTANIA_HAND", 0.072f, 0.014f, 0.009f);

        // Where the shoulders are brought in from for the first-person hands.
        internal static float[] ViewTune = Floats("ZALTANIA_VIEW", 0.21f, -0.23f, 0.1f, 0.46f, 0.36f, -0.81f);

        // The torso's turn side-on behind a long gun at the ready.
        internal static float BladeTune = Floats("ZALTANIA_BLADE", -0.75f)[0];

        // Swimming forced on at the given speed, for testing.
        static readonly float? _forceSwim = float.TryParse(System.Environment.GetEnvironmentVariable("ZALTANIA_FORCE_SWIM"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float forced) ? forced : (float?)null;

        // How far the legs spread across the saddle (radians).
        internal static float RideSpread = 0.42f;

        // The clip-driven movement switched off, for the code-driven one.
        internal static bool MovesOff = System.Environment.GetEnvironmentVariable("ZALTANIA_NO_MOVES") != null;

        // The speeds the walk, jog and sprint clips were recorded at.
        static readonly float[] MoveTune = Floats("ZALTANIA_MOVE_TUNE", 1.25f, 5.6f, 8.4f);

        // A pose that overrides everything else while set.
        internal AnimPose Forced;

        /// <summary>
        /// Scales the idle sway and breath, with 0 for none. AliveSeed offsets the idle's clock, so
        /// two bodies with different seeds sway out of step.
        /// </summary>
        public float Alive;
        public float AliveSeed;
        /// <summary>
        /// How far the bow is drawn. Above 0.01 HoldBow raises the bow, and HandsOnBow places the
        /// string hand by it.
        /// </summary>
        public float BowDraw;
        /// <summary>
        /// Roll progress, positive while rolling. RollYaw is the heading the roll faces, in the
        /// same measure as Root's global y rotation.
        /// </summary>
        public float RollT;
        public float RollYaw;
        public bool Sliding;
        /// <summary>
        /// Progress values that are negative when not happening. Mantle scrubs the climb clip over
        /// 0..1; Mounting and Dismounting are read against fixed windows in PoseFromMoves.
        /// </summary>
        public float Mantle = -1f;
        public float Mounting = -1f;
        public float Dismounting = -1f;

        /// <summary>
        /// Built lazily by ApplyPose: each clip bone's skeleton bone (−1 if the rig lacks it), and
        /// the parent of the first clip bone, which takes the hips' position.
        /// </summary>
        int[] _moveBones;          // the clips' bones at their skeleton bones
        int _rootBone = -1;
        Vector3 _rootRest;         // where the clips' root bone rests
        /// <summary>
        /// Sideways shift of the whole model with the idle sway, set in Pose and zeroed on the clip
        /// path.
        /// </summary>
        float _lifeShift;
        /// <summary>
        /// Whether the reins pose curled the fingers, so they are opened once when it ends.
        /// </summary>
        bool _fists;
        float _swim, _stroke, _swimPhase;
        /// <summary>
        /// The depth of water over him, which the float pivots about, eased toward the measured
        /// value.
        /// </summary>
        float _swimTop = 1.3f;
        /// <summary>
        /// Set once the dismount passes 0.8, so its landing fires only once per dismount.
        /// </summary>
        bool _dismountLanded;
        /// <summary>
        /// _cycle is the shared 0..1 phase of walk, jog and sprint; _creep is the crouch walk's
        /// clip time; _moveV is the eased speed; _legYaw is the eased turn of the legs toward
        /// travel.
        /// </summary>
        float _cycle, _creep, _moveV, _legYaw;
        /// <summary>
        /// _airT times the current fall and _airShown holds that time for the jump clip. _airW
        /// eases the jump in and out, _fallV keeps the fastest downward speed, and _landW is the
        /// landing's strength.
        /// </summary>
        float _airT, _airShown, _airW, _fallV, _landW;
        /// <summary>
        /// The roll's blend weight, its clip time, and the yaw offset given to the model during the
        /// roll.
        /// </summary>
        float _rollW, _rollClipT, _rollTurn;
        float _slideT, _slideW;
        float _mantleW, _mantleShown;
        float _leanSide, _leanFwd;
        /// <summary>
        /// Whether he is stepping backwards; PoseFromMoves applies hysteresis to it.
        /// </summary>
        bool _backing;
        /// <summary>
        /// The last world velocity, and the local velocity eased toward it.
        /// </summary>
        Vector3 _velWorld, _velLocalSmooth;
        /// <summary>
        /// _pose is each frame's blend target, and _mixA and _mixB are scratch buffers; all three
        /// are reused every frame.
        /// </summary>
        readonly AnimPose _pose = new AnimPose();
        readonly AnimPose _mixA = new AnimPose();
        readonly AnimPose _mixB = new AnimPose();
        /// <summary>
        /// Both start well past their windows (0.55 for landing), so nothing plays before the first
        /// real landing or slide.
        /// </summary>
        float _landT = 9f;
        float _slideOut = 9f;
        /// <summary>
        /// Whether he was on the floor last frame, used to catch take-off and landing.
        /// </summary>
        bool _wasFloor = true;

        internal float RideK => _ride;
        internal float CarryK => _carry;
        internal float StepPhase => _phase;
        internal float StepAmp => _amp;
        public float SwimK => _swim;
        /// <summary>
        /// True for the crawl, which SwimArms also switches on at a stroke of 0.35, and only when
        /// empty-handed.
        /// </summary>
        public bool Stroking => _swim > 0.4f && _stroke >= 0.35f && !Armed;

        // A sampled pose onto the skeleton: every clip bone's rotation, and the hips
        // scaled from the clips' height to this body's.
        internal void ApplyPose(AnimPose p)
        {
            // The mapping is built on first use, once the skeleton is loaded.
            if (_moveBones == null)
            {
                _moveBones = new int[AnimClips.BoneCount];
                for (int i = 0; i < _moveBones.Length; i++)
                    _moveBones[i] = _bone.TryGetValue(AnimClips.Bones[i], out int b) ? b : -1;
                // The clips' hips are the first clip bone's parent, and its rest position anchors
                // them.
                _rootBone = _moveBones[0] >= 0 ? _sk.GetBoneParent(_moveBones[0]) : -1;
                _rootRest = _rootBone >= 0 ? _sk.GetBoneRest(_rootBone).Origin : Vector3.Zero;
            }
            for (int i = 0; i < _moveBones.Length; i++)
                if (_moveBones[i] >= 0)
                    _sk.SetBonePoseRotation(_moveBones[i], p.Q[i]);
            if (_rootBone >= 0)
            {
                // Clip hips are scaled by this body's pelvis height over the clips' hip height,
                // then shifted so standing height lands on rest. For example, with pelvis 0.95 and
                // HipHeight 1, hips (0, 1, 0) become (0, 0.95, 0), and adding rest minus (0, 0.95,
                // 0) leaves exactly the rest position.
                float k = _pelvisY / AnimClips.HipHeight;
                _sk.SetBonePosePosition(_rootBone, new Vector3(p.Hips.X * k, p.Hips.Y * k, p.Hips.Z * k)
                    + (_rootRest - new Vector3(0f, _pelvisY, 0f)));
            }
            // Clips write every arm rotation, so any solver pose is gone: Solved is cleared and
            // the roll bones follow the clip's hand.
            foreach (string lr in new[] { "L", "R" })
                if (ArmOf(lr) is Arm a)
                {
                    a.Solved = false;
                    FollowHand(a);
                }
        }

        // The roll bones take their share of the hand's roll about the forearm.
        void FollowHand(Arm a)
        {
            if (a.Twist.Length == 0) return;
            Quaternion rest = _rest[a.H].adjust;
            // The hand's turn away from rest is split as in Solve. The twist is its roll about
            // TwistAxis, clamped to MaxTwist and shared over the roll bones by (i + 1)/n.
            Quaternion q = _sk.GetBonePoseRotation(a.H) * rest.Inverse();
            Vector3 axis = a.TwistAxis;
            float s = q.X * axis.X + q.Y * axis.Y + q.Z * axis.Z;
            float twist = Mathf.Wrap(2f * Mathf.Atan2(s, q.W), -Mathf.Pi, Mathf.Pi);
            twist = Mathf.Clamp(twist, -MaxTwist, MaxTwist);
            for (int i = 0; i < a.Twist.Length; i++)
                _sk.SetBonePoseRotation(a.Twist[i], new Quaternion(axis, twist * (i + 1) / a.Twist.Length));
        }

        // One frame: how fast he moves, whether he swims, then the pose from the clips or,
        // without them, from code.
        public void Animate(Vector3 worldPos, float pitch, float crouch, bool onFloor, float dt)
        {
            // A zero or negative step changes nothing, not even the stored position.
            if (dt <= 0f) return;
            // _carry moves 4 per second, so it takes a quarter second to go from the ready to the
            // carry.
            _carry = Mathf.MoveToward(_carry, Sprinting && !Riding ? 1f : 0f, dt * 4f);
            float speed = 0f;
            if (_hasLast)
            {
                Vector3 step = worldPos - _lastPos;
                _velWorld = step / dt;
                // A vertical speed of 4 maps to ±1, eased at rate 14 per second in a way that
                // doesn't depend on frame length.
                _rise = Mathf.Lerp(_rise, Mathf.Clamp(step.Y / dt / 4f, -1f, 1f), 1f - Mathf.Exp(-dt * 14f));
                step.Y = 0f;
                // Horizontal speed is capped at 12. On the first call it stays 0, since there is
                // no last position.
                speed = Mathf.Min(step.Length() / dt, 12f);
            }
            _lastPos = worldPos;
            _hasLast = true;
            _t += dt;
            _ride = Mathf.MoveToward(_ride, Riding ? 1f : 0f, dt * 2.2f);
            // In the saddle his own steps don't count: no speed and no crouch, and he is treated
            // as grounded.
            if (Riding)
            {
                speed = 0f;
                crouch = 0f;
                onFloor = true;
            }
            _aimPitch = pitch;

            Vector2 current = Vector2.Zero;
            float surface = 0f;
            bool wet = !Riding && MoveSim.Swimming(worldPos, onFloor, out surface, out current);
            // Swimming speed is measured relative to the water's current.
            float swimSpeed = wet ? Mathf.Max(0f, speed - current.Length()) : 0f;
            if (_forceSwim.HasValue)
            {
                wet = true;
                // Forced swimming puts the surface 1.3 above him.
                surface = worldPos.Y + 1.3f;
                swimSpeed = _forceSwim.Value;
            }
            _swim = Mathf.MoveToward(_swim, wet ? 1f : 0f, dt * 3f);
            // The stroke starts above swim speed 0.5 and is full at 1.9, so 1.2 gives 0.5; it
            // eases at 2.2 per second. Holding a weapon keeps it at 0.
            _stroke = Mathf.MoveToward(_stroke, wet && !Armed ? Mathf.Clamp((swimSpeed - 0.5f) / 1.4f, 0f, 1f) : 0f, dt * 2.2f);
            if (wet)
            {
                // The depth of water over his position, held within 0.9..1.7, sets the float's
                // pivot.
                _swimTop = Mathf.Lerp(_swimTop, Mathf.Clamp(surface - worldPos.Y, 0.9f, 1.7f), Mathf.Min(1f, dt * 8f));
                _swimPhase += dt * (2.3f + swimSpeed * 1.1f);
                // In water the steps stop and he counts as grounded for the rest of the frame.
                onFloor = true;
                speed = 0f;
            }
            // Step amplitude reaches 1 at speed 6.5.
            _amp = Mathf.MoveToward(_amp, onFloor ? Mathf.Clamp(speed / 6.5f, 0f, 1f) : 0f, dt * 5f);

            // The clips are used unless a forced pose is set, the clips are switched off, or none
            // are loaded. A forced pose always goes through Pose, which applies it.
            if (Forced == null && !MovesOff && AnimClips.Available)
            {
                if (Riding) _velWorld = Vector3.Zero;
                PoseFromMoves(speed, crouch, onFloor, pitch, dt, wet);
                return;
            }
            // The step cycle advances only above speed 0.3, at 4.5 + 1.15·speed radians per
            // second.
            _phase += dt * (4.5f + speed * 1.15f) * (speed > 0.3f ? 1f : 0f);
            Pose(_phase, _amp, crouch, onFloor ? 0f : 1f, pitch, speed);
        }

        // The body posed in code: legs on the step cycle, the idle's sway, the arms for
        // whatever he holds, the float in water and the cape.
        void Pose(float phase, float amp, float sit, float air, float pitch, float speed)
        {
            // A forced pose replaces everything: the model is reset to its half turn and nothing
            // is held.
            if (Forced != null)
            {
                ApplyPose(Forced);
                GunHold = null;
                _m.Root.Transform = new Transform3D(new Basis(Vector3.Up, Mathf.Pi), Vector3.Zero);
                return;
            }
            float ride = _ride;
            float s = Mathf.Sin(phase), c = Mathf.Cos(phase);
            float swing = 0.62f * amp;
            float breath = Mathf.Sin(_t * 1.6f) * 0.012f;
            // still is Alive faded out by stepping, sitting, being airborne, riding and swimming,
            // and every idle motion below is scaled by it.
            float still = Alive * (1f - Mathf.Clamp(amp * 3f, 0f, 1f)) * (1f - Mathf.Clamp(sit * 2f, 0f, 1f))
                        * (1f - air) * (1f - ride) * (1f - _swim);
            float lt = _t + AliveSeed;
            float slow = (Mathf.Sin(lt * 0.62f) + 0.35f * Mathf.Sin(lt * 1.31f + 1f)) * still;   // the sway: two sines
            float sway = slow * 0.034f;
            float look = (Mathf.Sin(lt * 0.29f + 2f) + 0.5f * Mathf.Sin(lt * 0.77f)) * 0.13f * still;
            float pulse = Mathf.Sin(lt * 1.6f) * 0.016f * Alive * (1f - _swim);
            _lifeShift = slow * 0.027f;
            // In the air the legs tuck more while rising and stretch while falling, by _rise.
            float tuck = air * Mathf.Clamp(0.5f + _rise * 0.6f, 0f, 1f);
            float drop = air * Mathf.Clamp(-_rise, 0f, 1f);

            // The thighs swing opposite each other on sin(phase). Sit, air, tuck and ride bend
            // them further, and riding spreads them by RideSpread.
            Turn("Bip01 L Thigh", -(s * swing + 0.95f * sit + 0.18f * air + 0.75f * tuck - 0.05f * drop + 1.05f * ride), 0f, RideSpread * ride - sway);
            Turn("Bip01 R Thigh", -(-s * swing + 0.95f * sit + 0.06f * air + 0.4f * tuck + 0.1f * drop + 1.05f * ride), 0f, -RideSpread * ride - sway);
            // Each calf bends only in its half of the cycle, the left on −cos and the right on
            // +cos.
            Turn("Bip01 L Calf", Mathf.Max(0f, -c) * 0.95f * amp + 1.75f * sit + 0.25f * air + 1.15f * tuck + 1f * ride, 0f, 0f);
            Turn("Bip01 R Calf", Mathf.Max(0f, c) * 0.95f * amp + 1.75f * sit + 0.2f * air + 0.85f * tuck + 1f * ride, 0f, 0f);
            Turn("Bip01 L Foot", -0.85f * sit, 0f, 0f);
            Turn("Bip01 R Foot", -0.85f * sit, 0f, 0f);

            // A long gun at the ready turns the torso side-on by BladeTune, faded out by the carry
            // and switched off in water. The spine turns one way and the neck and head turn back.
            float blade = Armed && Gun != ItemId.None && GunModels.Long(Gun) && _swim <= 0.4f ? BladeTune * (1f - Smooth(_carry)) : 0f;
            Turn("Bip01 Spine", 0.06f * amp + 0.16f * sit + 0.09f * _carry, -s * 0.05f * amp + blade * 0.4f, sway * 0.9f);
            Turn("Bip01 Spine1", 0.05f * amp + 0.12f * sit - pulse, blade * 0.6f + look * 0.25f, sway * 0.5f);
            Turn("Bip01 Neck", -0.05f * amp - 0.1f * sit + pulse * 0.5f, -blade * 0.45f + look * 0.35f, -sway * 0.6f);
            Turn("Bip01 Head", -Mathf.Clamp(pitch, -0.7f, 0.7f) * 0.8f - 0.06f * amp - 0.16f * sit + Mathf.Sin(lt * 0.47f) * 0.03f * still,
                -blade * 0.55f + look * 0.55f, -sway * 0.5f);

            float arm = s * swing * 0.75f;
            GunHold = null;
            // Whatever the solver put on the arms last frame comes off.
            foreach (string lr in new[] { "L", "R" })
                if (ArmOf(lr) is Arm a && a.Solved)
                {
                    // Only arms the solver touched are reset: roll bones to identity, the hand to
                    // rest, and the fingers open.
                    a.Solved = false;
                    NoTwist(a);
                    _sk.SetBonePoseRotation(a.H, _rest[a.H].adjust);
                    Fist(a, 0f);
                }

            // The branches run in priority order: swimming empty-handed, a gun, armed with no gun,
            // the reins, a tool, then freely swinging arms. An armed swimmer falls through to the
            // gun branch.
            bool swimming = _swim > 0.4f;
            if (swimming) SwimBody(pitch);
            if (swimming && !Armed)
            {
                SwimArms();
                if (Tool != ItemId.None) HoldTool();
            }
            else if (Armed && Gun != ItemId.None)
            {
                // A handgun at the carry leaves the left arm swinging.
                if (!GunModels.Long(Gun) && _carry > 0.5f)
                    ArmTo("L", -arm, 0.16f + 0.65f * amp + Mathf.Max(0f, -s) * 0.25f * amp, breath + 0.3f * air);
                HoldGun(_aimPitch, phase, amp);
            }
            else if (Armed)
            {
                float p = Mathf.Clamp(_aimPitch, -1.1f, 1.1f);
                // Armed with no gun named, both arms are raised by the aim pitch.
                ArmTo("R", 1.25f + p, 0.25f, -0.06f);
                ArmTo("L", 1.05f + p, 0.75f, -0.1f);
            }
            else if (ride > 0.5f)
            {
                // hands on the reins
                ArmTo("L", 0.62f, 0.95f, 0.1f + breath);
                ArmTo("R", 0.62f, 0.95f, 0.1f + breath);
                // 1.2 curls each hand to 1.2 / 1.3 ≈ 0.92 of a fist.
                Fingers("L", 1.2f, 0.3f, 0.1f, 0.5f);
                Fingers("R", 1.2f, 0.3f, 0.1f, 0.5f);
                _fists = true;
            }
            else if (Tool != ItemId.None)
            {
                ArmTo("L", -arm, 0.16f + 0.65f * amp + Mathf.Max(0f, -s) * 0.25f * amp, breath + 0.3f * air);
                ArmTo("R", 0.42f + arm * 0.25f, 1.15f, breath);
                HoldTool();
            }
            else
            {
                ArmTo("L", -arm, 0.16f + 0.65f * amp + Mathf.Max(0f, -s) * 0.25f * amp, breath + 0.3f * air);
                ArmTo("R", arm, 0.16f + 0.65f * amp + Mathf.Max(0f, s) * 0.25f * amp, breath + 0.3f * air);
                // The fists open once when the reins end, not every frame.
                if (_fists)
                {
                    _fists = false;
                    Fingers("L", 0f, 0f, 0f, 0f);
                    Fingers("R", 0f, 0f, 0f, 0f);
                }
            }

            // The body sinks as he sits, and tips forward about the waterline as he swims.
            float dip = 0.4f * sit - Mathf.Abs(c) * 0.02f * amp;
            float sunk = Smooth(_swim);
            // He leans forward about the waterline, from a slow bob near 0.14 rad while treading
            // to 1.26 rad at a full crawl, all scaled by how far he has sunk.
            float lean = sunk * Mathf.Lerp(0.14f + Mathf.Sin(_t * 2.4f) * 0.03f, 1.26f, _stroke);
            // The pivot is 0.13 below the depth of water over him and bobs by 0.03.
            Vector3 pivot = new Vector3(0f, _swimTop - 0.13f + Mathf.Sin(_t * 2.1f) * 0.03f * sunk, 0f);
            Basis tilt = new Basis(Vector3.Right, -lean) * new Basis(Vector3.Up, Mathf.Sin(_swimPhase) * 0.13f * _stroke * sunk);
            // Translate to the pivot, tilt, then translate back, so the turn is about the pivot
            // rather than the feet.
            Transform3D floating = new Transform3D(Basis.Identity, pivot) * new Transform3D(tilt, Vector3.Zero)
                                 * new Transform3D(Basis.Identity, -pivot);
            // Then comes the model's half turn, shifted sideways by the idle sway and dropped by
            // dip.
            _m.Root.Transform = floating * new Transform3D(new Basis(Vector3.Up, Mathf.Pi), new Vector3(-_lifeShift, -dip, 0f));

            if (_cape != null && _capeLow != null)
            {
                // The cape's swing eases 8% per frame toward speed / 7, so its easing rate follows
                // the frame rate.
                _capeSwing = Mathf.Lerp(_capeSwing, Mathf.Clamp(speed / 7f, 0f, 1f), 0.08f);
                float flap = Mathf.Sin(_t * 6.5f) * 0.05f * _capeSwing + Mathf.Sin(_t * 1.3f) * 0.012f;
                _cape.Position = new Vector3(0f, _pelvisY + 0.5f - dip, 0.12f + 0.1f * sit);
                _cape.Rotation = new Vector3(-(0.05f + 0.5f * _capeSwing + flap + 0.3f * sit), 0f, 0f);
                _capeLow.Rotation = new Vector3(-(0.05f + 0.35f * _capeSwing + flap * 1.6f + 0.4f * sit), 0f, 0f);
                // The cape floats and tips with the body.
                _cape.Transform = floating * _cape.Transform;
            }
        }

        // Treading water at rest, the legs kicking as the crawl takes over.
        void SwimBody(float pitch)
        {
            // Each joint blends from treading, which runs on the clock, to kicking, which runs on
            // the swim phase, by the stroke. The head's look pitch fades out and it tips down for
            // the crawl.
            float stroke = _stroke;
            float tread = _t * 3.1f;
            float kick = _swimPhase * 3f;
            float ts = Mathf.Sin(tread), tc = Mathf.Cos(tread);
            float ks = Mathf.Sin(kick);
            Turn("Bip01 L Thigh", -Mathf.Lerp(0.3f + 0.34f * ts, -0.06f + 0.24f * ks, stroke), 0f, 0.1f * (1f - stroke));
            Turn("Bip01 R Thigh", -Mathf.Lerp(0.3f - 0.34f * ts, -0.06f - 0.24f * ks, stroke), 0f, -0.1f * (1f - stroke));
            Turn("Bip01 L Calf", Mathf.Lerp(0.75f + 0.4f * tc, 0.12f + Mathf.Max(0f, -ks) * 0.34f, stroke), 0f, 0f);
            Turn("Bip01 R Calf", Mathf.Lerp(0.75f - 0.4f * tc, 0.12f + Mathf.Max(0f, ks) * 0.34f, stroke), 0f, 0f);
            Turn("Bip01 L Foot", 0.25f + 0.45f * stroke, 0f, 0f);
            Turn("Bip01 R Foot", 0.25f + 0.45f * stroke, 0f, 0f);
            float roll = Mathf.Sin(_swimPhase) * 0.2f * stroke;
            Turn("Bip01 Spine", -0.1f * stroke, roll, 0f);
            Turn("Bip01 Spine1", -0.12f * stroke, roll * 0.6f, 0f);
            Turn("Bip01 Neck", -0.3f * stroke, 0f, 0f);
            Turn("Bip01 Head", -Mathf.Clamp(pitch, -0.7f, 0.7f) * 0.8f * (1f - 0.6f * stroke) - 0.62f * stroke, 0f, 0f);
        }

        // Sculling at rest, the crawl when he swims.
        void SwimArms()
        {
            // Below a stroke of 0.35, the same threshold as Stroking, both arms scull in opposite
            // circles.
            if (_stroke < 0.35f)
            {
                float tread = _t * 3.1f;
                ArmTo("L", 0.7f + Mathf.Sin(tread) * 0.16f, 0.85f, 0.7f + Mathf.Cos(tread) * 0.28f);
                ArmTo("R", 0.7f - Mathf.Sin(tread) * 0.16f, 0.85f, 0.7f - Mathf.Cos(tread) * 0.28f);
                return;
            }
            // The two arms stroke half a cycle apart.
            Crawl("L", _swimPhase);
            Crawl("R", _swimPhase + Mathf.Pi);
        }

        // One arm's crawl stroke: pulled through under the body, then recovered over the top.
        void Crawl(string lr, float phase)
        {
            // The phase becomes 0..1 of a stroke: the first 55% pulls and the rest recovers.
            float u = Mathf.PosMod(phase, Mathf.Tau) / Mathf.Tau;
            float forward, bend, outward;
            if (u < 0.55f)
            {
                float k = u / 0.55f;
                // The pull sweeps from 2.95 rad forward of hanging down to 0.15, eased.
                forward = Mathf.Lerp(2.95f, 0.15f, k * k * (3f - 2f * k));
                bend = 0.1f + Mathf.Sin(k * Mathf.Pi) * 0.3f;
                outward = 0.12f;
            }
            else
            {
                float k = (u - 0.55f) / 0.45f;
                // The recovery goes on round the other way to 2.95 − τ ≈ −3.33, the same angle as
                // the pull's start, so the next pull begins without a jump.
                forward = Mathf.Lerp(0.15f, 2.95f - Mathf.Tau, k);
                bend = 0.1f + Mathf.Sin(k * Mathf.Pi) * 1.05f;
                // The elbow bends most and the arm lifts out furthest in the middle of the
                // recovery.
                outward = 0.12f + Mathf.Sin(k * Mathf.Pi) * 0.55f;
            }
            ArmTo(lr, forward, bend, outward);
        }

        /// <summary>
        /// Smoothstep: 0, 0.5 and 1 map to themselves and 0.25 maps to 0.16. HoldGun inlines the
        /// same curve.
        /// </summary>
        static float Smooth(float k) => k * k * (3f - 2f * k);

        // A clip sampled and blended into `into` by its share of the weight so far.
        static void Mix(AnimPose into, ref float total, AnimClip clip, float time, float w, AnimPose scratch)
        {
            // A running normalized blend. The first clip is sampled straight in, overwriting
            // whatever into held, and each later clip blends in by w over the new total, so all
            // end in proportion to their weights. For example, with weights 0.3 then 0.7, the
            // second blends at 0.7, leaving 0.3 of the first. Missing clips and near-zero weights
            // are skipped and don't add to total.
            if (clip == null || w <= 0.0001f) return;
            if (total <= 0f)
                clip.Sample(time, into);
            else
            {
                clip.Sample(time, scratch);
                into.Blend(scratch, w / (total + w), null, true);
            }
            total += w;
        }

        // Turn a bone further from its current pose, by euler angles in the skeleton's space.
        void TurnMore(string name, float x, float y = 0f, float z = 0f)
        {
            // Does nothing for an unknown bone or all-zero angles. The skeleton-space turn is
            // carried into the bone's frame by its current global basis and multiplied onto its
            // current pose rotation, so repeated calls add up.
            if (!_bone.TryGetValue(name, out int i) || x == 0f && y == 0f && z == 0f) return;
            Basis global = _sk.GetBoneGlobalPose(i).Basis.Orthonormalized();
            Basis delta = Basis.FromEuler(new Vector3(x, y, z), EulerOrder.Yxz);
            _sk.SetBonePoseRotation(i, (_sk.GetBonePoseRotation(i) * (global.Inverse() * delta * global).GetRotationQuaternion()).Normalized());
        }

        // The body posed from the movement clips: idle, walk, jog and sprint by speed, with
        // crouch, jump, landing, slide, climb, swim, ride and roll blended over them.
        void PoseFromMoves(float speed, float crouch, bool onFloor, float pitch, float dt, bool wet)
        {
            float ride = _ride;
            float swim = Smooth(_swim);
            Basis facing = Root.GlobalBasis.Orthonormalized();
            // Velocity is taken into the body's facing, where ahead is −Z and side is +X.
            Vector3 local = facing.Inverse() * new Vector3(_velWorld.X, 0f, _velWorld.Z);
            _velLocalSmooth = _velLocalSmooth.Lerp(local, 1f - Mathf.Exp(-dt * 14f));
            float ahead = -_velLocalSmooth.Z;
            float side = _velLocalSmooth.X;
            _moveV = Mathf.Lerp(_moveV, speed, 1f - Mathf.Exp(-dt * 12f));
            float v = _moveV;
            // Ground effects need his feet down and neither a seat nor mostly water.
            bool grounded = onFloor && ride < 0.5f && _swim < 0.5f;

            // The legs turn toward the way he is going; going backwards the clips run backwards.
            float legYaw = 0f;
            if (v > 0.7f && grounded && RollT <= 0f && !Sliding)
            {
                float heading = Mathf.Atan2(side, ahead);
                // Backing turns on past 2.05 rad from ahead and off below 1.75, so a heading near
                // the boundary doesn't flicker. When backing, the legs face opposite to travel.
                if (!_backing && Mathf.Abs(heading) > 2.05f) _backing = true;
                else if (_backing && Mathf.Abs(heading) < 1.75f) _backing = false;
                // The legs turn at most 1.35 rad.
                legYaw = Mathf.Clamp(_backing ? Mathf.Wrap(heading - Mathf.Pi, -Mathf.Pi, Mathf.Pi) : heading, -1.35f, 1.35f);
            }
            else if (v <= 0.7f)
                _backing = false;
            _legYaw = Mathf.Lerp(_legYaw, legYaw, 1f - Mathf.Exp(-dt * 11f));
            // dir runs the cycle backwards while backing.
            float dir = _backing ? -1f : 1f;

            AnimClip idle = AnimClips.Get("Idle_Loop");
            AnimClip walk = AnimClips.Get("Walk_Loop");
            AnimClip jog = AnimClips.Get("Jog_Fwd_Loop");
            AnimClip sprint = AnimClips.Get("Sprint_Loop");
            float walkAt = MoveTune[0], jogAt = MoveTune[1], sprintAt = MoveTune[2];
            // The idle fades out by speed 0.6, the jog grows in from 1.5 to 4.4, and the sprint
            // from 5.6 to 7.4. At speed 3 that gives walk 0.48, jog 0.52 and no sprint.
            float wIdle = 1f - Mathf.Clamp(v / 0.6f, 0f, 1f);
            float moving = 1f - wIdle;
            float toJog = Mathf.Clamp((v - 1.5f) / 2.9f, 0f, 1f);
            float toSprint = Mathf.Clamp((v - 5.6f) / (7.4f - 5.6f), 0f, 1f);
            float wWalk = moving * (1f - toJog);
            float wJog = moving * toJog * (1f - toSprint);
            float wSprint = moving * toJog * toSprint;
            // Clip lengths fall back to fixed values when a clip is missing.
            float lenWalk = walk != null ? walk.Length : 1.33f;
            float lenJog = jog != null ? jog.Length : 0.93f;
            float lenSprint = sprint != null ? sprint.Length : 0.67f;
            if (moving > 0f)
            {
                // One shared cycle, run at the rate each clip's own speed asks for.
                float rate = (wWalk * Mathf.Max(0.55f, v / walkAt) / lenWalk + wJog * (v / jogAt) / lenJog
                            + wSprint * (v / sprintAt) / lenSprint) / moving;
                // All the locomotion clips share _cycle, so the feet stay in phase as the weights
                // shift.
                _cycle = Mathf.PosMod(_cycle + rate * dt * dir, 1f);
            }
            float total = 0f;
            // The idle runs on its own clock.
            Mix(_pose, ref total, idle, _t + AliveSeed, wIdle, _mixA);
            Mix(_pose, ref total, walk, _cycle * lenWalk, wWalk, _mixA);
            Mix(_pose, ref total, jog, _cycle * lenJog, wJog, _mixA);
            Mix(_pose, ref total, sprint, _cycle * lenSprint, wSprint, _mixA);

            if (crouch > 0.01f)
            {
                AnimClip crouchIdle = AnimClips.Get("Crouch_Idle_Loop");
                AnimClip crouchWalk = AnimClips.Get("Crouch_Fwd_Loop");
                // The crouch blends from idle to walk by speed up to 1. Its clip time advances at
                // speed / 0.9, up to 2.4 times, wrapped at the clip length.
                float k = Mathf.Clamp(v / 1f, 0f, 1f);
                _creep = Mathf.PosMod(_creep + dt * Mathf.Clamp(v / 0.9f, 0f, 2.4f) * dir, crouchWalk != null ? crouchWalk.Length : 2f);
                float ct = 0f;
                Mix(_mixB, ref ct, crouchIdle, _t + AliveSeed, 1f - k, _mixA);
                Mix(_mixB, ref ct, crouchWalk, _creep, k, _mixA);
                // The crouch pose overlays the locomotion by the eased crouch.
                if (ct > 0f) _pose.Blend(_mixB, Smooth(Mathf.Clamp(crouch, 0f, 1f)), null, true);
            }

            if (!onFloor)
            {
                // Leaving the floor resets the air timer and the fall speed.
                if (_wasFloor)
                {
                    _airT = 0f;
                    _fallV = 0f;
                }
                _airT += dt;
                _airShown = _airT;
                // Keeps the fastest downward speed seen during this fall.
                _fallV = Mathf.Max(_fallV, -_velWorld.Y);
            }
            else if (!_wasFloor)
            {
                // A landing as hard as the fall, softer while running on.
                if (_airT > 0.22f && ride < 0.5f && _swim < 0.5f)
                {
                    _landT = 0f;
                    // The strength is 0.3 + fall / 11, held within 0.3..1, then up to 60% softer
                    // with run speed. For example, a fall of 5.5 at speed 3.25 gives 0.8 × 0.7 =
                    // 0.56.
                    _landW = Mathf.Clamp(0.3f + _fallV / 11f, 0.3f, 1f) * (1f - 0.6f * Mathf.Clamp(v / 6.5f, 0f, 1f));
                }
                _airT = 0f;
            }
            _wasFloor = onFloor;
            // The air weight rises at 10 per second after take-off and falls at 7 after landing.
            _airW = Mathf.MoveToward(_airW, onFloor ? 0f : 1f, dt * (onFloor ? 10f : 7f));
            if (_airW > 0.001f)
            {
                AnimClip jumpStart = AnimClips.Get("Jump_Start");
                AnimClip jumpLoop = AnimClips.Get("Jump_Loop");
                float jt = 0f;
                // The start clip plays from 0.2 for the first 0.34 s of flight, then the loop
                // plays from zero.
                if (_airShown < 0.34f)
                    Mix(_mixB, ref jt, jumpStart, 0.2f + _airShown, 1f, _mixA);
                else
                    Mix(_mixB, ref jt, jumpLoop, _airShown - 0.34f, 1f, _mixA);
                if (jt > 0f) _pose.Blend(_mixB, Smooth(_airW), null, true);
            }
            if (_landT < 0.55f)
            {
                AnimClip land = AnimClips.Get("Jump_Land");
                // The landing holds full strength for 0.1 s, then eases out by 0.55 s; its clip
                // starts 0.05 in.
                float w = _landW * (1f - Smooth(Mathf.Clamp((_landT - 0.1f) / 0.45f, 0f, 1f)));
                if (land != null && w > 0.001f)
                {
                    land.Sample(0.05f + _landT, _mixB);
                    _pose.Blend(_mixB, w, null, true);
                }
                _landT += dt;
            }

            if (Sliding)
            {
                _slideT += dt;
                _slideOut = 0f;
            }
            else
            {
                _slideT = 0f;
                _slideOut += dt;
            }
            _slideW = Mathf.MoveToward(_slideW, Sliding ? 1f : 0f, dt * (Sliding ? 9f : 5f));
            if (_slideW > 0.001f)
            {
                AnimClip slideStart = AnimClips.Get("Slide_Start");
                AnimClip slideLoop = AnimClips.Get("Slide_Loop");
                AnimClip slideExit = AnimClips.Get("Slide_Exit");
                // The start clip plays from 0.22 to its end, so the loop takes over after its
                // length less 0.22.
                float into = (slideStart != null ? slideStart.Length : 0.83f) - 0.22f;
                float st = 0f;
                // Once released, the exit clip plays from the moment sliding stopped while the
                // weight eases out at 5 per second.
                if (!Sliding)
                    Mix(_mixB, ref st, slideExit, _slideOut, 1f, _mixA);
                else if (_slideT < into)
                    Mix(_mixB, ref st, slideStart, 0.22f + _slideT, 1f, _mixA);
                else
                    Mix(_mixB, ref st, slideLoop, _slideT - into, 1f, _mixA);
                if (st > 0f) _pose.Blend(_mixB, Smooth(_slideW), null, true);
            }

            bool mantling = Mantle >= 0f;
            // The last mantle progress is kept, so the clip holds its pose while fading out.
            if (mantling) _mantleShown = Mantle;
            _mantleW = Mathf.MoveToward(_mantleW, mantling ? 1f : 0f, dt * (mantling ? 14f : 6f));
            if (_mantleW > 0.001f)
            {
                AnimClip climb = AnimClips.Get("ClimbUp_1m_RM");
                if (climb != null)
                {
                    climb.Sample(Mathf.Clamp(_mantleShown, 0f, 1f) * climb.Length, _mixB);
                    _pose.Blend(_mixB, Smooth(_mantleW), null, true);
                }
            }

            if (swim > 0.001f)
            {
                AnimClip swimIdle = AnimClips.Get("Swim_Idle_Loop");
                AnimClip swimFwd = AnimClips.Get("Swim_Fwd_Loop");
                float sw = 0f;
                // Swim idle and forward crawl are split by the stroke, and the crawl clip runs at
                // 0.28 of the swim phase.
                Mix(_mixB, ref sw, swimIdle, _t, 1f - _stroke, _mixA);
                Mix(_mixB, ref sw, swimFwd, _swimPhase * 0.28f, _stroke, _mixA);
                if (sw > 0f) _pose.Blend(_mixB, swim, null, true);
            }

            // While mounting, the seated weight grows over the second half of the mount; otherwise
            // it follows the ride weight.
            float seat = Mounting >= 0f ? Smooth(Mathf.Clamp((Mounting - 0.5f) / 0.5f, 0f, 1f)) : Smooth(ride);
            if (seat > 0.001f)
            {
                AnimClip sitting = AnimClips.Get("Driving_Loop");
                if (sitting != null)
                {
                    sitting.Sample(_t + AliveSeed, _mixB);
                    // The seated clip's hips are pinned to the clips' hip height, which ApplyPose
                    // maps to the hips' rest position.
                    _mixB.Hips = new Vector3(0f, AnimClips.HipHeight, 0f);
                    _pose.Blend(_mixB, seat, null, true);
                }
            }
            if (Mounting >= 0f)
            {
                AnimClip climb = AnimClips.Get("ClimbUp_1m_RM");
                if (climb != null)
                {
                    // The climb clip plays over the first 0.8 of the mount, weighted in by 0.12
                    // and out between 0.55 and 0.95, with its hips halfway to that height.
                    float w = Smooth(Mathf.Clamp(Mounting / 0.12f, 0f, 1f)) * (1f - Smooth(Mathf.Clamp((Mounting - 0.55f) / 0.4f, 0f, 1f)));
                    climb.Sample(Mathf.Clamp(Mounting / 0.8f, 0f, 1f) * climb.Length, _mixB);
                    _mixB.Hips = _mixB.Hips.Lerp(new Vector3(0f, AnimClips.HipHeight, 0f), 0.5f);
                    _pose.Blend(_mixB, w, null, true);
                }
            }
            AnimClip hop = Dismounting >= 0f ? AnimClips.Get("Jump_Loop") : null;
            if (hop != null)
            {
                // The hop weights in by 0.18 and out between 0.78 and 0.98. Past 0.8 a landing of
                // strength 0.75 fires once.
                float w = Smooth(Mathf.Clamp(Dismounting / 0.18f, 0f, 1f)) * (1f - Smooth(Mathf.Clamp((Dismounting - 0.78f) / 0.2f, 0f, 1f)));
                hop.Sample(Dismounting * 0.9f, _mixB);
                _pose.Blend(_mixB, w, null, true);
                if (Dismounting > 0.8f && !_dismountLanded)
                {
                    _dismountLanded = true;
                    _landT = 0f;
                    _landW = 0.75f;
                }
            }
            else
                _dismountLanded = false;

            bool rolling = RollT > 0f;
            if (rolling)
            {
                // Clip time runs from 0.12 to 1.1 as RollT goes from 0 to 0.75. After the roll
                // ends, the clip keeps playing while the weight eases out at 4.5 per second.
                _rollClipT = 0.12f + Mathf.Clamp(RollT / 0.75f, 0f, 1f) * 0.98f;
                // The roll's heading against the body's, wrapped to ±π, is applied to the model
                // root at the end.
                _rollTurn = Mathf.Wrap(RollYaw - Root.GlobalRotation.Y, -Mathf.Pi, Mathf.Pi);
            }
            else if (_rollW > 0f)
                _rollClipT += dt;
            _rollW = Mathf.MoveToward(_rollW, rolling ? 1f : 0f, dt * (rolling ? 14f : 4.5f));
            float roll = Smooth(_rollW);
            if (_rollW > 0.001f)
            {
                AnimClip rollClip = AnimClips.Get("Roll");
                if (rollClip != null)
                {
                    rollClip.Sample(_rollClipT, _mixB);
                    _pose.Blend(_mixB, roll, null, true);
                }
            }

            // The blended pose goes onto the skeleton before any code turns, which then stack on
            // it through TurnMore.
            ApplyPose(_pose);

            // On top of the clips: the legs' turn, a lean into the sidestep, the look.
            float free = (1f - roll) * (1f - Smooth(_slideW)) * (1f - swim * _stroke) * (1f - Smooth(_mantleW));
            float yaw = _legYaw * free * (1f - ride);
            if (Mathf.Abs(yaw) > 0.002f)
            {
                TurnMore("Bip01 Pelvis", 0f, -yaw, 0f);
                TurnMore("Bip01 Spine1", 0f, yaw * 0.4f, 0f);
                TurnMore("Bip01 Spine2", 0f, yaw * 0.35f, 0f);
                TurnMore("Bip01 Neck", 0f, yaw * 0.1f, 0f);
                TurnMore("Bip01 Head", 0f, yaw * 0.15f, 0f);
            }
            // The sidestep lean reaches 0.07 rad at side speed 7, is 0.4 as much when airborne,
            // and eases at rate 6.
            float leanTo = Mathf.Clamp(side / 7f, -1f, 1f) * (grounded ? 1f : 0.4f);
            _leanSide = Mathf.Lerp(_leanSide, leanTo * 0.07f, 1f - Mathf.Exp(-dt * 6f));
            if (Mathf.Abs(_leanSide) > 0.002f && free > 0.1f && ride < 0.5f)
                TurnMore("Bip01 Pelvis", 0f, 0f, _leanSide * free);
            // The look pitch is spread through the spine, neck and head at 0.1, 0.12, 0.22 and
            // 0.38 of it.
            float look = Mathf.Clamp(pitch, -1f, 1f) * free;
            float blade = Armed && Gun != ItemId.None && GunModels.Long(Gun) && _swim <= 0.4f ? BladeTune * (1f - Smooth(_carry)) * free : 0f;
            TurnMore("Bip01 Spine", 0f, blade * 0.4f, 0f);
            TurnMore("Bip01 Spine1", -look * 0.1f, blade * 0.6f, 0f);
            TurnMore("Bip01 Spine2", -look * 0.12f, 0f, 0f);
            TurnMore("Bip01 Neck", -look * 0.22f, -blade * 0.45f, 0f);
            TurnMore("Bip01 Head", -look * 0.38f, -blade * 0.55f, 0f);
            if (seat > 0.01f)
            {
                TurnMore("Bip01 L Thigh", 0f, 0f, RideSpread * seat);
                TurnMore("Bip01 R Thigh", 0f, 0f, -RideSpread * seat);
            }

            GunHold = null;
            // Held items are posed only while roll and mantle leave more than half the body free.
            if ((1f - roll) * (1f - Smooth(_mantleW)) > 0.5f)
            {
                if (Armed && Gun != ItemId.None)
                    HoldGun(_aimPitch, _cycle * Mathf.Tau, _amp);
                else if (Armed)
                {
                    float p = Mathf.Clamp(_aimPitch, -1.1f, 1.1f);
                    ArmTo("R", 1.25f + p, 0.25f, -0.06f);
                    ArmTo("L", 1.05f + p, 0.75f, -0.1f);
                }
                else if (Tool != ItemId.None && ride < 0.5f)
                {
                    // No tool pose while crawling.
                    if (!(swim > 0.5f && _stroke > 0.35f))
                    {
                        float bob = Mathf.Sin(_cycle * Mathf.Tau * 2f) * 0.05f * _amp;
                        ArmTo("R", 0.42f + bob, 1.15f, 0f);
                        HoldTool();
                    }
                }
            }
            // The code path's step phase is kept on the clip cycle, so StepPhase and the code path
            // carry on from the clips' step.
            _phase = _cycle * Mathf.Tau;
            _lifeShift = 0f;
            // The half turn plus the roll's heading, weighted by the roll.
            _m.Root.Transform = new Transform3D(new Basis(Vector3.Up, Mathf.Pi + _rollTurn * roll), Vector3.Zero);
        }

        public void HeadTo(float yaw, float pitch)
        {
            // Sets the neck and head from rest, replacing what the poses put there: 35% and 65% of
            // the pitch, 40% and 60% of the yaw.
            Turn("Bip01 Neck", -0.04f - pitch * 0.35f, yaw * 0.4f, 0f);
            Turn("Bip01 Head", -0.08f - pitch * 0.65f, yaw * 0.6f, 0f);
        }

        // The idle: a slow sway through the hips and spine and a breath in the shoulders.
        public void Living(float t, float still, float proud = 1f)
        {
            // Sways on slow sines of unrelated periods, scaled by still. proud sets a constant
            // tilt of Spine and Spine1.
            float sway = Mathf.Sin(t * 0.37f) * 0.045f * still;
            float sM = Mathf.Sin(t * 1.25f);
            Turn("Bip01 Pelvis", 0, Mathf.Sin(t * 0.21f) * 0.03f * still, sway);
            Turn("Bip01 Spine", -0.045f * proud + sM * 0.012f, Mathf.Sin(t * 0.21f + 0.5f) * 0.035f * still, -sway * 0.8f);
            Turn("Bip01 Spine1", -0.03f * proud + sM * 0.018f, 0f, -sway * 0.3f);
            Turn("Bip01 L Clavicle", 0, 0, sM * 0.012f);
            Turn("Bip01 R Clavicle", 0, 0, -sM * 0.012f);
            // The legs sway with the body when he is standing still, not when he steps.
            if (_amp < 0.05f)
            {
                // Only when not stepping: a positive sway bends the left leg and a negative one
                // the right, at hip and knee, by up to 4 × the sway.
                float push2 = Mathf.Max(0f, sway) * 4f * still, rise = Mathf.Max(0f, -sway) * 4f * still;
                Turn("Bip01 L Thigh", -push2 * 0.6f, 0, 0);
                Turn("Bip01 L Calf", push2 * 1.2f, 0, 0);
                Turn("Bip01 R Thigh", -rise * 0.6f, 0, 0);
                Turn("Bip01 R Calf", rise * 1.2f, 0, 0);
            }
        }

        // Only the left hand, raised or brought to the lap.
        public void LeftArm(float raise, float lap)
        {
            // Does nothing when neither raise nor lap is given.
            if (raise <= 0.01f && lap <= 0.01f) return;
            // raise 1 swings the arm 2.05 rad forward, and lap 1 swings it 0.32 rad with the elbow
            // bent 1.3.
            ArmTo("L", 0.10f + 1.95f * raise + 0.22f * lap, 0.2f + 0.3f * raise + 1.1f * lap,
                  0.10f + 0.28f * raise + 0.04f * lap);
            Fingers("L", 0.2f, 0.2f, 0.1f, 0.3f);   // the hand sits open
        }

        // The right hand round a staff, given in the caller's coordinates.
        public void HoldStaff(Vector3 c, Vector3 axis, Vector3 palm, float r)
        {
            var a = ArmOf("R");
            if (a == null || !Root.IsInsideTree()) return;
            // The staff's centre and axes go into skeleton space, and the radius scales by that
            // map's vertical scale.
            var into = ToSkeleton();
            var b = into.Basis.Orthonormalized();
            float scale = into.Basis.Scale.Y;
            // A slight slant of 0.12, the elbow pole out, down and forward, and the thumb at 0.9.
            Clasp(a, into * c, b * axis, b * palm, r * scale, 0.12f,
                Vector3.Left * 0.7f + Vector3.Down + Vector3.Forward * 0.35f, false, null, 0.9f, 0.9f);
        }

        // A node that rides on a bone, placed at a point in the caller's coordinates.
        public Node3D Rider(string bone, Vector3 at)
        {
            // Returns null for an unknown bone or when outside the tree.
            if (!_bone.ContainsKey(bone) || !Root.IsInsideTree()) return null;
            // The attachment follows the bone every frame. The rider is placed once at the given
            // point, in the space of Root's parent, and moves with the bone from then on.
            var attach = new BoneAttachment3D { BoneName = bone };
            _sk.AddChild(attach);
            var rider = new Node3D { Name = "Rider" };
            attach.AddChild(rider);
            Transform3D parent = (Root.GetParent() as Node3D)?.GlobalTransform ?? Transform3D.Identity;
            rider.GlobalTransform = parent * new Transform3D(Basis.Identity, at);
            return rider;
        }

        // The bow: the left hand on the grip, the right on the string at the draw.
        void HandsOnBow(Transform3D bow, BowDef d, float draw, Transform3D? eye = null)
        {
            var r = ArmOf("R"); var l = ArmOf("L");
            if (r == null || l == null) return;
            var b = bow.Basis.Orthonormalized();
            // Third person uses fixed axes; in view, the eye frame's axes.
            var e = eye.HasValue ? eye.Value.Basis.X : Vector3.Left;
            var o = eye.HasValue ? eye.Value.Basis.Y : Vector3.Up;
            var k = eye.HasValue ? eye.Value.Basis.Z : Vector3.Forward;
            var gr = d.Grip; var gs = d.String;
            // The left hand closes round the bow grip, its shoulder drawn in view along a fixed
            // direction in the eye's frame.
            Clasp(l, bow.Origin + b * gr.C, b * gr.Axis, b * gr.Palm, gr.R, gr.Slant,
                -e * 0.75f - o * 0.65f + k * 0.2f, false,
                eye.HasValue ? eye.Value.Basis * new Vector3(0.36f, 0.16f, -0.92f) : (Vector3?)null,
                gr.ThumbAcross, gr.ThumbFold);
            // The right hand goes on the string at the nock point for this draw, with its shoulder
            // drawn in view toward a point offset from ViewTune.
            Clasp(r, bow.Origin + b * (d.Nock(draw) + gs.C), b * gs.Axis, b * gs.Palm, gs.R, gs.Slant,
                e * 0.85f + o * 0.15f + k * 0.45f, false, null, gs.ThumbAcross, gs.ThumbFold, 0f,
                eye.HasValue ? eye.Value * new Vector3(ViewTune[0] + 0.05f, ViewTune[1] + 0.02f, ViewTune[2] + 0.12f) : (Vector3?)null);
        }

        // The bow in front of the camera.
        public void BowInView(Transform3D bow, BowDef d, float draw)
        {
            if (!Root.IsInsideTree()) return;
            // The model stands at the feet, and the bow is carried into skeleton space with the
            // eye frame passed along.
            _m.Root.Position = Vector3.Zero;
            var into = ToSkeleton();
            var at = into * bow;
            HandsOnBow(new Transform3D(at.Basis.Orthonormalized(), at.Origin), d, draw,
                new Transform3D(into.Basis.Orthonormalized(), into.Origin));
        }

        // The caller's coordinates to the skeleton's.
        Transform3D ToSkeleton()
        {
            // The inverse of the skeleton-to-caller chain that Shoulder and BoneInView use.
            var t = Root.Transform;
            var p = Root.GlobalTransform;
            var pv = p.AffineInverse() * _sk.GlobalTransform;
            t = t * pv;
            return t.AffineInverse();
        }

        // The gun in front of the camera, both hands on it.
        public void GunInView(Transform3D gun, ItemId id)
        {
            if (!Root.IsInsideTree()) return;
            _m.Root.Position = Vector3.Zero;   // at the feet, where it stands for now
            var into = ToSkeleton();
            // Passes the skeleton-space eye frame, so the hands use the gun's axes and the view
            // shoulders.
            var at = into * gun;
            HandsOnGun(new Transform3D(at.Basis.Orthonormalized(), at.Origin), id, true, true,
                new Transform3D(into.Basis.Orthonormalized(), into.Origin));
        }

        // Any other item in front of the camera: the right hand round a tool's haft, or
        // flat under anything else, the left arm down by his side.
        public void ItemInView(Transform3D item, bool tool)
        {
            var r = ArmOf("R"); var l = ArmOf("L");
            if (!Root.IsInsideTree() || r == null || l == null) return;
            _m.Root.Position = Vector3.Zero;
            var into = ToSkeleton();
            var t = into * item;
            var w = t.Basis.Orthonormalized();
            var p = into.Basis.Orthonormalized();
            // The right arm's elbow pole, in skeleton space.
            var possiblePalm = p * new Vector3(0.55f, -1f, 0.25f);
            // The direction the right shoulder is brought in along.
            var thumbnail = p * new Vector3(-0.2f, 0.5f, -0.84f);
            // A tool is clasped round its y axis 0.02 above its origin with radius 0.017. Anything
            // else rests on a flat palm just below, curled 0.28.
            if (tool)
                Clasp(r, t * new Vector3(0, 0.02f, 0), w.Y, p * new Vector3(-1, 0, -0.2f), 0.017f, 0.35f,
                    possiblePalm, false, thumbnail);
            else
                Flat(r, t * new Vector3(0, -0.012f, 0), p * Vector3.Up, p * new Vector3(-0.25f, 0, -1),
                    0.28f, possiblePalm, thumbnail);
            // The left shoulder is translated to a fixed point below, with no solve for its arm.
            SetShoulder(l, into * new Vector3(-0.3f, -1.2f, 0.3f));
        }

        public Vector3 BoneAt(string name) => BoneInView(name);

        internal Skeleton3D Sk => _sk;
        internal HumanModel Model => _m;

        /// <summary>
        /// Lists every bone with its parent, rest position and rest axes, for diagnosis.
        /// </summary>
        internal string DumpBones()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _sk.GetBoneCount(); i++)
            {
                var r = _sk.GetBoneGlobalRest(i);
                int par = _sk.GetBoneParent(i);
                sb.Append($"\nWIZ bone {i} '{_sk.GetBoneName(i)}' parent '{(par >= 0 ? _sk.GetBoneName(par) : "")}' at {r.Origin.X:0.000},{r.Origin.Y:0.000},{r.Origin.Z:0.000} x {r.Basis.X.Normalized():0.00} y {r.Basis.Y.Normalized():0.00} z {r.Basis.Z.Normalized():0.00}");
            }
            return sb.ToString();
        }
    }
}
