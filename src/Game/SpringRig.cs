using Godot;
using RaltaFen.Ai;

namespace RaltaFen.Game;

// Each foot stands on a telescopic spring stack. Raising the level grows every stack; splaying
// tips the stacks outward, to the left or right and forward or back by each foot's position.
public partial class SpringRig : Node3D
{
    /// <summary>
    /// Vertical spacing between stacked segments; also the loft each level adds, so three levels
    /// lift the body 1.02 units at full stretch.
    /// </summary>
    public const float SegmentHeight = 0.34f;

    // Fixed anchors, used when no foot bones are set.
    public Vector3[] Sockets { get; set; } = Placeholders.LegSockets;
    // Spring segments are scaled to this width.
    public float SpringWidth { get; set; } = 0.17f;

    // Rest height of each foot bone, read in this rig's space.
    private float[] _footRestY = System.Array.Empty<float>();
    public Node3D Body { get; set; }       // rises with the total loft
    public Skeleton3D Skeleton { get; set; }
    public int[] FootBones { get; set; }   // one per foot; null uses Sockets
    public int Level { get; private set; }
    public bool Splayed { get; set; }      // tips the stacks outward

    private readonly System.Collections.Generic.List<Node3D> _stacks = new();
    private float _squash = 1f;
    private float _splay, _time;

    public override void _Ready()
    {
        // With FootBones set, its length decides the stack count and Sockets is not indexed here,
        // so the two arrays need not match.
        int feet = FootBones?.Length ?? Sockets.Length;
        for (int i = 0; i < feet; i++)
        {
            var stack = new Node3D
            {
                Name = "Stack",
                Position = FootBones == null ? Sockets[i] : Vector3.Zero,
            };
            AddChild(stack);
            _stacks.Add(stack);
        }
        if (Skeleton != null && FootBones != null)
            _footRestY = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(FootBones, b => FootLocal(b, true).Y));
    }

    // A bone's pose, read in this rig's space.
    private Vector3 FootLocal(int bone, bool rest)
    {
        var local = rest
            ? Skeleton.GetBoneGlobalRest(bone)
            : Skeleton.GetBoneGlobalPose(bone);
        // Rest and pose are skeleton-relative, so they are carried through the skeleton's chain up
        // to this rig's parent.
        return RelativeTransform(Skeleton) * local.Origin;
    }

    private Transform3D RelativeTransform(Node3D node)
    {
        var world = Transform3D.Identity;
        // Stops at this rig's parent and then removes this rig's own transform, giving the node's
        // transform in the rig's space; a node outside this rig's subtree walks on to the root.
        for (Node cursor = node; cursor != null && cursor != GetParent(); cursor = cursor.GetParent())
            if (cursor is Node3D spatial)
                world = spatial.Transform * world;
        return Transform.AffineInverse() * world;
    }

    public void SetLevel(int level)
    {
        // Only growth plays the pop-in tween; shrinking removes segments at once.
        bool grew = level > Level;
        Level = level;
        foreach (var stack in _stacks)
        {
            // Remove surplus segments from the top, keeping the rest in place.
            while (stack.GetChildCount() > level)
            {
                // RemoveChild first so GetChildCount drops immediately; QueueFree alone would
                // leave the child counted until frame end and loop forever.
                Node removed = stack.GetChild<Node3D>(stack.GetChildCount() - 1);
                stack.RemoveChild(removed);
                removed.QueueFree();
            }
            while (stack.GetChildCount() < level)
            {
                Node3D segment = AssetLibrary.Instantiate("spring");
                // Fit the source mesh to the spring width, keeping its height.
                Vector3 size = GlbLoader.LocalAabb(segment).Size;
                // The larger horizontal extent is scaled to SpringWidth; the 0.01 floor keeps a
                // flat or empty mesh from dividing by zero.
                float fit = SpringWidth / Mathf.Max(0.01f, Mathf.Max(size.X, size.Z));
                segment = new Node3D { Name = "Segment", Scale = new Vector3(fit, 1, fit) }.WithChild(segment);
                // Placed by index, so a stack of n segments reaches n * SegmentHeight, matching
                // the loft.
                segment.Position = new Vector3(0, stack.GetChildCount() * SegmentHeight, 0);
                stack.AddChild(segment);
                if (grew)
                {
                    Vector3 restScale = segment.Scale;
                    segment.Scale = new Vector3(restScale.X, 0.05f, restScale.Z);
                    segment.CreateTween().TweenProperty(segment, "scale", restScale, 0.35)
                        .SetTrans(Tween.TransitionType.Elastic).SetEase(Tween.EaseType.Out);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the strongest pending squash; _Process eases it back to 1. Values below 1 compress, 0
    /// flattens.
    /// </summary>
    public void Squash(float amount) => _squash = Mathf.Min(_squash, amount);

    public override void _Process(double delta)
    {
        // Frame-rate independent easing: about 63% of the gap closes every 0.1 s.
        _squash = Mathf.Lerp(_squash, 1f, 1f - Mathf.Exp(-(float)delta * 10f));
        // Linear ramp taking a third of a second for a full splay or unsplay.
        _splay = Mathf.MoveToward(_splay, Splayed ? 1f : 0f, (float)delta * 3f);
        _time += (float)delta;
        // Loft falls to zero as the splay completes, lowering the body while the stacks tip.
        float loft = Level * SegmentHeight * _squash * (1f - _splay);

        for (int i = 0; i < _stacks.Count; i++)
        {
            var stack = _stacks[i];
            if (_splay > 0f)
            {
                Vector3 foot = Skeleton != null && FootBones != null
                    ? FootLocal(FootBones[i], false) : Sockets[i];
                float side = foot.X >= 0 ? 1f : -1f;
                // About 1.42 rad, nearly a right angle, with a small per-foot wobble offset by
                // index so feet do not move in step.
                float swing = (1.42f + Mathf.Sin(_time * 5f + i * 1.7f) * 0.10f) * _splay;
                stack.Basis = new Basis(Vector3.Back, -side * swing)
                    * new Basis(Vector3.Right, (foot.Z >= 0 ? 0.35f : -0.35f) * _splay);
                stack.Position = new Vector3(foot.X, 0.12f * _splay, foot.Z);
            }
            else
            {
                stack.Basis = Basis.Identity;
                // Widens by half of what height loses, so a squash to 0.6 gives a 1.2 by 0.6 by
                // 1.2 scale.
                stack.Scale = new Vector3(1f + (1f - _squash) * 0.5f, _squash,
                    1f + (1f - _squash) * 0.5f);
                // Each stack follows its foot bone, shifted down by the loft so its base stays on the ground.
                if (Skeleton != null && FootBones != null && Level != 0)
                {
                    Vector3 foot = FootLocal(FootBones[i], false);
                    stack.Position = new Vector3(foot.X, foot.Y - _footRestY[i] - loft, foot.Z);
                }
            }
        }
        if (Body != null)
            Body.Position = new Vector3(Body.Position.X, loft, Body.Position.Z);
    }
}
