// Stand-in for Godot's engine API (stubs/GodotSharp): RefCounted, Resource, ResourceLoader, PackedScene, FileAccess, DirAccess.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
    /// <summary>The path this resource was loaded from ("" when made in code).</summary>
    internal string ResourcePathInternal { get; set; } = "";

    /// <summary>A memberwise copy; types holding mutable buffers copy them in <see cref="CopyBuffers"/>.</summary>
    public Resource Duplicate(bool subresources = false)
    {
        // The subresources argument is ignored. Nested resources stay shared with the source, as
        // in Godot only for subresources=false, and only the arrays handled in CopyBuffers are
        // split.
        var copy = (Resource)CloneObject();
        copy.ResourcePathInternal = "";
        copy.CopyBuffers();
        return copy;
    }

    /// <summary>Called on a fresh duplicate so it stops sharing mutable arrays with its source.</summary>
    internal virtual void CopyBuffers() { }
}

public sealed class PackedScene : Resource
{
    private readonly Func<Node> _factory;

    internal PackedScene(Func<Node> factory) => _factory = factory;

    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => _factory();
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>res://, user:// or absolute path -> the file system path.</summary>
    internal static string Fs(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal) || path.StartsWith("user://", StringComparison.Ordinal)
            ? ProjectSettings.GlobalizePath(path) : path;

    public static bool Exists(string path, string typeHint = "") =>
        !string.IsNullOrEmpty(path) && File.Exists(Fs(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        if (string.IsNullOrEmpty(path)) return null!;
        lock (Cache) return LoadLocked<T>(path, cacheMode);
    }

    // Background model loads call in from worker threads; one load at a time keeps the cache whole.
    private static T LoadLocked<T>(string path, CacheMode cacheMode) where T : class
    {
        var fs = Fs(path);
        var key = Path.GetFullPath(fs);
        bool reuse = cacheMode == CacheMode.Reuse;
        if (reuse && Cache.TryGetValue(key, out var hit) && hit is T cached) return cached;
        if (!File.Exists(fs)) return null!;
        Resource? res;
        try { res = LoadFile(fs, path); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PrintErr($"ResourceLoader: failed to load {path}: {e.Message}");
            return null!;
        }
        if (res == null) return null!;
        res.ResourcePathInternal = path;
        if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep) Cache[key] = res;
        return (res as T)!;
    }

    private static Resource? LoadFile(string fs, string path)
    {
        switch (Path.GetExtension(fs).ToLowerInvariant())
        {
            case ".gdshader":
                return new Shader { Code = File.ReadAllText(fs) };
            case ".png": case ".jpg": case ".jpeg": case ".webp":
                var img = Image.LoadFromFile(fs);
                return img == null || img.IsEmpty() ? null : ImageTexture.CreateFromImage(img);
            case ".mp3":
                return new AudioStreamMP3 { Data = File.ReadAllBytes(fs) };
            case ".ogv":
                return new VideoStreamTheora { File = path };
            case ".ttf": case ".otf":
                return new FontFile { FilePath = fs };
            case ".glb": case ".gltf":
                // The file is read and parsed anew on each Instantiate call, so a broken file
                // shows up then, not at Load.
                return new PackedScene(() =>
                {
                    var doc = new GltfDocument();
                    var st = new GltfState();
                    doc.AppendFromFile(fs, st);
                    return doc.GenerateScene(st);
                });
            default:
                // Other extensions, .tscn and .tres among them, give null with no message, while
                // Godot's loader reports that no loader was found.
                return null;
        }
    }
}

public class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ResourceLoader.Fs(path));

    /// <summary>The file's text ("" when it can't be read).</summary>
    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ResourceLoader.Fs(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }
}

public class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ResourceLoader.Fs(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return Error.CantCreate; }
    }
}
