/*
 * Holds one player's full movement state and turns it into a fixed 115-byte record and back. Write
 * and Read must visit the fields in exactly the same order, because nothing in the stream marks
 * which field is which.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// Server authoritative simulation state.
/// </summary>
public struct MoveState
{
	public uint Tick;
	public Vector3 Pos;
	public Vector3 Vel;
	public float Stamina;
	public float Health;
	public MoveFlags Flags;
	public float SlideTime;
	public float MantleT;
	public float Coyote;
	public float JumpBuffer;
	public float RegenDelay;
	public float FallVel;
	public float CrouchT; // 0 upright .. 1 full crouch

	// mantle endpoints (known at start so both sides replay identically)
	public Vector3 MantleFrom, MantleTo;

	public float Yaw;
	public float Pitch;

	public float MountYaw;
	public byte MountKind;

	// roll
	public float RollT;
	public float RollYaw;
	public float RollCool;
	public bool RollHeld; // latched so a held key doesn't re-trigger after a cancel

	/// <summary>
	/// True when any bit of f is set, so a mask of several flags passes if just one of them is on.
	/// </summary>
	public bool Has(MoveFlags f) => (Flags & f) != 0;
	public void Set(MoveFlags f, bool on)
	{
		if (on) Flags |= f; else Flags &= ~f;
	}

	public static MoveState Spawn(Vector3 pos)
	{
		// Every other field stays zero, so a spawned player starts with no velocity, no timers and
		// a yaw of 0.
		return new MoveState { Pos = pos, Stamina = MoveSim.StaminaMax, Health = MoveSim.HealthMax, Flags = MoveFlags.OnFloor };
	}

	// Network serialisation

	public void Write(NetWriter w)
	{
		w.U32(Tick);
		w.V3(Pos);
		w.V3(Vel);
		w.F(Stamina);
		w.F(Health);
		// Flags travel as a single byte, so only their low 8 bits survive the round trip.
		w.B((byte)Flags);
		w.F(SlideTime);
		w.F(MantleT);
		w.F(Coyote);
		w.F(JumpBuffer);
		w.F(RegenDelay);
		w.F(FallVel);
		w.F(CrouchT);
		w.V3(MantleFrom);
		w.V3(MantleTo);
		w.F(Yaw);
		w.F(Pitch);
		w.F(MountYaw);
		w.B(MountKind);
		w.F(RollT);
		w.F(RollYaw);
		w.F(RollCool);
		w.B((byte)(RollHeld ? 1 : 0));
	}

	public static MoveState Read(NetReader r)
	{
		// Object initializers run in the order written, so these reads consume the stream in the
		// same sequence that Write produced it.
		return new MoveState
		{
			Tick = r.U32(),
			Pos = r.V3(),
			Vel = r.V3(),
			Stamina = r.F(),
			Health = r.F(),
			Flags = (MoveFlags)r.B(),
			SlideTime = r.F(),
			MantleT = r.F(),
			Coyote = r.F(),
			JumpBuffer = r.F(),
			RegenDelay = r.F(),
			FallVel = r.F(),
			CrouchT = r.F(),
			MantleFrom = r.V3(),
			MantleTo = r.V3(),
			Yaw = r.F(),
			Pitch = r.F(),
			MountYaw = r.F(),
			MountKind = r.B(),
			RollT = r.F(),
			RollYaw = r.F(),
			RollCool = r.F(),
			RollHeld = r.B() != 0
		};
	}
}
