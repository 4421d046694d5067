using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelsaNo.Core;

/// <summary>
/// The user's settings, read from settings.json beside the history folder. There is no settings
/// window: that file is how they are set, and any it leaves out keep their defaults.
/// </summary>
public sealed class Settings
{
    /// <summary>Shows each capture's window title under its thumbnail.</summary>
    public bool ShowWindowTitles { get; set; } = true;

    /// <summary>"jpg" saves JPEG; anything else saves PNG.</summary>
    public string Format { get; set; } = "png";

    public int JpgQuality { get; set; } = 90;

    /// <summary>The save name, with the tokens {yyyy} {MM} {dd} {HH} {mm} {ss} and {n}.</summary>
    public string FileNamePattern { get; set; } = "{yyyy}-{MM}-{dd}_{HH}-{mm}-{ss}";

    /// <summary>The folder the user chose to save into; empty for the default.</summary>
    public string SaveFolder { get; set; } = "";

    /// <summary>How many captures the history keeps.</summary>
    public int HistoryLimit { get; set; } = 100;

    public bool KeepHistory { get; set; } = true;

    /// <summary>Trace-free mode: nothing is kept in the history.</summary>
    public bool TraceFree { get; set; }

    /// <summary>Seconds after which a copy of ours is cleared from the clipboard; 0 for never.</summary>
    public int ClipboardClearSeconds { get; set; }

    /// <summary>The chosen save folder, or a folder named after the app in the user's Pictures.</summary>
    [JsonIgnore]
    public string EffectiveSaveFolder => SaveFolder.Length > 0
        ? SaveFolder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Lang.AppName);

    /// <summary>True while captures are being kept: history on and trace-free mode off.</summary>
    [JsonIgnore]
    public bool HistoryActive => KeepHistory && !TraceFree;

    /// <summary>Reads settings.json; a missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(History.Folder)!, "settings.json");
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }
}
