using System;

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// Pure geometry for where the ad window goes: a window-size rectangle centered on a point,
/// with conversions between device-independent pixels (DIP) and physical pixels.
/// </summary>
internal static class AdWindowPlacement
{
    /// <summary>A rectangle in WPF device-independent pixels.</summary>
    internal readonly record struct AdDipRect(double X, double Y, double Width, double Height);

    /// <summary>A rectangle in physical screen pixels.</summary>
    internal readonly record struct AdPixelRect(int X, int Y, int Width, int Height);

    /// <summary>The center of <paramref name="rect"/> in the same units.</summary>
    internal static (double X, double Y) CenterOf(AdPixelRect rect)
        => (rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0);

    /// <summary>
    /// The window rectangle (<see cref="AdWindowSpec"/> size) centered on the point
    /// (<paramref name="centerDipX"/>, <paramref name="centerDipY"/>), all in DIP.
    /// </summary>
    internal static AdDipRect CenteredAt(double centerDipX, double centerDipY)
    {
        // The window is centred, so the origin sits half the window size left of and above the
        // point; with the 375 by 310 window and a centre of (500, 400) this gives (312.5, 245).
        var x = centerDipX - AdWindowSpec.Width / 2.0;
        var y = centerDipY - AdWindowSpec.Height / 2.0;
        // The size always comes from AdWindowSpec; no caller can choose another size here.
        return new AdDipRect(x, y, AdWindowSpec.Width, AdWindowSpec.Height);
    }

    /// <summary>Converts a DIP length to pixels at <paramref name="scale"/>, rounded away from zero.</summary>
    internal static int ToPixel(double dip, double scale)
        => (int)Math.Round(dip * scale, MidpointRounding.AwayFromZero);

    /// <summary>Converts a pixel length to DIP at <paramref name="scale"/>.</summary>
    internal static double ToDip(double pixels, double scale)
        => scale > 0 ? pixels / scale : pixels;

    /// <summary>
    /// Converts a DIP rectangle to a pixel rectangle given per-axis scale factors. Width and
    /// height use the same rounding as the origin and are at least one pixel.
    /// </summary>
    internal static AdPixelRect InPixels(AdDipRect dip, double scaleX, double scaleY)
        => new(ToPixel(dip.X, scaleX), ToPixel(dip.Y, scaleY),
               SizeInPixels(dip.Width, scaleX), SizeInPixels(dip.Height, scaleY));

    /// <summary>
    /// A positive size never rounds down to zero pixels; at scale 0.001 a 375 DIP width gives
    /// 0.375, which rounds to 0 and is raised to 1.
    /// </summary>
    private static int SizeInPixels(double dip, double scale) => Math.Max(1, ToPixel(dip, scale));
}
