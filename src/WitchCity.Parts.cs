/*
 * The drawing of the castle's structural parts and its moving things. Draw turns one planned Part
 * into geometry by its Look, with the Plain, Masonry, Drum and Shard helpers; GardenLooks,
 * MakeWolves and MakeWisps dress the garden and add the moving things. The cloth cell functions
 * shape the witch's hem, cloak, lap and hair for Clay.Sheet. Tick, Verify and SolidTrials are in
 * WitchCity.Life.cs.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class WitchCity
{
    /// <summary>A world point along/across from site centre c, on the ground unless y is given.</summary>
    public Vector3 PathPoint(Vector2 c, float along, float across, float? y = null)
    {
        var site = new Site { city = this, centre = c };
        return SitePoint(along, across, y, ref site);
    }

    /// <summary>Runs every queued piece of building work now.</summary>
    public void Finish()
    {
        while (_todo.Count > 0) _todo.Dequeue()();
    }

    // ------------------------------------------------------------------ drawing

    /// <summary>Draws one structural part by its Look into the shared builders.</summary>
    private void Draw(Part p)
    {
        float foot = Foot(p);
        switch (p.Look)
        {
            case Look.Rampart: Masonry(p, Slate, SlateHi, Snow, 3); break;
            case Look.Lintel: Masonry(p, Slate, SlateHi, Snow, 3, under: true); break;
            case Look.Wall: case Look.Cheek: case Look.Apron: Masonry(p, Slate, SlateHi, Rime); break;
            case Look.Parapet: case Look.Kerb: case Look.Plinth: case Look.Stave: Plain(_mat, p, Slate * 0.9f, SlateHi, Rime); break;
            case Look.Step: case Look.Slab: case Look.Deck: case Look.Tread_:
                Plain(_mat, p, Stone * 0.7f, Stone, Flag, null, p.Look != Look.Step); break;
            case Look.Rail: Plain(_mat, p, Silver * 0.5f, Silver, Rime); break;
            case Look.Hedge: Plain(_mat, p, Yew * 0.8f, YewHi, Snow); break;
            case Look.Bench: Plain(_mat, p, Stone * 0.6f, Stone, Snow); break;
            case Look.Fence: Plain(_mat, p, Iron * 2f, Iron * 3f, Rime); break;
            case Look.Kennel: Plain(_mat, p, Slate * 0.8f, Slate, p.Tag == 4 ? Snow : Rime); break;
            case Look.Sleigh: Plain(_mat, p, p.Tag == 0 ? Silver * 0.6f : Royal * 0.7f, p.Tag == 0 ? Silver : RoyalHi, p.Tag == 0 ? Silver : Gold); break;
            case Look.Chest: Plain(_mat, p, Royal * 0.6f, Royal, Gold); break;
            case Look.Throne: Plain(_ice, p, Ice, IceHi, IceHi); break;
            case Look.Bastion:
                Drum(_mat, p.P, p.R, foot, p.Hi, 18, Slate, SlateHi, 1.5f, Snow);
                // the gate turrets wear a cone of ice
                if (p.Tag is 1000 or 1001) Shard(_ice, Up3(p.P, p.Hi - 0.2f), p.R * 1.8f, p.R * 1.05f, Vector3.Up, Ice, IceHi, 12);
                break;
            case Look.Keep: Drum(_mat, p.P, p.R, foot, p.Hi, 40, Slate, SlateHi, 2f, Rime, _gAng); break;
            case Look.Spire:
                if (p.Tag == 0) Drum(_mat, p.P, p.R, foot, p.Hi, 16, Slate, SlateHi, 0f, Rime);
                else Shard(_ice, Up3(p.P, p.Lo), p.Hi - p.Lo + 9f, p.R, Vector3.Up, Ice, IceHi, 8);
                break;
            case Look.Court: Drum(_mat, p.P, p.R, foot, p.Hi, Segs, Slate, SlateHi, 1.2f); break;
            case Look.RingStep: Drum(_mat, p.P, p.R, foot, p.Hi, Segs, Stone * 0.7f, Stone, 0f, Flag); break;
            case Look.Column: case Look.Pillar: Drum(_mat, p.P, p.R, foot, p.Hi, 12, Stone, Rime * 0.9f, p.Look == Look.Pillar ? 1.5f : 0f, Rime); break;
            case Look.Post: case Look.Lamp: Drum(_mat, p.P, p.R, foot, p.Hi, 8, Iron * 3f, Silver * 0.6f, 0f, Silver); break;
            case Look.Trunk: Drum(_mat, p.P, p.R, foot, p.Hi, 7, Iron * 2.5f, Iron * 4f); break;
            case Look.Pedestal: Drum(_mat, p.P, p.R, foot, p.Hi, 12, Stone * 0.8f, Stone, 0f, Rime); break;
            case Look.Brazier: Drum(_mat, p.P, p.R, foot, p.Hi, 10, Iron * 2f, Iron * 4f, 0f, Iron); break;
            case Look.Gold:
                _mat.Lathe(new Transform3D(Basis.Identity, Up3(p.P, p.Lo)),
                    new[] { (p.R, 0f), (p.R * 0.7f, (p.Hi - p.Lo) * 0.7f), (0f, p.Hi - p.Lo + 0.15f) }, Gold * 0.7f, Gold, 14, true, 0.08f, 5, p.R);
                break;
            case Look.Fountain:
                if (p.Tag == 0)
                {
                    Drum(_mat, p.P, p.R, foot, p.Hi, 32, Stone, Rime);
                    _ice.Lathe(new Transform3D(Basis.Identity, Up3(p.P, p.Hi - 0.1f)), new[] { (p.R - 0.3f, 0f), (0f, 0f) }, Ice, IceHi, 32, false);
                }
                else Drum(_ice, p.P, p.R, foot, p.Hi, 16, Ice, IceHi, 0f, IceHi);
                break;
            case Look.Pond:
                Drum(_mat, p.P, p.R, foot, p.Hi - 0.05f, 40, Stone * 0.6f, Stone);
                _ice.Lathe(new Transform3D(Basis.Identity, Up3(p.P, p.Hi)), new[] { (p.R, 0f), (0f, 0f) }, Deep, Ice, 40, false);
                break;
            case Look.Dais:
                if (p.Shape == 1) Drum(_mat, p.P, p.R, foot, p.Hi, 28, Stone * 0.7f, Stone, 0f, Carpet);
                else Plain(_mat, p, Stone * 0.7f, Stone, Carpet);
                break;
            case Look.Beam:
                if (p.Shape == 1) Drum(_ice, p.P, p.R, p.Lo, p.Hi, 24, Ice, IceHi, 0f, Rime);
                else Plain(_mat, p, Slate, SlateHi, Rime, null, true);
                break;
            case Look.Spike:
                _ice.Lathe(p.Xf, SpikeProfile, p.Tag == 0 ? Ice : Ice * 1.15f, IceHi, 6, false);
                break;
            default:
                if (p.Shape == 1) Drum(_mat, p.P, p.R, foot, p.Hi, 10, Slate, SlateHi);
                else if (p.Shape == 0) Plain(_mat, p, Slate, SlateHi, Rime);
                break;
        }
    }

    /// <summary>The garden's dressing: clipped yews on the trunks, snow on the hedges and the ice rose.</summary>
    private void GardenLooks()
    {
        foreach (var p in Parts)
        {
            if (p.Look == Look.Trunk)
            {
                // three tiers of a clipped yew, the top one snowed on
                for (int k = 0; k < 3; k++)
                    Shard(_mat, Up3(p.P, p.Hi - 0.8f + k * 1.1f), 2.6f - k * 0.6f, 1.5f - k * 0.35f, Vector3.Up, Yew, k == 2 ? Snow : YewHi, 8);
            }
            else if (p.Look == Look.Hedge)
            {
                var (at, x, _) = Axes(p);
                int n = Mathf.Max(1, (int)(p.Sx / 1.6f));
                for (int i = 0; i < n; i++)
                    _mat.Ball(at + x * (((i + 0.5f) / n - 0.5f) * p.Sx) + Vector3.Up * p.Hi,
                        new Vector3(p.Sx / n * 1.15f, 0.35f, p.Sz * 1.05f), Snow * V(0.94f, 1.02f), 8, Face(p.Ang));
            }
        }
        // the ice rose on the pedestal under the columned canopy, lit from within
        var g = L(PlotA, PlotB);
        float y = PondY + 0.375f + 1f;
        for (int i = 0; i < 7; i++)
        {
            float a = i * Mathf.Tau / 7f;
            Shard(_ice, Up3(g, y) + Flat(Dir(a), 0f) * 0.08f, 0.5f, 0.16f, new Vector3(Mathf.Cos(a) * 0.6f, 1f, Mathf.Sin(a) * 0.6f), Ice, IceHi, 5);
        }
        _gl.Ball(Up3(g, y + 0.22f), new Vector3(0.22f, 0.3f, 0.22f), Witchlight, 8);
        Light(Up3(g, y + 0.6f), Witchlight, 12f, 1.6f, true);
    }

    /// <summary>A wolf on every WolfSpot, sitting or asleep, and four pacing the lane round the court.</summary>
    private void MakeWolves()
    {
        foreach (var (spot, y, yaw, tier) in WolfSpots)
            AddWolf(new Wolf { Mode = 0, Yaw = yaw, Home = tier }, Up3(spot, y));
        foreach (float a in new[] { -1.4f, -0.5f, 0.5f, 1.4f })
            AddWolf(new Wolf { Mode = 1, S = _gAng + a, Home = _gAng + a, Dir = a > 0 ? 1 : -1, Speed = V(1.2f, 2f) },
                At(L(CourtA, 0f) + Dir(_gAng + a) * WolfLane));
    }

    private void AddWolf(Wolf w, Vector3 at)
    {
        w.M = new WolfModel(V(1.15f, 1.35f), _wolves.Count * 1.7f)
        {
            Act = w.Mode == 1 ? WolfAct.Stand : w.Home == 3 ? WolfAct.Sleep : WolfAct.Sit
        };
        w.N = new Node3D { Name = "Wolf", Position = at, Rotation = new Vector3(0f, w.Yaw, 0f) };
        w.N.AddChild(w.M.Root);
        _near.AddChild(w.N);
        _wolves.Add(w);
    }

    /// <summary>Cold motes drifting in slow circles over the court and the terrace.</summary>
    private void MakeWisps()
    {
        var ball = new Clay { Grain = 0f };
        ball.Ball(Vector3.Zero, 0.16f, ColdPale, 6);
        var mesh = ball.Mesh(Clay.Glow);
        for (int i = 0; i < 18; i++)
        {
            bool court = i < 12;
            var c = court ? L(CourtA, 0f) + Dir(V(0f, Mathf.Tau)) * V(8f, 50f) : L(V(-105f, -75f), V(-30f, 30f));
            float y = (court ? CourtY : TerraceY) + V(1.5f, 5f);
            var n = new MeshInstance3D { Name = "Wisp", Mesh = mesh, Position = Up3(c, y), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _near.AddChild(n);
            _wisps.Add((n, c, V(1.5f, 6f), y, V(0.15f, 0.45f) * (Chance(0.5f) ? 1f : -1f), V(0f, Mathf.Tau)));
        }
    }

    // ------------------------------------------------------------------ cloth cells

    /// <summary>A short train behind the hem: u across, v back along the floor.</summary>
    private (Vector3 p, Vector3 n, Color c) SkirtHem(int u, int v)
    {
        float f = v / 6f;
        return (new Vector3((u * 2 - 1) * (0.3f + 0.12f * f), Mathf.Max(0.012f, 0.07f - 0.06f * f), 0.5f + 0.7f * f),
            Vector3.Up, Royal.Lerp(RoyalHi, f * 0.5f));
    }

    /// <summary>The cloak from the shoulders (v 0) to the hem (v 9), swept round the back (u 0..14).</summary>
    private (Vector3 p, Vector3 n, Color c) CloakPanel(int u, int v)
    {
        float a = Mathf.Lerp(-0.3f, Mathf.Pi + 0.3f, u / 14f), f = v / 9f;
        float s = Mathf.Max(0f, Mathf.Sin(a));
        float rad = Mathf.Lerp(0.24f, 0.62f + 0.42f * s * s, Mathf.Pow(f, 0.8f));
        var p = new Vector3(Mathf.Cos(a) * rad, -1.39f * f, Mathf.Sin(a) * rad * 0.9f + 0.03f * Mathf.Sin(u * 1.9f) * f);
        var n = new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)).Normalized();
        return (p, n, Royal.Lerp(RoyalHi, 0.6f * (1f - f)) * (u % 2 == 0 ? 1f : 0.92f));
    }

    /// <summary>The lap of the skirt over the seat: line gives (along, height, half width) down the drape.</summary>
    private (Vector3 p, Vector3 n, Color c) LapCell((float, float, float)[] line, Color white, Color shade, int u, int v)
    {
        var (x, y, hw) = line[v];
        float k = u / 8f * 2f - 1f;
        var p = Up3(L(x, k * hw), y - 0.03f * k * k);
        return (p, (Vector3.Up + Flat(_g, 0f) * 0.5f).Normalized(), white.Lerp(shade, Mathf.Abs(k) * 0.6f + v * 0.04f));
    }

    /// <summary>The hair behind the head: u across, v down, in locks that fade toward white.</summary>
    private (Vector3 p, Vector3 n, Color c) HairCell(Color hair, Color white, int u, int v)
    {
        float k = u / 4f * 2f - 1f, f = v / 6f;
        var p = new Vector3(k * (0.11f + 0.04f * f), -0.45f * f, 0.03f * (1f - k * k) + 0.06f * f + 0.012f * Mathf.Sin(u * 2.7f + v));
        return (p, Vector3.Back, hair.Lerp(white, f * 0.5f) * (u % 2 == 0 ? 1f : 0.9f));
    }
}
