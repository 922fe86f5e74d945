// PriraLia.App — the remote session window.
//
// Renders the remote screen edge-to-edge and keeps its controls in a compact floating
// toolbar that auto-hides until the mouse touches the top edge, with drag-and-drop file
// transfer and fullscreen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PriraLia.Core;

namespace PriraLia.App;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Holds the session, channel and transport currently in use. The reconnect thread replaces it
    /// with a new bundle, and every handler reaches it through Session, so input always goes to the
    /// latest session.
    /// </summary>
    private MainWindow.SessionBundle _bundle;
    /// <summary>
    /// Runs on the background reconnect thread. A null result or an exception counts as a failed
    /// attempt, and the loop tries again.
    /// </summary>
    private readonly Func<MainWindow.SessionBundle> _reconnect;
    private readonly HashSet<ushort> _keysDown = new();
    private WriteableBitmap? _wb;
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Cycles 1→2→0→1 through Quality_Click. After a reconnect it is re-sent to the new session
    /// only when it differs from 1, the value this window starts with.
    /// </summary>
    private int _quality = 1; // 0 low 1 med 2 high
    /// <summary>
    /// Volatile because the reconnect thread reads it. Once set, by a local close or a host-ended
    /// session, the retry loop exits and a reconnect result that arrives late is disposed instead
    /// of started.
    /// </summary>
    private volatile bool _closing;

    // fullscreen
    private bool _fullscreen;
    /// <summary>
    /// These three values are captured on entering fullscreen and restored on leaving it.
    /// </summary>
    private WindowStyle _savedStyle;
    private WindowState _savedState;
    private ResizeMode _savedResize;

    // dock auto-hide
    private const double RevealBand = 12;             // px at the top edge that reveal the dock
    private bool _pinned;                             // Pin fixes it (and it becomes draggable)
    /// <summary>
    /// Stays true from a mouse press on the pinned dock until release, and DockTick never hides the
    /// dock while it is set.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private Thickness _dockStartMargin;
    private readonly DispatcherTimer _dockTimer;
    /// <summary>
    /// Counted in 500 ms timer ticks, so a grace of 10 keeps the dock up for about 5 seconds.
    /// </summary>
    private int _dockGrace;                           // ticks it stays visible after being revealed

    /// <summary>
    /// These are the last count and index the host reported. The picker is rebuilt from them each
    /// time the Screen button is pressed.
    /// </summary>
    private int _monitorCount = 1;
    private int _monitorCurrent;
    /// <summary>
    /// Set to 0 or 1 only through Interlocked, so one reconnect thread runs at a time even if
    /// Closed fires repeatedly.
    /// </summary>
    private int _reconnecting;
    /// <summary>
    /// Retry now sets this to cut the current wait short. Cleanup also sets it, so a waiting thread
    /// wakes at once and sees _closing.
    /// </summary>
    private readonly ManualResetEventSlim _retryNow = new();

    public RemoteSessionWindow(MainWindow.SessionBundle bundle, string title,
        Func<MainWindow.SessionBundle> reconnect)
    {
        InitializeComponent();
        _bundle = bundle;
        _reconnect = reconnect;
        Title = "Remote Session — " + title;
        Wire(_bundle.Session);
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        MouseWheel += OnWheel;
        Deactivated += (_, _) => ReleaseHeldKeys();   // don't leave keys stuck on the host

        // The 500 ms interval is the unit in which _dockGrace is counted.
        _dockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _dockTimer.Tick += DockTick;

        Loaded += (_, _) =>
        {
            Screen.Focus();
            RevealDock(10); // ~5s on open so people discover it
            ShowToast("Move the mouse to the top edge for the toolbar  ·  drop a file to send it");
        };
        Closed += (_, _) =>
        {
            // This is set before Cleanup, so a Closed event or reconnect result arriving during or
            // after teardown is ignored rather than starting another reconnect.
            _closing = true;
            _dockTimer.Stop();
            Cleanup();
        };
    }

    /// <summary>
    /// Reads _bundle on every access, so after a swap all handlers use the new session without
    /// being rewired.
    /// </summary>
    private ViewerSession Session => _bundle.Session;

    /// <summary>
    /// Runs once per session: in the constructor for the first, and on the UI thread for each
    /// reconnected one. Every subscribed handler moves to the UI thread with BeginInvoke before
    /// touching controls.
    /// </summary>
    private void Wire(ViewerSession s)
    {
        s.FrameReceived += OnFrame;
        s.Closed += OnClosed;
        s.FileReceived += OnFileReceived;
        s.FileSentConfirmed += OnFileSentConfirmed;
        s.MonitorsKnown += OnMonitors;
        s.HostStatusChanged += OnHostStatus;
    }

    // ---------- frames ----------
    private void OnFrame(FrameBuffer f)
        => Dispatcher.BeginInvoke(new Action(() => Render(f)));

    private void Render(FrameBuffer f)
    {
        // The bitmap is reused while the size matches and replaced only when the remote resolution
        // changes, for example from 1920×1080 to 1280×720. Only then is it reassigned to
        // Screen.Source.
        if (_wb is null || _wb.PixelWidth != f.Width || _wb.PixelHeight != f.Height)
        {
            _wb = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _wb;
        }
        // Copies the whole frame in one call using the frame's own stride, so f.Bgra must hold at
        // least Stride × Height bytes.
        _wb.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Stride, 0);
    }

    // ---------- lock screen + stale frames ----------
    private void OnHostStatus(CaptureState state, string detail)
        => Dispatcher.BeginInvoke(new Action(() => ApplyHostStatus(state, detail)));

    private void ApplyHostStatus(CaptureState state, string? detail)
    {
        // SecureDesktop keeps the live picture and adds a pill. Unavailable covers the picture with
        // the scrim. Any other state clears both. For Unavailable, a null or blank detail falls back
        // to the default explanation.
        switch (state)
        {
            case CaptureState.SecureDesktop:
                SetScrim(false, null, null);
                SetPill("🔒  Remote PC is locked — sign in on this screen to continue");
                break;
            case CaptureState.Unavailable:
                SetPill(null);
                SetScrim(true, "Remote screen unavailable",
                    string.IsNullOrWhiteSpace(detail)
                        ? "The connection is fine, but the remote PC isn't sending a picture right now. You're seeing its last frame."
                        : detail + "\n\nThe connection is fine — you're seeing the last frame it sent.");
                break;
            default: // Active
                SetScrim(false, null, null);
                SetPill(null);
                break;
        }
    }

    private void SetScrim(bool show, string? title, string? sub)
    {
        // Texts change only when showing. Hiding leaves the previous texts in place.
        if (show) { StaleTitle.Text = title; StaleSub.Text = sub; }
        StaleScrim.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetPill(string? text)
    {
        if (text is null) { StatusPill.Visibility = Visibility.Collapsed; return; }
        StatusPillText.Text = text;
        StatusPill.Visibility = Visibility.Visible;
    }

    private void OnClosed(string reason)
    {
        // A session dropping is routine for a remote-control app (sleep, network drop), so
        // the window stays open and we quietly reconnect. Only respect a local close.
        if (_closing || _reconnect is null) return;
        // "Ended on your other computer" is deliberate — don't fight it by reconnecting.
        if (Session is { EndedByHost: true })
        {
            // This is set before closing so any further OnClosed calls return immediately. Without
            // it, a host-ended session could start a reconnect.
            _closing = true;
            Dispatcher.BeginInvoke(new Action(() => { try { Close(); } catch { } }));
            return;
        }
        // Exchange returns the previous value. A 1 means a reconnect thread is already running, so
        // this call does nothing more.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
        long startedTick = Environment.TickCount64;

        Dispatcher.BeginInvoke(new Action(() => ShowReconnectOverlay(true)));

        // A dedicated background thread keeps the waits and the blocking _reconnect call off the
        // UI thread, and it does not keep the process alive on exit.
        var t = new Thread(() =>
        {
            try
            {
                int attempt = 1;
                while (!_closing)
                {
                    long elapsed = (Environment.TickCount64 - startedTick) / 1000;
                    // Copies attempt into a local so the queued UI update shows this attempt's
                    // number, not a value incremented later.
                    int shown = attempt;
                    Dispatcher.BeginInvoke(new Action(() =>
                        ReconnectSub.Text = $"The connection dropped — trying to restore it.  (attempt {shown}, {FormatElapsed(elapsed)} so far)"));

                    // Back off gently at first, then mostly stay patient — the PC may be
                    // asleep or rebooting and will be back when it is.
                    int delayMs = attempt <= 3 ? 1000 : attempt <= 10 ? 2000 : 5000;
                    // Wait returns early when Retry now sets the event. Otherwise it times out
                    // after delayMs, waiting 1 s for attempts 1–3, 2 s for 4–10, then 5 s.
                    _retryNow.Wait(delayMs);
                    // Resetting lets the next wait block again. attempt becomes 0 and the clock
                    // restarts, so if this attempt fails the attempt++ below shows "attempt 1"
                    // again.
                    if (_retryNow.IsSet) { _retryNow.Reset(); attempt = 0; startedTick = Environment.TickCount64; }
                    if (_closing) return;

                    MainWindow.SessionBundle? next = null;
                    try { next = _reconnect(); } catch { next = null; }
                    if (next is not null)
                    {
                        // The new bundle is installed at once. The old one is disposed on this
                        // thread after the UI work for the new one has been queued.
                        var old = _bundle;
                        _bundle = next;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // If the window closed while this was queued, the new session is never
                            // started and is disposed here.
                            if (_closing) { try { next.Session.Dispose(); next.Transport.Dispose(); } catch { } return; }
                            Wire(next.Session);
                            // Keys recorded against the old session are forgotten, not released on
                            // the new one.
                            _keysDown.Clear();
                            next.Session.Start(next.Channel, next.Transport);
                            if (_quality != 1) next.Session.SetQuality(_quality);
                            ShowReconnectOverlay(false);
                            // Clears any scrim or pill left over from the old session.
                            ApplyHostStatus(CaptureState.Active, null);
                            ShowToast("Reconnected");
                        }));
                        try { old.Session.Dispose(); old.Transport.Dispose(); } catch { }
                        break;
                    }
                    attempt++;
                }
            }
            finally
            {
                // Clearing the flag lets a later drop start a fresh reconnect thread. This runs
                // whether the loop exits by success, close or exception.
                Interlocked.Exchange(ref _reconnecting, 0);
            }
        })
        { IsBackground = true };
        t.Start();
    }

    /// <summary>
    /// For example, 125 gives "2m 5s" and 42 gives "42s".
    /// </summary>
    private static string FormatElapsed(long seconds)
        => seconds >= 60 ? $"{seconds / 60}m {seconds % 60}s" : $"{seconds}s";

    private void RetryNow_Click(object sender, RoutedEventArgs e)
    {
        // The event is only signalled while a reconnect thread is waiting. Otherwise a toast
        // explains that nothing is retrying.
        if (_reconnecting == 1) _retryNow.Set();
        else ShowToast("Not reconnecting right now.");
    }

    private void ShowReconnectOverlay(bool show)
    {
        ReconnectOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Showing the overlay also clears the scrim and pill so they don't stack under it. Hiding
        // it leaves them as they are.
        if (show)
        {
            ReconnectTitle.Text = "Reconnecting…";
            SetScrim(false, null, null);
            SetPill(null);
        }
    }

    private void OnFileReceived(string path)
        => Dispatcher.BeginInvoke(new Action(() => ShowToast("Received  " + Path.GetFileName(path))));

    private void OnFileSentConfirmed(string remotePath)
        => Dispatcher.BeginInvoke(new Action(() => ShowToast("✓ File saved on the remote PC:  " + remotePath)));

    private void OnMonitors(int count, int current)
        => Dispatcher.BeginInvoke(new Action(() => BuildMonitorBar(count, current)));

    private void BuildMonitorBar(int count, int current)
    {
        _monitorCount = count;
        _monitorCurrent = current;
        // Buttons are rebuilt from scratch on each call. With one screen or none, the picker is
        // simply hidden.
        MonitorButtons.Children.Clear();
        if (count <= 1) { MonitorBar.Visibility = Visibility.Collapsed; return; }

        for (int i = 0; i < count; i++)
        {
            // Copies the loop index so each button's click sends its own screen index.
            int idx = i;
            var b = new Button
            {
                Content = "Screen " + (i + 1),
                Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = i == current
                    ? new SolidColorBrush(Color.FromRgb(124, 92, 255))
                    : new SolidColorBrush(Color.FromRgb(58, 58, 76)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 13,
            };
            // The highlight does not move here. It changes only when the host reports the new
            // current screen through OnMonitors.
            b.Click += (_, _) =>
            {
                Session.SelectMonitor(idx);
                MonitorBar.Visibility = Visibility.Collapsed;
                Screen.Focus();
            };
            MonitorButtons.Children.Add(b);
        }
    }

    // The screen picker is shown on demand; "Screen" toggles it when there's more than
    // one screen to choose from.
    private void SelectScreen_Click(object sender, RoutedEventArgs e)
    {
        if (_monitorCount <= 1) { ShowToast("The remote PC has only one screen."); return; }
        // Rebuilds from the last reported values before toggling, so the highlight matches the
        // host's latest report.
        BuildMonitorBar(_monitorCount, _monitorCurrent);
        MonitorBar.Visibility = MonitorBar.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        RevealDock(10);
    }

    // ---------- dock auto-hide ----------
    private void RevealDock(int grace)
    {
        Dock.Visibility = Visibility.Visible;
        // Math.Max only lengthens the grace, so a short edge-hover reveal of 2 never cuts a longer
        // one of 10.
        _dockGrace = Math.Max(_dockGrace, grace);
        if (!_dockTimer.IsEnabled) _dockTimer.Start();
    }

    private void DockTick(object? sender, EventArgs e)
    {
        // Grace ticks run out first. After that the dock hides only when unpinned, not dragged and
        // not under the mouse, and the timer stops until the next RevealDock.
        if (_dockGrace > 0) { _dockGrace--; return; }
        if (_pinned || _dragging) return;
        if (Dock.IsMouseOver) return;          // keep it while you're using it
        Dock.Visibility = Visibility.Collapsed;
        _dockTimer.Stop();
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        _pinned = !_pinned;
        BtnPin.Content = _pinned ? "⊚ Pinned" : "⊙ Pin";
        BtnPin.Foreground = _pinned ? Brushes.Gold : Brushes.White;
        ShowToast(_pinned ? "Dock pinned — drag it anywhere" : "Dock unpinned (auto-hides)");
        // Pinning shows the dock with no grace, since the pinned check keeps it up. Unpinning
        // gives 4 ticks, about 2 s, before it can hide.
        if (_pinned) RevealDock(0);
        else RevealDock(4);
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void Quality_Click(object sender, RoutedEventArgs e)
    {
        _quality = (_quality + 1) % 3;
        Session.SetQuality(_quality);
        BtnQuality.Content = _quality switch { 0 => "◧ Low", 2 => "◧ High", _ => "◧ Med" };
        ShowToast("Feed quality: " + (_quality switch { 0 => "Low (fast)", 2 => "High (sharp)", _ => "Medium" }));
        RevealDock(4);
    }

    private void SendFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Send a file to the remote PC", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        int sent = 0;
        // Only paths that exist are sent. The single-file toast names the first selected file.
        foreach (var f in dlg.FileNames)
            if (File.Exists(f)) { Session.SendFile(f); sent++; }
        if (sent == 1) ShowToast("Sending  " + Path.GetFileName(dlg.FileNames[0]) + " …");
        else if (sent > 1) ShowToast($"Sending {sent} files …");
    }

    /// <summary>
    /// Closing runs the Closed handler, which cleans up. The overlay's "Give up" button uses this
    /// same handler.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e) => Close();

    // ---------- dragging the pinned dock ----------
    private void Dock_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses whose original source is a Button are left to that button.
        if (!_pinned || e.OriginalSource is Button) return;
        _dragging = true;
        _dragStart = e.GetPosition(this);
        // Convert the centered layout to explicit Left/Top margins so it can be moved.
        var p = Dock.TranslatePoint(new Point(0, 0), Root);
        Dock.HorizontalAlignment = HorizontalAlignment.Left;
        Dock.VerticalAlignment = VerticalAlignment.Top;
        _dockStartMargin = new Thickness(p.X, p.Y, 0, 0);
        Dock.Margin = _dockStartMargin;
        // Capture keeps move and up events coming even when the pointer leaves the dock mid-drag.
        Dock.CaptureMouse();
    }

    private void Dock_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var pos = e.GetPosition(this);
        // The new margin is the start margin plus the pointer's movement. Top is clamped at 0 so
        // the dock can't leave the top edge, while Left is not clamped.
        Dock.Margin = new Thickness(
            _dockStartMargin.Left + (pos.X - _dragStart.X),
            Math.Max(0, _dockStartMargin.Top + (pos.Y - _dragStart.Y)), 0, 0);
    }

    private void Dock_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Dock.ReleaseMouseCapture();
    }

    // ---------- fullscreen ----------
    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            _savedStyle = WindowStyle; _savedState = WindowState; _savedResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Going through Normal forces a fresh maximize with the borderless style. Setting
            // Maximized on a window that is already maximized would change nothing.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            _fullscreen = true;
            ShowToast("Fullscreen — press F11 to exit");
        }
        else
        {
            WindowStyle = _savedStyle;
            ResizeMode = _savedResize;
            WindowState = _savedState;
            _fullscreen = false;
        }
        // Returns focus to the screen image so keys keep going to the remote PC.
        Screen.Focus();
    }

    // ---------- drag & drop file transfer ----------
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are shown as a copy.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        int n = 0;
        string? first = null;
        // File.Exists is false for directories, so dropped folders are skipped and the single-file
        // toast names the file that was sent.
        foreach (var f in files)
            if (File.Exists(f)) { Session.SendFile(f); first ??= f; n++; }
        if (n == 1) ShowToast("Sending  " + Path.GetFileName(first) + " …");
        else if (n > 1) ShowToast($"Sending {n} files …");
    }

    // ---------- input ----------
    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        double w = Screen.ActualWidth, h = Screen.ActualHeight;
        // Before layout or the first frame, the image has zero size, and returning here avoids
        // dividing by zero.
        if (w <= 0 || h <= 0) return;
        var p = e.GetPosition(Screen);
        // Hover near the very top edge of the screen also brings the dock back.
        if (p.Y <= RevealBand) RevealDock(2);
        // Scales to the 0–65535 range across the image's displayed size. For example, x = 640 on a
        // 1280-wide image gives 32767.
        int nx = (int)(p.X * 65535 / w);
        int ny = (int)(p.Y * 65535 / h);
        Session.SendMouseMove(nx, ny);
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the screen takes focus so later keys reach this window.
        Screen.Focus();
        // Left, right and middle map to 0, 1 and 2. Other buttons map to -1 and are not sent.
        int b = Btn(e.ChangedButton);
        if (b >= 0) Session.SendMouseButton(b, true);
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        int b = Btn(e.ChangedButton);
        if (b >= 0) Session.SendMouseButton(b, false);
    }

    /// <summary>
    /// The raw WPF delta is forwarded unchanged.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e) => Session.SendMouseWheel(e.Delta);

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Fullscreen toggle lives on F11. Every other key streams to the remote PC,
        // Windows/Alt/Tab combos included (it's a remote-control window, after all).
        if (e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        ushort vk = Vk(e);
        _keysDown.Add(vk);
        Session.SendKey(vk, true);
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // F11 is also swallowed on key-up, so the host never receives an unmatched release.
        if (e.Key == Key.F11) { e.Handled = true; return; }
        ushort vk = Vk(e);
        _keysDown.Remove(vk);
        Session.SendKey(vk, false);
        e.Handled = true;
    }

    /// <summary>Releases keys the window still thinks are held (e.g. after a Win+L lock or
    /// when focus leaves), so nothing stays stuck down on the host.</summary>
    private void ReleaseHeldKeys()
    {
        if (_keysDown.Count == 0) return;
        // Sends a key-up for each recorded key, then forgets them all.
        foreach (var vk in _keysDown) Session.SendKey(vk, false);
        _keysDown.Clear();
    }

    private static ushort Vk(KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations send the actual key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        return (ushort)KeyInterop.VirtualKeyFromKey(key);
    }

    private static int Btn(MouseButton b) => b switch
    {
        MouseButton.Left => 0, MouseButton.Right => 1, MouseButton.Middle => 2, _ => -1,
    };

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        // Stopping the old timer keeps it from hiding the new toast early. Each toast restarts a
        // full 3-second display.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };
        _toastTimer.Start();
    }

    private void Cleanup()
    {
        // Each step has its own try so one failure can't skip the rest. The retry thread is woken
        // first, held keys are released while the session still works, and only then are the
        // session and transport stopped and disposed.
        try { _retryNow.Set(); } catch { }
        try { ReleaseHeldKeys(); } catch { }
        try { _bundle.Session.Stop(); } catch { }
        try { _bundle.Session.Dispose(); } catch { }
        try { _bundle.Transport.Dispose(); } catch { }
    }
}
