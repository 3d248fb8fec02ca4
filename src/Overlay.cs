/*
 * Runs the overlay's windows: a narrow draggable grip, a card that shows hunting suggestions from
 * the Hunt model, a mode button laid over the card, an optional refresh badge, and a popup menu
 * that this form draws itself. Every two seconds a timer reads the level from the screen through
 * LiveHud and passes it to picks.Observe. When the level changes, RefreshState fetches character
 * data, and a 200 ms timer re-checks about once per clock second. A global hotkey shows or hides
 * everything. Clicking the grip folds the card with a timed slide and fade, and dragging it moves
 * all the pieces and saves their place. Opening, closing and swapping the popup share one
 * animation timer, timed by a Stopwatch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web;

/// <summary>
/// The form itself is the popup menu surface; the grip, card, mode button, badge and outgoing
/// snapshot are separate PanelWindows that it positions.
/// </summary>
public class Overlay : Form, ILayerWindow {
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    /// <summary>
    /// Adds the layered extended style before the handle is created; the menu's
    /// pixels reach the screen through layer.RenderAt in Frame.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= PanelWindow.Layered; return cp; } }
    /// <summary>
    /// Sizes are device-independent units that Theme.Px scales; the mode menu is 224 wide and the
    /// exit menu 154.
    /// </summary>
    const int ModeWidth = 224, ExitWidth = 154, MenuHeight = 56;
    /// <summary>
    /// Length in milliseconds of both the card's fold and unfold and the popup's open, close and
    /// swap motions.
    /// </summary>
    const double MotionMs = 165;
    readonly LayerBuffer layer = new LayerBuffer();
    readonly PanelWindow card = new PanelWindow(false), edge = new PanelWindow(true);
    /// <summary>
    /// One 15 ms timer drives the card fade, the popup motion and hint placement, and it stops
    /// itself once none of them is moving.
    /// </summary>
    readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer {Interval = 15};
    readonly Hunt picks;
    readonly Button exit;
    readonly PanelWindow mode = new PanelWindow(true);
    /// <summary>
    /// True while the popup shows the two mode buttons and false while it shows the exit button;
    /// MenuWidth follows it.
    /// </summary>
    bool choosing;
    /// <summary>
    /// X of the popup's pointer tip in units from the popup's left edge, kept between 14 and
    /// MenuWidth - 14 so the curve fits beside the corners.
    /// </summary>
    int tipX;
    bool above;
    readonly PanelWindow bar = new PanelWindow(true);
    readonly RefreshState sync = new RefreshState();
    /// <summary>
    /// Runs every 200 ms but does work only when the minute-second stamp or the level changes, so
    /// at most about once a second.
    /// </summary>
    readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer {Interval = 200};
    readonly System.Windows.Forms.Timer spin = new System.Windows.Forms.Timer {Interval = 16};
    string stamp = "";
    /// <summary>
    /// Level for which the last data request was started; a mismatch with picks.Level triggers a
    /// new request.
    /// </summary>
    int bound;
    public bool SyncEnabled;
    readonly System.Windows.Forms.Timer scan = new System.Windows.Forms.Timer {Interval = 2000};
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly GripHint hint = new GripHint();
    /// <summary>
    /// Keeps CheckLive from starting a second screen read while one is still awaited.
    /// </summary>
    bool reading;
    bool closingCard;
    readonly string path;
    int MenuWidth { get { return choosing ? ModeWidth : ExitWidth; } }
    bool quitting;
    bool editing;
    bool Editing { get { return editing; } }
    bool placing;
    /// <summary>
    /// Start time of the card fade; -1 means the card is not moving.
    /// </summary>
    long fadeStart = -1;
    /// <summary>
    /// Start time of the popup motion; -1 means the popup is at rest.
    /// </summary>
    long popupStart = -1;
    Rectangle popupBounds;
    /// <summary>
    /// popupAmount runs from 0 (hidden) to 1 (fully open) and sets both the popup's offset and its
    /// opacity; the From values hold where the current motion began.
    /// </summary>
    double popupAmount, popupFrom;
    /// <summary>
    /// Shows a frozen image of the menu being replaced while it fades out during a swap.
    /// </summary>
    readonly PanelWindow outgoing = new PanelWindow(false);
    Bitmap previousMenu;
    Rectangle previousBounds;
    Point previousAnchor;
    bool previousAbove;
    double previousAmount, previousFrom;
    bool closingPopup;

    /// <summary>
    /// Cubic ease-out, for example t = 0.5 gives 1 - 0.125 = 0.875.
    /// </summary>
    static double EaseOut(double t) { return 1 - Math.Pow(1 - t, 3); }

    /// <summary>
    /// Before the Shown handler sets started, showing the form does not take focus.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return !started; } }

    bool HasBar { get { return SyncEnabled && sync.Enabled; } }

    /// <summary>
    /// Lays the mode window over the card at Hunt.ModeBounds scaled to pixels, and toggles it only
    /// when its visibility really has to change.
    /// </summary>
    void PlaceMode() {
        Rectangle r = Hunt.ModeBounds;
        mode.SetBounds(card.Left + Theme.Px(r.X), card.Top + Theme.Px(r.Y), Theme.Px(r.Width), Theme.Px(r.Height));
        bool show = card.Visible && !closingCard && picks.ModeVisible;
        if (show != mode.Visible) mode.Reveal(show);
        mode.AccessibleName = picks.Easy ? "편한 지형" : "경험치 효율";
    }

    void PlaceBar() {
        PlaceMode();
        if (!HasBar) return;
        bar.SetBounds(card.Left + Theme.Px(294), card.Top + Theme.Px(6), Theme.Px(56), Theme.Px(56));
    }

    /// <summary>
    /// Stats are shown only when they belong to the current level and were fetched within the last
    /// hour. The status text takes the error first, then busy, then no selected character. The card
    /// is redrawn only when the stats reference, the status or the name has changed.
    /// </summary>
    void UpdateBar() {
        if (!HasBar || IsDisposed) return;
        Hunt.Stats s = sync.BoundLevel == picks.Level && sync.Last >= DateTime.UtcNow.AddHours(-1)
            ? sync.Stats : null;
        string name = sync.BoundLevel == picks.Level ? sync.Name : "";
        string why = sync.Error != "" ? sync.Error : sync.Busy ? "조회 중" : sync.Selected == null ? "캐릭터 미확인" : "데이터 확인 중";
        if (!ReferenceEquals(picks.Character, s) || picks.Missing != why || picks.DisplayName != name) {
            picks.DisplayName = name;
            picks.Character = s;
            PlaceMode();
            picks.Missing = why;
            picks.Notice = sync.Remote ? sync.Error : "";
            if (card.Visible) card.Frame();
        }
        if (sync.Animating && bar.Visible) spin.Start();
        if (bar.Visible) bar.Frame();
    }

    /// <summary>
    /// Skips when a fetch is running, before startup, or for automatic calls with no level and no
    /// character. bound is set before awaiting so the pulse timer does not start the same request
    /// again. The bar is refreshed before the await only if the task is still pending, so the busy
    /// state shows.
    /// </summary>
    async void UpdateData(bool manual) {
        if (!HasBar || sync.Busy || !started ||
            (!manual && picks.Level == 0 && sync.Selected == null)) return;
        int level = picks.Level;
        bound = level;
        Task task = sync.Tick(level, manual);
        if (!task.IsCompleted) UpdateBar();
        await task;
        if (!IsDisposed) UpdateBar();
    }

    public Overlay(string settings) {
        path = settings;
        // The saved nickname lives in a side file next to the settings file; read failures leave
        // the character unbound.
        if (sync.Remote && File.Exists(path + ".nickname"))
            try { string saved = File.ReadAllText(path + ".nickname"); if (HuntReply.ValidName(saved)) sync.Bind(saved); }
            catch (IOException) {} catch (UnauthorizedAccessException) {}
        outgoing.Extra = g => {
            g.ResetTransform();
            if (previousMenu != null) g.DrawImageUnscaled(previousMenu, 0, 0);
        };
        // If the settings cannot be read, defaults are used and the message is kept in error,
        // which the popup shows under its buttons.
        try { picks = Hunt.Read(path); }
        catch (IOException) { picks = new Hunt(); error = "저장된 설정을 읽지 못했습니다."; }
        catch (UnauthorizedAccessException) { picks = new Hunt(); error = "설정 파일 접근 권한이 없습니다."; }
        Text = "메이플스토리 사냥터"; BackColor = Theme.C(0x090B11); FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Theme.Px(MenuWidth), Theme.Px(MenuHeight));
        DoubleBuffered = true;
        // Builds the two mode buttons at x 8 and 114 (8 + 102 + 4), each 102 by 34. A click saves
        // only a real change, and the popup stays open while an error is showing so the message
        // stays readable.
        for (int d = 0; d < 2; d++) { bool easy = d == 1; string label = easy ? "편한 지형" : "경험치 효율";
            Add(label, 8 + d * (102 + 4), 15, 102, 34, (g, hover) => {
                bool on = picks.Easy == easy;
                if (on || hover) Theme.Box(g, 0, 0, 102, 34, 8, on ? 0x30291E : Theme.Line, on ? 0x92784B : Theme.Line);
                Theme.T(g, label, 0, 0, 102, 34, 15, on ? Theme.Gold : Theme.Label, on, TextFormatFlags.HorizontalCenter);
            }, () => { if (picks.Easy != easy) { picks.Easy = easy; Changed(); } if (error == "") Back(); });
        }
        // Fills the whole mode window at alpha 1, which the eye cannot see, so the card's own
        // drawing shows through it.
        mode.Extra = g => {
            using (SolidBrush lift = new SolidBrush(Color.FromArgb(1, 16, 19, 24)))
                g.FillRectangle(lift, 0, 0, mode.Width, mode.Height);
        };
        // The hover flag lives on the model so that the card, not the mode window, draws the hover
        // look.
        mode.MouseEnter += (sender, e) => { picks.HoverMode = true; card.Invalidate(); };
        mode.MouseLeave += (sender, e) => { picks.HoverMode = false; card.Invalidate(); };
        // Counts a click only when the left button is released inside the mode window.
        mode.MouseUp += (sender, e) => { if (e.Button == MouseButtons.Left && mode.ClientRectangle.Contains(e.Location)) Popup(true); };
        bar.Extra = sync.Paint;
        bar.AccessibleName = "NEXON Open API 새로고침";
        // With remote lookup, a right click, or a left click with no character chosen, opens the
        // nickname dialog; otherwise a left click starts a manual refresh once a level is known.
        bar.MouseUp += (sender, e) => {
            if (sync.Busy) return;
            if (sync.Remote && (e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && sync.Selected == null))) BindName();
            else if (e.Button == MouseButtons.Left && picks.Level > 0) UpdateData(true);
        };
        spin.Tick += (sender, e) => { if (!bar.Visible || !sync.Animating) spin.Stop(); if (bar.Visible) bar.Frame(); };
        pulse.Tick += (sender, e) => {
            DateTime now = DateTime.UtcNow;
            // The "mmss" stamp changes once per second, which limits the 200 ms timer to one
            // update per second unless the level changes.
            string next = now.ToString("mmss");
            if (next != stamp || bound != picks.Level) {
                stamp = next;
                if (sync.Busy || (picks.Level == 0 && sync.Selected == null)) UpdateBar();
                else UpdateData(false);
            }
        };
        exit = Add("프로그램 종료", 8, 15, 138, 34, (g, hover) => {
            if (hover) Theme.Box(g, 0, 0, 138, 34, 7, 0x442C30, 0x442C30);
            Theme.T(g, "프로그램 종료", 0, 0, 138, 34, 14, 0xFFAAA2, true, TextFormatFlags.HorizontalCenter);
        }, () => { quitting = true; Close(); });
        // Losing focus closes an open popup, except while the program is quitting.
        Deactivate += (sender, e) => { if (started && Editing && !quitting) Back(); };
        KeyPreview = true;
        KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Back(); } };
        scan.Tick += (sender, e) => CheckLive();
        // Each tick places the fading hint, moves the popup, and then moves the card; it stops the
        // timer when none of these is active.
        animation.Tick += (sender, e) => {
            long now = clock.ElapsedMilliseconds;
            if ((!picks.HintClosed || hint.Fading) && edge.Visible && !Editing) {
                hint.Place(edge, edge.LeftSide, now);
                if (picks.HintClosed && !hint.Fading && !card.Visible) animation.Stop();
            }
            if (Editing && !placing) AdvancePopup(now);
            if (!card.Visible || fadeStart < 0) {
                if (!Editing && picks.HintClosed && !hint.Fading) animation.Stop();
                return;
            }
            // Example at 82 ms: t is about 0.5 and eased is 0.875, so the card sits (int)(14 *
            // 0.125) = 1 px from its rest position with opacity 75 + 173 * 0.875 = 226.
            double t = Math.Min(1, (now - fadeStart) / MotionMs);
            double eased = closingCard ? 1 - EaseOut(t) : EaseOut(t);
            card.Left = offset + (int)((edge.LeftSide ? -14 : 14) * (1 - eased));
            card.Opacity((byte)(75 + 173 * eased)); PlaceBar();
            if (HasBar) bar.Opacity((byte)(75 + 173 * eased));
            // When a closing fade ends, every card-related window is hidden and Left goes back to
            // offset so the next Open starts from the rest position.
            if (t >= 1) { fadeStart = -1; if (closingCard) { mode.Reveal(false); bar.Reveal(false); card.Reveal(false); card.Left = offset; closingCard = false; } }
        };
        edge.MouseDown += (sender, e) => {
            if (e.Button != MouseButtons.Left) return;
            // Records the screen press point and the grip's start location, and captures the mouse
            // so moves outside the grip still arrive.
            pressed = true; dragging = false; pressAt = edge.PointToScreen(e.Location); original = edge.Location;
            edge.Capture = true;
        };
        edge.MouseMove += (sender, e) => {
            if (!pressed) return;
            Point p = edge.PointToScreen(e.Location);
            int dx = p.X - pressAt.X, dy = p.Y - pressAt.Y;
            // Less than 5 px of combined horizontal and vertical travel still counts as a click,
            // not a drag.
            if (!dragging && Math.Abs(dx) + Math.Abs(dy) < 5) return;
            dragging = true;
            Position(new Point(original.X + dx, original.Y + dy));
            // The first real move closes the hint for good with a fade.
            if (edge.Location != original && !picks.HintClosed) {
                picks.HintClosed = true; hint.BeginFade(clock.ElapsedMilliseconds); animation.Start();
            }
        };
        edge.MouseUp += (sender, e) => {
            if (!pressed || e.Button != MouseButtons.Left) return;
            pressed = false; edge.Capture = false;
            if (dragging) {
                Screen screen = Screen.FromControl(edge);
                picks.Monitor = screen.DeviceName;
                // The anchor is stored in units relative to the monitor's working area, and
                // ShowPanel converts it back with Theme.Px.
                picks.Anchor = new Point(Theme.Dip(edge.Left - screen.WorkingArea.Left), Theme.Dip(edge.Top - screen.WorkingArea.Top));
                // If saving fails, the exit menu opens so that the error line is visible.
                if (!WriteSettings()) {
                    Settings();
                }
            } else {
                // A release on the top 32 px of the grip opens the exit menu, and one lower down
                // folds or unfolds the card.
                if (e.Y <= Theme.Px(32)) Popup(false);
                else if (!Editing) Toggle(false);
            }
        };
        // The form hides as soon as it is first shown, because it appears only as the popup. Then
        // the hotkey is registered, the panel is placed and screen scanning starts.
        Shown += (sender, e) => { Hide(); if (HasBar) pulse.Start(); started = true; Register(); picks.Offline = sync.Remote || !HasBar; card.Model = picks; ShowPanel(); scan.Start(); CheckLive(); };
        FormClosing += (sender, e) => {
            // While the popup is open, a user close is refused unless the exit button set
            // quitting.
            if (!quitting && e.CloseReason == CloseReason.UserClosing && Editing) e.Cancel = true;
        };
        FormClosed += (sender, e) => { spin.Dispose(); pulse.Dispose(); bar.Dispose(); scan.Dispose(); LiveHud.Stop(); animation.Dispose(); outgoing.Dispose(); if (previousMenu != null) previousMenu.Dispose(); if (registered) UnregisterHotKey(Handle, 1); hint.Dispose(); mode.Dispose(); card.Dispose(); edge.Dispose(); layer.Dispose(); };
    }

    /// <summary>
    /// Reads the level on a worker thread. The listed platform exception types become a reason
    /// text, others are rethrown, and the result is applied on the UI thread after the await.
    /// </summary>
    async void CheckLive() {
        if (reading) return;
        reading = true;
        int level = 0; string reason = "";
        try {
            level = await Task.Run(() => LiveHud.Read(out reason));
        }
        catch (Exception ex) {
            if (!(ex is Win32Exception || ex is ExternalException || ex is InvalidOperationException || ex is UnauthorizedAccessException)) throw;
            reason = "화면 읽기 실패"; }
        finally { reading = false; }
        if (IsDisposed || Disposing) return;
        bool changed = picks.WaitReason != reason; picks.WaitReason = reason;
        // Nothing is redrawn when Observe reports nothing new and the reason text is the same.
        if (!picks.Observe(level) && !changed) return;
        PlaceMode(); if (bound != picks.Level) UpdateData(false); Invalidate();
        if (card.Visible) card.Frame();
    }

    /// <summary>
    /// Works out where the popup goes. For the mode menu the anchor is the mode window stretched to
    /// the card's height, and for the exit menu it is the grip's top 32 px. The popup opens above
    /// only when it does not fit below but fits above. Example at scale 1: center 1000 on a 0..1920
    /// screen with width 224 gives left 888 and tipX 112.
    /// </summary>
    void LayoutOptions() {
        if (!Editing || !started || IsDisposed || placing) return;
        Control source = choosing ? mode : edge;
        Rectangle anchor = source.RectangleToScreen(source.ClientRectangle);
        if (choosing) {
            Rectangle panel = card.RectangleToScreen(card.ClientRectangle);
            anchor.Y = panel.Y; anchor.Height = panel.Height;
        }
        else anchor.Height = Theme.Px(32);
        int center = anchor.Left + anchor.Width / 2;
        Rectangle space = Screen.FromPoint(new Point(center, anchor.Top + anchor.Height / 2)).WorkingArea;
        int width = Theme.Px(MenuWidth);
        // An error message adds 28 units of height for its text line.
        int height = Theme.Px(MenuHeight + (error == "" ? 0 : 28));
        above = anchor.Bottom + height > space.Bottom && anchor.Top - height >= space.Top;
        int left = Clamp(center - width / 2, space.Left, space.Right - width);
        tipX = Clamp(Theme.Dip(center - left), 14, MenuWidth - 14);
        popupBounds = new Rectangle(left, Clamp(above ? anchor.Top - height : anchor.Bottom, space.Top, space.Bottom - height), width, height);
        // placing blocks LayoutOptions, OnPaint and AdvancePopup from running again while button
        // changes cause invalidation and painting.
        placing = true;
        try {
            foreach (ActionButton b in Controls) {
                // The exit button is shown only when not choosing, and the mode buttons only when
                // choosing.
                bool show = choosing != (b == exit);
                if (!show) b.ResetHover();
                b.Visible = show; b.Top = Theme.Px(above ? 7 : 15);
            }
            Frame();
        } finally { placing = false; }
    }

    /// <summary>
    /// Shifts the menu toward its anchor by Theme.Px(7) * (1 - amount); at amount 0.5 and scale 1
    /// that is Math.Round(3.5) = 4 px.
    /// </summary>
    static Rectangle MenuFrame(Rectangle bounds, bool opensAbove, double amount) {
        bounds.Offset(0, (opensAbove ? 1 : -1) * (int)Math.Round(Theme.Px(7) * (1 - amount)));
        return bounds;
    }

    /// <summary>
    /// Copies the current menu surface into a snapshot for the outgoing window and swaps the
    /// amounts, so the new menu starts from where the earlier snapshot had got to (0 when there was
    /// none) and the old one fades from its current amount.
    /// </summary>
    void SwapMenu() {
        double priorAmount = previousAmount;
        if (previousMenu != null) previousMenu.Dispose();
        previousMenu = new Bitmap(layer.Surface.Width, layer.Surface.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(previousMenu)) g.DrawImageUnscaled(layer.Surface, 0, 0);
        previousBounds = popupBounds;
        previousAbove = above;
        previousAnchor = edge.Location;
        previousAmount = popupAmount;
        popupAmount = priorAmount;
        DrawPrevious();
        AnimatePopup(false);
    }

    /// <summary>
    /// Frees the snapshot once it has fully faded. Otherwise it offsets the image by how far the
    /// grip has moved since the snapshot, so it follows a drag.
    /// </summary>
    void DrawPrevious() {
        if (previousMenu == null) return;
        if (previousAmount <= 0) {
            outgoing.Reveal(false);
            previousMenu.Dispose();
            previousMenu = null;
            return;
        }
        Rectangle r = MenuFrame(previousBounds, previousAbove, previousAmount);
        r.Offset(edge.Left - previousAnchor.X, edge.Top - previousAnchor.Y);
        outgoing.Present(r, (byte)Math.Round(255 * previousAmount));
    }

    void AnimatePopup(bool close) {
        closingPopup = close;
        popupFrom = popupAmount;
        previousFrom = previousAmount;
        popupStart = clock.ElapsedMilliseconds;
        animation.Start();
    }

    void AdvancePopup(long now) {
        if (popupStart < 0) { if (dirty) Frame(); return; }
        double t = Math.Min(1, (now - popupStart) / MotionMs);
        double target = closingPopup ? 0 : 1;
        // During a crossfade both menus use a smoothstep (t = 0.5 gives 0.5); plain opening and
        // closing use the ease-out curve.
        double motion = previousFrom > 0 && !closingPopup
            ? t * t * (3 - 2 * t) : EaseOut(t);
        popupAmount = popupFrom + (target - popupFrom) * motion;
        previousAmount = previousFrom * (1 - motion);
        DrawPrevious();
        if (t >= 1) popupStart = -1;
        if (t >= 1 && closingPopup) FinishClose();
        else Frame();
    }

    /// <summary>
    /// Ignored when already closing, so the close animation is not restarted.
    /// </summary>
    void Back() { if (editing && !closingPopup) AnimatePopup(true); }

    /// <summary>
    /// Tries the hotkey again if it failed earlier, and brings back the hint if it has not been
    /// dismissed.
    /// </summary>
    void FinishClose() {
        editing = closingPopup = false; Hide();
        foreach (ActionButton b in Controls) b.ResetHover();
        edge.Editing = false; edge.Invalidate();
        if (!registered) Register();
        if (edge.Visible && !picks.HintClosed) { hint.Place(edge, edge.LeftSide, clock.ElapsedMilliseconds); animation.Start(); }
    }

    /// <summary>
    /// Modal dialog for the character nickname. OK saves the trimmed name and the unbind button
    /// saves an empty string. If the file cannot be written, a message is shown and the current
    /// binding stays as it is.
    /// </summary>
    void BindName() {
        using (Form form = new Form {Text = "사냥터 · 캐릭터 연결", ClientSize = new Size(352, 166),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, TopMost = true, BackColor = Theme.C(Theme.Card),
            ForeColor = Theme.C(Theme.Text), AutoScaleMode = AutoScaleMode.Dpi })
        using (Font font = new Font("맑은 고딕", 10), small = new Font("맑은 고딕", 9)) {
            form.Font = font;
            Label note = new Label {Text = "연결하면 또와 서버에서 닉네임으로 공개 정보를 조회해요.",
                ForeColor = Theme.C(Theme.Label), Bounds = new Rectangle(13, 75, 326, 22), Font = small};
            Label source = new Label {Text = "Data based on NEXON Open API",
                ForeColor = Theme.C(Theme.Muted), Bounds = new Rectangle(13, 97, 326, 20), Font = small};
            Label label = new Label {Text = "닉네임", AutoSize = true, Location = new Point(13, 13)};
            TextBox box = new TextBox {Text = sync.Nickname, MaxLength = 12, AccessibleName = "닉네임", Location = new Point(16, 40), Width = 238};
            Button save = new Button {Text = "연결", DialogResult = DialogResult.OK, Bounds = new Rectangle(262, 38, 74, 30), FlatStyle = FlatStyle.Flat};
            Button unbind = new Button {Text = "연결 해제", DialogResult = DialogResult.No, Bounds = new Rectangle(242, 125, 94, 30), FlatStyle = FlatStyle.Flat, Visible = sync.Nickname != ""};
            Button cancel = new Button {Text = "취소", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(15, 125, 68, 30), FlatStyle = FlatStyle.Flat};
            form.Controls.AddRange(new Control[] {label, box, save, unbind, cancel, note, source});
            form.AcceptButton = save; form.CancelButton = cancel;
            // The connect button is enabled only for a name that HuntReply.ValidName accepts.
            box.TextChanged += (sender, e) => save.Enabled = HuntReply.ValidName(box.Text.Trim());
            save.Enabled = HuntReply.ValidName(box.Text);
            form.Shown += (sender, e) => { box.SelectAll(); box.Focus(); };
            DialogResult result = form.ShowDialog();
            if (result == DialogResult.OK || result == DialogResult.No) {
                string saved = result == DialogResult.No ? "" : box.Text.Trim();
                try {
                    File.WriteAllText(path + ".nickname", saved);
                } catch (Exception ex) {
                    if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
                    MessageBox.Show("닉네임 저장 실패"); return;
                }
                sync.Bind(saved); UpdateBar(); if (saved != "") UpdateData(false);
            }
        }
    }

    /// <summary>
    /// Opens the exit menu, which also shows the current error line.
    /// </summary>
    void Settings() {
        Popup(false);
    }

    /// <summary>
    /// Asking for the menu that is already open closes it. Asking for the other menu while one is
    /// open crossfades to it, and otherwise the popup opens from hidden.
    /// </summary>
    void Popup(bool forMode) {
        if (Editing && !closingPopup && forMode == choosing) { Back(); return; }
        if (Editing && forMode != choosing) SwapMenu();
        else if (!Editing || closingPopup) AnimatePopup(false);
        choosing = forMode; editing = true; hint.HideHint(); LayoutOptions();
        edge.Editing = !choosing; edge.Invalidate();
        if (!Visible) { Show(); Activate(); }
    }

    /// <summary>
    /// Width is Px(x + w) - Px(x), scaling each edge on its own, so neighbouring buttons stay
    /// exactly 4 scaled units apart after rounding. Clicks are ignored while the popup is closing.
    /// </summary>
    Button Add(string title, int x, int y, int w, int h, Action<Graphics, bool> paint, Action click) {
        ActionButton b = new ActionButton { Text = title, AccessibleName = title, Name = title, Draw = paint };
        b.SetBounds(Theme.Px(x), Theme.Px(y), Theme.Px(x + w) - Theme.Px(x), Theme.Px(y + h) - Theme.Px(y));
        b.Click += (sender, e) => { if (!closingPopup) click(); };
        Controls.Add(b); return b;
    }

    int offset;
    bool registered, started, pressed, dragging;
    Point pressAt, original;
    string error = "";
    /// <summary>
    /// Set by any invalidation and cleared by Frame, so OnPaint renders only when something
    /// changed.
    /// </summary>
    bool dirty = true;

    bool Register() {
        // Hotkey id 1 is the one WndProc checks. Success clears the error, and failure leaves a
        // message saying the key is taken.
        if (!registered) { registered = RegisterHotKey(Handle, 1, 0x4002, 0x77); if (registered) error = ""; }
        if (!registered) { error = "Ctrl + F8 · 다른 앱에서 사용 중"; Invalidate(); }
        return registered;
    }

    bool WriteSettings() {
        try { File.WriteAllText(path, picks.Data); }
        catch (Exception ex) {
            if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
            error = "설정 저장 실패 · 폴더 쓰기 권한을 확인하세요."; Invalidate(); return false;
        }
        // The error is cleared only when the hotkey is registered, so a hotkey message outlives a
        // later successful save.
        if (registered) error = ""; return true;
    }

    void Changed() { WriteSettings(); LayoutOptions(); Invalidate(); if (card.Visible) card.Frame(); }

    /// <summary>
    /// Uses the saved monitor, or the primary screen if it is gone. With no saved anchor the grip
    /// goes 28 px in from the right edge and 80 px down, and a saved anchor is clamped so the grip
    /// stays fully on screen.
    /// </summary>
    void ShowPanel() {
        Screen screen = Array.Find(Screen.AllScreens, s => s.DeviceName == picks.Monitor) ?? Screen.PrimaryScreen;
        var space = screen.WorkingArea;
        Position(picks.Anchor == null
            ? new Point(space.Right - Theme.Px(28), space.Top + Theme.Px(80))
            : new Point(Clamp(space.Left + Theme.Px(picks.Anchor.Value.X), space.Left, space.Right - Theme.Px(28)),
                Clamp(space.Top + Theme.Px(picks.Anchor.Value.Y), space.Top, space.Bottom - Theme.Px(106))));
        edge.Editing = Editing; edge.Folded = false; closingCard = false;
        edge.Model = card.Model;
        if (!card.Visible) Open(); else { card.Invalidate(); animation.Start(); }
        edge.Reveal(true);
        if (Editing) { hint.HideHint(); BringToFront(); }
        else if (!picks.HintClosed) hint.Place(edge, edge.LeftSide, clock.ElapsedMilliseconds);
    }

    void Open() {
        closingCard = false; fadeStart = clock.ElapsedMilliseconds;
        card.Opacity(75); card.Reveal(true); PlaceBar();
        if (HasBar) { bar.Reveal(true); if (sync.Animating) spin.Start(); }
        animation.Start();
    }
    static int Clamp(int n, int low, int high) { return Math.Max(low, Math.Min(n, high)); }
    /// <summary>
    /// The grip is 28 by 106. While the hint is still showing and no drag is running, a margin of
    /// hint width plus GripHint.OuterGap is kept so the hint fits beside the grip.
    /// </summary>
    void Position(Point point) {
        Rectangle screen = Screen.FromPoint(point).WorkingArea;
        int x = Clamp(point.X, screen.Left, screen.Right - Theme.Px(28));
        int y = Clamp(point.Y, screen.Top, screen.Bottom - Theme.Px(106));
        if (!picks.HintClosed && !dragging) {
            int margin = hint.Width + Theme.Px(GripHint.OuterGap);
            x = Clamp(x, screen.Left + margin, screen.Right - Theme.Px(28) - margin);
        }
        // In the left half the card goes 36 px right of the grip's left edge, and otherwise 368 px
        // left of it (360 wide plus an 8 px gap), centred on the grip. Example on a 1920-wide
        // screen: grip at x 1892 gives LeftSide false and card x 1524.
        edge.LeftSide = x + Theme.Px(14) < screen.Left + screen.Width / 2;
        edge.SetBounds(x, y, Theme.Px(28), Theme.Px(106));
        int cardH = Theme.Px(120), cardW = Theme.Px(360);
        int targetX = edge.LeftSide ? x + Theme.Px(36) : x - Theme.Px(368);
        int midY = y + edge.Height / 2;
        card.SetBounds(Clamp(targetX, screen.Left, screen.Right - cardW), Clamp(midY - cardH / 2, screen.Top, screen.Bottom - cardH), cardW, cardH);
        PlaceBar(); if (Editing) LayoutOptions();
        // Repositioning cancels any fade and snaps a visible card to full opacity at its new rest
        // position.
        offset = card.Left; fadeStart = -1; closingCard = false;
        if (card.Visible) { edge.Folded = false; card.Opacity(248); if (HasBar) bar.Opacity(248); }
        edge.Invalidate();
        if (!Editing && !picks.HintClosed && !dragging && edge.Visible) hint.Place(edge, edge.LeftSide, clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// The hotkey hides or shows every window at once, and a grip click only folds or unfolds the
    /// card with the fade.
    /// </summary>
    void Toggle(bool hotkey) {
        if (card.Model == null || Editing) return;
        if (hotkey) {
            if (edge.Visible) { edge.Reveal(false); hint.HideHint(); mode.Reveal(false); bar.Reveal(false); card.Reveal(false); animation.Stop(); }
            else ShowPanel();
            return;
        }
        edge.Folded = !edge.Folded;
        if (edge.Folded) { closingCard = true; fadeStart = clock.ElapsedMilliseconds; animation.Start(); }
        else Open();
        edge.Invalidate();
    }
    protected override void WndProc(ref Message m) {
        // Hotkey messages with id 1, the id registered in Register, toggle the whole overlay.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == 1) Toggle(true);
        base.WndProc(ref m);
        // On a display change (0x007E), once the panel exists, the layout is run again from the
        // grip's current location so every piece is clamped to the current working areas.
        if (m.Msg == 0x007E && started && card.Model != null) Position(edge.Location);
    }

    protected override void OnInvalidated(InvalidateEventArgs e) { dirty = true; base.OnInvalidated(e); }
    /// <summary>
    /// Painting goes through Frame and the layer, and it happens only while the popup is open and
    /// marked dirty.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { if (Editing && started && !placing && dirty) Frame(); }

    /// <summary>
    /// Draws the menu at its animated position with opacity 255 * popupAmount, for example 0.875
    /// gives 223.
    /// </summary>
    public Bitmap Frame() {
        Rectangle r = MenuFrame(popupBounds, above, popupAmount);
        layer.RenderAt(this, r, PaintSettings, (byte)Math.Round(255 * popupAmount));
        UpdateBounds();
        dirty = false;
        return layer.Surface;
    }

    /// <summary>
    /// Draws in units scaled by Theme.Scale. The outline is a rounded rectangle starting at y 8
    /// with a pointer that rises to y 1 at tipX. The reach values shrink the curve near the ends,
    /// for example tip 14 gives leftReach 4. For a menu above the anchor the shape is flipped
    /// around the bottom line.
    /// </summary>
    void PaintSettings(Graphics g) {
        GraphicsState state = g.Save();
        g.ScaleTransform(Theme.Scale, Theme.Scale);
        int height = MenuHeight + (error == "" ? 0 : 28);
        float width = MenuWidth - 1f, bottom = height - 1, tip = tipX;
        float leftReach = Math.Min(10, tip - 10), rightReach = Math.Min(10, width - 10 - tip);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = new GraphicsPath())
        using (SolidBrush fill = new SolidBrush(Theme.C(0x161C23)))
        using (Pen rim = new Pen(Theme.C(0x535B68)) {LineJoin = LineJoin.Round}) {
            path.AddArc(0, 8, 20, 20, 180, 90);
            path.AddBezier(tip - leftReach, 8, tip - leftReach * 0.55f, 8, tip - leftReach * 0.25f, 1, tip, 1);
            path.AddBezier(tip, 1, tip + rightReach * 0.25f, 1, tip + rightReach * 0.55f, 8, tip + rightReach, 8);
            path.AddArc(width - 20, 8, 20, 20, 270, 90);
            path.AddArc(width - 20, bottom - 20, 20, 20, 0, 90);
            path.AddArc(0, bottom - 20, 20, 20, 90, 90);
            path.CloseFigure();
            if (above) using (Matrix flip = new Matrix(1, 0, 0, -1, 0, bottom)) path.Transform(flip);
            g.FillPath(fill, path); g.DrawPath(rim, path);
        }
        if (error != "") Theme.T(g, error, 8, above ? 41 : 49, MenuWidth - 16, 24, 11, 0xFFAAA2, false, TextFormatFlags.Default);
        g.Restore(state);
        // The buttons render after the scale state is restored, and only those belonging to the
        // current menu.
        foreach (ActionButton b in Controls)
            if (choosing != (b == exit)) b.Render(g);
    }

    [STAThread] public static void Main() {
        // DPI awareness is declared before the screen DPI is measured, so Theme.Scale is, for
        // example, 144 / 96 = 1.5.
        SetProcessDPIAware();
        using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) Theme.Scale = screen.DpiX / 96;
        Application.EnableVisualStyles();
        bool owns;
        // A named mutex allows one copy per session, and a second launch exits at once.
        using (new Mutex(true, @"Local\PelraVia-Maple-Hunt-v1", out owns)) {
            if (!owns) return;
            Application.Run(new Overlay(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraVia-Maple-v1.txt")) { SyncEnabled = true });
        }
    }
}
