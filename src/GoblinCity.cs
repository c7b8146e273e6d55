/*
 * Builds a seeded town plan in an unstretched circular space and then stretches it along the gate
 * axis. The constructor derives the gate and side axes, seeds two separate generators and runs
 * Plan, which fills the public lists. Placement state lives in _taken, kept in plan space; every
 * later placement tests against it, so the order of steps in Plan decides which item wins a spot.
 * The remaining methods turn the plan into scene content: collision bodies, capped lights, shared
 * flame and smoke meshes, and bone, skull and toadstool shapes written into the Clay builders.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// The goblin town: a clearing inside a wall that is stretched along the gate
/// axis, with a gate road cut through it. The plan is drawn from the seed: rings
/// of huts around the middle, then middens, wells, standing stems, barrels and
/// the four lookouts. Everything but the huts is found by rejection against
/// what has already been taken.
/// </summary>
public sealed partial class GoblinCity
{
	/// <summary>
	/// Stretch multiplies the gate-axis component, so the wall radius 70 becomes 70 × 1.4285715 =
	/// 100 along the gate, matching HalfLong, while staying 70 across it.
	/// </summary>
	public const float Wall = 70f, HalfLong = 100f, Stretch = 1.4285715f, Cleared = 78f;
	const float GateHalf = 3.5f;

	readonly Func<float, float, float> _h;
	readonly Vector2 _g, _s;
	readonly float _gateAng;
	readonly long _seed;
	/// <summary>
	/// _rp feeds the plan and _rv the visual details, each seeded from its own hash of the seed, so
	/// drawing props from _rv leaves the _rp sequence used by Plan unchanged.
	/// </summary>
	Pcg _rp, _rv;
	Node3D _root;
	public Node3D Skyline;
	int _lights;
	ArrayMesh _flameMesh;
	Mesh _steamMesh;
	static World _w;
	static GoblinCity _live;
	static Node3D _looks;

	public const float Rise = 7.5f;
	const int StairN = 40; const float StepUp = 0.1875f;
	const float DoorHigh = 2.7f;
	const float StaveAng = (float)(Math.PI / 20.0);
	public float Level0;
	static float _ctT, _ctPhaseT;
	static int _ctStep, _ctWp;
	static List<Vector3> _ctPath;

	public readonly List<Hut> Huts = new();
	/// <summary>Middens: where, how wide and which kind. The first one stands in
	/// the middle of the town.</summary>
	public readonly List<(Vector2 P, float Rad, int Kind)> Pots = new();
	/// <summary>Standing stems inside the town and a ring of tall ones just
	/// outside the wall.</summary>
	public readonly List<(Vector2 P, float Col, float H)> Stems = new();
	public readonly List<Vector2> Wells = new();
	public readonly List<Vector2> Barrels = new();
	public readonly Vector2[] Watch = new Vector2[4];
	public readonly List<Tower> Towers = new();
	/// <summary>Every bridge between two towers, as the two tower indices, an id
	/// and the two points the span joins.</summary>
	public readonly List<(int From, int To, int Id, Vector2 A, Vector2 B)> Bridges = new();
	/// <summary>
	/// Taken discs are stored in unstretched plan space: Take undoes the stretch before storing,
	/// and huts store their plan point directly.
	/// </summary>
	readonly List<(Vector2 P, float R)> _taken = new();
	Clay _c = new(), _gl = new() { Grain = 0f };
	readonly List<(Node3D, Vector3, float, float, float)> _flames = new();
	readonly List<(Node3D, Vector3, float, float, float)> _bubbles = new();
	readonly List<(OmniLight3D, float, float)> _flicker = new();
	readonly Dictionary<int, ArrayMesh> _bubbleMesh = new();
	readonly List<Gob> _gobs = new();
	readonly Random _rand = new(4242);
	readonly List<Vector2> _towerQ = new();

	public GoblinCity(long seed, Func<float, float, float> height, Vector2 gate)
	{
		_seed = seed; _h = height;
		_g = gate.Normalized();
		// _s is _g turned a quarter turn counterclockwise, so |p·_s| is a point's distance from
		// the gate axis through the middle; the road and the gate gap are tested this way.
		_s = new Vector2(-_g.Y, _g.X);
		_gateAng = Mathf.Atan2(_g.Y, _g.X);
		_rp = new Pcg(Pcg.Hash(seed, 9001, 77));
		_rv = new Pcg(Pcg.Hash(seed, 9002, 78));
		Plan();
	}

	static Vector2 Dir(float a) => new(Mathf.Cos(a), Mathf.Sin(a));
	/// <summary>
	/// Ov scales the gate-axis component by Stretch and Un scales it by 0.7; since 1.4285715 × 0.7
	/// ≈ 1, Un undoes Ov.
	/// </summary>
	Vector2 Ov(Vector2 q) => q + _g * (q.Dot(_g) * (Stretch - 1));
	Vector2 Un(Vector2 p) => p - _g * (p.Dot(_g) * 0.3f);

	void Take(Vector2 p, float r) => _taken.Add((Un(p), r));

	/// Points spaced evenly along the stretched wall, each with the angle it faces
	/// outward at.
	IEnumerable<(Vector2 P, float R)> WallRing(float spacing)
	{
		var a = 0f;
		while (a < Mathf.Tau)
		{
			var p = Ov(Dir(a) * Wall);
			var dir = Ov(new Vector2(-Mathf.Sin(a), Mathf.Cos(a)));
			// (dir.Y, −dir.X) turns the counterclockwise tangent clockwise, so the normal faces
			// outward.
			var n = new Vector2(dir.Y, -dir.X).Normalized();
			yield return (p, Mathf.Atan2(n.Y, n.X));
			// The angle advances by the spacing divided by the stretched tangent length Wall·|dir|
			// per radian, so points come out evenly spaced along the ellipse rather than evenly in
			// angle.
			a += spacing / (Wall * dir.Length());
		}
	}

	Vector3 At(Vector2 p, float up = 0f) => new(p.X, _h(p.X, p.Y) + up, p.Y);
	static Vector3 Flat(Vector2 d, float y = 0f) => new(d.X, y, d.Y);
	/// <summary>
	/// A turn about Up by π/2 − a carries local +Z to (cos a, 0, sin a), which is Flat(Dir(a)), so
	/// a model's front faces plan angle a.
	/// </summary>
	static Basis Face(float a) => new(Vector3.Up, Mathf.Pi / 2 - a);

	/// Whether a spot in the unstretched plan is clear: inside the wall, off the
	/// middle, off the gate road and the lanes, and clear of everything taken.
	bool Free(Vector2 p, float rad)
	{
		var r = p.Length();
		// The 68.1 limit keeps spots 1.9 inside the plan's wall radius of 70, the 5.8 limit keeps
		// the middle open, and the last test keeps spots off the road strip along the gate axis.
		if (r > 68.1f - rad || r < 5.8f + rad || Mathf.Abs(p.Dot(_s)) < 2.8f + rad) return false;
		foreach (var (lr, lw) in Lanes)
			if (Mathf.Abs(r - lr) < lw + rad) return false;
		foreach (var (q, qr) in _taken)
			if ((q - p).Length() < qr + rad + .25f) return false;
		return true;
	}

	/// Rejection sampling over the plan's disc; the spot found comes back stretched.
	bool Find(ref Pcg rng, float rad, out Vector2 p, float rMin = 6f, float rMax = 67.5f)
	{
		for (var i = 0; i < 500; i++)
		{
			// Taking the square root of a uniform draw over r² spreads tries evenly over the
			// annulus area instead of bunching them at the middle; after 500 misses the method
			// returns false and the caller skips that item.
			var r = Mathf.Sqrt(rng.Range(rMin * rMin, rMax * rMax));
			p = Dir(rng.Range(0, Mathf.Tau)) * r;
			if (Free(p, rad)) { p = Ov(p); return true; }
		}
		p = default;
		return false;
	}

	void Plan()
	{
		// PlanTowers runs before the hut rings, so anything it adds to _taken is already there
		// when huts test against it.
		PlanTowers();
		// The hut rings: radius, count, radial jitter and the range of hut sizes.
		var rings = new (float R, int N, float Jit, float Min, float Max)[]
		{ (17.8f, 7, .5f, 2.3f, 3f), (33f, 12, 1f, 2.2f, 3.1f), (44f, 16, 1f, 2.2f, 3.1f),
		  (54.5f, 20, .7f, 2.1f, 2.8f), (63.4f, 24, .3f, 2f, 2.5f) };
		for (var ri = 0; ri < rings.Length; ri++)
		{
			var (rad, n, jit, min, max) = rings[ri];
			var step = Mathf.Tau / n;
			// Each ring starts a quarter turn from the gate plus up to one step, and each hut is
			// jittered by ±0.2 step; ring 1 has a step of 2π/12 ≈ 0.52 rad, so its jitter is about
			// ±0.10 rad.
			var start = _gateAng + Mathf.Pi / 2 + _rp.Range(0, step);
			for (var i = 0; i < n; i++)
			{
				var a = start + i * step + _rp.Range(-.2f, .2f) * step;
				var r = rad + _rp.Range(-jit, jit);
				var size = _rp.Range(min, max);
				// Every draw for a slot happens before the slot can be skipped, so a blocked hut
				// still uses the same number of values and later slots keep their draws.
				var style = (int)(_rp.NextU() % 1000u);
				var flip = _rp.NextF();
				var twist = _rp.Range(-.35f, .35f);
				var q = Dir(a) * r;
				// Slide along the ring until the hut clears the gate road.
				for (var k = 0; k < 80 && Mathf.Abs(q.Dot(_s)) < size + 3.8f; k++)
				{
					var tan = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));
					// The two signs combine so that each 0.03 rad step raises |q·_s| and moves the
					// hut away from the road; 80 steps allow up to 2.4 rad of slide.
					a += .03f * (q.Dot(_s) >= 0f ? 1f : -1f) * (tan.Dot(_s) >= 0f ? 1f : -1f);
					q = Dir(a) * r;
				}
				var blocked = Mathf.Abs(q.Dot(_s)) < size + 3.8f;
				foreach (var (tp, tr) in _taken)
					blocked |= (tp - q).Length() < tr + size + 1.1f;
				if (blocked) continue;
				var spot = Ov(q);
				var yaw = Mathf.Atan2(-spot.Y, -spot.X) + twist;
				// Huts face the middle, and the inner ring always does; in outer rings a hut turns
				// around when flip is below 0.4, about two in five.
				if (ri >= 1 && flip < .4f) yaw += Mathf.Pi;
				Huts.Add(new Hut { P = spot, R = size, Yaw = yaw, Style = style });
				// The hut's disc is stored unstretched and 15% larger than the hut, and tests
				// against it add a further 1.1 margin.
				_taken.Add((q, size * 1.15f));
			}
		}
		PlanBridges();
		// The middle midden gets no taken disc; Free's inner limit of 5.8 already keeps other
		// items out of that area.
		Pots.Add((Vector2.Zero, 1.9f, 0));
		for (var i = 0; i < 48; i++)
		{
			var rad = _rp.Range(.5f, .95f);
			var kind = (int)(_rp.NextU() % 7u);
			// The search radius rad·1.5+0.5 is larger than the stored rad·1.5+0.3, so each new
			// midden leaves a gap beyond its recorded disc.
			if (Find(ref _rp, rad * 1.5f + .5f, out var p))
			{
				Pots.Add((p, rad, kind));
				Take(p, rad * 1.5f + .3f);
			}
		}
		for (var i = 0; i < 5; i++)
			if (Find(ref _rp, 1.5f, out var w, 12f, 65f))
			{
				Wells.Add(w);
				Take(w, 1.4f);
			}
		for (var i = 0; i < 34; i++)
		{
			var col = _rp.Range(.3f, .7f);
			var h = _rp.Range(2.5f, 7f);
			if (Find(ref _rp, 1.1f, out var p, 11f, 67.5f))
			{
				Stems.Add((p, col, h));
				Take(p, 1f);
			}
		}
		// The tall ones outside the wall, kept off the road out of the gate.
		for (var i = 0; i < 14; i++)
		{
			var a = _rp.Range(0, Mathf.Tau);
			// These stems lie at plan radius 72.9–75.2, just beyond the wall's 70, and are not
			// added to _taken; the |p·_s| > 9 test keeps them off the strip in front of the gate.
			var r = _rp.Range(72.9f, 75.2f);
			var col = _rp.Range(.7f, 1.2f);
			var h = _rp.Range(10f, 19f);
			var p = Ov(Dir(a) * r);
			if (Mathf.Abs(p.Dot(_s)) > 9f) Stems.Add((p, col, h));
		}
		// This loop makes up to StairN (40) tries, and each miss leaves one barrel fewer.
		for (var i = 0; i < StairN; i++)
			if (Find(ref _rp, .6f, out var b))
			{
				Barrels.Add(b);
				Take(b, .55f);
			}
		for (var i = 0; i < 4; i++)
			Watch[i] = Ov(Dir(_gateAng + (i < 2 ? 0f : Mathf.Pi) + (i % 2 == 0 ? .3f : -.3f)) * 68.2f);
	}

	/// Whether a point on the wall lies in the gate gap.
	bool InGate(Vector2 onWall) => Mathf.Abs(onWall.Dot(_s)) < GateHalf;

	/// <summary>Every solid the city stands on: one cylinder per solid, its base
	/// at the ground, then the tower bodies.</summary>
	public void BuildBodies(Node3D root)
	{
		// With layer 2 and mask 0, other bodies can detect this body, but it detects nothing
		// itself.
		var body = new StaticBody3D { Name = "GoblinSolids", CollisionLayer = Layers.Props, CollisionMask = 0 };
		root.AddChild(body);
		foreach (var (P, R, H) in Solids())
		{
			var ground = _h(P.X, P.Y);
			body.AddChild(new CollisionShape3D
			{
				Shape = new CylinderShape3D { Radius = R, Height = H + 1f },
				Position = new Vector3(P.X, ground + H * 0.5f - 0.5f, P.Y),
			});
		}
		TowerBodies(body);
	}

	float V(float a, float b) => _rv.Range(a, b);
	bool Chance(float p) => _rv.NextF() < p;
	int Pick(int n) => (int)(_rv.NextU() % (uint)n);

	void Light(Vector3 at, Color col, float range, float energy)
	{
		// After 60 lights, further calls add nothing and draw no _rv value.
		if (_lights >= 60) return;
		_lights++;
		var l = new OmniLight3D { Position = at, LightColor = col, OmniRange = range, LightEnergy = energy, ShadowEnabled = false, OmniAttenuation = 1.3f };
		_root.AddChild(l); _flicker.Add((l, energy, V(0, 10)));
	}

	/// A flame is a lathed, glowing teardrop.
	void Flame(Vector3 at, float size)
	{
		if (_flameMesh == null)
		{
			var f = new Clay { Grain = 0 };
			// The profile pairs are (radius, height): widest at 0.5 near the base, narrowing to a
			// point at 1.5, so a flame of size 1 stands 1.5 tall.
			f.Lathe(Transform3D.Identity, new[] { (0f, 0f), (.5f, .22f), (.42f, .6f), (.2f, 1f), (0f, 1.5f) },
				new Color(.62f, .14f, .01f, 1), new Color(.68f, .42f, .06f, 1), 8, true, .12f);
			// The mesh is built once and shared by every flame; each instance's Scale sets its
			// size.
			_flameMesh = f.Mesh(Clay.Glow);
		}
		var m = new MeshInstance3D { Mesh = _flameMesh, Position = at, Scale = new Vector3(size, size, size) };
		_root.AddChild(m);
		// Each flame keeps its node, resting position, size and two random values drawn from _rv.
		_flames.Add((m, at, size, V(0, 10), V(7, 12)));
	}

	/// Smoke in the air and a bubble in the syrup are the same emitter with
	/// different numbers.
	void Steam(Vector3 at, Color col, float size, float rise = .5f, int amount = 9, float life = 3.2f)
	{
		if (_steamMesh == null)
			_steamMesh = new SphereMesh { Radius = .5f, Height = 1f, RadialSegments = 8, Rings = 4, Material = new StandardMaterial3D
			{ ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
				VertexColorUseAsAlbedo = true, AlbedoColor = new Color(1, 1, 1, 1) } };
		var grad = new Gradient
		{ Offsets = [0f, .25f, 1f],
		  Colors = [new Color(col.R, col.G, col.B, 0), new Color(col.R, col.G, col.B, .34f), new Color(col.R, col.G, col.B, 0)] };
		var curve = new Curve();
		// The curve grows particles from 0.35 of their scale to full scale over their life.
		curve.AddPoint(new Vector2(0, .35f)); curve.AddPoint(new Vector2(1, 1));
		_root.AddChild(new CpuParticles3D
		{ Position = at, Mesh = _steamMesh, Amount = amount, Lifetime = life, Preprocess = life,
		  Direction = Vector3.Up, Spread = 16f, Gravity = new Vector3(.12f, .1f, .05f),
		  InitialVelocityMin = rise * .7f, InitialVelocityMax = rise * 1.2f,
		  ScaleAmountMin = size * .7f, ScaleAmountMax = size * 1.3f, ScaleAmountCurve = curve,
		  ColorRamp = grad, EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = size * .35f,
		  ExtraCullMargin = 6f });
	}

	/// A midden attracts flies. Little dark specks orbiting above it, nothing in
	/// them but motion that only happens where there are things to eat.
	void Flies(Vector3 at, float radius)
	{
		_root.AddChild(new CpuParticles3D
		{ Position = at, Mesh = new SphereMesh { Radius = .016f, Height = .032f, RadialSegments = 4, Rings = 2,
				Material = new StandardMaterial3D { AlbedoColor = new Color(.03f, .03f, .03f, 1), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
		  Amount = 14, Lifetime = 2.2f, Preprocess = 2, Direction = Vector3.Up, Spread = 180f,
		  Gravity = Vector3.Zero, InitialVelocityMin = .3f, InitialVelocityMax = .9f,
		  OrbitVelocityMin = .3f, OrbitVelocityMax = .9f, EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
		  EmissionSphereRadius = radius, ExtraCullMargin = 4f });
	}

	/// A bone: a shaft with a pair of knobs at either end.
	void Stick(Vector3 a, Vector3 b, float r = .03f)
	{
		_c.Tube(a, b, r, r * .9f, Bone, 5);
		var d = (b - a).Normalized();
		// When the bone is nearly vertical, with a cross-product length under 0.1, the cross with
		// Up vanishes, so Right is used as the side instead.
		var side = d.Cross(Vector3.Up).LengthSquared() < .01f ? Vector3.Right : d.Cross(Vector3.Up).Normalized();
		foreach (var e in new[] { a, b })
		{
			// Each end gets two knobs, offset to either side, with a radius 2.6 times that of the
			// shaft.
			_c.Ball(e + side * r * .9f, r * 2.6f, Bone, 5);
			_c.Ball(e - side * r * .9f, r * 2.6f, Bone, 5);
		}
	}

	void Skull(Vector3 at, float s, Basis face, bool glowEyes = false)
	{
		_c.Ball(at, new Vector3(s, s * .92f, s * 1.08f), Bone, 9, face);
		_c.Ball(at + face * new Vector3(0, -.4f * s, .2f * s), new Vector3(s * .62f, s * .36f, s * .6f), Bone * .92f, 7, face);   // jaw block
		for (var side = -1; side <= 1; side += 2)
			(glowEyes ? _gl : _c).Ball(at + face * new Vector3(side * .2f * s, -.03f * s, .43f * s), .24f * s,
				glowEyes ? new Color(.5f, 1f, .3f, 1) : Dark, 6);
		// A small dark ball sits forward and below the eyes.
		_c.Ball(at + face * new Vector3(0, -.2f * s, .5f * s), new Vector3(.1f * s, .14f * s, .08f * s), Dark, 5);
	}

	/// <summary>One cap: a lathed underside under a dome, with spots on the
	/// dome's upper half.</summary>
	void Cap(Transform3D xf, float cr, float ch, float neck, Color col, int spots, bool glowSpots, bool gills = true)
	{
		var yaw = V(0, 6);
		// The segment count grows with the radius: cr = 3 gets 22 segments and cr = 0.5 gets 10.
		var seg = cr > 7 ? 44 : cr > 2 ? 22 : cr > .6f ? 16 : 10;
		_c.Lathe(xf, [(neck, -.14f * cr), (cr * .55f, -.05f * cr), (cr * .97f, .02f * cr), (cr, .1f * cr)],
			Cream * .7f, Cream, seg, true, .045f, 5, yaw);
		var dome = new (float, float)[8];
		for (var i = 0; i < 8; i++)
		{
			// Eight points over a quarter turn trace a quarter ellipse from the rim at (cr, 0.1cr)
			// to the top at (0, 0.1cr + ch).
			var t = i / 7f * Mathf.Pi * .5f;
			dome[i] = (cr * Mathf.Cos(t), .1f * cr + ch * Mathf.Sin(t));
		}
		_c.Lathe(xf, dome, col * .55f, col * 1.12f, seg, true, .045f, 5, yaw);
		// The gills under a big cap: short lines along its underside.
		if (gills && cr > .9f)
			for (int i = (int)(Mathf.Min(cr, 8f) * 9), n = 0; n < i; n++)
			{
				var a = n * Mathf.Tau / i;
				_c.Tube(xf * new Vector3(Mathf.Cos(a) * neck, -.13f * cr, Mathf.Sin(a) * neck),
					xf * new Vector3(Mathf.Cos(a) * cr * .95f, 0, Mathf.Sin(a) * cr * .95f), .03f, .03f, Cream * .5f, 3, false);
			}
		var b = xf.Basis.Orthonormalized();
		for (var i = 0; i < spots; i++)
		{
			// Upper half only: the underside spots would be sunk into the ground.
			var t = V(.2f, 1.45f); var a = V(0, Mathf.Tau);
			// With t between 0.2 and 1.45 rad, the spot stays short of the pole at π/2; spot size
			// shrinks toward the top, since the factor 1.2 − 0.4t is 1.12 at t = 0.2 and 0.62 at t
			// = 1.45.
			var fr = cr * V(.1f, .26f) * (1.2f - t * .4f);
			var at = new Vector3(cr * Mathf.Cos(t) * Mathf.Cos(a), .1f * cr + ch * Mathf.Sin(t), cr * Mathf.Cos(t) * Mathf.Sin(a));
			// Pressed against the outward normal of the dome at that point.
			var nn = new Vector3(Mathf.Cos(t) * Mathf.Cos(a) / cr, Mathf.Sin(t) / ch, Mathf.Cos(t) * Mathf.Sin(a) / cr).Normalized();
			var rot = nn.Y < -.99f ? Basis.Identity : new Basis(new Quaternion(Vector3.Up, nn));
			(glowSpots ? _gl : _c).Ball(xf * at, new Vector3(fr, fr * .3f, fr), glowSpots ? new Color(.45f, .8f, .4f, 1) : Cream * V(.75f, 1), 7, b * rot);
		}
	}

	/// A toadstool: a bent, lathed stem with a thin ring low on it, under a
	/// dome cap leaning along the stem's top.
	void Shroom(Vector3 foot, float tall, float stem, float cr, Color col, bool glow, int spots = -1)
	{
		// Two elbows partway up: the stem is an hourglass, not a taper.
		var d1 = new Vector3(V(-1, 1), 0, V(-1, 1)) * tall * .14f;
		// e1, halfway up, is offset by 0.75·d1 and e2, at the top, by 0.5·d1, so the stem bends
		// out and back; d1 is up to 0.14·tall on each horizontal axis.
		var e1 = foot + d1 * .75f + Vector3.Up * tall * .5f;
		var e2 = foot + d1 * .5f + Vector3.Up * tall;
		// Starting the pipe 0.4 below the foot sinks the stem into the ground.
		_c.Pipe([foot - Vector3.Up * .4f, e1, e2], stem, stem * .72f, Cream * .8f, stem > .3f ? 10 : 6, Cream);
		// The ring girdling the stem below the elbow.
		_c.Torus(new Transform3D(Basis.Identity, foot.Lerp(e1, .82f)), stem * 1.15f, stem * .22f, Cream * .9f, 9, 4);
		var d = (e2 - e1).Normalized();
		// The cap tilts halfway between the direction of the upper stem segment and straight up.
		var lean = new Basis(new Quaternion(Vector3.Up, d.Lerp(Vector3.Up, .5f).Normalized()));
		Cap(new Transform3D(lean, e2), cr, cr * V(.45f, .85f), stem * .75f, col,
			spots >= 0 ? spots : (int)(6 + cr * 5), glow);
	}
}
