/*
 * Forwards riding, arming, item and sprint state to a wrapped RealBody, which keeps all pose
 * state, and adds a WizardOutfit on top. Each constructor call seeds the rig's idle variation from
 * a counter shared by all instances.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// Hooded wizard. Wraps RealBody (which provides Root/Bones/Animate/Riding/
/// Armed/Gun/Sprinting and skeleton IK) so the model rides, holds items and sprints
/// like the body it wraps, and dresses it with a WizardOutfit.
/// </summary>
public sealed class WizardBody : IBody
{
    /// <summary>
    /// Counts every WizardBody ever constructed and is never reset.
    /// </summary>
    static int _made;
    public RealBody Inner { get; }
    public WizardOutfit Outfit { get; }
    public Node3D Root => Inner.Root;

    public bool Riding { get => Inner.Riding; set => Inner.Riding = value; }
    public bool Armed { get => Inner.Armed; set => Inner.Armed = value; }
    public ItemId Gun { get => Inner.Gun; set => Inner.Gun = value; }
    public ItemId Tool { get => Inner.Tool; set => Inner.Tool = value; }
    public bool Sprinting { get => Inner.Sprinting; set => Inner.Sprinting = value; }
    public Transform3D? GunHold => Inner.GunHold;

    public WizardBody(RealBody rb, Appearance look)
    {
        Inner = rb;
        // Seeds step by 2.39 and wrap below 40: the first body gets 0, the second 2.39, and the
        // 18th gets 17*2.39 = 40.63, which wraps to 0.63.
        rb.Alive = 1f; rb.AliveSeed = (_made++ * 2.39f) % 40f;
        Outfit = new WizardOutfit(rb, look, false);
    }

    public void SetShadowsOnly(bool shadowsOnly)
    {
        var mode = shadowsOnly ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly
                               : GeometryInstance3D.ShadowCastingSetting.On;
        // Searches recursively and includes unowned nodes (owned false), so every mesh under Root
        // is switched.
        foreach (Node n in Root.FindChildren("*", "MeshInstance3D", true, false))
            ((MeshInstance3D)n).CastShadow = mode;
    }

    public void Animate(Vector3 worldPos, float pitch, float crouch, bool onFloor, float dt)
    {
        Inner.Animate(worldPos, pitch, crouch, onFloor, dt);
        // The outfit gets only position and time, not pitch, crouch or floor state.
        Outfit.Update(worldPos, dt);
    }
}
