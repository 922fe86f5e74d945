using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriraLia.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PriraLia.Core;

namespace PriraLia.App;

/// <summary>
/// The "access the other PC" window. Shows the remote screen and forwards all
/// keyboard/mouse input to it. Owns the session lifetime — closing the window
/// stops the session and closes the transport.
/// </summary>
public partial class RemoteSessionWindow : Window
{
    private MainWindow.SessionBundle _bundle;
    private readonly Func<MainWindow.SessionBundle>? _reconnect;
    private WriteableBitmap? _wb;
    private readonly HashSet<ushort> _keysDown = new();
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    private volatile bool _closing;
    private bool _fullscreen;
    private WindowStyle _savedStyle = WindowStyle.SingleBorderWindow;
    private WindowState _savedState = WindowState.Normal;
    private ResizeMode _savedResize = ResizeMode.CanResize;

    public RemoteSessionWindow(MainWindow.SessionBundle bundle, string title, Func<MainWindow.SessionBundle>? reconnect)
    {
        InitializeComponent();
        _bundle = bundle;
        _reconnect = reconnect;
        Title = "Remote Session — " + title;

        Wire(_bundle.Session);

        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        MouseWheel += OnWheel;
        // Losing focus means key-ups would go to another app. Sending releases here keeps the
        // remote from seeing stuck keys.
        Deactivated += (_, _) => ReleaseHeldKeys();
        Loaded += (_, _) =>
        {
            Screen.Focus();
            ShowToast("F11 fullscreen  ·  drop a file to send it to the remote PC");
        };
        Closed += (_, _) =>
        {
            _closing = true;
            Cleanup();
        };
    }

    private ViewerSession Session => _bundle.Session;

    private void Wire(ViewerSession s)
    {
        s.FrameReceived += OnFrame;
        s.Closed += OnClosed;
        s.FileReceived += OnFileReceived;
        s.MonitorsKnown += OnMonitors;
    }

    /// <summary>
    /// Frames arrive off the UI thread, and the bitmap may only be touched on the dispatcher.
    /// </summary>
    private void OnFrame(FrameBuffer f) => Dispatcher.BeginInvoke(() => Render(f));

    private void Render(FrameBuffer f)
    {
        // The bitmap is reallocated only when the remote resolution changes, for example after
        // switching monitors. Otherwise every frame is written into the same buffer.
        if (_wb is null || _wb.PixelWidth != f.Width || _wb.PixelHeight != f.Height)
        {
            _wb = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _wb;
        }
        _wb.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Stride, 0);
    }

    private void OnClosed(string reason)
    {
        // _closing is set by the Closed handler, so the session ending during our own Cleanup does
        // not start a retry. Without a reconnect delegate there is nothing to retry with.
        if (_closing || _reconnect is null) return;

        // Ended by the host: one graceful close, no retry.
        if (Session is not null && Session.EndedByHost)
        {
            // Set before the close is queued so a second Closed event cannot start a reconnect in
            // the meantime.
            _closing = true;
            Dispatcher.BeginInvoke(() => { try { Close(); } catch { } });
            return;
        }

        // Link dropped — quietly re-establish the session.
        Dispatcher.BeginInvoke(() => ShowToast("Reconnecting…"));
        // Background retry loop with up to 40 attempts spaced 750 ms apart, about 30 seconds in
        // all. It stops early once the window starts closing or one attempt returns a bundle.
        var t = new Thread(() =>
        {
            for (int i = 0; i < 40 && !_closing; i++)
            {
                Thread.Sleep(750);
                MainWindow.SessionBundle? next = null;
                try { next = _reconnect(); } catch { }
                if (next is null) continue;

                // The new bundle becomes current before it is wired, so any input sent from now on
                // goes to the new session. The old one is disposed only after the UI work has been
                // queued.
                var old = _bundle;
                _bundle = next;
                Dispatcher.BeginInvoke(() =>
                {
                    // The window may have closed while the reconnect was running. Cleanup then ran
                    // against this bundle already, so here it is only disposed and never started.
                    if (_closing) // closed while reconnecting — drop it
                    {
                        try { next.Session.Dispose(); next.Transport.Dispose(); } catch { }
                        return;
                    }
                    Wire(next.Session);
                    // The new session has no keys held down, so the local record is reset to match
                    // it.
                    _keysDown.Clear();
                    next.Session.Start(next.Channel);
                    ShowToast("Reconnected");
                });
                try { old.Session.Dispose(); old.Transport.Dispose(); } catch { }
                break;
            }
        }) { IsBackground = true };
        t.Start();
    }

    private void OnFileReceived(string path) =>
        Dispatcher.BeginInvoke(() => ShowToast("Received  " + System.IO.Path.GetFileName(path)));

    private void OnMonitors(int count, int current) =>
        Dispatcher.BeginInvoke(() => BuildMonitorBar(count, current));

    private void BuildMonitorBar(int count, int current)
    {
        MonitorButtons.Children.Clear();
        // With one monitor or none there is nothing to switch, so the bar stays hidden.
        if (count <= 1) { MonitorBar.Visibility = Visibility.Collapsed; return; }
        for (int i = 0; i < count; i++)
        {
            // The loop index is copied so each button's handler selects its own monitor rather
            // than the final value of i.
            int idx = i;
            var b = new Button
            {
                Content = "Screen " + (i + 1),
                Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = i == current
                    ? new SolidColorBrush(Color.FromRgb(124, 92, 255))
                    : new SolidColorBrush(Color.FromRgb(58, 58, 76)),
                FontSize = 13
            };
            b.Click += (_, _) => { Session.SelectMonitor(idx); Screen.Focus(); };
            MonitorButtons.Children.Add(b);
        }
        MonitorBar.Visibility = Visibility.Visible;
    }

    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // The current style, state and resize mode are captured before anything changes so
            // leaving fullscreen restores them exactly.
            _savedStyle = WindowStyle; _savedState = WindowState; _savedResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;   // settle non-maximized first
            WindowState = WindowState.Maximized; // now maximize
            _fullscreen = true;
            ShowToast("Fullscreen — press F11 to exit");
        }
        else
        {
            WindowStyle = _savedStyle; ResizeMode = _savedResize; WindowState = _savedState;
            _fullscreen = false;
        }
        Screen.Focus();
    }

    // ---------------- Drag & drop: send a file to the remote PC ----------------

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are always copied, never moved.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        int sent = 0;
        foreach (var f in files)
            if (File.Exists(f)) { Session.SendFile(f); sent++; }
        if (sent == 1) ShowToast("Sending  " + Path.GetFileName(files[0]) + " …");
        else if (sent > 1) ShowToast($"Sending {sent} files …");
    }

    // ---------------- Input capture ----------------

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        double w = Screen.ActualWidth, h = Screen.ActualHeight;
        if (w <= 0 || h <= 0) return;
        var p = e.GetPosition(Screen);
        // Normalized 0..65535 — the remote side maps this onto the real screen.
        Session.SendMouseMove((int)(p.X * 65535 / w), (int)(p.Y * 65535 / h));
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Screen.Focus();
        int b = Btn(e.ChangedButton);
        if (b >= 0) Session.SendMouseButton(b, true);
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        int b = Btn(e.ChangedButton);
        if (b >= 0) Session.SendMouseButton(b, false);
    }

    private void OnWheel(object sender, MouseWheelEventArgs e) => Session.SendMouseWheel(e.Delta);

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // F11 is handled locally (toggles fullscreen), never forwarded.
        if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; return; }
        ushort vk = Vk(e);
        // Every forwarded press is recorded so it can be released later on deactivation or
        // cleanup.
        _keysDown.Add(vk);
        Session.SendKey(vk, true);
        e.Handled = true; // swallow locally so it doesn't drive our UI as well
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // The F11 key-up is swallowed too, so the remote never sees a release without a press.
        if (e.Key == Key.F11) { e.Handled = true; return; }
        ushort vk = Vk(e);
        _keysDown.Remove(vk);
        Session.SendKey(vk, false);
        e.Handled = true;
    }

    private void ReleaseHeldKeys()
    {
        if (_keysDown.Count == 0) return;
        foreach (var k in _keysDown) Session.SendKey(k, false);
        _keysDown.Clear();
    }

    /// <summary>
    /// While Alt is held WPF reports Key.System, and the real key is in SystemKey.
    /// </summary>
    private static ushort Vk(KeyEventArgs e) =>
        (ushort)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);

    /// <summary>
    /// Buttons other than left, right and middle map to -1 and are not forwarded.
    /// </summary>
    private static int Btn(MouseButton b) => b switch
    {
        MouseButton.Left => 0,
        MouseButton.Right => 1,
        MouseButton.Middle => 2,
        _ => -1
    };

    // ---------------- Toast + cleanup ----------------

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        // The earlier timer is stopped so its tick cannot hide a newer toast early.
        _toastTimer?.Stop();
        _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };
        _toastTimer.Start();
    }

    /// <summary>
    /// Held keys are released first, while the session can still send them. Only then are the
    /// session and the transport torn down.
    /// </summary>
    private void Cleanup()
    {
        try { ReleaseHeldKeys(); } catch { }
        try { _bundle.Session.Stop(); } catch { }
        try { _bundle.Session.Dispose(); } catch { }
        try { _bundle.Transport.Dispose(); } catch { }
    }
}
