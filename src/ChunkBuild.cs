/*
 * Holds one chunk's built geometry: chunk coordinates and level of detail, vertex arrays, a height
 * map with its Y range, and placed props, with the arrays starting empty rather than null.
 */
using System;
using Godot;

namespace ZaltaNia;

/// <summary>
/// The geometry of one chunk.
/// </summary>
public sealed class ChunkBuild
{
    public Vector2[] Uv2;
    public float[] HeightMap;
    public float MinY, MaxY;

    public int Cx, Cz;

    public int Lod;

    public Vector3[] Verts = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    public Color[] Colors = Array.Empty<Color>();
    public PropInstance[] Props = Array.Empty<PropInstance>();
}
