/*
 * Managed half of the user32 stand-in (win32.c calls it through Mono's embedding API): under
 * Mono's X11 Windows Forms it shows and hides a window as ShowWindow does, moves, sizes and paints
 * it with a layered frame as UpdateLayeredWindow does, and hands a hotkey press to the window's
 * WndProc as WM_HOTKEY. X here has no compositor, so each layered window shows its premultiplied
 * pixels, at the blend's opacity, laid over the layered windows beneath it (older handles, as X
 * stacks them) and over black elsewhere. The result is kept as the window's BackgroundImage, so
 * Mono's own repaint shows it; child windows get their part of it after each of their paints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

static class User32
{
    /// <summary>
    /// A window's last frame; it stays where the window is, as a layered window's content does.
    /// </summary>
    sealed class Layer
    {
        public Control Window; public int[] Pixels; public Size Size; public int Opacity; public Rectangle Shown;
        public Rectangle Bounds { get { return new Rectangle(Window.Location, Size); } }
    }

    sealed class Painter : NativeWindow
    {
        readonly Control child;
        public Painter(Control child) { this.child = child; AssignHandle(child.Handle); }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x000F) Paint(child, child.Parent);
        }
    }

    static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly SortedList<long, Layer> layers = new SortedList<long, Layer>();
    static readonly HashSet<Control> children = new HashSet<Control>();
    static bool updating;

    static bool Show(IntPtr handle, int command)
    {
        Control window = Control.FromHandle(handle);
        if (window == null) return false;
        bool was = window.Visible;
        window.Visible = command != 0;
        Layer layer;
        if (was != window.Visible && layers.TryGetValue(handle.ToInt64(), out layer)) ComposeAbove(handle.ToInt64(), layer.Bounds);
        return was;
    }

    static bool Update(IntPtr handle, int x, int y, int width, int height, IntPtr pixels, int opacity)
    {
        Control window = Control.FromHandle(handle);
        if (window == null) return false;
        Layer layer;
        if (!layers.TryGetValue(handle.ToInt64(), out layer))
        {
            layers[handle.ToInt64()] = layer = new Layer { Window = window };
            window.Disposed += (sender, e) => layers.Remove(handle.ToInt64());
            window.Move += (sender, e) => { if (!updating) Refresh(handle.ToInt64(), layer); };
        }
        layer.Size = new Size(width, height);
        layer.Opacity = opacity;
        layer.Pixels = new int[width * height];
        Marshal.Copy(pixels, layer.Pixels, 0, layer.Pixels.Length);
        updating = true;
        try { window.Bounds = new Rectangle(x, y, width, height); } finally { updating = false; }
        Refresh(handle.ToInt64(), layer);
        return true;
    }

    /// <summary>
    /// Composes the window again, and the windows above it over both its old and new place.
    /// </summary>
    static void Refresh(long handle, Layer layer)
    {
        Rectangle area = layer.Shown.IsEmpty ? layer.Bounds : Rectangle.Union(layer.Shown, layer.Bounds);
        Compose(handle, layer);
        ComposeAbove(handle, area);
    }

    static void ComposeAbove(long handle, Rectangle area)
    {
        foreach (var above in layers.Where(p => p.Key > handle && p.Value.Bounds.IntersectsWith(area)).ToList()) Compose(above.Key, above.Value);
    }

    /// <summary>
    /// Lays every visible layer from the bottom up to this one over black, within this one's
    /// bounds: each channel becomes opacity × source + (1 − opacity × alpha) × beneath.
    /// </summary>
    static void Compose(long handle, Layer layer)
    {
        Control window = layer.Window;
        if (window.IsDisposed) return;
        Rectangle area = layer.Shown = layer.Bounds;
        int[] result = Enumerable.Repeat(unchecked((int)0xFF000000), area.Width * area.Height).ToArray();
        foreach (var beneath in layers.Where(p => p.Key <= handle && (p.Key == handle || p.Value.Window.Visible)))
        {
            Layer source = beneath.Value;
            Rectangle overlap = Rectangle.Intersect(area, source.Bounds);
            for (int y = overlap.Top; y < overlap.Bottom; y++)
                for (int x = overlap.Left; x < overlap.Right; x++)
                {
                    int p = source.Pixels[(y - source.Bounds.Y) * source.Bounds.Width + x - source.Bounds.X], i = (y - area.Y) * area.Width + x - area.X, d = result[i];
                    int keep = 255 - (p >> 24 & 255) * source.Opacity / 255, mixed = unchecked((int)0xFF000000);
                    for (int shift = 0; shift < 24; shift += 8)
                        mixed |= Math.Min(255, (p >> shift & 255) * source.Opacity / 255 + (d >> shift & 255) * keep / 255) << shift;
                    result[i] = mixed;
                }
        }
        Bitmap frame = window.BackgroundImage as Bitmap;
        if (frame == null || frame.Size != area.Size)
        {
            Image old = window.BackgroundImage;
            window.BackgroundImage = frame = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
            if (old != null) old.Dispose();
        }
        BitmapData data = frame.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        for (int line = 0; line < area.Height; line++) Marshal.Copy(result, line * area.Width, data.Scan0 + line * data.Stride, area.Width);
        frame.UnlockBits(data);
        // Painted once the current message is done, so a paint that is under way cannot cover it.
        window.BeginInvoke((Action)(() => {
            Paint(window, null);
            foreach (Control child in window.Controls)
            {
                if (children.Add(child)) { new Painter(child); child.Disposed += (sender, e) => children.Remove(child); }
                Paint(child, window);
            }
        }));
    }

    /// <summary>
    /// Draws the window's frame, or for a child window the part of its parent's frame under it.
    /// </summary>
    static void Paint(Control target, Control parent)
    {
        Bitmap frame = (parent ?? target).BackgroundImage as Bitmap;
        if (frame == null || target.IsDisposed || !target.Visible || !target.IsHandleCreated) return;
        Rectangle part = parent == null ? new Rectangle(Point.Empty, frame.Size) : target.Bounds;
        using (Graphics g = target.CreateGraphics())
            g.DrawImage(frame, new Rectangle(Point.Empty, part.Size), part, GraphicsUnit.Pixel);
    }

    [DllImport("libwin32.so")] static extern bool NextHotkey(out IntPtr window, out int id);

    static void Listen()
    {
        new Thread(() => {
            for (IntPtr handle; ; Thread.Sleep(20))
                for (int id; NextHotkey(out handle, out id);) Hotkey(handle, id);
        }) { IsBackground = true }.Start();
    }

    static void Hotkey(IntPtr handle, int id)
    {
        Control window = Control.FromHandle(handle);
        if (window == null || window.IsDisposed) return;
        window.BeginInvoke((Action)(() => wndProc.Invoke(window, new object[] { Message.Create(handle, 0x0312, (IntPtr)id, IntPtr.Zero) })));
    }
}
