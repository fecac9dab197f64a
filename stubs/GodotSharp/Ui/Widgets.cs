// Stand-in for Godot's engine API (stubs/GodotSharp): Label, RichTextLabel, buttons, LineEdit, ItemList, ColorRect, TextureRect.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Label : Control
{
    /// <summary>
    /// The id argument is ignored in this stub, unlike Godot, which stores it as the item's id;
    /// Selected here is only the item's position in the list.
    /// </summary>
    public Label() { MouseFilter = MouseFilterEnum.Ignore; }

    private string _text = "";
    private TextServer.AutowrapMode _wrap = TextServer.AutowrapMode.Off;

    public string Text { get => _text; set { if (_text == value) return; _text = value; InvalidateLayoutInternal(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
    public TextServer.AutowrapMode AutowrapMode { get => _wrap; set { _wrap = value; InvalidateLayoutInternal(); } }

    internal override Vector2 MinimumSizeInternal() =>
        TextSizeInternal(Text, AutowrapMode != TextServer.AutowrapMode.Off, LastWidthInternal) + StyleMarginsInternal("normal");
}

/// <summary>Keeps the text added to it (BBCode is not parsed; nothing is drawn).</summary>
public partial class RichTextLabel : Control
{
    internal string Text { get; set; } = "";
    public bool BbcodeEnabled { get; set; }
    public bool ScrollFollowing { get; set; }

    public void AddText(string text) => Text += text;
}

/// <summary>Base of buttons: InternalClick is what a click does (the host's `click`).</summary>
public partial class BaseButton : Control
{
    public BaseButton() { FocusMode = FocusModeEnum.All; }

    public event Action Pressed;
    public bool ButtonPressed { get; set; }
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    internal void InternalClick()
    {
        if (Disabled) return;
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        Pressed?.Invoke();
    }
}

public partial class Button : BaseButton
{
    private string _text = "";
    public string Text { get => _text; set { if (_text == value) return; _text = value; InvalidateLayoutInternal(); } }

    internal override Vector2 MinimumSizeInternal()
    {
        var pad = ThemeStyleboxInternal("normal") == null ? new Vector2(16, 8) : StyleMarginsInternal("normal");
        return TextSizeInternal(Text, false, 0) + pad;
    }
}

public partial class TextureButton : BaseButton
{
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    private Texture2D _texture;
    private bool _ignoreSize;
    public Texture2D TextureNormal { get => _texture; set { _texture = value; InvalidateLayoutInternal(); } }
    public bool IgnoreTextureSize { get => _ignoreSize; set { _ignoreSize = value; InvalidateLayoutInternal(); } }
    public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Keep;

    internal override Vector2 MinimumSizeInternal() =>
        IgnoreTextureSize || TextureNormal == null ? Vector2.Zero : new Vector2(TextureNormal.GetWidth(), TextureNormal.GetHeight());
}

/// <summary>A drop-down: items stored, Selected picks one (the first item added is selected).</summary>
public partial class OptionButton : Button
{
    private readonly List<string> _items = new();
    private int _selected = -1;

    public int Selected
    {
        get => _selected;
        set { _selected = value >= 0 && value < _items.Count ? value : -1; Text = _selected >= 0 ? _items[_selected] : ""; }
    }

    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (_selected < 0) Selected = 0;
    }

    internal IReadOnlyList<string> ItemsInternal => _items;
}

public partial class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);

    public LineEdit() { FocusMode = FocusModeEnum.All; }

    private string _text = "";
    public string Text { get => _text; set => _text = MaxLength > 0 && value.Length > MaxLength ? value[..MaxLength] : value; }
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }

    public event TextSubmittedEventHandler TextSubmitted;

    /// <summary>What typing the text and pressing Enter does: sets Text and raises TextSubmitted.</summary>
    internal void InternalSubmit(string text)
    {
        Text = text;
        TextSubmitted?.Invoke(Text);
    }

    internal override Vector2 MinimumSizeInternal() =>
        new Vector2(ThemeFontSizeInternal() * 4, TextSizeInternal("", false, 0).Y) + (ThemeStyleboxInternal("normal") == null ? new Vector2(8, 8) : StyleMarginsInternal("normal"));
}

public partial class ItemList : Control
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<(string Text, bool Selectable)> _items = new();
    private readonly SortedSet<int> _selected = new();

    public ItemList() { FocusMode = FocusModeEnum.All; }

    public event ItemSelectedEventHandler ItemSelected;

    /// <summary>
    /// The icon argument is dropped in this stub, unlike Godot, where the item keeps it as its
    /// icon.
    /// </summary>
    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add((text, selectable));
        return _items.Count - 1;
    }

    public void Clear()
    {
        _items.Clear();
        _selected.Clear();
    }

    /// <summary>Selects an item without raising ItemSelected (as in Godot).</summary>
    public void Select(int idx, bool single = true)
    {
        // An index out of range is ignored silently in this stub, whereas Godot reports an error
        // for it.
        if (idx < 0 || idx >= _items.Count) return;
        if (single) _selected.Clear();
        _selected.Add(idx);
    }

    public int[] GetSelectedItems() => _selected.ToArray();

    /// <summary>What clicking an item does: selects the first selectable item with that text (exact, then ignoring case, then as the item's last words) and raises ItemSelected (select: false only finds it).</summary>
    internal bool InternalSelectText(string text, bool select = true)
    {
        var idx = _items.FindIndex(i => i.Selectable && i.Text == text);
        if (idx < 0) idx = _items.FindIndex(i => i.Selectable && string.Equals(i.Text.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Then an item whose text ends with it, so "Pig" picks "✓ Pig".
        if (idx < 0 && text.Trim().Length > 0) idx = _items.FindIndex(i => i.Selectable && i.Text.EndsWith(" " + text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (idx < 0 || !select) return idx >= 0;
        Select(idx);
        ItemSelected?.Invoke(idx);
        return true;
    }

    internal IEnumerable<string> ItemTextsInternal => _items.Select(i => i.Text);
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new Color(1, 1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    private Texture2D _texture;
    private ExpandModeEnum _expand = ExpandModeEnum.KeepSize;
    public Texture2D Texture { get => _texture; set { _texture = value; InvalidateLayoutInternal(); } }
    public bool FlipH { get; set; }
    public ExpandModeEnum ExpandMode { get => _expand; set { _expand = value; InvalidateLayoutInternal(); } }
    public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;

    internal override Vector2 MinimumSizeInternal() =>
        ExpandMode != ExpandModeEnum.KeepSize || Texture == null ? Vector2.Zero : new Vector2(Texture.GetWidth(), Texture.GetHeight());
}
