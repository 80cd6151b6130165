/*
 * Stores per-user settings as indented JSON under the local application data folder. AppPaths
 * creates each folder every time it is accessed, so callers get an existing directory, but the
 * settings file itself only appears after Save. Load falls back to defaults on any read or parse
 * failure and always runs Normalize. As a result, a loaded instance has even sizes of at least 16,
 * an FPS in 1..120, finite gains in 0..2 and a non-blank output folder.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaRix;

/// <summary>Dossiers de travail de l'application (données locales utilisateur).</summary>
public static class AppPaths
{
    public static string Root => Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaldaRix"));

    public static string Tools => Ensure(Path.Combine(Root, "tools"));
    public static string Sessions => Ensure(Path.Combine(Root, "sessions"));
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    private static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }
}

/// <summary>Réglages persistants (JSON). La zone choisie est mémorisée d'une fois sur l'autre.</summary>
public sealed class AppSettings
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Fps { get; set; } = 30;
    public bool Countdown { get; set; } = true;
    public string OutputFolder { get; set; } = DefaultOutputFolder();
    public Quality Quality { get; set; } = Quality.Normale;
    public AudioMode Audio { get; set; } = AudioMode.Mixte;
    public string? SystemDeviceId { get; set; }
    public string? MicDeviceId { get; set; }
    public float SystemGain { get; set; } = 1f;
    public float MicGain { get; set; } = 1f;

    /// <summary>
    /// Clearing the low bit rounds odd sizes down to even, so 1281 becomes 1280. The property is
    /// ignored by JSON because X, Y, Width and Height already carry the same data.
    /// </summary>
    [JsonIgnore] public Rectangle Region => new(X, Y, Width & ~1, Height & ~1);

    public void Normalize()
    {
        // The minimum is applied before the mask, so 15 becomes 16, 17 becomes 16 and 1280 stays
        // 1280.
        Width = Math.Max(16, Width) & ~1;
        Height = Math.Max(16, Height) & ~1;
        Fps = Math.Clamp(Fps, 1, 120);
        // NaN or infinity would pass through Clamp unchanged, so those values reset the gain to 1
        // instead.
        SystemGain = float.IsFinite(SystemGain) ? Math.Clamp(SystemGain, 0f, 2f) : 1f;
        MicGain = float.IsFinite(MicGain) ? Math.Clamp(MicGain, 0f, 2f) : 1f;
        if (string.IsNullOrWhiteSpace(OutputFolder)) OutputFolder = DefaultOutputFolder();
    }

    /// <summary>
    /// The string enum converter writes Quality and AudioMode by name, for example "Mixte", and
    /// reads names back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static AppSettings Load()
    {
        AppSettings s;
        // A missing file, unreadable JSON or a literal null all end in a fresh default instance
        // before normalization.
        try { s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new(); }
        catch { s = new(); }
        s.Normalize();
        return s;
    }

    public void Save() => File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Json));

    static string DefaultOutputFolder()
    {
        var v = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // Documents is used when the Videos folder resolves to an empty path.
        return string.IsNullOrEmpty(v) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : v;
    }
}

public enum Quality { Basse, Normale, Haute }

/// <summary>Sources audio enregistrées : son système, micro ou les deux mixés.</summary>
public enum AudioMode { Systeme, Micro, Mixte }
