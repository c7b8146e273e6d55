/*
 * Keeps a shared registry of rideable beasts, dragons and pigs, and moves each one through
 * spawning, riding, release, landing and return home, with the server as the only authority on
 * position and rider. Attach hooks ServerTick to physics frames where server logic runs and Frame
 * to process frames on any peer with a display. ServerTick follows riders and lands or returns
 * free beasts, then broadcasts changes as byte packets that start with a marker and an opcode.
 * Frame asks for the list, builds and poses models near the local player, and drives the mount
 * prompt, hold ring and wind. RequestMount and RequestDismount call the server handlers directly
 * on a server and otherwise send a packet and wait for the echoed record. SyncBody keeps one
 * static collision body per beast in step with the current pose and lets only its rider pass
 * through it; environment variables start scripted self-tests that log measurements.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// Rideable mounts: dragons and pigs. They roost along the range, at the
/// world's settlements and at a few spawn points.
/// </summary>
public static class Mounts
{
	/// <summary>
	/// One beast of either kind. It holds the networked fields (id, colour, kind, position, yaw,
	/// rider) and the client-only visuals and smoothing state. Server and clients each keep their
	/// own instance per id.
	/// </summary>
	public sealed class Dragon
	{
		/// <summary>
		/// Registry key and the first byte of its wire record. Record casts it to byte, so ids
		/// above 255 would not survive the trip.
		/// </summary>
		public int Id;
		/// <summary>
		/// Index into ColourNames or PigModel.Names, taken modulo 3 where it is used. It travels in
		/// the low four bits of one byte and Kind in the high four, so both must stay below 16.
		/// </summary>
		public int Colour;
		/// <summary>0 a dragon, 1 a pig.</summary>
		public int Kind;
		public bool IsPig => Kind == 1;
		public float Health = 1000;

		/// <summary>
		/// Pos is the authoritative standing point on the server and the last received one on a
		/// client. Home is where a long-idle beast is put back.
		/// </summary>
		public Vector3 Pos, Home;
		/// <summary>
		/// Radians about the vertical axis, in the same convention MoveSim.Forward uses. HomeYaw is
		/// restored together with Home.
		/// </summary>
		public float Yaw, HomeYaw;
		/// <summary>
		/// Peer id of the rider, 0 when free. RiddenBy finds a rider's beast by scanning for this
		/// value.
		/// </summary>
		public long Rider;
		/// <summary>
		/// World time of the last release, landing or return home. ServerTick sends the beast home
		/// once HomeAfter seconds have passed since then.
		/// </summary>
		public double FreeSince;

		// Client visuals.
		public DragonModel Model;
		/// <summary>
		/// Built only for pigs; Model is built only for dragons, and Drawn picks whichever applies.
		/// </summary>
		public PigModel Pig;
		/// <summary>
		/// Static collision body that SyncBody builds on first use, on the server and on clients
		/// alike.
		/// </summary>
		public StaticBody3D Body;
		/// <summary>
		/// The player who currently has a collision exception with Body. It is kept so the
		/// exception can be removed when that player changes.
		/// </summary>
		public Player Exempt;
		/// <summary>
		/// Mirrors the last applied stow state. When true, the span shapes in OpenShapes are
		/// enabled and the wing shapes in ShutShapes are disabled.
		/// </summary>
		public bool WingsOut;
		/// <summary>
		/// False until SyncBody has written the body transform once. This forces the first
		/// placement even when the body already looks close enough.
		/// </summary>
		public bool BodyReady;
		public MeshInstance3D Reins;
		/// <summary>
		/// Client-only pose. VisYaw eases toward the target heading, Roll and Tilt lean into turns
		/// and climbs, Speed is smoothed horizontal speed, and Bob is the vertical offset that
		/// RideBob also reports.
		/// </summary>
		public float VisYaw, Roll, Tilt, Speed, Bob;
		/// <summary>
		/// Previous drawn position, used to difference velocity. Parking clears HasLast so the
		/// first ridden frame reads zero velocity instead of a jump.
		/// </summary>
		public Vector3 LastPos;
		/// <summary>
		/// Set once a visual pose has been written. SyncBody follows the drawn model for a ridden
		/// beast only after that.
		/// </summary>
		public bool HasLast, Placed;
		/// <summary>
		/// How far a dragon's rest position sits above its body base. This 0.6 matches the lift
		/// added at spawn and by Descend; pigs stand directly on the ground.
		/// </summary>
		public float Hover => IsPig ? 0 : 0.6f;
		public Node3D Drawn
			=> IsPig ? (Node3D) Pig?.Root : Model?.Root;
		/// <summary>
		/// Collision boxes from the model's Solids lists. Only one of the two sets is enabled at a
		/// time, and SyncBody switches between them.
		/// </summary>
		public readonly List<CollisionShape3D> ShutShapes = new(), OpenShapes = new();
	}

	/// <summary>
	/// Live view of the registry, so entries added by OnPacket appear without another lookup.
	/// </summary>
	public static IEnumerable<Dragon> All => _all.Values;
	/// <summary>
	/// Keyed by Id. SpawnAll fills it on the server; on clients OnPacket adds a bare entry for each
	/// unknown id it receives.
	/// </summary>
	static readonly Dictionary<int, Dragon> _all = new();

	public static readonly string[] ColourNames = { "Ember", "Moss", "Storm" };

	/// <summary>
	/// HUD text. Interact resets it to empty every frame before deciding what to show.
	/// </summary>
	public static string Prompt { get; private set; } = "";

	/// <summary>
	/// Every packet this module sends or accepts starts with this byte, and OnPacket ignores
	/// anything else.
	/// </summary>
	const byte Magic = 0xAA;
	/// <summary>
	/// Second packet byte. OpHello asks for every beast, OpList answers with a count byte and that
	/// many records, OpMount carries one id byte, OpDismount carries nothing, and OpOne carries one
	/// record.
	/// </summary>
	const byte OpHello = 1, OpList = 2, OpMount = 3, OpDismount = 4, OpOne = 5;
	public const float EyeHeight = 1.74f;
	public const float RiderLift = 0.14f;
	/// <summary>
	/// Seconds a free beast may stay away from Home before ServerTick returns it.
	/// </summary>
	const float HomeAfter = 240f;
	public const float HealthMax = 1000f;
	/// <summary>A ridden dragon's top ground speed.</summary>
	const float TopSpeed = 18.96f;
	/// <summary>
	/// The world passed to the latest Attach. Every entry point returns early while it is null or
	/// freed.
	/// </summary>
	static World _w;
	static SceneMultiplayer _mp;
	/// <summary>
	/// _spawned makes spawning happen once, _gotList stops the client repeating hellos, and
	/// _wasMounted lets Interact spot the moment of mounting.
	/// </summary>
	static bool _spawned, _gotList, _wasMounted;
	/// <summary>
	/// World time after which a client may resend OpHello.
	/// </summary>
	static double _helloAt;
	/// <summary>
	/// Id of a beast this client asked to mount and has no record for yet, or -1. While it is set,
	/// SyncBody exempts the local player and stows the body; after _pendingT seconds it lapses.
	/// </summary>
	static int _pending = -1;
	/// <summary>
	/// _hint is the seconds left to show the riding controls; _fov is the current field-of-view
	/// kick that FovKick returns.
	/// </summary>
	static float _pendingT, _hint, _fov;
	static float _t;
	/// <summary>
	/// Seconds the interact key has been held toward a dismount. _offHeld is true only if the hold
	/// began with a fresh press.
	/// </summary>
	static float _offT;
	static bool _offHeld;
	/// <summary>How long E has to be held to get off.</summary>
	const float OffHold = 1.0f;
	static TextureProgressBar _ring;
	static Godot.AudioStreamPlayer _wind;
	/// <summary>
	/// One material shared by every rein mesh, created the first time reins are drawn.
	/// </summary>
	static StandardMaterial3D _reinMat;
	/// <summary>
	/// Clock and step of the ZALTANIA_DRAGON_TEST script. While the step is above 0, Interact
	/// skips its mouse-capture check.
	/// </summary>
	static float _testT;
	static int _testStep;

	public static Dragon MountOf(Player p)
		=> p.Mounted ? RiddenBy(p.PeerId) : null;
	/// <summary>
	/// Shows the dismount hold progress k as a clockwise ring and builds it on first use. A k of 0
	/// or less only hides an existing ring and never creates one.
	/// </summary>
	static void Ring(World w, float k)
	{
		if (k <= 0)
		{
			if (_ring != null && GodotObject.IsInstanceValid(_ring)) _ring.Visible = false;
			return;
		}
		if (_ring == null || !GodotObject.IsInstanceValid(_ring))
		{
			// Side of the square textures in pixels.
			int n = 96;
			var track = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
			var shadow = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
			for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
			{
				// Distance from the pixel centre to the texture centre.
				float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).Length();
				// Alpha is how much of the pixel lies in the annulus between radius 32 and 44,
				// with a one-pixel soft edge. At d = 38 it is min(6, 6) + 0.5, clamped to 1; at d
				// = 31.5 it is -0.5 + 0.5 = 0.
				float a = Mathf.Clamp(Mathf.Min(d - 32f, 44f - d) + 0.5f, 0, 1);
				track.SetPixel(x, y, new Color(1, 1, 1, a));
				// The shadow is the same ring in black at 45% alpha. It shows as the unfilled
				// track under the white progress.
				shadow.SetPixel(x, y, new Color(0, 0, 0, a * 0.45f));
			}
			var layer = new CanvasLayer { Name = "DismountRing", Layer = 5 };
			w.AddChild(layer);
			_ring = new TextureProgressBar
			{
				FillMode = (int) TextureProgressBar.FillModeEnum.Clockwise,
				TextureUnder = ImageTexture.CreateFromImage(shadow),
				TextureProgress = ImageTexture.CreateFromImage(track),
				MinValue = 0, MaxValue = 1, Step = 0.001,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Scale = Vector2.One * 0.5f,
			};
			_ring.SetAnchorsPreset(Control.LayoutPreset.Center);
			_ring.Position = new Vector2(-n / 4f, 36);
			layer.AddChild(_ring);
		}
		_ring.Visible = true;
		// Any k above 1 shows as a full ring.
		_ring.Value = Mathf.Clamp(k, 0, 1);
	}

	// --------------------------------------------------------------- server

	public static void Attach(World w)
	{
		// Attach resets all static state, because every world shares this class. It has to run
		// before the subscribed handlers fire, since they read _w.
		_w = w;
		_all.Clear();
		// Drops the body ids of the previous world; SyncBody adds one for each body it builds.
		MoveSim.DragonBodies.Clear();
		_wasMounted = false;
		_gotList = _spawned = false;
		_helloAt = 0;
		_pending = -1;
		_hint = _fov = 0;
		_wind = null;
		Prompt = "";
		_testT = 0;
		_testStep = 0;
		// Null when the world's multiplayer is not a SceneMultiplayer. Send, OnPacket and the
		// requests then do nothing over the network.
		_mp = w.Multiplayer as SceneMultiplayer;
		var mp = _mp;
		var tree = w.GetTree();
		// Packets are hooked only in dedicated-server and client sessions. Otherwise, where
		// RunsServerLogic holds, the requests call the server handlers directly.
		bool net = mp != null &&
			(Game.Mode == SessionMode.DedicatedServer || Game.Mode == SessionMode.Client);
		// The delegates are held in locals so that exactly the same instances can be unsubscribed
		// on exit.
		SceneMultiplayer.PeerPacketEventHandler onPacket = OnPacket;
		Action phys = ServerTick, frame = Frame;
		if (net) mp.PeerPacket += onPacket;
		if (Game.RunsServerLogic) tree.PhysicsFrame += phys;
		if (!Game.IsHeadless) tree.ProcessFrame += frame;
		// On exit this unhooks what was hooked. It clears shared state only if _w still refers to
		// this world, so a world attached in the meantime keeps its state.
		w.TreeExiting += () =>
		{
			if (net) mp.PeerPacket -= onPacket;
			if (Game.RunsServerLogic) tree.PhysicsFrame -= phys;
			if (!Game.IsHeadless) tree.ProcessFrame -= frame;
			if (_w == w) { _w = null; _mp = null; _all.Clear(); Prompt = ""; }
		};
	}

	/// <summary>
	/// Returns the first beast whose Rider equals peer, or null. SrvMount refuses a second mount,
	/// so a peer rides at most one beast.
	/// </summary>
	static Dragon RiddenBy(long peer)
	{
		foreach (var d in _all.Values)
			if (d.Rider == peer) return d;
		return null;
	}

	/// <summary>
	/// Vertical offset of the beast the peer rides, or 0 when the peer rides none.
	/// </summary>
	public static float RideBob(long peer) => RiddenBy(peer)?.Bob ?? 0;

	/// <summary>
	/// Runs once on the server from ServerTick. Ids 0–5 are dragons in a row behind the range, then
	/// three dragons per atlas roost, then nine pigs, so every dragon id comes before every pig id.
	/// </summary>
	static void SpawnAll(World w)
	{
		// axis is a point on the range and across a direction away from it; side is across turned
		// a quarter turn in the ground plane.
		var (axis, across) = w.Gen.RangeSite;
		var side = new Vector3(-across.Z, 0, across.X);
		// With the atan2(-x, -z) heading convention used for velocities below, this yaw points
		// along across. The row, set 17 m back along -across, therefore faces the range.
		float yaw = Mathf.Atan2(-across.X, -across.Z);
		for (int i = 0; i < 6; i++)
		{
			// Slots are 6.4 m apart at offsets (i - 2.5) × 6.4, which runs from -16 to +16 m
			// centred on the axis point.
			var pos = axis - across * 17f + side * ((i - 2.5f) * 6.4f);
			// Rest height is the terrain, or 0 where the terrain lies below 0, plus 0.6.
			// Descending and Descend use the same rest height.
			pos.Y = Mathf.Max(w.Gen.Height(pos.X, pos.Z), 0) + 0.6f;
			_all[i] = new Dragon { Id = i, Colour = i % 3, Pos = pos, Home = pos, Yaw = yaw, HomeYaw = yaw, VisYaw = yaw, FreeSince = w.Now };
		}
		// One small roost per world settlement.
		if (w.Gen.Atlas != null)
		{
			// Roost dragons continue the ids after the first six.
			int id = 6;
			foreach (var site in w.Gen.Atlas.Roosts)
			{
				for (int i = 0; i < 3; i++)
				{
					// Three dragons 16, 23 and 30 m from the site along world X; the Vector2's Y
					// is world Z.
					var p = site + new Vector2(16f + i * 7f, 0);
					var pos = new Vector3(p.X, Mathf.Max(w.Gen.Height(p.X, p.Y), 0) + 0.6f, p.Y);
					_all[id] = new Dragon { Id = id, Colour = (id + i) % 3, Pos = pos, Home = pos, Yaw = 0, HomeYaw = 0, VisYaw = 0, FreeSince = w.Now };
					id++;
				}
			}
		}
		// Six pigs beside the range, three more at spawn points.
		int pigId = _all.Count;
		int before = _all.Count;
		for (int i = 0; i < 6; i++)
		{
			// Pigs stand 11.5 m behind the range, 2.7 m apart, at offsets from -6.75 to +6.75 m.
			var pos = axis - across * 11.5f + side * ((i - 2.5f) * 2.7f);
			// Pigs get no 0.6 lift, because their Hover is 0.
			pos.Y = Mathf.Max(w.Gen.Height(pos.X, pos.Z), 0);
			_all[pigId] = new Dragon
			{
				Id = pigId, Kind = 1, Colour = i % 3,
				Pos = pos, Home = pos, Yaw = yaw, HomeYaw = yaw, VisYaw = yaw,
				FreeSince = w.Now,
			};
			pigId++;
		}
		for (int i = 0; i < 3; i++)
		{
			// Three more pigs at generator spawn points, with yaws 0, 2.1 and 4.2 rad.
			var pos = w.Gen.SpawnPoint(9100 + i);
			pos.Y = Mathf.Max(w.Gen.Height(pos.X, pos.Z), 0);
			_all[pigId] = new Dragon
			{
				Id = pigId, Kind = 1, Colour = (i + 1) % 3,
				Pos = pos, Home = pos, Yaw = i * 2.1f, HomeYaw = i * 2.1f,
				VisYaw = i * 2.1f, FreeSince = w.Now,
			};
			pigId++;
		}
		Game.Log($"Pigs: {_all.Count - before} saddled, six of them behind the range at {axis - across * 11.5f:0}.");
		Game.Log($"Dragons: {before} roosting, six of them behind the range at {axis - across * 17f:0}.");
	}

	/// <summary>
	/// Server tick at a fixed step of 1/60 s, the step Descend assumes.
	/// </summary>
	static void ServerTick()
	{
		// Headless sessions never hook Frame, so the self-tests are driven from here instead.
		if (Game.IsHeadless && _w != null && GodotObject.IsInstanceValid(_w) && _w.Local != null)
		{
			HouseTest(_w, _w.Local, 1f / 60f);
			GoblinCity.ClimbTest(_w, _w.Local, 1f / 60f);
			WitchCity.WalkTest(_w, _w.Local, 1f / 60f);
			ScorpionCity.WalkTest(_w, _w.Local, 1f / 60f);
			SolidTest(_w, _w.Local, 1f / 60f);
			FlyTest(_w, _w.Local, 1f / 60f);
		}
		var w = _w;
		if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Gen == null) return;
		// Spawning waits until the world is ready and the generator exists, then happens once.
		if (!_spawned) { _spawned = true; SpawnAll(w); }
		double now = w.Now;
		foreach (var d in _all.Values)
		{
			// A ridden beast has no motion of its own and copies its rider's position and
			// MountYaw. It is freed in place if the rider is gone, freed, or no longer Mounted.
			if (d.Rider != 0)
			{
				if (!w.Players.TryGetValue(d.Rider, out var pl) ||
					!GodotObject.IsInstanceValid(pl) || !pl.Mounted)
					Free(w, d, d.Pos, d.Yaw);
				else
				{
					d.Pos = pl.State.Pos;
					d.Yaw = pl.State.MountYaw;
				}
			}
			else if (Descending(w, d))
			{
				// A free dragon above rest height sinks at 6 m/s. Its position is broadcast only
				// on landing, and clients run the same Descend between updates.
				if (Descend(w, d, 1f / 60f)) { d.FreeSince = now; Send(w, d); }
			}
			else if (now - d.FreeSince > HomeAfter &&
				d.Pos.DistanceSquaredTo(d.Home) > 9f)
			{
				d.Pos = d.Home;
				d.Yaw = d.HomeYaw;
				d.FreeSince = now;
				Send(w, d);
			}
			// Updates the body every tick, including after a release or return above.
			SyncBody(w, d);
		}
	}

	/// <summary>
	/// Grants a mount only if the beast exists and is free, the peer rides nothing, and the peer is
	/// a known, living, unmounted player within 7 by AxisDistance. A refusal sends nothing, so the
	/// client's _pending simply lapses.
	/// </summary>
	static void SrvMount(long peer, int id)
	{
		var w = _w;
		if (w == null || !_all.TryGetValue(id, out var d) || d.Rider != 0) return;
		if (RiddenBy(peer) != null) return;
		if (!w.Players.TryGetValue(peer, out var p) || p.Mounted || p.State.Health <= 0) return;
		if (AxisDistance(d, p.State.Pos) > 7f) return;
		// The rider is set before SyncBody so the body exempts the rider and switches shape sets
		// in the same step.
		d.Rider = peer;
		SyncBody(w, d);
		p.Teleport(d.Pos);
		p.State.MountKind = (byte) d.Kind;
		p.State.MountYaw = d.Yaw;
		// Clears crouching, sliding and mantling before setting Mounted, so none of them carries
		// into the ride.
		p.State.Set(MoveFlags.Crouched | MoveFlags.Sliding | MoveFlags.Mantling, false);
		p.State.Set(MoveFlags.Mounted, true);
		// The broadcast record, with the rider filled in, is also the client's confirmation.
		Send(w, d);
	}

	static void SrvDismount(long peer)
	{
		var w = _w;
		if (w == null) return;
		var d = RiddenBy(peer);
		if (d == null) return;
		if (!w.Players.TryGetValue(peer, out var p)) return;
		var pos = p.State.Pos;
		float yaw = p.State.MountYaw;
		// Only a dragon can be left in the air; pigs always step off to the side.
		if (!d.IsPig && Aloft(w, pos))
		{
			// Off in the air: no step down to the ground - the rider falls, and the
			// dragon descends and lands where it will.
			p.State.Set(MoveFlags.Mounted, false);
			// The fall starts from rest. The dragon is freed where the rider was, and ServerTick
			// then lowers it through Descending.
			p.State.FallVel = 0;
			Free(w, d, pos, yaw);
			return;
		}
		p.State.Set(MoveFlags.Mounted, false);
		// Step off to either side if there is room there, else up where he sat.
		var go = pos + Vector3.Up * 0.62f;
		// Tries the rider's left side, then the right, at 1.15 m for pigs or 1.9 m for dragons,
		// and takes the first spot that passes both probes.
		foreach (float side in d.IsPig
			? new float[] { -1.15f, 1.15f }
			: new float[] { -1.9f, 1.9f })
		{
			var cand = pos + MoveSim.Right(yaw) * side;
			// The candidate stays at seat height unless the terrain there is higher, in which case
			// it goes 0.1 above the terrain.
			cand.Y = Mathf.Max(pos.Y, w.Gen.Height(cand.X, cand.Z) + 0.1f);
			// TestMove returns true on contact. A spot is accepted only if a level sweep from just
			// above the seat reaches it without contact and a 2 cm rise at the spot touches
			// nothing.
			if (!p.TestMove(new Transform3D(Basis.Identity, pos + Vector3.Up * 0.05f), new Vector3(cand.X - pos.X, 0, cand.Z - pos.Z), null, 0.001f, false, 1)
				&& !p.TestMove(new Transform3D(Basis.Identity, cand), Vector3.Up * 0.02f, null, 0.001f, false, 1))
			{ go = cand; break; }
		}
		p.Teleport(go);
		// The beast is freed at the seat, wherever the rider was put.
		Free(w, d, pos, yaw);
	}

	/// <summary>The rider was knocked off somewhere else (fell off, hurt). Keep the beast.</summary>
	public static void Unseat(Player p)
	{
		// Does nothing on clients. On the server it clears Mounted even when no beast is found.
		if (_w == null || !Game.RunsServerLogic) return;
		p.State.Set(MoveFlags.Mounted, false);
		var d = RiddenBy(p.PeerId);
		if (d != null) Free(_w, d, p.State.Pos, p.State.MountYaw);
	}

	/// <summary>Whether a point is well above the ground a dragon rests on.</summary>
	public static bool Aloft(World w, Vector3 pos)
		=> w.Gen != null && pos.Y > Mathf.Max(w.Gen.Height(pos.X, pos.Z), 0) + 0.6f + 3f + 1.5f;

	/// <summary>
	/// True only for a free dragon more than 5 cm above rest height (terrain or 0, plus 0.6). Pigs
	/// and ridden dragons never descend. This also removes the body from collision and stows it in
	/// SyncBody.
	/// </summary>
	static bool Descending(World w, Dragon d)
	{
		if (d.IsPig || d.Rider != 0 || w.Gen == null) return false;
		return d.Pos.Y > Mathf.Max(w.Gen.Height(d.Pos.X, d.Pos.Z), 0) + 0.6f + 0.05f;
	}

	/// <summary>Lowers a riderless dragon toward its resting height. Returns whether
	/// it has reached the ground.</summary>
	static bool Descend(World w, Dragon d, float dt)
	{
		float ground = Mathf.Max(w.Gen.Height(d.Pos.X, d.Pos.Z), 0) + 0.6f;
		// Lowers at 6 m/s. From 10 m above rest, each 1/60 s step drops 0.1 m, so landing takes
		// about 100 ticks.
		d.Pos.Y = Mathf.MoveToward(d.Pos.Y, ground, 6f * dt);
		// The 5 cm tolerance matches Descending, so a landed dragon stops being treated as
		// descending.
		return d.Pos.Y <= ground + 0.05f;
	}

	/// <summary>
	/// Every release goes through here: clear the rider, place the beast, restart the home timer,
	/// refresh the body and broadcast.
	/// </summary>
	static void Free(World w, Dragon d, Vector3 pos, float yaw)
	{
		d.Rider = 0;
		d.Pos = pos;
		d.Yaw = yaw;
		d.FreeSince = w.Now;
		SyncBody(w, d);
		Send(w, d);
	}

	/// <summary>
	/// Record layout: id byte, then colour | kind &lt;&lt; 4, position, yaw, and the rider as 64
	/// bits. OnPacket reads the same order; a pig of colour 2 packs to 2 | 16 = 18.
	/// </summary>
	static void Record(NetWriter nw, Dragon d)
	{
		nw.B((byte) d.Id);
		nw.B((byte) (d.Colour | (d.Kind << 4)));
		nw.V3(d.Pos);
		nw.F(d.Yaw);
		nw.I64(d.Rider);
	}

	/// <summary>
	/// Sends reliably to each player except the local id, and only to peers listed in w.Players.
	/// </summary>
	static void Send(World w, Dragon d)
	{
		if (_mp == null) return;
		using var nw = new NetWriter();
		nw.B(Magic); nw.B(OpOne);
		Record(nw, d);
		byte[] b = nw.ToArray();
		foreach (long pid in w.Players.Keys)
			if (pid != Net.I.LocalId) _mp.SendBytes(b, (int) pid, MultiplayerPeer.TransferModeEnum.Reliable);
	}

	static void OnPacket(long from, byte[] data)
	{
		var w = _w;
		// Drops packets shorter than two bytes, packets without the marker, and any packet
		// arriving while no world or multiplayer is attached.
		if (data.Length < 2 || data[0] != Magic || w == null || _mp == null) return;

		// The server only answers known players. Hello gets the whole list; mount must be exactly
		// three bytes long.
		if (Game.RunsServerLogic)
		{
			if (!w.Players.ContainsKey(from)) return;
			if (data[1] == OpHello)
			{
				using var nw = new NetWriter();
				nw.B(Magic); nw.B(OpList);
				nw.B((byte) _all.Count);
				foreach (var d in _all.Values) Record(nw, d);
				_mp.SendBytes(nw.ToArray(), (int) from, MultiplayerPeer.TransferModeEnum.Reliable);
			}
			else if (data[1] == OpMount && data.Length == 3) SrvMount(from, data[2]);
			else if (data[1] == OpDismount) SrvDismount(from);
			return;
		}
		// Clients accept records only from peer 1, the server.
		if (from != 1) return;
		var r = new NetReader(data);
		try
		{
			r.B(); byte op = r.B();
			// A list carries a count byte; OpOne carries a single record; any other opcode reads
			// nothing.
			int n = op == OpList ? r.B() : (op == OpOne ? 1 : 0);
			for (int i = 0; i < n; i++)
			{
				int id = r.B();
				// An unknown id gets a bare entry, which the fields below fill in.
				if (!_all.TryGetValue(id, out var d))
				{
					d = new Dragon { Id = id };
					_all[id] = d;
				}
				int ck = r.B();
				d.Colour = ck & 15;
				d.Kind = ck >> 4;
				d.Pos = r.V3();
				d.Yaw = r.F();
				long rider = r.I64();
				// A beast that dropped its rider lands far off, and a stale Placed from
				// its last freeing would snap the body there instead of letting it fall
				// from the air it was dismounted into
				if (rider == 0 && d.Rider != 0) d.Placed = false;
				d.Rider = rider;
				// Any record for the pending id ends the wait, whether or not the mount was
				// granted.
				if (id == _pending) _pending = -1;
			}
			// A received list stops the hello retries in Frame.
			if (op == OpList) _gotList = true;
		}
		finally { r.Dispose(); }
	}

	// ----------------------------------------------------------------- body

	/// <summary>One collision body per beast, shared by every peer.</summary>
	static void SyncBody(World w, Dragon d)
	{
		// The body is built once per beast, or rebuilt if it was freed.
		if (d.Body == null || !GodotObject.IsInstanceValid(d.Body))
		{
			// Sits on collision layer value 2 with an empty mask, so other bodies collide with it
			// but it detects nothing itself.
			d.Body = new StaticBody3D { CollisionLayer = 2, CollisionMask = 0,
				Name = "DragonBody" + d.Id };
			d.ShutShapes.Clear();
			d.OpenShapes.Clear();
			var solids = new List<(Transform3D, Vector3)>();
			var wings = new List<(Transform3D, Vector3)>();
			var span = new List<(Transform3D, Vector3)>();
			// Pigs have only solids. Dragons add the wing boxes and the span boxes, and the span
			// boxes start disabled.
			if (d.IsPig) PigModel.Solids(solids);
			else DragonModel.Solids(solids, wings, span);
			foreach (var (lt, size) in solids)
				d.Body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = lt });
			foreach (var (lt, size) in wings)
			{
				var shape = new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = lt };
				d.Body.AddChild(shape);
				d.ShutShapes.Add(shape);
			}
			foreach (var (lt, size) in span)
			{
				var shape = new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = lt, Disabled = true };
				d.Body.AddChild(shape);
				d.OpenShapes.Add(shape);
			}
			w.AddChild(d.Body);
			// Registers the body id in MoveSim.DragonBodies, which Attach clears for each new
			// world.
			MoveSim.DragonBodies.Add(d.Body.GetRid());
			// A fresh body has no exception yet and its wing shapes are enabled, so these fields
			// are reset to match. The code below then applies the current state.
			d.Exempt = null;
			d.WingsOut = false;
			d.BodyReady = false;
		}
		// Whoever sits it may walk through it, and only that one.
		Player exempt = null;
		// The exempt player is the rider, or the local player while a mount is pending.
		if (d.Rider != 0) w.Players.TryGetValue(d.Rider, out exempt);
		else if (d.Id == _pending) exempt = w.Local; // mount requested, not yet confirmed
		if (exempt != null && !GodotObject.IsInstanceValid(exempt)) exempt = null;
		// Exceptions change only when the exempt player changes, and the old one is removed first.
		if (exempt != d.Exempt)
		{
			if (d.Exempt != null && GodotObject.IsInstanceValid(d.Exempt))
				d.Exempt.RemoveCollisionExceptionWith(d.Body);
			exempt?.AddCollisionExceptionWith(d.Body);
			d.Exempt = exempt;
		}
		// A descending dragon collides with nothing.
		bool descending = Descending(w, d);
		// While descending the body sits on no collision layer.
		d.Body.CollisionLayer = descending ? 0u : Layers.Props;
		// Ridden, pending and descending beasts enable the span boxes and disable the wing boxes;
		// a resting beast uses the reverse.
		bool stow = d.Rider != 0 || d.Id == _pending || descending;
		if (stow != d.WingsOut)
		{
			d.WingsOut = stow;
			foreach (var shape in d.ShutShapes) shape.Disabled = stow;
			foreach (var shape in d.OpenShapes) shape.Disabled = !stow;
		}
		Vector3 p;
		float ang;
		// Treated as ridden only when the exempt player still has the Mounted flag.
		bool ridden = d.Rider != 0 && exempt != null && exempt.Mounted;
		// On a client, a ridden beast that has been posed follows its drawn model minus the bob,
		// so the body matches what is on screen.
		if (ridden && !Game.RunsServerLogic && d.Drawn != null && d.Placed)
		{
			p = d.Drawn.GlobalPosition - Vector3.Up * d.Bob;
			ang = d.VisYaw;
		}
		else if (ridden)
		{
			p = exempt.State.Pos;
			ang = exempt.State.MountYaw;
			// 9f = 3 m/s: a rider stops being a heading between scampers.
			var v = exempt.State.Vel;
			// Remote riders moving faster than 3 m/s (9 is 3²) take their heading from velocity.
			// If that heading is more than 0.6π from MountYaw it is turned by π, so backing up
			// does not flip the body.
			if (exempt.Role == PlayerRole.Remote && v.X * v.X + v.Z * v.Z > 9f)
			{
				float mv = Mathf.Atan2(-v.X, -v.Z);
				ang = Mathf.Abs(Mathf.AngleDifference(ang, mv)) < Mathf.Pi * 0.6f
					? mv : mv + Mathf.Pi;
			}
		}
		else
		{
			// At rest with wings in, the base sits Hover below Pos; a dragon at ground + 0.6
			// therefore has its body on the ground. A stowed body keeps Pos.Y.
			float unit = d.Pos.Y - (stow ? 0f : d.Hover);
			// Never below the terrain under it.
			if (w.Gen != null)
				unit = Mathf.Max(unit, Mathf.Max(w.Gen.Height(d.Pos.X, d.Pos.Z), 0) + 0.01f);
			p = new Vector3(d.Pos.X, unit, d.Pos.Z);
			ang = d.Yaw;
		}
		// Writes the transform only after moving more than 2 cm (0.0004 is 0.02²), turning more
		// than 0.01 rad, or on first placement.
		if (!d.BodyReady || d.Body.GlobalPosition.DistanceSquaredTo(p) > 0.0004f ||
			Mathf.Abs(Mathf.AngleDifference(d.Body.Rotation.Y, ang)) > 0.01f)
		{
			d.BodyReady = true;
			d.Body.GlobalTransform = new Transform3D(new Basis(Vector3.Up, ang), p);
		}
	}

	/// <summary>The collision body of the beast a player is sitting in, if any.</summary>
	public static Rid? RiddenBody(Player p)
	{
		// Matches on the exemption, so this also returns the body of a beast whose mount is still
		// pending.
		foreach (var d in _all.Values)
			if (ReferenceEquals(d.Exempt, p) && d.Body != null && GodotObject.IsInstanceValid(d.Body))
				return d.Body.GetRid();
		return null;
	}

	/// <summary>
	/// Distance from p to the beast's spine, a segment ±2.3 m along its forward axis through Pos,
	/// with the vertical gap counted at half. With a level forward and p 4 m ahead and 1 m up, t
	/// clamps to 2.3 and the result is √(1.7² + 0.5²) ≈ 1.77.
	/// </summary>
	static float AxisDistance(Dragon d, Vector3 p)
	{
		var fwd = MoveSim.Forward(d.Yaw);
		var rel = p - d.Pos;
		float t = Mathf.Clamp(rel.X * fwd.X + rel.Z * fwd.Z, -2.3f, 2.3f);
		var near = d.Pos + fwd * t;
		return new Vector3(p.X - near.X, (p.Y - near.Y) * 0.5f, p.Z - near.Z).Length();
	}

	// --------------------------------------------------------------- client

	static void Frame()
	{
		// Per-frame client work; it needs a world that is ready and has a local player.
		var w = _w;
		if (w == null || !GodotObject.IsInstanceValid(w) || !w.Ready || w.Local == null) return;
		var me = w.Local;
		float dt = (float) w.GetProcessDeltaTime();
		_t += dt;

		// Clients repeat OpHello every 1.5 s until a list arrives.
		if (Game.Mode == SessionMode.Client && !_gotList && w.Now > _helloAt && _mp != null)
		{
			_helloAt = w.Now + 1.5;
			_mp.SendBytes([Magic, OpHello], 1, MultiplayerPeer.TransferModeEnum.Reliable);
		}
		// A pending mount with no answer lapses once its timer runs out.
		if (_pending >= 0 && (_pendingT -= dt) <= 0) _pending = -1;

		var mineAt = me.State.Pos;
		foreach (var d in _all.Values)
		{
			// Bodies are updated here on every peer with a display, and by ServerTick as well on a
			// server.
			SyncBody(w, d);
			// A ridden beast is placed by its rider's position for the distance check, since its
			// own Pos is stale on clients.
			var riddenP = d.Rider != 0 && w.Players.TryGetValue(d.Rider, out var rp) &&
				GodotObject.IsInstanceValid(rp) && rp.Mounted
					? rp.State.Pos : d.Pos;
			// 102400 is 320², so models are built and shown only within about 320 m.
			bool near = riddenP.DistanceSquaredTo(mineAt) < 102400f; // ~320 m
			if (d.IsPig)
			{
				// A model is built the first time its beast comes into range; after that it is
				// only hidden.
				if (d.Pig == null)
				{
					if (!near) continue;
					d.Pig = new PigModel(d.Colour);
					w.AddChild(d.Pig.Root);
					d.VisYaw = d.Yaw;
				}
				d.Pig.Root.Visible = near;
				// A pig is parked when it is near and not under a mounted rider.
				if (!(d.Rider != 0 && w.Players.TryGetValue(d.Rider, out var pr) &&
					  GodotObject.IsInstanceValid(pr) && pr.Mounted) && near)
					ParkPig(w, d, dt);
				continue;
			}
			if (d.Model == null)
			{
				if (!near) continue;
				d.Model = new DragonModel(d.Colour);
				// A free dragon starts fully folded instead of animating into the fold.
				if (d.Rider == 0) d.Model.SnapFolded();
				w.AddChild(d.Model.Root);
				d.VisYaw = d.Yaw;
			}
			d.Model.Root.Visible = near;
			bool ridden = d.Rider != 0 && w.Players.TryGetValue(d.Rider, out var rider) &&
				GodotObject.IsInstanceValid(rider) && rider.Mounted;
			// Clients lower descending dragons themselves between server updates.
			if (!Game.RunsServerLogic && Descending(w, d)) Descend(w, d, dt);
			if (!ridden && near) Park(d, dt);
		}
		Interact(w, me, dt);
		Wind(w, me, dt);
		TestHook(w, me, dt);
	}

	/// <summary>A parked pig stands on the terrain under it.</summary>
	static void ParkPig(World w, Dragon d, float dt)
	{
		// Puts a free pig on the ground and eases it toward the server yaw.
		var pg = d.Pig;
		d.Placed = true;
		pg.Animate(dt, 0f);
		d.Bob = 0;
		// Exponential easing at rate 5 closes about 8% of the gap per 60 Hz frame, whatever the
		// frame rate.
		d.VisYaw = Mathf.LerpAngle(d.VisYaw, d.Yaw, 1 - Mathf.Exp(-dt * 5));
		d.Speed = 0;
		d.HasLast = false;
		float floor = d.Pos.Y;
		// Stands on the terrain height, floored at -0.5.
		if (w.Gen != null) floor = Mathf.Max(w.Gen.Height(d.Pos.X, d.Pos.Z), -0.5f);
		pg.Root.GlobalPosition = new Vector3(d.Pos.X, floor, d.Pos.Z);
		pg.Root.Rotation = new Vector3(0, d.VisYaw, 0);
		DrawReins(w, d, pg.HornWorld(1), pg.HornWorld(-1));
	}

	/// <summary>Standing still: a settle and an easing of the bob, no path to animate.</summary>
	static void Park(Dragon d, float dt)
	{
		var m = d.Model;
		// On the first park the heading snaps instead of easing in.
		if (!d.Placed)
		{
			d.Placed = true;
			d.VisYaw = d.Yaw;
		}
		// taking is true while a mount is pending, the beast is ridden, or it is descending.
		// Animate receives its negation as the third argument.
		bool taking = d.Id == _pending || d.Rider != 0 ||
			(_w != null && GodotObject.IsInstanceValid(_w) && Descending(_w, d));
		m.Animate(dt, 0f, !taking);
		// The idle bob is 1.2 cm, in phase with the model's own cycle.
		d.Bob = 0.012f * Mathf.Sin(m.Phase - 1.5f);
		d.VisYaw = Mathf.LerpAngle(d.VisYaw, d.Yaw, 1f - Mathf.Exp(-dt * 5));
		d.Roll = Mathf.Lerp(d.Roll, 0, 1 - Mathf.Exp(-dt * 4));
		d.Tilt = Mathf.Lerp(d.Tilt, 0, 1 - Mathf.Exp(-dt * 4));
		d.Speed = 0;
		d.HasLast = false;
		// Drops the model by 0.6 × Fold01 under Pos, then keeps it 1 cm above the terrain. A
		// dragon at rest height with Fold01 at 1 therefore stands on the ground.
		float ground = d.Pos.Y - 0.6f * m.Fold01;
		// Never below the terrain under it.
		if (_w != null && GodotObject.IsInstanceValid(_w) && _w.Gen != null)
			ground = Mathf.Max(ground,
				Mathf.Max(_w.Gen.Height(d.Pos.X, d.Pos.Z), 0) + 0.01f);
		m.Root.GlobalPosition = new Vector3(d.Pos.X, ground + d.Bob, d.Pos.Z);
		m.Root.Rotation = new Vector3(d.Tilt, d.VisYaw, d.Roll);
		if (_w != null && GodotObject.IsInstanceValid(_w))
			DrawReins(_w, d, m.HornWorld(1), m.HornWorld(-1));
	}

	/// <summary>
	/// Redraws both rein strands every frame into one ImmediateMesh, each from a bit on the model
	/// to the given hand point.
	/// </summary>
	static void DrawReins(World w, Dragon d, Vector3 right, Vector3 left)
	{
		var drawn = d.Drawn;
		if (d.Reins == null || !GodotObject.IsInstanceValid(d.Reins))
		{
			if (_reinMat == null)
				_reinMat = new StandardMaterial3D
				{
					AlbedoColor = new Color(0.20f, 0.12f, 0.07f), Roughness = 0.9f,
					CullMode = BaseMaterial3D.CullModeEnum.Disabled,
				};
			d.Reins = new MeshInstance3D
			{
				Mesh = new ImmediateMesh(), MaterialOverride = _reinMat,
				TopLevel = true, // the line owns its world position outright
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				ExtraCullMargin = 8f,
				Name = "Reins",
			};
			// Parented to the model so both are freed together. TopLevel and an identity transform
			// make the vertices world coordinates.
			d.Drawn.AddChild(d.Reins);
			d.Reins.GlobalTransform = Transform3D.Identity;
		}
		// Surfaces are cleared before the visibility check, so a hidden model keeps no stale
		// strands.
		d.Reins.Visible = drawn.Visible;
		var mesh = (ImmediateMesh) d.Reins.Mesh;
		mesh.ClearSurfaces();
		if (!drawn.Visible) return;

		void Strand(Vector3 hand, Vector3 anchor)
		{
			// Sag grows with the length of the span, capped.
			float sag = Mathf.Min(0.22f, hand.DistanceTo(anchor) * 0.07f);
			var across = (anchor - hand).Cross(Vector3.Up);
			// A vertical span has no horizontal perpendicular, so the strip falls back to world
			// right.
			across = across.LengthSquared() < 1e-6f ? Vector3.Right : across.Normalized();
			const int segs = 8;
			mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
			for (int i = 0; i <= segs; i++)
			{
				float k = (float) i / segs;
				// The factor 4k(1 - k) is 0 at both ends and 1 at the midpoint, so the full sag is
				// at the middle.
				var pt = hand.Lerp(anchor, k) + Vector3.Down * (sag * 4f * k * (1 - k));
				mesh.SurfaceSetNormal(Vector3.Up);
				// Each strip is 2.6 cm wide.
				mesh.SurfaceAddVertex(pt - across * 0.013f);
				mesh.SurfaceSetNormal(Vector3.Up);
				mesh.SurfaceAddVertex(pt + across * 0.013f);
			}
			mesh.SurfaceEnd();
		}
		// Each bit runs to its own hand.
		for (int i = 0; i < 2; i++)
		{
			// The right bit is paired with the right hand and the left bit with the left.
			var anchor = d.IsPig ? d.Pig.BitWorld(i == 0 ? 1 : -1) : d.Model.BitWorld(i == 0 ? 1 : -1);
			Strand(anchor, i == 0 ? right : left);
		}
	}

	/// <summary>Poses the beast under its rider each frame.</summary>
	public static void AfterPlayerFrame(Player pl, float dt)
	{
		// Does nothing unless the player is mounted and time has passed. Pigs take PigFrame.
		if (!pl.Mounted || dt <= 0) return;
		var d = RiddenBy(pl.PeerId);
		if (d?.IsPig == true) { PigFrame(pl, d, dt); return; }
		if (d?.Model == null) return;
		// The model goes where the player is drawn, minus the mount animation offset.
		var flat = pl.VisualPos - pl.MountAnimOffset;
		var v = d.HasLast && dt > 0 ? (flat - d.LastPos) / dt : Vector3.Zero;
		d.LastPos = flat;
		d.HasLast = true;
		d.Placed = true;
		float spd = new Vector2(v.X, v.Z).Length();
		// A teleport is not travel.
		if (spd > 60f) { spd = 0; v = Vector3.Zero; }
		float dk = 1 - Mathf.Exp(-dt * 6);
		d.Speed = Mathf.Lerp(d.Speed, spd, dk);
		float ang = pl.State.MountYaw;
		// A remote view turns the mount toward its velocity; standing still it keeps
		// the rider's yaw.
		if (pl.Role == PlayerRole.Remote)
		{
			if (d.Speed > 3f)
			{
				float mv = Mathf.Atan2(-v.X, -v.Z);
				ang = Mathf.Abs(Mathf.AngleDifference(d.VisYaw, mv)) < Mathf.Pi * 0.6f
					? mv : mv + Mathf.Pi;
			}
			else ang = pl.Yaw;
		}
		float ya = Mathf.LerpAngle(d.VisYaw, ang, dk);
		// The turn amount is taken before VisYaw is updated, so roll leans into the remaining
		// turn.
		float dyaw = Mathf.AngleDifference(d.VisYaw, ang);
		d.VisYaw = ya;
		// Roll is 0.9 × the remaining turn, capped at ±0.42 and scaled in up to 8 m/s. A 0.5 rad
		// turn at speed gives 0.45, capped to 0.42.
		d.Roll = Mathf.Lerp(d.Roll, Mathf.Clamp(dyaw * 0.9f, -0.42f, 0.42f) *
			Mathf.Clamp(d.Speed / 8f, 0, 1), dk);
		// Pitches 0.035 rad per m/s of vertical speed, capped at ±0.3.
		d.Tilt = Mathf.Lerp(d.Tilt, Mathf.Clamp(v.Y * 0.035f, -0.3f, 0.3f), 1 - Mathf.Exp(-dt * 4));

		// Animation speed is a fraction of TopSpeed.
		d.Model.Animate(dt, d.Speed / TopSpeed, false);
		d.Bob = 0.03f * Mathf.Sin(d.Model.Phase - 1.5f);

		d.Model.Root.GlobalPosition = flat
			+ Vector3.Up * (d.Bob - 0.6f * d.Model.Fold01);
		d.Model.Root.Rotation = new Vector3(d.Tilt, d.VisYaw, d.Roll);
		var w = _w;
		if (w != null && GodotObject.IsInstanceValid(w))
		{
			var right = d.Model.HornWorld(1);
			var left = d.Model.HornWorld(-1);
			// First person: the reins run to the hands the rider's own arms show.
			var cam = w.GetViewport().GetCamera3D();
			// In first person the reins run to the hands FpArms shows, except during mount
			// animation.
			if (ReferenceEquals(pl, w.Local) && FpArms.ReinsShown && cam != null
			    && !pl.MountAnimating)
			{
				var vw = FpArms.ViewToWorld(cam);
				right = vw * FpArms.ReinRight;
				left = vw * FpArms.ReinLeft;
			}
			// Otherwise to the rider's tracked hands, where both are known.
			else if (!pl.MountAnimating
				&& pl.RiderHand(true) is { } hr && pl.RiderHand(false) is { } hl) { right = hr; left = hl; }
			DrawReins(w, d, right, left);
		}
	}

	static void PigFrame(Player pl, Dragon d, float dt)
	{
		var pg = d.Pig;
		if (pg == null) return;
		var flat = pl.VisualPos - pl.MountAnimOffset;
		var v = d.HasLast && dt > 0 ? (flat - d.LastPos) / dt : Vector3.Zero;
		d.LastPos = flat;
		d.HasLast = true;
		d.Placed = true;
		float spd = new Vector2(v.X, v.Z).Length();
		if (spd > 60f) { spd = 0; v = Vector3.Zero; }
		// Pigs react faster than dragons: rate 8 for speed and roll, 12 for yaw.
		float dk = 1 - Mathf.Exp(-dt * 8);
		d.Speed = Mathf.Lerp(d.Speed, spd, dk);
		float ang = pl.State.MountYaw;
		if (pl.Role == PlayerRole.Remote)
		{
			// A 2 m/s threshold here instead of the dragon's 3.
			if (d.Speed > 2f)
			{
				float mv = Mathf.Atan2(-v.X, -v.Z);
				ang = Mathf.Abs(Mathf.AngleDifference(d.VisYaw, mv)) < Mathf.Pi * 0.6f
					? mv : mv + Mathf.Pi;
			}
			else ang = pl.Yaw;
		}
		float swing = Mathf.AngleDifference(d.VisYaw, ang);
		d.VisYaw = Mathf.LerpAngle(d.VisYaw, ang, 1 - Mathf.Exp(-dt * 12));
		d.Roll = Mathf.Lerp(d.Roll, Mathf.Clamp(swing * 1.2f, -0.3f, 0.3f) *
			Mathf.Clamp(d.Speed / 8f, 0f, 1f), dk);
		// The horizontal term never goes below 3, so a nearly still pig does not pitch steeply; vy
		// = 1 at rest gives atan(1/3) ≈ 0.32.
		float climb = Mathf.Atan2(v.Y, Mathf.Max(spd, 3f));
		d.Tilt = Mathf.Lerp(d.Tilt, Mathf.Clamp(climb, -0.5f, 0.5f), 1 - Mathf.Exp(-dt * 6));
		d.Pig.Animate(dt, d.Speed / 15f);
		// One bounce per stride, and only while walking.
		d.Bob = 0.05f * Mathf.Abs(Mathf.Sin(d.Pig.Phase)) *
			Mathf.Clamp(d.Speed / 6f, 0f, 1f);
		// The pig's root sits exactly at the drawn point, with no fold offset.
		d.Pig.Root.GlobalPosition = flat;
		d.Pig.Root.Rotation = new Vector3(d.Tilt, d.VisYaw, d.Roll);
		var w = _w;
		if (w != null && GodotObject.IsInstanceValid(w))
		{
			var right = d.Pig.HornWorld(1);
			var left = d.Pig.HornWorld(-1);
			var cam = w.GetViewport().GetCamera3D();
			if (ReferenceEquals(pl, w.Local) && FpArms.ReinsShown && cam != null
			    && !pl.MountAnimating)
			{
				var vw = FpArms.ViewToWorld(cam);
				right = vw * FpArms.ReinRight;
				left = vw * FpArms.ReinLeft;
			}
			// Tracked hands anchor each bit to its own hand (see the dragon path above).
			else if (!pl.MountAnimating
				&& pl.RiderHand(true) is { } hr && pl.RiderHand(false) is { } hl) { right = hr; left = hl; }
			DrawReins(w, d, right, left);
		}
	}

	/// <summary>Extra field of view while riding fast.</summary>
	public static float FovKick(Player p) => _fov;

	/// <summary>Whether what the player looks at wants E for itself.</summary>
	static bool HudWantsE(World w, Player p)
	{
		// Looks 3.6 m ahead. Dropped items, doors, chests and nodes tagged gun_pickup or town_door
		// take the E key instead of mounting.
		var hit = p.Raycast(3.6f, Layers.Interact);
		if (hit.Count == 0) return false;
		var col = hit["collider"].AsGodotObject();
		if (col is DroppedItemNode or BuildPieceNode { Piece.Type: PieceType.Door or PieceType.Chest })
			return true;
		return col is Node n && (n.HasMeta("gun_pickup") || n.HasMeta("town_door"));
	}

	static void Interact(World w, Player p, float dt)
	{
		// Prompt and FOV are updated before the input check, so they stay right even while input
		// is blocked.
		Prompt = "";
		bool mounted = p.Mounted;
		// Shows the controls for 7 s after each mount.
		if (mounted && !_wasMounted) _hint = 7f;
		_wasMounted = mounted;
		_hint = Mathf.Max(0f, _hint - dt);
		float spd = new Vector2(p.State.Vel.X, p.State.Vel.Z).Length();
		// The FOV kick grows toward 9 at TopSpeed and eases at rate 3; half of top speed aims at
		// 4.5.
		_fov = Mathf.Lerp(_fov, mounted ? Mathf.Clamp(spd / TopSpeed, 0f, 1f) * 9f : 0f,
			1f - Mathf.Exp(-dt * 3f));

		// Mount input is ignored while input is blocked or the mouse is free, unless the dragon
		// test script is running.
		if ((p.InputBlocked || Input.MouseMode != Input.MouseModeEnum.Captured)
			&& _testStep <= 0) return;

		if (mounted)
		{
			if (_hint > 0) Prompt = MountOf(p) is { IsPig: true }
				? "Hold [E] get off      W run      look to steer"
				: "Hold [E] get off      W fly      Ctrl slow\nAt speed:  Left click climb      Right click descend";
			// A hold counts only from a fresh press outside mount animation. Letting go resets the
			// timer.
			if (Input.IsActionJustPressed("interact") && !p.MountAnimating) _offHeld = true;
			if (!Input.IsActionPressed("interact")) _offHeld = false;
			_offT = _offHeld ? _offT + dt : 0f;
			// After a second of holding, one dismount request goes out and the hold resets.
			if (_offT >= OffHold)
			{
				_offHeld = false;
				_offT = 0f;
				RequestDismount();
			}
			else if (_offT > 0)
				Prompt = p.State.MountKind == 0 && Aloft(w, p.State.Pos)
					? "Letting go ... you will fall"
					: "Getting off ...";
			Ring(w, _offT / OffHold);
			return;
		}
		// When not mounted, the hold and ring are reset.
		_offHeld = false;
		_offT = 0;
		Ring(w, 0);

		// The nearest free beast: close enough, or in front of the view.
		Dragon best = null;
		// Nothing farther than 4.4 by AxisDistance is offered.
		float bd = 4.4f;
		var head = p.Head.GlobalPosition;
		{
			var fwd = -p.Head.GlobalTransform.Basis.Z;
			foreach (var d in _all.Values)
			{
				if (d.Rider != 0) continue;
				float d0 = AxisDistance(d, p.State.Pos);
				// Pigs must be within 2.6.
				if (d.IsPig && d0 > 2.6f) continue;
				var tl = d.Pos + Vector3.Up * 0.6f - head;
				// Within 2 m a beast qualifies anywhere. Out to the current best it qualifies only
				// if the view points toward a spot 0.6 above it, with a dot product over 0.25. The
				// nearest qualifying beast wins.
				if (d0 < bd && (d0 < 2f || tl.Normalized().Dot(fwd) > 0.25f)) { bd = d0; best = d; }
			}
		}
		// No prompt and no mount when the view target wants E.
		if (best == null || HudWantsE(w, p)) return;
		Prompt = best.IsPig
			? "[E]  Ride the " + PigModel.Names[best.Colour % 3] + " pig"
			: "[E]  Ride the " + ColourNames[best.Colour % 3] + " dragon";
		if (Input.IsActionJustPressed("interact")) RequestMount(best.Id);
	}

	public static void RequestMount(int id)
	{
		// On a server the mount is granted or refused at once.
		if (Game.RunsServerLogic) { SrvMount(Net.I.LocalId, id); return; }
		// Set before sending, so the body is exempted and stowed while the answer is on its way.
		_pending = id;
		_pendingT = 1.2f; // server answers well inside this
		_mp?.SendBytes([Magic, OpMount, (byte) id], 1, MultiplayerPeer.TransferModeEnum.Reliable);
	}
	public static void RequestDismount()
	{
		// On a server the dismount happens at once; a client waits for the server's record.
		if (Game.RunsServerLogic) { SrvDismount(Net.I.LocalId); return; }
		// Until the answer arrives the beast stays put where the rider left it.
		_mp?.SendBytes([Magic, OpDismount], 1, MultiplayerPeer.TransferModeEnum.Reliable);
	}

	/// <summary>A wind bed that rises with riding speed.</summary>
	static void Wind(World w, Player p, float dt)
	{
		// Silent, and never built, while sound effects are off.
		if (!Guns.SfxOn) return;
		float spd = p.Mounted
			? new Vector2(p.State.Vel.X, p.State.Vel.Z).Length() / TopSpeed // fraction of top speed
			: 0f;
		if (_wind == null || !GodotObject.IsInstanceValid(_wind))
		{
			// The loop is not built until the first ride passes 5% of top speed.
			if (spd < 0.05f) return; // spend nothing on the ground until the first ride
			// A fixed seed gives the same noise every time it is built.
			var rng = new RandomNumberGenerator { Seed = 99 };
			float lp = 0, lp2 = 0;
			var wav = Guns.Wav(2f, t =>
			{
				lp += (rng.RandfRange(-1, 1) - lp) * 0.07f;
				lp2 += (lp - lp2) * 0.25f; // band-pass, not a hiss that pitches up with the level
				// Fades the first and last 0.15 s of the 2 s clip, down to 20% level at the ends.
				float env = Mathf.Min(1, Mathf.Min(t, 2 - t) / 0.15f);
				return lp2 * 3.2f * (0.2f + 0.8f * env); // the band-pass drops the level a lot
			});
			wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
			wav.LoopEnd = wav.Data.Length / 2; // whole file
			_wind = new AudioStreamPlayer { Stream = wav, VolumeDb = -60 };
			w.AddChild(_wind);
			_wind.Play();
		}
		// Below 3% of top speed the volume eases toward -60 dB; otherwise toward -30 to -9 dB
		// linearly with speed, at rate 4.
		_wind.VolumeDb = Mathf.Lerp(_wind.VolumeDb,
			spd < 0.03f ? -60f : Mathf.Lerp(-30f, -9f, Mathf.Clamp(spd, 0f, 1f)),
			1f - Mathf.Exp(-dt * 4));
		// Pitch rises from 0.75 at rest to 1.25 at top speed.
		_wind.PitchScale = 0.75f + 0.5f * Mathf.Clamp(spd, 0, 1);
	}

	// ------------------------------------------------- automated verification

	static int _houseStep;
	/// <summary>
	/// State of the house test: _houseT is its clock, _houseMaxRise the largest lift in one tick,
	/// _houseStuck the seconds spent nearly still.
	/// </summary>
	static float _houseT;
	static float _houseMaxRise, _houseLastY, _houseStuck;
	static Vector3 _houseFrom;
	static float _solidT;
	/// <summary>
	/// Index of the solid-test part being walked; 100 to 104 mark the riding phase, and -1 means
	/// not started.
	/// </summary>
	static int _solidStep = -1;
	/// <summary>
	/// Offsets along the dragon's forward axis from Pos. The last one is past the nose and serves
	/// as a control.
	/// </summary>
	static readonly (string, float)[] SolidParts =
	{
		("head", 2.3f), ("neck", 1.45f), ("tail", -1.9f), ("tail end", -2.55f),
		("spade", -3f), ("past the nose (control)", 4.2f),
	};
	static float _flyT;
	static int _flyStep;
	static bool _crownDone;

	/// <summary>Walk into a town house or fly at one, and say how far in you got.</summary>
	static void HouseTest(World w, Player p, float dt)
	{
		// In walk mode the test uses a trade house; in other modes, a house with no trade. Either
		// way the lot must be level with its town to within 5 cm.
		var mode = System.Environment.GetEnvironmentVariable("ZALTANIA_HOUSE_TEST");
		if (mode == null || !Game.RunsServerLogic || w.Gen.Atlas == null) return;
		_houseT += dt;
		// Logs only on the first tick.
		if (_houseT < dt * 1.5f) Game.Log("HOUSE test '" + mode + "' running");
		Lot lot = null;
		foreach (var town in w.Gen.Atlas.Towns)
			foreach (var l in town.Lots)
				if (lot == null && l.Kind == LotKind.House && (l.Trade != "") == (mode == "walk") && Mathf.Abs(l.Y - town.Y) < 0.05f)
					lot = l;
		if (lot == null)
		{
			// Moving the step to 99 keeps this message from repeating.
			if (_houseStep == 0) { _houseStep = 99; Game.Log("HOUSE test: no such lot"); }
			return;
		}
		var fwd = MoveSim.Forward(lot.Yaw);
		var right = MoveSim.Right(lot.Yaw);
		var mid = new Vector3(lot.Pos.X, lot.Y, lot.Pos.Y);
		float toFront = lot.Yaw + Mathf.Pi; // the mesh is built with -Z out the front wall
		// Inside the lot's W by D footprint, centred on mid.
		bool Indoors(Vector3 at) => Mathf.Abs((at - mid).Dot(right)) < lot.W / 2 && Mathf.Abs((at - mid).Dot(fwd)) < lot.D / 2;
		float Depth(Vector3 at) => (at - mid).Dot(fwd) - lot.D / 2; // + is outside the front wall

		if (mode == "walk")
		{
			if (_houseStep == 0 && _houseT > 2f)
			{
				_houseStep = 1;
				// At 2 s the player is put 3 m outside the front wall. From 3 to 6 s the player
				// walks in, and the biggest lift per tick is recorded.
				p.Teleport(mid + fwd * (lot.D / 2 + 3f) + Vector3.Up * 0.3f);
				_houseLastY = p.State.Pos.Y;
				Game.Log($"HOUSE walk: {lot.Trade} at {lot.Pos}, floor is 0.20 above the street");
			}
			if (_houseStep == 1 && _houseT > 3f)
			{
				p.Yaw = toFront;
				p.Pitch = 0;
				p.BotInput = (ref MoveInput i) => i.MoveY = 1;
				float rise = p.State.Pos.Y - _houseLastY;
				_houseLastY = p.State.Pos.Y;
				_houseMaxRise = Mathf.Max(_houseMaxRise, rise);
				if (_houseT > 6f)
				{
					_houseStep = 2;
					Game.Log($"HOUSE walk result: indoors {Indoors(p.State.Pos)}, " +
						$"{-Depth(p.State.Pos):0.00} m past the front wall, " +
						$"feet {p.State.Pos.Y - lot.Y:0.00} above the street, " +
						$"biggest lift in one tick {_houseMaxRise:0.00}");
				}
			}
			return;
		}

		if (_all.Count == 0) return;
		// In the other modes the tester is mounted on dragon 0 at 2 s.
		if (_houseStep == 0 && _houseT > 2f)
		{
			_houseStep = 1;
			p.Teleport(_all[0].Pos + Vector3.Up * 0.3f);
			RequestMount(0);
		}
		if (mode == "fly")
		{
			// Level flight from the mount, and see how far it got.
			if (_houseStep == 1 && p.Mounted && _houseT > 5f) { _houseStep = 2; _houseFrom = p.State.Pos; _houseT = 10f; }
			if (_houseStep == 2)
			{
				p.Yaw = Mathf.DegToRad(35);
				p.Pitch = 0;
				p.BotInput = (ref MoveInput i) => i.MoveY = 1;
				if (p.State.Vel.Length() < 1) _houseStuck += dt;
				if (_houseT > 40f)
				{
					_houseStep = 3;
					var got = _houseFrom with { Y = 0 };
					var now2 = p.State.Pos with { Y = 0 };
					Game.Log($"HOUSE fly result: {(now2 - got).Length():0} m in 30 s (flat out would be {TopSpeed * 30:0}), " +
						$"stood still {_houseStuck:0.0} s, now at {p.State.Pos:0}");
				}
			}
			return;
		}

		// Puts the mounted rider 7.5 m outside the front wall and 0.3 of the width to the side.
		// The rider flies in from 10 to 15 s, is turned side-on, dismounts at 17 s and is checked
		// at 18 s.
		if (_houseStep == 1 && p.Mounted && _houseT > 4f)
		{
			// Outside the front wall, facing into it.
			_houseStep = 2;
			p.Teleport(mid + fwd * (lot.D / 2 + 7.5f)
				+ right * (lot.W * 0.3f)
				+ Vector3.Up * 0.8f);
			p.State.Set(MoveFlags.Mounted, true);
			_houseT = 10f;
			Game.Log($"HOUSE dragon: flying at the front wall of a house at {lot.Pos}");
		}
		if (_houseStep == 2)
		{
			p.Yaw = toFront;
			p.Pitch = 0;
			p.BotInput = (ref MoveInput i) => i.MoveY = _houseStep == 2 ? 1 : 0;
			if (_houseT > 15f)
			{
				_houseStep = 3;
				var at = p.State.Pos;
				Game.Log($"HOUSE dragon result: rider stopped {Depth(at):0.00} m " +
					$"from the wall (nose reaches 3.0), " +
					$"speed {new Vector2(p.State.Vel.X, p.State.Vel.Z).Length():0.00}");
				p.Yaw = toFront + Mathf.Pi / 2; // sideways against the wall
			}
		}
		if (_houseStep == 3 && _houseT > 17f)
		{
			_houseStep = 4;
			Game.Log($"HOUSE dragon side-on: rider {Depth(p.State.Pos):0.00} m " +
				$"from the wall");
			RequestDismount();
		}
		if (_houseStep == 4 && !p.Mounted && _houseT > 18f)
		{
			_houseStep = 5;
			var at = p.State.Pos;
			Game.Log($"HOUSE dismount result: indoors {Indoors(at)}, " +
				$"{Depth(at):0.00} m from the wall");
		}
	}

	// Walks a player across each part of a parked dragon, then rides it, gets off,
	// and reports what stopped him and where he ended up.
	static void SolidTest(World w, Player p, float dt)
	{
		// Uses dragon 0 only.
		if (System.Environment.GetEnvironmentVariable("ZALTANIA_SOLID_TEST") == null
			|| !Game.RunsServerLogic || !_all.TryGetValue(0, out var d)) return;
		_solidT += dt;
		// Every part passes in turn, 4 s each, so a walked-through spot names the part.
		var fwd = MoveSim.Forward(d.Yaw);
		var right = MoveSim.Right(d.Yaw);
		// Each part gets a 4 s window starting at 2 s; at 11 s (11 - 2) / 4 gives part 2, the
		// tail.
		int part = (int) ((_solidT - 2) / 4);
		if (_solidT < 2) return;
		if (part < SolidParts.Length)
		{
			var over = d.Pos + fwd * SolidParts[part].Item2;
			if (part != _solidStep)
			{
				_solidStep = part;
				// Starts 3.5 m to the beast's right.
				var start = over + right * 3.5f; // clear of every part's own radius
				start.Y = w.Gen.Height(start.X, start.Z) + 0.2f;
				p.Teleport(start);
			}
			// Under the atan2(-x, -z) heading convention this yaw points along -right, back across
			// the spine.
			p.Yaw = Mathf.Atan2(right.X, right.Z); // walk across the beast's line
			p.Pitch = 0;
			p.BotInput = (ref MoveInput i) => i.MoveY = 1;
			// Reports in the last 1.5 ticks of the window. Ending more than 0.2 m to the right
			// counts as being stopped.
			if (_solidT - 2 - part * 4 > 4 - dt * 1.5f)
			{
				var rel = p.State.Pos - over;
				float sideways = rel.Dot(right);
				Game.Log($"SOLID {SolidParts[part].Item1}: started 3.50 m to its right, " +
					$"ended {sideways:0.00} m ({(sideways > 0.2f ? "stopped by it" : "WENT THROUGH")}), " +
					$"feet {p.State.Pos.Y - w.Gen.Height(p.State.Pos.X, p.State.Pos.Z):0.00} over the ground");
			}
			return;
		}
		// Seconds since the last part ended. Mounting happens at 0, probing at 3 s, the flying
		// report at 8, dismounting at 10 and the final check at 11.
		float now = _solidT - 2 - SolidParts.Length * 4;
		if (_solidStep < 100)
		{
			_solidStep = 100;
			p.BotInput = (ref MoveInput i) => { };
			p.Teleport(d.Pos + right * 2.2f + Vector3.Up * 0.3f);
			RequestMount(0);
		}
		if (_solidStep == 100 && now > 3)
		{
			_solidStep = 101;
			float hover = p.State.Pos.Y - Mathf.Max(w.Gen.Height(p.State.Pos.X, p.State.Pos.Z), 0);
			// 0.25 m spheres tested against collision layer value 2. A hit counts only if it is
			// this dragon's body.
			var qs = new PhysicsShapeQueryParameters3D
			{
				Shape = new SphereShape3D { Radius = 0.25f },
				CollisionMask = Layers.Props,
			};
			string wings = "";
			foreach (var (tag, off) in new (string, Vector3)[]
			{
				("right wing", right * 1.6f + Vector3.Up * 1.0f),
				("left wing tip", right * -2.3f + Vector3.Up * 1.1f),
				("head", fwd * 2.3f + Vector3.Up * 1.3f),
				("tail", fwd * -2.2f + Vector3.Up * 0.55f),
				("empty air beside the tail", fwd * -2.2f + right * 1.2f + Vector3.Up * 0.3f),
			})
			{
				qs.Transform = new Transform3D(Basis.Identity, p.State.Pos + off);
				bool hit = false;
				foreach (var c in w.GetWorld3D().DirectSpaceState.IntersectShape(qs, 8))
					hit |= c["collider"].AsGodotObject() == (GodotObject) d.Body;
				wings += $" {tag}={(hit ? "solid" : "nothing")}";
			}
			Game.Log($"SOLID ridden: mounted {p.Mounted}, hovering " +
				$"{hover:0.00} over the ground (0.60 wanted);{wings}");
			p.Yaw = d.Yaw + Mathf.Pi / 2;
			p.BotInput = (ref MoveInput i) => i.MoveY = _solidStep == 101 ? 1 : 0;
		}
		if (_solidStep == 101 && now > 8)
		{
			_solidStep = 102;
			float hover = p.State.Pos.Y - Mathf.Max(w.Gen.Height(p.State.Pos.X, p.State.Pos.Z), 0);
			Game.Log($"SOLID flying: speed {new Vector2(p.State.Vel.X, p.State.Vel.Z).Length():0.0} m/s " +
				$"(flat out {TopSpeed:0.0}), {hover:0.00} over the ground");
		}
		if (_solidStep == 102 && now > 10)
		{
			_solidStep = 103;
			RequestDismount();
		}
		if (_solidStep == 103 && now > 11)
		{
			_solidStep = 104;
			// Checks whether a 2 cm rise from where the player landed touches anything.
			bool stuck = p.TestMove(p.GlobalTransform, Vector3.Up * 0.02f, null, 0.001f, false, 1);
			Game.Log($"SOLID off: mounted {p.Mounted}, {AxisDistance(d, p.State.Pos):0.00} m from its spine, " +
				$"stuck inside something {stuck}");
		}
	}

	/// <summary>A scripted flight with buttons held in turn, getting off on the ground
	/// and in the air, reporting height and speed after each part.</summary>
	static void FlyTest(World w, Player p, float dt)
	{
		// Needs at least one beast and server logic.
		if (System.Environment.GetEnvironmentVariable("ZALTANIA_FLY_TEST") == null
			|| !Game.RunsServerLogic || _all.Count == 0) return;
		_flyT += dt;
		if (!_crownDone && _flyT > 3f)
		{
			// Looks once for a node named Crown and probes a point 60% of the way out across its
			// last collision disc.
			if (w.FindChild("Crown", true, false) is StaticBody3D crown)
			{
				_crownDone = true;
				var c = crown.GlobalPosition;
				var disc = crown.GetChild<CollisionShape3D>(crown.GetChildCount() - 1);
				var at = c + disc.Position + new Vector3(((CylinderShape3D) disc.Shape).Radius * 0.6f, 0f, 0f);
				var space = p.GetWorld3D().DirectSpaceState;
				// Counts overlaps of MoveSim.DragonBox at that point under the given mask; two
				// masks are logged.
				int Hits(uint mask) => space.IntersectShape(new PhysicsShapeQueryParameters3D
				{
					Shape = MoveSim.DragonBox, Transform = new Transform3D(Basis.Identity, at),
					CollisionMask = mask,
				}, 4).Count;
				Game.Log($"FLY crown of the tree at {c:0.0}, {at.Y - c.Y:0.0} m up: " +
					$"dragon box hits {Hits(138u)}, " +
					$"a person or a shot there hits {Hits(75u)}");
			}
		}
		// Each row's Dur is the time, measured from 2 s, at which the row ends. AxisY and Btn are
		// the input held until then.
		var parts = new (float Dur, string Tag, float AxisY, MoveButtons Btn)[]
		{
			(5f,  "slow (Ctrl) with left button held",  1f, MoveButtons.Crouch | MoveButtons.Primary),
			(8f,  "flat out, no button",                1f, 0),
			(14f, "left button 6 s",                    1f, MoveButtons.Primary),
			(17f, "no button 3 s",                      1f, 0),
			(20f, "right button 3 s",                   1f, MoveButtons.Aim),
			(30f, "stopped 10 s",                       0f, 0),
			(31f, "E held on the ground",               0f, 0),
			(32f, "on again",                           0f, 0),
			(38f, "left button 6 s",                    1f, MoveButtons.Primary),
			(39f, "E held in the air",                  1f, 0),
			(40f, "1 s after letting go",               0f, 0),
			(52f, "12 s later",                         0f, 0),
		};
		void Report(string what)
		{
			float height = p.State.Pos.Y - Mathf.Max(w.Gen.Height(p.State.Pos.X, p.State.Pos.Z), 0);
			var spd = new Vector2(p.State.Vel.X, p.State.Vel.Z).Length();
			Game.Log($"FLY {what}: {height:0.0} m over the ground, height {p.State.Pos.Y:0.0}, " +
				$"speed {spd:0.0}, mounted {p.Mounted}, held {w.HeldItem(p.PeerId)}");
		}
		// At 2 s mounts dragon 0 facing opposite its yaw; step 1 starts the first row.
		if (_flyStep == 0 && _flyT > 2f)
		{
			_flyStep = 1;
			Game.Log($"FLY ceiling {MoveSim.DragonCeiling:0} m (the mountain top + 100), flying speed 12 of {TopSpeed:0.0} m/s");
			p.Teleport(_all[0].Pos + Vector3.Up * 0.3f);
			RequestMount(0);
			p.Yaw = _all[0].Yaw + Mathf.Pi;
			return;
		}
		if (_flyStep == 0 || _flyStep > parts.Length) return;
		var now = parts[_flyStep - 1];
		// The current row's input is reapplied every tick.
		p.BotInput = (ref MoveInput i) => { i.MoveY = now.AxisY; i.Buttons |= now.Btn; };
		if (_flyT - 2 >= now.Dur)
		{
			// At the end of a row, "E held" rows dismount and "on again" remounts. Every row is
			// reported, then the step advances.
			if (now.Tag.StartsWith("E held")) RequestDismount();
			if (now.Tag == "on again")
			{
				p.Teleport(_all[0].Pos + Vector3.Up * 0.3f);
				RequestMount(0);
			}
			Report(now.Tag + $" [dragon {_all[0].Pos.Y - Mathf.Max(w.Gen.Height(_all[0].Pos.X, _all[0].Pos.Z), 0):0.0} m up, " +
				$"rider {_all[0].Rider}, solid {_all[0].Body?.CollisionLayer}, your health {p.State.Health:0}]");
			_flyStep++;
		}
	}
	/// <summary>
	/// Driven from Frame, so it runs only where there is a display.
	/// </summary>
	static void TestHook(World w, Player p, float dt)
	{
		HouseTest(w, p, dt);
		GoblinCity.ClimbTest(w, p, dt);
		WitchCity.WalkTest(w, p, dt);
		ScorpionCity.WalkTest(w, p, dt);
		var mode = System.Environment.GetEnvironmentVariable("ZALTANIA_DRAGON_TEST");
		if (mode == null || _all.Count == 0) return;
		// The mode is "roost", "ride" or anything else, optionally followed by a beast id and
		// "back".
		var parts = mode.Split(',');
		_testT += dt;
		var (axis, across) = w.Gen.RangeSite;
		var side = new Vector3(-across.Z, 0, across.X);
		int id = parts.Length > 1 ? int.Parse(parts[1]) : 0;

		if (_testStep == 0 && _testT > 1)
		{
			_testStep = 1;
			// At 1 s the player is placed near the roost row or near the chosen beast; the move
			// happens only where server logic runs.
			var spot = parts[0] == "roost"
				? axis - across * 13.2f + side * 3.2f
				: _all[id].Pos + across * 3.2f + side * 2.4f;
			spot.Y = w.Gen.Height(spot.X, spot.Z) + 0.2f;
			if (Game.RunsServerLogic) p.Teleport(spot);
		}
		// Keep the face on the target until mounted.
		if (_testStep >= 1 && !p.Mounted)
		{
			// Aims from an eye 1.62 up toward a point 0.9 above the target until mounted.
			var to = (parts[0] == "roost" ? axis - across * 17f + side * 3.2f : _all[id].Pos) + Vector3.Up * 0.9f - (p.State.Pos + Vector3.Up * 1.62f);
			var n = to.Normalized();
			p.Yaw = Mathf.Atan2(-n.X, -n.Z);
			p.Pitch = Mathf.Asin(n.Y);
		}
		if (parts[0] != "ride") return;
		if (_testStep == 1 && _testT > 2.5f)
		{
			// Walk in rather than teleport inside the beast.
			if (AxisDistance(_all[id], p.State.Pos) > 3.5f)
				p.BotInput = (ref MoveInput i) => i.MoveY = _testStep == 1 ? 1 : 0;
			else
			{
				_testStep = 2;
				RequestMount(id);
			}
		}
		if (_testStep == 2 && p.Mounted)
		{
			_testStep = 3;
			// The clock resets to 3 on mounting; a dive of -0.12 rad then runs.
			_testT = 3;
			Game.Log($"DRAGON mounted {ColourNames[_all[id].Colour]} at {p.State.Pos:0.0}");
			float flyYaw = Mathf.Atan2(-side.X, -side.Z);
			p.Yaw = flyYaw;
			p.Pitch = -0.12f;
			p.BotInput = (ref MoveInput i) => i.MoveY = _testStep == 3 ? 1 : 0;
		}
		if (_testStep == 3)
		{
			var t = (int) _testT;
			// Logs once each time the clock crosses a whole second.
			if ((int) (_testT - dt) != t)
			{
				var pos = p.State.Pos;
				float hover = pos.Y - Mathf.Max(w.Gen.Height(pos.X, pos.Z), 0);
				Game.Log($"DRAGON t={t} speed {new Vector2(p.State.Vel.X, p.State.Vel.Z).Length():0.00} m/s  height over ground {hover:0.00} m  pos {pos:0}");
			}
			// With "back", dismounts when the clock passes 12, about 9 s into the flight.
			if (parts.Length > 2 && parts[2] == "back" && _testT > 12f)
			{
				_testStep = 4;
				RequestDismount();
			}
		}
		if (_testStep == 4 && !p.Mounted)
		{
			_testStep = 5;
			Game.Log($"DRAGON dismounted at {p.State.Pos:0.0}; dragon parked at {_all[id].Pos:0.0}");
		}
	}

}
