/*
 * Runs a screen saver: Main reads the launch switch and either shows an info box, embeds a small
 * drawn preview in a given window handle, or opens one borderless topmost SaverForm per monitor.
 * All saver forms share one WebView2 environment task started in Main. Each form awaits that task,
 * loads reverie.html with query flags, and shows a text notice if the runtime or file is missing.
 * Input on any form, or any message from the page, calls Program.Quit, which ends the single
 * message loop. Environment variables turn on logging, suppress exiting, or save a screenshot.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Neon Drift · Reverie — Windows screen saver (.scr).
// Reverie II: a WebView2 (Chromium) host that plays reverie.html full-screen on every monitor.
// Launch conventions: /s full screen · /p <hwnd> preview · anything else shows the info box.
// Mouse move / key / click closes it.
static class Program
{
    static Task<CoreWebView2Environment> env;

    [STAThread]
    static void Main(string[] args)
    {
        // Called before any window or Screen query so monitor bounds come back in physical pixels
        // rather than scaled coordinates.
        SetProcessDPIAware();
        Application.EnableVisualStyles();

        // With no arguments the mode defaults to "/c", which lands in the info box branch; only
        // the switch is lowercased, not a separate handle argument.
        string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "/c";
        // The handle can arrive as a second argument or glued to the switch: "/p:12345" has ':' at
        // index 2 and length over 3, so param becomes "12345".
        string param = args.Length > 1 ? args[1] : (mode.Length > 3 && mode[2] == ':') ? mode.Substring(3) : null;

        if (mode.StartsWith("/p")) { Preview(param); return; }
        // Any switch not starting with "/s" (including "/c") shows the info box and exits without
        // opening a window.
        if (!mode.StartsWith("/s"))
        {
            MessageBox.Show(
                "Neon Drift · Reverie\n\n" +
                "Reverie II: twenty-four slow, dreamlike neon line-art scenes of the future (30-minute loop).\n" +
                "There are no settings. Move the mouse or press a key to wake.\n\n" +
                "Installed from:\n" + AppDir(),
                "Neon Drift · Reverie", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string html = Path.Combine(AppDir(), "reverie.html");
        string userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NeonDriftReverie", "WebView2");
        // A synchronous failure to start creation leaves env null, which every SaverForm treats as
        // "show the fallback notice"; a later fault surfaces when the task is awaited in Init.
        try { env = CoreWebView2Environment.CreateAsync(null, userData, null); }
        catch { env = null; }

        // Forms are all built before any is shown, and Application.Run without a form keeps the
        // loop alive until Quit calls Application.Exit.
        var forms = new System.Collections.Generic.List<Form>();
        foreach (var screen in Screen.AllScreens)
            forms.Add(new SaverForm(screen.Bounds, screen.Primary, html, env));
        Cursor.Hide();
        foreach (var f in forms) f.Show();
        Application.Run();
    }

    public static void Log(string m)
    {
        // Logging is off unless NDR_LOG is set; write failures are swallowed so logging can never
        // stop the saver.
        if (Environment.GetEnvironmentVariable("NDR_LOG") == null) return;
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ndr.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + Environment.NewLine); } catch { }
    }

    public static void Quit(string why)
    {
        // Setting NDR_NOEXIT makes every wake trigger a no-op, leaving the saver running.
        if (Environment.GetEnvironmentVariable("NDR_NOEXIT") != null) return;
        if (Environment.GetEnvironmentVariable("NDR_LOG") != null)
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ndr.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " exit: " + why + Environment.NewLine); } catch { }
        Application.Exit();
    }

    public static string AppDir()
    {
        return Path.GetDirectoryName(typeof(Program).Assembly.Location);
    }

    static void Preview(string hwndText)
    {
        IntPtr parent;
        long h;
        // A missing or non-numeric handle returns straight away, so the process ends without
        // drawing anything.
        if (hwndText == null || !long.TryParse(hwndText, out h)) return;
        parent = new IntPtr(h);

        var form = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Void, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual };
        Paint(form);
        form.Load += (s, e) =>
        {
            SetParent(form.Handle, parent);
            const int GWL_STYLE = -16, WS_CHILD = 0x40000000;
            // Adds WS_CHILD and masks off the top bit (WS_POPUP) so the form behaves as a child
            // inside the preview window.
            SetWindowLong(form.Handle, GWL_STYLE, (GetWindowLong(form.Handle, GWL_STYLE) | WS_CHILD) & 0x7FFFFFFF);
            RECT rc; GetClientRect(parent, out rc);
            form.Location = new Point(0, 0);
            // Fills the parent's client area; for example a 152×112 client rect gives a 152×112
            // form at 0,0.
            form.Size = new Size(rc.R - rc.L, rc.B - rc.T);
        };
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        // Polls twice a second and exits once the host window has been destroyed, since nothing
        // else ends the preview loop.
        t.Tick += (s, e) => { if (!IsWindow(parent)) Application.Exit(); };
        t.Start();
        Application.Run(form);
    }

    // Preview drawing: concentric neon ellipses and the title
    static void Paint(Form f)
    {
        f.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int w = f.ClientSize.Width, h = f.ClientSize.Height;
            // Seven ellipses centred at 42% height, each 2.8r wide and 2r tall with r = 0.06·h·i;
            // at h = 112 the outermost has r ≈ 47, so about 132×94 pixels.
            using (var pen = new Pen(Color.FromArgb(160, 95, 230, 255)))
                for (int i = 1; i <= 7; i++) { float r = h * 0.06f * i; g.DrawEllipse(pen, w / 2f - r * 1.4f, h * 0.42f - r, r * 2.8f, r * 2f); }
            // Font size is h/14 but never under 7 points; the title is centred horizontally with
            // its top at 78% of the height.
            using (var b = new SolidBrush(Color.FromArgb(255, 162, 74)))
            using (var font = new Font("Segoe UI", Math.Max(7f, h / 14f), FontStyle.Bold))
            {
                var sz = g.MeasureString("NEON DRIFT · REVERIE II", font);
                g.DrawString("NEON DRIFT · REVERIE II", font, b, (w - sz.Width) / 2f, h * 0.78f);
            }
        };
    }

    /// <summary>
    /// Field order must match the Win32 left, top, right, bottom layout for GetClientRect to fill
    /// it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int idx, int v);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int idx);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);

    /// <summary>
    /// Shared near-black colour for the preview, the saver forms and the WebView2 default
    /// background, so areas not yet painted by the page look the same.
    /// </summary>
    public static readonly Color Void = ColorTranslator.FromHtml("#03050a");
}

// ---- One WebView2 host per monitor ----
class SaverForm : Form
{
    readonly string html;
    readonly bool primary;
    readonly Task<CoreWebView2Environment> env;
    /// <summary>
    /// Baseline for wake-by-mouse; set by the first move event and never updated afterwards.
    /// </summary>
    Point? firstMouse;
    readonly DateTime started = DateTime.Now;

    public SaverForm(Rectangle bounds, bool primary, string html, Task<CoreWebView2Environment> env)
    {
        this.html = html; this.primary = primary; this.env = env;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        BackColor = Program.Void;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        // Init runs after the window handle exists; async void-style handler, so its exceptions
        // are caught inside Init.
        Load += async (s, e) => await Init();
        MouseMove += (s, e) =>
        {
            if (firstMouse == null) { firstMouse = e.Location; return; }
            // Manhattan distance from the baseline: moving from (100,100) to (108,106) gives 14,
            // which is over 12 and quits. Moves during the grace period are ignored, but the
            // baseline stays, so the next move after arming still counts.
            if (Math.Abs(e.X - firstMouse.Value.X) + Math.Abs(e.Y - firstMouse.Value.Y) > 12 && Armed())
                Program.Quit("form mouse");
        };
        MouseDown += (s, e) => { if (Armed()) Program.Quit("form click"); };
        KeyDown += (s, e) => { if (Armed()) Program.Quit("form key"); };
    }

    /// <summary>
    /// Gives 1.2 seconds after the form was created before any input can close it.
    /// </summary>
    bool Armed() { return (DateTime.Now - started).TotalMilliseconds > 1200; }

    async Task Init()
    {
        Program.Log("form init bounds=" + Bounds + " visible=" + Visible);
        // Each form decides on its own; only the primary form's fallback shows text.
        if (env == null || !File.Exists(html)) { Program.Log("no env or html: " + html); ShowFallback(); return; }
        try
        {
            // Every form awaits the same shared task, so the environment and its user-data folder
            // are created once for all monitors.
            var ev = await env;
            var wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Program.Void };
            Controls.Add(wv);
            await wv.EnsureCoreWebView2Async(ev);
            var st = wv.CoreWebView2.Settings;
            st.AreDefaultContextMenusEnabled = false;
            st.AreDevToolsEnabled = false;
            st.IsStatusBarEnabled = false;
            st.IsZoomControlEnabled = false;
            // Saver mode: captions are shown only on the primary monitor.
            wv.CoreWebView2.WebMessageReceived += (s, a) => Program.Quit("page: " + a.TryGetWebMessageAsString());
            wv.CoreWebView2.ProcessFailed += (s, a) => Program.Quit("process failed: " + a.ProcessFailedKind);
            string url = new Uri(html).AbsoluteUri + "?saver" + (primary ? "" : "&captions=0") + "#saver";
            wv.CoreWebView2.NavigationCompleted += (s, a) => Program.Log("nav done ok=" + a.IsSuccess + " " + a.WebErrorStatus + " bounds=" + Bounds);
            // Debug capture on the primary monitor only: six seconds after each completed
            // navigation, writes a PNG of the page to the temp folder.
            if (primary && Environment.GetEnvironmentVariable("NDR_SHOT") != null)
                wv.CoreWebView2.NavigationCompleted += async (s, a) =>
                {
                    await Task.Delay(6000);
                    using (var fs = File.Create(Path.Combine(Path.GetTempPath(), "ndr_shot.png")))
                        await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                    Program.Log("shot saved");
                };
            Program.Log("navigate " + url);
            wv.CoreWebView2.Navigate(url);
            // Focus goes to the WebView2 so key presses reach the page rather than the form.
            wv.Focus();
        }
        catch (Exception ex) { Program.Log("init error (showing fallback): " + ex.Message); ShowFallback(); }
    }

    void ShowFallback()
    {
        Controls.Clear();
        // Secondary monitors stay blank; with no controls there, the loop below hooks nothing and
        // the form's own handlers get the input directly.
        if (primary)
            Controls.Add(new Label
            {
                Text = "NEON DRIFT · REVERIE\n\nThe Microsoft Edge WebView2 Runtime is needed to play this screensaver.\n" +
                       "https://developer.microsoft.com/microsoft-edge/webview2/",
                ForeColor = ColorTranslator.FromHtml("#7d8fa3"), BackColor = Program.Void,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Consolas", 11f)
            });
        // The notice fills the form, so its mouse input goes to the form's own handlers.
        foreach (Control c in Controls) { c.MouseMove += (s, e) => OnMouseMove(e); c.MouseDown += (s, e) => OnMouseDown(e); }
    }
}
