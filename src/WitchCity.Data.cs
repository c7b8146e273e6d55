/*
 * Static data for WitchCity: shared tables and records for the city's statues, towers, wolves and
 * geometry parts, plus one small helper. The SitePoint helper turns along/across offsets into world
 * positions on the ground around a site centre, and the Round waypoint table scripts a walk built
 * from the Do actions. Colours are fixed static values, and the material cache is static, so every
 * WitchCity instance uses the same cache.
 */
using System;
using Godot;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZaltaNia;

public sealed partial class WitchCity
{
    /// <summary>
    /// The pairs are ordered by rising h, from -0.10 up to 1.00. The last pair has t 0 at h 1, so
    /// the profile closes to a single point at its top.
    /// </summary>
    public static readonly (float t, float h)[] SpikeProfile =
    {
        (0.85f, -0.10f), (1.00f, 0.12f), (0.72f, 0.68f), (0.00f, 1.00f),
    };
    /// <summary>
    /// Static cache keyed by a ulong and two flags, so all instances share the same entries.
    /// </summary>
    private static readonly Dictionary<(ulong, bool, bool), ShaderMaterial> _stoneMats = new();

    public sealed class Statue
    {
        public Vector2 P;
        public int Kind;
        public int Style;
        public float Yaw, Y;
        public Node3D Node;
        public Node3D Block;
        /// <summary>
        /// Defaults to 1 rather than 0, so a statue whose size is never set keeps unit scale.
        /// </summary>
        public float Size = 1f;
    }

    public sealed class Tower
    {
        public Vector2 P;
        public float Ground, Top, Yaw, Side;
    }

    private sealed class Wolf
    {
        public WolfModel M;
        public Node3D N;
        public int Mode;
        public float S;
        /// <summary>
        /// Starts at 1; the other numeric fields start at 0.
        /// </summary>
        public float Dir = 1;
        public float Speed, Halt, Yaw, Home;
    }

    private static readonly Vector3 StaffAt = new(0.34f, 0f, -0.27f);
    /// <summary>
    /// city.L maps along/across to an offset, and that offset is added to c for X and Z. When y is
    /// omitted it is null, so the ground height comes from city._h at the offset itself, not at the
    /// world position. Example: c=(10,5) and an offset of (2,3) give (12, _h(2,3), 8).
    /// </summary>
    private static Vector3 SitePoint(float along, float across, [Optional] float? y, ref Site site) { var p = site.city.L(along, across); return new Vector3(site.centre.X + p.X, y ?? site.city._h(p.X, p.Y), site.centre.Y + p.Y); }

    private enum Do { Pass, Watch, Cast, Sit }

    private static readonly Color Slate = new(0.17f, 0.22f, 0.31f);
    private static readonly Color SlateHi = new(0.27f, 0.34f, 0.46f);
    private static readonly Color Joint = new(0.06f, 0.08f, 0.12f);
    private static readonly Color Ice = new(0.37f, 0.56f, 0.71f);
    private static readonly Color IceHi = new(0.70f, 0.84f, 0.94f);
    private static readonly Color Deep = new(0.08f, 0.17f, 0.33f);
    private static readonly Color Rime = new(0.90f, 0.93f, 0.96f);
    private static readonly Color Royal = new(0.29f, 0.16f, 0.50f);
    private static readonly Color RoyalHi = new(0.46f, 0.30f, 0.72f);
    private static readonly Color Iron = new(0.07f, 0.08f, 0.10f);
    private static readonly Color Silver = new(0.66f, 0.70f, 0.76f);
    private static readonly Color Cold = new(0.38f, 0.85f, 1.00f);
    private static readonly Color ColdPale = new(0.80f, 0.95f, 1.00f);
    private static readonly Color Witchlight = new(0.72f, 0.55f, 1.00f);
    private static readonly Color Gold = new(0.92f, 0.68f, 0.14f);
    private static readonly Color Carpet = new(0.20f, 0.11f, 0.36f);
    private static readonly Color Flag = new(0.31f, 0.36f, 0.44f);
    private static readonly Color FlagDark = new(0.20f, 0.25f, 0.34f);
    private static readonly Color Yew = new(0.10f, 0.22f, 0.20f);
    private static readonly Color YewHi = new(0.20f, 0.36f, 0.33f);
    private static readonly Color Snow = new(0.93f, 0.95f, 0.98f);
    private static readonly Color Stone = new(0.46f, 0.49f, 0.55f);

    private static string _wtWorstWhat = "";

    /// <summary>
    /// Each entry gives two coordinates, an action, a value that is non-zero only for Watch and Sit
    /// stops, and a flag that is set on one stop only. The walk goes back through (-77,0) before
    /// each branch to ±21, and it ends at the Sit stop.
    /// </summary>
    private static readonly (float, float, Do, float, float)[] Round =
    {
        (-94.5f, 0f, Do.Watch, 6f,  0f), (-77f, 0f, Do.Pass, 0f, 0f), (-72.3f,  0f, Do.Cast, 0f, 0f),
        (-77f,  0f, Do.Pass, 0f, 0f), (-77f, 21f, Do.Pass, 0f, 0f), (-72.7f, 21f, Do.Watch, 7f, 0f),
        (-77f, 21f, Do.Pass, 0f, 0f), (-90f, 31f, Do.Watch, 5f, 1f), (-77f, 21f, Do.Pass, 0f, 0f),
        (-77f,  0f, Do.Pass, 0f, 0f), (-77f,-21f, Do.Pass, 0f, 0f), (-72.7f,-21f, Do.Cast, 0f, 0f),
        (-77f, -21f, Do.Pass, 0f, 0f), (-77f,  0f, Do.Pass, 0f, 0f), (-94.5f, 0f, Do.Pass, 0f, 0f),
        (-100.7f,0f, Do.Sit, 18f, 0f),
    };

    public struct Part
    {
        public byte Shape; public Vector2 P; public float Lo, Hi, Sx, Sz, Ang, R;
        public Vector3[] Pts; public Transform3D Xf; public Look Look; public int Tag;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RngScope
    {
        public System.Random r;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Site
    {
        public WitchCity city;
        public Vector2 centre;
    }

    /// <summary>
    /// Hidden has the value 0, so a default Part has Look.Hidden.
    /// </summary>
    public enum Look : byte
    {
        Hidden, Rampart, Parapet, Kerb, Lintel, Bastion, Step, Court, RingStep,
        Apron, Wall, Slab, Rail, Pillar, Plinth, Column, Beam, Lamp, Spike, Stave, Tread_, Deck, Post, Keep, Spire,
        Hedge, Trunk, Bench, Pond, Fountain, Throne, Brazier, IceBlock, Gold, Chest, Kennel, Fence, Sleigh,
        Pedestal, Cheek, Dais,
    }
}
