// Stand-in for the Godot engine (GodotSharp 4.4 API): files on res:// (the project folder) and
// user:// (the user data folder), FileAccess, DirAccess and ConfigFile in Godot's text format.
// Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GodotStub;

namespace Godot;

public partial class FileAccess : RefCounted
{
    [Flags]
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    FileStream _stream;

    /// <summary>Opens a file, or gives null when it can't (a missing file to read, say).</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string file = Runtime.Globalize(path);
        try
        {
            var mode = flags switch
            {
                ModeFlags.Read => FileMode.Open,
                ModeFlags.ReadWrite => FileMode.Open,
                _ => FileMode.Create,
            };
            var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read
                : flags == ModeFlags.Write ? System.IO.FileAccess.Write : System.IO.FileAccess.ReadWrite;
            return new FileAccess { _stream = new FileStream(file, mode, access) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool FileExists(string path) => File.Exists(Runtime.Globalize(path));

    /// <summary>The whole file as UTF-8 text, or "" when it can't be read.</summary>
    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(Runtime.Globalize(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    public bool StoreString(string @string)
    {
        if (_stream == null) return false;
        var bytes = Encoding.UTF8.GetBytes(@string);
        _stream.Write(bytes, 0, bytes.Length);
        return true;
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing) => Close();
}

public partial class DirAccess : RefCounted
{
    public static bool DirExistsAbsolute(string path) => Directory.Exists(Runtime.Globalize(path));

    /// <summary>The names of the files (not folders) in a folder, sorted.</summary>
    public static string[] GetFilesAt(string path)
    {
        string dir = Runtime.Globalize(path);
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }
}

/// <summary>Sections of key=value lines, the values in Godot's text form of a Variant.</summary>
public partial class ConfigFile : RefCounted
{
    readonly List<(string Section, List<(string Key, Variant Value)> Keys)> _sections = new();

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var s = _sections.FirstOrDefault(x => x.Section == section).Keys;
        var found = s?.FirstOrDefault(k => k.Key == key);
        if (found is { Key: not null } entry) return entry.Value;
        if (@default.IsNull) Runtime.PrintError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    /// <summary>Sets a value; a null value erases the key.</summary>
    public void SetValue(string section, string key, Variant value)
    {
        var s = _sections.FirstOrDefault(x => x.Section == section).Keys;
        if (s == null)
        {
            if (value.IsNull) return;
            s = new List<(string, Variant)>();
            _sections.Add((section, s));
        }
        int i = s.FindIndex(k => k.Key == key);
        // Erasing the last key of a section leaves the section in place here, so Save still writes
        // its header with no keys under it; Godot's ConfigFile also drops a section once its last
        // key is erased.
        if (value.IsNull) { if (i >= 0) s.RemoveAt(i); }
        else if (i >= 0) s[i] = (key, value);
        else s.Add((key, value));
    }

    public Error Load(string path)
    {
        string file = Runtime.Globalize(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        try
        {
            // Value text that Parse doesn't recognise is kept as a String in this stub, and Load
            // still returns Ok. For example, "[1, 2]" is stored as the text "[1, 2]", where Godot
            // gives an Array. Godot's parser also rejects text it can't read, and Load then
            // returns a parse error.
            foreach (var (section, key, value) in ConfigText.Entries(File.ReadAllText(file)))
                SetValue(section, key, ConfigText.Parse(value));
        }
        catch (IOException) { return Error.FileCantOpen; }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (text.Length > 0) text.Append('\n');
            if (section.Length > 0) text.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) text.Append(key).Append('=').Append(ConfigText.Format(value)).Append('\n');
        }
        try
        {
            string file = Runtime.Globalize(path);
            // Missing parent folders are created here before writing. Godot's ConfigFile.Save
            // opens the file without creating folders, so in Godot a missing folder makes Save
            // return an error.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, text.ToString());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantWrite;
        }
    }
}

/// <summary>Godot's text form of values, as config files, project.godot and .tres files hold them.</summary>
static class ConfigText
{
    /// <summary>(section, key, value text) for each key; a value may run over lines while brackets are open.</summary>
    internal static IEnumerable<(string Section, string Key, string Value)> Entries(string text)
    {
        string section = "";
        var lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..].Trim();
            while (Open(value) && i + 1 < lines.Length) value += "\n" + lines[++i];
            yield return (section, key, value);
        }
    }

    static bool Open(string value)
    {
        int depth = 0;
        bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (quoted) { if (c == '\\') i++; else if (c == '"') quoted = false; }
            else if (c == '"') quoted = true;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
        }
        return depth > 0 || quoted;
    }

    /// <summary>Booleans, integers (long), floats (double), strings, Color(...) and Vector2(...); anything else stays text.</summary>
    internal static Variant Parse(string text)
    {
        text = text.Trim();
        if (text == "true") return true;
        if (text == "false") return false;
        if (text == "null") return default;
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') return Unescape(text[1..^1]);
        if (Regex.IsMatch(text, @"^-?\d+$") && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        if (text is "inf" or "inf_neg" or "nan") return text == "nan" ? double.NaN : text == "inf" ? double.PositiveInfinity : double.NegativeInfinity;
        var call = Regex.Match(text, @"^(Color|Vector2)\(([^)]*)\)$");
        if (call.Success)
        {
            var n = call.Groups[2].Value.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            if (call.Groups[1].Value == "Vector2" && n.Length == 2) return new Vector2(n[0], n[1]);
            if (call.Groups[1].Value == "Color" && n.Length is 3 or 4) return new Color(n[0], n[1], n[2], n.Length == 4 ? n[3] : 1f);
        }
        return text;
    }

    internal static string Format(Variant value) => value.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Real(d),
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        Color c => $"Color({Real(c.R)}, {Real(c.G)}, {Real(c.B)}, {Real(c.A)})",
        Vector2 v => $"Vector2({Real(v.X)}, {Real(v.Y)})",
        var other => other.ToString(),
    };

    /// <summary>A float keeps a decimal point even when whole: 1.0, not 1.</summary>
    static string Real(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "inf_neg";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c });
        }
        return sb.ToString();
    }
}
