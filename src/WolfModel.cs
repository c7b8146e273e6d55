/*
 * Builds a grey wolf from separately posed Clay meshes and animates it in code. The constructor
 * builds a node tree under Root: a body pivot with neck fur, a head with a hinged jaw, a two-node
 * tail and four two-segment legs. Animate must run every frame. It eases hidden 0..1 state values
 * toward the pose that Act asks for, then sets every rotation again from those values, the gait
 * phase and the caller's LookYaw and LookPitch.
 */
using Godot;

namespace ZaltaNia;

/// <summary>The grey enemy wolf: a quadruped built from clay meshes. It has two hind and two front legs, each with an upper and a
/// lower segment, plus a head, a jaw and a two-part tail. All of them are separate nodes, so the pose is driven from code.</summary>
public sealed class WolfModel
{
  static readonly Color Fur = new(0.72f, 0.75f, 0.82f), Shade = new(0.42f, 0.48f, 0.6f), Back = new(0.40f, 0.44f, 0.54f), Sock = new(0.56f, 0.6f, 0.7f),
    Dark = new(0.05f, 0.05f, 0.07f), Eye = new(0.45f, 0.9f, 1.0f), Gum = new(0.35f, 0.10f, 0.12f), Tooth = new(0.95f, 0.95f, 0.9f);
  /// <summary>
  /// Hip and HipZ place the body pivot in root space; Upper and Lower are the leg segment lengths,
  /// so each knee sits Upper below its joint.
  /// </summary>
  const float Hip = 0.8f, HipZ = 0.42f, ShoulderZ = -0.30f, Upper = 0.42f, Lower = 0.40f;

  public Node3D Root { get; }
  public WolfAct Act;
  /// <summary>
  /// Set by the caller; Animate clamps yaw to ±1.2 and pitch to -0.5..0.6 and eases both to zero
  /// while asleep.
  /// </summary>
  public float LookYaw, LookPitch;
  readonly Node3D _body, _head, _jaw, _tail, _tail2;
  readonly Node3D[] _up = new Node3D[4], _low = new Node3D[4];   // leg order: LH, RH, LF, RF
  readonly float _seed;
  /// <summary>
  /// _sit, _lie and _alert ease toward 0 or 1 and so stay within 0..1; _amp is the eased gait size,
  /// up to 1.2; _phase is the unbounded gait angle.
  /// </summary>
  float _phase, _amp, _sit, _lie, _alert, _yaw, _pitch;

  public WolfModel(float size = 1.25f, float seed = 0f)
  {
    Root = new Node3D { Name = "Wolf" }; Act = WolfAct.Stand;
    _seed = seed;
    Root.Scale = Vector3.One * size;

    // The body: a deep chest, a ruff, a dark saddle and the neck
    _body = new Node3D { Name = "Body", Position = new Vector3(0, Hip, HipZ) }; Root.AddChild(_body);
    // The body node sits at (0, Hip, HipZ), and adding pv cancels that, so the coordinates below
    // read as root space: the head at pv + (0, 1.18, -0.8) ends up at (0, 1.18, -0.8).
    Vector3 pv = new(0, -Hip, -HipZ);                       // move the build onto the body pivot
    Clay w = new() { Grain = 0.09f };
    w.Ball(pv + new Vector3(0, 0.84f, ShoulderZ), new(0.50f, 0.60f, 0.70f), Shade, 12, null, Fur);   // chest, deep
    w.Tube(pv + new Vector3(0, 0.82f, -0.25f), pv + new Vector3(0, Hip, 0.36f), 0.25f, 0.21f, Shade, 10, false, Fur);   // ruff pulling forward
    w.Ball(pv + new Vector3(0, Hip, 0.36f), new(0.44f, 0.50f, 0.52f), Shade, 10, null, Fur);        // grown-in nape, tight behind the head
    w.Ball(pv + new Vector3(0, 1.03f, 0.02f), new Vector3(0.26f, 0.10f, 0.95f), Back, 8);       // dark saddle
    w.Tube(pv + new Vector3(0, 0.92f, -0.48f), pv + new Vector3(0, 1.16f, -0.80f), 0.21f, 0.15f, Fur, 9, false);   // neck
    for (int i = 0; i < 14; i++)                           // fur tufts ringing the neck
    {
      // z cycles through 0, 0.12 and 0.24, so every third tuft is staggered. For example, i = 4
      // gives z = 0.12, which lifts the tuft 0.048 and sets its depth to -0.68 before pv.
      float a = i * Mathf.Tau / 14, z = i % 3 * 0.12f;
      Vector3 p = pv + new Vector3(Mathf.Cos(a) * 0.17f, 1f + Mathf.Sin(a) * 0.17f + z * 0.40f, -0.56f - z);
      w.Lathe(new Transform3D(new Basis(new Quaternion(Vector3.Up, new Vector3(Mathf.Cos(a), Mathf.Sin(a) + 0.2f, 0.9f).Normalized())), p),
        [(0.07f, 0f), (0.045f, 0.13f), (0f, 0.26f)], Fur, Fur * 1.08f, 4, false);
    }
    _body.AddChild(new MeshInstance3D { Mesh = w.Mesh() });

    _head = new Node3D { Name = "Head", Position = pv + new Vector3(0, 1.18f, -0.8f) }; _body.AddChild(_head);
    Clay c = new() { Grain = 0.06f }, eyes = new() { Grain = 0 };
    c.Ball(new(0, 0.02f, -0.04f), new Vector3(0.30f, 0.27f, 0.32f), Fur, 10);                    // skull
    c.Lathe(new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2 + 0.12f), new(0, -0.01f, -0.12f)),
      [(0.105f, 0f), (0.085f, 0.16f), (0.06f, 0.30f), (0.045f, 0.34f), (0f, 0.355f)], Fur, Fur * 0.96f, seg: 8);  // muzzle
    c.Ball(new(0, -0.035f, -0.465f), new Vector3(0.07f, 0.055f, 0.06f), Dark, 6);               // nose
    foreach (float s in new[] { 1f, -1f })
    {
      c.Lathe(new Transform3D(new Basis(Vector3.Back, -s * 0.28f) * new Basis(Vector3.Right, -0.15f), new(s * 0.10f, 0.11f, 0.02f)),
        [(0.065f, 0f), (0.05f, 0.09f), (0f, 0.19f)], Fur, Back, seg: 5);                     // ears splayed OUT + back
      eyes.Ball(new(s * 0.085f, 0.055f, -0.155f), new Vector3(0.042f, 0.032f, 0.030f), Eye, 6);  // the eye GLOWS
      c.Ball(new(s * 0.085f, 0.085f, -0.150f), new(0.07f, 0.03f, 0.05f), Back, 5, new Basis(Vector3.Back, -s * 0.35f));  // brow, tilted outward: the predator stare
      c.Ball(new(s * 0.12f, -0.030f, 0f), new Vector3(0.14f, 0.2f, 0.2f), Fur, 6);              // cheek taking the muzzle taper in
    }
    // One ArrayMesh holds both builds: the fur, nose, ears and brows use Clay.Mat, and the
    // gloss-free eyes use Clay.Glow.
    var hm = new ArrayMesh(); c.AddTo(hm, Clay.Mat); eyes.AddTo(hm, Clay.Glow); _head.AddChild(new MeshInstance3D { Mesh = hm });
    _jaw = new Node3D { Name = "Jaw", Position = new Vector3(0, -0.075f, -0.13f) }; _head.AddChild(_jaw);
    Clay j = new() { Grain = 0.05f };
    j.Lathe(new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2) * Basis.FromScale(new Vector3(1, 1, 0.5f)), Vector3.Zero),
      [(0.075f, 0f), (0.055f, 0.20f), (0.035f, 0.29f), (0f, 0.30f)], Fur * 0.9f, Fur, seg: 7);   // jaw
    j.Ball(new(0, 0.022f, -0.14f), new Vector3(0.070f, 0.012f, 0.24f), Gum, 6);                 // gum line
    foreach (float s in new[] { 1f, -1f })
      j.Tube(new(s * 0.030f, 0.02f, -0.26f), new(s * 0.030f, 0.075f, -0.265f), 0.012f, 0, Tooth, 4);  // fangs
    _jaw.AddChild(new MeshInstance3D { Mesh = j.Mesh() });

    _tail = new Node3D { Name = "Tail", Position = pv + new Vector3(0, 0.9f, 0.58f) }; _body.AddChild(_tail);
    Clay t = new() { Grain = 0.09f };
    t.Tube(Vector3.Zero, new(0, -0.20f, 0.26f), 0.085f, 0.11f, Fur, 7);                 // tail base
    _tail.AddChild(new MeshInstance3D { Mesh = t.Mesh() });
    // Placed at the base tube's far end, so the brush bends there when Animate rotates _tail2.
    _tail2 = new Node3D { Position = new Vector3(0, -0.20f, 0.26f) }; _tail.AddChild(_tail2);
    Clay t2 = new() { Grain = 0.09f };
    t2.Lathe(new Transform3D(new Basis(new Quaternion(Vector3.Up, new Vector3(0, -0.72f, 0.69f).Normalized())), Vector3.Zero),
      [(0.11f, 0f), (0.13f, 0.16f), (0.08f, 0.36f), (0f, 0.48f)], Fur, Shade, seg: 7);  // brush: dark-tipped
    _tail2.AddChild(new MeshInstance3D { Mesh = t2.Mesh() });

    // legs — [0..1] hind, [2..3] front; each an upper segment with the lower one hung from its knee
    for (int i = 0; i < 4; i++)
    {
      bool hind = i < 2; float s = i % 2 == 0 ? -1 : 1;
      _up[i] = new Node3D { Position = pv + new Vector3(s * (hind ? 0.15f : 0.14f), hind ? 0.82f : Hip, hind ? ShoulderZ : HipZ) };
      _body.AddChild(_up[i]);
      Clay u = new() { Grain = 0.08f };
      // The tube ends at the same point where the lower node is placed below, so the lower segment
      // hangs from it; change the two together.
      u.Tube(new(0, 0.06f, 0), new(0, -Upper, hind ? 0.03f : -0.05f), hind ? 0.10f : 0.13f, 0.065f, Fur, 7, caps: true, top: Fur);
      _up[i].AddChild(new MeshInstance3D { Mesh = u.Mesh() });
      _low[i] = new Node3D { Position = new Vector3(0, -Upper, hind ? 0.03f : -0.05f) }; _up[i].AddChild(_low[i]);
      Clay l = new() { Grain = 0.08f };
      l.Tube(Vector3.Zero, new(0, -Lower + 0.05f, hind ? -0.03f : 0.05f), 0.06f, 0.045f, Fur, 6, caps: true, top: Sock);
      l.Ball(new(0, -Lower - 0.005f, (hind ? -0.03f : 0.05f) - 0.05f), new Vector3(0.12f, 0.09f, 0.18f), Sock, 6);   // cuffed hock/pastern
      _low[i].AddChild(new MeshInstance3D { Mesh = l.Mesh() });
    }
    // One step at rest gives the parts their standing pose, such as the front legs' bent knee,
    // before the first frame.
    Animate(0, 0.02f, 0);
  }

  /// <summary>Eases toward the current act and poses the body, legs, head, jaw and tail. <paramref name="t"/> is the time,
  /// <paramref name="dt"/> the frame step and <paramref name="speed"/> the ground speed, which drives the gait.</summary>
  public void Animate(float t, float dt, float speed)
  {
    float ns = Root.Scale.X; bool idle = Act is WolfAct.Stand or WolfAct.Sit;
    // Easing that does not depend on frame rate: at 60 fps k is about 0.08, so each frame closes
    // 8% of the gap; sit and lie use 0.6k and blend more slowly.
    float k = 1 - Mathf.Exp(-dt * 5);
    // The amplitude follows speed only while standing. With size 1.25, a speed of 3.25 gives
    // exactly 1. At speed 0 it settles at 0.25, but _phase stops advancing, so the legs hold still
    // instead of stepping.
    _amp = Mathf.Lerp(_amp, Act == WolfAct.Stand ? Mathf.Clamp(speed / (2.6f * ns), 0.25f, 1.2f) : 0, k);
    _sit = Mathf.Lerp(_sit, Act == WolfAct.Sit ? 1 : 0, k * 0.6f); _lie = Mathf.Lerp(_lie, Act == WolfAct.Sleep ? 1 : 0, k * 0.6f);
    _alert = Mathf.Lerp(_alert, Act == WolfAct.Alert ? 1 : 0, k);
    _phase += dt * speed / ns * 3.3f;
    float brt = Mathf.Sin(t * (Act == WolfAct.Sleep ? 0.9f : 2.1f) + _seed);
    // The legs and head subtract lean below, so they stay upright while the body tilts for sitting
    // or alert.
    float lean = 0.62f * _sit - 0.10f * _alert;
    _body.Position = new Vector3(0, Hip - 0.36f * _sit - 0.50f * _lie + 0.025f * _amp * Mathf.Sin(_phase * 2) + 0.004f * brt, HipZ - 0.1f * _sit);
    _body.Rotation = new Vector3(lean, 0, 0.02f * _amp * Mathf.Sin(_phase));
    _body.Scale = new Vector3(1 + 0.012f * brt, 1 + 0.012f * brt, 1);
    for (int i = 0; i < 4; i++)
    {
      bool hind = i < 2;
      float oi = i is 0 or 3 ? 0 : Mathf.Pi, sw = Mathf.Sin(_phase + oi);   // diagonal pairs move together
      // The knee bends only while the cosine is positive, which is half of each cycle. At phase 0,
      // up = 0 and lo = -0.95 × _amp. A quarter cycle later, up = 0.55 × _amp and the knee is
      // straight.
      float up = sw * 0.55f * _amp, lo = -Mathf.Max(0, Mathf.Cos(_phase + oi)) * 0.95f * _amp;
      if (!hind) { up += 0.28f; lo -= 0.50f; }          // front legs stand with a bent knee
      if (hind)
      { up += -lean + 1.25f * _lie; lo += -0.15f * _lie; }
      else
      { up += -lean + 1.15f * _sit + 1.05f * _lie; lo += -1.75f * _sit - 1.6f * _lie; }
      _up[i].Rotation = new Vector3(up, 0, 0); _low[i].Rotation = new Vector3(lo, 0, 0);
    }
    // The head follows the look, eased in and clamped; while it sleeps it looks straight ahead.
    _yaw = Mathf.Lerp(_yaw, Act == WolfAct.Sleep ? 0 : Mathf.Clamp(LookYaw, -1.2f, 1.2f), k * 0.8f);
    _pitch = Mathf.Lerp(_pitch, Act == WolfAct.Sleep ? 0 : Mathf.Clamp(LookPitch, -0.5f, 0.6f), k * 0.8f);
    float idle_glance = idle ? Mathf.Sin(t * 0.33f + _seed * 2) * 0.25f : 0;
    _head.Rotation = new Vector3(-lean + _pitch - 0.38f * _alert - 0.75f * _lie + 0.05f * _amp * Mathf.Sin(_phase * 2 + 1), _yaw + idle_glance * (1 - _alert), 0);
    // Scaled by (1 - _lie), so the jaw shuts fully in sleep; fully alert at rest it opens to 0.36
    // rad.
    _jaw.Rotation = new Vector3(-(0.06f + 0.30f * _alert + 0.10f * _amp * (0.5f + 0.5f * brt)) * (1 - _lie), 0, 0);   // OPEN on alert, not shut: pant when it runs
    _tail.Rotation = new Vector3(0.25f * _amp - 0.50f * _sit - 0.35f * _alert, Mathf.Sin(t * 1.7f + _seed) * (0.12f + 0.20f * _amp) * (1 - _lie), 0);
    // Same wag rate as the base but 0.8 rad behind it, so the tip trails.
    _tail2.Rotation = new Vector3(0.2f * _amp + 0.3f * _lie, Mathf.Sin(t * 1.7f + _seed - 0.8f) * 0.2f * (1 - _lie), 0);
  }
}
