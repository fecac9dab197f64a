/*
 * Builds, from a skeleton's bone names and rest positions, index lists for the head, ears, snout,
 * tail and four legs, and then adds rotations to the current pose on each modification pass.
 * Create must run first; it returns null when no bone name ends in "Head_0". The public float
 * fields are the only inputs to each pass, which turns them into rotations about model-space axes
 * through Rotate. Dig and trot never combine: when Dig exceeds 0.01 the trot cycle is skipped.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaltaFen.Game;

/// Skeleton modifier layering ear / tail / head / leg motion on top of the imported pose.
public partial class PigBoneLayer : SkeletonModifier3D
{
    public float EarDroopLeft;
    public float EarDroopRight;
    public float TailWag;
    public float HeadYaw;
    public float HeadPitch;
    public float HeadScale = 1f;
    public float NoseWiggle;

    public float TrotPhase; // radians
    public float Trot; // 0..1, scales the leg cycle
    public float DigPhase; // radians
    public float Dig; // 0..1, scales the leg dig

    private int[] _earLeft = Array.Empty<int>();
    private int[] _earRight = Array.Empty<int>();
    private int[] _tail = Array.Empty<int>();
    /// <summary>
    /// Each entry holds the upper and lower leg bone indices, whether the leg is a front leg, and
    /// its phase offset in radians; lower can be -1.
    /// </summary>
    private (int upper, int lower, bool front, float phase)[] _legs = Array.Empty<(int, int, bool, float)>();
    private int _head = -1;
    private int _snout = -1;

    /// <summary>
    /// The model faces +X, so head pitch and leg swing turn about the Z axis.
    /// </summary>
    private static readonly Vector3 Forward = Vector3.Right; // model-space forward
    private static readonly Vector3 Up = Vector3.Up;
    private static readonly Vector3 Side = Vector3.Back;

    public static PigBoneLayer Create(Skeleton3D sk)
    {
        int head = FindBySuffix(sk, "Head_0");
        if (head < 0) return null;

        var layer = new PigBoneLayer { Name = "PigBoneLayer", _head = head };
        var headTree = Descendants(sk, head).ToList();

        // Ears: the two highest leaves of the head.
        var outer = headTree.Where(b => sk.GetBoneChildren(b).Length == 0).ToList();
        // The two head leaves with the greatest rest Y become ear tips, and the sign of rest Z
        // picks the side. If both share a sign, the second overwrites the first and the other ear
        // list stays empty.
        var tips = outer.OrderByDescending(b => sk.GetBoneGlobalRest(b).Origin.Y).Take(2).ToList();
        foreach (int t in tips)
        {
            int[] chain = ChainUp(sk, t, head, 2);
            if (sk.GetBoneGlobalRest(t).Origin.Z > 0)
                layer._earRight = chain;
            else
                layer._earLeft = chain;
        }

        // Snout: the parent of the X-max leaf.
        int tipX = outer.OrderByDescending(b => sk.GetBoneGlobalRest(b).Origin.X).FirstOrDefault(-1);
        // The snout is the parent of the head leaf with the greatest rest X, or -1 when the head
        // has no leaves.
        layer._snout = tipX >= 0 ? sk.GetBoneParent(tipX) : -1;

        // Tail: the X-min leaf that is not part of the head or a limb.
        int root = FindBySuffix(sk, "Root");
        // If no "Root" bone exists, root is -1, so ChainUp is limited only by its count of three
        // and by branch points.
        int tailTip = Enumerable.Range(0, sk.GetBoneCount())
            .Where(b => sk.GetBoneChildren(b).Length == 0 && !sk.GetBoneName(b).Contains("Limb") && !headTree.Contains(b))
            .OrderBy(b => sk.GetBoneGlobalRest(b).Origin.X)
            .FirstOrDefault(-1);
        if (tailTip >= 0)
            layer._tail = ChainUp(sk, tailTip, root, 3);

        // Legs: by suffix, paired.
        var legs = new List<(int upper, int lower, bool front, float phase, float globalX)>();
        foreach (string pair in new[] { "0", "1" })
        foreach (string side in new[] { "Left", "Right" })
        {
            int limb0 = FindBySuffix(sk, $"{pair}_{side}_Limb_0");
            int limb1 = FindBySuffix(sk, $"{pair}_{side}_Limb_1");
            int limb2 = FindBySuffix(sk, $"{pair}_{side}_Limb_2");
            if (limb0 < 0 || limb1 < 0) continue;
            // Limb_1 becomes the upper bone and Limb_2 the lower bone, and Limb_0 supplies only
            // the X position. Left legs start at phase 0 and right legs at π.
            legs.Add((limb1, limb2, false, side == "Left" ? 0 : Mathf.Pi, sk.GetBoneGlobalRest(limb0).Origin.X));
        }
        // Leg motion is enabled only when all four legs are found; otherwise _legs stays empty.
        if (legs.Count == 4)
        {
            float frontX = legs.Max(l => l.globalX);
            layer._legs = legs.Select(l =>
            {
                // A leg is front when its X lies past the midpoint of the extremes. With X of 0.4,
                // 0.4, -0.3 and -0.3, the midpoint is 0.05, so the first two are front. Back legs
                // shift by π, so front-left and back-right share a phase.
                bool front = l.globalX > (frontX + legs.Min(m => m.globalX)) * 0.5f;
                return (l.upper, l.lower, front, front ? l.phase : l.phase + Mathf.Pi);
            }).ToArray();
        }

        return layer;
    }

    private static int FindBySuffix(Skeleton3D sk, string suffix)
    {
        for (int i = 0; i < sk.GetBoneCount(); i++)
            if (sk.GetBoneName(i).EndsWith(suffix))
                return i;
        return -1;
    }

    /// <summary>
    /// Walks depth-first, pre-order, and leaves out the starting bone.
    /// </summary>
    private static IEnumerable<int> Descendants(Skeleton3D sk, int bone)
    {
        foreach (int c in sk.GetBoneChildren(bone))
        {
            yield return c;
            foreach (int d in Descendants(sk, c))
                yield return d;
        }
    }

    /// <summary>
    /// Walks parents from leaf and excludes stop. Inserting at the front orders the result from
    /// parent to leaf, so with max 2 it yields [parent, leaf].
    /// </summary>
    private static int[] ChainUp(Skeleton3D sk, int leaf, int stop, int max)
    {
        var chain = new List<int>();
        for (int b = leaf; b >= 0 && b != stop && chain.Count < max; b = sk.GetBoneParent(b))
        {
            if (b != leaf && sk.GetBoneChildren(b).Length > 1)
                break; // never cross another branch point
            chain.Insert(0, b);
        }
        return chain.ToArray();
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        var sk = GetSkeleton();
        if (sk == null) return;

        if (_head >= 0)
        {
            Rotate(sk, _head, Up, HeadYaw);
            Rotate(sk, _head, Side, HeadPitch);
            // The scale multiplies the current pose scale, and only when it differs from 1 by more
            // than 0.002.
            if (Mathf.Abs(HeadScale - 1f) > 0.002f)
                sk.SetBonePoseScale(_head, sk.GetBonePoseScale(_head) * HeadScale);
        }

        // Index 0, nearest the head, gets weight 0.6 and deeper bones get 0.5. Negating the left
        // angle makes equal values bend the ears mirrored.
        for (int i = 0; i < _earLeft.Length; i++) Rotate(sk, _earLeft[i], Forward, -EarDroopLeft * (i == 0 ? 0.6f : 0.5f));
        for (int i = 0; i < _earRight.Length; i++) Rotate(sk, _earRight[i], Forward, EarDroopRight * (i == 0 ? 0.6f : 0.5f));

        // Weights grow toward the tip: 0.5, 0.85 and 1.2.
        for (int i = 0; i < _tail.Length; i++) Rotate(sk, _tail[i], Up, TailWag * (0.5f + 0.35f * i));

        if (Dig > 0.01f)
        {
            // Paw-pumping dig: the front legs pump, the back legs hold a fixed bend.
            foreach (var (upper, lower, front, phase) in _legs)
            {
                if (!front)
                {
                    Rotate(sk, upper, Side, 0.2f * Dig);
                    continue;
                }
                float p = DigPhase + phase;
                // The upper bone swings from -0.5·Dig to 1.2·Dig, and the lower bone bends only
                // while cos(p) is positive, up to 1.4·Dig.
                Rotate(sk, upper, Side, (0.35f + 0.85f * Mathf.Sin(p)) * Dig);
                if (lower >= 0)
                    Rotate(sk, lower, Side, -Mathf.Max(0, Mathf.Cos(p)) * 1.4f * Dig);
            }
        }
        else if (Trot > 0.01f)
            foreach (var (upper, lower, front, phase) in _legs)
            {
                // PosMod keeps p in [0, τ), so the lower bone bends only in the cycle's second
                // half, peaking at 0.75 when p is 1.5π.
                float p = Mathf.PosMod(TrotPhase + phase, Mathf.Tau);
                float upperA = (front ? 0.55f : 0.6f) * Mathf.Cos(p);
                float lowerA = p > Mathf.Pi ? Mathf.Sin(p - Mathf.Pi) * 0.75f : 0;
                Rotate(sk, upper, Side, upperA * Trot);
                if (lower >= 0) Rotate(sk, lower, Side, -lowerA * Trot);
            }

        if (_snout >= 0) Rotate(sk, _snout, Side, NoseWiggle);
    }

    /// Rotates a bone around a model-space axis on top of its current pose.
    private static void Rotate(Skeleton3D sk, int bone, Vector3 axis, float angle)
    {
        if (bone < 0 || Mathf.Abs(angle) < 0.0001f) return;
        var global = sk.GetBoneGlobalPose(bone);
        // The model-space axis is mapped into the bone's orthonormalized global frame, with scale
        // stripped, so right-multiplying the local pose rotation turns the bone about that model
        // axis.
        Vector3 local = (global.Basis.Orthonormalized().Inverse() * axis).Normalized();
        var q = new Quaternion(local, angle);
        sk.SetBonePoseRotation(bone, sk.GetBonePoseRotation(bone) * q);
    }
}
