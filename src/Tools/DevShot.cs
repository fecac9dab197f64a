/*
 * Reads user command-line arguments for screenshot times, in seconds since the node began
 * processing, and an optional quit time. It then attaches a DevShot node that adds up frame time
 * and saves the viewport image once each scheduled time has passed. Up to two instances run: one
 * on the tree root with the "root" prefix, and one under the given parent with the "shot" prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

namespace RaltaFen.Tools;

/// <summary>
/// Development hook: `--dev-shots=1,3,6 --dev-quit=8` (user args after `--`) saves viewport
/// screenshots to user://shots/shot_<n>.png, used for visual verification.
/// </summary>
public partial class DevShot : Node
{
    readonly List<float> _shots = new();
    float _quit = -1f;
    float _t;
    int _index;
    string _prefix = "shot";

    /// <summary>Root-window shots of the WHOLE frame (including popups/overlays): --dev-root-shots=1,2 → root_0.png, root_1.png.</summary>
    public static void AttachRootShotsIfRequested(Node from)
    {
        string? arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--dev-root-shots="));
        // The HasNode check relies on the name "RootShots" set below, so repeated calls add only
        // one root instance.
        if (arg == null || from.GetTree().Root.HasNode("RootShots")) return;
        var dev = new DevShot { Name = "RootShots", _prefix = "root" };
        // arg[17..] drops the 17-character "--dev-root-shots=" prefix, so "1,2.5" gives times 1
        // and 2.5; a bad number throws.
        dev._shots.AddRange(arg[17..].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)));
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, dev);
    }

    public static void AttachIfRequested(Node parent)
    {
        AttachRootShotsIfRequested(parent); // works during menus too (registers on the tree root)
        var args = OS.GetCmdlineUserArgs();
        if (!args.Any(a => a.StartsWith("--dev-shots=") || a.StartsWith("--dev-quit="))) return;
        var dev = new DevShot();
        foreach (var a in args)
        {
            if (a.StartsWith("--dev-shots=")) dev._shots.AddRange(a[12..].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)));
            if (a.StartsWith("--dev-quit=")) dev._quit = float.Parse(a[11..], CultureInfo.InvariantCulture);
        }
        parent.AddChild(dev);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // With times 1 and 3, a frame that moves _t to 3.2 saves both _0 and _1 at once; times
        // should be ascending.
        while (_index < _shots.Count && _t >= _shots[_index])
        {
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("user://shots"));
            string path = ProjectSettings.GlobalizePath($"user://shots/{_prefix}_{_index}.png");
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print($"[dev] screenshot {path} t={_t:0.0}");
            _index++;
        }
        // The default of -1, or any value of zero or less, never quits.
        if (_quit > 0f && _t >= _quit) GetTree().Quit();
    }
}
