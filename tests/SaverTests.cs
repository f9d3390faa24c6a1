using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// The saver started through its entry point, as Windows starts it, under Mono and an X display.
public class SaverTests
{
    static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ndr.log");
    // Mono posts the quit of Application.Exit to a window of the thread that first used WinForms, so the
    // info box and full-screen runs all take place on that one thread.
    static readonly BlockingCollection<Action> UiThread;

    static SaverTests()
    {
        var queue = UiThread = new BlockingCollection<Action>();
        var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            Application.DoEvents();
            ready.Set();
            foreach (var work in queue.GetConsumingEnumerable()) work();
        }) { IsBackground = true }.Start();
        ready.Wait();
    }

    public SaverTests()
    {
        Environment.SetEnvironmentVariable("NDR_LOG", "1");
        Environment.SetEnvironmentVariable("NDR_NOEXIT", null);
        File.Delete(LogFile);
    }

    // Runs Main; every 100 ms `tick` gets the open forms and the ms since one was first seen.
    static void RunMain(Action<Form[], double> tick, params string[] args)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            DateTime? seen = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var forms = Application.OpenForms.Cast<Form>().ToArray();
                if (forms.Length > 0 && seen == null) seen = DateTime.Now;
                try { tick(forms, seen == null ? -1 : (DateTime.Now - seen.Value).TotalMilliseconds); }
                catch (Exception ex) { error = ex; Application.Exit(); }
            };
            timer.Start();
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            done.Set();
        });
        Assert.True(done.Wait(15000), "Main did not return");
        if (error != null) throw error;
    }

    // A preview leaves its 500 ms timer running, so each runs on a thread of its own; true if a form opened.
    static bool PreviewShowsForm(params string[] args)
    {
        var run = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true };
        var clock = Stopwatch.StartNew();
        bool sawForm = false;
        run.Start();
        while (!run.Join(50))
        {
            sawForm |= Application.OpenForms.Count > 0;
            Assert.True(clock.ElapsedMilliseconds < 10000, "the preview did not end");
        }
        return sawForm;
    }

    static void Raise(Control target, string on, EventArgs e)
    {
        typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { e });
    }

    // A move this far from the pointer: Mono may report a move at the pointer as the form appears, and a first move sets the baseline.
    static MouseEventArgs Mouse(int dx, int dy) { var p = Cursor.Position; return new MouseEventArgs(MouseButtons.None, 0, p.X + dx, p.Y + dy, 0); }

    static string LastLogLine() { return File.ReadAllLines(LogFile).Last(); }

    [Fact]
    public void InfoBoxShowsUntilClosed()
    {
        string caption = null;
        RunMain((forms, ms) => { if (forms.Length > 0) { caption = forms[0].Text; forms[0].Close(); } });
        Assert.Equal("Neon Drift · Reverie", caption);
    }

    [Fact]
    public void PreviewNeedsANumericHandleAndEndsWithoutTheHostWindow()
    {
        Assert.False(PreviewShowsForm("/p:abc"));
        Assert.True(PreviewShowsForm("/p", "1"));
    }

    [Fact]
    public void PreviewEndsWithZeroWhenTheHostCloses()
    {
        string host = Path.Combine(Program.AppDir(), "../../../../stubs/preview-host");
        var run = Process.Start(new ProcessStartInfo(host, "5 mono " + typeof(Program).Assembly.Location) { UseShellExecute = false });
        Assert.True(run.WaitForExit(9000), "the preview outlived its host");
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void WithoutPageOnlyThePrimaryShowsTheNotice()
    {
        var env = Task.FromResult<CoreWebView2Environment>(null);
        using (var primary = new SaverForm(new Rectangle(0, 0, 320, 200), true, "missing.html", env))
        using (var other = new SaverForm(new Rectangle(320, 0, 320, 200), false, "missing.html", env))
        {
            primary.Show(); other.Show();
            Assert.IsType<Label>(primary.Controls.Cast<Control>().Single());
            Assert.Empty(other.Controls);
        }
        Assert.Contains("no env or html: missing.html", File.ReadAllText(LogFile));
    }

    [Fact]
    public void FullScreenShowsTheNoticeAndWakesOnAMoveOverIt()
    {
        RunMain((forms, ms) =>
        {
            if (ms < 0 || forms[0].Controls.Count == 0 || ms > 300 && ms < 1500) return;
            var notice = forms[0].Controls[0];
            if (ms <= 300)
            {
                // Not armed yet: the key is ignored and the first move only sets the baseline.
                Raise(forms[0], "OnKeyDown", new KeyEventArgs(Keys.A));
                Raise(notice, "OnMouseMove", Mouse(0, 0));
                Raise(notice, "OnMouseMove", Mouse(200, 200));
                return;
            }
            Raise(notice, "OnMouseMove", Mouse(6, 6));
            Assert.DoesNotContain("exit:", File.ReadAllText(LogFile));
            Raise(notice, "OnMouseMove", Mouse(7, 6));
        }, "/s");
        Assert.Contains("init error (showing fallback)", File.ReadAllText(LogFile));
        Assert.EndsWith("exit: form mouse", LastLogLine());
    }

    [Fact]
    public void FullScreenEndsOnAKeyOnceArmed()
    {
        RunMain((forms, ms) => { if (ms > 1500) Raise(forms[0], "OnKeyDown", new KeyEventArgs(Keys.A)); }, "/s");
        Assert.EndsWith("exit: form key", LastLogLine());
    }

    [Fact]
    public void NoExitKeepsFullScreenRunning()
    {
        Environment.SetEnvironmentVariable("NDR_NOEXIT", "1");
        RunMain((forms, ms) =>
        {
            if (ms < 1500) return;
            Raise(forms[0], "OnKeyDown", new KeyEventArgs(Keys.A));
            Assert.NotEmpty(Application.OpenForms);
            Environment.SetEnvironmentVariable("NDR_NOEXIT", null);
            Program.Quit("test over");
        }, "/s");
        Assert.EndsWith("exit: test over", LastLogLine());
    }
}
