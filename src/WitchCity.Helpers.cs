/*
 * Builds the palace's pieces as geometry and runs a scripted test walk through it. WalkTest runs
 * on every tick while ZALTANIA_WITCH_TEST is set. Three seconds in, it logs the path check and
 * builds either a waypoint route or a list of solid trials. It then steers the player by yaw and
 * bot input until the walk ends, and never runs again. The drawing helpers add quads and lathes
 * into the shared Clay buffers (_ice, _mat, _gl, _clear), which Flush merges into one mesh node
 * and then replaces with empty ones. Lights are capped, and flames and banners are put in lists
 * with a random phase for animating. Every random value comes from _rv, so the order of calls
 * decides the layout.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia {

public sealed partial class WitchCity {
	// The automated walk through the palace (ZALTANIA_WITCH_TEST set): from beyond the court over it and the terrace to a tower, then up the
	// tower to its top storey; with "solid", a walk into each solid instead
	public static void WalkTest(World w, Player p, float dt) {
		var mode = System.Environment.GetEnvironmentVariable("ZALTANIA_WITCH_TEST");
		// _wtStep 2 marks a finished walk, so every later tick returns here.
		if (mode == null || !Game.RunsServerLogic || _live == null || _wtStep >= 2) { return; }
		_wtT += dt;
		_wtPhaseT += dt;
		var city = _live;

		// The site centre is a 2D map point; cc lifts it to y 0 so that feet - cc gives positions
		// relative to the palace.
		var (c, _) = w.Gen.WitchSite;
		Vector3 cc = new(c.X, 0, c.Y);
		// Setup happens once, after three seconds of summed dt.
		if (_wtStep == 0 && _wtT > 3f) {
			Game.Log("WITCH PATHS:\n" + city.Verify());
			_wtStep = 1;
			_wtWp = 0;
			_wtPhaseT = 0;
			if (mode == "solid") {
				// WALK-INTO-SOLIDS: stand next to every solid and walk at it, and say so for any of them the walk slips into
				_wtTrials = city.SolidTrials();
				// A trial index of -1 makes the next tick's branch start trial 0 at once, with
				// nothing scored.
				_wtTrial = -1;
				return;
			}
			var t = city.Towers[0];
			float terrY = city.TerraceY;
			float topY = 54.4f;
			// Out from beyond the court and across it, down onto the terrace, then round the tower's stair two steps at a time up to its door,
			// and out onto the top storey
			_wtPath = new List<Vector3> {
				city.PathPoint(c, 160f, 0f),
				city.PathPoint(c, 101f, 0f),
				city.PathPoint(c, 87f, 0f, city.CourtY),
				city.PathPoint(c, 39f, 14f, city.CourtY),
				city.PathPoint(c, -5f, 12f, city.CourtY),
				city.PathPoint(c, -46f, 0f, city.CourtY),
				city.PathPoint(c, StairS, 0f, city.CourtY),
				city.PathPoint(c, -72f, 0f, terrY),
				city.PathPoint(c, -77f, 20f, terrY),
				city.PathPoint(c, TowerA, 30f, terrY),
				city.PathPoint(c, TowerA, topY - 1f, terrY),
				city.PathPoint(c, TowerA, 56.6f, terrY)
			};
			// Every second step from 40 to TowerDoor2 gets a point 2.75 from the tower centre at
			// that step's angle. Its height is one step above the tread: step 40 sits at Ground +
			// 41 * StepUp. These points come after the fixed ones, so the walk climbs last.
			for (int step = 40; step <= TowerDoor2; step += 2) {
				Vector2 onStair = t.P + Dir(city.StepAng(t, step)) * 2.75f;
				_wtPath.Add(new Vector3(c.X + onStair.X, t.Ground + (step + 1) * StepUp, c.Y + onStair.Y));
			}

			// At 6.4 from the centre the point lies beyond the stair's 2.75 radius, out on the
			// storey floor.
			Vector2 leaveU = t.P + Dir(city.StepAng(t, TowerDoor2)) * 6.4f;
			_wtPath.Add(new Vector3(c.X + leaveU.X, city.TowerLevel(t, 2), c.Y + leaveU.Y)); // and off the stair onto the top storey
			p.Teleport(Arrival(w.Gen));
			Game.Log($"WITCH TEST: from the gate at {Arrival(w.Gen):0} over the court (y {city.CourtY:0.00}) and the terrace (y {terrY:0.00}) to a tower's top (y {city.TowerLevel(t, 2):0.00}), {_wtPath.Count} waypoints");
		}

		// Steering only happens in step 1.
		if (_wtStep != 1) { return; }
		// the walk turns yaw along its heading and levels the pitch
		var feet = p.State.Pos;
		if (mode == "solid" && _wtTrials != null) {
			// solid test: stand off the thing, then walk into it and keep walking, and say so for any walk that ends with the feet through it
			if (_wtTrial >= 0 && _wtTrial < _wtTrials.Count) {
				// The test takes clearance around the feet in palace-relative coordinates.
				// Penetration counts from a 0.38 clearance: a clearance of 0.30 gives 0.08, which
				// is over the 0.06 limit. _wtPen keeps the worst value for this trial and _wtWorst
				// keeps the worst over all trials.
				float clr = city.Clearance(feet - cc, 0.3f, 1.7f, out var hit);
				float pen = .38f - clr;
				if (pen > _wtPen) { _wtPen = pen; }
				if (pen > _wtWorst) { _wtWorst = pen; _wtWorstWhat = $"{_wtTrials[_wtTrial].What} (touching {hit}) at {(feet - cc):0.0}"; }
			}
			// Each trial gets 1.5 s of phase time before it is scored and the next one starts.
			if (_wtTrial < 0 || _wtPhaseT > 1.5f) {
				if (_wtTrial >= 0) {
					_wtDone++;
					// six centimetres is the feet clipping a board they are standing on, not a wall
					if (_wtPen > .06f) { _wtBad++; Game.Log($"WITCH SOLID FAIL: walked {_wtPen:0.00} m into {_wtTrials[_wtTrial].What} from {_wtTrials[_wtTrial].From:0.0}, ended at {feet - cc:0.0}"); }
				}
				_wtTrial++;
				_wtPhaseT = 0;
				// Setting -99 makes the first measured value of the new trial replace it.
				_wtPen = -99;
				if (_wtTrial >= _wtTrials.Count) {
					Game.Log($"WITCH SOLID {(_wtBad == 0 ? "PASSED" : "FAILED")}: {_wtDone} walks, {_wtBad} got more than 0.06 m into something; deepest {_wtWorst:0.000} m into {_wtWorstWhat}");
					p.BotInput = null;
					_wtStep = 2;
					return;
				}
				// Trial points are palace-relative, so cc moves them into world space.
				p.Teleport(_wtTrials[_wtTrial].From + cc);
			}
			var dv = _wtTrials[_wtTrial].Toward + new Vector2(c.X, c.Y) - new Vector2(feet.X, feet.Z);
			// Yaw of atan2(-x, -z) points the player's -Z forward along dv, toward the target.
			p.Yaw = Mathf.Atan2(-dv.X, -dv.Y);
			p.Pitch = 0;
			// The lambda is static and captures nothing; on each input tick it holds full
			// forward.
			p.BotInput = static (ref MoveInput st) => { st.MoveY = 1f; };
			return;
		}
		if (_wtPath == null) { return; }
		var goal = _wtPath[_wtWp] - feet;
		// A waypoint counts as reached within 0.7 m horizontally and 1.2 m vertically, and at most
		// one is passed per tick.
		if (new Vector2(goal.X, goal.Z).Length() < 0.7f && Mathf.Abs(goal.Y) < 1.2f) { _wtWp++; }
		bool done = _wtWp >= _wtPath.Count;
		// The 240 s limit runs from setup, because phase time was reset when step 1 began.
		if (done || _wtPhaseT > 240f) {
			var gv = _wtPath[_wtPath.Count - 1];
			Game.Log($"WITCH TEST {(done ? "PASSED" : "FAILED")}: waypoint {_wtWp}/{_wtPath.Count} after {_wtPhaseT:0.0} s, feet at {(feet - cc):0.0} (goal y {gv.Y:0.00}), health {p.State.Health:0}");
			p.BotInput = null;
			_wtStep = 2;
			return;
		}
		// The goal is recomputed because _wtWp may just have advanced.
		goal = _wtPath[_wtWp] - feet;
		p.Yaw = Mathf.Atan2(-goal.X, -goal.Z);
		p.Pitch = 0;
		p.BotInput = static (ref MoveInput st) => { st.MoveY = 126f / 127f; };
	}

	// A mirror, almost: cold glass with a faint blue glow that reads as dark water from a distance
	public static StandardMaterial3D IceMat => _iceMat ??= new StandardMaterial3D {
		VertexColorUseAsAlbedo = true, Roughness = .14f, MetallicSpecular = .9f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		EmissionEnabled = true, Emission = new(.12f, .30f, .62f), EmissionEnergyMultiplier = .10f
	};

	/// <summary>
	/// Created lazily once. At alpha .34 and with back faces culled, it is see-through and
	/// one-sided, unlike the double-sided IceMat.
	/// </summary>
	public static StandardMaterial3D ClearMat => _clearMat ??= new StandardMaterial3D {
		VertexColorUseAsAlbedo = true, AlbedoColor = new(1, 1, 1, .34f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
		Roughness = .08f, MetallicSpecular = 1, CullMode = BaseMaterial3D.CullModeEnum.Back,
		EmissionEnabled = true, Emission = new(.2f, .5f, .8f), EmissionEnergyMultiplier = .12f
	};

	/// <summary>
	/// All three draw from _rv, so each call moves the shared sequence on.
	/// </summary>
	private float V(float a, float b) => _rv.Range(a, b);
	private bool Chance(float p) => _rv.NextF() < p;
	/// <summary>
	/// The result is 0 to n-1; n must be positive, since an unsigned modulo by zero throws.
	/// </summary>
	private int Pick(int n) => (int)(_rv.NextU() % (uint)n);

	/// <summary>
	/// No node is made when all four buffers are empty. The buffers are always replaced with fresh
	/// ones at their own grain, so the next piece starts empty. They must already exist before the
	/// first call.
	/// </summary>
	private void Flush(Node3D to, string name) {
		if (_ice!.Count + _mat!.Count + _gl!.Count + _clear!.Count > 0) {
			var mesh = new ArrayMesh();
			_ice.AddTo(mesh, IceMat);
			_mat.AddTo(mesh, Clay.Mat);
			_gl.AddTo(mesh, Clay.Glow);
			_clear.AddTo(mesh, ClearMat);
			to.AddChild(new MeshInstance3D { Name = name, Mesh = mesh, ExtraCullMargin = 3f });
		}
		_ice = new Clay { Grain = .05f };
		_mat = new Clay { Grain = .06f };
		_gl = new Clay { Grain = 0 };
		_clear = new Clay { Grain = .02f };
	}

	private OmniLight3D? Light(Vector3 at, Color col, float range, float energy, bool flicker = false) {
		// The post-increment counts every call, so the 57th and later calls return null and
		// callers must allow for that.
		if (_lights++ >= 56) { return null; }
		var l = new OmniLight3D { Position = at, LightColor = col, OmniRange = range, LightEnergy = energy, ShadowEnabled = false, OmniAttenuation = 1.3f };
		_root!.AddChild(l);
		// The base energy and a random phase are kept so the flicker can vary about the set
		// energy.
		if (flicker) { _flicker.Add((l, energy, V(0, 6f))); }
		return l;
	}

	private static void Quad(Clay c, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, Color col) {
		// Sheet(1, 1) gives a 2 by 2 grid of corners: (0,0) is p0, (1,0) is p1, (1,1) is p2 and
		// (0,1) is p3.
		c.Sheet(1, 1, (u, v) => (v == 0 ? (u == 0 ? p0 : p1) : (u == 0 ? p3 : p2), n, col));
	}

	private static void Quad(Clay c, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, Color lo, Color hi) {
		// The bottom edge gets lo and the top edge gets hi, so each face shades upward.
		c.Sheet(1, 1, (u, v) => (v == 0 ? (u == 0 ? p0 : p1) : (u == 0 ? p3 : p2), n, v == 0 ? lo : hi));
	}

	// A wall of blocks running along +u from o, face out along +n. Courses are bonded, and the cap course is painted rime when asked
	private void Blocks(Clay c, Vector3 o, Vector3 u, Vector3 n, float w, float h, Color a, Color b,
			float course = .95f, float len = 2.1f, bool rime = false, float accent = .05f) {
		// Pieces thinner than 6 cm are skipped.
		if (w < .06f || h < .06f) { return; }
		var mu = _mat!;
		var joint = Joint;
		Vector3 back = o - n * 0.02f;
		// A joint-coloured backing 2 cm behind the face shows through the gaps between blocks. It
		// always goes in _mat, whatever c is.
		Quad(mu, back, back + u * w, back + u * w + Vector3.Up * h, back + Vector3.Up * h, n, joint);
		// Rows are the height over the course size, rounded, at least one. For h 4 and course .95
		// that gives 4 rows of 1.0, and the gap is min(.03, .08) = .03.
		int rows = Mathf.Max(1, Mathf.RoundToInt(h / course));
		float ch = h / rows;
		float gap = Mathf.Min(.03f, ch * .08f);
		for (int r = 0; r < rows; r++) {
			float x = 0;
			// Odd courses open with a half-length block, so vertical joints stagger from row to
			// row.
			float bl = len * (r % 2 == 0 ? 1f : .5f) * V(.8f, 1.2f);
			while (x < w - .01f) {
				float e = x + (x == 0 ? bl : len * V(.75f, 1.25f));
				// A remainder under 40% of len is folded into this block; with len 2.1, anything
				// under 0.84 is absorbed instead of leaving a sliver.
				if (w - e < len * .4f) { e = w; }
				// With more than two rows, the bottom course is darkened to 78%.
				var col = a.Lerp(b, V(0, 1)) * (r == 0 && rows > 2 ? .78f : 1f);
				if (Chance(accent)) { col = Ice * V(.8f, 1.1f); }
				if (rime && r == rows - 1) { col = col.Lerp(Rime, .5f); }
				var p0 = o + u * (x + gap) + Vector3.Up * (r * ch + gap);
				var p1 = o + u * (e - gap) + Vector3.Up * (r * ch + gap);
				Quad(c, p0, p1, p1 + Vector3.Up * (ch - 2 * gap), p0 + Vector3.Up * (ch - 2 * gap), n, col * .9f, col);
				x = e;
			}
		}
	}

	// The piece's own local axes on the map
	private (Vector3 P, Vector3 X, Vector3 Z) Axes(Part p) {
		// Z is the piece's forward on the ground, and X = (fwd.Y, 0, -fwd.X) is perpendicular to
		// it.
		var fwd = Dir(p.Ang);
		return (new Vector3(p.P.X, 0, p.P.Y), new Vector3(fwd.Y, 0, -fwd.X), new Vector3(fwd.X, 0, fwd.Y));
	}

	// The lowest ground under any corner of the piece, less the 0.7 skirt the draws hang below it, but never below the piece's own bottom
	private float Foot(Part p) {
		// A box (Shape 0) samples its centre and four corners; any other shape samples the centre
		// and six points at radius R, about 60° apart.
		float low = G(p.P);
		if (p.Shape == 0) {
			var (_, X, Z) = Axes(p);
			foreach (var (sx, sz) in new[] { (.5f, .5f), (-.5f, .5f), (.5f, -.5f), (-.5f, -.5f) }) {
				low = Mathf.Min(low, G(p.P + new Vector2(X.X, X.Z) * (p.Sx * sx) + new Vector2(Z.X, Z.Z) * (p.Sz * sz)));
			}
		} else {
			for (int k = 0; k < 6; k++) { low = Mathf.Min(low, G(p.P + Dir(k * 1.047f) * p.R)); }
		}
		// For ground 2.0 and Lo 0.5 the foot is max(0.5, 1.3) = 1.3.
		return Mathf.Max(p.Lo, low - .7f);
	}

	// A plain slab: four sides from its foot up to its top, a top face (in topClay when given) and, when asked, an underside
	private void Plain(Clay c, Part p, Color lo, Color hi, Color top, Clay? topClay = null, bool under = false) {
		var (P, X, Z) = Axes(p);
		float foot = Foot(p), y = p.Hi;
		var ax = X * (p.Sx * .5f);
		var az = Z * (p.Sz * .5f);
		// Each tuple gives a side's two bottom corner offsets and its outward normal.
		foreach (var (u, v, n) in new[] { (az - ax, az + ax, Z), (-az + ax, -az - ax, -Z), (ax + az, ax - az, X), (-ax - az, -ax + az, -X) }) {
			Quad(c, P + u + Vector3.Up * foot, P + v + Vector3.Up * foot, P + v + Vector3.Up * y, P + u + Vector3.Up * y, n, lo, hi);
		}
		var tp = P + Vector3.Up * y;
		Quad(topClay ?? c, tp - ax - az, tp + ax - az, tp + ax + az, tp - ax + az, Vector3.Up, top);
		if (under) {
			var up = P + Vector3.Up * p.Lo;
			Quad(c, up - ax - az, up + ax - az, up + ax + az, up - ax + az, Vector3.Down, lo * .7f);
		}
	}

	// A block of masonry: bonded walls on the sides `faces` picks (a bit per side), a top, and when asked a dark underside
	private void Masonry(Part p, Color a, Color b, Color top, int faces = 15, float course = .95f, float len = 2.1f,
			bool rime = true, bool under = false, Clay? c = null) {
		var (P, X, Z) = Axes(p);
		float foot = Foot(p), y = p.Hi;
		var ax = X * (p.Sx * .5f);
		var az = Z * (p.Sz * .5f);
		var ground = Vector3.Up * foot;
		c ??= _mat!;
		// Bit 1 is the +Z face, 2 is -Z, 4 is +X and 8 is -X, so 15 draws all four. The top always
		// goes in _mat, even when c is given.
		if ((faces & 1) != 0) { Blocks(c, P + az - ax + ground, X, Z, p.Sx, y - foot, a, b, course, len, rime); }
		if ((faces & 2) != 0) { Blocks(c, P - az + ax + ground, -X, -Z, p.Sx, y - foot, a, b, course, len, rime); }
		if ((faces & 4) != 0) { Blocks(c, P + ax + az + ground, -Z, X, p.Sz, y - foot, a, b, course, len, rime); }
		if ((faces & 8) != 0) { Blocks(c, P - ax - az + ground, Z, -X, p.Sz, y - foot, a, b, course, len, rime); }
		var t = P + Vector3.Up * y;
		Quad(_mat!, t - ax - az, t + ax - az, t + ax + az, t - ax + az, Vector3.Up, top);
		if (under) {
			var up = P + Vector3.Up * p.Lo;
			Quad(_mat!, up - ax - az, up + ax - az, up + ax + az, up - ax + az, Vector3.Down, a * .6f);
		}
	}

	// A round drum at p from y0 to y1, in bands with dark joints between them when band is set, and capped with `top` when given
	private void Drum(Clay c, Vector2 p, float r, float y0, float y1, int sides, Color a, Color b, float band = 0, Color? top = null, float turn = 0) {
		var o = new Transform3D(new Basis(Vector3.Up, turn), Up3(p, 0));
		if (band <= 0f) {
			c.Lathe(o, new[] { (r, y0), (r, y1) }, a, b, sides);
		} else {
			// Bands are the height over band, rounded, at least one: a height of 6 with band 1.5
			// gives 4. Each band is inset 2 cm at both ends, and alternate bands are dimmed to
			// 93%.
			int bands = Mathf.Max(1, Mathf.RoundToInt((y1 - y0) / band));
			for (int i = 0; i < bands; i++) {
				float t0 = (float)i / (float)bands, t1 = (float)(i + 1) / (float)bands;
				var col = a.Lerp(b, (t0 + t1) * .5f) * (i % 2 == 0 ? 1f : .93f);
				c.Lathe(o, new[] { (r, Mathf.Lerp(y0, y1, t0) + .02f), (r, Mathf.Lerp(y0, y1, t1) - .02f) },
					col * .92f, col, sides);
			}
			// A joint cylinder 3 cm inside the bands spans the full height and fills the gaps
			// between them.
			_mat!.Lathe(o, new[] { (r - .03f, y0), (r - .03f, y1) }, Joint, Joint, sides);
		}
		// a rime or snow cap goes in the stone clay
		if (top is {} tp) { (tp == Rime || tp == Snow ? _mat! : c).Lathe(o, new[] { (r, y1), (0f, y1) }, tp, tp, sides); }
	}

	// A tapered shard of ice standing on foot and pointing along dir
	private void Shard(Clay c, Vector3 foot, float h, float r, Vector3 dir, Color lo, Color hi, int sides = 6) {
		dir = dir.Normalized();
		// Straight up and straight down are handled apart, since a rotation from Up onto its exact
		// opposite has no single axis. A random spin of up to one radian about the shard's axis
		// varies the facets.
		var axis = dir.Y > .9995f ? Basis.Identity
			: dir.Y < -.9995f ? new Basis(Vector3.Right, Mathf.Pi) : new Basis(new Quaternion(Vector3.Up, dir));
		c.Lathe(new Transform3D(axis * new Basis(Vector3.Up, V(0, 1f)), foot),
			new[] { (r * .85f, 0f), (r, h * .14f), (r * .7f, h * .68f), (0f, h) }, lo, hi, sides);
	}

	private void Flame(Vector3 at, float size, Color col, float range = 0, float energy = 0) {
		var c = new Clay { Grain = 0 };
		// Built at unit size in its own glowing mesh and scaled by size; a second, smaller, turned
		// tongue sits beside the first.
		c.Lathe(Transform3D.Identity, new[] { (0f, 0f), (.3f, .18f), (.22f, .55f), (0f, 1f) }, col, ColdPale, 6);
		c.Lathe(new Transform3D(new Basis(Vector3.Up, .6f), new(.12f, 0, .05f)),
			new[] { (0f, 0f), (.16f, .12f), (.1f, .4f), (0f, .62f) }, col, ColdPale, 5);
		var fire = new MeshInstance3D { Mesh = c.Mesh(Clay.Glow), Position = at, Scale = Vector3.One * size, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		_near!.AddChild(fire);
		_flames.Add((fire, size, V(0, 6f)));
		// The light sits at 0.6 of the flame's height and flickers; past the light cap none is
		// made.
		if (range > 0) { Light(at + Vector3.Up * size * .6f, col, range, energy, true); }
	}

	// A hanging banner: a cloth of panels falling from a silver bar, with a rime snowflake across the field; it sways unless told not to
	private void Banner(Vector3 top, Vector3 n, float w, float h, bool sway = true) {
		var cloth = new Clay { Grain = .03f };
		var ink = new Clay { Grain = 0 };
		var x = Vector3.Right;
		var outn = Vector3.Back * .02f;
		cloth.Sheet(2, 6, (i, j) => {
				float t = j / 6f, bw = w * .5f;
				// Sheet(2, 6) gives columns i 0 to 2 and rows j 0 to 6. On the last row the middle
				// column hangs only to 0.86 h, which notches the bottom edge. The sine term
				// ripples the cloth outward, and colour fades to 75% at the hem.
				float drop = j == 6 ? i == 1 ? h * .86f : h : h * t;
				return (x * ((i - 1) * bw) + Vector3.Down * drop + outn + outn * Mathf.Sin(t * 5 + i), Vector3.Back,
					(i == 1 ? RoyalHi : Royal) * (1f - .25f * t));
			});
		cloth.Tube(x * (-w * .56f) + outn * 1.5f, x * (w * .56f) + outn * 1.5f, .05f, .05f, Silver, seg: 5, caps: true);
		// a six-spoked snowflake a third of the height down
		var body = Vector3.Down * (h * .36f) + outn * 2.5f;
		// Three bars at 0°, 60° and 120° through one centre make the six spokes, each w * 0.6 long
		// and w * 0.06 wide.
		for (int i = 0; i < 3; i++) {
			float a = i * Mathf.Pi / 3;
			var spoke = (x * Mathf.Cos(a) + Vector3.Up * Mathf.Sin(a)) * (w * .30f);
			var span = (x * -Mathf.Sin(a) + Vector3.Up * Mathf.Cos(a)) * (w * .03f);
			Quad(ink, body - spoke - span, body + spoke - span, body + spoke + span, body - spoke + span, Vector3.Back, Rime);
		}
		var clay = new ArrayMesh();
		cloth.AddTo(clay, Clay.Mat);
		ink.AddTo(clay, Clay.Mat);
		// n is flattened to horizontal, so it must not be vertical. The basis maps the cloth's +Z
		// face onto n.
		n = new Vector3(n.X, 0, n.Z).Normalized();
		var basis = new Basis(Vector3.Up.Cross(n), Vector3.Up, n);
		var pivot = new Node3D { Position = top + n * .05f, Basis = basis };
		pivot.AddChild(new MeshInstance3D { Mesh = clay, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
		_far!.AddChild(pivot);
		// The rest basis, a random phase and a .03 amplitude are kept for the sway.
		if (sway) { _banners.Add((pivot, basis, V(0, 6f), .03f)); }
	}

	private void Icicles(Vector3 from, Vector3 to, float longest, int n) {
		for (int i = 0; i < n; i++) {
			// Each icicle lands at a random spot inside its own 1/n slot, kept 10% from the slot's
			// ends, so none sits on from or to. Lengths run from 0.3 to 1 times longest.
			var p = from.Lerp(to, (i + V(.1f, .9f)) / n);
			Shard(_ice!, p, V(.3f, 1f) * longest, V(.05f, .11f), Vector3.Down, IceHi, Ice);
		}
	}
}
}
