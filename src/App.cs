namespace WelsaNo;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelsaNo.Core;
using WelsaNo.UI;
using WelsaNo.UI.Editing;
using Forms = System.Windows.Forms;

/// <summary>
/// The program's start: a tray icon and the history window, with the clipboard cleared of our own
/// copies after the set time.
/// </summary>
public sealed class App : Application
{
    private readonly DispatcherTimer _clipboardTimer = new();
    private Settings _settings = new();
    private HistoryWindow? _historyWindow;
    private Forms.NotifyIcon? _trayIcon;

    /// <summary>The icon that IconArt draws, every size in one frame's decoder, for window title bars.</summary>
    public static ImageSource WindowIcon { get; } = BitmapFrame.Create(
        new MemoryStream(IconArt.BuildIco(IconArt.IcoSizes)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    [STAThread]
    public static void Main() => new App().Run();

    /// <summary>
    /// Notes a copy of ours on the clipboard: once the set seconds pass with no newer copy, it is
    /// cleared, if it is still ours.
    /// </summary>
    public static void NoteClipboardWrite()
    {
        if (Current is not App app || app._settings.ClipboardClearSeconds <= 0)
        {
            return;
        }
        app._clipboardTimer.Stop();
        app._clipboardTimer.Interval = TimeSpan.FromSeconds(app._settings.ClipboardClearSeconds);
        app._clipboardTimer.Start();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the history window only hides it; the app ends from the tray's Exit.
        this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        this._settings = Settings.Load();
        var history = new History(History.Folder);
        this._historyWindow = new HistoryWindow(history, this._settings);
        this._historyWindow.OpenRequested += entry => OpenInSystemEditor(history.PathOf(entry));
        this._clipboardTimer.Tick += (_, _) =>
        {
            this._clipboardTimer.Stop();
            _ = Exporter.ClearOwnClipboard();
        };

        var menu = new Forms.ContextMenuStrip();
        _ = menu.Items.Add(Strings.Tray_History, null, (_, _) => this._historyWindow.ShowHistory());
        _ = menu.Items.Add(Strings.Tray_Exit, null, (_, _) => this.ExitFromTray());
        this._trayIcon = new Forms.NotifyIcon
        {
            Icon = IconArt.CreateIcon(IconArt.IcoSizes),
            Text = Strings.Tray_Tooltip,
            ContextMenuStrip = menu,
            Visible = true,
        };
        this._trayIcon.DoubleClick += (_, _) => this._historyWindow.ShowHistory();

        this._historyWindow.ShowHistory();
    }

    private void ExitFromTray()
    {
        // Discard makes a pending clear final before the window really closes.
        this._historyWindow?.Discard();
        this.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposed, the icon leaves the tray at once rather than when the mouse next passes over it.
        this._trayIcon?.Dispose();
        base.OnExit(e);
    }

    /// <summary>This code has no editor of its own: the picture goes to the system's editor.</summary>
    private static void OpenInSystemEditor(string path)
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "edit" });
        }
        catch (Exception)
        {
            // Best-effort: a picture with no editor registered is not reported.
        }
    }
}
