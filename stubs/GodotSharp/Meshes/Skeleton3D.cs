// Stand-in for Godot's engine API (stubs/GodotSharp): Skeleton3D bones, SkeletonModifier3D and Skin.
using System.Collections.Generic;

namespace Godot;

public partial class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        public string Name = "";
        public int Parent = -1;
        public List<int> Children = new();
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Pos, Scale = Vector3.One;
        public Quaternion Rot = MeshMath.IdentityQ;
        // The pose before this frame's modifiers ran (valid while _modified).
        public Vector3 BasePos, BaseScale;
        public Quaternion BaseRot;
        public Bone Copy() { var b = (Bone)MemberwiseClone(); b.Children = new List<int>(Children); return b; }
    }

    private List<Bone> _bones = new();
    private bool _modified;   // modifiers changed the pose this frame; it is put back before the next frame's modifiers
    internal bool InModifier; // set while a SkeletonModifier3D runs: its writes are temporary

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _bones = _bones.ConvertAll(b => b.Copy());
    }

    /// <summary>Adds a bone whose pose starts at its rest (the glTF reader builds skeletons with this).</summary>
    internal int AddBoneInternal(string name, int parent, Transform3D rest)
    {
        var (rot, scale) = MeshMath.Decompose(rest.Basis);
        var b = new Bone { Name = name, Parent = parent, Rest = rest, Pos = rest.Origin, Rot = rot, Scale = scale };
        _bones.Add(b);
        if (parent >= 0 && parent < _bones.Count - 1) _bones[parent].Children.Add(_bones.Count - 1);
        return _bones.Count - 1;
    }

    private Bone? B(int idx)
    {
        if (idx >= 0 && idx < _bones.Count) return _bones[idx];
        GD.PushError($"Skeleton3D: bone index {idx} out of range");
        return null;
    }

    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
    public int GetBoneCount() => _bones.Count;
    public int GetBoneParent(int boneIdx) => B(boneIdx)?.Parent ?? -1;
    public int[] GetBoneChildren(int boneIdx) => B(boneIdx)?.Children.ToArray() ?? System.Array.Empty<int>();
    public string GetBoneName(int boneIdx) => B(boneIdx)?.Name ?? "";

    public Quaternion GetBonePoseRotation(int boneIdx) => B(boneIdx)?.Rot ?? MeshMath.IdentityQ;
    public Vector3 GetBonePoseScale(int boneIdx) => B(boneIdx)?.Scale ?? Vector3.One;
    internal Vector3 GetBonePosePosition(int boneIdx) => B(boneIdx)?.Pos ?? Vector3.Zero;

    public void SetBonePoseRotation(int boneIdx, Quaternion rotation)
    {
        if (B(boneIdx) is not { } b) return;
        b.Rot = rotation;
        if (_modified && !InModifier) b.BaseRot = rotation;
    }

    public void SetBonePoseScale(int boneIdx, Vector3 scale)
    {
        if (B(boneIdx) is not { } b) return;
        b.Scale = scale;
        if (_modified && !InModifier) b.BaseScale = scale;
    }

    internal void SetBonePosePosition(int boneIdx, Vector3 position)
    {
        if (B(boneIdx) is not { } b) return;
        b.Pos = position;
        if (_modified && !InModifier) b.BasePos = position;
    }

    /// <summary>The bone's pose in the skeleton's space, through its parent chain.</summary>
    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        var xf = Transform3D.Identity;
        for (var b = B(boneIdx); b != null; b = b.Parent >= 0 ? _bones[b.Parent] : null)
            xf = MeshMath.Compose(b.Pos, b.Rot, b.Scale) * xf;
        return xf;
    }

    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        var xf = Transform3D.Identity;
        for (var b = B(boneIdx); b != null; b = b.Parent >= 0 ? _bones[b.Parent] : null)
            xf = b.Rest * xf;
        return xf;
    }

    /// <summary>Before the first modifier of a frame: remember the pose the modifiers start from.</summary>
    internal void BeginModification()
    {
        if (_modified) return;
        foreach (var b in _bones) (b.BasePos, b.BaseRot, b.BaseScale) = (b.Pos, b.Rot, b.Scale);
        _modified = true;
    }

    /// <summary>Each frame, before its modifiers (children) run: last frame's modifications are undone.</summary>
    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        if (!_modified) return;
        foreach (var b in _bones) (b.Pos, b.Rot, b.Scale) = (b.BasePos, b.BaseRot, b.BaseScale);
        _modified = false;
    }
}

public partial class SkeletonModifier3D : Node3D
{
    public Skeleton3D GetSkeleton() => (GetParent() as Skeleton3D)!;

    /// <summary>Runs every process frame while in the tree, on top of the skeleton's pose; the changes last one frame.</summary>
    public virtual void _ProcessModificationWithDelta(double delta) { }

    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        if (GetSkeleton() is not { } sk) return;
        sk.BeginModification();
        sk.InModifier = true;
        try { _ProcessModificationWithDelta(delta); }
        finally { sk.InModifier = false; }
    }
}

public partial class Skin : Resource
{
    private readonly List<(int Bone, StringName Name, Transform3D Pose)> _binds = new();

    internal void AddBindInternal(int bone, string name, Transform3D pose) => _binds.Add((bone, name, pose));

    public int GetBindCount() => _binds.Count;
    public int GetBindBone(int bindIndex) => bindIndex >= 0 && bindIndex < _binds.Count ? _binds[bindIndex].Bone : -1;
    public StringName GetBindName(int bindIndex) => bindIndex >= 0 && bindIndex < _binds.Count ? _binds[bindIndex].Name : "";
    public Transform3D GetBindPose(int bindIndex) => bindIndex >= 0 && bindIndex < _binds.Count ? _binds[bindIndex].Pose : Transform3D.Identity;
}
