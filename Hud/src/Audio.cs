/*
	Audio.cs: the music director and interface sounds.

	Two music players on the Music bus carry the crossfade between
	tracks, which are picked by mood from res://assets/music. Effects
	are synthesised at start-up from sine tones. Volumes persist
	through Settings in user://settings.cfg.
*/
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Monarch.Core;

public partial class Audio : Node
{
	public static Audio Instance { get; private set; }

	const string MusicDir = "res://assets/music";
	const float FadeSeconds = 1.5f;

	public enum Mood { None, Menu, Play, Victory, Defeat }

	readonly Dictionary<Mood, List<string>> _tracks = new();
	readonly Dictionary<string, AudioStreamWav> _effects = new();
	readonly List<AudioStreamPlayer> _effectPlayers = new();
	AudioStreamPlayer _musicA, _musicB, _current;
	// The fade-out under way on each music player, if any.
	readonly Dictionary<AudioStreamPlayer, Tween> _fades = new();
	Mood _mood = Mood.None;
	string _lastTrack = "";
	/// <summary>
	/// Seconds until a pending settings save; negative means nothing is pending.
	/// </summary>
	float _saveIn = -1;

	public static float MusicVolume
	{
		get => Settings.MusicVolume;
		set { Settings.MusicVolume = Mathf.Clamp(value, 0f, 1f); Instance?.ApplyVolumes(save: true); }
	}
	public static float EffectsVolume
	{
		get => Settings.EffectsVolume;
		set { Settings.EffectsVolume = Mathf.Clamp(value, 0f, 1f); Instance?.ApplyVolumes(save: true); }
	}

	public static void Play(string effect) => Instance?.PlayEffect(effect);
	public static void SetMood(Mood mood) => Instance?.ChangeMood(mood);
	public static int TrackCount => Instance == null ? 0 : Instance._tracks.Values.Sum(l => l.Count);

	public override void _Ready()
	{
		Instance = this;
		// Keeps music, fades and the save countdown running while the tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		// Loads before ApplyVolumes below so saved levels are used from the start.
		Settings.Load();
		EnsureBus("Music"); EnsureBus("Effects");
		_musicA = new AudioStreamPlayer { Bus = "Music" };
		_musicB = new AudioStreamPlayer { Bus = "Music" };
		_musicA.Finished += OnTrackFinished;
		_musicB.Finished += OnTrackFinished;
		AddChild(_musicA); AddChild(_musicB);
		_current = _musicA;
		for (int i = 0; i < 6; i++)
		{
			var p = new AudioStreamPlayer { Bus = "Effects" };
			AddChild(p);
			_effectPlayers.Add(p);
		}
		SynthesiseEffects();
		// headless runs leave the music folder alone
		if (DisplayServer.GetName() != "headless") FindTracks();
		ApplyVolumes();
	}

	public override void _Process(double delta)
	{
		// volume changes save once they stop, not on every change
		if (_saveIn < 0) return;
		_saveIn -= (float)delta;
		if (_saveIn < 0) Settings.Save();
	}

	static void EnsureBus(string name)
	{
		if (AudioServer.GetBusIndex(name) >= 0) return;
		AudioServer.AddBus();
		// AddBus appends, so the new bus is always the last index.
		int i = AudioServer.BusCount - 1;
		AudioServer.SetBusName(i, name);
		AudioServer.SetBusSend(i, "Master");
	}

	void ApplyVolumes(bool save = false)
	{
		SetBus("Music", Settings.MusicVolume);
		SetBus("Effects", Settings.EffectsVolume);
		// Each change restarts a 0.5 s countdown, so dragging a slider writes the file once after
		// it stops.
		if (save) _saveIn = 0.5f;
	}
	static void SetBus(string name, float v)
	{
		int i = AudioServer.GetBusIndex(name);
		if (i < 0) return;
		// sliders are linear; dB is logarithmic, hence the square
		AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(v * v, 0.0001f)));
		AudioServer.SetBusMute(i, v < 0.01f);
	}

	void FindTracks()
	{
		foreach (Mood m in Enum.GetValues<Mood>()) _tracks[m] = new List<string>();
		if (!DirAccess.DirExistsAbsolute(MusicDir)) return;
		// exported builds list audio as .import/.remap entries
		foreach (var f in DirAccess.GetFilesAt(MusicDir)
				.Select(f => f.Replace(".import", "").Replace(".remap", ""))
				.Where(f => f.EndsWith(".ogg") || f.EndsWith(".mp3") || f.EndsWith(".wav"))
				.Distinct())
		{
			string low = f.ToLowerInvariant();
			// The file name's prefix picks the mood. Any other name is a Play track.
			Mood mood = low.StartsWith("menu") ? Mood.Menu
					  : low.StartsWith("victory") ? Mood.Victory
					  : low.StartsWith("defeat") ? Mood.Defeat : Mood.Play;
			_tracks[mood].Add(MusicDir + "/" + f);
		}
	}

	void ChangeMood(Mood mood)
	{
		// Asking for the current mood again does not restart the music.
		if (mood == _mood) return;
		_mood = mood;
		string track = PickTrack(mood);
		// With no track, Victory and Defeat silence the music, while Menu and Play leave the
		// current track playing.
		if (track == null) { if (mood is Mood.Victory or Mood.Defeat) FadeOut(_current); return; }
		CrossfadeTo(track);
	}

	string PickTrack(Mood mood)
	{
		// Menu falls back to the Play tracks when it has none of its own.
		List<string> pool = _tracks.TryGetValue(mood, out var t) && t.Count > 0
			? t : (mood == Mood.Menu ? _tracks.GetValueOrDefault(Mood.Play) ?? new List<string>() : new List<string>());
		if (pool.Count == 0) return null;
		// With two or more tracks, the last one played is never picked twice in a row.
		var fresh = pool.Count > 1 ? pool.Where(p => p != _lastTrack).ToList() : pool;
		return fresh[(int)(GD.Randi() % fresh.Count)];
	}

	void CrossfadeTo(string path)
	{
		var stream = GD.Load<AudioStream>(path);
		// A load failure leaves the current music and the last track unchanged.
		if (stream == null) return;
		_lastTrack = path;
		var old = _current;
		// The two players alternate. The new one rises from -40 dB to 0 while the old one falls
		// over the same 1.5 s.
		_current = _current == _musicA ? _musicB : _musicA;
		// A player still fading out from a change just before is taken back, fade and all.
		if (_fades.Remove(_current, out var fade)) fade.Kill();
		_current.Stream = stream;
		_current.VolumeDb = -40f;
		_current.Play();
		CreateTween().TweenProperty(_current, "volume_db", 0.0f, FadeSeconds);
		FadeOut(old);
	}

	void FadeOut(AudioStreamPlayer player)
	{
		if (!player.Playing) return;
		var tween = _fades[player] = CreateTween();
		tween.TweenProperty(player, "volume_db", -40.0f, FadeSeconds);
		tween.TweenCallback(Callable.From(player.Stop));
	}

	void OnTrackFinished()
	{
		// Only Menu and Play move on to another track, so Victory and Defeat play once.
		if (_mood is Mood.Menu or Mood.Play) { var t = PickTrack(_mood); if (t != null) CrossfadeTo(t); }
	}

	void PlayEffect(string name)
	{
		if (!_effects.TryGetValue(name, out var stream)) return;
		// With all six players busy, player 0 is cut off and reused.
		var p = _effectPlayers.FirstOrDefault(p => !p.Playing) ?? _effectPlayers[0];
		p.Stream = stream;
		p.Play();
	}

	/*
		Tone set, each a sine with a soft harmonic and a decay envelope:
		a bright tick, two rising pairs, a falling low pair, a ringing
		pair, and a rising fanfare.
	*/
	void SynthesiseEffects()
	{
		_effects["click"] = Tones((1400, 0.00f, 0.03f, 0.18f));
		_effects["select"] = Tones((880, 0.00f, 0.05f, 0.16f), (1320, 0.025f, 0.05f, 0.10f));
		_effects["order"] = Tones((587, 0.00f, 0.07f, 0.22f), (880, 0.05f, 0.11f, 0.22f));
		_effects["deny"] = Tones((196, 0.00f, 0.10f, 0.25f), (175, 0.07f, 0.14f, 0.22f));
		_effects["alert"] = Tones((784, 0.00f, 0.30f, 0.20f), (1047, 0.11f, 0.45f, 0.20f));
		_effects["fanfare"] = Tones((523, 0.00f, 0.18f, 0.20f), (659, 0.12f, 0.18f, 0.20f), (784, 0.24f, 0.50f, 0.22f));
	}

	/// <summary>Sum of notes (freq Hz, onset s, duration s, amplitude).</summary>
	static AudioStreamWav Tones(params (float f, float on, float dur, float amp)[] notes)
	{
		const int rate = 44100;
		// Adds a 20 ms tail. Example: click ends at 0.05 s, which is 2205 samples.
		float end = notes.Max(n => n.on + n.dur) + 0.02f;
		var buf = new float[(int)(end * rate)];
		foreach (var (f, on, dur, amp) in notes)
		{
			int start = (int)(on * rate), len = (int)(dur * rate);
			// Notes running past the buffer end are cut off.
			for (int i = 0; i < len && start + i < buf.Length; i++)
			{
				float t = i / (float)rate;
				// 4 ms linear attack, then a decay that reaches e^-5, about 0.7%, at the note's
				// end.
				float env = Mathf.Min(1f, t / 0.004f) * Mathf.Exp(-5f * t / dur);
				float s = Mathf.Sin(Mathf.Tau * f * t) + 0.25f * Mathf.Sin(Mathf.Tau * f * 2 * t);
				buf[start + i] += s * env * amp;
			}
		}
		var data = new byte[buf.Length * 2];
		for (int i = 0; i < buf.Length; i++)
		{
			// Overlapping notes can sum past 1, so samples are clamped before scaling to 16 bits.
			short v = (short)(Mathf.Clamp(buf[i], -1f, 1f) * 32767);
			// Low byte first: 16-bit little-endian PCM.
			data[2 * i] = (byte)(v & 0xff);
			data[2 * i + 1] = (byte)((v >> 8) & 0xff);
		}
		return new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = rate, Stereo = false, Data = data };
	}
}
