/*
 * Polls the client process every 125 ms and, while its main window is visible, not minimized, not
 * displaced by another of its own windows, and its marker file is fresh and starts with '1', shows
 * an owned, click-through window over the left part of its client area. While shown, each WPF
 * render frame maps the cursor into wall coordinates, lets PosterRails find the card under it,
 * advances rail travel and colour fades, and repaints through OnRender. PosterRails loads
 * wall.json and every card image once, and is dropped three seconds after the wall hides, so a
 * later showing reloads it. The game exiting, or any exception in a tick, shuts the application
 * down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

// Shows the poster wall over the native client's login screen. The wall talks to
// the native process only through its marker file and takes no input itself.
internal sealed class LoginFilm : FrameworkElement {
    /// <summary>
    /// Mirrors the Win32 POINT layout for the P/Invoke calls below.
    /// </summary>
    private struct Pt { public int X; public int Y; }
    /// <summary>
    /// Mirrors the Win32 RECT layout: X, Y, X2, Y2 are left, top, right, bottom.
    /// </summary>
    private struct Rect { public int X; public int Y; public int X2; public int Y2; }

    private readonly Window pane;
    private readonly Process game;
    private readonly string marker;
    private readonly string folder;
    private PosterRails rails;
    /// <summary>
    /// owner is the client's main window, re-read on every tick; window is the pane's handle,
    /// created once and then reused.
    /// </summary>
    private IntPtr owner, window;
    /// <summary>
    /// Screen position and physical size last applied with SetWindowPos; Frame divides by them to
    /// turn cursor pixels into layout units.
    /// </summary>
    private Pt origin;
    private int physicalWidth, physicalHeight;
    private bool rendering;
    /// <summary>
    /// Zero means the next frame advances the rails by nothing, so time spent hidden is never added
    /// to travel.
    /// </summary>
    private TimeSpan previous;
    private DateTime hiddenSince;

    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out Rect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref Pt pt);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Pt pt);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Pt pt);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flag);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int ht, uint flags);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int index, int value);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    private LoginFilm(Process process, string client, string cards) {
        game = process;
        // The PID in the name gives each client instance its own marker.
        marker = Path.Combine(client, "login-wall-" + game.Id + ".state");
        folder = cards;
        pane = new Window {
            Content = this, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowActivated = false, ShowInTaskbar = false, Focusable = false,
            Background = Brushes.Black, Width = 10, Height = 10
        };
        IsHitTestVisible = false;
        ClipToBounds = true;
        // Poster cards are scaled every frame, so the cheaper filter is used.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        var timer = new DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(125)
        };
        // Any exception in a tick ends the whole application rather than leaving a stale wall.
        timer.Tick += delegate {
            try { Tick(); }
            catch (Exception) { Finish(); }
        };
        timer.Start();
    }

    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);
        if (rails != null) rails.Draw(dc);
    }

    private void Frame(object sender, EventArgs e) {
        TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once with the same RenderingTime; repeats are skipped so
        // the rails don't advance twice.
        if (now == previous || ActualWidth <= 0 || ActualHeight <= 0) return;
        rails.Layout(ActualWidth, ActualHeight);
        // The cursor counts only when it is over the wall and no other window covers it.
        Pt cursor;
        bool inside = GetCursorPos(out cursor) && cursor.X >= origin.X && cursor.Y >= origin.Y &&
            cursor.X < origin.X + physicalWidth && cursor.Y < origin.Y + physicalHeight;
        if (inside) {
            // WindowFromPoint may return a child window, so its root is compared with the client
            // and the pane.
            IntPtr top = GetAncestor(WindowFromPoint(cursor), 2); // GA_ROOT
            inside = top == owner || top == window;
        }
        // Example: 100 physical pixels right of origin, with physicalWidth 864 and ActualWidth
        // 576, gives 100 * 576 / 864 = 66.7 layout units; -1 clears the hover.
        rails.Hover(inside ? (cursor.X - origin.X) * ActualWidth / physicalWidth : -1,
                    inside ? (cursor.Y - origin.Y) * ActualHeight / physicalHeight : -1);
        rails.Advance(previous == TimeSpan.Zero ? 0 : (now - previous).TotalSeconds);
        previous = now;
        InvalidateVisual();
    }

    private void HideWall() {
        if (rendering) {
            CompositionTarget.Rendering -= Frame;
            rendering = false;
            hiddenSince = DateTime.UtcNow;
            previous = TimeSpan.Zero;
            pane.Hide();
        }
        // Runs on every hidden tick; keeping the rails for 3 seconds means a brief hide doesn't
        // reload all the images.
        if (rails != null && (DateTime.UtcNow - hiddenSince).TotalSeconds > 3) {
            rails = null;
            InvalidateVisual();
        }
    }

    private void Finish() {
        if (rendering) CompositionTarget.Rendering -= Frame;
        try {
            pane.Close();
            // The marker is deleted only once the game has exited; IOException is swallowed so
            // Shutdown still runs.
            if (game.HasExited) File.Delete(marker);
        } catch (IOException) { }
        Application.Current.Shutdown();
    }

    // The marker counts only while it is fresh and starts with '1'.
    private bool Active() {
        if (!File.Exists(marker)) return false;
        // A marker not rewritten within the last 1.1 s counts as inactive, so a writer that stops
        // updating it hides the wall.
        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(marker)).TotalSeconds > 1.1) return false;
        try {
            // Sharing read, write and delete keeps this read from blocking the native process as
            // it rewrites or removes the file; an empty file reads -1 and counts as inactive.
            using (var stream = new FileStream(marker, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
                return stream.ReadByte() == '1';
        } catch (IOException) {
            return false;
        }
    }

    private void Tick() {
        if (game.HasExited) { Finish(); return; }
        // Process caches MainWindowHandle, so it must be refreshed before it is read.
        game.Refresh();
        owner = game.MainWindowHandle;
        uint foregroundPid;
        IntPtr foreground = GetForegroundWindow();
        GetWindowThreadProcessId(foreground, out foregroundPid);
        // Step aside while another window of the game itself is in the foreground.
        if (owner == IntPtr.Zero || !IsWindowVisible(owner) || (foregroundPid == game.Id &&
            foreground != owner) || IsIconic(owner) || !Active()) { HideWall(); return; }
        Rect bounds; Pt screen = new Pt();
        // If either call fails, the tick leaves the wall exactly as it was.
        if (!GetClientRect(owner, out bounds) || !ClientToScreen(owner, ref screen)) return;
        if (rails == null) rails = new PosterRails(folder);
        if (window == IntPtr.Zero) {
            var helper = new System.Windows.Interop.WindowInteropHelper(pane);
            // Owning the pane keeps it above the client; the handle is created before any Show so
            // the styles below apply first.
            helper.Owner = owner; window = helper.EnsureHandle();
            // Never take focus or accept input, and stay out of the task switcher.
            SetWindowLong(window, -20 /* GWL_EXSTYLE */,
                GetWindowLong(window, -20) | 0x00080000 | 0x08000000 | 0x20 | 0x80);
            // A layered window needs attributes before it is drawn; alpha 255 keeps it fully
            // opaque while still click-through.
            SetLayeredWindowAttributes(window, 0, 255, 0x00000002);
        }
        // The wall covers the left 432 of every 800 client pixels, at full height.
        int pw = (int)Math.Round(bounds.X2 * 432.0 / 800);
        if (!rendering) {
            pane.Show(); rendering = true; previous = TimeSpan.Zero;
            CompositionTarget.Rendering += Frame;
        }
        if (origin.X != screen.X || origin.Y != screen.Y || physicalWidth != pw ||
            physicalHeight != bounds.Y2) {
            origin = screen; physicalWidth = pw; physicalHeight = bounds.Y2;
            // 0x0014 keeps the z-order and doesn't activate; the pane is only moved when its
            // position or size actually changes.
            SetWindowPos(window, IntPtr.Zero, screen.X, screen.Y, pw, bounds.Y2, 0x0014);
        }
    }

    // Takes the PID of the patched client and attaches only to that executable.
    [STAThread]
    public static void Main(string[] args) {
        try {
            // Per-monitor awareness makes the client rect and the cursor use the same physical
            // pixels; where that function is missing, the older call is used instead.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4) /* PER_MONITOR_AWARE_V2 */); }
            catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
            int pid;
            if (args.Length != 1 || !int.TryParse(args[0], out pid)) return;
            using (Process game = Process.GetProcessById(pid)) {
                string client = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "../client-patched"));
                // Only the Client.exe inside client-patched next to this program is accepted,
                // compared without case; any other PID exits silently.
                if (!string.Equals(game.MainModule.FileName, Path.Combine(client, "Client.exe"),
                    StringComparison.OrdinalIgnoreCase)) return;
                // The pane is shown, hidden and closed repeatedly, so only Finish may end the
                // application.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                var film = new LoginFilm(game, client,
                    Path.Combine(client, "res/uiRes/loginWall"));
                app.Run();
                // Keeps the LoginFilm, and with it the timer's handler, alive until Run returns.
                GC.KeepAlive(film);
            }
        } catch (InvalidOperationException) {
        } catch (ArgumentException) {
        } catch (System.ComponentModel.Win32Exception) {
        } catch (IOException) {
        }
    }
}

/// <summary>
/// Three tilted rails of cards, each rail's travel in card units, with per-slot colour fades and
/// hit testing in the same rotated frame that Draw uses.
/// </summary>
internal sealed class PosterRails {
    internal sealed class Book {
        /// <summary>
        /// width and height are the card size in still-image pixels, used as both crop size and
        /// aspect ratio.
        /// </summary>
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// orders[band] lists indexes into cards, one list per rail; the list length is that rail's
        /// cycle length n.
        /// </summary>
        public int[][] orders { get; set; }
        public double[] secondsPerCard { get; set; }
        public double[] phases { get; set; }
        public Card[] cards { get; set; }
    }
    internal sealed class Card {
        internal BitmapSource gray, color; internal BitmapSource[] poses;
        public string name { get; set; }
        public string motion { get; set; }
        /// <summary>
        /// mono and base are top-left offsets of the gray and colour crops in the still; patch is
        /// x, y, width, height of the animated region inside a card.
        /// </summary>
        public int[] mono { get; set; }
        public int[] @base { get; set; }
        public int[] patch { get; set; }
        public int[][] frames { get; set; }
        public double period { get; set; }
    }

    private const double angle = -10;
    private static readonly double cos = Math.Cos(angle * Math.PI / 180), sin = Math.Sin(angle * Math.PI / 180);
    private const double gap = 10;
    private readonly Book book;
    /// <summary>
    /// travel[band] is the rail's position in cards, kept in [0, n); the column at travel sits at
    /// the centre.
    /// </summary>
    private readonly double[] travel;
    /// <summary>
    /// color[band][i] is the 0..1 colour fade of slot i in that rail's order list.
    /// </summary>
    private readonly double[][] color;
    private double elapsed, width, height, cardWidth, cardHeight, step, pitch;
    private int heldColumn;
    private readonly Brush background = Ink(23, 42, 46), border = Ink(153, 140, 111);
    private int held = -1;

    private static Brush Ink(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush;
    }

    private static BitmapSource Load(string path) {
        using (var file = File.OpenRead(path)) {
            var image = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            image.Freeze(); return image;
        }
    }

    private static BitmapSource Crop(BitmapSource src, int[] p, int w, int h) {
        var crop = new CroppedBitmap(src, new Int32Rect(p[0], p[1], w, h)); crop.Freeze(); return crop;
    }

    internal PosterRails(string folder) {
        book = new JavaScriptSerializer().Deserialize<Book>(File.ReadAllText(Path.Combine(folder, "wall.json")));
        // Cloned so the loaded phases themselves are never changed.
        travel = (double[])book.phases.Clone();
        color = new double[3][];
        for (int band = 0; band < 3; band++) color[band] = new double[book.orders[band].Length];
        foreach (Card card in book.cards) {
            var still = Load(Path.Combine(folder, card.name + ".jpg"));
            var atlas = Load(Path.Combine(folder, card.motion));
            card.gray = Crop(still, card.mono, book.width, book.height);
            card.color = Crop(still, card.@base, book.width, book.height);
            card.poses = new BitmapSource[card.frames.Length];
            // Frames at the same atlas position share one cropped bitmap.
            var crops = new Dictionary<long, BitmapSource>();
            for (int i = 0; i < card.frames.Length; i++) {
                int[] at = card.frames[i];
                // X goes in the high 32 bits; the uint cast stops a negative Y from sign-extending
                // over X, e.g. (3, 5) packs to 3 << 32 | 5.
                long key = (long)at[0] << 32 | (uint)at[1];
                BitmapSource pose;
                if (!crops.TryGetValue(key, out pose)) {
                    pose = Crop(atlas, at, card.patch[2], card.patch[3]);
                    crops.Add(key, pose);
                }
                card.poses[i] = pose;
            }
        }
    }

    private static int Mod(int n, int length) {
        // Wraps negatives too: Mod(-1, 5) is (-1 + 5) % 5 = 4.
        return (n % length + length) % length;
    }

    private static int Nearest(double value) {
        // Halves always round up, so Nearest(-0.5) is 0 and Nearest(2.5) is 3, unlike Math.Round.
        return (int)Math.Floor(value + 0.5);
    }

    internal void Layout(double w, double h) {
        width = w; height = h; if (w <= 0 || h <= 0) return;
        // Height of the view measured across the tilted rails; three cards plus two gaps fill it.
        // At 576 by 600 that is 100.0 + 590.9 = 690.9, so cardHeight is (690.9 - 20) / 3 = 223.6.
        double need = Math.Abs(sin) * w + cos * h;
        cardHeight = (need - 20 * h / 600) / 3;
        cardWidth = cardHeight * book.width / book.height;
        step = cardWidth + gap * h / 600;
        pitch = cardHeight + gap * h / 600;
    }

    internal void Hover(double x, double y) {
        held = -1;
        if (x < 0 || y < 0 || x >= width || y >= height || step <= 0) return;
        x -= width / 2; y -= height / 2;
        // Undoes Draw's rotation about the centre: u runs along the rails, v across them.
        double u = cos * x + sin * y, v = -sin * x + cos * y;
        // Rails sit at v = (band - 1) * pitch, so v near -pitch gives band 0; points in the gaps
        // between rails are rejected.
        int band = Nearest(v / pitch) + 1;
        if (band < 0 || band > 2 || Math.Abs(v - (band - 1) * pitch) > cardHeight / 2) return;
        // A card at column c sits at u = (c - travel) * step, so c is about u / step + travel; the
        // column stays unwrapped until Advance applies Mod.
        int column = Nearest(u / step + travel[band]);
        if (Math.Abs(u - (column - travel[band]) * step) > cardWidth / 2) return;
        held = band;
        heldColumn = column;
    }

    internal void Advance(double dt) {
        // Clamping to 0.12 s stops a stalled frame from making the rails jump.
        dt = Math.Min(0.12, Math.Max(0, dt)); elapsed += dt;
        for (int band = 0; band < 3; band++) {
            int n = color[band].Length;
            // Adding n before % keeps travel non-negative; the held rail stands still.
            if (band != held) travel[band] = (travel[band] + dt / book.secondsPerCard[band] + n) % n;
            // The hovered card lights up; with nothing hovered, the rails take turns
            // lighting their centre card.
            int lit = -1;
            if (band == held) lit = Mod(heldColumn, n);
            else if (held < 0 && (int)(elapsed / 4.8) % 3 == band) lit = Mod(Nearest(travel[band]), n);
            for (int i = 0; i < n; i++) {
                double target = i == lit ? 1 : 0;
                // Exponential approach: at dt 0.016 and rate 7, each frame closes 1 - e^-0.112,
                // about 10.6% of the remaining gap; the held rail fades faster than 2.6.
                color[band][i] += (target - color[band][i]) * (1 - Math.Exp(-dt * (held == band ? 7 : 2.6)));
            }
        }
    }

    internal void Draw(DrawingContext dc) {
        // Rect here is the WPF rectangle with a width and height, not LoginFilm's nested struct.
        dc.DrawRectangle(background, null, new Rect(0, 0, width, height));
        if (step <= 0) return;
        dc.PushTransform(new TranslateTransform(width / 2, height / 2));
        dc.PushTransform(new RotateTransform(angle));
        // Columns needed on each side of the centre to cover the view's width along the rails,
        // plus one for the partly visible card at each end.
        int reach = (int)Math.Ceiling((width * cos + height * Math.Abs(sin)) / (2 * step)) + 1;
        for (int band = 0; band < 3; band++) {
            int center = Nearest(travel[band]);
            for (int column = center - reach; column <= center + reach; column++) {
                // The same wrapped index picks both the card and its fade, so every repeat of a
                // slot lights up together.
                int index = Mod(column, color[band].Length);
                Card card = book.cards[book.orders[band][index]];
                double x = (column - travel[band]) * step - cardWidth / 2;
                double y = (band - 1) * pitch - cardHeight / 2;
                var place = new Rect(x, y, cardWidth, cardHeight);
                dc.DrawRectangle(border, null, new Rect(x - 1, y - 1, cardWidth + 2, cardHeight + 2));
                double lit = color[band][index];
                // Nearly invisible layers are skipped; gray is drawn over colour at opacity 1 -
                // lit, so the two cross-fade.
                if (lit > 0.004) {
                    dc.DrawImage(card.color, place);
                    // Converts the patch offsets from still-image pixels to the card's drawn size.
                    double zoom = cardWidth / book.width;
                    // Time-selected frame, not an accumulated float, so it loops exactly.
                    int frame = (int)((elapsed % card.period) / card.period * card.poses.Length);
                    dc.DrawImage(card.poses[frame], new Rect(x + card.patch[0] * zoom,
                        y + card.patch[1] * zoom, card.patch[2] * zoom, card.patch[3] * zoom));
                }
                if (lit < 0.996) {
                    if (lit > 0.004) dc.PushOpacity(1 - lit);
                    dc.DrawImage(card.gray, place);
                    if (lit > 0.004) dc.Pop();
                }
            }
        }
        // Pops the rotation, then the translation.
        dc.Pop(); dc.Pop();
    }
}
