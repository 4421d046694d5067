using WelsaNo.Core;

namespace WelsaNo.Tests;

/// <summary>
/// Settings.Load reads settings.json beside History.Folder, which on Linux lies under
/// XDG_DATA_HOME; these tests point it at a folder of their own. No other test reads that folder.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "welsano-data-" + Guid.NewGuid().ToString("N"));
    private readonly string? _saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SettingsTests()
    {
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Directory.CreateDirectory(_dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.CreateDirectory(Path.GetDirectoryName(History.Folder)!);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _saved);
        Directory.Delete(_dataHome, recursive: true);
    }

    private static string SettingsFile => Path.Combine(Path.GetDirectoryName(History.Folder)!, "settings.json");

    [Fact]
    public void LoadReadsTheUsersFileAndKeepsDefaultsForWhatItLeavesOut()
    {
        File.WriteAllText(SettingsFile, """{ "Format": "jpg", "TraceFree": true, "ClipboardClearSeconds": 30 }""");

        var settings = Settings.Load();

        Assert.StartsWith(_dataHome, History.Folder);
        Assert.Equal("jpg", settings.Format);
        Assert.Equal(30, settings.ClipboardClearSeconds);
        Assert.False(settings.HistoryActive);
        Assert.Equal(new Settings().FileNamePattern, settings.FileNamePattern);
    }

    [Fact]
    public void AMissingOrBrokenFileGivesTheDefaults()
    {
        Assert.True(Settings.Load().HistoryActive);
        File.WriteAllText(SettingsFile, "{ \"Format\": ");
        Assert.Equal("png", Settings.Load().Format);
        Assert.Equal(0, Settings.Load().ClipboardClearSeconds);
    }
}
