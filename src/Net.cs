/*
 * Owns the single ENet peer for this process and re-raises the engine's multiplayer signals as C#
 * events. Host and Connect each close any earlier peer first. ConnectAndEnterWorld also arms a
 * pending join that ends in one outcome only: on connect it switches to the world scene, and on
 * refusal or after 8 seconds still connecting it runs a failure callback. Shutdown always leaves
 * an offline peer installed rather than none.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// ENet wrapper.
/// </summary>
public partial class Net : Node
{
	public static Net I { get; private set; }
	public bool IsServer => Multiplayer.IsServer();
	public int LocalId => Multiplayer.GetUniqueId();
	public bool IsOnline => _peer != null && _peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected;
	public bool IsConnecting => _peer != null && _peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connecting;

	public event System.Action Connected;
	public event System.Action ConnectionFailed;
	public event System.Action ServerDisconnected;
	public event System.Action<long> PeerJoined;
	public event System.Action<long> PeerLeft;

	private ENetMultiplayerPeer _peer;
	private bool _enterWorldOnConnect;
	private System.Action<string> _pendingFail;
	private float _connectTimer;

	public override void _Ready()
	{
		I = this;
		// Keeps _Process running while the tree is paused, so the connect timeout still counts.
		ProcessMode = ProcessModeEnum.Always;
		Multiplayer.ConnectedToServer += OnConnected;
		Multiplayer.ConnectionFailed += OnConnectionFailed;
		Multiplayer.ServerDisconnected += () => ServerDisconnected?.Invoke();
		Multiplayer.PeerConnected += id => PeerJoined?.Invoke(id);
		Multiplayer.PeerDisconnected += id => PeerLeft?.Invoke(id);
	}

	public override void _Process(double delta)
	{
		// Client connecting from the menu. This detects timed-out connections.
		if (_enterWorldOnConnect && IsConnecting)
		{
			_connectTimer += (float)delta;
			if (_connectTimer > 8f)
			{
				// Clearing the flag and the callback means each pending join reports at most one
				// outcome.
				_enterWorldOnConnect = false;
				Shutdown();
				_pendingFail?.Invoke("Timed out connecting to server.");
				_pendingFail = null;
			}
		}
	}

	private void OnConnected()
	{
		Connected?.Invoke();
		// Connected fires for every connect, but only a join started by ConnectAndEnterWorld also
		// changes scene.
		if (_enterWorldOnConnect)
		{
			_enterWorldOnConnect = false;
			_pendingFail = null;
			Scenes.Go("res://scenes/World.tscn");
		}
	}

	private void OnConnectionFailed()
	{
		ConnectionFailed?.Invoke();
		if (_enterWorldOnConnect)
		{
			_enterWorldOnConnect = false;
			Shutdown();
			_pendingFail?.Invoke("Could not reach the server.");
			_pendingFail = null;
		}
	}

	public Error Host(int port, int maxPlayers)
	{
		Shutdown();
		_peer = new ENetMultiplayerPeer();
		// On failure _peer goes back to null while Shutdown has already installed an offline peer,
		// so IsOnline and IsConnecting both read false.
		Error err = _peer.CreateServer(port, maxPlayers);
		if (err != Error.Ok)
		{
			_peer = null;
			return err;
		}
		Multiplayer.MultiplayerPeer = _peer;
		return Error.Ok;
	}

	public Error Connect(string ip, int port)
	{
		Shutdown();
		_peer = new ENetMultiplayerPeer();
		Error err = _peer.CreateClient(ip, port);
		if (err != Error.Ok)
		{
			_peer = null;
			return err;
		}
		Multiplayer.MultiplayerPeer = _peer;
		return Error.Ok;
	}

	/// <summary>Multiplayer menu path: connect, then switch to World.tscn once connected.</summary>
	public void ConnectAndEnterWorld(string ip, int port, System.Action<string> onFail)
	{
		Game.Mode = SessionMode.Client;
		Game.ConnectIp = ip;
		Game.ConnectPort = port;
		// The Game fields are set before connecting and stay set even if client creation fails. In
		// that case onFail runs right away and no join is armed.
		Error err = Connect(ip, port);
		if (err != Error.Ok)
			onFail?.Invoke($"Could not create client ({err}).");
		else
		{
			_pendingFail = onFail;
			_enterWorldOnConnect = true;
			_connectTimer = 0f;
		}
	}

	public void CancelConnect()
	{
		_enterWorldOnConnect = false;
		_pendingFail = null;
		// The flags are cleared before Shutdown, so a cancelled join reports no failure message.
		Shutdown();
	}

	public void Kick(long peer)
	{
		// Only the hosting side drops peers. The long id from the peer events is narrowed to int
		// here.
		if (_peer != null && IsServer)
			_peer.DisconnectPeer((int)peer);
	}

	public void Shutdown()
	{
		if (_peer != null)
		{
			_peer.Close();
			_peer = null;
		}
		Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
	}

	public static bool TryParseAddress(string text, out string ip, out int port, int defaultPort = 7777)
	{
		ip = "127.0.0.1";
		port = defaultPort;
		text = text.Trim();
		if (text.Length == 0) return false;

		int colon = text.LastIndexOf(':');
		if (colon > 0 && text.IndexOf(':') == colon)
		{
			// "host:" and "host:abc" return false here, because TryParse rejects empty or
			// non-numeric text.
			if (!int.TryParse(text[(colon + 1)..], out port)) return false;
			ip = text[..colon];
		}
		else
		{
			ip = text;
		}

		return ip.Length > 0 && port > 0 && port <= 65535;
	}
}
