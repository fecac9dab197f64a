// Stand-in for Godot's engine API (stubs/GodotSharp): Animation tracks, AnimationLibrary, AnimationMixer and AnimationPlayer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Animation : Resource
{
    public enum TrackType : long { Value = 0, Position3D = 1, Rotation3D = 2, Scale3D = 3, BlendShape = 4, Method = 5, Bezier = 6, Audio = 7, Animation = 8 }
    public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }
    internal enum InterpolationType : long { Nearest = 0, Linear = 1, Cubic = 2 }

    /// <summary>One track: its keys sorted by time; Vector3 keys for position/scale, quaternions for rotation.</summary>
    internal sealed class Track
    {
        public TrackType Type;
        public NodePath Path = new("");
        public InterpolationType Interp = InterpolationType.Linear;
        public List<double> Times = new();
        public List<Vector3> Vecs = new();
        public List<Quaternion> Rots = new();
        public Track Copy() => new() { Type = Type, Path = Path, Interp = Interp, Times = new(Times), Vecs = new(Vecs), Rots = new(Rots) };
    }

    private List<Track> _tracks = new();

    public Animation() { }

    public float Length { get; set; } = 1f;
    public LoopModeEnum LoopMode { get; set; }

    internal IReadOnlyList<Track> Tracks => _tracks;

    internal override void CopyBuffers() => _tracks = _tracks.ConvertAll(t => t.Copy());

    private Track? T(int idx)
    {
        if (idx >= 0 && idx < _tracks.Count) return _tracks[idx];
        GD.PushError($"Animation: track index {idx} out of range");
        return null;
    }

    public int AddTrack(TrackType type, int atPosition = -1)
    {
        var t = new Track { Type = type };
        if (atPosition < 0 || atPosition > _tracks.Count) atPosition = _tracks.Count;
        _tracks.Insert(atPosition, t);
        return atPosition;
    }

    public void RemoveTrack(int trackIdx)
    {
        if (T(trackIdx) != null) _tracks.RemoveAt(trackIdx);
    }

    public int GetTrackCount() => _tracks.Count;
    public TrackType TrackGetType(int trackIdx) => T(trackIdx)?.Type ?? TrackType.Value;
    public NodePath TrackGetPath(int trackIdx) => T(trackIdx)?.Path ?? new NodePath("");

    public void TrackSetPath(int trackIdx, NodePath path)
    {
        if (T(trackIdx) is { } t) t.Path = path;
    }

    internal void TrackSetInterpolationType(int trackIdx, InterpolationType type)
    {
        if (T(trackIdx) is { } t) t.Interp = type;
    }

    private int InsertKey(int trackIdx, TrackType type, double time, Vector3 v, Quaternion q)
    {
        if (T(trackIdx) is not { } t) return -1;
        if (t.Type != type) { GD.PushError($"Animation: track {trackIdx} is not a {type} track"); return -1; }
        int i = t.Times.BinarySearch(time);
        if (i >= 0) { t.Vecs[i] = v; t.Rots[i] = q; return i; }
        i = ~i;
        t.Times.Insert(i, time);
        t.Vecs.Insert(i, v);
        t.Rots.Insert(i, q);
        return i;
    }

    public int PositionTrackInsertKey(int trackIdx, double time, Vector3 position) =>
        InsertKey(trackIdx, TrackType.Position3D, time, position, MeshMath.IdentityQ);

    public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation) =>
        InsertKey(trackIdx, TrackType.Rotation3D, time, Vector3.Zero, rotation);

    public int ScaleTrackInsertKey(int trackIdx, double time, Vector3 scale) =>
        InsertKey(trackIdx, TrackType.Scale3D, time, scale, MeshMath.IdentityQ);

    public Vector3 PositionTrackInterpolate(int trackIdx, double timeSec) => Sample(trackIdx, timeSec, Vector3.Zero).V;
    public Quaternion RotationTrackInterpolate(int trackIdx, double timeSec) => Sample(trackIdx, timeSec, Vector3.Zero).Q;
    public Vector3 ScaleTrackInterpolate(int trackIdx, double timeSec) => Sample(trackIdx, timeSec, Vector3.One).V;

    /// <summary>The track's value at a time: the two keys around it blended (lerp, or slerp for rotations);
    /// a looping animation blends from its last key round to its first.</summary>
    internal (Vector3 V, Quaternion Q) Sample(int trackIdx, double time, Vector3 none)
    {
        if (T(trackIdx) is not { } t || t.Times.Count == 0) return (none, MeshMath.IdentityQ);
        int n = t.Times.Count;
        int a, b;
        double w;
        int next = t.Times.BinarySearch(time);
        if (next >= 0) return (t.Vecs[next], t.Rots[next]);
        next = ~next;
        bool wrap = LoopMode != LoopModeEnum.None && n > 1 && Length > 0;
        if (next == 0 || next == n)
        {
            if (!wrap) return next == 0 ? (t.Vecs[0], t.Rots[0]) : (t.Vecs[n - 1], t.Rots[n - 1]);
            a = n - 1; b = 0;
            double span = t.Times[0] + Length - t.Times[n - 1];
            double into = next == n ? time - t.Times[n - 1] : time + Length - t.Times[n - 1];
            w = span > 1e-9 ? into / span : 0;
        }
        else
        {
            a = next - 1; b = next;
            w = (time - t.Times[a]) / (t.Times[b] - t.Times[a]);
        }
        // Cubic tracks are sampled like Linear here, with lerp or slerp between the two
        // surrounding keys. Godot interpolates cubic tracks along a curve through the neighbouring
        // keys.
        if (t.Interp == InterpolationType.Nearest) w = w < 0.5 ? 0 : 1;
        float f = (float)Math.Clamp(w, 0, 1);
        return (t.Vecs[a].Lerp(t.Vecs[b], f), MeshMath.Slerp(t.Rots[a], t.Rots[b], f));
    }
}

public partial class AnimationLibrary : Resource
{
    internal readonly SortedDictionary<string, Animation> Animations = new(StringComparer.Ordinal);

    public bool HasAnimation(StringName name) => Animations.ContainsKey(name.ToString());

    public Error AddAnimation(StringName name, Animation animation)
    {
        if (animation == null || string.IsNullOrEmpty(name)) return Error.InvalidParameter;
        Animations[name.ToString()] = animation;
        return Error.Ok;
    }
}

public partial class AnimationMixer : Node
{
    private SortedDictionary<string, AnimationLibrary> _libraries = new(StringComparer.Ordinal);

    /// <summary>The node track paths start from (Godot's root_node, "..": the mixer's parent).</summary>
    internal NodePath RootNode { get; set; } = new("..");

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _libraries = new(_libraries, StringComparer.Ordinal);
    }

    internal void AddAnimationLibraryInternal(string name, AnimationLibrary library) => _libraries[name] = library;

    /// <summary>
    /// In this stub, a library name that is not registered gives null with no error. Godot's
    /// GetAnimationLibrary also reports an error.
    /// </summary>
    public AnimationLibrary GetAnimationLibrary(StringName name) =>
        _libraries.TryGetValue(name?.ToString() ?? "", out var lib) ? lib : null!;

    public Animation GetAnimation(StringName name)
    {
        string s = name?.ToString() ?? "";
        int slash = s.IndexOf('/');
        string lib = slash >= 0 ? s[..slash] : "", anim = slash >= 0 ? s[(slash + 1)..] : s;
        // In this stub, a name that matches no library or animation gives null with no error.
        // Godot's GetAnimation also reports "Animation not found".
        return _libraries.TryGetValue(lib, out var l) && l.Animations.TryGetValue(anim, out var a) ? a : null!;
    }

    public string[] GetAnimationList() =>
        _libraries.SelectMany(l => l.Value.Animations.Keys.Select(a => l.Key.Length == 0 ? a : l.Key + "/" + a)).ToArray();

    public StringName FindAnimationLibrary(Animation animation)
    {
        foreach (var (name, lib) in _libraries)
            if (lib.Animations.ContainsValue(animation)) return name;
        return "";
    }

    /// <summary>Puts an animation's pose at <paramref name="time"/> on the nodes and skeleton bones its tracks name.</summary>
    internal void ApplyAnimation(Animation anim, double time)
    {
        var root = GetNodeOrNull(RootNode);
        if (root == null) return;
        for (int i = 0; i < anim.Tracks.Count; i++)
        {
            var track = anim.Tracks[i];
            // Only position, rotation and scale tracks are applied here. Value, blend-shape,
            // method, audio, Bezier and animation tracks are skipped, though Godot's mixer plays
            // them.
            if (track.Type is not (Animation.TrackType.Position3D or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D)) continue;
            string path = track.Path?.ToString() ?? "";
            int colon = path.IndexOf(':');
            string nodePart = colon >= 0 ? path[..colon] : path, sub = colon >= 0 ? path[(colon + 1)..] : "";
            var target = nodePart.Length == 0 ? root : root.GetNodeOrNull(new NodePath(nodePart));
            var (v, q) = anim.Sample(i, time, track.Type == Animation.TrackType.Scale3D ? Vector3.One : Vector3.Zero);
            if (target is Skeleton3D sk && sub.Length > 0)
            {
                int bone = sk.FindBone(sub);
                if (bone < 0) continue;
                if (track.Type == Animation.TrackType.Position3D) sk.SetBonePosePosition(bone, v);
                else if (track.Type == Animation.TrackType.Rotation3D) sk.SetBonePoseRotation(bone, q);
                else sk.SetBonePoseScale(bone, v);
            }
            else if (target is Node3D n)
            {
                if (track.Type == Animation.TrackType.Position3D) n.Position = v;
                else if (track.Type == Animation.TrackType.Rotation3D) n.Basis = MeshMath.ToBasis(q, n.Scale);
                else n.Scale = v;
            }
        }
    }
}

public partial class AnimationPlayer : AnimationMixer
{
    private string _assigned = "";
    private bool _playing, _autoplayed;
    private double _position;
    private float _customSpeed = 1f;

    public float SpeedScale { get; set; } = 1f;
    public string Autoplay { get; set; } = "";

    public string CurrentAnimation
    {
        get => _playing ? _assigned : "";
        set { if (string.IsNullOrEmpty(value)) Stop(); else Play(value); }
    }

    public double CurrentAnimationLength => GetAnimation(_assigned)?.Length ?? 0;
    public double CurrentAnimationPosition => _position;

    /// <summary>Plays <paramref name="name"/> (or resumes the assigned animation); the same animation already
    /// playing carries on where it is. Blending is not modelled: the new pose applies from the next frame.</summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        string n = string.IsNullOrEmpty(name) ? _assigned : name.ToString();
        var anim = GetAnimation(n);
        if (anim == null) { GD.PushError($"AnimationPlayer: animation not found: '{n}'"); return; }
        bool atEnd = customSpeed * SpeedScale >= 0 ? _position >= anim.Length : _position <= 0;
        if (n != _assigned || (!_playing && atEnd && anim.LoopMode == Animation.LoopModeEnum.None))
            _position = fromEnd ? anim.Length : 0;
        _assigned = n;
        _customSpeed = customSpeed;
        _playing = true;
    }

    public void Pause() => _playing = false;

    public void Stop(bool keepState = false)
    {
        _playing = false;
        _position = 0;
    }

    public void Seek(double seconds, bool update = false)
    {
        var anim = GetAnimation(_assigned);
        if (anim == null) return;
        _position = Math.Clamp(seconds, 0, anim.Length);
        if (update) ApplyAnimation(anim, _position);
    }

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _autoplayed = false;
    }

    internal override void InternalEnterTree()
    {
        base.InternalEnterTree();
        if (_autoplayed || string.IsNullOrEmpty(Autoplay)) return;
        _autoplayed = true;
        Play(Autoplay);
    }

    /// <summary>Each process frame: advance the playing animation (looping or stopping at its end) and apply its pose.</summary>
    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        if (!_playing) return;
        var anim = GetAnimation(_assigned);
        if (anim == null) { _playing = false; return; }
        double len = anim.Length;
        double step = delta * SpeedScale * _customSpeed;
        _position += step;
        // Pingpong loops the same way as Linear here, wrapping back to the start (Sample does the
        // same). Godot's ping-pong mode instead reverses direction at each end.
        if (anim.LoopMode != Animation.LoopModeEnum.None && len > 0)
            _position = ((_position % len) + len) % len;
        else if (step >= 0 ? _position >= len : _position <= 0)
        {
            _position = Math.Clamp(_position, 0, len);
            // Playback stops here without emitting animation_finished. Godot's AnimationPlayer
            // emits that signal when a non-looping animation reaches its end.
            _playing = false;
        }
        ApplyAnimation(anim, _position);
    }
}
