/*
 * Draws the tray's icons in memory: the app logo scaled to 32 pixels, a 16-pixel filled circle,
 * and a 16-pixel triangle with a black mark. A caller-supplied delegate paints each one onto an
 * anti-aliased bitmap, which becomes a native icon handle wrapped in an Icon. Because an Icon made
 * from a handle does not own it, DestroyOwnedIcon has to free that handle later.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace NorbeVio.Tray;

internal static class TrayIconFactory
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr iconHandle);

    public static Icon CreateAppIcon(Image logo) =>
        CreateIcon(32, graphics => graphics.DrawImage(logo, new Rectangle(0, 0, 32, 32)));

    public static Icon CreateOverlayIcon(Color color) =>
        CreateIcon(16, graphics =>
        {
            using var brush = new SolidBrush(color);
            graphics.FillEllipse(brush, 1, 1, 14, 14);
        });

    public static Icon CreateWarningOverlayIcon(Color color) =>
        CreateIcon(16, graphics =>
        {
            using var brush = new SolidBrush(color);
            // The triangle fills the 16-pixel cell, with its apex at the top centre and its base
            // on row 15. The two short lines below form a bar and a dot.
            graphics.FillPolygon(brush, new[] { new Point(8, 0), new Point(16, 15), new Point(0, 15) });
            using var mark = new Pen(Color.Black, 2);
            graphics.DrawLine(mark, 8, 5, 8, 10);
            graphics.DrawLine(mark, 8, 12, 8, 14);
        });

    /// <summary>Releases an icon made here. Off Windows there is no icon handle to free, and the failure is ignored.</summary>
    public static void DestroyOwnedIcon(Icon icon)
    {
        // The handle is read before Dispose so that it can still be passed to DestroyIcon
        // afterwards.
        var handle = icon.Handle;
        icon.Dispose();
        try
        {
            DestroyIcon(handle);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    private static Icon CreateIcon(int size, Action<Graphics> draw)
    {
        using var bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            draw(graphics);
        }

        // The bitmap is disposed on return, but the handle from GetHicon lives on and passes to
        // the caller through the returned Icon.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
