using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs the overlay, built as Main builds it, on the one UI thread that the tests share (Mono's
/// Windows Forms hands awaited work to the first UI thread), and drives it as a person would,
/// with xdotool under Xvfb.
/// </summary>
sealed class Running : IDisposable
{
    public static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraVia-Maple-v1.txt");
    static readonly Control ui = Start();
    public readonly Overlay Form;

    static Control Start()
    {
        var ready = new ManualResetEventSlim();
        Control parking = null;
        var thread = new Thread(() => { parking = new Control(); parking.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return parking;
    }

    public Running()
    {
        Form = (Overlay)ui.Invoke((Func<Overlay>)(() => { var form = new Overlay(Settings) { SyncEnabled = true }; form.Show(); return form; }));
        Until(() => (bool)Get("started"));
    }

    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(100);
        }
    }

    public bool Ended { get { return On(() => Form.IsDisposed); } }

    public T On<T>(Func<T> read) { return (T)ui.Invoke(read); }

    public object Get(string field)
    {
        return On(() => typeof(Overlay).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form));
    }

    public Hunt Picks { get { return (Hunt)Get("picks"); } }

    public bool Shows(string window) { return On(() => ((Control)Get(window)).Visible); }

    /// <summary>
    /// The screen point at (x, y) inside a window of the form's, or inside one of its buttons.
    /// </summary>
    public Point At(Control control, int x, int y) { return On(() => control.PointToScreen(new Point(x, y))); }

    public Control Window(string field) { return (Control)Get(field); }

    public Control Button(string title) { return On(() => Form.Controls[title]); }

    public static void X(string arguments)
    {
        using (var run = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            run.WaitForExit();
        Thread.Sleep(300);
    }

    public void Click(Point p) { X(string.Format("mousemove {0} {1} click 1", p.X, p.Y)); }

    public void Click(Control control) { Click(At(control, control.Width / 2, control.Height / 2)); }

    public void Dispose()
    {
        On(() => { if (!Form.IsDisposed) { typeof(Overlay).GetField("quitting", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, true); Form.Close(); } return 0; });
    }
}

/// <summary>
/// A HUD picture with the level cell at its usual place, shown in a window titled MapleStory.
/// </summary>
sealed class Game : IDisposable
{
    readonly Process display;
    readonly string picture = Path.Combine(Path.GetTempPath(), "hud-" + Guid.NewGuid().ToString("N") + ".png");

    public Game(int level)
    {
        using (var hud = new Bitmap(640, 360))
        using (var cell = Hud.Cell(level))
        {
            using (var g = Graphics.FromImage(hud)) { g.Clear(Hud.Back); g.DrawImageUnscaled(cell, 0, 360 - 41); }
            hud.Save(picture);
        }
        display = Process.Start(new ProcessStartInfo("display", "-geometry +0+0 -title MapleStory " + picture) { UseShellExecute = false });
        Running.Until(() => { using (var find = Process.Start(new ProcessStartInfo("xdotool", "search --name ^MapleStory$") { UseShellExecute = false, RedirectStandardOutput = true })) return find.StandardOutput.ReadToEnd().Trim() != ""; });
    }

    public void Dispose()
    {
        if (!display.HasExited) display.Kill();
        display.WaitForExit();
        File.Delete(picture);
    }
}
