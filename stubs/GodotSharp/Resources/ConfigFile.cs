// Stand-in for Godot's engine API (stubs/GodotSharp): ConfigFile (Godot's text format, and an own AES-GCM container for the *EncryptedPass variants).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Godot;

public class ConfigFile : RefCounted
{
    // Sections and their keys in insertion order (Godot keeps file order too).
    private readonly List<(string Name, List<(string Key, Variant Value)> Keys)> _sections = new();

    public ConfigFile() { }

    /// <summary>
    /// When the key is missing and no default is given, this returns Nil silently. Godot prints an
    /// error in that case.
    /// </summary>
    public Variant GetValue(string section, string key, Variant @default = default(Variant))
    {
        var keys = Find(section);
        if (keys != null)
            foreach (var (k, v) in keys)
                if (k == key) return v;
        return @default;
    }

    /// <summary>Sets the value; a Nil value erases the key (and its section once empty), as Godot does.</summary>
    public void SetValue(string section, string key, Variant value)
    {
        var keys = Find(section);
        int i = keys?.FindIndex(e => e.Key == key) ?? -1;
        if (value.VariantType == Variant.Type.Nil)
        {
            if (i < 0) return;
            keys!.RemoveAt(i);
            if (keys.Count == 0) _sections.RemoveAll(s => s.Name == section);
            return;
        }
        if (keys == null) _sections.Add((section, keys = new()));
        if (i >= 0) keys[i] = (key, value);
        else keys.Add((key, value));
    }

    // Seams for the host (project.godot's autoload order and settings).
    internal string[] GetSections() => _sections.Select(s => s.Name).ToArray();

    /// <summary>
    /// Godot exposes GetSections, GetSectionKeys and HasSectionKey as public methods. Here they are
    /// internal, so only this assembly can call them.
    /// </summary>
    internal string[] GetSectionKeys(string section) => Find(section)?.Select(e => e.Key).ToArray() ?? Array.Empty<string>();

    internal bool HasSectionKey(string section, string key) => Find(section)?.Exists(e => e.Key == key) ?? false;

    private List<(string Key, Variant Value)>? Find(string section)
    {
        foreach (var s in _sections)
            if (s.Name == section) return s.Keys;
        return null;
    }

    // ---------------------------------------------------------------- files

    public Error Load(string path)
    {
        string text;
        try { text = File.ReadAllText(ResourceLoader.Fs(path)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return Error.FileNotFound; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
        return Parse(text, path);
    }

    public Error Save(string path) => Write(path, Encoding.UTF8.GetBytes(ToText()));

    private static readonly byte[] Magic = "RFCFGAES"u8.ToArray();

    /// <summary>Own container: magic, 12-byte nonce, 16-byte tag, then AES-256-GCM ciphertext of the text form
    /// under SHA-256(password). A wrong password or altered file fails the tag check.</summary>
    public Error SaveEncryptedPass(string path, string password)
    {
        // Godot writes encrypted config files in its own encrypted-file format. Files written here
        // and files written by Godot can't be read by each other.
        var plain = Encoding.UTF8.GetBytes(ToText());
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")), 16))
            aes.Encrypt(nonce, plain, cipher, tag, Magic);
        return Write(path, Magic.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
    }

    public Error LoadEncryptedPass(string path, string password)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(ResourceLoader.Fs(path)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return Error.FileNotFound; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
        int head = Magic.Length + 12 + 16;
        if (bytes.Length < head || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return Error.FileUnrecognized;
        var plain = new byte[bytes.Length - head];
        try
        {
            using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")), 16);
            aes.Decrypt(bytes.AsSpan(Magic.Length, 12), bytes.AsSpan(head), bytes.AsSpan(Magic.Length + 12, 16), plain, Magic);
        }
        catch (CryptographicException) { return Error.FileCorrupt; }
        return Parse(Encoding.UTF8.GetString(plain), path);
    }

    private static Error Write(string path, byte[] bytes)
    {
        try
        {
            var fs = ResourceLoader.Fs(path);
            var dir = Path.GetDirectoryName(Path.GetFullPath(fs));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(fs, bytes);
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    // ---------------------------------------------------------------- text form

    private string ToText()
    {
        var sb = new StringBuilder();
        // Keys outside any section go first, before the first header.
        foreach (var (name, keys) in _sections.OrderBy(s => s.Name.Length == 0 ? 0 : 1))
        {
            if (sb.Length > 0) sb.Append('\n');
            if (name.Length > 0) sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (k, v) in keys)
            {
                sb.Append(k.All(c => char.IsLetterOrDigit(c) || c is '_' or '/' or '.' or '-') ? k : Quote(k));
                sb.Append('=');
                WriteValue(sb, v);
                sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Num(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string Num(float f) => float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : Num((double)f);

    private static string Real(double d)
    {
        var s = Num(d);
        return s.IndexOfAny(new[] { '.', 'e', 'E', 'n', 'i' }) >= 0 ? s : s + ".0";
    }

    private static void WriteValue(StringBuilder sb, Variant v)
    {
        switch (v.VariantType)
        {
            case Variant.Type.Nil: sb.Append("null"); break;
            case Variant.Type.Bool: sb.Append(v.AsBool() ? "true" : "false"); break;
            case Variant.Type.Int: sb.Append(v.AsInt64().ToString(CultureInfo.InvariantCulture)); break;
            case Variant.Type.Float: sb.Append(Real(v.AsDouble())); break;
            case Variant.Type.Vector2:
                var v2 = v.AsVector2();
                sb.Append("Vector2(").Append(Num(v2.X)).Append(", ").Append(Num(v2.Y)).Append(')');
                break;
            case Variant.Type.Vector3:
                var v3 = v.AsVector3();
                sb.Append("Vector3(").Append(Num(v3.X)).Append(", ").Append(Num(v3.Y)).Append(", ").Append(Num(v3.Z)).Append(')');
                break;
            case Variant.Type.Color:
                var c = v.AsColor();
                sb.Append("Color(").Append(Num(c.R)).Append(", ").Append(Num(c.G)).Append(", ")
                  .Append(Num(c.B)).Append(", ").Append(Num(c.A)).Append(')');
                break;
            case Variant.Type.PackedStringArray:
                sb.Append("PackedStringArray(").Append(string.Join(", ", v.AsStringArray().Select(Quote))).Append(')');
                break;
            case Variant.Type.Array:
                sb.Append('[');
                bool first = true;
                foreach (var e in v.AsGodotArray())
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    WriteValue(sb, e);
                }
                sb.Append(']');
                break;
            case Variant.Type.Dictionary:
                var d = v.AsGodotDictionary();
                if (d.Count == 0) { sb.Append("{}"); break; }
                sb.Append("{\n");
                int n = 0;
                foreach (var (k, e) in d)
                {
                    WriteValue(sb, k);
                    sb.Append(": ");
                    WriteValue(sb, e);
                    sb.Append(++n < d.Count ? ",\n" : "\n");
                }
                sb.Append('}');
                break;
            // Types not listed above, such as Vector2I, Rect2 or Quaternion, are written as a
            // quoted string from AsString, so they load back as a String. Godot writes them in
            // constructor form and restores their type.
            default: sb.Append(Quote(v.AsString())); break;
        }
    }

    /// <summary>Reads "[section]" headers and "key=value" lines (values may span lines); ';' and '#' start comments.</summary>
    private Error Parse(string text, string path)
    {
        _sections.Clear();
        var p = new Reader(text);
        string section = "";
        try
        {
            while (true)
            {
                p.SkipSpace(true);
                if (p.End) return Error.Ok;
                char ch = p.Peek;
                if (ch is ';' or '#') { p.SkipLine(); continue; }
                if (ch == '[')
                {
                    int close = text.IndexOf(']', p.Pos);
                    if (close < 0) throw new FormatException("unclosed section header");
                    section = text.Substring(p.Pos + 1, close - p.Pos - 1).Trim();
                    p.Pos = close + 1;
                    if (Find(section) == null) _sections.Add((section, new()));
                    continue;
                }
                string key;
                if (ch == '"') key = p.ReadString();
                else
                {
                    int eq = text.IndexOf('=', p.Pos);
                    int nl = text.IndexOf('\n', p.Pos);
                    if (eq < 0 || (nl >= 0 && nl < eq)) throw new FormatException("expected key=value");
                    key = text.Substring(p.Pos, eq - p.Pos).Trim();
                    p.Pos = eq;
                }
                p.SkipSpace(false);
                p.Expect('=');
                var value = p.ReadValue();
                if (Find(section) == null) _sections.Add((section, new()));
                var keys = Find(section)!;
                int i = keys.FindIndex(e => e.Key == key);
                if (i >= 0) keys[i] = (key, value); else keys.Add((key, value));
            }
        }
        catch (FormatException e)
        {
            GD.PrintErr($"ConfigFile: parse error in {path} at line {p.Line}: {e.Message}");
            return Error.ParseError;
        }
    }

    /// <summary>Godot's value text: strings, numbers, true/false/null, Vector2/3(..), Color(..), PackedStringArray(..),
    /// other Packed*Array(..) as arrays, [..] and {..}; &amp;"name" and ^"path" read as strings.</summary>
    private sealed class Reader
    {
        private readonly string _s;
        public int Pos;

        public Reader(string s) => _s = s;

        public bool End => Pos >= _s.Length;
        public char Peek => _s[Pos];
        public int Line => _s.Take(Math.Min(Pos, _s.Length)).Count(c => c == '\n') + 1;

        public void SkipSpace(bool newlines)
        {
            while (!End && (Peek is ' ' or '\t' or '\r' || (newlines && Peek == '\n'))) Pos++;
        }

        public void SkipLine()
        {
            while (!End && Peek != '\n') Pos++;
        }

        public void Expect(char c)
        {
            SkipSpace(true);
            if (End || Peek != c) throw new FormatException($"expected '{c}'");
            Pos++;
        }

        private bool TryTake(char c)
        {
            SkipSpace(true);
            if (End || Peek != c) return false;
            Pos++;
            return true;
        }

        public string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (true)
            {
                if (End) throw new FormatException("unterminated string");
                char c = _s[Pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (End) throw new FormatException("unterminated string");
                char e = _s[Pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u' when Pos + 4 <= _s.Length:
                        sb.Append((char)int.Parse(_s.AsSpan(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        Pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
        }

        private List<Variant> ReadList(char close)
        {
            var list = new List<Variant>();
            while (true)
            {
                if (TryTake(close)) return list;
                list.Add(ReadValue());
                if (!TryTake(',')) { Expect(close); return list; }
            }
        }

        private float[] ReadFloats(int count)
        {
            var list = ReadList(')');
            if (list.Count != count) throw new FormatException($"expected {count} numbers");
            return list.Select(v => (float)v.AsDouble()).ToArray();
        }

        public Variant ReadValue()
        {
            SkipSpace(true);
            if (End) throw new FormatException("missing value");
            char c = Peek;
            if (c == '"') return ReadString();
            if (c is '&' or '^') { Pos++; return ReadString(); }
            if (c == '[')
            {
                Pos++;
                var arr = new Godot.Collections.Array();
                foreach (var v in ReadList(']')) arr.Add(v);
                return arr;
            }
            if (c == '{')
            {
                Pos++;
                var dict = new Godot.Collections.Dictionary();
                while (true)
                {
                    if (TryTake('}')) return dict;
                    var k = ReadValue();
                    Expect(':');
                    dict[k] = ReadValue();
                    if (!TryTake(',')) { Expect('}'); return dict; }
                }
            }
            int start = Pos;
            while (!End && (char.IsLetterOrDigit(Peek) || Peek is '_' or '.' or '-' or '+')) Pos++;
            var word = _s.Substring(start, Pos - start);
            if (word.Length == 0) throw new FormatException($"unexpected '{c}'");
            switch (word)
            {
                case "true": return true;
                case "false": return false;
                case "null": return default(Variant);
                case "inf": return double.PositiveInfinity;
                case "-inf" or "inf_neg": return double.NegativeInfinity;
                case "nan": return double.NaN;
            }
            if (char.IsDigit(word[0]) || word[0] is '-' or '+' or '.')
            {
                if (word.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                    return l;
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                throw new FormatException($"bad number '{word}'");
            }
            Expect('(');
            switch (word)
            {
                case "Vector2": { var f = ReadFloats(2); return new Vector2(f[0], f[1]); }
                case "Vector3": { var f = ReadFloats(3); return new Vector3(f[0], f[1], f[2]); }
                case "Color":
                {
                    var list = ReadList(')');
                    if (list.Count is not (3 or 4)) throw new FormatException("Color needs 3 or 4 numbers");
                    var f = list.Select(v => (float)v.AsDouble()).ToArray();
                    return new Color(f[0], f[1], f[2], f.Length == 4 ? f[3] : 1f);
                }
                case "PackedStringArray": return ReadList(')').Select(v => v.AsString()).ToArray();
            }
            if (word.StartsWith("Packed", StringComparison.Ordinal) && word.EndsWith("Array", StringComparison.Ordinal))
            {
                var arr = new Godot.Collections.Array();
                foreach (var v in ReadList(')')) arr.Add(v);
                return arr;
            }
            // Constructor forms that Godot parses, such as Vector2i, Rect2 or Transform3D, end the
            // whole load with a parse error here.
            throw new FormatException($"unsupported value type '{word}'");
        }
    }
}
