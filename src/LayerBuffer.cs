/*
 * Paints a control into a 32-bit premultiplied-alpha DIB section selected into a memory device
 * context, then pushes the pixels to the control's window with UpdateLayeredWindow. RenderAt
 * rebuilds the buffer only when the size changes and clears it. It then lets the caller draw
 * through GDI+ on a Bitmap that shares the DIB's pixels, and sets the window's position, size and
 * contents in one call. The target must be a layered window.
 */
using System;

using System.ComponentModel;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Per-pixel alpha layered window for a transparent WinForms control.
public sealed class LayerBuffer : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        /// <summary>
        /// Mirrors BITMAPINFOHEADER field for field. HeaderBytes must equal the struct size, which
        /// is 40 bytes.
        /// </summary>
        public int HeaderBytes, Width, Height;
        public ushort Planes, Depth;
        public int Compression, ImageBytes, XResolution, YResolution, Colors, Important;
    }

    /// <summary>
    /// Matches BLENDFUNCTION. Format 1 marks the pixels as carrying per-pixel alpha.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Blend { public byte Operation, Flags, Opacity, Format; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dst, ref Point at,
        ref Size size, IntPtr src, ref Point origin, uint key, ref Blend blend, uint flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    public Bitmap Surface { get; private set; }
    private IntPtr dc, bitmap, previous;

    /// <summary>
    /// The Bitmap over the DIB bits goes first, and the old object is selected back before the DIB
    /// is deleted, because a selected bitmap cannot be deleted. Zeroing the fields makes a second
    /// call do nothing.
    /// </summary>
    public void Dispose()
    {
        if (Surface != null) Surface.Dispose();
        Surface = null;
        if (previous != IntPtr.Zero) SelectObject(dc, previous);
        if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
        if (dc != IntPtr.Zero) DeleteDC(dc);
        dc = bitmap = previous = IntPtr.Zero;
    }

    private void Resize(Size size)
    {
        if (Surface != null && Surface.Size == size) return;
        Dispose();
        dc = CreateCompatibleDC(IntPtr.Zero);
        // A negative height makes the DIB top-down, matching the row order Bitmap expects for a
        // scan0 pointer with a positive stride.
        var info = new BitmapInfo
        {
            HeaderBytes = Marshal.SizeOf(typeof(BitmapInfo)),
            Width = size.Width, Height = -size.Height, Planes = 1, Depth = 32
        };
        IntPtr bits;
        bitmap = CreateDIBSection(dc, ref info, 0, out bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        previous = SelectObject(dc, bitmap);
        // This Bitmap uses the DIB's memory without owning it, so it must be disposed before the
        // DIB is deleted. The stride is width * 4 for 32 bits per pixel.
        Surface = new Bitmap(size.Width, size.Height, size.Width * 4,
            PixelFormat.Format32bppPArgb, bits);
    }

    public void Render(Control target, Action<Graphics> draw, byte alpha = 255)
    { RenderAt(target, new Rectangle(target.Location, target.ClientSize), draw, alpha); }

    public void RenderAt(Control target, Rectangle bounds, Action<Graphics> draw, byte alpha = 255)
    {
        var size = bounds.Size;
        if (size.Width <= 0 || size.Height <= 0 || target.IsDisposed) return;
        Resize(size);
        using (var graphics = Graphics.FromImage(Surface))
        {
            // The buffer is reused between frames, so it must be cleared before drawing.
            graphics.Clear(Color.Transparent);
            draw(graphics);
        }
        var position = bounds.Location;
        var origin = Point.Empty;
        // Opacity scales the whole window on top of the per-pixel alpha. Flag 2 tells
        // UpdateLayeredWindow to use this blend.
        var blend = new Blend { Opacity = alpha, Format = 1 };
        if (!UpdateLayeredWindow(target.Handle, IntPtr.Zero, ref position, ref size,
                dc, ref origin, 0, ref blend, 2))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
