// Stand-in for Godot's engine API (stubs/GodotSharp): SceneTree, SceneTreeTimer, the main loop's frame order and its SynchronizationContext.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Godot;

public partial class SceneTree : GodotObject
{
    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    private readonly List<Tween> _tweens = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private Func<Node>? _pendingScene;
    private Func<Node>? _currentFactory;

    public Window Root { get; }

    /// <summary>The scene added by the host or the last scene change.</summary>
    internal Node? CurrentScene { get; private set; }

    /// <summary>Turns a scene path (res://scenes/X.tscn) into a factory for its root node; set by the host.</summary>
    internal Func<string, Func<Node>?>? SceneResolver { get; set; }

    /// <summary>Set by Quit: the host stops after the frame and exits with QuitCode.</summary>
    internal bool QuitRequested { get; private set; }
    internal int QuitCode { get; private set; }

    internal SceneTree(Vector2I windowSize)
    {
        EngineLoop.Install(this);
        Root = new Window { Name = "root" };
        Root.Size = windowSize;
        Root.EnterAsRoot(this);
    }

    /// <summary>Adds the first scene (or another root-level node) and makes it current.</summary>
    internal void SetCurrentScene(Func<Node> factory)
    {
        _currentFactory = factory;
        CurrentScene = factory();
        Root.AddChild(CurrentScene);
    }

    /// <summary>
    /// The path goes to the host's resolver instead of loading a PackedScene. The change waits for
    /// ApplySceneChange at the end of the frame.
    /// </summary>
    public Error ChangeSceneToFile(string path)
    {
        var factory = SceneResolver?.Invoke(path);
        if (factory == null) { GD.PushError($"ChangeSceneToFile: can't open '{path}'"); return Error.CantOpen; }
        _pendingScene = factory;
        return Error.Ok;
    }

    public Error ReloadCurrentScene()
    {
        if (_currentFactory == null) return Error.Unconfigured;
        _pendingScene = _currentFactory;
        return Error.Ok;
    }

    public void Quit(int exitCode = 0)
    {
        if (QuitRequested) return;
        QuitRequested = true;
        QuitCode = exitCode;
    }

    /// <summary>
    /// processAlways and ignoreTimeScale are not stored, and the timer counts the fixed step of
    /// each process or physics frame, unlike Godot, which honors both flags.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer(timeSec, processInPhysics);
        _timers.Add(t);
        return t;
    }

    internal void RegisterTween(Tween tween)
    {
        if (!_tweens.Contains(tween)) _tweens.Add(tween);
    }

    /// <summary>Sends an input event to _UnhandledInput of every node in the tree, deepest/last first.</summary>
    internal void PushInput(InputEvent e)
    {
        // Every node gets the event through _UnhandledInput only, with no stop once it is handled.
        // Godot first goes through _Input, the GUI and the shortcut callbacks, and stops when a
        // node marks the event handled.
        var nodes = Walk(false);
        for (int i = nodes.Count - 1; i >= 0; i--)
        {
            var n = nodes[i];
            if (IsInstanceValid(n) && n.IsInsideTree()) EngineLoop.Guard(() => n._UnhandledInput(e));
        }
    }

    /// <summary>The nodes of the tree in tree order (pre-order), optionally only those that process.</summary>
    private List<Node> Walk(bool processingOnly)
    {
        var list = new List<Node>();
        void Visit(Node n, bool parentProcesses)
        {
            bool p = n.ProcessMode switch
            {
                Node.ProcessModeEnum.Inherit => parentProcesses,
                Node.ProcessModeEnum.Disabled or Node.ProcessModeEnum.WhenPaused => false,
                _ => true,
            };
            if (p || !processingOnly) list.Add(n);
            foreach (var c in n.ChildList) Visit(c, p);
        }
        Visit(Root, true);
        return list;
    }

    internal void PhysicsStep(double delta)
    {
        TickTimers(delta, true);
        foreach (var n in Walk(true))
        {
            try
            {
                if (n.IsInsideTree()) n.InternalPhysicsProcess(delta);
                if (n.IsInsideTree()) n._PhysicsProcess(delta);
            }
            catch (Exception e) { EngineLoop.PrintException(e); }
        }
    }

    internal void ProcessStep(double delta)
    {
        TickTimers(delta, false);
        foreach (var n in Walk(true))
        {
            try
            {
                if (n.IsInsideTree()) n.InternalProcess(delta);
                if (n.IsInsideTree()) n._Process(delta);
            }
            catch (Exception e) { EngineLoop.PrintException(e); }
        }
        foreach (var t in _tweens.ToArray())
        {
            bool alive = false;
            EngineLoop.Guard(() => alive = t.Step(delta));
            if (!alive) _tweens.Remove(t);
        }
    }

    private void TickTimers(double delta, bool physics)
    {
        foreach (var t in _timers.ToArray())
        {
            if (t.InPhysics != physics) continue;
            t.TimeLeft -= delta;
            if (t.TimeLeft > 1e-9) continue;
            _timers.Remove(t);
            t.Fire();
        }
    }

    /// <summary>Applies a pending scene change: frees the current scene and adds the new one.</summary>
    internal void ApplySceneChange()
    {
        var factory = _pendingScene;
        if (factory == null) return;
        _pendingScene = null;
        if (CurrentScene != null && IsInstanceValid(CurrentScene)) CurrentScene.Free();
        CurrentScene = null;
        EngineLoop.Guard(() => SetCurrentScene(factory));
    }

    internal int NodeCountInTree() => Walk(false).Count;
}

public partial class SceneTreeTimer : RefCounted
{
    public class SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    internal double TimeLeft;
    internal readonly bool InPhysics;

    internal SceneTreeTimer(double time, bool inPhysics)
    {
        TimeLeft = time;
        InPhysics = inPhysics;
    }

    public event Action Timeout;

    internal void Fire()
    {
        var h = Timeout;
        if (h != null) EngineLoop.Guard(h);
        EmitSignalInternal(SignalName.Timeout);
    }
}

/// <summary>The engine's main loop: frame order, posted continuations, deferred calls, frees.</summary>
internal static class EngineLoop
{
    private static readonly object Gate = new();
    private static readonly Queue<SendOrPostCallbackItem> _posted = new();
    private static readonly Queue<Action> Deferred = new();
    private static readonly List<Node> FreeQueue = new();
    private static double _physicsDebt;

    internal static SceneTree? Tree { get; private set; }
    internal static int FramesPerSecond { get; set; } = 60;
    internal static double FrameStep => 1.0 / FramesPerSecond;
    internal const double PhysicsStep = 1.0 / 60.0;
    /// <summary>Simulated seconds since start; advanced by one fixed step per frame.</summary>
    internal static double Elapsed { get; private set; }
    internal static long FrameCount { get; private set; }
    internal static int MainThreadId { get; private set; } = -1;

    private readonly record struct SendOrPostCallbackItem(SendOrPostCallback Callback, object? State);

    internal static void Install(SceneTree tree)
    {
        Tree = tree;
        MainThreadId = System.Environment.CurrentManagedThreadId;
        SynchronizationContext.SetSynchronizationContext(new MainLoopSynchronizationContext());
    }

    /// <summary>Runs an engine callback; an exception is printed to stderr (as Godot does) and the loop goes on.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { PrintException(e); }
    }

    internal static void PrintException(Exception e)
    {
        if (e is System.Reflection.TargetInvocationException { InnerException: { } inner }) e = inner;
        Console.Error.WriteLine($"ERROR: {e.GetType().FullName}: {e.Message}");
        Console.Error.WriteLine(e.StackTrace);
    }

    internal static void Post(SendOrPostCallback callback, object? state)
    {
        lock (Gate) _posted.Enqueue(new(callback, state));
    }

    internal static void Post(Action action) => Post(static s => ((Action)s!)(), action);

    internal static void Defer(Action action)
    {
        lock (Gate) Deferred.Enqueue(action);
    }

    internal static void QueueForFree(Node node)
    {
        lock (Gate) FreeQueue.Add(node);
    }

    /// <summary>Runs one frame in the engine's order.</summary>
    internal static void Iteration()
    {
        var tree = Tree!;
        double delta = FrameStep;
        Elapsed += delta;
        FrameCount++;
        _physicsDebt += delta;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Input.InPhysicsFrame = true;
        try
        {
            for (int i = 0; _physicsDebt >= PhysicsStep * 0.999 && i < 8; i++)
            {
                _physicsDebt -= PhysicsStep;
                tree.PhysicsStep(PhysicsStep);
            }
        }
        finally { Input.InPhysicsFrame = false; }
        if (_physicsDebt > PhysicsStep) _physicsDebt = 0;
        Performance.PhysicsTime = clock.Elapsed.TotalSeconds;
        clock.Restart();
        tree.ProcessStep(delta);
        Performance.ProcessTime = clock.Elapsed.TotalSeconds;
        // process_frame is emitted here after every node's _Process and the tween steps, whereas
        // Godot emits it before processing the nodes.
        tree.EmitSignalInternal(SceneTree.SignalName.ProcessFrame);
        RunPosted();
        RunDeferred();
        tree.ApplySceneChange();
        FlushFrees();
        RenderingServer.Singleton.EmitSignalInternal(RenderingServer.SignalName.FramePostDraw);
        Guard(Input.InternalEndFrame);
    }

    /// <summary>Runs the continuations posted so far (and those they post), up to a cap per frame.</summary>
    internal static void RunPosted()
    {
        for (int n = 0; n < 100000; n++)
        {
            SendOrPostCallbackItem item;
            lock (Gate)
            {
                if (_posted.Count == 0) return;
                item = _posted.Dequeue();
            }
            Guard(() => item.Callback(item.State));
        }
    }

    private static void RunDeferred()
    {
        for (int n = 0; n < 100000; n++)
        {
            Action a;
            lock (Gate)
            {
                if (Deferred.Count == 0) return;
                a = Deferred.Dequeue();
            }
            Guard(a);
        }
    }

    private static void FlushFrees()
    {
        Node[] nodes;
        lock (Gate)
        {
            nodes = FreeQueue.ToArray();
            FreeQueue.Clear();
        }
        foreach (var n in nodes)
            if (!n.IsFreed) Guard(n.Free);
    }
}

/// <summary>Installed on the main thread: Post queues the callback onto the main loop (await continuations, async void).</summary>
internal sealed class MainLoopSynchronizationContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => EngineLoop.Post(d, state);

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (System.Environment.CurrentManagedThreadId == EngineLoop.MainThreadId) { d(state); return; }
        using var done = new ManualResetEventSlim();
        EngineLoop.Post(s => { try { d(s); } finally { done.Set(); } }, state);
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;
}
