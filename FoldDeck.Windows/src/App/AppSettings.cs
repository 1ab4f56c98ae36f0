/*
 * Loads, normalises and saves the desktop preferences as indented camelCase JSON in a per-user
 * folder, and copies the stream-related values onto HostStreamingOptions. Load falls back to
 * defaults for a missing or unreadable file, remembers the path and clamps every value before
 * returning.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FoldDeck.Core.Host;

namespace FoldDeck.Windows.App;

/// <summary>Persisted desktop app preferences.</summary>
public sealed class AppSettings
{
	public int Port { get; set; } = 47831;
	public int MaxFps { get; set; } = 60;
	public int MaxBitrateKbps { get; set; } = 30000;
	public string PreferredCodec { get; set; } = "auto";   // auto | hevc | avc

	/// <summary>Whether touch input from the phone is forwarded.</summary>
	public bool AllowTouchInput { get; set; } = true;

	public bool StartWithWindows { get; set; }
	public bool StartMinimized { get; set; } = true;

	/// <summary>Product page, opened from the tray menu.</summary>
	public const string ProductUrl = "https://dalmedor.com/folddeck";

	/// <summary>Support section on the product page.</summary>
	public const string SupportUrl = "https://dalmedor.com/folddeck#support";

	/// <summary>
	/// Set only by Load and left out of the JSON; Save does nothing while it is null.
	/// </summary>
	[JsonIgnore] public string? Path { get; private set; }

	public static string DefaultFolder() =>
		System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoldDeck");

	public static AppSettings Load(string folder)
	{
		Directory.CreateDirectory(folder);
		var path = System.IO.Path.Combine(folder, "settings.json");
		AppSettings s;
		try
		{
			// A file that deserializes to null also yields the defaults.
			s = File.Exists(path)
				? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings()
				: new AppSettings();
		}
		catch (Exception)
		{
			s = new AppSettings();
		}
		s.Path = path;
		s.Normalise();
		return s;
	}

	public void Save()
	{
		if (Path == null) return;
		Normalise();
		// Writing a temp file and moving it over the old one keeps the previous settings if the
		// write fails part way.
		var tmp = Path + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
		File.Move(tmp, Path, overwrite: true);
	}

	public void Normalise()
	{
		// Out-of-range values are replaced: port 0 becomes 47831, MaxFps 200 becomes 120, bitrate
		// 500 becomes 2000, and an unknown codec becomes "auto".
		Port = Port is > 0 and < 65536 ? Port : 47831;
		MaxFps = Math.Clamp(MaxFps, 15, 120);
		MaxBitrateKbps = Math.Clamp(MaxBitrateKbps, 2000, 80000);
		PreferredCodec = PreferredCodec is "hevc" or "avc" ? PreferredCodec : "auto";
	}

	/// <summary>The stream-shaping part of the settings.</summary>
	public void ApplyTo(HostStreamingOptions options)
	{
		options.MaxFps = MaxFps;
		options.MaxBitrateKbps = MaxBitrateKbps;
		// "auto" maps to null, leaving no codec preference in the options.
		options.PreferredCodec = PreferredCodec == "auto" ? null : PreferredCodec;
		options.AllowTouchInput = AllowTouchInput;
	}

	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
	};
}
