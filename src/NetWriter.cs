/*
 * Writes and reads messages as a flat, untagged little-endian byte stream through BinaryWriter and
 * BinaryReader. A reader must call the same typed methods in the same order the writer used, since
 * nothing marks field boundaries.
 */
using System;
using System.IO;
using Godot;

namespace ZaltaNia;

public sealed class NetWriter : IDisposable
{
	private readonly MemoryStream _ms = new();
	private readonly BinaryWriter _w;

	public NetWriter() => _w = new BinaryWriter(_ms);
	public NetWriter B(byte v) { _w.Write(v); return this; }
	public void Bool(bool v) => _w.Write(v);
	public void I16(short v) => _w.Write(v);
	public void U16(ushort v) => _w.Write(v);
	public void I32(int v) => _w.Write(v);
	public void U32(uint v) => _w.Write(v);
	public NetWriter I64(long v) { _w.Write(v); return this; }
	public void F(float v) => _w.Write(v);
	/// <summary>
	/// Strings are length-prefixed UTF-8, and null is written as an empty string, so it reads back
	/// as "".
	/// </summary>
	public void Str(string s) => _w.Write(s ?? "");
	public NetWriter V3(Vector3 v)
	{
		_w.Write(v.X);
		_w.Write(v.Y);
		_w.Write(v.Z);
		return this;
	}
	public byte[] ToArray() => _ms.ToArray();

	public void Dispose()
	{
		_w.Dispose();
		_ms.Dispose();
	}
}

public sealed class NetReader : IDisposable
{
	private readonly MemoryStream _ms;
	private readonly BinaryReader _r;

	/// <summary>
	/// True once every byte has been consumed. Reading past the end throws instead of returning
	/// defaults.
	/// </summary>
	public bool End => _ms.Position >= _ms.Length;
	public NetReader(byte[] data)
	{
		_ms = new MemoryStream(data);
		_r = new BinaryReader(_ms);
	}

	public byte B() => _r.ReadByte();
	public bool Bool() => _r.ReadBoolean();
	public short I16() => _r.ReadInt16();
	public ushort U16() => _r.ReadUInt16();
	public int I32() => _r.ReadInt32();
	public uint U32() => _r.ReadUInt32();
	public long I64() => _r.ReadInt64();
	public float F() => _r.ReadSingle();
	public string Str() => _r.ReadString();
	public Vector3 V3() => new(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());

	public void Dispose()
	{
		_r.Dispose();
		_ms.Dispose();
	}
}
