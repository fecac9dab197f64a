// Stand-in for the `godot` executable (stubs/GodotHost): --input FILE, what a person would do in the window, played at simulated times.
using System.Globalization;
using Godot;

namespace GodotHost;

/// <summary>Lines of `&lt;seconds&gt; press|release &lt;action&gt;`, `&lt;seconds&gt; click &lt;button text&gt;`,
/// `&lt;seconds&gt; select &lt;list item text&gt;` or `&lt;seconds&gt; type &lt;text&gt;` ('#' starts a comment).</summary>
internal sealed class InputScript
{
    private readonly List<(double Time, string Verb, string Arg, int Line)> _steps;
    private int _next;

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
            var step = _steps[_next++];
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
                var button = Visible<BaseButton>(tree).FirstOrDefault(b => b is Button bt && bt.Text == arg || b.TooltipText == arg);
                if (button == null) Console.Error.WriteLine($"[input] line {line}: no visible button '{arg}' to click");
                else if (button.Disabled) Console.Error.WriteLine($"[input] line {line}: button '{arg}' is disabled");
                else button.InternalClick();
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

    private static bool IsInstanceValidVisible(CanvasItem c) => GodotObject.IsInstanceValid(c) && c.IsInsideTree() && c.IsVisibleInTreeInternal();

    /// <summary>The nodes of type T in the tree, in tree order, that are visible in the tree.</summary>
    private static IEnumerable<T> Visible<T>(SceneTree tree) where T : CanvasItem
    {
        var stack = new Stack<Node>();
        stack.Push(tree.Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n is T t && IsInstanceValidVisible(t)) yield return t;
            var children = n.ChildList;
            for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }
}
