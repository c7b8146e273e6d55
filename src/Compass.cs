/*
 * Builds the compass strip once and repositions it every frame from the player's yaw. Build
 * creates a clipped 460-pixel row with a dim band, 24 ticks, eight letters, a centre cursor and
 * two labels, and returns a View holding them; Update must then be passed that View. Update places
 * each tick and letter by its angular offset from the heading, and rewrites the heading and town
 * labels only when their text changes, as tracked in ShownHeading and ShownPlace.
 */
using Godot;

namespace ZaltaNia;

/// <summary>Heading strip at the top of the screen: 24 ticks and eight compass letters
/// slide with the player's yaw, with the heading in degrees and the nearest town named
/// below it. Ticks slide out at the clip edges so nothing pops.</summary>
public static class Compass
{
    /// <summary>
    /// The nodes from Build plus the last text written. The initial -1 never equals a real heading,
    /// which forces the first write.
    /// </summary>
    public sealed class View
    {
        public Control Root = null!;
        public Label Heading = null!, Place = null!;
        public Label[] Letters = new Label[8];
        public ColorRect[] Ticks = new ColorRect[24];
        public int ShownHeading = -1;
        public string ShownPlace = "";
    }
    static readonly string[] Names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    /// <summary>
    /// 150 degrees span the 460 px width, so one degree is about 3.07 px.
    /// </summary>
    const float Width = 460, Span = 150;   // px across; degrees across

    public static View Build(Control root)
    {
        var v = new View();
        v.Root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, ClipContents = true };
        v.Root.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        // Offsets of ±230 make the root exactly Width wide around the top centre, and ClipContents
        // cuts off anything placed beyond it.
        v.Root.OffsetLeft = -230; v.Root.OffsetRight = 230; v.Root.OffsetTop = 14; v.Root.OffsetBottom = 84;
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.32f), MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = new Vector2(0, 0), Size = new Vector2(Width, 34) };
        v.Root.AddChild(dim);
        for (int i = 0; i < 24; i++)
        {
            // Every third tick falls on a multiple of 45°, where a letter sits, so those ticks are
            // transparent.
            bool cardinal = i % 3 == 0;
            v.Ticks[i] = new ColorRect { Color = new Color(1, 1, 1, cardinal ? 0 : 0.55f),
                Size = new Vector2(2, 8), MouseFilter = Control.MouseFilterEnum.Ignore };
            v.Root.AddChild(v.Ticks[i]);
        }
        for (int i = 0; i < 8; i++)
        {
            bool major = i % 2 == 0;   // cardinals are drawn larger
            // N uses the accent colour, the other cardinals the text colour, and the
            // intercardinals the muted colour.
            var l = Ui.Lbl(Names[i], major ? 20 : 14, i == 0 ? Ui.Accent : major ? Ui.Text : Ui.Muted,
                HorizontalAlignment.Center);
            l.Size = new Vector2(40, 28); l.VerticalAlignment = VerticalAlignment.Center;
            l.MouseFilter = Control.MouseFilterEnum.Ignore;
            l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
            l.AddThemeConstantOverride("outline_size", 4);
            v.Letters[i] = l; v.Root.AddChild(l);
        }
        var cursor = new ColorRect { Color = Ui.Accent, Size = new Vector2(2, 34),
            Position = new Vector2(Width / 2 - 1, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        v.Root.AddChild(cursor);
        v.Heading = Ui.Lbl("", 13, Ui.Text, HorizontalAlignment.Center);
        v.Heading.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        v.Heading.AddThemeConstantOverride("outline_size", 4);
        v.Heading.Position = new Vector2(0, 36); v.Heading.Size = new Vector2(Width, 18);
        v.Root.AddChild(v.Heading);
        v.Place = Ui.Lbl("", 13, Ui.Muted, HorizontalAlignment.Center);
        v.Place.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        v.Place.AddThemeConstantOverride("outline_size", 4);
        v.Place.Position = new Vector2(0, 52); v.Place.Size = new Vector2(Width, 18);
        v.Root.AddChild(v.Place);
        root.AddChild(v.Root);
        return v;
    }

    public static void Update(View v, World w, Player p, bool panelOpen)
    {
        bool show = ClientSettings.Compass && !panelOpen;
        if (v.Root.Visible != show) v.Root.Visible = show;
        if (!show) return;
        // Negated yaw in degrees, plus 180 while looking back, wrapped to 0 to 360. For example, a
        // yaw of -π/2 gives 90, which puts E under the cursor.
        float facing = Mathf.PosMod(-Mathf.RadToDeg(p.Yaw) + (p.LookingBack ? 180f : 0f), 360f);
        // Ticks sit every 15° and letters every 45°; the half widths centre each item on its
        // bearing.
        for (int i = 0; i < 24; i++) Place(v.Ticks[i], i * 15f, facing, 1f, 13);
        for (int i = 0; i < 8; i++) Place(v.Letters[i], i * 45f, facing, 20f, 3);
        // The % 360 turns a rounded 360, such as from 359.6, back into 0.
        int heading = Mathf.RoundToInt(facing) % 360;
        if (heading != v.ShownHeading) { v.ShownHeading = heading; v.Heading.Text = heading + "°"; }
        // Nearest town centre wins; its distance is shown once outside the town.
        string place = "";
        if (w.Gen?.Atlas != null)
        {
            // Only horizontal distance counts; the town centre C holds world X and Z in its X and
            // Y.
            var at = p.State.Pos; Town? best = null; float bestD = float.MaxValue;
            foreach (var t in w.Gen.Atlas.Towns)
            {
                float nd = new Vector2(at.X - t.C.X, at.Z - t.C.Y).Length();
                if (nd < bestD) { bestD = nd; best = t; }
            }
            if (best != null)
                place = bestD < best.Flat + 30f ? best.Name
                    : best.Name + "  " + (bestD < 1000 ? Mathf.RoundToInt(bestD / 10) * 10 + " m" : $"{bestD / 1000:0.0} km");
        }
        if (place != v.ShownPlace) { v.ShownPlace = place; v.Place.Text = place; }
    }
    static void Place(Control c, float at, float bearing, float halfWidth, float y)
    {
        // Signed offset in -180 to 180, so bearings across north compare correctly; 10° seen from
        // a heading of 350° gives +20.
        float d = Mathf.Wrap(at - bearing, -180, 180);
        // An offset of 75° already reaches x = Width, so the 81° band lets items slide under the
        // clip edge instead of vanishing while in view.
        bool on = Mathf.Abs(d) < 81f;   // visible band
        if (c.Visible != on) c.Visible = on;
        // Centre plus the offset scaled by Width/Span, minus half the item width. E (90) at a
        // heading of 45 gives 230 + 138 - 20 = 348 for its letter.
        if (on) c.Position = new Vector2(Width / 2 + d / Span * Width - halfWidth, y);
    }
}
