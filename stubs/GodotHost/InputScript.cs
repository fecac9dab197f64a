// Stand-in for the `godot` executable (stubs/GodotHost): --input FILE, what a person would do in the window, played at simulated times.
using System.Globalization;
using Godot;

namespace GodotHost;

/// <summary>Lines of `&lt;seconds&gt; press|release &lt;action&gt;`, `&lt;seconds&gt; click &lt;button text&gt;`,
/// `&lt;seconds&gt; select &lt;list item text&gt;` or `&lt;seconds&gt; type &lt;text&gt;` ('#' starts a comment).
/// A click or select whose target isn't shown (or enabled) yet waits for it, as a person does.</summary>
internal sealed class InputScript
{
    private readonly List<(double Time, string Verb, string Arg, int Line)> _steps;
    private int _next;
    private DateTime? _waitingSince;

    /// <summary>Real seconds a click or select waits for its button or item to show up or be enabled.</summary>
    private const double WaitSeconds = 30;

    /// <summary>Until the last step the frames keep real time, as in a window a person uses, so what
    /// the window waits on (network, files) gets the seconds the script gives it.</summary>
    internal bool RealTime => _next < _steps.Count;

    private InputScript(List<(double, string, string, int)> steps) => _steps = steps;

    internal static InputScript? Load(string file)
    {
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"GodotHost: can't read --input {file}: {e.Message}");
            return null;
        }
        var steps = new List<(double, string, string, int)>();
        for (int n = 0; n < lines.Length; n++)
        {
            var line = lines[n].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
                || parts[1] is not ("press" or "release" or "click" or "select" or "type"))
            {
                Console.Error.WriteLine($"GodotHost: {file}:{n + 1}: can't read '{line}'");
                return null;
            }
            steps.Add((t, parts[1], parts[2], n + 1));
        }
        // Stable: lines with the same time keep their order.
        return new InputScript(steps.Select((s, i) => (s, i)).OrderBy(p => p.s.Item1).ThenBy(p => p.i).Select(p => p.s).ToList());
    }

    /// <summary>Plays every step whose time has come (simulated seconds since start).</summary>
    internal void Play(SceneTree tree, double now)
    {
        while (_next < _steps.Count && _steps[_next].Time <= now + 1e-9)
        {
            var step = _steps[_next];
            // A person waits for what they mean to click to show up (e.g. a network result).
            if (!Ready(tree, step.Verb, step.Arg) && (DateTime.UtcNow - (_waitingSince ??= DateTime.UtcNow)).TotalSeconds < WaitSeconds)
                return;
            _waitingSince = null;
            _next++;
            try { Do(tree, step.Verb, step.Arg, step.Line); }
            catch (Exception e) { EngineLoop.PrintException(e); }
        }
    }

    private static void Do(SceneTree tree, string verb, string arg, int line)
    {
        switch (verb)
        {
            case "press":
                Input.ActionPress(arg);
                tree.PushInput(new InputEventAction(arg, true));
                break;
            case "release":
                Input.ActionRelease(arg);
                tree.PushInput(new InputEventAction(arg, false));
                break;
            case "click":
                var target = ClickTarget(tree, arg);
                if (target == null) Console.Error.WriteLine($"[input] line {line}: no visible button '{arg}' to click");
                else if (target is BaseButton { Disabled: true }) Console.Error.WriteLine($"[input] line {line}: button '{arg}' is disabled");
                else if (target is BaseButton button) button.InternalClick();
                else target.GrabFocus();
                break;
            case "select":
                if (!Visible<ItemList>(tree).Any(list => list.InternalSelectText(arg)))
                    Console.Error.WriteLine($"[input] line {line}: no visible list item '{arg}' to select");
                break;
            case "type":
                var edit = Control.Focused as LineEdit is { } f && IsInstanceValidVisible(f) ? f : Visible<LineEdit>(tree).FirstOrDefault();
                if (edit == null) Console.Error.WriteLine($"[input] line {line}: no visible text field to type '{arg}' into");
                else edit.InternalSubmit(arg);
                break;
        }
    }

    private static bool Ready(SceneTree tree, string verb, string arg) => verb switch
    {
        "click" => ClickTarget(tree, arg) is { } c && c is not BaseButton { Disabled: true },
        "select" => Visible<ItemList>(tree).Any(list => list.InternalSelectText(arg, select: false)),
        _ => true,
    };

    /// <summary>A button by its text or tooltip; else a text field by its placeholder or text (a click
    /// focuses it); else an image button by the caption label next to it; else a label's text
    /// (nothing happens, but the step waits until the window shows that text).</summary>
    private static Control? ClickTarget(SceneTree tree, string arg) =>
        Visible<BaseButton>(tree).FirstOrDefault(b => b is Button bt && bt.Text == arg || b.TooltipText == arg)
        ?? (Control?)Visible<LineEdit>(tree).FirstOrDefault(e => e.PlaceholderText == arg || e.Text == arg)
        ?? Visible<Label>(tree).Where(l => l.Text == arg)
            .Select(l => (Control?)Visible<BaseButton>(l.GetParent()).FirstOrDefault(b => b is not Button) ?? l).FirstOrDefault();

    private static bool IsInstanceValidVisible(CanvasItem c) => GodotObject.IsInstanceValid(c) && c.IsInsideTree() && c.IsVisibleInTreeInternal();

    /// <summary>The nodes of type T in the tree, in tree order, that are visible in the tree.</summary>
    private static IEnumerable<T> Visible<T>(SceneTree tree) where T : CanvasItem => Visible<T>(tree.Root);

    private static IEnumerable<T> Visible<T>(Node root) where T : CanvasItem
    {
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n is T t && IsInstanceValidVisible(t)) yield return t;
            var children = n.ChildList;
            for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }
}
