/*
 * Builds a wizard costume from generated meshes and pins each piece to a bone of the body's
 * Skeleton3D, then keeps the loose parts moving. The constructor looks up the bones it needs and
 * always builds the arm pieces; the torso, legs, hood, beard and skirt are built only when the
 * outfit is not arms-only. Each piece is gathered in a Kit of four Clay layers, turned into one
 * ArrayMesh by MeshOf, and parented by Hang so that geometry authored in skeleton rest space
 * follows its bone. Update must be called every frame with the world position and delta time. It
 * derives velocity, drives a damped drag offset, rebuilds the skirt at a distance-based rate, and
 * turns the hung beard, braid and hood-tip nodes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia
{
  /// <summary>
  /// Procedural wizard costume attached to a rigged body: sleeves, gauntlets, belted torso, mantle,
  /// boots and a hood with chin and beard, plus a per-frame skirt mesh and swinging beard/braid pieces.
  /// </summary>
  public sealed class WizardOutfit
  {
    private readonly RealBody _rb;
    private readonly Skeleton3D _sk;
    /// <summary>
    /// Palette index into Wizard.Robe and Wizard.Trim; the potion and gem colours step two and
    /// three entries on from it, wrapping modulo 6.
    /// </summary>
    private readonly int _robe;
    private readonly Wizard.ChinDef _chin;
    private readonly Color _main;
    private readonly Color _trim;
    private readonly bool _armsOnly;
    /// <summary>
    /// Both stay null when the outfit is arms-only or any skirt bone is missing, and Skirt returns
    /// early in that case.
    /// </summary>
    private MeshInstance3D _skirt;
    private ArrayMesh _skirtMesh;
    /// <summary>
    /// Spring-driven offset that lags opposite to body movement, in skeleton-local units, capped at
    /// length 0.25; it feeds the skirt drape, the beard sway and the hood tip.
    /// </summary>
    private Vector3 _drag;
    private Vector3 _dragVel;
    /// <summary>
    /// Previous world position; _hasLast is false until the first Update, so the first frame's
    /// velocity is zero.
    /// </summary>
    private Vector3 _lastPos;
    private bool _hasLast;
    /// <summary>
    /// Running time that drives every sine wobble.
    /// </summary>
    private float _t;
    /// <summary>
    /// Smoothed horizontal speed in the body frame; only the hood tip reads it.
    /// </summary>
    private float _speed;
    /// <summary>
    /// Per-instance phase offset added to every wobble so that outfits do not swing in step; see
    /// the constructor for how it is derived.
    /// </summary>
    private readonly float _seed;
    private Node3D _hoodTip;
    /// <summary>
    /// Number of Update calls so far, used to throttle skirt rebuilds; _count is the number of
    /// outfits constructed.
    /// </summary>
    private int _frame;
    private static int _count;
    /// <summary>
    /// Front-to-back squash applied to the torso lathes, the belt studs and the skirt waist ring,
    /// turning circles into ovals.
    /// </summary>
    private const float Deep = 0.64f;
    /// <summary>
    /// Columns around the skirt ring; the angle and centroid code in Skirt divides by the literal
    /// 48, so the two must stay equal.
    /// </summary>
    private const int SkU = 48;
    /// <summary>
    /// Bone indices; -1 means the bone was not found, and the skirt is built only when all eight
    /// leg, spine and pelvis bones exist.
    /// </summary>
    private int _iSpine = -1;
    private int _iPelvis = -1;
    private int _iHead = -1;
    private readonly int[] _iThigh = new int[2];
    private readonly int[] _iCalf = new int[2];
    private readonly int[] _iFoot = new int[2];
    /// <summary>
    /// Pieces swung by Update: Dir is the rest hanging direction, Follow the fraction of the head's
    /// turn that is undone, Wobble the sine amplitude and Phase the per-piece time offset.
    /// </summary>
    private readonly List<(Node3D Node, Vector3 Dir, float Follow, float Wobble, float Phase)> _hung = new List<(Node3D Node, Vector3 Dir, float Follow, float Wobble, float Phase)>();
    /// <summary>
    /// Field initialisers run before the constructor body increments _count, so this is the
    /// outfit's zero-based index; it offsets the skirt refresh frame so that distant outfits do not
    /// all rebuild on the same frame.
    /// </summary>
    private readonly int _stagger = _count;

    /// <summary>
    /// Hood ellipsoid centre and semi-axes in skeleton rest space.
    /// </summary>
    private static readonly Vector3 HoodC = new Vector3(0f, 1.69f, 0.008f);
    private static readonly Vector3 HoodR = new Vector3(0.15f, 0.172f, 0.196f);
    /// <summary>
    /// The brim and under-chin points bound the hood opening. MouthN is the segment between them
    /// turned a quarter turn in the YZ plane, (0, -0.098, 0.17) before normalising, so it points
    /// forward and slightly down. MouthP is the segment's midpoint.
    /// </summary>
    private static readonly Vector3 BrimAt = new Vector3(0f, 1.722f, 0.196f);
    private static readonly Vector3 UnderAt = new Vector3(0f, 1.552f, 0.098f);
    private static readonly Vector3 MouthN = new Vector3(0f, -(BrimAt.Z - UnderAt.Z), BrimAt.Y - UnderAt.Y).Normalized();
    private static readonly Vector3 MouthP = (BrimAt + UnderAt) * 0.5f;
    /// <summary>
    /// Each skirt row sits at a LegAt fraction of the hip-to-ankle length and has the LegR radius
    /// of the same index, so the two arrays must stay the same length.
    /// </summary>
    private static readonly float[] LegAt = { 0.2f, 0.36f, 0.44f, 0.52f, 0.6f, 0.68f, 0.8f, 0.862f, 0.878f, 0.925f };
    private static readonly float[] LegR = { 0.124f, 0.13f, 0.134f, 0.14f, 0.147f, 0.156f, 0.174f, 0.186f, 0.189f, 0.198f };

    public WizardOutfit(RealBody rb, Appearance look, bool armsOnly)
    {
      _rb = rb;
      _sk = rb.Sk;
      _robe = Wizard.RobeOf(look);
      _chin = Wizard.Chins[Wizard.ChinOf(look)];
      _main = Wizard.Robe[_robe];
      _trim = Wizard.Trim[_robe];
      // Spreads instances over 0 to 30; for example the outfit built third (count 2) gets 3.4, and
      // the eighteenth (count 17) gets 28.9 % 30 = 28.9.
      _seed = _count++ * 1.7f % 30f;
      _armsOnly = armsOnly;
      rb.Model.KeepOnly(n => n.Contains(" Hand") || n.Contains("Finger"), Wizard.GloveMat);
      _iSpine = _sk.FindBone("Bip01 Spine");
      _iPelvis = _sk.FindBone("Bip01 Pelvis");
      _iHead = _sk.FindBone("Bip01 Head");
      for (int side = 0; side < 2; side++)
      {
        string s = side == 0 ? "L" : "R";
        _iThigh[side] = _sk.FindBone("Bip01 " + s + " Thigh");
        _iCalf[side] = _sk.FindBone("Bip01 " + s + " Calf");
        _iFoot[side] = _sk.FindBone("Bip01 " + s + " Foot");
      }
      // Arms come first and always; everything below depends on the full body.
      Arms();
      if (!armsOnly)
      {
        Torso();
        Legs();
        Head();
        // Skirt reads the poses of all these bones without checking them, so the skirt is created
        // only when every index is valid.
        if (_iSpine >= 0 && _iPelvis >= 0 && _iThigh[0] >= 0 && _iThigh[1] >= 0 && _iCalf[0] >= 0 && _iCalf[1] >= 0 && _iFoot[0] >= 0 && _iFoot[1] >= 0)
        {
          _skirtMesh = new ArrayMesh();
          _skirt = new MeshInstance3D { Name = "Skirt", Mesh = _skirtMesh, ExtraCullMargin = 3f };
          _sk.AddChild(_skirt);
          // Builds the first skirt from the current pose so that it exists before Update throttles
          // rebuilds.
          Skirt(0f);
        }
      }
    }

    /// <summary>
    /// Callers treat a Vector3.Zero result as a missing bone and skip that limb.
    /// </summary>
    private Vector3 Rest(string bone)
    {
      int idx = _sk.FindBone(bone);
      if (idx < 0)
        return Vector3.Zero;
      return _sk.GetBoneGlobalRest(idx).Origin;
    }

    /// <summary>
    /// Returns the rotation that carries +Y onto dir. A shortest-arc rotation between nearly
    /// opposite vectors has no unique axis, so a straight-down dir instead gets a half turn about
    /// X.
    /// </summary>
    private static Basis Up(Vector3 dir)
    {
      dir = dir.Normalized();
      if (dir.Y < -0.9995f)
        return new Basis(Vector3.Right, Mathf.Pi);
      return new Basis(new Quaternion(Vector3.Up, dir));
    }

    /// <summary>
    /// Meshes are authored in skeleton rest space. The holder carries the inverse of the bone's
    /// rest transform, so once the attachment applies the bone's pose the geometry lands where the
    /// bone now is. If the bone is missing, an empty holder with no parent and no mesh is returned,
    /// and callers may still add children to it.
    /// </summary>
    private Node3D Hang(string bone, Kit kit, string name)
    {
      int idx = _sk.FindBone(bone);
      var holder = new Node3D { Name = name };
      if (idx < 0)
        return holder;
      var attach = new BoneAttachment3D { Name = "On " + bone, BoneName = bone };
      _sk.AddChild(attach);
      holder.Transform = _sk.GetBoneGlobalRest(idx).AffineInverse();
      attach.AddChild(holder);
      holder.AddChild(new MeshInstance3D { Name = "Mesh", Mesh = MeshOf(kit), ExtraCullMargin = 2.5f });
      return holder;
    }

    /// <summary>
    /// Adds one surface per layer in the fixed order cloth, metal, skin, void, each with its own
    /// Wizard material.
    /// </summary>
    private static ArrayMesh MeshOf(Kit kit)
    {
      var mesh = new ArrayMesh();
      kit.Cloth.AddTo(mesh, Wizard.ClothMat);
      kit.Metal.AddTo(mesh, Wizard.MetalMat);
      kit.Skin.AddTo(mesh, Wizard.SkinMat);
      kit.Void.AddTo(mesh, Wizard.VoidMat);
      return mesh;
    }

    /// <summary>
    /// Emits an nu by nv grid one cell at a time. The cell indices are copied so that each lambda
    /// captures this cell rather than the loop variables. col receives the cell's own corner (pu,
    /// pv) as well as the sampled corner, which allows flat per-cell colours.
    /// </summary>
    private static void Quads(Clay clay, int nu, int nv, Func<int, int, Vector3> pos, Func<int, int, Vector3> nrm, Func<int, int, int, int, Color> col)
    {
      for (int v = 0; v < nv; v++)
      {
        for (int u = 0; u < nu; u++)
        {
          int pu = u;
          int pv = v;
          clay.Sheet(1, 1, (du, dv) => (pos(pu + du, pv + dv), nrm(pu + du, pv + dv), col(pu, pv, pu + du, pv + dv)), null);
        }
      }
    }

    private void Arms()
    {
      foreach (string s in new[] { "L", "R" })
      {
        Vector3 shoulder = Rest("Bip01 " + s + " UpperArm");
        Vector3 elbow = Rest("Bip01 " + s + " Forearm");
        Vector3 wrist = Rest("Bip01 " + s + " Hand");
        // A limb is skipped entirely when any of its three rest joints is missing.
        if (shoulder == Vector3.Zero || elbow == Vector3.Zero || wrist == Vector3.Zero)
          continue;
        Vector3 upperDir = (elbow - shoulder).Normalized();
        Vector3 foreDir = (wrist - elbow).Normalized();
        float foreLen = (wrist - elbow).Length();

        var upper = new Kit();
        upper.Cloth.Ball(shoulder, new Vector3(0.176f, 0.176f, 0.176f), _main * 0.86f, 12, null, _main * 1.05f);
        upper.Cloth.Tube(shoulder + upperDir * 0.03f, elbow + upperDir * 0.01f, 0.088f, 0.082f, _main * 0.9f, 12, false, _main);
        upper.Cloth.Torus(new Transform3D(Up(upperDir), shoulder + upperDir * 0.15f), 0.0885f, 0.0085f, _trim * 1.2f, 14, 6);
        upper.Metal.Torus(new Transform3D(Up(upperDir), shoulder + upperDir * 0.162f), 0.088f, 0.004f, Wizard.Gold, 14, 5);
        Hang("Bip01 " + s + " UpperArm", upper, "UpperSleeve");

        var sleeve = new Kit();
        // The cuff flares wider in the full outfit than in arms-only mode.
        float cuff = _armsOnly ? 0.086f : 0.104f;
        sleeve.Cloth.Ball(elbow, 0.168f, _main * 0.95f, 10);
        var frame = new Transform3D(Up(foreDir), elbow);
        // The sleeve stops 0.03 short of the wrist. Profile pairs read as a radius and then a
        // distance along the frame's +Y, which Up aims down the forearm.
        float len = foreLen - 0.03f;
        sleeve.Cloth.Lathe(frame, new (float, float)[] { (0.082f, 0f), (0.082f, len * 0.3f), (Mathf.Lerp(0.082f, cuff, 0.45f), len * 0.66f), (cuff, len - 0.04f) }, _main, _main * 0.86f, 14, true, 0f, 3, 0f);
        sleeve.Cloth.Lathe(frame, new (float, float)[] { (cuff, len - 0.04f), (cuff + 0.005f, len - 0.036f), (cuff + 0.006f, len - 0.004f), (cuff + 0.002f, len), (cuff - 0.008f, len - 0.004f) }, _trim * 1.15f, _trim * 1.4f, 14, true, 0f, 3, 0f);
        sleeve.Metal.Torus(new Transform3D(Up(foreDir), elbow + foreDir * (len - 0.041f)), cuff + 0.003f, 0.005f, Wizard.Gold, 14, 5);
        // Lining closes to radius 0 inside the cuff, so the open end shows Wizard.Lining rather
        // than a hole.
        sleeve.Cloth.Lathe(frame, new (float, float)[] { (cuff - 0.008f, len - 0.004f), (cuff - 0.018f, len - 0.05f), (0f, len - 0.062f) }, Wizard.Lining, null, 14, true, 0f, 3, 0f);
        Hang("Bip01 " + s + " Forearm", sleeve, "Sleeve");

        int hand = _sk.FindBone("Bip01 " + s + " Hand");
        if (hand >= 0)
        {
          Transform3D handRest = _sk.GetBoneGlobalRest(hand);
          // The hand's local X axis is taken as the direction along the hand. The glove frame
          // starts 0.022 past the wrist and is flipped to -along, so its profile runs back toward
          // the elbow.
          Vector3 along = handRest.Basis.X.Normalized();
          var glove = new Kit();
          var gloveFrame = new Transform3D(Up(-along), wrist + along * 0.022f);
          glove.Cloth.Lathe(gloveFrame, new (float, float)[] { (0.033f, 0f), (0.036f, 0.03f), (0.045f, 0.072f), (0.05f, 0.086f), (0.047f, 0.09f), (0.04f, 0.082f) }, Wizard.Leather, Wizard.Leather * 0.8f, 10, true, 0f, 3, 0f);
          // The gold ring sits 0.086 along the glove frame, at the profile point where the radius
          // peaks at 0.05.
          glove.Metal.Torus(new Transform3D(Up(-along), wrist + along * 0.022f - along * 0.086f), 0.0495f, 0.0045f, Wizard.Gold, 10, 5);
          Hang("Bip01 " + s + " Hand", glove, "Gauntlet");
        }
      }
    }

    private void Torso()
    {
      // Shared torso frame: Z is squashed by Deep and shifted back 0.006, so every lathe that uses
      // it becomes an oval.
      var body = new Transform3D(Basis.FromScale(new Vector3(1f, 1f, Deep)), new Vector3(0f, 0f, -0.006f));

      // Each torso band hangs on its own bone, pelvis up to Spine2, so it bends with that bone.
      // Their height ranges overlap (belly to 1.21, ribs from 1.15, chest from 1.3) so the seams
      // stay covered.
      var hips = new Kit();
      hips.Cloth.Ball(new Vector3(0f, 0.915f, -0.005f), new Vector3(0.3f, 0.19f, 0.2f), Wizard.Cloth, 12, null, null);
      Hang("Bip01 Pelvis", hips, "Hips");

      var belly = new Kit();
      belly.Cloth.Lathe(body, new (float, float)[] { (0.17f, 0.985f), (0.168f, 1.03f), (0.162f, 1.08f), (0.166f, 1.14f), (0.174f, 1.21f) }, _main * 0.9f, _main, 18, true, 0f, 3, 0f);
      belly.Cloth.Lathe(body, new (float, float)[] { (0.166f, 0.998f), (0.178f, 1.004f), (0.18f, 1.045f), (0.176f, 1.062f), (0.164f, 1.066f) }, Wizard.Leather, Wizard.Leather * 1.25f, 18, true, 0f, 3, 0f);
      belly.Metal.Ball(new Vector3(0f, 1.034f, 0.112f), new Vector3(0.062f, 0.07f, 0.022f), Wizard.Gold, 10, null, null);
      belly.Cloth.Ball(new Vector3(0f, 1.034f, 0.121f), new Vector3(0.032f, 0.04f, 0.012f), Wizard.LeatherDark, 8, null, null);
      foreach (float sign in new[] { 1f, -1f })
      {
        for (int i = 1; i <= 3; i++)
        {
          // Three gold studs per side at 0.42, 0.84 and 1.26 rad from the front, placed on radius
          // 0.181 just outside the 0.18 belt, with Z scaled by Deep to follow the oval.
          float ang = i * 0.42f;
          belly.Metal.Ball(new Vector3(sign * Mathf.Sin(ang) * 0.181f, 1.03f, Mathf.Cos(ang) * 0.181f * Deep - 0.006f), 0.013f, Wizard.Gold, 6);
        }
      }

      var pouch = new Vector3(0.158f, 0.965f, 0.052f);
      belly.Cloth.Ball(pouch, new Vector3(0.075f, 0.095f, 0.058f), Wizard.Leather * 0.9f, 10, null, Wizard.Leather * 1.2f);
      belly.Cloth.Ball(pouch + new Vector3(0.008f, 0.03f, 0.006f), new Vector3(0.08f, 0.05f, 0.06f), Wizard.LeatherDark, 10, null, null);
      belly.Metal.Ball(pouch + new Vector3(0.03f, 0.012f, 0.022f), 0.014f, Wizard.Gold, 6);

      var flask = new Vector3(-0.168f, 0.975f, 0.035f);
      // For example, robe 5 gives a potion colour of Robe[1].
      Color potion = Wizard.Robe[(_robe + 2) % 6];
      belly.Void.Lathe(new Transform3D(Basis.Identity, flask), new (float, float)[] { (0f, -0.045f), (0.026f, -0.04f), (0.031f, -0.012f), (0.024f, 0.012f), (0.011f, 0.024f) }, potion * 1.25f, potion * 0.8f, 9, true, 0f, 3, 0f);
      belly.Cloth.Lathe(new Transform3D(Basis.Identity, flask), new (float, float)[] { (0.011f, 0.024f), (0.011f, 0.045f), (0.014f, 0.047f), (0.014f, 0.058f), (0f, 0.06f) }, Wizard.Leather * 1.3f, null, 8, true, 0f, 3, 0f);
      belly.Cloth.Tube(flask + new Vector3(0f, 0.03f, 0f), new Vector3(-0.17f, 1.03f, 0.03f), 0.004f, 0.004f, Wizard.LeatherDark, 4, true, null);
      Hang("Bip01 Spine", belly, "Belly");

      var ribs = new Kit();
      var ribProfile = new (float, float)[] { (0.17f, 1.15f), (0.178f, 1.22f), (0.19f, 1.3f), (0.196f, 1.37f) };
      ribs.Cloth.Lathe(body, ribProfile, _main * 0.96f, _main * 1.04f, 18, true, 0f, 3, 0f);
      // Uses the same heights as ribProfile with X squeezed to a fifth, which gives a narrow trim
      // band down the centre line front and back.
      ribs.Cloth.Lathe(new Transform3D(Basis.FromScale(new Vector3(0.2f, 1f, Deep)), new Vector3(0f, 0f, -0.001f)), new (float, float)[] { (0.17f, 1.15f), (0.178f, 1.22f), (0.19f, 1.3f), (0.196f, 1.37f) }, _trim, _trim * 1.15f, 8, true, 0f, 3, 0f);
      for (int i = 0; i < 3; i++)
      {
        float y = 1.19f + i * 0.058f;
        // Buttons step 0.007 further out per row to follow the widening rib profile, scaled by
        // Deep like the cloth.
        ribs.Metal.Ball(new Vector3(0f, y, (0.176f + i * 0.007f) * Deep + 0.001f), new Vector3(0.05f, 0.016f, 0.014f), Wizard.Gold, 8, null, null);
      }
      Hang("Bip01 Spine1", ribs, "Ribs");

      var chest = new Kit();
      chest.Cloth.Lathe(body, new (float, float)[] { (0.192f, 1.3f), (0.198f, 1.38f), (0.19f, 1.43f), (0.15f, 1.475f), (0.092f, 1.505f), (0.07f, 1.53f) }, _main * 0.92f, _main, 18, true, 0f, 3, 0f);
      Mantle(chest);
      // The collar rings are tilted 0.3 rad about X and slightly flattened in depth.
      var collar = new Transform3D(new Basis(Vector3.Right, 0.3f) * Basis.FromScale(new Vector3(1f, 1f, 0.94f)), new Vector3(0f, 1.508f, -0.002f));
      chest.Cloth.Torus(collar, 0.112f, 0.046f, _main * 0.8f, 30, 10);
      chest.Cloth.Torus(new Transform3D(collar.Basis, collar.Origin + new Vector3(0f, 0.034f, -0.012f)), 0.1f, 0.036f, _main * 0.92f, 30, 9);
      chest.Metal.Ball(new Vector3(0f, 1.455f, 0.135f), new Vector3(0.05f, 0.05f, 0.022f), Wizard.Gold, 10, null, null);
      chest.Void.Ball(new Vector3(0f, 1.455f, 0.146f), new Vector3(0.026f, 0.026f, 0.012f), Wizard.Robe[(_robe + 3) % 6] * 1.3f, 8, null, null);
      Hang("Bip01 Spine2", chest, "Chest");
    }

    private void Mantle(Kit kit)
    {
      // Maps grid column u (40 around, wrapping through u % 40) and row v (0 at the collar, 5 at
      // the hem) to a point. The hem drops by up to 0.135 at the front (sin > 0) and 0.215 at the
      // back. For example, u = 10 gives ang = π/2, so hemY = 1.301 and hemZ = 0.152, while u = 30
      // gives hemY = 1.221 and hemZ = 0.166.
      Vector3 P(int u, int v)
      {
        float ang = u % 40 * Mathf.Tau / 40f;
        float cos = Mathf.Cos(ang);
        float sin = Mathf.Sin(ang);
        float front = Mathf.Max(0f, sin);
        float back = Mathf.Max(0f, -sin);
        float hemY = 1.436f - 0.135f * Mathf.Pow(front, 2.4f) - 0.215f * Mathf.Pow(back, 2f);
        float hemX = 0.222f;
        float hemZ = 0.152f + 0.014f * back;
        // The exponents make the height fall slowly near the collar while the width, and even more
        // the depth, open out quickly.
        float k = v / 5f;
        float y = Mathf.Lerp(1.505f, hemY, Mathf.Pow(k, 1.35f));
        float rx = Mathf.Lerp(0.09f, hemX, Mathf.Pow(k, 0.6f));
        float rz = Mathf.Lerp(0.096f, hemZ, Mathf.Pow(k, 0.35f));
        return new Vector3(cos * rx, y, sin * rz - 0.006f);
      }

      // Approximate normal: outward across the ellipse, scaled by the inverse radii, with an
      // upward tilt that shrinks from 1.35 at the collar to 0.15 at the hem.
      Vector3 N(int u, int v)
      {
        float ang = u % 40 * Mathf.Tau / 40f;
        float k = v / 5f;
        return new Vector3(Mathf.Cos(ang) / 0.22f, 1.2f * (1f - k) + 0.15f, Mathf.Sin(ang) / 0.15f).Normalized();
      }

      // Trim brightness fades from 1.55 at the collar to 1.1 at the hem.
      Quads(kit.Cloth, 40, 5, P, N, (pu, pv, cu, cv) => _trim * (1.55f - 0.45f * cv / 5f));
      // Gold piping along the hem. At u = 39, P(40, 5) wraps to column 0, which closes the loop; a
      // bead sits at every hem point.
      for (int u = 0; u < 40; u++)
      {
        Vector3 from = P(u, 5);
        Vector3 to = P(u + 1, 5);
        kit.Metal.Tube(from, to, 0.0058f, 0.0058f, Wizard.Gold, 5, false, null);
        kit.Metal.Ball(from, 0.012f, Wizard.Gold, 5);
      }
    }

    private void Legs()
    {
      foreach (string s in new[] { "L", "R" })
      {
        // sign is +1 for the left side and mirrors the lateral offsets of the stud and boot
        // pieces.
        float sign = s == "L" ? 1f : -1f;
        Vector3 hip = Rest("Bip01 " + s + " Thigh");
        Vector3 knee = Rest("Bip01 " + s + " Calf");
        Vector3 ankle = Rest("Bip01 " + s + " Foot");
        if (hip == Vector3.Zero || knee == Vector3.Zero || ankle == Vector3.Zero)
          continue;

        var thigh = new Kit();
        thigh.Cloth.Ball(hip, 0.185f, Wizard.Cloth, 10);
        thigh.Cloth.Tube(hip, knee, 0.088f, 0.064f, Wizard.Cloth, 10, false, null);
        Hang("Bip01 " + s + " Thigh", thigh, "Thigh");

        var shin = new Kit();
        Vector3 shinDir = (ankle - knee).Normalized();
        float shinLen = (ankle - knee).Length();
        shin.Cloth.Ball(knee, 0.135f, Wizard.Cloth, 10);
        shin.Cloth.Tube(knee, knee + shinDir * (shinLen * 0.5f), 0.064f, 0.06f, Wizard.Cloth, 10, false, null);
        // The boot top covers the shin from 40% of its length down to the ankle, with a thickened
        // cuff between 0.4 and 0.56.
        shin.Cloth.Lathe(new Transform3D(Up(shinDir), knee), new (float, float)[] { (0.06f, shinLen * 0.4f), (0.076f, shinLen * 0.42f), (0.078f, shinLen * 0.5f), (0.07f, shinLen * 0.53f), (0.066f, shinLen * 0.56f), (0.058f, shinLen * 0.82f), (0.056f, shinLen) }, Wizard.Leather * 1.2f, Wizard.Leather * 0.85f, 12, true, 0f, 3, 0f);
        shin.Metal.Ball(knee + shinDir * (shinLen * 0.47f) + new Vector3(sign * 0.072f, 0f, 0.02f), 0.02f, Wizard.Gold, 6);
        Hang("Bip01 " + s + " Calf", shin, "Shin");

        var boot = new Kit();
        // The toe pieces are yawed 0.25 rad about Up, mirrored by sign. Their heights are absolute
        // rest-space Y values rather than offsets from the ankle.
        var toeTurn = new Basis(Vector3.Up, sign * 0.25f);
        boot.Cloth.Ball(ankle + new Vector3(0f, -0.01f, 0f), 0.125f, Wizard.Leather, 10);
        boot.Cloth.Ball(new Vector3(ankle.X + sign * 0.016f, 0.058f, ankle.Z + 0.082f), new Vector3(0.112f, 0.1f, 0.27f), Wizard.Leather * 0.82f, 12, toeTurn, Wizard.Leather * 1.15f);
        boot.Cloth.Ball(new Vector3(ankle.X + sign * 0.04f, 0.066f, ankle.Z + 0.202f), new Vector3(0.07f, 0.074f, 0.09f), Wizard.Leather, 9, toeTurn, null);
        boot.Cloth.Ball(new Vector3(ankle.X + sign * 0.016f, 0.014f, ankle.Z + 0.078f), new Vector3(0.118f, 0.03f, 0.285f), Wizard.LeatherDark, 12, toeTurn, null);
        boot.Cloth.Ball(new Vector3(ankle.X, 0.022f, ankle.Z - 0.035f), new Vector3(0.09f, 0.046f, 0.08f), Wizard.LeatherDark, 8, null, null);
        Hang("Bip01 " + s + " Foot", boot, "Boot");
      }
    }

    /// <summary>
    /// Distance from HoodC to the hood surface along the unit vector dir, plus a sharp bump toward
    /// peak (back and slightly up).
    /// </summary>
    private static float HoodRadius(Vector3 dir)
    {
      // Ellipsoid radius along dir, 1 / sqrt(Σ dᵢ² / Rᵢ²); this is valid only for unit-length dir.
      // For example, dir = +Z gives 0.196.
      float radius = 1f / Mathf.Sqrt(dir.X * dir.X / (HoodR.X * HoodR.X) + dir.Y * dir.Y / (HoodR.Y * HoodR.Y) + dir.Z * dir.Z / (HoodR.Z * HoodR.Z));
      var peak = new Vector3(0f, 0.06f, -0.998f);
      // The bump's fifth power keeps it local: it adds about 0.075 along peak itself and nothing
      // for directions at 90° or more from it.
      return radius + 0.075f * Mathf.Pow(Mathf.Max(0f, dir.Dot(peak)), 5f);
    }

    /// <summary>
    /// Builds the hood as a spherical grid around the axis MouthN. A polar angle of π points
    /// straight back, and edge[u] is the polar angle at which the shell crosses the opening plane,
    /// so the sheet runs from the back pole to the brim.
    /// </summary>
    private void Head()
    {
      var hood = new Kit();
      Vector3 fwd = MouthN;
      Vector3 side = Vector3.Right;
      // fwd, side and lift form the frame in which around and polar are measured.
      Vector3 lift = fwd.Cross(side).Normalized();
      var edge = new float[29];
      // u runs to 28 inclusive and wraps through u % 28, so edge[28] equals edge[0] for the seam
      // column that Dir(28, v) and the rim loop read.
      for (int u = 0; u <= 28; u++)
      {
        float around = u % 28 * Mathf.Tau / 28f;
        float lo = 0.05f;
        float hi = 2.6f;
        // Bisection: a point in front of the opening plane (positive dot) is cut away, so the
        // boundary lies at a larger angle and lo moves up. Twenty-two halvings of [0.05, 2.6]
        // leave an interval of about 6e-7 rad. This relies on a single crossing in that range.
        for (int step = 0; step < 22; step++)
        {
          float mid = (lo + hi) * 0.5f;
          Vector3 dir = fwd * Mathf.Cos(mid) + (side * Mathf.Cos(around) + lift * Mathf.Sin(around)) * Mathf.Sin(mid);
          if ((HoodC + dir * HoodRadius(dir) - MouthP).Dot(MouthN) > 0f)
            lo = mid;
          else
            hi = mid;
        }
        // hi is always on the kept side of the plane.
        edge[u] = hi;
      }

      Vector3 Dir(int u, int v)
      {
        float around = u % 28 * Mathf.Tau / 28f;
        // v = 0 is the back pole and v = 12 the opening edge for that column.
        float polar = Mathf.Lerp(Mathf.Pi, edge[u], v / 12f);
        return fwd * Mathf.Cos(polar) + (side * Mathf.Cos(around) + lift * Mathf.Sin(around)) * Mathf.Sin(polar);
      }

      // The normal of the plain ellipsoid at dir, given by the gradient of Σ xᵢ² / Rᵢ².
      Vector3 ShellNormal(Vector3 dir) =>
        new Vector3(dir.X / (HoodR.X * HoodR.X), dir.Y / (HoodR.Y * HoodR.Y), dir.Z / (HoodR.Z * HoodR.Z)).Normalized();

      (Vector3, Vector3, Color) Outer(int u, int v)
      {
        Vector3 dir = Dir(u, v);
        Vector3 pos = Pinch(HoodC + dir * HoodRadius(dir));
        // Six ripples around the rim, with an upward-facing brightness of up to 1.06 once dir.Y
        // reaches about 0.83.
        float ripple = 0.92f + 0.08f * Mathf.Cos(u * Mathf.Tau / 28f * 6f + v * 0.5f);
        float shade = Mathf.Lerp(0.78f, 1.06f, Mathf.Clamp(0.5f + dir.Y * 0.6f, 0f, 1f));
        return (pos, ShellNormal(dir), _main * (ripple * shade));
      }

      (Vector3, Vector3, Color) Inner(int u, int v)
      {
        Vector3 dir = Dir(u, v);
        // The inner shell sits 0.011 inside, faces inward and uses the lining colour.
        return (Pinch(HoodC + dir * (HoodRadius(dir) - 0.011f)), -ShellNormal(dir), Wizard.Lining);
      }

      hood.Cloth.Sheet(28, 12, Outer, null);
      hood.Cloth.Sheet(28, 12, Inner, null);
      // A trim rope along the rim at v = 12. Outer(28, 12) matches column 0, which closes the
      // ring.
      for (int u = 0; u < 28; u++)
      {
        Vector3 from = Outer(u, 12).Item1;
        Vector3 to = Outer(u + 1, 12).Item1;
        hood.Cloth.Tube(from, to, 0.0135f, 0.0135f, _trim * 1.1f, 6, false, null);
        hood.Cloth.Ball(from, 0.028f, _trim * 1.1f, 6);
      }

      // The face inside the hood is kept very dark: the skin colour is scaled to 0.2, and to 0.12
      // on the face ball, with a shadow colour pulled 60% of the way from dark trim toward
      // near-black.
      Color face = _chin.Skin * 0.2f;
      Color shadow = (_trim * 0.1f).Lerp(new Color(0.008f, 0.008f, 0.012f, 1f), 0.6f);
      hood.Skin.Ball(new Vector3(0f, 1.705f, 0.018f), new Vector3(0.14f, 0.17f, 0.17f), face * 0.6f, 14, null, shadow);
      hood.Void.Ball(new Vector3(0f, 1.765f, 0.02f), new Vector3(0.21f, 0.13f, 0.24f), new Color(0.006f, 0.006f, 0.01f, 1f), 12, null, null);
      hood.Skin.Tube(new Vector3(0f, 1.5f, 0.004f), new Vector3(0f, 1.6f, 0.03f), 0.052f, 0.05f, _chin.Skin * 0.55f, 10, false, _chin.Skin * 0.7f);
      Chin(hood);
      Node3D head = Hang("Bip01 Head", hood, "Hood");

      // back equals the bump direction used in HoodRadius, so the tip base sits 0.035 inside the
      // bump's crest.
      var back = new Vector3(0f, 0.06f, -0.998f);
      Vector3 tipPos = HoodC + back * (HoodRadius(back) - 0.035f);
      var tip = new Kit();
      // The tip lathe is built around its own origin along (0, -0.8, -0.6), which is already unit
      // length. The gold bead sits at 0.205, just past the profile's end at 0.2.
      tip.Cloth.Lathe(new Transform3D(Up(new Vector3(0f, -0.8f, -0.6f)), Vector3.Zero), new (float, float)[] { (0.062f, -0.03f), (0.056f, 0.03f), (0.04f, 0.1f), (0.02f, 0.17f), (0f, 0.2f) }, _main * 0.9f, _main * 0.75f, 9, true, 0f, 3, 0f);
      tip.Metal.Ball(new Vector3(0f, -0.8f, -0.6f).Normalized() * 0.205f, 0.026f, Wizard.Gold, 7);
      // Kept as its own node under the hood holder so that Update can rotate it about its base.
      _hoodTip = new Node3D { Name = "HoodTip", Position = tipPos };
      _hoodTip.AddChild(new MeshInstance3D { Mesh = MeshOf(tip), ExtraCullMargin = 2.5f });
      head.AddChild(_hoodTip);
      Beard(head);
    }

    /// <summary>
    /// Jaw, chin and lips scale with ChinDef's Wide, Long and Point. Each (x - 1) term leaves the
    /// base placement unchanged at 1. For example, Long = 1.5 lowers the jaw centre to 1.606 and
    /// stretches its Y radius to 0.135.
    /// </summary>
    private void Chin(Kit kit)
    {
      Wizard.ChinDef chin = _chin;
      Color skin = chin.Skin;
      Color dark = chin.Skin * 0.1f;
      float wide = chin.Wide;
      float length = chin.Long;
      Color jaw = chin.Stubble ? skin.Lerp(chin.Hair, 0.42f) : skin;
      // Stubble mixes 42% of the hair colour into every jaw piece.
      kit.Skin.Ball(new Vector3(0f, 1.612f - 0.012f * (length - 1f), 0.05f), new Vector3(0.128f * wide, 0.09f * length, 0.15f), jaw, 14, null, dark);
      kit.Skin.Ball(new Vector3(0f, 1.588f - 0.02f * (length - 1f), 0.086f), new Vector3(0.09f * wide / Mathf.Sqrt(chin.Point), 0.06f * length, 0.085f), jaw, 12, null, skin * 0.8f);
      var tip = new Vector3(0f, 1.57f - 0.035f * (length - 1f) - 0.006f * (chin.Point - 1f), 0.108f + 0.006f * (chin.Point - 1f));
      // A cleft chin uses two overlapping balls 0.014 apart in place of one ball narrowed by
      // Point.
      if (chin.Cleft)
      {
        kit.Skin.Ball(tip + new Vector3(0.007f, 0f, 0f), new Vector3(0.04f, 0.042f, 0.042f), jaw, 9, null, null);
        kit.Skin.Ball(tip + new Vector3(-0.007f, 0f, 0f), new Vector3(0.04f, 0.042f, 0.042f), jaw, 9, null, null);
      }
      else
      {
        kit.Skin.Ball(tip, new Vector3(0.052f * wide / chin.Point, 0.044f * length, 0.044f), jaw, 10, null, null);
      }
      float lipFull = chin.LipFull;
      kit.Skin.Ball(new Vector3(0f, 1.6235f, 0.1215f), new Vector3(0.046f, 0.0085f * lipFull, 0.02f), chin.Lip * 0.9f, 9, null, null);
      kit.Skin.Ball(new Vector3(0f, 1.6145f, 0.1205f), new Vector3(0.041f, 0.0105f * lipFull, 0.021f), chin.Lip, 9, null, null);
      kit.Skin.Ball(new Vector3(0f, 1.6192f, 0.1245f), new Vector3(0.04f, 0.0022f, 0.008f), chin.Lip * 0.35f, 7, null, null);
    }

    private void Beard(Node3D head)
    {
      Wizard.ChinDef chin = _chin;
      // Without a goatee, moustache or beard, this returns before the long beard and braids, so
      // those never appear on their own.
      if (!chin.Goatee && !chin.Moustache && !chin.Beard)
        return;
      Color hair = chin.Hair;
      Color hairDark = chin.Hair * 0.72f;
      var kit = new Kit();
      kit.Cloth.Grain = 0.1f;

      if (chin.Moustache)
      {
        foreach (float sign in new[] { 1f, -1f })
        {
          // With a full beard the moustache is four points that droop into it. Without one it is
          // five points whose tips rise from 1.618 to 1.64, and it tapers to 0.003 in place of
          // 0.01.
          Vector3[] path = chin.Beard
            ? new[] { new Vector3(sign * 0.004f, 1.63f, 0.128f), new Vector3(sign * 0.024f, 1.627f, 0.122f), new Vector3(sign * 0.04f, 1.612f, 0.106f), new Vector3(sign * 0.046f, 1.596f, 0.094f) }
            : new[] { new Vector3(sign * 0.004f, 1.63f, 0.129f), new Vector3(sign * 0.026f, 1.628f, 0.123f), new Vector3(sign * 0.047f, 1.618f, 0.106f), new Vector3(sign * 0.06f, 1.626f, 0.094f), new Vector3(sign * 0.066f, 1.64f, 0.088f) };
          kit.Cloth.Pipe(path, 0.0125f, chin.Beard ? 0.01f : 0.003f, hair, 7, hairDark);
        }
      }

      if (chin.Goatee)
      {
        kit.Cloth.Lathe(new Transform3D(new Basis(Vector3.Right, -0.12f), new Vector3(0f, 1.588f, 0.104f)), new (float, float)[] { (0.02f, 0.012f), (0.03f, 0f), (0.031f, -0.022f), (0.022f, -0.052f), (0.008f, -0.078f), (0f, -0.086f) }, hairDark, hair, 9, true, 0.08f, 4, 0f);
        kit.Cloth.Ball(new Vector3(0f, 1.604f, 0.118f), new Vector3(0.016f, 0.012f, 0.012f), hair, 6, null, null);
      }

      if (chin.Beard)
      {
        kit.Cloth.Ball(new Vector3(0f, 1.582f, 0.05f), new Vector3(0.15f * chin.Wide, 0.108f, 0.17f), hairDark, 14, null, hair);
        kit.Cloth.Ball(new Vector3(0f, 1.57f, 0.098f), new Vector3(0.108f * chin.Wide, 0.084f, 0.09f), hair, 12, null, hair * 1.05f);
        foreach (float sign in new[] { 1f, -1f })
          kit.Cloth.Ball(new Vector3(sign * 0.052f, 1.598f, 0.076f), new Vector3(0.056f, 0.07f, 0.086f), hair, 9, null, null);
      }

      head.AddChild(new MeshInstance3D { Name = "Beard", Mesh = MeshOf(kit), ExtraCullMargin = 2.5f });

      // The long beard is a chain of three nodes, each a child of the one before and placed one
      // segment length below it. The rotation Update gives each one is therefore relative to the
      // segment above.
      if (chin.LongBeard)
      {
        Node3D parent = head;
        var at = new Vector3(0f, 1.562f, 0.098f);
        // Top and bottom radii and the length of each segment; each top matches the bottom above
        // it, so the chain stays continuous.
        var segments = new (float Top, float Bottom, float Length)[] { (0.05f, 0.046f, 0.085f), (0.046f, 0.034f, 0.095f), (0.034f, 0.006f, 0.115f) };
        for (int i = 0; i < segments.Length; i++)
        {
          var (top, bottom, len) = segments[i];
          var part = new Kit();
          part.Cloth.Grain = 0.1f;
          part.Cloth.Lathe(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 0.62f)), Vector3.Zero), new (float, float)[] { (top * 0.7f, 0.012f), (top, -0.004f), ((top + bottom) * 0.5f + 0.003f, -len * 0.5f), (bottom, -len), (bottom * 0.5f, -len - 0.012f) }, hair * (1f - 0.05f * i), hair * (0.86f - 0.05f * i), 10, true, 0.09f, 5, i * 1.3f);
          var node = new Node3D { Name = "BeardLen" + i, Position = at };
          node.AddChild(new MeshInstance3D { Mesh = MeshOf(part), ExtraCullMargin = 2.5f });
          parent.AddChild(node);
          // Only the top segment undoes part (0.55) of the head's turn and leans forward; the
          // lower segments inherit from their parent and get smaller wobbles with staggered
          // phases.
          _hung.Add((node, (i == 0 ? new Vector3(0f, -1f, 0.3f) : new Vector3(0f, -1f, -0.1f)).Normalized(), i == 0 ? 0.55f : 0f, i == 0 ? 0.05f : 0.035f, i * 0.9f));
          parent = node;
          at = new Vector3(0f, -len, 0f);
        }
      }

      // Each braid is eight beads whose X alternates by ±0.004 and whose radius shrinks by 0.0026
      // per bead, from 0.036 to 0.0178, ending in a gold ring and a tuft.
      if (chin.Braids)
      {
        foreach (float sign in new[] { 1f, -1f })
        {
          var braid = new Kit();
          braid.Cloth.Grain = 0.1f;
          for (int i = 0; i < 8; i++)
          {
            float r = 0.036f - i * 0.0026f;
            braid.Cloth.Ball(new Vector3(i % 2 == 0 ? 0.004f : -0.004f, -0.008f - i * 0.022f, 0f), new Vector3(r, r * 0.95f, r * 0.9f), i % 2 == 0 ? hair : hairDark, 8, null, null);
          }
          braid.Metal.Torus(new Transform3D(Basis.Identity, new Vector3(0f, -0.176f, 0f)), 0.012f, 0.006f, Wizard.Gold, 8, 5);
          braid.Cloth.Ball(new Vector3(0f, -0.194f, 0f), new Vector3(0.022f, 0.036f, 0.022f), hair, 7, null, null);
          var node = new Node3D { Name = "Braid", Position = new Vector3(sign * 0.03f, 1.556f, 0.1f) };
          node.AddChild(new MeshInstance3D { Mesh = MeshOf(braid), ExtraCullMargin = 2.5f });
          head.AddChild(node);
          // Phase is sign, so the two braids swing out of step.
          _hung.Add((node, new Vector3(sign * 0.1f, -1f, 0.32f).Normalized(), 0.45f, 0.09f, sign));
        }
      }
    }

    /// <summary>
    /// Call once per frame. The order matters: velocity feeds the drag spring, and the drag then
    /// feeds both the skirt rebuild and the swinging pieces.
    /// </summary>
    public void Update(Vector3 worldPos, float dt)
    {
      // A zero delta would divide by zero below, and a skeleton outside the tree has no valid
      // global transform.
      if (dt <= 0f || !_sk.IsInsideTree())
        return;
      _t += dt;
      Vector3 vel = Vector3.Zero;
      if (_hasLast)
      {
        vel = (worldPos - _lastPos) / dt;
        // More than 30 units per second (squared length 900) is treated as a teleport and gives no
        // drag.
        if (vel.LengthSquared() > 900f)
          vel = Vector3.Zero;
      }
      _lastPos = worldPos;
      _hasLast = true;

      // Orthonormalising strips scale, so local is the velocity expressed in the body's own axes.
      Basis bodyBasis = _sk.GlobalTransform.Basis.Orthonormalized();
      Vector3 local = bodyBasis.Inverse() * vel;
      // Smoothing toward the new speed at a rate of 6 per second; the factor clamps at 1, so a
      // long frame jumps straight to the target.
      _speed = Mathf.Lerp(_speed, new Vector2(local.X, local.Z).Length(), Mathf.Min(1f, dt * 6f));
      // The drag target opposes the motion. Vertical motion is clamped to [-1, 9] before scaling,
      // which favours lift while falling. For example, falling at 10 gives 9 × 0.9 × 0.019 ≈ 0.154
      // upward. The whole vector is then capped at 0.17.
      Vector3 target = new Vector3(-local.X, Mathf.Clamp(-local.Y, -1f, 9f) * 0.9f, -local.Z) * 0.019f;
      if (target.Length() > 0.17f)
        target = target.Normalized() * 0.17f;
      // Damped spring with stiffness 70 and damping 9, stepped as semi-implicit Euler (velocity
      // first, then position). Critical damping would be about 16.7, so the drag overshoots and
      // settles.
      _dragVel += ((target - _drag) * 70f - _dragVel * 9f) * dt;
      _drag += _dragVel * dt;
      if (_drag.Length() > 0.25f)
        _drag = _drag.Normalized() * 0.25f;

      Camera3D cam = _sk.GetViewport()?.GetCamera3D();
      float dist = cam != null ? cam.GlobalPosition.DistanceTo(_sk.GlobalPosition) : 0f;
      // Skirt rebuild interval: every frame within 18, every second frame within 45, every fifth
      // frame within 110, and never beyond that. With no camera the distance is 0, so the skirt
      // rebuilds every frame.
      int every = dist < 18f ? 1 : dist < 45f ? 2 : dist < 110f ? 5 : 0;
      _frame++;
      // && binds tighter than ||, so the first two frames always rebuild whatever the distance;
      // _stagger spreads the throttled outfits across frames.
      if (every > 0 && (_frame + _stagger) % every == 0 || _frame <= 2)
        Skirt(dt);

      if (_iHead >= 0 && (_hung.Count > 0 || _hoodTip != null))
      {
        // turn is the head's rotation away from its rest orientation, and undo is its inverse;
        // Follow blends a hung piece toward undo so that it keeps hanging rather than turning
        // fully with the head.
        Basis pose = _sk.GetBoneGlobalPose(_iHead).Basis.Orthonormalized();
        Basis rest = _sk.GetBoneGlobalRest(_iHead).Basis.Orthonormalized();
        Basis turn = (pose * rest.Inverse()).Orthonormalized();
        Quaternion undo = turn.GetRotationQuaternion().Inverse();
        // Only the horizontal part of the drag sways the hung pieces, amplified by 2.2.
        Vector3 sway = new Vector3(_drag.X, 0f, _drag.Z) * 2.2f;
        foreach (var (node, dir, follow, wobble, phase) in _hung)
        {
          // Rest direction plus sway plus two slow sine wobbles on X and Z, offset by the piece's
          // phase and the outfit seed.
          Vector3 want = (dir + sway + new Vector3(Mathf.Sin(_t * 1.7f + phase + _seed) * wobble, 0f, Mathf.Sin(_t * 1.25f + phase * 2f + _seed) * wobble * 0.6f)).Normalized();
          Vector3 aim = (follow > 0f ? Quaternion.Identity.Slerp(undo, follow) : Quaternion.Identity) * want;
          // Each piece is modelled hanging along its local -Y, so rotating Down onto aim points it
          // along aim.
          node.Quaternion = new Quaternion(Vector3.Down, aim.Normalized());
        }
        if (_hoodTip != null)
        {
          // run reaches 1 at speed 7 and then pitches the tip back by up to 0.55 rad, with a
          // stronger flap. Vertical drag adds pitch and sideways drag adds yaw.
          float run = Mathf.Clamp(_speed / 7f, 0f, 1f);
          _hoodTip.Rotation = new Vector3(-0.55f * run + _drag.Y * 2f + Mathf.Sin(_t * 2.1f + _seed) * (0.04f + 0.1f * run), Mathf.Sin(_t * 1.3f + _seed) * 0.06f + _drag.X * 2f, 0f);
        }
      }
    }

    /// <summary>
    /// Returns the point at fraction f of the hip-knee-ankle length. For example, with a thigh and
    /// a shin of 0.4 each, f = 0.6 gives along = 0.48 &gt; 0.4, so the point lies 20% of the way
    /// down the shin; f = 1 gives the ankle.
    /// </summary>
    private static Vector3 LegPoint(Vector3 hip, Vector3 knee, Vector3 ankle, float f)
    {
      float thigh = (knee - hip).Length();
      float shin = (ankle - knee).Length();
      float along = f * (thigh + shin);
      if (along < thigh)
        return hip.Lerp(knee, along / thigh);
      return knee.Lerp(ankle, (along - thigh) / shin);
    }

    /// <summary>
    /// Rebuilds the whole skirt mesh from the current pose. Row 0 is a waist ring on the spine, row
    /// 1 a hip ring on the pelvis, and each row after that follows the legs at one LegAt fraction.
    /// The grid is then meshed with outward normals and banded colours.
    /// </summary>
    private void Skirt(float dt)
    {
      if (_skirt == null || _skirtMesh == null)
        return;
      // Two body rings plus ten leg rows gives 12 rows.
      int rows = 2 + LegAt.Length;
      var p = new Vector3[rows, SkU];
      // Pose × inverse rest maps rest-space ring points onto the posed bone, in the skeleton's own
      // space, which the skirt node shares.
      Transform3D spine = _sk.GetBoneGlobalPose(_iSpine) * _sk.GetBoneGlobalRest(_iSpine).AffineInverse();
      Transform3D pelvis = _sk.GetBoneGlobalPose(_iPelvis) * _sk.GetBoneGlobalRest(_iPelvis).AffineInverse();
      var hip = new Vector3[2];
      var knee = new Vector3[2];
      var ankle = new Vector3[2];
      for (int side = 0; side < 2; side++)
      {
        hip[side] = _sk.GetBoneGlobalPose(_iThigh[side]).Origin;
        knee[side] = _sk.GetBoneGlobalPose(_iCalf[side]).Origin;
        ankle[side] = _sk.GetBoneGlobalPose(_iFoot[side]).Origin;
      }

      // The pelvis's right axis is the sideways reference for both legs.
      Vector3 right = (pelvis.Basis * Vector3.Right).Normalized();
      float dragLen = _drag.Length();
      Vector3 dragDir = dragLen > 0.0001f ? _drag / dragLen : Vector3.Zero;
      for (int u = 0; u < SkU; u++)
      {
        float ang = u * Mathf.Tau / 48f;
        float cos = Mathf.Cos(ang);
        float sin = Mathf.Sin(ang);
        p[0, u] = spine * new Vector3(cos * 0.166f, 1.04f, sin * 0.166f * Deep - 0.006f);
        p[1, u] = pelvis * new Vector3(cos * 0.19f, 0.925f, sin * (sin > 0f ? 0.128f : 0.142f) - 0.01f);
        // Flipped so that fwd has non-negative Z; columns with sin > 0 therefore face the front,
        // where the hood opening and the column frontU also lie.
        Vector3 fwd = right.Cross(Vector3.Up).Normalized();
        if (fwd.Z < 0f)
          fwd = -fwd;
        Vector3 outDir = right * cos + fwd * sin;

        for (int r = 0; r < LegAt.Length; r++)
        {
          Vector3 centre = Vector3.Zero;
          Vector3 spread = Vector3.Zero;
          // pick weights each column toward the leg it faces. apart points from the right leg to
          // the left, and the blend is smooth over ±0.11 of projection.
          Vector3 apart = LegPoint(hip[0], knee[0], ankle[0], LegAt[r]) - LegPoint(hip[1], knee[1], ankle[1], LegAt[r]);
          float pick = Mathf.SmoothStep(-0.11f, 0.11f, apart.Dot(outDir));
          for (int side = 0; side < 2; side++)
          {
            float thighLen = (knee[side] - hip[side]).Length();
            float shinLen = (ankle[side] - knee[side]).Length();
            float along = LegAt[r] * (thighLen + shinLen);
            Vector3 at;
            Vector3 axis;
            // On the shin, the axis blends from the thigh direction to the shin direction over the
            // first 0.16 below the knee, which softens the crease.
            if (along < thighLen)
            {
              axis = (knee[side] - hip[side]) / thighLen;
              at = hip[side] + axis * along;
            }
            else
            {
              axis = (ankle[side] - knee[side]) / shinLen;
              at = knee[side] + axis * (along - thighLen);
              axis = ((knee[side] - hip[side]) / thighLen).Lerp(axis, Mathf.Clamp((along - thighLen) / 0.16f, 0f, 1f)).Normalized();
            }
            Vector3 thighDir = (knee[side] - hip[side]) / thighLen;
            Vector3 shinDir = (ankle[side] - knee[side]) / shinLen;
            // thighDir - shinDir grows as the knee bends; points within 0.15 of the knee are
            // pushed along it by up to 0.085. For example, a point 0.075 from the knee gets half
            // of that push.
            Vector3 bend = thighDir - shinDir;
            float bendLen = bend.Length();
            if (bendLen > 0.05f)
              at += bend / bendLen * (Mathf.Min(1f, bendLen) * 0.085f * Mathf.Clamp(1f - Mathf.Abs(along - thighLen) / 0.15f, 0f, 1f));
            // right made perpendicular to the leg axis, which gives a ring frame that tilts with
            // the leg. The front is scaled by 0.94.
            Vector3 sideAxis = (right - axis * right.Dot(axis)).Normalized();
            Vector3 frontAxis = axis.Cross(sideAxis);
            float weight = side == 0 ? pick : 1f - pick;
            centre += at * weight;
            spread += (sideAxis * cos + frontAxis * sin * 0.94f) * weight;
          }

          // depth runs from 0.1 on the first leg row to 1 at the hem. The drag and the sway scale
          // with depth², so the hem moves most.
          float depth = (r + 1f) / LegAt.Length;
          // Ten flutes per revolution, in phase with the pleat shading in Col.
          float flute = 1f + 0.045f * depth * Mathf.Sin(ang * 10f + 0.6f);
          Vector3 outward = spread.Normalized();
          Vector3 pt = centre + spread * (LegR[r] * flute);
          // Columns facing along the drag take more of it. A dot of 1 gives 1.0, while a dot of
          // -0.25 or less gives 0.
          float lee = Mathf.Max(0f, outward.Dot(dragDir) * 0.8f + 0.2f);
          pt += _drag * (depth * depth * lee * 1.35f);
          pt += right * (Mathf.Sin(_t * 1.25f + depth * 2.2f + _seed) * 0.007f * depth * depth);
          pt += outward * (Mathf.Sin(_t * 2.3f + ang * 3f + _seed) * 0.004f * depth * depth);
          // Back columns blend toward a straight curtain that hangs from the hip ring by the left
          // leg's length. They are pulled in only where the leg point sits in front of that
          // curtain, and fully once -sin reaches 0.5, so the back falls straight as the legs step.
          if (sin < 0f)
          {
            float legLen = (knee[0] - hip[0]).Length() + (ankle[0] - knee[0]).Length();
            Vector3 hang = p[1, u] + Vector3.Down * (LegAt[r] * legLen) + outDir * (LegR[r] - LegR[0] + 0.01f);
            // The floor rises from 0.025 at the hem to 0.075 near the top; below it, the curtain
            // point is lifted and pushed backward.
            float floor = 0.025f + 0.05f * (1f - depth);
            if (hang.Y < floor)
            {
              hang += -fwd * ((floor - hang.Y) * 0.35f);
              hang.Y = floor;
            }
            float behind = (pt - hang).Dot(fwd);
            pt = pt.Lerp(hang, Mathf.SmoothStep(0f, 0.07f, behind) * Mathf.SmoothStep(0f, 0.5f, -sin));
          }
          p[r + 2, u] = pt;
        }
      }

      // mids are the row centroids, which Nrm uses to orient normals outward.
      var clay = new Clay { Grain = 0.03f };
      int last = rows - 1;
      var mids = new Vector3[rows];
      for (int r = 0; r < rows; r++)
      {
        Vector3 sum = Vector3.Zero;
        for (int u = 0; u < SkU; u++)
          sum += p[r, u];
        mids[r] = sum / 48f;
      }
      // Column 12 lies at a quarter turn, facing front, and carries the front trim band.
      const int frontU = 12;

      // u % SkU wraps column 48 back to 0, which closes the seam.
      Vector3 Pos(int u, int v) => p[v, u % SkU];

      // Central differences around the row and down the column, clamped at the first and last
      // rows. A degenerate cross product falls back to Up, and the result is flipped to point away
      // from the row centroid.
      Vector3 Nrm(int u, int v)
      {
        int col = u % SkU;
        int next = (col + 1) % SkU;
        int prev = (col + SkU - 1) % SkU;
        int below = Math.Min(v + 1, last);
        int above = Math.Max(v - 1, 0);
        Vector3 n = (p[v, next] - p[v, prev]).Cross(p[below, col] - p[above, col]);
        n = n.LengthSquared() < 1e-12f ? Vector3.Up : n.Normalized();
        return n.Dot(p[v, col] - mids[v]) < 0f ? -n : n;
      }

      Color Col(int pu, int pv, int cu, int cv)
      {
        // k is the sampled corner's row from 0 to 1 and shades the cloth darker toward the waist.
        float k = (float)cv / last;
        // Quads is given last (11) cell rows, 0 to 10, so only row 10, the hem band, gets trim and
        // row 9 the gold stripe above it.
        if (pv >= last - 1)
          return _trim * 1.25f;
        if (pv == last - 2)
          return Wizard.Gold * 0.9f;
        // Cells 10 to 13 form the front trim band, with gold edging cells at 9 and 14.
        int off = pu - frontU;
        if (off >= -2 && off <= 1)
          return _trim * Mathf.Lerp(1.15f, 1.45f, k);
        if (off == -3 || off == 2)
          return Wizard.Gold * 0.85f;
        float around = cu % SkU * Mathf.Tau / 48f;
        // Pleat brightness varies between 0.74 and 1.0 ten times around the skirt.
        float pleat = 0.74f + 0.26f * (0.5f + 0.5f * Mathf.Sin(around * 10f + 0.6f));
        return _main * (pleat * Mathf.Lerp(0.8f, 1f, k));
      }

      Quads(clay, SkU, last, Pos, Nrm, Col);
      // The old surfaces are cleared before the rebuilt grid is added, so the mesh never
      // accumulates copies.
      _skirtMesh.ClearSurfaces();
      clay.AddTo(_skirtMesh, Wizard.ClothMat);
    }

    /// <summary>
    /// Narrows the hood's X toward the front: the squeeze ramps in from 0.02 to 0.19 forward of
    /// HoodC. A point at the brim, 0.188 forward, keeps about 76% of its width.
    /// </summary>
    internal static Vector3 Pinch(Vector3 q)
    {
      q.X *= 1f - 0.24f * Mathf.SmoothStep(0.02f, 0.19f, q.Z - HoodC.Z);
      return q;
    }

    /// <summary>
    /// One Clay per material layer, each with its own grain; MeshOf turns the four into surfaces in
    /// field order.
    /// </summary>
    private sealed class Kit
    {
      public readonly Clay Cloth = new Clay { Grain = 0.05f };
      public readonly Clay Metal = new Clay { Grain = 0.03f };
      public readonly Clay Skin = new Clay { Grain = 0.02f };
      public readonly Clay Void = new Clay { Grain = 0f };
    }
  }
}
