/*
 * Shows the capture history as a grid of clickable cells, one for each entry from History.Newest
 * that matches the search text, and lets the user open, copy, save, reveal or delete a capture.
 * Rebuild throws away and recreates every cell whenever the search or the history changes. It then
 * queues LoadVisibleThumbnails so that images decode only for cells that layout has placed near
 * the view. Clearing takes two steps: Clear hands back a trash object held in _trash until the
 * undo timer, a new clear, a hide or Discard passes it to History.Discard, while Undo hands it to
 * Restore instead. Closing the window normally only hides it; it truly closes once Discard has run
 * or the application is shutting down.
 */
namespace WelsaNo.UI;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelsaNo.Core;
using WelsaNo.UI.Editing;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

/// <summary>The capture history — an image browser over the newest captures.</summary>
/// <remarks>
/// Thumbnails decode at 236 px and load lazily as cells come into view.
/// </remarks>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Fixed cell size in device-independent units: the thumbnail frame is CellHeight tall, and the
    /// cell content, caption lines included, is CellWidth wide.
    /// </summary>
    private const int CellHeight = 118;
    private const int CellWidth = 196;
    /// <summary>
    /// Selection colours: Mint is the border and MintFill the background of the one selected cell.
    /// </summary>
    private static readonly SolidColorBrush Mint = new(Color.FromRgb(0x17, 0xA8, 0x6F));
    private static readonly SolidColorBrush MintFill = new(Color.FromRgb(0xD4, 0xF1, 0xE4));
    private static readonly SolidColorBrush Line = new(Color.FromRgb(0xE2, 0xE2, 0xE2));

    private readonly History _history;
    private readonly Settings _settings;
    /// <summary>
    /// How long the Undo button stays up after a clear; its tick ends the undo chance through
    /// ForgetTheClear.
    /// </summary>
    private readonly DispatcherTimer _undoTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Keeps a flashed notice in HintStatus; Flash resets the Interval for each notice, so three
    /// seconds is only the starting value.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Delays a single-click open by the system double-click time, so a second click within that
    /// span can cancel it and copy instead. The entry to open travels in the timer's Tag.
    /// </summary>
    private readonly DispatcherTimer _openTimer = new() { Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime) };
    /// <summary>
    /// Runs parallel to Cells.Items, so thumbnail loading and selection reach each entry, border
    /// and image without walking the visual tree.
    /// </summary>
    private readonly List<Cell> _cells = [];
    /// <summary>
    /// Non-null only between a clear that removed something and the end of its undo window.
    /// </summary>
    private HistoryTrash? _trash;
    /// <summary>
    /// Target of Delete, Enter and the menu's Delete; reset on every Rebuild because the old cells
    /// are gone.
    /// </summary>
    private Cell? _selected;
    /// <summary>
    /// Set only by Discard, so that OnClosing lets the close go through instead of hiding the
    /// window.
    /// </summary>
    private bool _discarded;

    /// <summary>
    /// Raised with the entry to edit; the window hides itself right after raising it.
    /// </summary>
    public event Action<HistoryEntry>? OpenRequested;
    /// <summary>
    /// Raised after a delete, clear or restore changes the history, before the grid is rebuilt.
    /// </summary>
    public event Action? Changed;

    public HistoryWindow(History history, Settings settings)
    {
        this._history = history;
        this._settings = settings;
        this.InitializeComponent();
        this.Icon = App.WindowIcon;
        this.Title = string.Format(Strings.History_Title, Lang.AppName);
        // Every keystroke rebuilds the grid from scratch; the hint shows only while the box is
        // empty.
        this.SearchBox.TextChanged += (_, _) => { this.SearchHint.Visibility = this.SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; this.Rebuild(); };
        this.OpenFolder.Click += (_, _) => this.OpenHistoryFolder();
        this.ClearAll.Click += (_, _) => this.ClearEverything();
        this.UndoClear.Click += (_, _) => this.UndoTheClear();
        this.Scroller.ScrollChanged += (_, _) => this.LoadVisibleThumbnails();
        this._undoTimer.Tick += (_, _) => this.ForgetTheClear();
        this._flashTimer.Tick += (_, _) => { this._flashTimer.Stop(); this.UpdateStatus(); };
        // The click handler sets Tag before each Start, so the cast reads the entry from the last
        // single click.
        this._openTimer.Tick += (_, _) => { this._openTimer.Stop(); this.OpenInEditor((HistoryEntry)this._openTimer.Tag); };
    }

    /// <summary>
    /// Rebuilds before showing, so the grid reflects anything that changed while the window was
    /// hidden. Focus goes to the search box so that typing filters at once.
    /// </summary>
    public void ShowHistory()
    {
        this.Rebuild();
        this.Show();
        if (this.WindowState == WindowState.Minimized)
        {
            this.WindowState = WindowState.Normal;
        }
        this.Activate();
        _ = this.SearchBox.Focus();
    }

    /// <summary>Rebuild when a capture lands while the window is open.</summary>
    public void Refresh()
    {
        // While the window is hidden there is nothing to update; ShowHistory rebuilds on the next
        // show.
        if (this.IsVisible)
        {
            this.Rebuild();
        }
    }

    private void Rebuild()
    {
        // All three are cleared together so that _cells, Items and _selected stay consistent with
        // each other.
        this._cells.Clear();
        this.Cells.Items.Clear();
        this._selected = null;
        // Surrounding whitespace is dropped, so a query of " foo " filters exactly as "foo" does.
        var query = this.SearchBox.Text.Trim();
        var shown = this._history.Newest.Where(e => History.Matches(e, query)).ToList();
        foreach (var entry in shown)
        {
            this.Cells.Items.Add(this.BuildCell(entry).Root);
        }
        // The note's wording depends on the history: an empty history gets the empty text,
        // otherwise the no-match text. The note shows only when no cell was built.
        this.EmptyNote.Text = this._history.Count == 0 ? Strings.History_Empty : Strings.History_NoMatch;
        this.EmptyNote.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        this.UpdateStatus();
        // Runs at background priority, after layout has placed the new cells, because the
        // visibility test reads their positions and heights.
        _ = this.Dispatcher.InvokeAsync(this.LoadVisibleThumbnails, DispatcherPriority.Background);
    }

    private Cell BuildCell(HistoryEntry entry)
    {
        // Source stays empty until LoadVisibleThumbnails decodes it, so building a cell does not
        // read the picture file.
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            Height = CellHeight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var imageFrame = new Border
        {
            // A light grey ground, not white — a transparent capture must still read as a picture.
            Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEE, 0xF0)),
            Height = CellHeight,
            CornerRadius = new CornerRadius(3),
            Child = image,
            ClipToBounds = true,
        };
        var caption = new StackPanel { Margin = new Thickness(2, 5, 2, 0) };
        // The first caption line shows month-day and time; an edited capture adds a marker and a
        // semibold weight.
        caption.Children.Add(new TextBlock
        {
            Text = entry.Time.ToString("MM-dd HH:mm:ss") + (entry.Edited ? "  · " + Strings.Common_Edited : ""),
            Foreground = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)),
            FontWeight = entry.Edited ? FontWeights.SemiBold : FontWeights.Normal,
        });
        // The title line appears only when the setting is on and the entry has a title; it is cut
        // with an ellipsis at the cell width.
        if (this._settings.ShowWindowTitles && entry.Title.Length > 0)
        {
            caption.Children.Add(new TextBlock
            {
                Text = entry.Title,
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = CellWidth,
            });
        }
        caption.Children.Add(new TextBlock
        {
            Text = $"{entry.Width} × {entry.Height}",
            Foreground = new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0x90)),
        });
        var content = new StackPanel { Width = CellWidth };
        content.Children.Add(imageFrame);
        content.Children.Add(caption);
        // The transparent two-unit border reserves the space that the Mint selection border later
        // fills, so selecting a cell does not shift its layout.
        var root = new Border
        {
            Margin = new Thickness(6),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(5),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(2),
            Background = System.Windows.Media.Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content,
        };
        var cell = new Cell { Entry = entry, Root = root, Thumb = image };
        // Single-click is the quick look-back path: open in the editor.
        root.MouseLeftButtonDown += (_, e) =>
        {
            this.Select(cell);
            // The editor opens only once the double-click time has passed without a second press,
            // so a double-click copies while the window is still shown.
            this._openTimer.Stop();
            // The second press of a double-click arrives here with ClickCount 2, after the Stop
            // above has cancelled the open queued by the first press, so only the copy happens.
            if (e.ClickCount >= 2)
            {
                this.CopyToClipboard(cell.Entry);
            }
            else
            {
                this._openTimer.Tag = cell.Entry;
                this._openTimer.Start();
            }
        };
        // Right-click selects the cell first, so the menu's Delete acts on this cell.
        root.MouseRightButtonDown += (_, e) => { this.Select(cell); e.Handled = true; };
        root.ContextMenu = this.BuildMenu(cell);
        this._cells.Add(cell);
        return cell;
    }

    /// <summary>
    /// Each item closes over the cell it was built for. Delete instead acts on _selected, which the
    /// right-click has just pointed at this cell.
    /// </summary>
    private ContextMenu BuildMenu(Cell cell)
    {
        var menu = new ContextMenu();
        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add(Strings.History_OpenInEditor, () => this.OpenInEditor(cell.Entry));
        Add(Strings.History_Copy, () => this.CopyToClipboard(cell.Entry));
        Add(Strings.History_Save, () => this.SaveToFolder(cell.Entry));
        Add(Strings.History_SaveAs, () => this.SaveAs(cell.Entry));
        menu.Items.Add(new Separator());
        Add(Strings.History_ShowInFolder, () => this.RevealInExplorer(cell.Entry));
        menu.Items.Add(new Separator());
        Add(Strings.History_Delete, this.DeleteSelected);
        return menu;
    }

    /// <summary>
    /// Only one cell is highlighted at a time: the previous one goes back to the plain look before
    /// the new one takes the selection colours.
    /// </summary>
    private void Select(Cell cell)
    {
        if (this._selected is not null)
        {
            this._selected.Root.BorderBrush = System.Windows.Media.Brushes.Transparent;
            this._selected.Root.Background = System.Windows.Media.Brushes.White;
        }
        this._selected = cell;
        cell.Root.BorderBrush = Mint;
        cell.Root.Background = MintFill;
        _ = Keyboard.Focus(this); // so Delete / Enter work without a click back into the grid
    }

    /// <summary>Decodes thumbnails only for cells in view (plus a margin above and below).</summary>
    private void LoadVisibleThumbnails()
    {
        // Example: at offset 1000 with a 600-unit viewport, cells reaching into 800 to 2000 are
        // loaded. The larger margin below readies the cells that are about to scroll in.
        var viewTop = this.Scroller.VerticalOffset - 200;
        var viewBottom = this.Scroller.VerticalOffset + this.Scroller.ViewportHeight + 400;
        foreach (var cell in this._cells)
        {
            // Cells already loaded, or not visible, are skipped; a cell not yet visible is tried
            // again on the next scroll.
            if (cell.Loaded || !cell.Root.IsVisible)
            {
                continue;
            }
            var top = cell.Root.TranslatePoint(new Point(0, 0), this.Cells).Y;
            if (top > viewBottom || (top + cell.Root.ActualHeight) < viewTop)
            {
                continue;
            }
            // Loaded is set before the decode, so a cell is decoded at most once, even when its
            // thumbnail comes back empty.
            cell.Loaded = true;
            cell.Thumb.Source = History.LoadThumbnail(this._history.PathOf(cell.Entry), 236);
        }
    }

    /// <summary>
    /// Hands the entry to the OpenRequested subscribers, then hides the history window.
    /// </summary>
    private void OpenInEditor(HistoryEntry entry)
    {
        this.OpenRequested?.Invoke(entry);
        this.Hide();
    }

    /// <summary>
    /// Loads the full picture from its history path; a null result is reported instead of copied.
    /// The clipboard write is noted to App only when the copy succeeded.
    /// </summary>
    private void CopyToClipboard(HistoryEntry entry)
    {
        var source = History.LoadFull(this._history.PathOf(entry));
        if (source is null)
        {
            this.Flash(Strings.Common_PictureMissing);
            return;
        }
        var ok = Exporter.CopyToClipboard(source);
        if (ok)
        {
            App.NoteClipboardWrite();
        }
        this.Flash(ok ? Strings.Common_Copied : Strings.Common_CopyFailed);
    }

    /// <summary>
    /// Saves under the name the settings build for the entry's capture time, at the configured JPEG
    /// quality. Any exception becomes a single folder-failure notice.
    /// </summary>
    private void SaveToFolder(HistoryEntry entry)
    {
        var source = History.LoadFull(this._history.PathOf(entry));
        if (source is null)
        {
            this.Flash(Strings.Common_PictureMissing);
            return;
        }
        try
        {
            var path = Exporter.BuildSavePath(this._settings, entry.Time, "");
            Exporter.SaveToFile(source, path, this._settings.JpgQuality);
            this.Flash(string.Format(Strings.History_Saved, path));
        }
        catch (Exception)
        {
            this.Flash(Strings.Common_SaveFailedFolder);
        }
    }

    private void SaveAs(HistoryEntry entry)
    {
        var source = History.LoadFull(this._history.PathOf(entry));
        if (source is null)
        {
            this.Flash(Strings.Common_PictureMissing);
            return;
        }
        // The suggested name and folder follow the same rules as the quick save, so the dialog
        // opens pre-filled.
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Strings.Common_ImageFilter,
            FileName = Path.GetFileName(Exporter.BuildSavePath(this._settings, entry.Time, "")),
            InitialDirectory = this._settings.EffectiveSaveFolder,
        };
        // A cancelled dialog returns false or null, and then nothing is saved or flashed.
        if (picker.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            Exporter.SaveToFile(source, picker.FileName, this._settings.JpgQuality);
            this.Flash(string.Format(Strings.History_Saved, picker.FileName));
        }
        catch (Exception)
        {
            this.Flash(Strings.Common_SaveFailedPickAnother);
        }
    }

    private void RevealInExplorer(HistoryEntry entry)
    {
        try
        {
            var path = this._history.PathOf(entry);
            // A missing file gets a notice; otherwise Explorer's /select switch opens the folder
            // with the file highlighted.
            if (!File.Exists(path))
            {
                this.Flash(Strings.Common_PictureMissing);
                return;
            }
            _ = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Best-effort: a failure to open Explorer is not reported.
        }
    }

    private void OpenHistoryFolder()
    {
        try
        {
            // The folder is created first, so Explorer has something to open even before any
            // capture is stored.
            _ = Directory.CreateDirectory(History.Folder);
            _ = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{History.Folder}\"") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Best-effort: a failure to open Explorer is not reported.
        }
    }

    /// <summary>
    /// Deletes just the selected entry, notifies listeners and rebuilds, which also clears the
    /// selection; with nothing selected it does nothing.
    /// </summary>
    private void DeleteSelected()
    {
        if (this._selected is null)
        {
            return;
        }
        this._history.Delete([this._selected.Entry]);
        this.Changed?.Invoke();
        this.Rebuild();
        this.Flash(Strings.History_DeletedOne);
    }

    private void ClearEverything()
    {
        // Any clear still in its undo window is finalised first, so at most one batch is held back
        // for undo at a time.
        this.ForgetTheClear();
        this._trash = this._history.Clear();
        this.Changed?.Invoke();
        this.Rebuild();
        // A null trash leaves nothing to undo, so no Undo button or notice appears.
        if (this._trash is null)
        {
            return;
        }
        // The pictures leave now, but the files only go once the undo window closes — any earlier and
        // the only copy on disk would be gone while the Undo button was still on offer.
        this.UndoClear.Visibility = Visibility.Visible;
        this._undoTimer.Start();
        // The notice lasts five seconds, matching the undo timer, and uses the singular or the
        // counted wording.
        this.Flash(this._trash.Count == 1 ? Strings.History_ClearedOne : string.Format(Strings.History_ClearedMany, this._trash.Count), 5);
    }

    private void UndoTheClear()
    {
        if (this._trash is null)
        {
            return;
        }
        // Restore puts the held entries back; dropping _trash afterwards keeps a later
        // ForgetTheClear from discarding them.
        this._history.Restore(this._trash);
        this._trash = null;
        this._undoTimer.Stop();
        this.UndoClear.Visibility = Visibility.Collapsed;
        this.Changed?.Invoke();
        this.Rebuild();
        this.Flash(Strings.History_Restored);
    }

    /// <summary>The undo window has closed — the cleared pictures really go now, files and all.</summary>
    private void ForgetTheClear()
    {
        // Called by the timer tick, a new clear, a hidden window and Discard. The button and timer
        // reset even when nothing is held, so repeat calls do nothing more.
        this._undoTimer.Stop();
        this.UndoClear.Visibility = Visibility.Collapsed;
        if (this._trash is null)
        {
            return;
        }
        this._history.Discard(this._trash);
        this._trash = null;
        this.UpdateStatus();
    }

    /// <summary>
    /// A new flash replaces the text and restarts the count; when the timer fires, UpdateStatus
    /// puts the default hint back.
    /// </summary>
    private void Flash(string message, double seconds = 3)
    {
        this.HintStatus.Text = message;
        this._flashTimer.Stop();
        this._flashTimer.Interval = TimeSpan.FromSeconds(seconds);
        this._flashTimer.Start();
    }

    private void UpdateStatus()
    {
        var mbUsed = this._history.TotalBytes / (1024 * 1024);
        this.CountStatus.Text = string.Format(Strings.History_Status, Lang.Captures(this._history.Count), mbUsed, this._settings.HistoryLimit);
        // The default hint is written only while no flash is running, so a status refresh never
        // cuts a notice short.
        if (!this._flashTimer.IsEnabled)
        {
            this.HintStatus.Text = this._settings.HistoryActive ? Strings.History_Hint : Strings.History_HintTraceFree;
        }
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Delete and Enter act on the selection. Escape first empties a non-empty search box that
        // has focus, and otherwise closes the window, which OnClosing turns into a hide.
        if (e.Key == Key.Delete && this._selected is not null)
        {
            this.DeleteSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (this.SearchBox.Text.Length > 0 && this.SearchBox.IsKeyboardFocusWithin)
            {
                this.SearchBox.Text = "";
            }
            else
            {
                this.Close();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && this._selected is not null)
        {
            this.OpenInEditor(this._selected.Entry);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The path to a real close: it discards any pending clear, files included, then lets OnClosing
    /// close the window for good.
    /// </summary>
    public void Discard()
    {
        this.ForgetTheClear();
        this._discarded = true;
        this.Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // User closes become hides, so the window can be shown again; a pending clear is finalised
        // because its Undo button disappears with the window.
        if (!this._discarded && !Application.Current.Dispatcher.HasShutdownStarted)
        {
            e.Cancel = true;
            this.ForgetTheClear();
            this.Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Loaded records that the thumbnail has been requested, so later scroll events skip the cell.
    /// </summary>
    private sealed class Cell
    {
        public required HistoryEntry Entry { get; init; }
        public required Border Root { get; init; }
        public required Image Thumb { get; init; }
        public bool Loaded { get; set; }
    }
}
