/*
 * The splash screen that Boot routes to on a normal start: the studio's name and the game's title
 * on a dark backdrop, built in code, shown for a moment and then replaced by the main menu. A key
 * press or a click moves on at once; either way the menu is asked for only once.
 */
using Godot;

namespace ZaltaNia;

public partial class Splash : Control
{
    private const double ShowSeconds = 2.5;
    private bool _gone;

    public override void _Ready()
    {
        Theme = Ui.Theme;
        Ui.FullRect(this);
        Input.MouseMode = Input.MouseModeEnum.Visible;

        var bg = new ColorRect { Color = new Color("0b120e"), MouseFilter = MouseFilterEnum.Ignore };
        Ui.FullRect(bg);
        AddChild(bg);

        var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        Ui.FullRect(col);
        col.AddThemeConstantOverride("separation", 10);
        AddChild(col);
        col.AddChild(Ui.Lbl(Game.Studio.ToUpper(), 18, Ui.Muted, HorizontalAlignment.Center));
        col.AddChild(Ui.Lbl(Game.Codename.ToUpper(), 72, Ui.Text, HorizontalAlignment.Center));
        col.AddChild(Ui.Lbl(Game.Version, 14, Ui.Muted, HorizontalAlignment.Center));

        GetTree().CreateTimer(ShowSeconds).Timeout += GoOn;
    }

    public override void _Input(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true } || e is InputEventMouseButton { Pressed: true })
            GoOn();
    }

    private void GoOn()
    {
        if (_gone) return;
        _gone = true;
        Game.Log("Splash done: opening the main menu.");
        Scenes.Go(Boot.MenuScene);
    }
}
