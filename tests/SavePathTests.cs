/*
 * Tests for Exporter.BuildSavePath against a temporary save folder named per instance. They cover
 * the tokens filled from the fixed Taken time, the extension chosen by Format, invalid characters
 * and the suffix, and the two ways a name clash is settled: {n} numbering and a _2, _3 tail.
 * Dispose deletes the folder, which each test either makes itself or expects BuildSavePath to
 * create.
 */
using WelsaNo.Core;
using WelsaNo.UI.Editing;

namespace WelsaNo.Tests;

/// <summary>Exporter.BuildSavePath, the name that the history window saves a capture under.</summary>
public sealed class SavePathTests : IDisposable
{
    private static readonly DateTime Taken = new(2026, 3, 4, 5, 6, 7);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welsano-save-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Only SaveFolder, the pattern and Format differ from the defaults, so each test varies one
    /// thing.
    /// </summary>
    private Settings With(string pattern, string format = "png")
        => new() { SaveFolder = _folder, FileNamePattern = pattern, Format = format };

    [Fact]
    public void TheDefaultPatternNamesTheCaptureTimeInTheSaveFolder()
    {
        // The folder does not exist yet, and the assertion below shows BuildSavePath creates it.
        var path = Exporter.BuildSavePath(new Settings { SaveFolder = _folder }, Taken, "");

        Assert.Equal(Path.Combine(_folder, "2026-03-04_05-06-07.png"), path);
        Assert.True(Directory.Exists(_folder));
    }

    [Fact]
    public void JpgFormatTakesTheJpegExtensionInAnyCase()
    {
        // Format is compared without case: "JPG" gives .jpg, while any other value, here "bmp",
        // falls back to .png.
        Assert.Equal(Path.Combine(_folder, "0304.jpg"), Exporter.BuildSavePath(With("{MM}{dd}", "JPG"), Taken));
        Assert.Equal(Path.Combine(_folder, "0304.png"), Exporter.BuildSavePath(With("{MM}{dd}", "bmp"), Taken));
    }

    [Fact]
    public void InvalidCharactersBecomeUnderscoresAndTheSuffixIsAddedOnce()
    {
        // The slash in "a/b" becomes an underscore before "_edited" is added. A pattern already
        // ending in the suffix keeps just one copy.
        Assert.Equal(Path.Combine(_folder, "a_b_edited.png"), Exporter.BuildSavePath(With("a/b"), Taken, "_edited"));
        Assert.Equal(Path.Combine(_folder, "shot_edited.png"), Exporter.BuildSavePath(With("shot_edited"), Taken, "_edited"));
    }

    [Fact]
    public void NumberTakesTheFirstFreeNumber()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "shot-1.png"), "");
        File.WriteAllText(Path.Combine(_folder, "shot-3.png"), "");

        // With 1 and 3 taken, {n} fills the gap at 2 rather than counting past the highest.
        Assert.Equal(Path.Combine(_folder, "shot-2.png"), Exporter.BuildSavePath(With("shot-{n}"), Taken));
    }

    [Fact]
    public void AClashWithoutNumberAddsTwoThenThree()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "shot.png"), "");
        // A clash starts the tail at _2, never _1, and the next clash moves it to _3.
        Assert.Equal(Path.Combine(_folder, "shot_2.png"), Exporter.BuildSavePath(With("shot"), Taken));

        File.WriteAllText(Path.Combine(_folder, "shot_2.png"), "");
        Assert.Equal(Path.Combine(_folder, "shot_3.png"), Exporter.BuildSavePath(With("shot"), Taken));
    }
}
