/*
 * Runs the overlay's main loop. A dispatcher timer finds the game window, binds hotkeys only while
 * that window is in front, and on each tick either samples a frame for the radar or grabs a fresh
 * frame for a cloud tip. Hotkeys and the tray only set flags such as pending, hide or dialog, and
 * Tick acts on them on a later pass. Name learning runs in the background: Scan starts a text
 * read, and a later tick applies it unless a reset came in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Navigator.Core;
using WinForms = System.Windows.Forms;
namespace Navigator;
// Composition root: tray icon, hotkeys, capture cadence, and cloud request fences.
internal class Controller : IDisposable
{
    [DllImport("user32")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32")] static extern bool RegisterHotKey(IntPtr handle, int id, uint mods, uint key);
    [DllImport("user32")] static extern bool UnregisterHotKey(IntPtr handle, int id);
    [DllImport("user32")] static extern bool IsIconic(IntPtr handle);
    readonly WinForms.NotifyIcon tray = new();
    readonly Hud hud = new();
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    readonly Tracker tracker = new();
    readonly NameTracker names = new();
    readonly NameReader reader = new();
    /// <summary>
    /// reading is the background text read started by Scan, and observed holds the markers it was
    /// started for; Tick consumes both together.
    /// </summary>
    Task<List<Plate>>? reading; List<Bearing> observed = [];
    int imageWidth, imageHeight; long nextScan;
    /// <summary>
    /// epoch is bumped on every reset, and scanEpoch keeps its value from when a read started, so
    /// results from before a reset are dropped.
    /// </summary>
    int epoch, scanEpoch;
    readonly AutoCoach auto = new();
    Settings options; GameCapture? capture;
    SoundPlayer? player; CancellationTokenSource? request;
    long nextMove, lastFrame;
    /// <summary>
    /// capturing blocks reentry into Tick while an earlier tick is still awaiting. pending holds
    /// the queued action: 1 for a cloud tip, 2 for pinning a frame without analysis.
    /// </summary>
    readonly IntPtr handle; IntPtr game, lastGame; bool bound, hide, capturing, dialog, closing, hotkeyError; int pending;
    long nextSearch;
    string L(string de, string en) => options.English ? en : de;
    public Controller()
    {
        try { options = Settings.Load(); }
        catch { options = new(); MessageBox.Show("Einstellungen nicht lesbar. / Cannot read settings."); }
        // Creates the window handle without showing the overlay, so hotkeys can be registered
        // against it before the first Show.
        handle = new WindowInteropHelper(hud).EnsureHandle();
        HwndSource.FromHwnd(handle)!.AddHook(OnMessage);
        hud.Initialize(handle, options);
        tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Information;
        tray.Text = "Permafrost Navigator";
        tray.DoubleClick += (_, _) => Preferences();
        TrayMenu();
        tray.Visible = true;
        timer.Tick += Tick; timer.Start();
        if (options.Key.Length == 0) Application.Current.Dispatcher.BeginInvoke(Preferences);
        else { tray.BalloonTipTitle = tray.Text; tray.BalloonTipText = L("F9 für einen Tipp · Strg+F8 für Einstellungen", "F9 for a tip · Ctrl+F8 for settings"); tray.ShowBalloonTip(3500); }
    }
    void TrayMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(L("Einstellungen", "Settings") + "   Ctrl+F8", null, (_, _) => Preferences());
        menu.Items.Add(L("Overlay ein / aus", "Toggle overlay") + "   F8", null, (_, _) => Toggle());
        menu.Items.Add(L("Beenden", "Exit"), null, (_, _) => Application.Current.Shutdown());
        tray.ContextMenuStrip?.Dispose(); tray.ContextMenuStrip = menu;
    }
    void Toggle() { hide = !hide; if (hide) Pause(); }
    void Preferences()
    {
        // The dialog flag stops reentry and makes Tick skip its work. While it is open, hotkeys
        // are released and any auto run or request is stopped.
        if (dialog) return; dialog = true;
        auto.Stop(); Cancel(); pending = 0; Bind(false);
        // Options are replaced only when the dialog is accepted. The tray menu is then rebuilt so
        // it follows the language choice.
        try { var p = new Preferences(options) { Topmost = true }; if (p.ShowDialog() == true) { options = p.Result; hud.Configure(options); TrayMenu(); hide = false; } }
        finally { dialog = false; }
    }
    void Bind(bool needed)
    {
        // Acts only when the wanted state changes, so calling it on every tick costs nothing.
        // hotkeyError records any failed registration for hud.Info.
        if (needed == bound) return; bound = needed; hotkeyError = false;
        // Each entry is a modifier and key pair. Its index plus one is the hotkey id that
        // OnMessage switches on, and the extra flag is OR'ed onto every modifier.
        var keys = new[] { (0u, 0x77u), (2u, 0x77u), (0u, 0x78u), (2u, 0x78u), (0u, 0x79u), (2u, 0x79u), (4u, 0x79u), (0u, 0x76u), (3u, 0x4Fu), (2u, 0x76u) };
        for (int i = 0; i < keys.Length; i++)
            if (needed) hotkeyError |= !RegisterHotKey(handle, i + 1, keys[i].Item1 | 0x4000, keys[i].Item2);
            else UnregisterHotKey(handle, i + 1);
    }
    nint OnMessage(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        if (msg != 0x312 || !bound || game != GetForegroundWindow()) return 0;
        handled = true;
        switch ((int)w)   // WM_HOTKEY id
        {
            case 1: Toggle(); break;
            // Deferred through the dispatcher, so the hook returns before the modal dialog starts.
            case 2 or 9: Application.Current.Dispatcher.BeginInvoke(Preferences); break;
            case 8: hide = false; auto.Stop(); Cancel(); hud.Campfire(); break;
            // Bumping epoch makes Tick discard any text read started before the clear.
            case 10: tracker.Clear(); names.Clear(); epoch++; hud.ClearTeam(); break;
            case 3: hide = false; if (request == null) pending = 1; break;
            // The same key starts auto mode, or, while time remains, stops it and cancels the
            // current request.
            case 4: hide = false; if (auto.Remaining > 0) { auto.Stop(); Cancel(); } else auto.Start(Environment.TickCount64); break;
            case 5: hide = false; pending = 2; break;
            case 6: hide = false; hud.Switch(); break;
            case 7: hide = false; hud.Zoom(); break;
        }
        return 0;
    }
    void Cancel() { request?.Cancel(); player?.Stop(); hud.Loading = false; }
    void Pause()
    {
        // The capture is kept while a tick is using it, and a later inactive tick disposes it.
        if (hud.IsVisible) hud.Hide(); auto.Stop(); pending = 0; Cancel();
        if (!capturing) { capture?.Dispose(); capture = null; }
    }
    /// <summary>
    /// Checked again after every await, because the user may switch away or minimize the game in
    /// the meantime.
    /// </summary>
    bool Active => !closing && !dialog && !hide && game != 0 && GetForegroundWindow() == game && !IsIconic(game);
    void Scan(List<Bearing> markers, Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        try
        {
            // A read is worth doing only if some non-quest marker within 66 degrees of straight
            // ahead still has no learned name. For example, a red marker at 40 degrees with no
            // entry for "red" starts one; the same marker at 80 degrees does not.
            if (!markers.Any(m => m.Color != "quest" && Math.Abs(m.Degrees) < 66
                && string.IsNullOrEmpty(options.Names.GetValueOrDefault(m.Color)))) return;
            var image = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromSurfaceAsync(surface).AsTask().GetAwaiter().GetResult();
            observed = markers; imageWidth = image.PixelWidth; imageHeight = image.PixelHeight; scanEpoch = epoch;
            reading = reader.ReadAsync(image);
        }
        catch { }
    }
    async void Tick(object? sender, EventArgs args)
    {
        if (capturing || closing || dialog) return;
        long now = Environment.TickCount64;
        if (now >= nextSearch)
        {
            // The window is searched at most every 1.2 seconds. A different window resets
            // tracking, names and the overlay, and bumps epoch.
            game = GameCapture.Find(); nextSearch = now + 1200;
            if (game != lastGame) { Pause(); tracker.Clear(); names.Clear(); epoch++; hud.Reset(); lastGame = game; }
        }
        Bind(!dialog && game != 0 && GetForegroundWindow() == game);
        if (!Active)
        {
            if (hud.IsVisible || capture != null) Pause();
            // Polls at 150 ms while inactive and at 25 ms while active, setting the interval only
            // when it differs.
            if (timer.Interval.TotalMilliseconds != 150) timer.Interval = TimeSpan.FromMilliseconds(150);
            return;
        }
        if (timer.Interval.TotalMilliseconds != 25) timer.Interval = TimeSpan.FromMilliseconds(25);
        capturing = true;
        try
        {
            if (now >= nextMove || !hud.IsVisible) { hud.Position(game); nextMove = now + 200; }
            if (!hud.IsVisible) hud.Show();
            hud.Info(auto.Remaining, hotkeyError);
            capture ??= new GameCapture(game);
            // A queued action is taken once and cleared. Auto mode may start a tip only when
            // nothing is queued and no request is running.
            int action = pending; pending = 0;
            if (action == 0 && request == null && auto.Take(now, Active)) action = 1;
            if (action == 0)
            {
                var viewer = capture;
                // A finished read is applied only if it succeeded and no reset happened since it
                // started. It is dropped either way, so a new scan can start.
                if (reading is { IsCompleted: true })
                { if (reading.IsCompletedSuccessfully && scanEpoch == epoch) { names.Observe(observed, reading.Result, imageWidth, imageHeight); hud.Learned(names.Names); } reading = null; }
                bool scan = reading == null && now >= nextScan; if (scan) nextScan = now + 1400;
                // Scans start at most every 1.4 seconds and never while a read is outstanding.
                // Scan is passed to Sample only on those ticks.
                bool ok = await Task.Run(() => viewer.Sample(scan ? Scan : null));
                if (!Active) return;
                long stamp = Environment.TickCount64;
                // Without a good frame, the radar still updates with no bearings once 450 ms have
                // passed since the last good one, so markers age instead of freezing. With the
                // last frame at 1000 and stamp at 1460, that update happens.
                if (ok || stamp - lastFrame > 450)
                {
                    if (ok) lastFrame = stamp;
                    hud.Radar(tracker.Update(ok ? viewer.Bearings : [], ok ? viewer.Direction : null, stamp));
                }
                return;
            }
            var frame = await capture.NextAsync(true);
            if (dialog) return;
            if (!Active) { Pause(); return; } // user left the game while waiting for a frame
            if (frame == null) { hud.Error(L("Kein neues Bild. Bitte erneut versuchen.", "No fresh frame. Try again.")); return; }
            if (action == 2) { hud.Pin(frame, [], true); return; }
            if (string.IsNullOrEmpty(options.Key)) { auto.Stop(); hud.Error(L("API-Schlüssel fehlt. Öffne Strg+F8.", "No API key. Open Ctrl+F8.")); return; }
            // Not awaited, so the radar keeps running while the request is out. Analyze sets
            // request before its first await, which blocks new auto tips.
            _ = Analyze(frame);
        }
        catch { auto.Stop(); capture?.Dispose(); capture = null; hud.Error(L("Spielbild fehlt. Fenstermodus prüfen.", "Capture failed. Check windowed mode.")); }
        finally { capturing = false; }
    }
    async Task Analyze(Frame frame)
    {
        // The source is published in request so Cancel can abort it. request is cleared in
        // finally.
        using var source = new CancellationTokenSource(); var ct = source.Token; request = source;
        // previous holds the HUD revision, so cloud pins are drawn only if nothing changed the HUD
        // while waiting.
        bool speaking = false; long previous = hud.Revision; hud.Loading = true;
        try
        {
            var advice = await Cloud.Analyze(options, frame, ct);
            if (!Active || ct.IsCancellationRequested) return;
            hud.ShowTip(advice.Tip);
            if (hud.Revision == previous && (advice.Map || advice.Pins.Count > 0)) hud.Pin(frame, advice.Pins, advice.Map);
            hud.Loading = false;
            if (options.Speech && options.VoiceKey.Length > 0)
            {
                speaking = true;
                // Only the first 350 characters of the tip are spoken.
                byte[] bytes = await Cloud.Speak(options, advice.Tip[..Math.Min(350, advice.Tip.Length)], ct);
                if (!Active || ct.IsCancellationRequested) return;
                player?.Dispose(); player = new SoundPlayer(new MemoryStream(bytes)); player.Play();
            }
        }
        catch (Exception error)
        {
            // Cancellation ends quietly. Any other failure stops auto mode and shows the HTTP
            // status when there is one, for example HTTP 401.
            if (ct.IsCancellationRequested) return; auto.Stop();
            string message = error is HttpRequestException { StatusCode: { } code } ? $"HTTP {(int)code}" : L("Verbindung oder Antwort prüfen", "Check connection or response");
            if (speaking) hud.Status("ElevenLabs · " + message);   // the tip is already shown, only the voice failed
            else hud.Error(options.Provider + " · " + message + " · Ctrl+F8");
        }
        finally { request = null; hud.Loading = false; }
    }
    /// <summary>
    /// closing is set first, so Tick and Active stop before the capture, hotkeys and tray are
    /// released.
    /// </summary>
    public void Dispose()
    {
        closing = true; timer.Stop(); Pause(); Bind(false); tray.Visible = false; tray.Dispose(); player?.Dispose();
    }
}
