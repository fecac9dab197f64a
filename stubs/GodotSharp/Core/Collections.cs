// Stand-in for Godot's engine API (stubs/GodotSharp): Godot.Collections Array, Array<T> and Dictionary (lists and maps of Variants).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>
/// Array and Array&lt;T&gt; are plain wrappers around a List. Array&lt;T&gt; converts to and from
/// Array by boxing and unboxing each item through Variant. Dictionary keeps a key list beside a
/// hash map so that enumeration, Keys and Values follow insertion order. A deep Duplicate recurses
/// through nested arrays and dictionaries and clones CLR arrays.
/// </summary>
public sealed class Array : IList<Variant>
{
    private readonly List<Variant> _items;

    public Array() => _items = new();
    internal Array(IEnumerable<Variant> items) => _items = new(items);

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    /// <summary>A copy; deep also copies nested arrays, dictionaries and packed arrays.</summary>
    public Array Duplicate(bool deep = false)
    {
        var copy = new Array();
        foreach (var v in _items) copy._items.Add(deep ? DeepCopy(v) : v);
        return copy;
    }

    internal static Variant DeepCopy(Variant v) => v.Obj switch
    {
        Array a => a.Duplicate(true),
        Dictionary d => d.Duplicate(true),
        System.Array p => Variant.From(p.Clone()),
        _ => v,
    };

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A typed array (a list of T here; converts to and from the untyped Array through Variant).</summary>
public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items;

    public Array() => _items = new();
    internal Array(IEnumerable<T> items) => _items = new(items);
    /// <summary>
    /// Internal here, whereas Godot's Array&lt;T&gt; offers this conversion from an untyped Array
    /// as a public constructor.
    /// </summary>
    internal Array(Array from)
    {
        _items = new(from.Count);
        foreach (var v in from) _items.Add(v.As<T>());
    }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static explicit operator Array(Array<T> from)
    {
        var a = new Array();
        foreach (var item in from._items) a.Add(Variant.From(item));
        return a;
    }
}

/// <summary>An insertion-ordered map of Variant keys to Variant values.</summary>
public sealed class Dictionary : IDictionary<Variant, Variant>
{
    private readonly List<Variant> _order = new();
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();

    public Dictionary() { }

    public Variant this[Variant key]
    {
        get => _map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key.ToString());
        set
        {
            if (!_map.ContainsKey(key)) _order.Add(key);
            _map[key] = value;
        }
    }

    public int Count => _map.Count;
    public bool IsReadOnly => false;
    public ICollection<Variant> Keys => _order.ToArray();
    public ICollection<Variant> Values => _order.ConvertAll(k => _map[k]);

    /// <summary>
    /// Internal here, whereas Godot's Dictionary exposes Duplicate publicly.
    /// </summary>
    internal Dictionary Duplicate(bool deep = false)
    {
        var copy = new Dictionary();
        foreach (var k in _order) copy[k] = deep ? Array.DeepCopy(_map[k]) : _map[k];
        return copy;
    }

    public void Add(Variant key, Variant value)
    {
        if (_map.ContainsKey(key)) throw new ArgumentException("An element with the same key already exists.");
        this[key] = value;
    }

    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public bool Remove(Variant key) => _map.Remove(key) && _order.Remove(key);
    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);
    public void Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    public void Clear() { _map.Clear(); _order.Clear(); }
    public bool Contains(KeyValuePair<Variant, Variant> item) => _map.TryGetValue(item.Key, out var v) && v.Equals(item.Value);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex)
    {
        foreach (var kv in this) array[arrayIndex++] = kv;
    }
    public bool Remove(KeyValuePair<Variant, Variant> item) => Contains(item) && Remove(item.Key);

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        foreach (var k in _order.ToArray()) yield return new(k, _map[k]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
