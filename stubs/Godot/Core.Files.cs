/*
 * Stand-in for the Godot engine: files. FileAccess and DirAccess over the real file system (res:// and
 * user:// paths globalized), and ConfigFile in the engine's text format: [section] lines, then key=value
 * lines whose values are written as the engine writes Variants (quoted strings, numbers, true/false,
 * Vector2(...), Vector3(...), Color(...), Packed*Array(...), [arrays] and {dictionaries}).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot
{
    public partial class FileAccess : RefCounted
    {
        public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
        static Error _openError;
        FileStream _f;
        bool _eof;

        public static FileAccess Open(string path, ModeFlags flags)
        {
            try
            {
                var p = ProjectSettings.GlobalizePath(path);
                var f = new FileAccess
                {
                    _f = new FileStream(p, flags switch
                    {
                        ModeFlags.Read => FileMode.Open, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create,
                    }, flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite),
                };
                _openError = Error.Ok;
                return f;
            }
            catch (Exception e)
            {
                _openError = e is FileNotFoundException or DirectoryNotFoundException ? Error.FileNotFound
                    : e is UnauthorizedAccessException ? Error.FileNoPermission : Error.FileCantOpen;
                return null;
            }
        }

        public static Error GetOpenError() => _openError;
        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        public ulong GetLength() => (ulong)_f.Length;
        public bool EofReached() => _eof;

        public byte[] GetBuffer(long length)
        {
            var b = new byte[Math.Max(0, Math.Min(length, _f.Length - _f.Position))];
            _f.ReadExactly(b);
            _eof = b.Length < length;
            return b;
        }

        public string GetAsText(bool skipCr = false)
        {
            _f.Position = 0;
            var s = Encoding.UTF8.GetString(GetBuffer(_f.Length));
            return skipCr ? s.Replace("\r", "") : s;
        }

        public string GetLine()
        {
            var b = new List<byte>();
            int c;
            while ((c = _f.ReadByte()) >= 0 && c != '\n') b.Add((byte)c);
            _eof = c < 0;
            return Encoding.UTF8.GetString(b.ToArray()).TrimEnd('\r');
        }

        public bool StoreBuffer(byte[] buffer) { _f.Write(buffer); return true; }
        public bool StoreString(string @string) => StoreBuffer(Encoding.UTF8.GetBytes(@string));
        public bool StoreLine(string line) => StoreString(line + "\n");
        public void Close() { _f?.Dispose(); _f = null; }
        protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
    }

    public partial class DirAccess : RefCounted
    {
        static Error _openError;
        string _dir;
        Queue<string> _list;
        string _cur;

        public static DirAccess Open(string path)
        {
            var p = ProjectSettings.GlobalizePath(path);
            _openError = Directory.Exists(p) ? Error.Ok : Error.CantOpen;
            return _openError == Error.Ok ? new DirAccess { _dir = p } : null;
        }

        public static Error GetOpenError() => _openError;
        static string[] Names(IEnumerable<string> paths) => paths.Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        public static string[] GetFilesAt(string path) => Open(path)?.GetFiles() ?? System.Array.Empty<string>();
        public static string[] GetDirectoriesAt(string path) => Open(path)?.GetDirectories() ?? System.Array.Empty<string>();
        public string[] GetFiles() => Names(Directory.GetFiles(_dir));
        public string[] GetDirectories() => Names(Directory.GetDirectories(_dir));

        public Error ListDirBegin()
        {
            _list = new Queue<string>(GetDirectories().Concat(GetFiles()));
            return Error.Ok;
        }

        public string GetNext() => _list != null && _list.TryDequeue(out _cur) ? _cur : _cur = "";
        public bool CurrentIsDir() => _cur != "" && Directory.Exists(Path.Combine(_dir, _cur));
        public void ListDirEnd() => _list = null;

        public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

        public static Error MakeDirRecursiveAbsolute(string path)
        {
            try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
            catch (Exception) { return Error.CantCreate; }
        }

        public static Error RemoveAbsolute(string path)
        {
            var p = ProjectSettings.GlobalizePath(path);
            try
            {
                if (File.Exists(p)) File.Delete(p);
                else if (Directory.Exists(p)) Directory.Delete(p);
                else return Error.Failed;
                return Error.Ok;
            }
            catch (Exception) { return Error.Failed; }
        }
    }

    public partial class ConfigFile : RefCounted
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly Dictionary<string, Dictionary<string, Variant>> _s = new();

        public void SetValue(string section, string key, Variant value)
        {
            // Here a Nil value removes only the key and leaves the section in place, even when it
            // is now empty, so HasSection still reports it and EncodeToText still writes its bare
            // header; the engine also drops a section once its last key is erased.
            if (value.VariantType == Variant.Type.Nil) { EraseSectionKey(section, key); return; }
            if (!_s.TryGetValue(section, out var d)) _s[section] = d = new();
            d[key] = value;
        }

        public Variant GetValue(string section, string key, Variant @default = default)
        {
            if (_s.TryGetValue(section, out var d) && d.TryGetValue(key, out var v)) return v;
            if (@default.VariantType == Variant.Type.Nil) GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
            return @default;
        }

        public bool HasSection(string section) => _s.ContainsKey(section);
        public bool HasSectionKey(string section, string key) => _s.TryGetValue(section, out var d) && d.ContainsKey(key);
        public string[] GetSections() => _s.Keys.ToArray();
        /// <summary>
        /// A missing section gives an empty array silently here; the engine prints an error as
        /// well.
        /// </summary>
        public string[] GetSectionKeys(string section) => _s.TryGetValue(section, out var d) ? d.Keys.ToArray() : System.Array.Empty<string>();
        /// <summary>
        /// Erasing a missing section, or a key of one, does nothing here, where the engine prints
        /// an error.
        /// </summary>
        public void EraseSection(string section) => _s.Remove(section);
        public void EraseSectionKey(string section, string key) { if (_s.TryGetValue(section, out var d)) d.Remove(key); }
        public void Clear() => _s.Clear();

        public Error Load(string path)
        {
            var p = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(p)) return Error.FileNotFound;
            try { return Parse(File.ReadAllText(p)); }
            catch (IOException) { return Error.FileCantRead; }
        }

        public Error Save(string path)
        {
            try { File.WriteAllText(ProjectSettings.GlobalizePath(path), EncodeToText()); return Error.Ok; }
            catch (Exception e) { return e is DirectoryNotFoundException ? Error.FileBadPath : Error.FileCantWrite; }
        }

        public string EncodeToText()
        {
            var b = new StringBuilder();
            foreach (var (sec, d) in _s)
            {
                if (b.Length > 0) b.Append('\n');
                if (sec != "") b.Append('[').Append(sec).Append("]\n\n");
                foreach (var (k, v) in d) b.Append(k).Append('=').Append(Write(v.Obj)).Append('\n');
            }
            return b.ToString();
        }

        static string Args(string name, IEnumerable<object> xs) => name + "(" + string.Join(", ", xs.Select(Write)) + ")";
        static string Fl(params float[] f) => string.Join(", ", f.Select(x => Variant.Num(x)));

        /// <summary>
        /// Types without a case here, such as Transform3D, Quaternion or Vector3I, fall to the last
        /// arm and are written as their quoted ToString text, so they load back as strings; the
        /// engine writes them in their own constructor form.
        /// </summary>
        static string Write(object o) => o switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            long l => l.ToString(Inv),
            double d => Variant.Num(d),
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            StringName n => "&" + Write((string)n),
            Vector2 v => $"Vector2({Fl(v.X, v.Y)})",
            Vector2I v => $"Vector2i({v.X}, {v.Y})",
            Vector3 v => $"Vector3({Fl(v.X, v.Y, v.Z)})",
            Color c => $"Color({Fl(c.R, c.G, c.B, c.A)})",
            byte[] a => Args("PackedByteArray", a.Select(x => (object)(long)x)),
            int[] a => Args("PackedInt32Array", a.Select(x => (object)(long)x)),
            long[] a => Args("PackedInt64Array", a.Cast<object>()),
            float[] a => Args("PackedFloat32Array", a.Select(x => (object)(double)x)),
            double[] a => Args("PackedFloat64Array", a.Cast<object>()),
            string[] a => Args("PackedStringArray", a),
            Vector2[] a => $"PackedVector2Array({string.Join(", ", a.Select(v => Fl(v.X, v.Y)))})",
            Vector3[] a => $"PackedVector3Array({string.Join(", ", a.Select(v => Fl(v.X, v.Y, v.Z)))})",
            Color[] a => $"PackedColorArray({string.Join(", ", a.Select(c => Fl(c.R, c.G, c.B, c.A)))})",
            Collections.Array a => "[" + string.Join(", ", a.Select(v => Write(v.Obj))) + "]",
            Collections.Dictionary d => d.Count == 0 ? "{}" : "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key.Obj) + ": " + Write(kv.Value.Obj))) + "\n}",
            _ => Write(o.ToString()),
        };

        public Error Parse(string data)
        {
            _s.Clear();
            var r = new Reader(data);
            string sec = "";
            while (r.SkipSpace())
            {
                char c = r.Peek;
                if (c is ';' or '#') r.Line();
                else if (c == '[') { r.I++; sec = r.Until(']'); r.I++; if (!_s.ContainsKey(sec)) _s[sec] = new(); }
                else
                {
                    var key = r.Until('=').Trim();
                    r.I++;
                    var v = r.Value();
                    if (v is Error) return Error.ParseError;
                    SetValue(sec, key, Variant.Of(v));
                }
            }
            return Error.Ok;
        }

        /// <summary>Reads values in the engine's Variant text form.</summary>
        class Reader
        {
            readonly string _t;
            public int I;
            public Reader(string t) => _t = t;
            public char Peek => I < _t.Length ? _t[I] : '\0';
            public bool SkipSpace() { while (I < _t.Length && char.IsWhiteSpace(_t[I])) I++; return I < _t.Length; }
            public string Line() => Until('\n');
            public string Until(char end)
            {
                int s = I;
                while (I < _t.Length && _t[I] != end) I++;
                return _t[s..I];
            }

            public object Value()
            {
                SkipSpace();
                char c = Peek;
                if (c == '"') return Str();
                if (c == '&') { I++; return new StringName(Str()); }
                if (c == '[') return new Collections.Array(List(']').Select(Variant.Of));
                if (c == '{')
                {
                    I++;
                    var d = new Collections.Dictionary();
                    while (SkipSpace() && Peek != '}')
                    {
                        var k = Value();
                        SkipSpace(); I++;
                        d[Variant.Of(k)] = Variant.Of(Value());
                        SkipSpace();
                        if (Peek == ',') I++;
                    }
                    I++;
                    return d;
                }
                int s = I;
                while (I < _t.Length && (char.IsLetterOrDigit(_t[I]) || _t[I] is '_' or '.' or '-' or '+')) I++;
                var w = _t[s..I];
                switch (w)
                {
                    case "true": return true;
                    case "false": return false;
                    case "null": return null;
                    case "inf": return double.PositiveInfinity;
                    case "nan": return double.NaN;
                }
                if (w.Length > 0 && (char.IsDigit(w[0]) || w[0] is '-' or '.' or '+'))
                    return long.TryParse(w, NumberStyles.Integer, Inv, out var l) ? l
                        : double.TryParse(w, NumberStyles.Float, Inv, out var d2) ? d2 : Error.ParseError;
                SkipSpace();
                if (Peek != '(') return Error.ParseError;
                var a = List(')');
                var f = a.Select(x => Convert.ToSingle(x, Inv)).ToArray();
                // Only these constructor names are read back; any other, such as Transform3D or
                // Rect2, gives a parse error here, while the engine reads it.
                return w switch
                {
                    "Vector2" => new Vector2(f[0], f[1]),
                    "Vector2i" => new Vector2I((int)f[0], (int)f[1]),
                    "Vector3" => new Vector3(f[0], f[1], f[2]),
                    "Color" => new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1),
                    "PackedByteArray" => a.Select(x => Convert.ToByte(x)).ToArray(),
                    "PackedInt32Array" => a.Select(x => Convert.ToInt32(x)).ToArray(),
                    "PackedInt64Array" => a.Select(x => Convert.ToInt64(x)).ToArray(),
                    "PackedFloat32Array" => f,
                    "PackedFloat64Array" => a.Select(x => Convert.ToDouble(x, Inv)).ToArray(),
                    "PackedStringArray" => a.Cast<string>().ToArray(),
                    "PackedVector2Array" => Enumerable.Range(0, f.Length / 2).Select(i => new Vector2(f[2 * i], f[2 * i + 1])).ToArray(),
                    "PackedVector3Array" => Enumerable.Range(0, f.Length / 3).Select(i => new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2])).ToArray(),
                    "PackedColorArray" => Enumerable.Range(0, f.Length / 4).Select(i => new Color(f[4 * i], f[4 * i + 1], f[4 * i + 2], f[4 * i + 3])).ToArray(),
                    _ => Error.ParseError,
                };
            }

            List<object> List(char end)
            {
                I++;
                var l = new List<object>();
                while (SkipSpace() && Peek != end)
                {
                    l.Add(Value());
                    SkipSpace();
                    if (Peek == ',') I++;
                }
                I++;
                return l;
            }

            string Str()
            {
                I++;
                var b = new StringBuilder();
                for (; I < _t.Length && _t[I] != '"'; I++)
                {
                    if (_t[I] != '\\' || I + 1 >= _t.Length) { b.Append(_t[I]); continue; }
                    char e = _t[++I];
                    if (e == 'u') { b.Append((char)Convert.ToInt32(_t.Substring(I + 1, 4), 16)); I += 4; }
                    else b.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                }
                I++;
                return b.ToString();
            }
        }
    }
}
