/*
 * Poses a Godot skeleton in code. The constructor indexes every bone together with its rest
 * rotation. From then on, each pose helper writes a bone's pose rotation as its rest pose plus a
 * turn given in skeleton space. Held items share one path: HoldGun, HoldBow or HoldTool decide
 * where the item sits; HandsOnGun or HandsOnBow take the grip points from the item's definition;
 * Clasp turns each grip into a wrist target; Solve places the arm by searching the elbow's circle;
 * and Wrap and Thumb close the fingers. Each arm's measurements are taken once from the rest pose
 * and cached. Results reach the caller through GunHold and the bone queries, converted out of
 * skeleton space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ZaltaNia
{
    // A skinned human body, posed in code: turns on the rest pose, an arm solver that puts
    // the hands where a gun, bow or tool wants them, and fingers wrapped round the grips.
    // See HumanModel.cs for the rig.
    public sealed partial class RealBody : IBody
    {
        /// <summary>
        /// The node the caller places. The loaded model hangs under it, and its scale carries the
        /// appearance's height and build.
        /// </summary>
        public Node3D Root { get; } = new Node3D { Name = "RealBody" };

        readonly HumanModel _m;
        readonly Skeleton3D _sk;
        /// <summary>
        /// Maps each bone name to its skeleton index, filled once in the constructor. Every lookup
        /// by name goes through here, and most helpers return without effect when a bone is
        /// missing.
        /// </summary>
        readonly Dictionary<string, int> _bone = new Dictionary<string, int>();

        public bool Riding { get; set; }
        public bool Armed { get; set; }
        public ItemId Gun { get; set; }

        // The tool in his hand: hatchet, pick, hammer, bow.
        public ItemId Tool { get; set; }

        public bool Sprinting { get; set; }

        // Where the thing in his hands is, in the caller's coordinates.
        public Transform3D? GunHold { get; private set; }

        // 1 while he rides, 0 back on his feet.
        float _ride;

        /// <summary>
        /// The look pitch from the last Animate call, read by the held-item poses.
        /// </summary>
        float _aimPitch;

        // How he is carrying the rifle: 1 while he sprints, 0 at the ready, eased between.
        float _carry;

        float _rise;   // how fast his feet are climbing, -1..1, smoothed

        float _bowUp;  // 1 with the bow raised to draw, 0 lowered

        // One finger segment in the hand's plane: where it starts, how long, its angle.
        struct Seg
        {
            public int Bone;
            /// <summary>
            /// At is the segment's start in the hand's bending plane relative to the wrist: x along
            /// F0, y along the palm normal N0. Ang is its direction in radians from that x axis.
            /// </summary>
            public Vector2 At;
            public float Len, Ang;
        }

        // Run with ZALTANIA_ARM_LOG to see what it did: the reach, the roll it turned,
        // how far it bent, and where every finger finally came to rest.
        static readonly bool _armLog = System.Environment.GetEnvironmentVariable("ZALTANIA_ARM_LOG") != null;

        // One arm, built once: the numbers the solver works to and the joints it turns.
        sealed class Arm
        {
            public string Lr = "";
            public float Side;
            /// <summary>
            /// Bone indices of the upper arm, forearm and hand. Parent is the bone the upper arm
            /// hangs from, or negative at the skeleton's root.
            /// </summary>
            public int U, F, H;
            public int Parent;
            /// <summary>
            /// U0 and V0 are the rest directions of the upper arm and forearm and E0 is their bend
            /// axis; Lu and Lf are the rest lengths. The solver works against all of these.
            /// </summary>
            public Vector3 U0, V0, E0;
            public float Lu, Lf;
            /// <summary>
            /// Gu, Gf and Gh are the three bones' global rest bases. FrameU, FrameF and FrameH are
            /// inverses of the rest arm and hand frames, so a new frame multiplied by one of them
            /// gives the turn away from rest.
            /// </summary>
            public Basis Gu, Gf, Gh;
            public Basis FrameU, FrameF, FrameH;
            /// <summary>
            /// The direction of the hand's rest offset from its parent bone; the roll bones and
            /// FollowHand turn about it.
            /// </summary>
            public Vector3 TwistAxis;
            public int[] Twist = System.Array.Empty<int>();
            // F0 the knuckle axis, K0 across the fingers, N0 the palm's normal.
            public Vector3 F0, K0, N0, Flex;
            /// <summary>
            /// Finger1 to Finger4 in order, each three segments long, or empty when any of its
            /// bones is missing.
            /// </summary>
            public Seg[][] Fingers = System.Array.Empty<Seg[]>();
            public int[] Thumb = System.Array.Empty<int>();
            public Vector3 ThumbDir;
            /// <summary>
            /// Swivel is the elbow angle the last Solve chose. Solved marks that the solver posed
            /// this arm since the last reset, so the next Pose knows to clear it.
            /// </summary>
            public float Swivel;
            public bool Solved;
        }

        /// <summary>
        /// For each bone, its local rest rotation and its global rest basis with scale removed.
        /// Turn and TurnAbout use these to carry a skeleton-space turn into the bone's own frame.
        /// </summary>
        readonly Dictionary<int, (Quaternion adjust, Basis global)> _rest = new Dictionary<int, (Quaternion, Basis)>();

        float _phase, _amp;      // leg cycle, and how hard it is stepping
        float _capeSwing;       // how hard the cape is being thrown about
        float _t;               // seconds, for the idle
        /// <summary>
        /// The last world position. _hasLast stays false until the first Animate, so no speed is
        /// measured from an arbitrary start.
        /// </summary>
        Vector3 _lastPos;
        bool _hasLast;
        Node3D _cape, _capeLow;  // the low one hangs when he is still, lifts when he runs
        /// <summary>
        /// The arm data for each side, built on first use by ArmOf.
        /// </summary>
        Arm _armL, _armR;

        /// <summary>
        /// Returns null when the model fails to load or has no skeleton. The first-person flag
        /// passes through a static field because the constructor reads it. Body is clamped into
        /// PersonIds, so an out-of-range value takes the nearest end.
        /// </summary>
        public static RealBody TryCreate(Appearance a, bool firstPerson = false)
        {
            _makingFirstPerson = firstPerson;
            var m = HumanModel.Load(Appearance.PersonIds[Mathf.Clamp((int)a.Body, 0, Appearance.PersonIds.Length - 1)], false, firstPerson);
            return m != null && m.Skeleton != null ? new RealBody(m, a) : null;
        }

        /// <summary>
        /// The pelvis height in the rest pose, or 0.95 when the rig has no pelvis bone. It places
        /// the cape and scales the clips' hips to this body.
        /// </summary>
        readonly float _pelvisY;
        // Whether the body being built is the first-person one, which gets no cape.
        static bool _makingFirstPerson;

        /// <summary>
        /// Wraps a loaded model: sets proportions, indexes the bones, shapes the face, adds the
        /// cape, then poses once.
        /// </summary>
        RealBody(HumanModel m, Appearance a)
        {
            _m = m;
            _sk = m.Skeleton;

            // Build: proportion rides on the root.
            float h = 1f + (a.Height - 5) * 0.006f;
            float b = 1f + (a.Build - 5) * 0.012f;      // shoulders and hips carry the build
            // Both factors are 1 at a value of 5. Height 10 gives 1.03 upright, and Build 0 gives
            // 0.94 across.
            Root.Scale = new Vector3(b, h, b);

            m.Root.Rotation = new Vector3(0, Mathf.Pi, 0);   // it arrives facing the camera
            Root.AddChild(m.Root);

            // Both tables are keyed by bone index. The global rest bases are orthonormalized so
            // any scale in the rig doesn't skew the conjugations in Turn.
            for (int i = 0; i < _sk.GetBoneCount(); i++)
            {
                _bone[_sk.GetBoneName(i)] = i;
                _rest[i] = (_sk.GetBoneRest(i).Basis.GetRotationQuaternion(),
                           _sk.GetBoneGlobalRest(i).Basis.Orthonormalized());
            }
            _pelvisY = _bone.TryGetValue("Bip01 Pelvis", out int pv)
                ? _sk.GetBoneGlobalRest(pv).Origin.Y : 0.95f;

            // Face: size of nose and jaw.
            Scale("Bip01 MNose", 0.82f + a.Nose * 0.036f);
            // Both factors are 1 at a value of 5: 0.82 + 5 × 0.036 and 0.93 + 5 × 0.014. Pose
            // scale is set only in Scale, so the rotation and position writes elsewhere leave it
            // in place.
            Scale("Bip01 MJaw",  0.93f + a.Jaw * 0.014f);

            // The cape hangs off the body from the waist; the first-person body has none.
            if (a.Cape == 0 && !_makingFirstPerson)
            {
                // Cape.Build hands back the lower part through the out parameter, and Pose swings
                // the two parts separately. The position set here is rewritten every frame by Pose
                // with the sit and float offsets.
                _cape = Cape.Build(out _capeLow, null, false);
                _cape.Position = new Vector3(0, _pelvisY + 0.50f, 0.12f);
                Root.AddChild(_cape);
            }
            Pose(0, 0, 0, 0, 0, 0); // so he is standing before the first frame arrives
        }

        // Where a shoulder is, in the caller's coordinates, and how long the arm is in the
        // rest pose.
        public (Vector3 at, float arm)? Shoulder(string lr)
        {
            // Returns null until the skeleton is in the scene tree, because global transforms are
            // needed, or when an arm bone is missing.
            if (!_sk.IsInsideTree()
                || !_bone.TryGetValue("Bip01 " + lr + " UpperArm", out int u)
                || !_bone.TryGetValue("Bip01 " + lr + " Forearm", out int f)
                || !_bone.TryGetValue("Bip01 " + lr + " Hand", out int h))
                return null;
            // The skeleton's transform relative to Root, followed by Root's own transform, maps
            // skeleton space into the space of Root's parent. BoneInView uses the same chain and
            // ToSkeleton inverts it.
            var to = Root.Transform * (Root.GlobalTransform.AffineInverse() * _sk.GlobalTransform);
            float arm = (_sk.GetBoneGlobalRest(f).Origin - _sk.GetBoneGlobalRest(u).Origin).Length()
                      + (_sk.GetBoneGlobalRest(h).Origin - _sk.GetBoneGlobalRest(f).Origin).Length();
            // The shoulder is the posed point. The length comes from the rest pose, scaled by the
            // x scale of that chain, which carries the build.
            return (to * _sk.GetBoneGlobalPose(u).Origin, arm * to.Basis.Scale.X);
        }

        // A description of the bind pose for diagnosis: lengths, bone axes, hinge.
        public string DebugRest()
        {
            // Every arm and hand bone named below must exist, because the dictionary indexer
            // throws on a missing one.
            var sb = new System.Text.StringBuilder();
            string[] sides = { "L", "R" };
            for (int i = 0; i < sides.Length; i++)
            {
                string lr = sides[i];
                Vector3 P(string m) => _sk.GetBoneGlobalRest(_bone["Bip01 " + lr + " " + m]).Origin;
                Vector3 upper = P("Forearm") - P("UpperArm"), lower = P("Hand") - P("Forearm");
                Vector3 fD = (P("Finger2") - P("Hand")).Normalized();
                Vector3 across = P("Finger1") - P("Finger4");
                // The knuckle line with its part along the fingers removed, as MakeArm builds K0.
                across = (across - fD * across.Dot(fD)).Normalized();
                // The cross order flips by side, so the mirrored hands get palm normals oriented
                // as MakeArm makes them.
                Vector3 normal = lr == "R" ? across.Cross(fD) : fD.Cross(across);
                sb.Append($"\n {lr}: shoulder {P("UpperArm"):0.000} upper {upper.Normalized():0.00} len {upper.Length():0.000} fore {lower.Normalized():0.00} len {lower.Length():0.000} bend {Mathf.RadToDeg(upper.AngleTo(lower)):0.0} bendaxis {upper.Cross(lower).Normalized():0.00} hinge {upper.Normalized().Cross(Vector3.Back).Normalized():0.00} | hand f {fD:0.00} k {across:0.00} palm {normal:0.00} wrist-mcp {(P("Finger2") - P("Hand")).Length():0.000} f2 {(P("Finger21") - P("Finger2")).Length():0.000},{(P("Finger22") - P("Finger21")).Length():0.000} thumb {P("Finger0") - P("Hand"):0.000} -> {(P("Finger01") - P("Finger0")).Normalized():0.00} knuckles {(P("Finger1") - P("Finger4")).Length():0.000}");
            }
            return sb.ToString();
        }

        // A bone's posed point in the caller's coordinates, for mounting anything that must
        // move with the hand.
        public Vector3 BoneInView(string name)
        {
            // Returns Vector3.Zero when the skeleton is outside the tree or the bone is unknown.
            return !_sk.IsInsideTree() || !_bone.TryGetValue(name, out int b) ? Vector3.Zero
                : Root.Transform * (Root.GlobalTransform.AffineInverse() * _sk.GlobalTransform)
                    * _sk.GetBoneGlobalPose(b).Origin;
        }

        // The eye, in the body's own coordinates: in front of the head bone and up a touch.
        public Vector3 EyeInRoot()
        {
            // Without a head bone, a fixed standing eye height of 1.62 is used.
            if (!_bone.TryGetValue("Bip01 Head", out int hd))
                return new Vector3(0f, 1.62f, 0f);
            // The eye is 0.09 up and 0.09 along the skeleton's +Z, the direction HoldGun treats as
            // forward.
            Vector3 eye = _sk.GetBoneGlobalRest(hd).Origin + new Vector3(0f, 0.09f, 0.09f);
            Vector3 t = _sk.Transform * eye;
            // The point goes through the skeleton's parents and the model root, then only Root's
            // scale. So the result stays in Root's own axes and ignores where Root itself is
            // placed.
            return Root.Scale * (_m.Root.Transform * (SkeletonParent() * t));
        }

        // The transforms of the nodes between the model's root and the skeleton.
        Transform3D SkeletonParent()
        {
            // Composes from the skeleton's parent upward, applying each parent's transform on the
            // left. It stops before the model root or at the first node that isn't a Node3D, and
            // gives identity when the skeleton sits directly under the root.
            Transform3D t = Transform3D.Identity;
            Node n = _sk.GetParent();
            while (n != null && n != _m.Root && n is Node3D n3)
            {
                t = n3.Transform * t;
                n = n.GetParent();
            }
            return t;
        }

        /// <summary>
        /// Places the first-person arms with grip points in the caller's coordinates. The right
        /// hand always grips; the left grips only when a point is given. grip is how far the
        /// fingers close, clamped to 0..1 in Hand.
        /// </summary>
        public void PoseFirstPerson(Vector3 rightGrip, Vector3? leftGrip, float grip = 1f)
        {
            if (!Root.IsInsideTree()) return;
            _m.Root.Position = Vector3.Zero; // it stands where the feet stand: the camera is the place

            // Clear whatever was put on the arms last frame: the solver moves the shoulders and
            // turns the roll bones and the hands.
            foreach (string lr in new[] { "L", "R" })
                if (ArmOf(lr) is Arm x)
                {
                    // Before solving, the upper arm's translation from SetShoulder, the roll bones
                    // and the hand rotation all go back to rest, so nothing from the last frame
                    // compounds.
                    _sk.SetBonePosePosition(x.U, _sk.GetBoneRest(x.U).Origin);
                    NoTwist(x);
                    _sk.SetBonePoseRotation(x.H, _rest[x.H].adjust);
                }

            // ToSkeleton maps the caller's points into skeleton space, where Reach and ArmTo work.
            var into = ToSkeleton();
            Hand("R", into * rightGrip, grip);
            if (leftGrip is Vector3 lg)
                Hand("L", into * lg, grip);
            else
                ArmTo("L", -0.5f, 0.1f, 0.25f);   // and out on its own, holding nothing
        }

        // The fingers curled into a fist, 1.3 being fully closed.
        void Fingers(string lr, float curl, float thumbY = 0f, float thumbX = 0f, float thumbZ = 0f)
        {
            // curl 1.2 closes to 1.2 / 1.3 ≈ 0.92 of a fist, and anything at or past 1.3 is fully
            // closed.
            if (ArmOf(lr) is Arm a) Fist(a, Mathf.Clamp(curl / 1.3f, 0f, 1f));
        }

        // A hand to a point, the palm behind the wrist, the fingers closed as far as asked.
        void Hand(string lr, Vector3 grip, float closed = 1f)
        {
            if (!_bone.TryGetValue("Bip01 " + lr + " UpperArm", out int u)) return;
            // Does nothing without an upper arm bone. The wrist target is pulled 0.085 back toward
            // the shoulder along the shoulder-to-grip line, Reach then solves the elbow, and Fist
            // closes the fingers.
            Vector3 shoulder = _sk.GetBoneGlobalPose(u).Origin;
            Reach(lr, grip - (grip - shoulder).Normalized() * 0.085f); // the palm behind the wrist
            if (ArmOf(lr) is Arm a) Fist(a, Mathf.Clamp(closed, 0f, 1f));
        }

        // The whole model casts its shadow and draws nothing, or is drawn as usual.
        public void SetShadowsOnly(bool shadowsOnly)
        {
            // Applies to every model mesh and to each MeshInstance3D found anywhere under the
            // cape.
            var cast = shadowsOnly
                ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly
                : GeometryInstance3D.ShadowCastingSetting.On;
            foreach (var mesh in _m.Meshes) mesh.CastShadow = cast;
            if (_cape != null)
                foreach (Node mi in _cape.FindChildren("*", "MeshInstance3D"))
                    ((MeshInstance3D)mi).CastShadow = cast;
        }

        /// <summary>
        /// Sets a uniform pose scale on a bone, skipped when the rig lacks it.
        /// </summary>
        void Scale(string name, float s)
        {
            if (_bone.TryGetValue(name, out int i))
                _sk.SetBonePoseScale(i, new Vector3(s, s, s));
        }

        // Rotate a bone by euler angles in its own rest space (i.e. the pose is the rest pose plus this twist).
        void Turn(string name, float x, float y = 0, float z = 0)
        {
            // The euler angles, applied in YXZ order, are a turn in skeleton space. They are
            // conjugated by the bone's global rest basis into its own frame and applied after its
            // rest rotation. The pose is replaced, not added to, so calling Turn twice keeps only
            // the second; TurnMore is the one that stacks.
            if (!_bone.TryGetValue(name, out int i)) return;
            var (adjust, global) = _rest[i];
            Basis delta = Basis.FromEuler(new Vector3(x, y, z), EulerOrder.Yxz);
            Basis local = global.Inverse() * delta * global;
            _sk.SetBonePoseRotation(i, adjust * local.GetRotationQuaternion());
        }

        // A bone's direction through the rest pose: next bone minus this one, unit.
        Vector3 RestDir(string from, string to)
        {
            // Falls back to straight down when either bone is missing or the two coincide.
            if (_bone.TryGetValue(from, out int a) && _bone.TryGetValue(to, out int b))
            {
                var d = _sk.GetBoneGlobalRest(b).Origin - _sk.GetBoneGlobalRest(a).Origin;
                if (d.LengthSquared() > 1e-8f) return d.Normalized();
            }
            return Vector3.Down;
        }

        // Put one arm where a pose wants it: `forward` is how far ahead of hanging the upper
        // arm swings, `bend` the elbow, `outward` splays the hand from the body. Deltas are
        // taken against this mesh's rest pose.
        void ArmTo(string lr, float forward, float bend, float outward)
        {
            string shoulder = "Bip01 " + lr + " UpperArm", elbow = "Bip01 " + lr + " Forearm",
                   wrist = "Bip01 " + lr + " Hand";
            if (!_bone.TryGetValue(shoulder, out int us) || !_bone.TryGetValue(elbow, out int fs)) return;
            Vector3 restU = RestDir(shoulder, elbow), restF = RestDir(elbow, wrist);
            // The hanging direction leans out to the arm's own side by the sign of its rest x.
            // With outward 0 it is (±0.1, -1) normalized, about 6° off vertical; outward 0.3 opens
            // it to about 22°.
            Vector3 side = new Vector3(Mathf.Sign(restU.X) * (0.10f + outward), -1, 0).Normalized();
            // Both segments swing about the skeleton's x axis, the forearm further by bend, so
            // bend 0 leaves the arm straight.
            Vector3 wantU = new Basis(Vector3.Right, -forward) * side;
            Vector3 wantF = new Basis(Vector3.Right, -(forward + bend)) * side;
            var au = new Quaternion(restU, wantU);
            // The forearm's wanted direction is first carried back through the upper arm's turn,
            // because the forearm bone inherits that turn.
            var af = new Quaternion(restF, au.Inverse() * wantF);
            var (adjU, gU) = _rest[us];
            // Each turn is conjugated into the bone's frame over its rest rotation, as Turn does.
            // Nothing above the shoulder is undone here, unlike ArmDirs.
            _sk.SetBonePoseRotation(us, adjU * (gU.Inverse() * new Basis(au) * gU).GetRotationQuaternion());
            var (adjF, gF) = _rest[fs];
            _sk.SetBonePoseRotation(fs, adjF * (gF.Inverse() * new Basis(af) * gF).GetRotationQuaternion());
        }

        // Point an arm's upper and lower parts along directions in the skeleton's space,
        // undoing whatever the bones above the arm have turned.
        void ArmDirs(string lr, Vector3 wantU, Vector3 wantF)
        {
            string a = "Bip01 " + lr + " UpperArm", b = "Bip01 " + lr + " Forearm",
                   c = "Bip01 " + lr + " Hand";
            if (!_bone.TryGetValue(a, out int u) || !_bone.TryGetValue(b, out int f)) return;
            int parent = _sk.GetBoneParent(u);
            // A shoulder at the skeleton's root has nothing above it to undo.
            if (parent >= 0)
            {
                // The rotation that has been applied above this arm.
                Basis back = _sk.GetBoneGlobalPose(parent).Basis.Orthonormalized()
                           * _sk.GetBoneGlobalRest(parent).Basis.Orthonormalized().Inverse();
                // Spine and clavicle turns set earlier this frame are taken out, so the given
                // directions hold in skeleton space however the torso leans.
                Basis undo = back.Inverse();
                wantU = undo * wantU; wantF = undo * wantF;
            }
            Vector3 restU = RestDir(a, b), restF = RestDir(b, c);
            var au = new Quaternion(restU, wantU.Normalized());
            var af = new Quaternion(restF, (au.Inverse() * wantF).Normalized());
            var (adjU, gU) = _rest[u];
            _sk.SetBonePoseRotation(u, adjU * (gU.Inverse() * new Basis(au) * gU).GetRotationQuaternion());
            var (adjF, gF) = _rest[f];
            _sk.SetBonePoseRotation(f, adjF * (gF.Inverse() * new Basis(af) * gF).GetRotationQuaternion());
        }

        // A hand in world coordinates — where the next bullet leaves from.
        public Vector3? HandWorld(bool right)
        {
            // Returns null when the skeleton is outside the tree or the hand bone is missing.
            string lr = (right ? "R" : "L") + " Hand";
            return !_sk.IsInsideTree() || !_bone.TryGetValue("Bip01 " + lr, out int h) ? (Vector3?)null
                : _sk.GlobalTransform * (_sk.GetBoneGlobalPose(h) * Vector3.Zero);
        }

        // Two-bone IK: put an arm's wrist at a point in the skeleton's space, the elbow
        // breaking out and down.
        void Reach(string lr, Vector3 target)
        {
            string u = "Bip01 " + lr + " UpperArm", f = "Bip01 " + lr + " Forearm", h = "Bip01 " + lr + " Hand";
            if (!_bone.TryGetValue(u, out int us) || !_bone.TryGetValue(f, out int fs) || !_bone.TryGetValue(h, out int hs)) return;
            // The segment lengths come from the rest pose, so the solve works to the rig's
            // measured arm whatever the current pose is.
            float lu = (_sk.GetBoneGlobalRest(fs).Origin - _sk.GetBoneGlobalRest(us).Origin).Length();
            float lf = (_sk.GetBoneGlobalRest(hs).Origin - _sk.GetBoneGlobalRest(fs).Origin).Length();
            Vector3 shoulder = _sk.GetBoneGlobalPose(us).Origin;
            Vector3 to = target - shoulder;
            float dist = Mathf.Clamp(to.Length(), 0.08f, (lu + lf) * 0.995f);       // can't reach past a straight arm, or inside the body
            Vector3 dir = to.Normalized();
            // Law of cosines gives the cosine of the shoulder angle between the target line and
            // the upper arm. With lu 0.28, lf 0.27 and dist 0.4 it is about 0.74, so the elbow
            // sits 0.21 along the line and 0.19 off it.
            float along = Mathf.Clamp((lu * lu + dist * dist - lf * lf) / (2f * lu * dist), -1f, 1f);
            float swivel = Mathf.Sign(_sk.GetBoneGlobalRest(us).Origin.X);          // elbow breaks out to its own side, as arms do
            Vector3 away = new Vector3(swivel * 0.55f, -1, -0.25f);                  // where the elbow would rather point
            // The preferred elbow direction with its part along the target line removed; when the
            // two are parallel, straight down is used instead.
            Vector3 elbowDir = (away - dir * away.Dot(dir));
            elbowDir = elbowDir.LengthSquared() < 1e-6f ? Vector3.Down : elbowDir.Normalized();
            Vector3 elbow = shoulder + dir * (lu * along)
                          + elbowDir * (lu * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along)));
            // The forearm runs from the elbow to the clamped wrist, so a target out of reach
            // leaves the hand short along the same line.
            ArmDirs(lr, elbow - shoulder, shoulder + dir * dist - elbow);
        }

        // The gun in both hands: at the ready, panned with where he is looking, or carried
        // for the sprint, eased between by the carry.
        void HoldGun(float pitch, float phase, float amp)
        {
            // With either shoulder missing, or the body outside the tree, GunHold is cleared so
            // callers see no held item.
            if (!_bone.TryGetValue("Bip01 R UpperArm", out int u) || !_bone.TryGetValue("Bip01 L UpperArm", out int v)
                || !Root.IsInsideTree()) { GunHold = null; return; }
            Vector3 shR = _sk.GetBoneGlobalPose(u).Origin, shL = _sk.GetBoneGlobalPose(v).Origin;
            // These are skeleton axes: +Z (Back) is the way he faces here, because the model root
            // is turned half round.
            Vector3 L = Vector3.Left, U = Vector3.Up, F = Vector3.Back;
            Vector3 between = (shR + shL) * 0.5f;
            float p = Mathf.Clamp(pitch, -1.1f, 1.1f);
            // Pitch is clamped to ±1.1 rad. At 0 the aim is level along F; positive pitch tilts it
            // up.
            Vector3 aim = (F * Mathf.Cos(p) + U * Mathf.Sin(p)).Normalized();

            bool longGun = GunModels.Long(Gun);
            // A small vertical bob at twice the step rate, up to 0.012 at full stride.
            float wob = Mathf.Sin(phase * 2f) * 0.012f * amp;
            Vector3 handLow, gripR, fore, carry, colt;
            if (longGun)
            {
                // The reach depends on the gun, shortened for a short arm.
                float reach = Gun == ItemId.Wolfram ? 0.30f : Gun == ItemId.Hornet ? 0.25f : 0.36f;
                // Long-gun reach shrinks for arms shorter than 0.557. An arm of 0.5 gives 0.898 of
                // the reach, and it never goes below 0.8.
                if (ArmOf("L") is Arm am) reach *= Mathf.Clamp((am.Lu + am.Lf) / 0.557f, 0.8f, 1f);
                fore = (aim - U * 0.1f).Normalized();
                handLow = shR - L * 0.035f - U * 0.045f + F * 0.035f + fore * reach;
                colt = (-L * 0.6f + U * 0.66f + F * 0.3f).Normalized();
                gripR = between + L * 0.13f - U * 0.27f + F * 0.21f;
                carry = (F + U * 0.4f).Normalized();
            }
            else
            {
                // A handgun: held out along the aim, or down by his side for the sprint.
                fore = aim;
                handLow = between + U * 0.07f + aim * 0.44f - L * 0.01f;
                colt = (F * 0.45f - U * 0.9f).Normalized();
                gripR = shR + L * 0.07f - U * 0.5f + F * (0.1f + Mathf.Sin(phase) * 0.1f * amp);
                carry = F;
            }
            float k = _carry * _carry * (3 - 2 * _carry);       // the settle moves quicker in the middle
            // handLow is the ready pose and gripR the sprint carry. At _carry 0.25 the smoothstep
            // gives 0.16, so the gun is still mostly at the ready.
            Vector3 gripAt = handLow.Lerp(gripR, k) + U * wob;
            Vector3 wantAim = fore.Lerp(colt, k).Normalized();  // the line through the sight
            Vector3 wantUp = U.Lerp(carry, k).Normalized();
            var pose = Basis.LookingAt(wantAim, wantUp);
            // The support hand always joins a long gun, but joins a handgun only while it is
            // nearer the ready than the carry.
            HandsOnGun(new Transform3D(pose, gripAt), Gun, false, longGun || k < 0.5f);

            // Where it ended up, in the caller's coordinates.
            var pv = Root.GlobalTransform.AffineInverse() * _sk.GlobalTransform;
            // The gun's transform is carried into the caller's space the same way Shoulder does
            // it, and the basis is orthonormalized to drop Root's scale.
            var t = Root.Transform * pv * new Transform3D(pose, gripAt);
            GunHold = new Transform3D(t.Basis.Orthonormalized(), t.Origin);
        }

        // The bow: low in the left hand, raised and turned side-on while he draws.
        void HoldBow(BowDef d)
        {
            if (!_bone.TryGetValue("Bip01 R UpperArm", out int u) || !_bone.TryGetValue("Bip01 L UpperArm", out int v)
                || !Root.IsInsideTree()) { GunHold = null; return; }
            // _bowUp steps 0.1 per call while drawing and 0.045 per call when released, so it
            // rises in ten calls and falls in about twenty-three; Smooth eases the result.
            bool drawing = BowDraw > 0.01f;
            _bowUp = Mathf.MoveToward(_bowUp, drawing ? 1f : 0f, drawing ? 0.1f : 0.045f);
            float up = Smooth(_bowUp);
            float blade = d.Blade * up;
            // The blade turns stack on the current pose through TurnMore: the spine turns one way
            // and the neck and head turn back.
            TurnMore("Bip01 Spine", 0f, blade * 0.4f, 0f);
            TurnMore("Bip01 Spine1", 0f, blade * 0.6f, 0f);
            TurnMore("Bip01 Neck", 0f, -blade * 0.45f, 0f);
            TurnMore("Bip01 Head", 0f, -blade * 0.55f, 0f);

            Vector3 shR = _sk.GetBoneGlobalPose(u).Origin, shL = _sk.GetBoneGlobalPose(v).Origin;
            Vector3 L = Vector3.Left, U = Vector3.Up, F = Vector3.Back;
            Vector3 between = (shR + shL) * 0.5f;
            float p = Mathf.Clamp(_aimPitch, -1.1f, 1.1f);
            Vector3 aim = (F * Mathf.Cos(p) + U * Mathf.Sin(p)).Normalized();
            // The raised point is the bow definition's anchor off the shoulder midpoint, pushed
            // out along the aim by brace plus pull and lowered by the nock height.
            Vector3 raised = between + L * d.Anchor.X + U * d.Anchor.Y + F * d.Anchor.Z
                           + aim * (d.Brace + d.Pull) - U * d.NockY;
            if (ArmOf("L") is Arm left)
            {
                // no further out than the bow arm reaches
                float reach = (left.Lu + left.Lf) * 0.97f + 0.05f;
                // Only the distance from the left shoulder is capped; the direction is kept.
                Vector3 off = raised - shL;
                if (off.Length() > reach) raised = shL + off.Normalized() * reach;
            }
            Vector3 low = shL + L * d.Low.X + U * d.Low.Y + F * d.Low.Z;
            Vector3 lowAim = (F * 0.9f - U * 0.22f + L * 0.34f).Normalized();
            // Position, pointing and the bow's top all blend by the same eased raise. The top goes
            // from well over to his left when lowered to nearly upright when raised.
            Vector3 at = low.Lerp(raised, up);
            Vector3 along = lowAim.Lerp(aim, up).Normalized();
            Vector3 top = (U + L * Mathf.Lerp(0.75f, 0.14f, up)).Normalized();
            var pose = Basis.LookingAt(along, top);
            HandsOnBow(new Transform3D(pose, at), d, BowDraw);

            var pv = Root.GlobalTransform.AffineInverse() * _sk.GlobalTransform;
            var t = Root.Transform * pv * new Transform3D(pose, at);
            GunHold = new Transform3D(t.Basis.Orthonormalized(), t.Origin);
        }

        // The tool in the right hand: a haft held upright, anything else carried flat.
        void HoldTool()
        {
            // A tool with a bow definition takes the bow path entirely.
            BowDef bow = BowDef.Of(Tool);
            if (bow != null) { HoldBow(bow); return; }
            if (!_bone.TryGetValue("Bip01 R Hand", out int hand) || !_bone.TryGetValue("Bip01 R UpperArm", out int ru)
                || !_bone.TryGetValue("Bip01 L UpperArm", out int lu) || !Root.IsInsideTree()) return;
            // across runs between the shoulders. Forward is its cross with up, flipped if needed
            // to point toward +Z, the side he faces.
            Vector3 across = (_sk.GetBoneGlobalPose(ru).Origin - _sk.GetBoneGlobalPose(lu).Origin).Normalized();
            Vector3 fwd = across.Cross(Vector3.Up).Normalized();
            if (fwd.Z < 0f) fwd = -fwd;
            // The wrist stays where the pose already put it, and Solve only re-aims the arm so the
            // hand turns in place.
            Vector3 wrist = _sk.GetBoneGlobalPose(hand).Origin;
            bool haft = Tool == ItemId.Hatchet || Tool == ItemId.Pickaxe || Tool == ItemId.Hammer;
            Vector3 at;
            Basis basis;
            Arm r = ArmOf("R");
            if (r == null) return;
            // The pole is the elbow's zero angle in Solve's circle search, which the cost draws
            // the elbow toward.
            Vector3 pole = -across * 0.5f + Vector3.Down - fwd * 0.3f;
            if (haft)
            {
                // A haft stands tilted forward, 0.92 up and 0.38 forward, about 22° off vertical.
                Vector3 up = (Vector3.Up * 0.92f + fwd * 0.38f).Normalized();
                Vector3 ahead = (fwd - up * fwd.Dot(up)).Normalized();
                Vector3 side = up.Cross(ahead);
                Solve(r, wrist, ahead, up, pole);
                // The wrap circle sits HandTune's offset ahead of the wrist and lifted by the
                // 0.017 radius, matching the item point placed below.
                Wrap(r, new Vector2(HandTune[0], HandTune[1] + 0.017f), 0.017f + HandTune[2]);
                Thumb(r, 1f, 1f);
                // The tool's origin goes at the wrapped circle's centre, 0.02 below along the
                // haft.
                at = wrist + ahead * HandTune[0] + side * (HandTune[1] + 0.017f) - up * 0.02f;
                basis = new Basis(up.Cross(-ahead).Normalized(), up, -ahead);
            }
            else
            {
                Vector3 ahead = (fwd + Vector3.Up * 0.12f).Normalized();
                // Anything else is held with the fingers tilted slightly up, the knuckles level
                // and a light curl of 0.28.
                Solve(r, wrist, ahead, Vector3.Down.Cross(ahead), pole);
                Fist(r, 0.28f);
                at = wrist + ahead * 0.085f + Vector3.Up * 0.022f;
                basis = Basis.LookingAt(fwd, Vector3.Up);
            }
            var pv = Root.GlobalTransform.AffineInverse() * _sk.GlobalTransform;
            var t = Root.Transform * pv * new Transform3D(basis, at);
            GunHold = new Transform3D(t.Basis.Orthonormalized(), t.Origin);
        }

        /// <summary>
        /// Each side is measured once and cached. A rig without the arm gives null, which is not
        /// cached, so it is measured again on the next call.
        /// </summary>
        Arm ArmOf(string lr) => lr == "R" ? _armR ?? (_armR = MakeArm("R")) : _armL ?? (_armL = MakeArm("L"));

        // Everything the solver needs of one arm, measured once against the rest pose.
        Arm MakeArm(string lr)
        {
            var a = new Arm { Lr = lr, Side = lr == "R" ? 1f : -1f, U = B("UpperArm"), F = B("Forearm"), H = B("Hand") };
            int B(string o) => _bone.TryGetValue("Bip01 " + lr + " " + o, out int i) ? i : -1;
            Vector3 P(int bone) => _sk.GetBoneGlobalRest(bone).Origin;
            // Returns null unless the arm's three bones and Finger1, Finger2 and Finger4 all
            // exist.
            if (a.U < 0 || a.F < 0 || a.H < 0 || B("Finger1") < 0 || B("Finger2") < 0 || B("Finger4") < 0) return null;

            a.Parent = _sk.GetBoneParent(a.U);
            var du = P(a.F) - P(a.U); var df = P(a.H) - P(a.F);
            a.Lu = du.Length(); a.Lf = df.Length();
            a.U0 = du.Normalized(); a.V0 = df.Normalized();
            var e0 = a.U0.Cross(a.V0);
            // The rest elbow's bend axis. An arm lying almost straight, with a cross shorter than
            // 0.05, takes an axis square to the upper arm and +Z instead.
            a.E0 = e0.Length() > 0.05f ? e0.Normalized() : a.U0.Cross(Vector3.Back).Normalized();

            a.Gu = _sk.GetBoneGlobalRest(a.U).Basis.Orthonormalized();
            a.Gf = _sk.GetBoneGlobalRest(a.F).Basis.Orthonormalized();
            a.Gh = _sk.GetBoneGlobalRest(a.H).Basis.Orthonormalized();
            // Each frame is the inverse of the rest basis (segment, bend axis, their cross), so
            // Solve can multiply a new such basis by it to get the rotation from rest.
            a.FrameU = new Basis(a.U0, a.E0, a.U0.Cross(a.E0)).Inverse();
            a.FrameF = new Basis(a.V0, a.E0, a.V0.Cross(a.E0)).Inverse();
            a.TwistAxis = _sk.GetBoneRest(a.H).Origin.Normalized();

            // The hand's frame: wrist to middle knuckle, across the knuckles, the palm's normal.
            a.F0 = (P(B("Finger2")) - P(a.H)).Normalized();
            var across = P(B("Finger1")) - P(B("Finger4"));
            a.K0 = (across - a.F0 * across.Dot(a.F0)).Normalized();
            a.N0 = a.Side > 0 ? a.K0.Cross(a.F0) : a.F0.Cross(a.K0);
            a.Flex = a.F0.Cross(a.N0).Normalized();
            // The same inverse-frame step for the hand: Solve builds a wanted fingers-and-knuckles
            // frame and multiplies it by this.
            a.FrameH = new Basis(a.F0, a.K0, a.F0.Cross(a.K0)).Inverse();

            // The forearm's roll bones, and three segments down each finger in the plane
            // the finger bends in.
            var roll = new List<int>();
            for (int i = 1; i <= 3; i++)
                if (_sk.FindBone($"Bip01 {lr} ForeTwist{i}") is int ft && ft >= 0) roll.Add(ft);
            a.Twist = roll.ToArray();
            a.Fingers = new Seg[4][];
            var wrist = P(a.H);
            for (int n = 1; n <= 4; n++)
            {
                int k, m1, m2; k = B($"Finger{n}"); m1 = B($"Finger{n}1"); m2 = B($"Finger{n}2");
                if (k < 0 || m1 < 0 || m2 < 0) { a.Fingers[n - 1] = System.Array.Empty<Seg>(); continue; }
                var at = P(k); var p1 = P(m1); var p2 = P(m2);
                var tip = p2 + (p2 - p1) * 0.85f;            // past the last knuckle, where the tip is
                Seg S(int bone, Vector3 from, Vector3 to)
                {
                    var d = In(to) - In(from);
                    return new Seg { Bone = bone, At = In(from), Len = (to - from).Length(), Ang = Mathf.Atan2(d.Y, d.X) };
                }
                // Each segment is flattened into the plane the fingers curl in: x along F0 from
                // the wrist and y along N0. Len keeps the full 3D length.
                Vector2 In(Vector3 q) { var d = q - wrist; return new Vector2(d.Dot(a.F0), d.Dot(a.N0)); }
                a.Fingers[n - 1] = new[] { S(k, at, p1), S(m1, p1, p2), S(m2, p2, tip) };
            }
            // And the thumb: three bones, pointing from its root to the next joint.
            int t1 = B("Finger0"), t2 = B("Finger01"), t3 = B("Finger02");
            if (t1 >= 0 && t2 >= 0 && t3 >= 0)
            {
                a.Thumb = new[] { t1, t2, t3 };
                a.ThumbDir = (P(t2) - P(t1)).Normalized();
            }
            return a;
        }

        // Turn a bone about an axis in the skeleton's space, on top of its rest pose.
        void TurnAbout(int bone, Vector3 axis, float angle)
        {
            // Replaces the bone's pose with its rest rotation followed by a turn of angle about
            // axis, the axis given in skeleton space. Along a chain, each child's turn adds to its
            // parent's, because poses are relative to the parent.
            var (adjust, global) = _rest[bone];
            _sk.SetBonePoseRotation(bone, adjust * (global.Inverse() * new Basis(axis, angle) * global).GetRotationQuaternion());
        }

        // Move an arm's root to a point in the skeleton's space, translating the bone
        // rather than turning it.
        void SetShoulder(Arm a, Vector3 at)
        {
            // The target is brought into the parent's posed frame because bone pose positions are
            // relative to the parent, so that parent's global pose must already reflect this
            // frame's turns.
            var to = a.Parent >= 0 ? _sk.GetBoneGlobalPose(a.Parent) : Transform3D.Identity;
            _sk.SetBonePosePosition(a.U, to.AffineInverse() * at);
        }

        // The roll bones back to rest.
        void NoTwist(Arm a)
        {
            foreach (var i in a.Twist) _sk.SetBonePoseRotation(i, Quaternion.Identity);
        }

        // Where each grip was put, for diagnostics, while a list is given.
        public static List<(Vector3 pivot, Vector3 from, Vector3 to)> DebugMarks;

        // The solver's weights: what the wrist's roll costs, what its bend costs, and what
        // swinging the elbow off the pole costs.
        internal static float[] SolveTune = Floats("ZALTANIA_SOLVE", 1.3f, 0.85f, 0.35f);

        // Numbers from an environment variable, comma separated, over the defaults given.
        internal static float[] Floats(string env, params float[] v)
        {
            // The defaults array itself is filled in and returned. Entries beyond the defaults are
            // ignored and missing ones keep their defaults, so ZALTANIA_SOLVE set to 1.0,0.5
            // gives 1.0, 0.5, 0.35. The invariant culture means the decimal mark is always a
            // point.
            var s = System.Environment.GetEnvironmentVariable(env);
            if (s != null)
            {
                var p = s.Split(',');
                for (int i = 0; i < p.Length && i < v.Length; i++)
                    float.TryParse(p[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v[i]);
            }
            return v;
        }

        // How far the wrist may roll and bend.
        const float MaxTwist = 1.5f;
        /// <summary>
        /// In radians, 1.5 is about 86° of roll and 1.15 about 66° of bend. Past these Solve's cost
        /// climbs steeply, and the final pose is clipped to them.
        /// </summary>
        const float MaxBend = 1.15f;

        // How far each finger joint may close: wrapping a grip, or the trigger finger pointing.
        static readonly float[] FoldMax = { 1.5f, 1.85f, 1.25f };
        /// <summary>
        /// Limits are per joint, base knuckle first, in radians; Wrap sweeps each joint from 0 up
        /// to its limit.
        /// </summary>
        static readonly float[] PointMax = { 0.22f, 0.4f, 0.3f };

        // Put the arm's wrist at `wrist` with the fingers along `fingers` and the knuckles
        // across `across`: the elbow is tried all round the circle it may lie on, and kept
        // where the wrist has least to turn; what is left is shared by the roll bones and the hand.
        void Solve(Arm a, Vector3 wrist, Vector3 fingers, Vector3 across, Vector3 pole)
        {
            Vector3 shoulder = _sk.GetBoneGlobalPose(a.U).Origin;
            Vector3 to = wrist - shoulder;
            // The reach is held between 0.12 and 99.9% of the arm, so the law of cosines below
            // always gives a real elbow circle.
            float dist = Mathf.Clamp(to.Length(), 0.12f, (a.Lu + a.Lf) * 0.999f);
            Vector3 dir = to.Normalized();
            float along = Mathf.Clamp((a.Lu * a.Lu + dist * dist - a.Lf * a.Lf) / (2f * a.Lu * dist), -1f, 1f);
            // Every valid elbow lies on a circle centred at mid on the shoulder-wrist line, with
            // radius rad, in the plane square to that line.
            Vector3 mid = shoulder + dir * (a.Lu * along);
            float rad = a.Lu * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along));
            // p1 is the pole made square to the line and is the circle's zero angle. When the pole
            // lies along the line, a direction square to the line and x is used instead.
            Vector3 p1 = pole - dir * pole.Dot(dir);
            p1 = p1.LengthSquared() < 1e-6f ? dir.Cross(Vector3.Right).Normalized() : p1.Normalized();
            Vector3 p2 = dir.Cross(p1);
            Vector3 end = shoulder + dir * dist;
            fingers = fingers.Normalized();
            across = (across - fingers * across.Dot(fingers)).Normalized();
            // The wanted hand frame times the inverse rest frame is the rotation that takes the
            // rest hand to the wanted one.
            Basis hand = new Basis(fingers, across, fingers.Cross(across)) * a.FrameH;

            // The arm with its elbow at angle phi round the circle, and what that costs.
            float Cost(float phi, out Basis ru, out Basis rf, out Vector3 fore, out float twist, out Quaternion bend)
            {
                var pr = p1 * Mathf.Cos(phi) + p2 * Mathf.Sin(phi);
                var elbow = mid + pr * rad;
                Vector3 up = (elbow - shoulder).Normalized();
                fore = (end - elbow).Normalized();
                Vector3 swivel = up.Cross(fore);
                swivel = swivel.LengthSquared() < 1e-8f ? pr.Cross(dir).Normalized()
                    : swivel.Normalized();
                ru = new Basis(up, swivel, up.Cross(swivel)) * a.FrameU;
                rf = new Basis(fore, swivel, fore.Cross(swivel)) * a.FrameF;

                // The wrist: the turn from forearm to hand, split into its roll about the
                // forearm and the bend that is left.
                var q = (hand * rf.Inverse()).GetRotationQuaternion();
                // This is a swing-twist split. twist is twice the atan of the quaternion's part
                // along the forearm against w, wrapped to ±π, and bend is what remains once that
                // roll is taken out.
                var vec = new Vector3(q.X, q.Y, q.Z);
                twist = Mathf.Wrap(2f * Mathf.Atan2(vec.Dot(fore), q.W), -Mathf.Pi, Mathf.Pi);
                var untwisted = q * new Quaternion(fore, twist).Inverse();
                bend = untwisted.Normalized();

                // The bend angle is 2·acos|w| of the leftover quaternion.
                float bent = 2f * Mathf.Acos(Mathf.Clamp(Mathf.Abs(bend.W), 0f, 1f));
                float ta = Mathf.Abs(twist) / SolveTune[0],
                      ba = bent / SolveTune[1],
                      te = Mathf.Max(0f, Mathf.Abs(twist) - MaxTwist),
                      be = Mathf.Max(0f, bent - MaxBend);
                // A roll of 1.3 rad scores 0.6 and a bend of 0.85 rad scores 1. Anything past the
                // limits costs 30 times its square, and leaving the pole costs 0.35 × (1 − cos
                // phi), so 0.7 directly opposite. For example, roll 0.65 with bend 0.425 at phi 0
                // scores 0.15 + 0.25 = 0.4.
                return 0.6f * ta * ta + ba * ba + 30f * (te * te + be * be) + SolveTune[2] * (1f - Mathf.Cos(phi));
            }

            const int Steps = 48;
            var cost = new float[Steps];
            int best = 0;
            for (int i = 0; i < Steps; i++)
            {
                // 48 samples 7.5° apart, starting at −π. Ties keep the earlier sample.
                cost[i] = Cost(i * Mathf.Tau / Steps - Mathf.Pi, out _, out _, out _, out _, out _);
                if (cost[i] < cost[best]) best = i;
            }
            // Between the neighbours, where a parabola through the three bottoms out.
            float c0 = cost[(best + Steps - 1) % Steps], c1 = cost[best], c2 = cost[(best + 1) % Steps];
            float curve = c0 - 2f * c1 + c2;
            // The vertex of the parabola through the best sample and its two neighbours, with
            // indices wrapping round the circle. It is kept within half a step, and is zero when
            // the three are flat or don't form a valley.
            float shift = curve > 1e-6f ? Mathf.Clamp(0.5f * (c0 - c2) / curve, -0.5f, 0.5f) : 0f;
            float phiBest = (best + shift) * Mathf.Tau / Steps - Mathf.Pi;
            Cost(phiBest, out Basis armU, out Basis armF, out Vector3 foreDir, out float roll, out Quaternion turn);
            a.Swivel = phiBest;
            a.Solved = true;

            // The chosen roll and bend are clipped to their limits. The bend is slerped back from
            // identity on the quaternion's positive-w side, so a bend of 1.5 rad keeps 1.15 / 1.5
            // ≈ 0.77 of its turn.
            roll = Mathf.Clamp(roll, -MaxTwist, MaxTwist);
            float bendAngle = 2f * Mathf.Acos(Mathf.Clamp(Mathf.Abs(turn.W), 0f, 1f));
            if (bendAngle > MaxBend)
                turn = Quaternion.Identity.Slerp(turn.W < 0f ? -turn : turn, MaxBend / bendAngle);

            // Bone poses are local: the upper arm against its parent's current global basis, the
            // forearm against the new upper arm, and the hand against the new forearm.
            Basis parent = a.Parent < 0 ? Basis.Identity : _sk.GetBoneGlobalPose(a.Parent).Basis.Orthonormalized();
            Basis gu = armU * a.Gu, gf = armF * a.Gf;
            _sk.SetBonePoseRotation(a.U, (parent.Inverse() * gu).GetRotationQuaternion());
            _sk.SetBonePoseRotation(a.F, (gu.Inverse() * gf).GetRotationQuaternion());
            // Roll bone i gets (i + 1)/n of the roll, so with three they take a third, two thirds
            // and all of it.
            for (int i = 0; i < a.Twist.Length; i++)
                _sk.SetBonePoseRotation(a.Twist[i], new Quaternion(a.TwistAxis, roll * (i + 1) / a.Twist.Length));
            // The hand's global basis is rebuilt from the clipped bend, the roll about the forearm
            // and the forearm's new frame, over the rest hand basis.
            Basis gh = new Basis(turn) * new Basis(foreDir, roll) * armF * a.Gh;
            _sk.SetBonePoseRotation(a.H, (gf.Inverse() * gh).GetRotationQuaternion());

            if (_armLog)
                Game.Log($"ARM {a.Lr} reach {to.Length():0.000}/{a.Lu + a.Lf:0.000} swivel {Mathf.RadToDeg(phiBest):0} twist {Mathf.RadToDeg(roll):0} bend {Mathf.RadToDeg(bendAngle):0}");
        }

        // Close each finger joint by joint until its end reaches a circle of radius r about
        // c in the hand's plane, or as near as it gets.
        void Wrap(Arm a, Vector2 c, float r, bool point = false, float open = 0f)
        {
            for (int i = 0; i < a.Fingers.Length; i++)
            {
                var seg = a.Fingers[i];
                if (seg.Length == 0) continue;
                float[] limit = point && i == 0 ? PointMax : FoldMax;   // the trigger finger points
                Vector2 at = seg[0].At;
                float fold = 0f;                       // radians already turned at earlier knuckles
                for (int j = 0; j < seg.Length; j++)
                {
                    // Sweeps this joint closed in 0.03 rad steps from straight to its limit,
                    // stopping at the first angle whose segment end falls inside the circle;
                    // otherwise it keeps the angle that came closest.
                    float best = limit[j], bestErr = float.MaxValue;
                    for (float da = 0f; da <= limit[j] + 0.001f; da += 0.03f)
                    {
                        float ang = seg[j].Ang + fold + da;
                        var tip = at + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * seg[j].Len;
                        float err = (tip - c).Length();
                        if (err <= r) { best = da; break; }      // close enough: keep the wrap
                        if (err < bestErr) { bestErr = err; best = da; } // never reached: closest it gets
                    }
                    // open scales the closure back, so 0.5 closes each joint half as far, and
                    // later joints are aimed from that reduced position.
                    best *= 1f - open;
                    // Each bone turns only by its own step about the flex axis. Its children
                    // inherit that step, which matches the fold added up here.
                    TurnAbout(seg[j].Bone, a.Flex, best);
                    fold += best;
                    float a2 = seg[j].Ang + fold;
                    // The joint end advances in the 2D plane, so the next segment starts where
                    // this one now ends.
                    at += new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * seg[j].Len;
                }
            }
        }

        // The thumb: across the back of the fist and folded down, about the hand's own frame.
        void Thumb(Arm a, float across, float fold)
        {
            // Needs all three thumb bones.
            if (a.Thumb.Length < 3) return;
            var x = a.K0.Cross(a.N0).Normalized();      // across the back of his fist
            // The fold axis is square to the thumb's rest direction and to the palm normal, tilted
            // away from the knuckle line by ThumbTune[3].
            var z = (a.ThumbDir.Cross(a.N0 - a.K0 * ThumbTune[3])).Normalized();
            var (adj, _) = _rest[a.Thumb[0]];
            // At the root joint, the fold about z is scaled by ThumbTune[1] and the across turn
            // about x by ThumbTune[0]; the result is conjugated into the bone's frame as TurnAbout
            // does.
            var turn = new Basis(x, across * ThumbTune[0]) * new Basis(z, fold * ThumbTune[1]);
            _sk.SetBonePoseRotation(a.Thumb[0], adj * (_rest[a.Thumb[0]].global.Inverse()
                * turn * _rest[a.Thumb[0]].global).GetRotationQuaternion());
            // The next two joints fold by ThumbTune[2] of fold, the last one 1.2 times as far.
            TurnAbout(a.Thumb[1], z, fold * ThumbTune[2]);
            TurnAbout(a.Thumb[2], z, fold * ThumbTune[2] * 1.2f);
        }

        internal static float[] ThumbTune = Floats("ZALTANIA_THUMB", 0.55f, 0.35f, 0.45f, 0.5f);

        // Every finger closed the same share of the way, and the thumb with them.
        void Fist(Arm a, float closed)
        {
            foreach (var seg in a.Fingers)
                for (int j = 0; j < seg.Length; j++)
                {
                    // The per-joint maxima are 1.25, 1.5 and 0.9 rad, so closed 0.5 turns the
                    // middle joints 0.75. Unlike Wrap, Fist consults no grip shape.
                    float max = j == 0 ? 1.25f : j == 1 ? 1.5f : 0.9f;
                    TurnAbout(seg[j].Bone, a.Flex, closed * max);
                }
            // The thumb crosses at 0.8 of the closure and folds with it.
            Thumb(a, closed * 0.8f, closed);
        }

        // A hand round a round grip of radius r centred at c along `axis`, the palm toward
        // `palm`; the shoulder brought in along `from`, or toward `shoulder`, if given.
        void Clasp(Arm a, Vector3 c, Vector3 axis, Vector3 palm, float r, float slant, Vector3 pole,
            bool point = false, Vector3? from = null, float thumbAcross = 1f, float thumbFold = 1f,
            float open = 0f, Vector3? shoulder = null)
        {
            Vector3 dirAxis = axis.Normalized();
            // The palm direction is made square to the grip's axis.
            Vector3 dirPalm = (palm - dirAxis * palm.Dot(dirAxis)).Normalized();
            if (DebugMarks != null)
            {
                var g = _sk.GlobalTransform;
                DebugMarks.Add((g * c, g * (c + dirAxis * 0.07f), g * (c - dirPalm * 0.07f)));
            }
            // The knuckle line is the grip axis tilted about the palm direction by slant, mirrored
            // per side.
            Vector3 knuckles = new Basis(dirPalm, -a.Side * slant) * dirAxis;
            // The fingers run square to both, with the cross order chosen per side so both hands
            // wrap the same way round the grip.
            Vector3 fingers = a.Side > 0f ? dirPalm.Cross(knuckles) : knuckles.Cross(dirPalm);
            float back = HandTune[0];
            float up = HandTune[1] + r;
            // The wrist sits behind the grip centre along the fingers by HandTune[0], and off it
            // on the palm's back side by the radius plus HandTune[1]. These are the same x and y
            // that Wrap's circle uses.
            Vector3 wrist = c - fingers * back - dirPalm * up;
            // For the first-person holds the shoulder is moved first: along from at 0.93 of the
            // arm's length from the wrist, or toward the given point but never further than that,
            // so Solve can reach.
            if (from.HasValue)
                SetShoulder(a, wrist - from.Value.Normalized() * (a.Lu + a.Lf) * 0.93f);
            else if (shoulder.HasValue)
            {
                Vector3 toShoulder = shoulder.Value - wrist;
                SetShoulder(a, wrist + toShoulder.Normalized() * Mathf.Min(toShoulder.Length(), (a.Lu + a.Lf) * 0.93f));
            }
            Solve(a, wrist, fingers, knuckles, pole);
            // A slanted grip's section across the fingers is wider, r / cos(slant), with cos held
            // at 0.5 or more. For example, r 0.017 at slant 0.35 gives 0.0181, plus the 0.009
            // slack.
            Wrap(a, new Vector2(back, up), r / Mathf.Max(0.5f, Mathf.Cos(slant)) + HandTune[2], point, open);
            Thumb(a, thumbAcross, thumbFold);
            if (_armLog)
            {
                // Logging only: how far the solved wrist missed, how well the hand frame matches
                // the wanted axes, and each last finger joint's distance from the grip axis.
                Transform3D h = _sk.GetBoneGlobalPose(a.H);
                Basis turned = h.Basis.Orthonormalized() * a.Gh.Inverse();
                string tips = "";
                foreach (var seg in a.Fingers)
                {
                    Vector3 t = _sk.GetBoneGlobalPose(seg[2].Bone).Origin - c;
                    tips += $" {(t - dirAxis * t.Dot(dirAxis)).Length():0.000}";
                }
                Game.Log($"CLASP {a.Lr} wrist off {(h.Origin - wrist).Length():0.000} f {(turned * a.F0).Dot(fingers):0.00} n {(turned * a.N0).Dot(dirPalm):0.00} k {(turned * a.K0).Dot(knuckles):0.00} last joints from the middle line{tips} (r {r:0.000}) seg0 at {a.Fingers[1][0].At:0.000} ang {a.Fingers[1][0].Ang:0.00},{a.Fingers[1][1].Ang:0.00}");
            }
        }

        // A flat hand: the palm toward `palm`, the fingers along `fingers`, curled as asked.
        void Flat(Arm a, Vector3 at, Vector3 palm, Vector3 fingers, float curl, Vector3 pole, Vector3? from = null)
        {
            Vector3 p = palm.Normalized();
            // The fingers are made square to the palm, and the knuckle axis follows by side as in
            // Clasp.
            Vector3 f = (fingers - p * fingers.Dot(p)).Normalized();
            Vector3 k = a.Side > 0f ? f.Cross(p) : p.Cross(f);
            // The wrist is set behind the point by the same HandTune offsets, with no grip radius.
            // When from is given, the shoulder is drawn to 0.87 of the arm.
            Vector3 wrist = at - f * HandTune[0] - p * HandTune[1];
            if (from.HasValue)
                SetShoulder(a, wrist - from.Value.Normalized() * (a.Lu + a.Lf) * 0.87f);
            Solve(a, wrist, f, k, pole);
            Fist(a, curl);
        }

        // Both hands onto a gun: the right on the grip with the trigger finger pointing, and
        // the left on the support when asked. In view, the gun's own axes stand for his.
        void HandsOnGun(Transform3D gun, ItemId id, bool view, bool support, Transform3D? eye = null)
        {
            var r = ArmOf("R"); var l = ArmOf("L");
            // Needs both arms.
            if (r == null || l == null) return;
            var b = gun.Basis.Orthonormalized();
            // Third person uses fixed skeleton axes; in view, the gun's own axes.
            Vector3 left = view ? b.X : Vector3.Left;
            Vector3 up = view ? b.Y : Vector3.Up;
            Vector3 fwd = view ? b.Z : Vector3.Forward;
            // The grip and support come from the gun's definition in the gun's frame. The pole
            // puts the right elbow out, down and a little forward.
            var grip = GunModels.GripOf(id);
            Clasp(r, gun.Origin + b * grip.C, b * grip.Axis, b * grip.Palm, grip.R, grip.Slant,
                left * 0.55f - up + fwd * 0.25f, true, null, grip.ThumbAcross, grip.ThumbFold, 0f,
                eye.HasValue ? eye.Value * new Vector3(ViewTune[0], ViewTune[1], ViewTune[2]) : (Vector3?)null);
            if (!support) return;

            var sup = GunModels.SupportOf(id);
            Vector3 at = gun.Origin + b * sup.C;
            // Third person only: the support point moves back 0.01 at a time along the support
            // axis until it is within 90% of the arm plus 0.03 of the left shoulder, or until
            // Slide is used up.
            if (!view && sup.Slide > 0f)
            {
                // Slide the support hand back along the gun until the arm reaches it.
                Vector3 sh = _sk.GetBoneGlobalPose(l.U).Origin;
                Vector3 along = (b * sup.Axis).Normalized();
                float reach = (l.Lu + l.Lf) * 0.9f + 0.03f;
                for (float slid = 0f; slid < sup.Slide && (at - sh).Length() > reach; slid += 0.01f)
                    at -= along * 0.01f;
            }
            // The pole mirrors the right arm's. In view, the left shoulder's direction comes from
            // ViewTune for long guns and from a fixed vector otherwise.
            Clasp(l, at, b * sup.Axis, b * sup.Palm, sup.R, sup.Slant, -left * 0.6f - up + fwd * 0.25f, false,
                eye.HasValue
                    ? eye.Value.Basis * (GunModels.Long(id) ? new Vector3(ViewTune[3], ViewTune[4], ViewTune[5]) : new Vector3(0.36f, 0.46f, -0.81f))
                    : (Vector3?)null,
                sup.ThumbAcross, sup.ThumbFold);
        }
    }
}
