/* Stand-in for the Godot engine: skeletons, skins, bone attachments, animations and the glTF/FBX
   importers. Bones keep names, parents, rests and poses; global poses are composed through the
   parents. The importers read no files: a missing file answers FileNotFound and any other file
   FileUnrecognized, so the game's own fallback runs. */
using System.Collections.Generic;
using System.IO;

namespace Godot;

public partial class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        public string Name;
        public int Parent = -1;
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Pos, Scale = new(1, 1, 1);
        public Quaternion Rot = Quaternion.Identity;
    }

    /// <summary>
    /// An index outside this list throws ArgumentOutOfRangeException in every accessor below, where
    /// Godot reports an error and returns a default value.
    /// </summary>
    private readonly List<Bone> _bones = new();

    public int AddBone(string name)
    {
        _bones.Add(new Bone { Name = name });
        return _bones.Count - 1;
    }

    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
    public int GetBoneCount() => _bones.Count;
    public string GetBoneName(int boneIdx) => _bones[boneIdx].Name;
    public int GetBoneParent(int boneIdx) => _bones[boneIdx].Parent;
    public void SetBoneParent(int boneIdx, int parentIdx) => _bones[boneIdx].Parent = parentIdx;
    public Transform3D GetBoneRest(int boneIdx) => _bones[boneIdx].Rest;
    public void SetBoneRest(int boneIdx, Transform3D rest) => _bones[boneIdx].Rest = rest;
    public Quaternion GetBonePoseRotation(int boneIdx) => _bones[boneIdx].Rot;
    public void SetBonePosePosition(int boneIdx, Vector3 position) => _bones[boneIdx].Pos = position;
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) => _bones[boneIdx].Rot = rotation;
    public void SetBonePoseScale(int boneIdx, Vector3 scale) => _bones[boneIdx].Scale = scale;

    public void ResetBonePoses()
    {
        foreach (var b in _bones)
        {
            b.Pos = b.Rest.Origin;
            b.Scale = b.Rest.Basis.Scale;
            b.Rot = b.Rest.Basis.GetRotationQuaternion();
        }
    }

    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        var b = _bones[boneIdx];
        var local = new Transform3D(new Basis(b.Rot) * Basis.FromScale(b.Scale), b.Pos);
        return b.Parent < 0 ? local : GetBoneGlobalPose(b.Parent) * local;
    }

    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        var b = _bones[boneIdx];
        return b.Parent < 0 ? b.Rest : GetBoneGlobalRest(b.Parent) * b.Rest;
    }
}

public partial class Skin : Resource
{
    private readonly List<(int Bone, Transform3D Pose)> _binds = new();

    public void AddBind(int bone, Transform3D pose) => _binds.Add((bone, pose));
    public int GetBindCount() => _binds.Count;
    public int GetBindBone(int bindIndex) => _binds[bindIndex].Bone;
    public StringName GetBindName(int bindIndex) => new("");
    public Transform3D GetBindPose(int bindIndex) => _binds[bindIndex].Pose;
}

/// <summary>Follows its parent skeleton's bone each frame.</summary>
public partial class BoneAttachment3D : Node3D
{
    public string BoneName { get; set; } = "";

    /// <summary>
    /// Godot updates the attachment when the skeleton's poses change. Here the bone is looked up by
    /// name and its pose copied once per processed frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (GetParent() is Skeleton3D sk && sk.FindBone(BoneName) is int i and >= 0)
            Transform = sk.GetBoneGlobalPose(i);
    }
}

public partial class Animation : Resource
{
    public enum TrackType : long { Position3D = 1, Rotation3D = 2 }

    internal sealed class Track
    {
        public TrackType Type;
        public NodePath Path;
        public List<(double Time, Variant Value)> Keys = new();
    }

    internal readonly List<Track> Tracks = new();

    public float Length { get; set; } = 1;
    public float Step { get; set; } = 1 / 30f;

    public int GetTrackCount() => Tracks.Count;
    public Animation.TrackType TrackGetType(int trackIdx) => Tracks[trackIdx].Type;
    public NodePath TrackGetPath(int trackIdx) => Tracks[trackIdx].Path;
    public int TrackGetKeyCount(int trackIdx) => Tracks[trackIdx].Keys.Count;
    public Variant TrackGetKeyValue(int trackIdx, int keyIdx) => Tracks[trackIdx].Keys[keyIdx].Value;

    /// <summary>The keys around the time and the weight between them (linear interpolation).</summary>
    private (Variant, Variant, float) Around(int trackIdx, double timeSec)
    {
        // Godot also honours the track's interpolation mode and wraps past the last key when the
        // animation loops. Here a time before the first key or after the last one holds that key.
        var k = Tracks[trackIdx].Keys;
        int i = 0;
        while (i + 1 < k.Count && k[i + 1].Time <= timeSec) i++;
        if (i + 1 >= k.Count || timeSec <= k[i].Time) return (k[i].Value, k[i].Value, 0);
        return (k[i].Value, k[i + 1].Value, (float)((timeSec - k[i].Time) / (k[i + 1].Time - k[i].Time)));
    }

    public Vector3 PositionTrackInterpolate(int trackIdx, double timeSec)
    {
        if (Tracks[trackIdx].Keys.Count == 0) return default;
        var (a, b, t) = Around(trackIdx, timeSec);
        return ((Vector3)a).Lerp((Vector3)b, t);
    }

    public Quaternion RotationTrackInterpolate(int trackIdx, double timeSec)
    {
        if (Tracks[trackIdx].Keys.Count == 0) return Quaternion.Identity;
        var (a, b, t) = Around(trackIdx, timeSec);
        return ((Quaternion)a).Slerp((Quaternion)b, t);
    }
}

public partial class AnimationMixer : Node
{
    internal AnimationMixer()
    {
    }

    internal readonly Dictionary<string, Animation> Animations = new();

    public Animation GetAnimation(StringName name) => Animations.TryGetValue(name.ToString(), out var a) ? a : null;

    public string[] GetAnimationList()
    {
        var l = new List<string>(Animations.Keys);
        l.Sort(string.CompareOrdinal);
        return l.ToArray();
    }
}

public partial class AnimationPlayer : AnimationMixer
{
}

public partial class GltfState : Resource
{
}

public partial class FbxState : GltfState
{
}

public partial class GltfDocument : Resource
{
    public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "") =>
        File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.FileUnrecognized : Error.FileNotFound;

    /// <summary>
    /// Always null here; Godot builds the imported scene from the state.
    /// </summary>
    public Node GenerateScene(GltfState state, float bakeFps = 30, bool trimming = false, bool removeImmutableTracks = true) => null;
}

public partial class FbxDocument : GltfDocument
{
}
