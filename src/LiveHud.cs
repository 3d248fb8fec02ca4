/*
 * Reads the character level from the game's screen. Read finds the game's window by its title,
 * copies the bottom-left corner of its client area from the screen into a bitmap that it keeps,
 * and hands that corner to Reader.FromCorner. A missing or minimized window gives 0 and a short
 * reason. Stop frees the bitmap.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal static class LiveHud
{
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out Rect r);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref Point p);
    /// <summary>
    /// Reader.Locate's largest scale, 2, makes the 60×23 cell 120×46 and lets it start up to 24 px
    /// in from the left; at that scale its usual place, 41 px above the bottom, becomes 82.
    /// </summary>
    static readonly Size Corner = new Size(24 + 120, 82);
    static readonly object gate = new object();
    static Bitmap corner;

    public static int Read(out string reason)
    {
        reason = "";
        IntPtr window = FindWindow(null, "MapleStory");
        if (window == IntPtr.Zero) { reason = "게임 창 없음"; return 0; }
        Rect client;
        if (IsIconic(window) || !GetClientRect(window, out client)) { reason = "게임 창 최소화됨"; return 0; }
        Point origin = new Point(0, client.Bottom - Corner.Height);
        ClientToScreen(window, ref origin);
        lock (gate)
        {
            if (corner == null) corner = new Bitmap(Corner.Width, Corner.Height);
            using (Graphics g = Graphics.FromImage(corner)) g.CopyFromScreen(origin, Point.Empty, Corner);
            return Reader.FromCorner(corner);
        }
    }

    public static void Stop() { lock (gate) { if (corner != null) corner.Dispose(); corner = null; } }
}
