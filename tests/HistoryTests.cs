/*
 * Tests for the History store. Each test seeds its own temporary folder with an index.json and one
 * 1,000-byte picture per entry, then checks load order, matching, deletion, and the clear, restore
 * and discard cycle. Several tests open a second History over the same folder to show that the
 * first one wrote its changes to disk. The constructor makes the folder and Dispose removes it
 * with everything in it.
 */
using System.Text.Json;
using WelsaNo.Core;

namespace WelsaNo.Tests;

/// <summary>The capture store, each test on a history folder of its own.</summary>
public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// A fresh GUID for each instance, and xUnit makes one instance per test, so each test's folder
    /// is its own.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welsano-history-" + Guid.NewGuid().ToString("N"));

    public HistoryTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Writes the index and a small picture file for each entry, as a capture side would.</summary>
    private History Seed(params (string Id, string Title, string Mode, int Minute)[] entries)
    {
        // The hour is fixed and only Minute varies, so Minute alone sets the entries' order in
        // time.
        var list = entries.Select(e => new HistoryEntry
        {
            Id = e.Id, Title = e.Title, Mode = e.Mode, Time = new DateTime(2026, 5, 1, 12, e.Minute, 0),
        }).ToList();
        // The index keeps the seeding order, not time order, so any newest-first order must come
        // from loading.
        File.WriteAllText(Path.Combine(_folder, "index.json"), JsonSerializer.Serialize(list));
        foreach (var entry in list)
            File.WriteAllBytes(Path.Combine(_folder, entry.FileName), new byte[1000]);
        return new History(_folder);
    }

    [Fact]
    public void LoadsTheIndexNewestFirstWithEachPictureBesideIt()
    {
        var history = Seed(("a", "Notepad", "Region", 1), ("c", "Paint", "Window", 3), ("b", "Mail", "Full", 2));

        Assert.Equal(3, history.Count);
        // Seeded minutes 1, 3, 2 give c at 3, b at 2 and a at 1, so Newest sorts by Time
        // descending rather than by index order.
        Assert.Equal(["c", "b", "a"], history.Newest.Select(e => e.Id));
        // The picture path is the folder plus the entry's FileName, here the id with a .png
        // extension.
        Assert.Equal(Path.Combine(_folder, "c.png"), history.PathOf(history.Newest.First()));
    }

    [Fact]
    public void AMissingOrBrokenIndexIsAnEmptyHistory()
    {
        // There is no index file yet, and the count is zero rather than an exception.
        Assert.Equal(0, new History(_folder).Count);
        File.WriteAllText(Path.Combine(_folder, "index.json"), "{ not json");
        Assert.Equal(0, new History(_folder).Count);
    }

    [Fact]
    public void MatchesTitleOrModeIgnoringCase()
    {
        var entry = new HistoryEntry { Title = "Quarterly Report", Mode = "Region" };

        // An empty query matches every entry.
        Assert.True(History.Matches(entry, ""));
        Assert.True(History.Matches(entry, "report"));
        Assert.True(History.Matches(entry, "REGION"));
        Assert.False(History.Matches(entry, "window"));
    }

    [Fact]
    public void DeleteDropsTheEntryAndItsFileForGood()
    {
        var history = Seed(("a", "", "", 1), ("b", "", "", 2));

        history.Delete([history.Newest.First(e => e.Id == "a")]);

        Assert.Equal(["b"], history.Newest.Select(e => e.Id));
        Assert.False(File.Exists(Path.Combine(_folder, "a.png")));
        // A second History over the same folder shows the deletion reached index.json too.
        Assert.Equal(["b"], new History(_folder).Newest.Select(e => e.Id));
    }

    [Fact]
    public void ClearThenRestoreGivesBackTheSameEntriesAndFiles()
    {
        var history = Seed(("a", "", "", 1), ("b", "", "", 2));

        var trash = history.Clear();

        Assert.NotNull(trash);
        Assert.Equal(2, trash.Count);
        Assert.Equal(0, history.Count);
        // A fresh load also sees nothing, so Clear rewrote the index at once.
        Assert.Equal(0, new History(_folder).Count);
        Assert.False(File.Exists(Path.Combine(_folder, "a.png")));

        history.Restore(trash);

        Assert.Equal(["b", "a"], history.Newest.Select(e => e.Id));
        Assert.Equal(["b", "a"], new History(_folder).Newest.Select(e => e.Id));
        Assert.True(File.Exists(Path.Combine(_folder, "a.png")));
        Assert.True(File.Exists(Path.Combine(_folder, "b.png")));
        // No subfolder is left behind after Restore, whatever Clear set the files aside in.
        Assert.Empty(Directory.GetDirectories(_folder));
    }

    [Fact]
    public void ClearKeepsTheBytesUntilDiscardRemovesTheFiles()
    {
        var history = Seed(("a", "", "", 1), ("b", "", "", 2));
        var before = history.TotalBytes;

        var trash = history.Clear()!;
        var cleared = history.TotalBytes;
        history.Discard(trash);

        // The index shrinks to an empty list; the 2,000 bytes of pictures stay until Discard.
        Assert.True(cleared > 2000 && cleared < before);
        // Exactly 2,000 bytes go, the two seeded pictures, which Clear still counted and Discard
        // removes.
        Assert.Equal(cleared - 2000, history.TotalBytes);
        Assert.Empty(Directory.GetDirectories(_folder));
    }

    [Fact]
    public void ClearingAnEmptyHistoryGivesNoTrash()
    {
        // Null, not an empty trash, is what Clear gives when there is nothing to clear.
        Assert.Null(new History(_folder).Clear());
    }
}
