/*
 * Drives the overlay with real X input. xUnit builds a new instance for each test, so each starts
 * with no credential and no settings file, with a level-275 HUD window that Dispose closes.
 * Started waits until the level is read and the mode window shows, so clicks land on a ready
 * layout. The tests cover the single-copy lock, waiting for a game window, the mode menu and its
 * settings line, the gear's exit menu, folding, a drag that survives a restart, and the Ctrl+F8
 * hotkey.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

/// <summary>
/// The overlay under Xvfb, through its windows and the Win32 stand-in, with a HUD picture at 275.
/// </summary>
public class OverlayTests : IDisposable
{
    readonly Game game = new Game(275);

    public OverlayTests()
    {
        if (File.Exists(Nexon.Credential)) File.Delete(Nexon.Credential);
        if (File.Exists(Running.Settings)) File.Delete(Running.Settings);
    }

    public void Dispose() { game.Dispose(); }

    static Running Started()
    {
        var app = new Running();
        Running.Until(() => app.Picks.Level == 275 && app.Shows("mode"));
        return app;
    }

    [Fact]
    public void MainEndsAtOnceWhileAnotherCopyRuns()
    {
        bool owns;
        // Holding this named mutex looks like a running copy; Main must then return within five
        // seconds instead of starting its message loop.
        using (new Mutex(true, @"Local\PelraVia-Maple-Hunt-v1", out owns))
        {
            var main = new Thread(Overlay.Main);
            main.Start();
            Assert.True(main.Join(5000));
        }
    }

    [Fact]
    public void StartShowsGripCardAndHintAndTheCardFollowsTheLevelOnScreen()
    {
        // Closes the shared game window so the overlay starts with none; reopening it must clear
        // the wait reason once the level is read.
        game.Dispose();
        using (var app = new Running())
        {
            Running.Until(() => app.Picks.WaitReason == "게임 창 없음");
            Assert.True(app.Shows("card") && app.Shows("edge") && app.Shows("hint"));
            Assert.False(app.Shows("bar"));
            using (new Game(275))
            {
                Running.Until(() => app.Picks.Level == 275);
                Assert.Equal("봄바람 머무는 곳 3", app.Picks.Current.Name);
                Assert.Equal("", app.Picks.WaitReason);
            }
        }
    }

    [Fact]
    public void TheModeMenuSavesEasyTerrainAndEscapeClosesIt()
    {
        using (var app = Started())
        {
            app.Click(app.Window("mode"));
            // Both flags true means the mode menu is open with its choices; the gear below opens
            // the menu with choosing false.
            Running.Until(() => (bool)app.Get("editing") && (bool)app.Get("choosing"));
            app.Click(app.Button("편한 지형"));
            Running.Until(() => app.Picks.Easy && !(bool)app.Get("editing"));
            // The terrain choice is stored on the sixth line of the settings file, and choosing it
            // changes the current pick.
            Assert.Equal("easy", File.ReadAllLines(Running.Settings)[5]);
            Assert.Equal("봄바람 머무는 곳 1", app.Picks.Current.Name);
            app.Click(app.Window("mode"));
            Running.Until(() => (bool)app.Get("editing"));
            Running.X("key Escape");
            Running.Until(() => !(bool)app.Get("editing"));
        }
    }

    [Fact]
    public void TheGearOpensTheExitMenuWhoseButtonEndsTheProgram()
    {
        using (var app = Started())
        {
            // The grip's spots: the gear near the top at (14, 15), the fold toggle low at (14,
            // 85), and the drag handle in the middle at (14, 50).
            app.Click(app.At(app.Window("edge"), 14, 15));
            Running.Until(() => (bool)app.Get("editing") && !(bool)app.Get("choosing"));
            app.Click(app.Button("프로그램 종료"));
            Running.Until(() => app.Ended);
        }
    }

    [Fact]
    public void TheGripsLowerPartFoldsAndUnfoldsTheCard()
    {
        using (var app = Started())
        {
            app.Click(app.At(app.Window("edge"), 14, 85));
            Running.Until(() => !app.Shows("card") && !app.Shows("mode"));
            app.Click(app.At(app.Window("edge"), 14, 85));
            Running.Until(() => app.Shows("card") && app.Shows("mode"));
        }
    }

    [Fact]
    public void DraggingTheGripMovesEverythingAndTheRestartKeepsThePlace()
    {
        Point dropped;
        using (var app = Started())
        {
            Point grip = app.At(app.Window("edge"), 14, 50), card = app.On(() => app.Window("card").Location);
            // The drag moves in two steps with pauses between them, for a net offset of (-300,
            // +200), which the card must follow exactly.
            Running.X(string.Format("mousemove {0} {1} mousedown 1 mousemove {2} {3} sleep 0.2 mousemove {4} {5} sleep 0.2 mouseup 1",
                grip.X, grip.Y, grip.X - 20, grip.Y + 20, grip.X - 300, grip.Y + 200));
            // A non-empty first settings line marks the saved position, so the restart below can
            // restore it.
            Running.Until(() => File.Exists(Running.Settings) && File.ReadAllLines(Running.Settings)[0] != "");
            dropped = app.On(() => app.Window("edge").Location);
            Assert.Equal(new Point(card.X - 300, card.Y + 200), app.On(() => app.Window("card").Location));
            Assert.True(app.Picks.HintClosed);
            Running.Until(() => !app.Shows("hint"));
        }
        using (var app = Started())
            Assert.Equal(dropped, app.On(() => app.Window("edge").Location));
    }

    [DllImport("libwin32.so")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("libwin32.so")] static extern bool UnregisterHotKey(IntPtr window, int id);

    [Fact]
    public void CtrlF8HidesAndShowsEverythingAndATakenKeyShowsAnError()
    {
        using (var app = Started())
        {
            Running.X("key ctrl+F8");
            Running.Until(() => !app.Shows("edge") && !app.Shows("card") && !app.Shows("mode"));
            Running.X("key ctrl+F8");
            Running.Until(() => app.Shows("edge") && app.Shows("card"));
        }
        // Modifier 2 is Win32 MOD_CONTROL and 0x77 is VK_F8, so this takes Ctrl+F8 before the
        // overlay starts and its own registration fails; finally frees the key for the other
        // tests.
        Assert.True(RegisterHotKey((IntPtr)1, 7, 2, 0x77));
        try
        {
            using (var app = Started())
                Assert.Equal("Ctrl + F8 · 다른 앱에서 사용 중", app.Get("error"));
        }
        finally { UnregisterHotKey((IntPtr)1, 7); }
    }
}
