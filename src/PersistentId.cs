/*
 * Returns a per-install id that is created once, saved to the user config and cached for the life
 * of the process.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// A stable per install account id, stored in the user config.
/// </summary>
public static class PersistentId
{
	private static string _id;

	public static string Get()
	{
		if (_id != null) return _id;

		ConfigFile cfg = new();
		cfg.Load("user://identity.cfg");
		// A missing file leaves the default empty string, which leads to a new id being created.
		_id = (string)cfg.GetValue("identity", "id", "");
		if (string.IsNullOrEmpty(_id))
		{
			// The "N" format gives 32 hex digits with no hyphens.
			_id = System.Guid.NewGuid().ToString("N");
			cfg.SetValue("identity", "id", _id);
			cfg.Save("user://identity.cfg");
		}

		// smoke/bot instances must never share a character with a real install
		if (Game.Args.Bot || !string.IsNullOrEmpty(Game.Args.Name))
			_id = _id + "-" + (Game.Args.Name ?? "bot");

		// The cached value already carries any bot or name suffix, so later calls return it
		// without adding the suffix again.
		return _id;
	}
}
