/*
 * Finds the smallest UI Automation element under a screen point inside a window and reports its
 * bounds from a background MTA thread. Request keeps only the newest point and wakes the worker,
 * so unprocessed older requests are overwritten. Cancel drops the pending one. Each pass is padded
 * to 50 ms, and a search running past 300 ms gives up.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using AutomationElement = System.Windows.Automation.AutomationElement;

namespace WelsaNo.Core;

public sealed class UiaRefiner : IDisposable
{
    private const int ThrottleMs = 50;
    private const int TimeoutMs = 300;

    private readonly System.Threading.Thread _thread;
    private readonly System.Threading.AutoResetEvent _wake = new(false);
    private readonly object _lock = new();
    /// <summary>
    /// Holds only the newest request; null means there is nothing to do.
    /// </summary>
    private (IntPtr top, int x, int y, Action<Int32Rect> callback)? _pending;
    private volatile bool _disposed;

    public UiaRefiner()
    {
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "UiaRefiner" };
        _thread.SetApartmentState(System.Threading.ApartmentState.MTA);
        _thread.Start();
    }

    public void Request(IntPtr topHwnd, int x, int y, Action<Int32Rect> callback)
    {
        lock (_lock)
            _pending = (topHwnd, x, y, callback);
        _wake.Set();
    }

    public void Cancel()
    {
        lock (_lock)
            _pending = null;
    }

    private void Run()
    {
        while (!_disposed)
        {
            // Several Sets before a wait collapse into one wakeup, which is enough because only
            // the latest request is kept.
            _wake.WaitOne();
            if (_disposed) break;

            (IntPtr top, int x, int y, Action<Int32Rect> callback)? item;
            lock (_lock)
            {
                item = _pending;
                _pending = null;
            }

            if (item is null) continue;

            var sw = Stopwatch.StartNew();
            // Exceptions from the search or the callback are swallowed so the loop keeps running.
            try
            {
                var result = FindDeepest(item.Value.top, item.Value.x, item.Value.y, sw);
                if (result is { } r)
                    item.Value.callback(r);
            }
            catch { }

            // A search taking 20 ms sleeps the remaining 30 ms.
            var remaining = ThrottleMs - (int)sw.ElapsedMilliseconds;
            if (remaining > 0)
                System.Threading.Thread.Sleep(remaining);
        }
    }

    static Int32Rect? FindDeepest(IntPtr hwnd, int x, int y, Stopwatch sw)
    {
        var pt = new Point(x, y);
        var ctl = TreeWalker.ControlViewWalker;
        AutomationElement? root = AutomationElement.FromHandle(hwnd);

        var bestEl = root;
        var bestRect = Rect.Empty;

        for (int depth = 0; depth < 40; depth++)
        {
            AutomationElement? child = null;
            var childRect = Rect.Empty;

            int iter = 0;
            // iter caps the siblings scanned per level at 300, reusing TimeoutMs as a count.
            for (AutomationElement? c = ctl.GetFirstChild(bestEl!); c != null && iter < TimeoutMs; iter++, c = ctl.GetNextSibling(c))
            {
                if (sw.ElapsedMilliseconds > TimeoutMs) return null;
                var r = c.Current.BoundingRectangle;
                if (r.IsEmpty || r.Width < 1 || r.Height < 1) continue;
                if (!r.Contains(pt)) continue;
                // The smallest containing area wins; on equal areas the earlier sibling stays.
                if (child is null || r.Width * r.Height < childRect.Width * childRect.Height)
                {
                    child = c;
                    childRect = r;
                }
            }

            if (child is null) break;
            bestEl = child;
            bestRect = childRect;
        }

        // Stays empty when the window has no child containing the point, so the window's own
        // bounds are never returned.
        if (bestRect.IsEmpty) return null;
        return new Int32Rect((int)Math.Round(bestRect.X), (int)Math.Round(bestRect.Y), (int)Math.Round(bestRect.Width), (int)Math.Round(bestRect.Height));
    }

    public void Dispose()
    {
        // Set the flag before waking so the woken loop sees it and exits.
        _disposed = true;
        _wake.Set();
    }
}
