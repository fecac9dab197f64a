// Stand-in for Godot's engine API (stubs/GodotSharp): Node (the scene tree's nodes, their callbacks, paths and lifetime).
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode { Disabled, Front, Back }

    public class MethodName
    {
        public static readonly StringName AddChild = "add_child";
    }

    private static int _serial;
    internal static int LiveCount;

    private string _name = "";
    private Node? _parent;
    private List<Node> _children = new();
    private InternalMode _internal;
    private SceneTree? _tree;
    private bool _readyDone;
    private bool _queuedFree;

    public Node() => System.Threading.Interlocked.Increment(ref LiveCount);

    public StringName Name
    {
        get => _name;
        set
        {
            // The name is stored as given, unlike Godot, which strips characters that are invalid
            // in node names, such as '.', ':' and '/'.
            _name = value?.ToString() ?? "";
            _parent?.ValidateChildName(this, false);
        }
    }

    public ProcessModeEnum ProcessMode { get; set; } = ProcessModeEnum.Inherit;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Called right before _EnterTree.</summary>
    internal virtual void InternalEnterTree() { }
    /// <summary>Called right after _ExitTree.</summary>
    internal virtual void InternalExitTree() { }
    /// <summary>Every process frame, before _Process.</summary>
    internal virtual void InternalProcess(double delta) { }
    /// <summary>Every physics frame, before _PhysicsProcess.</summary>
    internal virtual void InternalPhysicsProcess(double delta) { }
    /// <summary>Called on the copy made by Duplicate (after its children are copied), so parts can unshare their state.</summary>
    internal virtual void InternalDuplicated() { }

    // ---- tree structure ------------------------------------------------------------------

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node == this || node.IsFreed) { GD.PushError("AddChild: invalid child"); return; }
        if (node._parent != null)
        {
            GD.PushError($"AddChild: '{node.Name}' already has a parent '{node._parent.Name}'");
            return;
        }
        node._internal = @internal;
        node._parent = this;
        int at = _children.Count;
        if (@internal == InternalMode.Front)
        {
            at = 0;
            while (at < _children.Count && _children[at]._internal == InternalMode.Front) at++;
        }
        else if (@internal == InternalMode.Disabled)
        {
            while (at > 0 && _children[at - 1]._internal == InternalMode.Back) at--;
        }
        _children.Insert(at, node);
        ValidateChildName(node, forceReadableName);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyDone || _parent == null) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError("RemoveChild: not a child of this node"); return; }
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>Makes a child's name unique among its siblings: "Name2", "Name3"... when readable,
    /// otherwise "@Name@N" (an unnamed node takes its class name).</summary>
    private void ValidateChildName(Node child, bool readable)
    {
        bool Taken(string n)
        {
            foreach (var c in _children) if (c != child && c._name == n) return true;
            return false;
        }
        string stem = child._name.Length > 0 ? child._name : child.GetClass();
        if (child._name.Length > 0 && !Taken(stem) || readable && !Taken(stem)) { child._name = stem; return; }
        if (readable)
        {
            int i = stem.Length;
            while (i > 0 && char.IsDigit(stem[i - 1])) i--;
            int n = i < stem.Length ? int.Parse(stem[i..]) : 1;
            do n++; while (Taken(stem[..i] + n));
            child._name = stem[..i] + n;
            return;
        }
        do child._name = $"@{stem}@{++_serial}"; while (Taken(child._name));
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        if (_tree != null) return;
        _tree = tree;
        EngineLoop.Guard(InternalEnterTree);
        EngineLoop.Guard(_EnterTree);
        foreach (var c in _children.ToArray())
            if (c._parent == this) c.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        EngineLoop.Guard(_Ready);
    }

    private void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree != null) _children[i].PropagateExitTree();
        EngineLoop.Guard(_ExitTree);
        EngineLoop.Guard(InternalExitTree);
        _tree = null;
    }

    /// <summary>Puts this node in the tree as its root (used by SceneTree for Root).</summary>
    internal void EnterAsRoot(SceneTree tree)
    {
        PropagateEnterTree(tree);
        PropagateReady();
    }

    public Array<Node> GetChildren(bool includeInternal = false)
    {
        var list = new Array<Node>();
        foreach (var c in _children)
            if (includeInternal || c._internal == InternalMode.Disabled) list.Add(c);
        return list;
    }

    public int GetChildCount(bool includeInternal = false)
    {
        if (includeInternal) return _children.Count;
        int n = 0;
        foreach (var c in _children) if (c._internal == InternalMode.Disabled) n++;
        return n;
    }

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = includeInternal ? _children : _children.FindAll(c => c._internal == InternalMode.Disabled);
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count) { GD.PushError($"GetChild: index {idx} out of range"); return null!; }
        return list[idx];
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    /// <summary>The live child list (tree order), for the engine's own walks.</summary>
    internal List<Node> ChildList => _children;

    public Node GetParent() => _parent!;

    public T GetParent<T>() where T : class => (T)(object)_parent!;

    public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

    public Node GetNodeOrNull(NodePath path)
    {
        string p = path?.ToString() ?? "";
        int colon = p.IndexOf(':');
        if (colon >= 0) p = p[..colon];
        if (p.Length == 0) return null!;
        Node? cur = this;
        if (p.StartsWith('/'))
        {
            cur = _tree?.Root;
            if (cur == null) { cur = this; while (cur._parent != null) cur = cur._parent; }
            var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0] != cur._name) return null!;
            p = string.Join('/', parts, 1, parts.Length - 1);
        }
        // Each path part is matched literally against child names, so "%Name" scene-unique lookups
        // don't resolve here as they do in Godot.
        foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (cur == null) return null!;
            if (part == ".") continue;
            if (part == "..") { cur = cur._parent; continue; }
            Node? next = null;
            foreach (var c in cur._children) if (c._name == part) { next = c; break; }
            cur = next;
        }
        return cur!;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    public bool IsInsideTree() => _tree != null;

    public SceneTree GetTree() => _tree!;

    public Viewport GetViewport()
    {
        for (Node? n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    /// <summary>True when this node processes: its own mode or the nearest non-Inherit ancestor's is not Disabled.</summary>
    internal bool CanProcess()
    {
        // There is no pause state, so Pausable always processes and WhenPaused never does, unlike
        // Godot, where this depends on whether the tree is paused.
        for (Node? n = this; n != null; n = n._parent)
            if (n.ProcessMode != ProcessModeEnum.Inherit) return n.ProcessMode is not (ProcessModeEnum.Disabled or ProcessModeEnum.WhenPaused);
        return true;
    }

    /// <summary>
    /// Gives the configured fixed frame step, unlike Godot, which returns the delta of the last
    /// process frame.
    /// </summary>
    public double GetProcessDeltaTime() => EngineLoop.FrameStep;

    // ---- lifetime ------------------------------------------------------------------------

    public void QueueFree()
    {
        if (IsFreed || _queuedFree) return;
        _queuedFree = true;
        EngineLoop.QueueForFree(this);
    }

    internal override void InternalFree()
    {
        _parent?.RemoveChild(this);
        FreeSubtree();
    }

    private void FreeSubtree()
    {
        foreach (var c in _children.ToArray()) { c._parent = null; c.FreeSubtree(); }
        _children.Clear();
        System.Threading.Interlocked.Decrement(ref LiveCount);
        MarkFreed();
    }

    /// <summary>
    /// The flags are ignored. The copy is a memberwise clone with no constructor call, so
    /// reference-type fields stay shared unless InternalDuplicated unshares them. Godot builds a
    /// fresh instance and copies properties, signals, groups and scripts by flag.
    /// </summary>
    public Node Duplicate(int flags = 15)
    {
        var copy = (Node)CloneObject();
        System.Threading.Interlocked.Increment(ref LiveCount);
        copy._parent = null;
        copy._tree = null;
        copy._readyDone = false;
        copy._queuedFree = false;
        copy._children = new List<Node>(_children.Count);
        foreach (var c in _children)
        {
            var cc = c.Duplicate(flags);
            cc._parent = copy;
            cc._internal = c._internal;
            copy._children.Add(cc);
        }
        copy.InternalDuplicated();
        return copy;
    }

    /// <summary>
    /// Outside the tree the tween falls back to the installed tree, unlike Godot, which reports an
    /// error when a Tween is created on a node that is not inside the scene tree.
    /// </summary>
    public Tween CreateTween()
    {
        var tween = new Tween(this);
        (_tree ?? EngineLoop.Tree)?.RegisterTween(tween);
        return tween;
    }

    public override string ToString() => $"{_name}:{base.ToString()}";
}
