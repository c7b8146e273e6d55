/*
 * Keeps a character's motion as per-bone local rotations plus hip and root positions, blends such
 * poses with optional per-bone weights, and samples baked clips with nlerp between neighbouring
 * frames. Clips come from one binary cache that is read lazily the first time AnimClips.All is
 * touched and then shared for the process. Write mirrors Read field for field, so any change to
 * the layout must be made in both. A developer lab picked by an environment variable either prints
 * a model's nodes, bones and tracks, or bakes the cache: it retargets every move of two source
 * libraries onto the game skeleton through frames measured from joint positions, estimates each
 * loop's ground speed from its toes, and writes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace ZaltaNia;

/// <summary>One moment of a move, on the body: a rotation per bone, plus where
/// the hips and the root stand.</summary>
public sealed class AnimPose
{
    /// <summary>Each bone's rotation relative to its parent, in the game's bone
    /// order.</summary>
    public readonly Quaternion[] Q = new Quaternion[AnimClips.BoneCount];
    /// <summary>Hips relative to the root, and the root itself.</summary>
    public Vector3 Hips, Travel;

    /// <summary>
    /// The rotations are copied element by element into this pose's own array, so the two poses
    /// share no array afterwards.
    /// </summary>
    public void CopyFrom(AnimPose o)
    {
        Array.Copy(o.Q, Q, Q.Length);
        Hips = o.Hips;
        Travel = o.Travel;
    }

    /// <summary>Blend another move's pose over this one, the bigger `w` the more of
    /// `o`. Rotations take the short way round and nlerp. `mask` is one weight per
    /// bone (0 leaves it); `hips` carries where the body stands.</summary>
    public void Blend(AnimPose o, float w, float[] mask = null, bool hips = true)
    {
        // A weight of zero or below returns before anything changes, Hips and Travel included.
        if (w <= 0) return;
        for (int i = 0; i < Q.Length; i++)
        {
            // With a mask the bone's weight is w times its mask entry, so the mask needs at least
            // BoneCount entries; for example w 0.5 and mask 0.4 move that bone 20% of the way
            // toward `o`.
            float m = mask == null ? w : w * mask[i];
            if (m <= 0) continue;
            var a = Q[i];
            var b = o.Q[i];
            // q and -q are the same rotation; flipping b when the dot product is negative keeps
            // the component-wise lerp on the shorter arc instead of swinging the long way round.
            if (a.Dot(b) < 0) b = new Quaternion(-b.X, -b.Y, -b.Z, -b.W);
            // At full weight b is taken as is, so weights above 1 never overshoot; below that the
            // lerp is renormalized, because a straight lerp between unit quaternions comes out
            // shorter than unit length.
            Q[i] = m >= 1 ? b : new Quaternion(
                a.X + (b.X - a.X) * m, a.Y + (b.Y - a.Y) * m,
                a.Z + (b.Z - a.Z) * m, a.W + (b.W - a.W) * m).Normalized();
        }
        // Hips and Travel ignore the mask and use w capped at 1; passing hips false lets a blend
        // change rotations alone and leave the body where it stands.
        if (hips) { Hips = Hips.Lerp(o.Hips, Mathf.Min(1, w)); Travel = Travel.Lerp(o.Travel, Mathf.Min(1, w)); }
    }
}

/// <summary>One move, every frame for every bone, sampled at a fixed rate.</summary>
public sealed class AnimClip
{
    public string Name = "";
    public float Length;
    public float Fps = 30f;
    /// <summary>
    /// Frames counts samples; baked clips set Length to (Frames - 1) / Fps, so the last frame lands
    /// exactly at Length, and Hips and Travel hold Frames entries while Data holds Frames *
    /// BoneCount * 4.
    /// </summary>
    public int Frames;
    /// <summary>Frame r, bone b is Data[(r * BoneCount + b) * 4 ...], x/y/z/w of a
    /// quaternion scaled to 1/32767.</summary>
    public short[] Data = Array.Empty<short>();
    /// <summary>Where the hips stand in each frame relative to the root, scaled to
    /// the game's body.</summary>
    public Vector3[] Hips = Array.Empty<Vector3>();
    /// <summary>Where the root stands in each frame.</summary>
    public Vector3[] Travel = Array.Empty<Vector3>();
    /// <summary>
    /// Only a looping clip wraps in Sample; any other clip clamps to its first and last frames.
    /// </summary>
    public bool Loop;
    /// <summary>Ground pace the clip was authored at - in -Z metres a second against
    /// this body. 0 for a clip that does not loop.</summary>
    public float Speed;

    /// <summary>Write the move's pose at `time` into a pose, nlerped between the
    /// two nearest frames; a loop wraps, a one-shot holds its ends.</summary>
    public void Sample(float time, AnimPose into)
    {
        // A clip with no frames leaves `into` untouched.
        if (Frames <= 0) return;
        float x = time * Fps;
        int last = Frames - 1;
        // The wrap is modulo the last index, not Frames, so the last frame counts as the first
        // again; with 31 frames at 30 fps, 1.1 s gives x 33 and wraps to 3, and -0.1 s gives -3
        // and wraps to 27. A one-frame clip skips the wrap and clamps to 0.
        if (Loop && last > 0) x = Mathf.PosMod(x, last);
        else x = Mathf.Clamp(x, 0, last);
        // When x sits exactly on the last frame, a and b are both the last frame and w is 0, so no
        // index runs past the data.
        int a = Mathf.Min((int)x, last), b = Mathf.Min(a + 1, last);
        float w = x - a;
        for (int bi = 0, n = AnimClips.BoneCount; bi < n; bi++)
        {
            // Offsets follow the layout on Data: frame first, then bone, four shorts per bone.
            int pa = (a * n + bi) * 4, pb = (b * n + bi) * 4;
            const float inv = 1 / 32767f;
            float ax = Data[pa] * inv, ay = Data[pa + 1] * inv, az = Data[pa + 2] * inv, aw = Data[pa + 3] * inv;
            float bx = Data[pb] * inv, by = Data[pb + 1] * inv, bz = Data[pb + 2] * inv, bw = Data[pb + 3] * inv;
            // The same short-arc flip as in Blend, done on the raw floats before they become a
            // quaternion.
            if (ax * bx + ay * by + az * bz + aw * bw < 0) { bx = -bx; by = -by; bz = -bz; bw = -bw; }
            into.Q[bi] = new Quaternion(
                ax + (bx - ax) * w, ay + (by - ay) * w,
                az + (bz - az) * w, aw + (bw - aw) * w).Normalized();
        }

        // Hips and root move by plain linear interpolation between the same two frames, with the
        // same weight.
        into.Hips = Hips[a].Lerp(Hips[b], w);
        into.Travel = Travel[a].Lerp(Travel[b], w);
    }
}

/// <summary>Move cache - the baked moves file, read once per process and shared.</summary>
public static class AnimClips
{
    /// <summary>The game's bone order: spine, head, then each arm with its fingers,
    /// then each leg.</summary>
    public static readonly string[] Bones = MakeBones();
    /// <summary>
    /// BoneCount depends on Bones having been built already; static initializers run in textual
    /// order, so this line has to stay below Bones.
    /// </summary>
    public static readonly int BoneCount = Bones.Length;
    /// <summary>
    /// These index into the list MakeBones builds: six spine and head bones, then 19 per arm
    /// (clavicle, upper arm, forearm, hand, then five fingers of three joints), so 6 + 19 = 25 and
    /// 25 + 19 = 44, then four bones per leg, 52 in all.
    /// </summary>
    public const int Pelvis = 0, Spine = 1, Spine1 = 2, Spine2 = 3, Neck = 4, Head = 5,
        ArmL = 6, ArmR = 25, LegL = 44, LegR = 48;

    /// <summary>
    /// Null until All is first read; from then on it is never null, even when the file is missing
    /// or fails to read.
    /// </summary>
    static Dictionary<string, AnimClip> _clips;
    /// <summary>Pelvis height of the game's body at rest. Set when the cache is
    /// read.</summary>
    public static float HipHeight { get; private set; } = 0.895f;

    /// <summary>
    /// The order of this list is the order of rotations in the cache file and in every pose, and
    /// Anatomy and the index constants depend on it; Read checks only the bone count.
    /// </summary>
    static string[] MakeBones()
    {
        var b = new List<string> { "Bip01 Pelvis", "Bip01 Spine", "Bip01 Spine1", "Bip01 Spine2", "Bip01 Neck", "Bip01 Head" };
        foreach (string s in new[] { "L", "R" })
        {
            b.Add("Bip01 " + s + " Clavicle");
            b.Add("Bip01 " + s + " UpperArm");
            b.Add("Bip01 " + s + " Forearm");
            b.Add("Bip01 " + s + " Hand");
            // Each finger is a base joint FingerN followed by FingerN1 and FingerN2; SourceName
            // reads the finger digit and the joint digit back out of these names.
            for (int f = 0; f < 5; f++)
                { b.Add($"Bip01 {s} Finger{f}"); b.Add($"Bip01 {s} Finger{f}1"); b.Add($"Bip01 {s} Finger{f}2"); }
        }
        foreach (string s in new[] { "L", "R" })
        {
            b.Add("Bip01 " + s + " Thigh");
            b.Add("Bip01 " + s + " Calf");
            b.Add("Bip01 " + s + " Foot");
            b.Add("Bip01 " + s + " Toe0");
        }
        return b.ToArray();
    }

    /// <summary>anims/ next to the game binary.</summary>
    public static string Folder => Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".", "anims");
    /// <summary>
    /// The cache Read loads, and the file Bake writes unless ZALTANIA_ANIM_OUT names another.
    /// </summary>
    public static string FilePath => Path.Combine(Folder, "moves.lwa");
    /// <summary>Whether this install has its move cache.</summary>
    public static bool Available => All.Count > 0;

    /// <summary>Load the cache once. Absent is normal - the body then keeps
    /// standing.</summary>
    public static Dictionary<string, AnimClip> All
    {
        get
        {
            // Loading is tried once per process; a file that shows up later is not seen until the
            // next run.
            if (_clips != null) return _clips;
            _clips = new();
            // Any read error clears what was read so far, so a broken file leaves no clips rather
            // than some of them.
            try
            {
                // A missing file leaves the dictionary empty, so Available is false and Get
                // returns null for every name.
                if (File.Exists(FilePath))
                {
                    Read(FilePath, _clips);
                    Game.Log($"Moves: {_clips.Count} read from {FilePath}");
                }
            }
            catch (Exception e) { _clips.Clear(); Game.Log("Moves: could not read " + FilePath + ": " + e.Message); }
            return _clips;
        }
    }

    /// <summary>
    /// Null for an unknown name or when no cache was read.
    /// </summary>
    public static AnimClip Get(string name) => All.TryGetValue(name, out var a) ? a : null;

    const uint Magic = 0x3141_574C; // "LWA1"
    static void Read(string path, Dictionary<string, AnimClip> into)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        // The header is the magic number, the bone count, the hip height and then the clip count;
        // rotations are stored by bone position, so a file made for a different bone count is
        // refused.
        if (r.ReadUInt32() != Magic) throw new InvalidDataException("not a moves file");
        int bones = r.ReadInt32();
        if (bones != BoneCount) throw new InvalidDataException(
            $"made for {bones} bones, this game has {BoneCount}");
        // HipHeight takes the file's value before any clip is read.
        HipHeight = r.ReadSingle();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            // The fields are read in exactly the order Write puts them: name, length, fps, frames,
            // loop, speed.
            var c = new AnimClip
            {
                Name = r.ReadString(), Length = r.ReadSingle(), Fps = r.ReadSingle(),
                Frames = r.ReadInt32(), Loop = r.ReadBoolean(), Speed = r.ReadSingle(),
            };
            // Per frame: where the hips stand, then where the root is.
            c.Hips = new Vector3[c.Frames];
            c.Travel = new Vector3[c.Frames];
            for (int f = 0; f < c.Frames; f++)
            {
                c.Hips[f] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                c.Travel[f] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            // Rotations are the raw bytes of the short array, two bytes per component and eight
            // per bone per frame; 31 frames of 52 bones is 12,896 bytes. BlockCopy uses machine
            // byte order, the same order Write uses.
            byte[] raw = r.ReadBytes(c.Frames * BoneCount * 8);
            c.Data = new short[c.Frames * BoneCount * 4];
            Buffer.BlockCopy(raw, 0, c.Data, 0, raw.Length);
            // A later clip with the same name replaces the earlier one.
            into[c.Name] = c;
        }
    }

    /// <summary>
    /// File.Create replaces any existing file at the path.
    /// </summary>
    public static void Write(string path, float hipHeight, List<AnimClip> clips)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Magic);
        w.Write(BoneCount);
        w.Write(hipHeight);
        w.Write(clips.Count);
        foreach (var c in clips)
        {
            w.Write(c.Name);
            w.Write(c.Length);
            w.Write(c.Fps);
            w.Write(c.Frames);
            w.Write(c.Loop);
            w.Write(c.Speed);
            for (int f = 0; f < c.Frames; f++)
            {
                w.Write(c.Hips[f].X); w.Write(c.Hips[f].Y); w.Write(c.Hips[f].Z);
                w.Write(c.Travel[f].X); w.Write(c.Travel[f].Y); w.Write(c.Travel[f].Z);
            }
            // The short array goes out as raw bytes, matching the BlockCopy in Read.
            byte[] raw = new byte[c.Data.Length * 2];
            Buffer.BlockCopy(c.Data, 0, raw, 0, raw.Length);
            w.Write(raw);
        }
    }
}

/// <summary>
/// Developer commands picked by ZALTANIA_ANIM: "dump:&lt;path&gt;" prints a model, "bake" builds
/// the cache, and any other value goes to AnimStudio.Build split on ':'.
/// </summary>
public static class AnimLab
{
    /// <summary>
    /// Null when the variable is unset; Run treats that as an empty spec.
    /// </summary>
    public static string Spec => Environment.GetEnvironmentVariable("ZALTANIA_ANIM");

    /// <summary>Run the lab deferred, outside _Ready.</summary>
    public static void Start(SceneTree tree) =>
        Callable.From(() => Run(tree)).CallDeferred();

    /// <summary>
    /// Returns null when the import fails or when the generated root is not a Node3D.
    /// </summary>
    public static Node3D LoadScene(string path)
    {
        // An .fbx is a different importer on the same role.
        var doc = path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)
            ? (GltfDocument)new FbxDocument() : new GltfDocument();
        var st = path.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)
            ? (GltfState)new FbxState() : new GltfState();
        if (doc.AppendFromFile(path, st) != Error.Ok) return null;
        return doc.GenerateScene(st) as Node3D;
    }

    /// <summary>
    /// Searches depth first, checking the node itself before its children, and returns the first
    /// match or null.
    /// </summary>
    public static T Find<T>(Node n) where T : Node
    {
        if (n is T t) return t;
        foreach (var c in n.GetChildren())
            if (Find<T>(c) is T f) return f;
        return null;
    }

    static void Run(SceneTree tree)
    {
        string spec = Spec ?? "";
        // The text before the first ':' picks the mode, and for dump the next part is the model
        // path.
        if (spec.Split(':')[0] == "dump")
        {
            var scene = LoadScene(spec.Split(':')[1]);
            if (scene == null) { Game.Log("ANIM cannot read " + spec.Split(':')[1]); tree.Quit(0); return; }

            // Only the first four levels are printed, but the walk still visits every node below
            // them.
            void Tree(Node n, int d)
            {
                if (d < 4) Game.Log("ANIM node " + new string(' ', d * 2) + n.Name + " ("
                    + n.GetClass() + ")" + (n is Node3D t3 ? $" pos {t3.Position} rot {t3.RotationDegrees} scale {t3.Scale}" : ""));
                foreach (var c in n.GetChildren()) Tree(c, d + 1);
            }
            Tree(scene, 0);

            var skel = Find<Skeleton3D>(scene);
            if (skel != null)
            {
                Game.Log($"ANIM skeleton {skel.GetBoneCount()} bones");
                // Lists each bone with its parent's name (empty for a root bone) and its rest
                // position in skeleton space.
                for (int i = 0; i < skel.GetBoneCount(); i++)
                {
                    var parent = skel.GetBoneParent(i);
                    var g = skel.GetBoneGlobalRest(i);
                    Game.Log($"ANIM bone {i} '{skel.GetBoneName(i)}' <- '{(parent >= 0 ? skel.GetBoneName(parent) : "")}'"
                        + $" at {g.Origin.X:0.000},{g.Origin.Y:0.000},{g.Origin.Z:0.000}");
                }
            }

            var ap = Find<AnimationPlayer>(scene);
            if (ap == null) Game.Log("ANIM no AnimationPlayer");
            else
                foreach (string anim in ap.GetAnimationList())
                {
                    var a = ap.GetAnimation(anim);
                    Game.Log($"ANIM clip '{anim}' length {a.Length:0.000} tracks {a.GetTrackCount()} step {a.Step}");
                    for (int t = 0; t < a.GetTrackCount(); t++)
                    {
                        string first = "";
                        // For position tracks, the first and last keys show how far the track
                        // moves over the whole clip.
                        if (a.TrackGetType(t) == Animation.TrackType.Position3D && a.TrackGetKeyCount(t) > 0)
                        {
                            var f0 = (Vector3)a.TrackGetKeyValue(t, 0);
                            var f1 = (Vector3)a.TrackGetKeyValue(t, a.TrackGetKeyCount(t) - 1);
                            first = $" first {f0} last {f1}";
                        }
                        Game.Log($"ANIM   {a.TrackGetType(t)} {a.TrackGetPath(t)} keys {a.TrackGetKeyCount(t)}{first}");
                    }
                }
            // The process quits after a dump, so the game itself never runs.
            tree.Quit(0);
            return;
        }

        // A failed bake is logged and the process quits either way.
        if (spec.Split(':')[0] == "bake") { try { Bake(); } catch (Exception e) { Game.Log("ANIM bake failed: " + e); } tree.Quit(0); return; }

        AnimStudio.Build(tree, spec.Split(':'));
    }

        // The name in source library `lib` (1: DEF- bones, otherwise snake_case
        // bones) of one of our bones.
        static string SourceName(int lib, string target)
        {
            // A name splits on spaces: "Bip01 L Hand" gives side L and bone Hand, while "Bip01
            // Pelvis" has two parts and no side. For "Bip01 R Finger12" the finger is 1 and the
            // joint is 2, which gives "DEF-f_index.03.R" in library 1 and "index_03_r" otherwise;
            // a base joint such as "Finger0" maps to joint 01. Library 1 keeps the side's case,
            // and the other scheme lowercases it.
            string[] p = target.Split(' ');
            string side = p.Length == 3 ? p[1] : "";
            string bone = p[p.Length - 1];
            string s = side.ToLowerInvariant();
            if (bone.StartsWith("Finger"))
            {
                int f = bone[6] - '0';
                int joint = bone.Length > 7 ? bone[7] - '0' : 0;
                string[] a = { "thumb", "f_index", "f_middle", "f_ring", "f_pinky" };
                string[] ual = { "thumb", "index", "middle", "ring", "pinky" };
                return lib == 1 ? $"DEF-{a[f]}.0{joint + 1}.{side}" : $"{ual[f]}_0{joint + 1}_{s}";
            }
            return bone switch
            {
                "Pelvis" => lib == 1 ? "DEF-hips" : "pelvis",
                "Spine" => lib == 1 ? "DEF-spine.001" : "spine_01",
                "Spine1" => lib == 1 ? "DEF-spine.002" : "spine_02",
                "Spine2" => lib == 1 ? "DEF-spine.003" : "spine_03",
                "Neck" => lib == 1 ? "DEF-neck" : "neck_01",
                "Head" => lib == 1 ? "DEF-head" : "Head",
                "Clavicle" => lib == 1 ? "DEF-shoulder." + side : "clavicle_" + s,
                "UpperArm" => lib == 1 ? "DEF-upper_arm." + side : "upperarm_" + s,
                "Forearm" => lib == 1 ? "DEF-forearm." + side : "lowerarm_" + s,
                "Hand" => lib == 1 ? "DEF-hand." + side : "hand_" + s,
                "Thigh" => lib == 1 ? "DEF-thigh." + side : "thigh_" + s,
                "Calf" => lib == 1 ? "DEF-shin." + side : "calf_" + s,
                "Foot" => lib == 1 ? "DEF-foot." + side : "foot_" + s,
                "Toe0" => lib == 1 ? "DEF-toe." + side : "ball_" + s,
                _ => throw new ArgumentException(target),
            };
        }

        /// <summary>
        /// The result is right-handed and orthonormal only if `point` is nonzero and not parallel
        /// to `hint`; otherwise the cross product vanishes.
        /// </summary>
        static Basis Frame(Vector3 point, Vector3 hint) // X along the bone, Z across it and the hint
        {
            var x = point.Normalized();
            var z = x.Cross(hint).Normalized();
            return new(x, z.Cross(x), z);
        }

        // A frame per bone measured from joint positions alone, so two skeletons
        // with different rest orientations can be matched bone for bone.
        static Basis Anatomy(Func<int, Vector3> P, int i)
        {
            // With an identity frame, a spine or head bone is retargeted only through the two rest
            // rotations.
            if (i < AnimClips.ArmL) return Basis.Identity; // spine and head keep their rest frames
            if (i >= AnimClips.LegL)
            {
                // Within a leg, 0 is the thigh, 1 the calf, 2 the foot and 3 the toe; each of the
                // first three points at the next joint, and the toe has no child to point at.
                int leg = i < AnimClips.LegR ? AnimClips.LegL : AnimClips.LegR;
                int l = i - leg;
                return l switch
                {
                    0 => Frame(P(leg + 1) - P(leg), Vector3.Back),
                    1 => Frame(P(leg + 2) - P(leg + 1), Vector3.Back),
                    2 => Frame(P(leg + 3) - P(leg + 2), Vector3.Up),
                    _ => Basis.Identity,
                };
            }
            int arm = i < AnimClips.ArmR ? AnimClips.ArmL : AnimClips.ArmR;
            // J(finger, joint) is the bone index: for the left index finger's base, 6 + 4 + 1 * 3
            // + 0 = 13.
            int J(int jnt, int f) => arm + 4 + jnt * 3 + f;
            int b = i - arm;
            int fore = arm + 3;
            // across runs from the pinky base to the index base, and up from the hand joint
            // (`fore`) to the middle finger base; their cross product is the back of the hand.
            var across = P(J(1, 0)) - P(J(4, 0));
            var up = P(J(2, 0)) - P(fore);
            var dorsal = up.Cross(across); // the nails side
            if (b == 0) return Basis.Identity;
            if (b == 1) return Frame(P(arm + 2) - P(arm + 1), Vector3.Back);
            if (b == 2) return Frame(P(fore) - P(arm + 2), Vector3.Back);
            if (b == 3) return Frame(up, across);
            // f0 picks the finger and l0 the joint, so b 10 is the middle finger's base; the last
            // joint has no child, so it reuses the direction from the joint before it. The thumb
            // takes `dorsal` as its hint and the other fingers take `across`.
            int f0 = (b - 4) / 3, l0 = (b - 4) % 3; // a finger: base joint first
            return Frame(l0 == 2 ? P(J(f0, 2)) - P(J(f0, 1)) : P(J(f0, l0 + 1)) - P(J(f0, l0)),
                         f0 == 0 ? dorsal : across);
        }

        // Re-pose every move of the source libraries onto our skeleton, measure
        // each loop's ground speed from its toes, and write the cache.
        static void Bake()
        {
            // Library paths resolve against this folder; an empty value leaves them relative.
            string src = Environment.GetEnvironmentVariable("ZALTANIA_ANIM_SRC") ?? "";
            string outPath = Environment.GetEnvironmentVariable("ZALTANIA_ANIM_OUT") ?? AnimClips.FilePath;
            var ours = LoadScene(Path.Combine(HumanModel.Folder, "p01", "model.fbx"));
            var tk = ours == null ? null : Find<Skeleton3D>(ours);
            if (tk == null) { Game.Log("ANIM bake: no p01 model"); return; }

            int n = AnimClips.BoneCount;
            var tb = new int[n];
            for (int i = 0; i < n; i++)
            {
                // tb maps our bone index to the model's bone, and any missing bone stops the bake
                // before anything is written.
                tb[i] = tk.FindBone(AnimClips.Bones[i]);
                if (tb[i] < 0) { Game.Log("ANIM bake: our skeleton has no " + AnimClips.Bones[i]); return; }
            }
            var ourFrame = new Basis[n];
            var ourRest = new Basis[n];
            for (int i = 0; i < n; i++)
            {
                // The anatomical frame comes from rest joint positions, the rest rotation from the
                // rest basis, and both are orthonormal.
                ourFrame[i] = Anatomy(r => tk.GetBoneGlobalRest(tb[r]).Origin, i);
                ourRest[i] = tk.GetBoneGlobalRest(tb[i]).Basis.Orthonormalized();
            }
            var parent = new int[n];
            // -1 where the parent is not one of our bones, as for the pelvis; those bones take
            // rootRest as their parent below.
            for (int i = 0; i < n; i++) parent[i] = Array.IndexOf(tb, tk.GetBoneParent(tb[i]));
            var rootRest = tk.GetBoneGlobalRest(tk.GetBoneParent(tb[0])).Basis.Orthonormalized();
            // The pelvis rest height becomes the cache's HipHeight and the reference for scaling
            // every source.
            float hipHeight = tk.GetBoneGlobalRest(tb[0]).Origin.Y;

            var clips = new List<AnimClip>();
            // A move name already baked from an earlier library is skipped, so the first library
            // wins.
            var seen = new HashSet<string>();
            foreach (var (file, lib) in new[] { ("quaternius/ual1/AnimationLibrary_Godot_Standard.glb", 1), ("quaternius/ual2/UAL2_Standard.glb", 2) })
            {
                var scene = LoadScene(Path.Combine(src, file));
                var sk = scene == null ? null : Find<Skeleton3D>(scene);
                var player = scene == null ? null : Find<AnimationPlayer>(scene);
                if (sk == null || player == null) { Game.Log("ANIM bake: cannot read " + file); continue; }
                ((SceneTree)Engine.GetMainLoop()).Root.AddChild(scene);

                var sb = new int[n];
                for (int i = 0; i < n; i++)
                {
                    sb[i] = sk.FindBone(SourceName(lib, AnimClips.Bones[i]));
                    // A missing source bone ends the whole bake with return, so nothing is written
                    // even if an earlier library was baked.
                    if (sb[i] < 0) { Game.Log("ANIM bake: " + file + " has no " + SourceName(lib, AnimClips.Bones[i])); return; }
                }
                // Source global pose -> our global pose, per bone, through the
                // frames both skeletons share.
                var retarget = new Basis[n];
                for (int i = 0; i < n; i++)
                {
                    var frame = Anatomy(r => sk.GetBoneGlobalRest(sb[r]).Origin, i);
                    var rest = sk.GetBoneGlobalRest(sb[i]).Basis.Orthonormalized();
                    // A source bone's global rotation times retarget gives our global rotation. At
                    // rest that is frame * ourFrame⁻¹ * ourRest, so the anatomical frames line up;
                    // where both frames are identity it carries the change from source rest onto
                    // our rest.
                    retarget[i] = rest.Inverse() * frame * ourFrame[i].Inverse() * ourRest[i];
                }
                // For example, 0.895 over a source pelvis height of 1.0 gives 0.895, which scales
                // hip offsets and toe speeds.
                float scale = hipHeight / sk.GetBoneGlobalRest(sb[0]).Origin.Y;
                // A source without a "root" bone uses the identity, so its travel stays at the
                // origin.
                int root = sk.FindBone("root");
                int toeL = sb[AnimClips.LegL + 3], toeR = sb[AnimClips.LegR + 3];

                foreach (string anim in player.GetAnimationList())
                {
                    if (!seen.Add(anim)) continue;
                    var a = player.GetAnimation(anim);
                    var tracks = new List<(int Track, int Bone, Animation.TrackType Type)>();
                    for (int t = 0; t < a.GetTrackCount(); t++)
                    {
                        string path = a.TrackGetPath(t).ToString();
                        int colon = path.LastIndexOf(':');
                        // The bone name is what follows the last ':' in a track path; tracks
                        // without a colon, or naming no bone in the source skeleton, are dropped.
                        int bone = colon < 0 ? -1 : sk.FindBone(path.Substring(colon + 1));
                        if (bone >= 0) tracks.Add((t, bone, a.TrackGetType(t)));
                    }
                    // Samples at 30 fps with both ends included and at least two frames: 1.0 s
                    // gives 31 frames, and 0.01 s rounds to 0 and becomes 2.
                    int frames = Mathf.Max(2, Mathf.RoundToInt(a.Length * 30d) + 1);
                    var clip = new AnimClip
                    {
                        Name = anim, Length = (frames - 1) / 30f, Fps = 30f, Frames = frames, Loop = anim.EndsWith("_Loop"),
                        Data = new short[frames * n * 4], Hips = new Vector3[frames], Travel = new Vector3[frames],
                    };
                    var global = new Basis[n];
                    var toesL = new Vector3[frames];
                    var toesR = new Vector3[frames];
                    for (int f = 0; f < frames; f++)
                    {
                        // Rounding can put the last frame past the end: 1.02 s gives 32 frames,
                        // the last one at 1.033 s, which is capped to 1.02.
                        double time = Math.Min(f / 30f, a.Length);
                        // Resetting each frame sends bones without tracks back to rest instead of
                        // keeping the previous frame's values.
                        sk.ResetBonePoses();
                        foreach (var (t, bone, type) in tracks)
                        {
                            if (type == Animation.TrackType.Rotation3D) sk.SetBonePoseRotation(bone, a.RotationTrackInterpolate(t, time));
                            else if (type == Animation.TrackType.Position3D) sk.SetBonePosePosition(bone, a.PositionTrackInterpolate(t, time));
                        }
                        var rootPose = root >= 0 ? sk.GetBoneGlobalPose(root) : Transform3D.Identity;
                        var pelvis = sk.GetBoneGlobalPose(sb[0]).Origin;
                        clip.Travel[f] = rootPose.Origin;
                        // Hip and toe positions are taken relative to the root, so the toe speeds
                        // below are measured against the root and not the world.
                        clip.Hips[f] = (pelvis - rootPose.Origin) * scale;
                        toesL[f] = sk.GetBoneGlobalPose(toeL).Origin - rootPose.Origin;
                        toesR[f] = sk.GetBoneGlobalPose(toeR).Origin - rootPose.Origin;
                        for (int i = 0; i < n; i++)
                            global[i] = sk.GetBoneGlobalPose(sb[i]).Basis.Orthonormalized() * retarget[i];
                        for (int i = 0; i < n; i++)
                        {
                            // A local rotation is the parent's inverse times the child, and bones
                            // whose parent is not ours use rootRest.
                            var up = parent[i] >= 0 ? global[parent[i]] : rootRest;
                            var q = (up.Inverse() * global[i]).Orthonormalized().GetRotationQuaternion();
                            int p = (f * n + i) * 4;
                            // Unit quaternion components lie in [-1, 1] and map to ±32767; Sample
                            // divides by the same number.
                            clip.Data[p] = (short)Mathf.RoundToInt(q.X * 32767f);
                            clip.Data[p + 1] = (short)Mathf.RoundToInt(q.Y * 32767f);
                            clip.Data[p + 2] = (short)Mathf.RoundToInt(q.Z * 32767f);
                            clip.Data[p + 3] = (short)Mathf.RoundToInt(q.W * 32767f);
                        }
                    }

                    // Ground speed: the faster half of the toes' forward speeds
                    // while they are down.
                    var speeds = new List<float>();
                    foreach (var toe in new[] { toesL, toesR })
                    {
                        // The lowest height each toe reaches in the clip marks the ground for that
                        // toe.
                        float low = float.MaxValue;
                        for (int f = 0; f < frames; f++) low = Mathf.Min(low, toe[f].Y);
                        for (int f = 1; f < frames; f++)
                        {
                            float v = -(toe[f].Z - toe[f - 1].Z) * 30f * scale;
                            // A pair of frames counts only while the toe stays within 0.03 of its
                            // lowest point and moves toward -Z; a drop in Z from 0.10 to 0.08 with
                            // scale 0.9 gives 0.02 * 30 * 0.9 = 0.54.
                            if (toe[f].Y < low + 0.03f && toe[f - 1].Y < low + 0.03f && v > 0) speeds.Add(v);
                        }
                    }
                    speeds.Sort();
                    int count = speeds.Count;
                    float sum = 0;
                    // This is the mean of the upper half: with 5 speeds it sums indices 2 to 4 and
                    // divides by 3. Clips that don't loop, and loops with no samples, get 0.
                    for (int i = count / 2; i < count; i++) sum += speeds[i];
                    count -= count / 2;
                    clip.Speed = clip.Loop && count > 0 ? sum / count : 0;
                    clips.Add(clip);
                    Game.Log($"ANIM baked {anim}: {clip.Length:0.00} s, {frames} frames{(clip.Loop ? $", loop, ground speed {clip.Speed:0.00}" : "")}, travel {clip.Travel[frames - 1]:0.00}");
                }
            }
            // Every baked clip is written in one pass, replacing any earlier file at outPath.
            AnimClips.Write(outPath, hipHeight, clips);
            Game.Log($"ANIM wrote {clips.Count} moves to {outPath} ({new FileInfo(outPath).Length / 1024} KB)");
        }
}
