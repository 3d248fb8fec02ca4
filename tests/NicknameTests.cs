using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Lookup-server mode through the overlay: the badge's nickname dialog, the server's pick on the
/// card, and the side file that keeps the name.
/// </summary>
[Trait("Server", "lookup")]
public class NicknameTests
{
    static Form Dialog(Running app)
    {
        Form dialog = null;
        // Both the form search and the Visible check go through On so they run on the UI thread;
        // the dialog is matched by its exact title, and the test fails if it is not shown before
        // Until times out.
        Running.Until(() => (dialog = app.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "사냥터 · 캐릭터 연결"))) != null && app.On(() => dialog.Visible));
        return dialog;
    }

    [Fact]
    public void TheDialogBindsAValidNameAndTheCardShowsTheServersPick()
    {
        // The side file sits next to the settings file; deleting both gives the first overlay no
        // name, so the later read-back can only come from this test's save.
        string side = Running.Settings + ".nickname";
        if (File.Exists(Running.Settings)) File.Delete(Running.Settings);
        if (File.Exists(side)) File.Delete(side);
        using (new Stand("lookup", "lookup", 18796))
        using (new Game(275))
        {
            using (var app = new Running())
            {
                Running.Until(() => app.Picks.Level == 275 && app.Shows("bar"));
                app.Click(app.Window("bar"));
                var dialog = Dialog(app);
                var box = app.On(() => dialog.Controls.OfType<TextBox>().Single());
                var save = app.On(() => dialog.Controls.OfType<Button>().Single(b => b.Text == "연결"));
                // Text is set and Enabled read in one UI-thread call, so the check sees the button
                // state the text change left.
                foreach (string name in new[] { "a", "ab!c" })
                    Assert.False(app.On(() => { box.Text = name; return save.Enabled; }));
                Assert.True(app.On(() => { box.Text = "루나빛"; return save.Enabled; }));
                app.Click(save);
                Running.Until(() => app.Picks.Character != null);
                // The side file holds exactly the bound name, with nothing after it.
                Assert.Equal("루나빛", File.ReadAllText(side));
                Assert.Equal("히어로", app.Picks.Character.Job);
                Assert.Equal("봄바람 머무는 곳 3", app.Picks.Current.Name);
            }
            using (var app = new Running())
            {
                // Checked without waiting, because the Running constructor already waited for the
                // started flag, so the name must be loaded by then.
                Assert.Equal("루나빛", ((RefreshState)app.Get("sync")).Nickname);
                Running.Until(() => app.Picks.Character != null && app.Shows("bar"));
                var badge = app.At(app.Window("bar"), 28, 28);
                // The badge sits at (28, 28) inside the bar; xdotool's button 3 is the right
                // button.
                Running.X(string.Format("mousemove {0} {1} click 3", badge.X, badge.Y));
                var dialog = Dialog(app);
                app.Click(app.On(() => dialog.Controls.OfType<Button>().Single(b => b.Text == "연결 해제")));
                // Unbinding must empty both the side file and the in-memory name; it is polled
                // because it may finish after the click returns.
                Running.Until(() => File.ReadAllText(side) == "" && ((RefreshState)app.Get("sync")).Nickname == "");
            }
        }
    }
}
