/*
 * Keeps generated bytes in a per-user cache folder, each file named by a hash of a descriptor plus
 * an extension; callers derive a key with Key, probe with TryGet and on a miss write with Put.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Godot;

namespace RaltaFen.Ai;

/// <summary>Content-addressed asset cache under user://ai_cache/.</summary>
public static class AiCache
{
    public static string Root
    {
        get
        {
            var path = ProjectSettings.GlobalizePath("user://ai_cache");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string Key(string descriptor)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(descriptor));
        // SHA-1 gives 40 hex digits; only the first 16 are kept, lowercased.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    public static string PathFor(string key, string ext)
        => Path.Combine(Root, key + "." + ext.TrimStart('.'));

    public static bool TryGet(string key, string ext, out string path)
    {
        path = PathFor(key, ext);
        // A zero-length file counts as a miss.
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }

    public static string Put(string key, string ext, byte[] bytes)
    {
        var path = PathFor(key, ext);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
