/*
 * Defines the contract that player and crowd code use to drive any body each frame. Animate takes
 * the world position, pitch, crouch amount, floor contact and frame delta. The flag and item
 * properties choose the riding, gun and tool poses.
 */
using Godot;

namespace ZaltaNia;

/// <summary>Common surface across the on-foot body (human/goblin) and the dino body, so
/// player/crowd code can drive either uniformly.</summary>
public interface IBody
{
    Node3D Root { get; }

    /// <summary>Swap the body's meshes into/out of shadow-cast-only (duplicated-cast FP-leg shadow).</summary>
    void SetShadowsOnly(bool shadowsOnly);

    void Animate(Vector3 worldPos, float pitch, float crouch, bool onFloor, float dt);

    // vehicle hook - dino only animates while riding; human/goblin ignore
    bool Riding { get; set; }

    // gun hold (dino ignores, or may pose its own arm/head)
    bool Armed { get; set; }
    ItemId Gun { get; set; }
    bool Sprinting { get; set; }
    Transform3D? GunHold { get; }

    // mining hold (the body's held melee tool; dino ignores)
    ItemId Tool { get; set; }
}
