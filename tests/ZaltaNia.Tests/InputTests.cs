/*
 * Input reaching the game: after InputSetup.Ensure a key event parsed by the engine presses
 * the action bound to that key, and after InputSetup.Rebind the new key presses it and the old one
 * no longer does; reload and rotate move together when a clash would leave one sharing a key.
 */
using System.IO;
using Godot;
using Xunit;
using ZaltaNia;

// Parsed events go to the running scene tree, so this runs alone, not beside the tests that run trees.
[CollectionDefinition("Input", DisableParallelization = true)]
public class InputCollection
{
}

[Collection("Input")]
public class InputTests
{
    static InputTests()
    {
        // Rebind saves the settings: they go to a fresh user:// folder.
        if (System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zaltania-input").FullName);
    }

    static bool Press(Key key, string action)
    {
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = true });
        bool on = Input.IsActionPressed(action);
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = false });
        return on;
    }

    [Fact]
    public void BoundKeyPressesItsActionAndRebindMovesIt()
    {
        // An empty tree of its own receives the events.
        var tree = new SceneTree();
        tree._Initialize();
        InputSetup.Ensure();
        Key old = InputSetup.KeyOf("map");
        Assert.True(Press(old, "map"));
        InputSetup.Rebind("map", Key.K);
        try
        {
            Assert.True(Press(Key.K, "map"));
            Assert.False(Press(old, "map"));
            // Reload moved onto interact's key takes rotate, its partner on R, along, so interact
            // has R alone.
            Key e = InputSetup.KeyOf(InputSetup.Interact), r = InputSetup.KeyOf("reload");
            InputSetup.Rebind("reload", e);
            Assert.Equal((e, r), (InputSetup.KeyOf(InputSetup.Rotate), InputSetup.KeyOf(InputSetup.Interact)));
            InputSetup.Rebind("reload", r);
            Assert.Equal((r, e), (InputSetup.KeyOf(InputSetup.Rotate), InputSetup.KeyOf(InputSetup.Interact)));
        }
        finally
        {
            InputSetup.Rebind("map", old);
            tree._Finalize();
        }
    }
}
