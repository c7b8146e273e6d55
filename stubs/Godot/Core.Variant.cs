/*
 * Stand-in for the Godot engine: Variant, the engine's tagged value, and the Godot.Collections containers.
 * A Variant holds a plain boxed C# value (integers as long, floats as double) and converts on the way out
 * as the engine does: numbers into each other (floats truncate to integers), anything into its text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Godot.Collections;

namespace Godot
{
    public partial struct Variant : IDisposable
    {
        public enum Type : long
        {
            Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4,
            Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object,
            Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array,
            PackedFloat64Array, PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray,
            PackedVector4Array, Max
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly object _o;
        Variant(object o) => _o = o switch
        {
            int or short or sbyte or byte or ushort or uint or char => Convert.ToInt64(o),
            ulong u => unchecked((long)u),
            float f => (double)f,
            Enum e => Convert.ToInt64(e),
            _ => o,
        };

        internal static Variant Of(object o) => o is Variant v ? v : new Variant(o);
        public object Obj => _o;
        /// <summary>
        /// A held value of any type not listed here, for instance Vector3I, Rect2I, Plane or a
        /// typed Array&lt;T&gt;, reports Type.Array, whereas Godot reports the value's own type.
        /// </summary>
        public Type VariantType => _o switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Vector2 => Type.Vector2, Vector2I => Type.Vector2I, Rect2 => Type.Rect2, Vector3 => Type.Vector3,
            Quaternion => Type.Quaternion, Aabb => Type.Aabb, Basis => Type.Basis, Transform3D => Type.Transform3D,
            Color => Type.Color, StringName => Type.StringName, NodePath => Type.NodePath, Rid => Type.Rid,
            GodotObject => Type.Object, Callable => Type.Callable, Dictionary => Type.Dictionary,
            byte[] => Type.PackedByteArray, int[] => Type.PackedInt32Array, long[] => Type.PackedInt64Array,
            float[] => Type.PackedFloat32Array, double[] => Type.PackedFloat64Array, string[] => Type.PackedStringArray,
            Vector2[] => Type.PackedVector2Array, Vector3[] => Type.PackedVector3Array, Color[] => Type.PackedColorArray,
            _ => Type.Array,
        };

        /// <summary>The held value as type t, converted as the engine converts.</summary>
        internal object To(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (_o != null && t.IsInstanceOfType(_o)) return _o;
            if (t == typeof(string)) return ToString();
            if (t == typeof(StringName)) return new StringName(ToString());
            if (t == typeof(NodePath)) return new NodePath(ToString());
            var n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (n.IsPrimitive && (_o is long or double or bool or string))
            {
                double d = _o switch { long l => l, double x => x, bool b => b ? 1 : 0, _ => double.TryParse((string)_o, NumberStyles.Float, Inv, out var r) ? r : 0 };
                long i = _o is long l2 ? l2 : (long)d;
                object v = System.Type.GetTypeCode(n) switch
                {
                    TypeCode.Boolean => d != 0, TypeCode.Single => (float)d, TypeCode.Double => d,
                    TypeCode.Int32 => unchecked((int)i), TypeCode.UInt32 => unchecked((uint)i), TypeCode.UInt64 => unchecked((ulong)i),
                    TypeCode.Byte => unchecked((byte)i), TypeCode.SByte => unchecked((sbyte)i), TypeCode.Int16 => unchecked((short)i),
                    TypeCode.UInt16 => unchecked((ushort)i), TypeCode.Char => unchecked((char)i), _ => i,
                };
                return t.IsEnum ? Enum.ToObject(t, v) : v;
            }
            return t.IsValueType ? Activator.CreateInstance(t) : t.IsArray ? System.Array.CreateInstance(t.GetElementType(), 0) : null;
        }

        public T As<T>() => (T)To(typeof(T));
        public bool AsBool() => As<bool>();
        public int AsInt32() => As<int>();
        public long AsInt64() => As<long>();
        public ulong AsUInt64() => As<ulong>();
        public float AsSingle() => As<float>();
        public double AsDouble() => As<double>();
        public string AsString() => ToString();
        public StringName AsStringName() => As<StringName>();
        public Vector2 AsVector2() => As<Vector2>();
        public Vector3 AsVector3() => As<Vector3>();
        public Color AsColor() => As<Color>();
        public byte[] AsByteArray() => As<byte[]>();
        public int[] AsInt32Array() => As<int[]>();
        public float[] AsFloat32Array() => As<float[]>();
        public string[] AsStringArray() => As<string[]>();
        public Vector2[] AsVector2Array() => As<Vector2[]>();
        public Vector3[] AsVector3Array() => As<Vector3[]>();
        public Color[] AsColorArray() => As<Color[]>();
        public GodotObject AsGodotObject() => As<GodotObject>();
        public Dictionary AsGodotDictionary() => As<Dictionary>();
        public Collections.Array AsGodotArray() => As<Collections.Array>();

        public override string ToString() => _o switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            double d => Num(d),
            IFormattable f => f.ToString(null, Inv),
            _ => _o.ToString(),
        };
        /// <summary>A float as the engine writes it: whole numbers with ".0", values that came from a float as that float.</summary>
        internal static string Num(double d) => double.IsInteger(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", Inv)
            : (double)(float)d == d ? ((float)d).ToString("R", Inv) : d.ToString("R", Inv);

        public override bool Equals(object obj) => obj is Variant v && Equals(_o, v._o);
        public override int GetHashCode() => _o?.GetHashCode() ?? 0;
        public void Dispose() { }

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(char from) => new(from);
        public static implicit operator Variant(sbyte from) => new(from);
        public static implicit operator Variant(short from) => new(from);
        public static implicit operator Variant(byte from) => new(from);
        public static implicit operator Variant(ushort from) => new(from);
        public static implicit operator Variant(int from) => new(from);
        public static implicit operator Variant(uint from) => new(from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(ulong from) => new(from);
        public static implicit operator Variant(float from) => new(from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(Vector2I from) => new(from);
        public static implicit operator Variant(Rect2 from) => new(from);
        public static implicit operator Variant(Vector3 from) => new(from);
        public static implicit operator Variant(Basis from) => new(from);
        public static implicit operator Variant(Quaternion from) => new(from);
        public static implicit operator Variant(Transform3D from) => new(from);
        public static implicit operator Variant(Aabb from) => new(from);
        public static implicit operator Variant(Color from) => new(from);
        public static implicit operator Variant(Callable from) => new(from);
        public static implicit operator Variant(byte[] from) => new(from);
        public static implicit operator Variant(int[] from) => new(from);
        public static implicit operator Variant(long[] from) => new(from);
        public static implicit operator Variant(float[] from) => new(from);
        public static implicit operator Variant(double[] from) => new(from);
        public static implicit operator Variant(string[] from) => new(from);
        public static implicit operator Variant(Vector2[] from) => new(from);
        public static implicit operator Variant(Vector3[] from) => new(from);
        public static implicit operator Variant(Color[] from) => new(from);
        public static implicit operator Variant(GodotObject from) => new(from);
        public static implicit operator Variant(StringName from) => new(from);
        public static implicit operator Variant(NodePath from) => new(from);
        public static implicit operator Variant(Rid from) => new(from);
        public static implicit operator Variant(Dictionary from) => new(from);
        public static implicit operator Variant(Collections.Array from) => new(from);

        public static explicit operator bool(Variant from) => from.As<bool>();
        public static explicit operator byte(Variant from) => from.As<byte>();
        public static explicit operator int(Variant from) => from.As<int>();
        public static explicit operator uint(Variant from) => from.As<uint>();
        public static explicit operator long(Variant from) => from.As<long>();
        public static explicit operator ulong(Variant from) => from.As<ulong>();
        public static explicit operator float(Variant from) => from.As<float>();
        public static explicit operator double(Variant from) => from.As<double>();
        public static explicit operator string(Variant from) => from.ToString();
        public static explicit operator Vector2(Variant from) => from.As<Vector2>();
        public static explicit operator Vector2I(Variant from) => from.As<Vector2I>();
        public static explicit operator Vector3(Variant from) => from.As<Vector3>();
        public static explicit operator Basis(Variant from) => from.As<Basis>();
        public static explicit operator Quaternion(Variant from) => from.As<Quaternion>();
        public static explicit operator Transform3D(Variant from) => from.As<Transform3D>();
        public static explicit operator Color(Variant from) => from.As<Color>();
        public static explicit operator byte[](Variant from) => from.As<byte[]>();
        public static explicit operator int[](Variant from) => from.As<int[]>();
        public static explicit operator long[](Variant from) => from.As<long[]>();
        public static explicit operator float[](Variant from) => from.As<float[]>();
        public static explicit operator string[](Variant from) => from.As<string[]>();
        public static explicit operator Vector2[](Variant from) => from.As<Vector2[]>();
        public static explicit operator Vector3[](Variant from) => from.As<Vector3[]>();
        public static explicit operator Color[](Variant from) => from.As<Color[]>();
        public static explicit operator GodotObject(Variant from) => from.As<GodotObject>();
        public static explicit operator StringName(Variant from) => from.As<StringName>();
        public static explicit operator Rid(Variant from) => from.As<Rid>();
        public static explicit operator Dictionary(Variant from) => from.As<Dictionary>();
        public static explicit operator Collections.Array(Variant from) => from.As<Collections.Array>();
    }
}

namespace Godot.Collections
{
    public sealed partial class Array : Collection<Variant>, IDisposable
    {
        public Array() { }
        public Array(IEnumerable<Variant> collection) : base(new List<Variant>(collection)) { }
        public Array(Variant[] array) : base(new List<Variant>(array)) { }

        public Error Resize(int newSize)
        {
            while (Count > newSize) RemoveAt(Count - 1);
            while (Count < newSize) Add(default);
            return Error.Ok;
        }

        /// <summary>
        /// The deep argument is ignored and the copy is always shallow, so nested arrays and
        /// dictionaries stay shared with the original; Godot's Duplicate(true) copies them as well.
        /// </summary>
        public Array Duplicate(bool deep = false) => new(this);
        public override string ToString() => "[" + string.Join(", ", this) + "]";
        public void Dispose() { }
    }

    public sealed partial class Array<T> : Collection<T>
    {
        public Array() { }
        public Array(IEnumerable<T> collection) : base(new List<T>(collection)) { }
        public static implicit operator Variant(Array<T> from) => Variant.Of(from);
        public static explicit operator Array<T>(Variant from) => from.Obj as Array<T>
            ?? (from.Obj is Array a ? new Array<T>(System.Linq.Enumerable.Select(a, v => v.As<T>())) : null);
    }

    public sealed partial class Dictionary : Dictionary<Variant, Variant>, IDisposable
    {
        /// <summary>
        /// As in Array.Duplicate, deep is ignored and nested containers stay shared with the
        /// original; Godot's Duplicate(true) copies them too.
        /// </summary>
        public Dictionary Duplicate(bool deep = false)
        {
            var d = new Dictionary();
            foreach (var kv in this) d[kv.Key] = kv.Value;
            return d;
        }

        public void Dispose() { }
    }
}
