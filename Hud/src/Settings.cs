/*
	Settings.cs: volumes, controls and online preferences, kept in
	user://settings.cfg.
*/
using Godot;

public static class Settings
{
	const string FilePath = "user://settings.cfg";

	public static float MusicVolume { get; set; } = 0.6f;
	public static float EffectsVolume { get; set; } = 0.8f;
	/// <summary>Whether the camera pans when the cursor nears the edge
	/// of the window.</summary>
	public static bool EdgePan { get; set; } = true;
	/// <summary>The name used online.</summary>
	public static string PlayerName { get; set; } = "";
	/// <summary>The server used online.</summary>
	public static string ServerUrl { get; set; } = "";

	static bool _loaded;

	public static void Load()
	{
		// Only the first call reads the file. Later calls keep the values in memory.
		if (_loaded) return;
		_loaded = true;
		var cfg = new ConfigFile();
		// A missing or unreadable file leaves every default in place.
		if (cfg.Load(FilePath) != Error.Ok) return;
		// Numbers come back as double Variants, hence the cast through double.
		MusicVolume = (float)(double)cfg.GetValue("audio", "music", MusicVolume);
		EffectsVolume = (float)(double)cfg.GetValue("audio", "effects", EffectsVolume);
		EdgePan = (bool)cfg.GetValue("controls", "edge_pan", EdgePan);
		PlayerName = (string)cfg.GetValue("online", "name", PlayerName);
		ServerUrl = (string)cfg.GetValue("online", "server", ServerUrl);
	}

	public static void Save()
	{
		var cfg = new ConfigFile();
		cfg.SetValue("audio", "music", MusicVolume);
		cfg.SetValue("audio", "effects", EffectsVolume);
		cfg.SetValue("controls", "edge_pan", EdgePan);
		cfg.SetValue("online", "name", PlayerName);
		cfg.SetValue("online", "server", ServerUrl);
		// Every key is written each time, replacing the whole file.
		cfg.Save(FilePath);
	}
}
