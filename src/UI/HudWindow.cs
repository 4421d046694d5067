namespace WelsaNo.UI;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelsaNo.Core;
using Native = WelsaNo.Core.Native;

/// <summary>Countdown and short notices, shown in a corner of the screen the cursor is on.</summary>
public sealed class HudWindow : Window
{
    private readonly TextBlock _text;
    private readonly DispatcherTimer _timer;
    private DateTime _deadline;
    private int _shown;
    private Action? _done;

    /// <summary>
    /// A countdown counts as running from Start until done has been invoked, including the gap
    /// after the timer stops and before done fires.
    /// </summary>
    public bool IsRunning => this._timer.IsEnabled || this._done is not null;

    public HudWindow()
    {
        this.WindowStyle = WindowStyle.None;
        this.AllowsTransparency = true;
        this.Background = System.Windows.Media.Brushes.Transparent;
        this.Topmost = true;
        this.ShowInTaskbar = false;
        this.ShowActivated = false;
        this.ResizeMode = ResizeMode.NoResize;
        // Parked off-screen until Place puts it in a corner, so it never shows up for a moment at
        // a default spot.
        this.Left = -32000;
        this.Top = -32000;
        this._text = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontFamily = Lang.UiFont,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        this.Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Child = this._text,
        };
        this._timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        this._timer.Tick += (_, _) => this.Tick();
    }

    /// <summary>Counts down in a corner of the cursor's screen, then fires <paramref name="done"/>.</summary>
    public void Start(int seconds, Action done)
    {
        this._done = done;
        // Driven by a wall-clock deadline and not by counting ticks. Late 50 ms ticks therefore
        // never stretch the countdown.
        this._deadline = DateTime.UtcNow.AddSeconds(seconds);
        this._shown = seconds;
        this._text.FontSize = 44;
        this._text.Text = seconds.ToString();
        // 96 units square, in pixels for Place, so the 44-unit digit fits on scaled screens too.
        var side = (int)Math.Ceiling(96 * this.Dpi());
        this.Place(side, side, null);
        this.Show();
        this._timer.Start();
    }

    private void Tick()
    {
        var remaining = (this._deadline - DateTime.UtcNow).TotalSeconds;
        if (remaining > 0)
        {
            // Ceiling keeps the first number up for a full second, e.g. 2.3 s left still shows 3,
            // and 0 is never shown.
            var n = (int)Math.Ceiling(remaining);
            if (n != this._shown)
            {
                this._shown = n;
                this._text.Text = n.ToString();
            }
            return;
        }
        this._timer.Stop();
        this.Hide();
        // Let the window actually leave the screen before the grab happens.
        _ = this.Dispatcher.BeginInvoke(() =>
        {
            // DwmFlush waits for the compositor to present the hidden state. The second Background
            // hop then lets any remaining work drain before done runs, so the overlay is not in
            // the capture.
            Native.DwmFlush();
            _ = this.Dispatcher.BeginInvoke(() =>
            {
                var done = this._done;
                // Cleared before the invoke so done fires once only, and so IsRunning turns false
                // even if done starts a new countdown.
                this._done = null;
                done?.Invoke();
            }, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    public void Cancel()
    {
        this._timer.Stop();
        this._done = null;
        this.Hide();
    }

    /// <summary>A one-line notice in a corner of the cursor's screen, kept clear of <paramref name="avoid"/>.</summary>
    public void ShowMessage(string message, Int32Rect? avoid)
    {
        this._text.FontSize = 15;
        this._text.Text = message;
        this._text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The text measures in device-independent units, but Place works in pixels; e.g. 200 units
        // at 150% becomes 300 px, plus 28 for the padding, and the 44-unit height becomes 66 px.
        var scale = this.Dpi();
        var width = (int)Math.Ceiling(this._text.DesiredSize.Width * scale) + 28;
        var height = (int)Math.Ceiling(44 * scale);
        // If every corner overlaps the region, the notice is not shown at all, rather than shown
        // over it; a notice already up is taken down.
        if (!this.Place(width, height, avoid))
        {
            this.HideMessage();
            return;
        }
        this.Show();
    }

    /// <summary>Swaps the notice's text in place, without moving or re-measuring the window.</summary>
    public void UpdateMessage(string message)
    {
        if (!this.IsVisible)
        {
            return;
        }
        this._text.Text = message;
    }

    /// <summary>Removes a notice shown by <see cref="ShowMessage"/>, unless a countdown is in flight.</summary>
    public void HideMessage()
    {
        // A countdown in flight owns the window, so a notice ending does not hide the countdown.
        if (this._done is null)
        {
            this.Hide();
        }
    }

    private double Dpi()
    {
        _ = Native.GetCursorPos(out var cursor);
        var monitor = Native.MonitorFromPoint(cursor, Native.MONITOR_DEFAULTTONEAREST);
        // GetDpiForMonitor returns 0 on success. Any failure, or a zero DPI, falls back to a scale
        // of 1.
        if (monitor == IntPtr.Zero || Native.GetDpiForMonitor(monitor, 0, out var dx, out _) != 0 || dx == 0)
        {
            return 1;
        }
        return dx / 96.0;
    }

    /// <summary>Positions the window in a corner of the cursor's screen; returns false when no corner avoids the region.</summary>
    private bool Place(int width, int height, Int32Rect? avoid)
    {
        var handle = new WindowInteropHelper(this).EnsureHandle();
        // Click-through and never activated, so it neither steals focus nor catches the mouse.
        var exStyle = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
        _ = Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, new IntPtr(
            exStyle | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED | Native.WS_EX_NOACTIVATE));

        _ = Native.GetCursorPos(out var cursor);
        // WorkingArea leaves out the taskbar, and the 32 px inset keeps the overlay clear of the
        // screen edges.
        var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y)).WorkingArea;
        // Try the bottom-right corner first, then top-right, then the left side — whichever clears the region.
        Point[] candidates =
        [
            new Point(area.Right - width - 32, area.Bottom - height - 32),
            new Point(area.Right - width - 32, area.Top + 32),
            new Point(area.Left + 32, area.Bottom - height - 32),
            new Point(area.Left + 32, area.Top + 32),
        ];
        foreach (var c in candidates)
        {
            var r = new Int32Rect((int)c.X, (int)c.Y, width, height);
            // A null avoid region lets the first corner, bottom-right, always win.
            if (avoid is Int32Rect a && Intersects(r, a))
            {
                continue;
            }
            // SetWindowPos with pixels places the window by device coordinates, so Left/Top in
            // DIPs would not line up on scaled screens.
            _ = Native.SetWindowPos(handle, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height,
                Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            return true;
        }
        return false; // The region fills every candidate spot (e.g. a full-screen capture) — show nothing.
    }

    private static bool Intersects(Int32Rect a, Int32Rect b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
}
