/*
 * Draws a small circular usage gauge as a bitmap for native menus and popups. Both entry points
 * choose a pixel size and DPI and call CreateBitmap. CreateBitmap clamps the percentage and draws
 * a gray track ring, then DrawProgress adds a clockwise arc from the top. GetProgressColor picks
 * the arc's color from the quota level and the accent preference. Drawing always uses a 16-unit
 * logical space, and the DPI decides how many pixels back it.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

public static class CloudUsageGaugeIconFactory
{
    private const int LogicalSize = 16;
    private const int PixelSize = 32;
    /// <summary>
    /// Radius plus half the stroke reaches 6.5 units from the 8-unit center, so the ring fits
    /// inside the 16-unit icon.
    /// </summary>
    private const double Radius = 5.5;
    private const double StrokeThickness = 2;
    private const double DegreesPerSegment = 3;
    private static readonly Vector HighDpi = new(192, 192);
    private static readonly Vector StandardDpi = new(96, 96);
    private static readonly Color TrackColor = Color.FromArgb(150, 128, 128, 128);
    private static readonly Color WarningColor = Color.Parse("#D97706");
    private static readonly Color CriticalColor = Color.Parse("#E11D48");

    public static RenderTargetBitmap CreateForNativeMenu(
        int usagePercent,
        AccentColorPreference accentColor,
        string? quotaLevel)
    {
        // Outside Windows the native menu gets 32 pixels at 192 DPI, which is the same 16 logical
        // units at twice the pixel density; Windows uses the 16-pixel, 96-DPI bitmap.
        return OperatingSystem.IsWindows()
            ? CreateStandardDpi(usagePercent, accentColor, quotaLevel)
            : CreateBitmap(
                new PixelSize(PixelSize, PixelSize),
                HighDpi,
                usagePercent,
                accentColor,
                quotaLevel);
    }

    public static RenderTargetBitmap CreateForPopup(
        int usagePercent,
        AccentColorPreference accentColor,
        string? quotaLevel)
    {
        return CreateStandardDpi(usagePercent, accentColor, quotaLevel);
    }

    private static RenderTargetBitmap CreateStandardDpi(
        int usagePercent,
        AccentColorPreference accentColor,
        string? quotaLevel)
    {
        return CreateBitmap(
            new PixelSize(LogicalSize, LogicalSize),
            StandardDpi,
            usagePercent,
            accentColor,
            quotaLevel);
    }

    private static RenderTargetBitmap CreateBitmap(
        PixelSize pixelSize,
        Vector dpi,
        int usagePercent,
        AccentColorPreference accentColor,
        string? quotaLevel)
    {
        // Out-of-range values are clamped, so -5 draws an empty ring and 150 draws a full one.
        var percent = Math.Clamp(usagePercent, 0, 100);

        var bitmap = new RenderTargetBitmap(pixelSize, dpi);
        using var context = bitmap.CreateDrawingContext();

        // The center is in logical units, which match pixels at 96 DPI and are doubled at 192 DPI.
        var center = new Point(LogicalSize / 2d, LogicalSize / 2d);

        var trackPen = CreatePen(TrackColor);
        context.DrawEllipse(null, trackPen, center, Radius, Radius);

        var gaugeColor = GetProgressColor(accentColor, quotaLevel);

        var progressPen = CreatePen(gaugeColor);
        DrawProgress(context, progressPen, center, percent);

        return bitmap;
    }

    private static Pen CreatePen(Color color)
    {
        return new Pen(
            new SolidColorBrush(color),
            StrokeThickness)
        {
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
    }

    private static Color GetProgressColor(
        AccentColorPreference accentColor,
        string? quotaLevel)
    {
        // Matching is case-insensitive; exhausted and critical share the critical color, and a
        // null or unknown level falls through to the accent color.
        if (string.Equals(quotaLevel, "exhausted", StringComparison.OrdinalIgnoreCase)
            || string.Equals(quotaLevel, "critical", StringComparison.OrdinalIgnoreCase))
        {
            return CriticalColor;
        }

        if (string.Equals(quotaLevel, "warning", StringComparison.OrdinalIgnoreCase))
        {
            return WarningColor;
        }

        // Remaining quota is healthy. Use the user's current accent preference.
        return AccentColorPaletteCatalog.Get(accentColor).Primary;
    }

    private static void DrawProgress(
        DrawingContext context,
        Pen pen,
        Point center,
        int usagePercent)
    {
        // 0% has no progress; only the gray track ring is shown.
        if (usagePercent <= 0)
        {
            return;
        }

        if (usagePercent >= 100)
        {
            // A full ring is drawn as an ellipse rather than as a polyline whose end meets its
            // start.
            context.DrawEllipse(null, pen, center, Radius, Radius);
            return;
        }

        // Each percent is 3.6 degrees; 37 percent sweeps 133.2 degrees, split into ceil(133.2 / 3)
        // = 45 segments of about 2.96 degrees each.
        var sweepDegrees = usagePercent * 3.6;
        var segmentCount = Math.Max(
            1,
            (int)Math.Ceiling(sweepDegrees / DegreesPerSegment));

        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // -90 degrees is the top of the ring; since y grows downward, increasing angles move
            // clockwise. Passing false leaves the figure open, so no line closes it back to the
            // start.
            geometryContext.BeginFigure(
                GetPoint(center, -90),
                false);

            for (var index = 1; index <= segmentCount; index++)
            {
                var angle =
                    -90 + sweepDegrees * index / segmentCount;

                geometryContext.LineTo(
                    GetPoint(center, angle),
                    true);
            }
        }

        context.DrawGeometry(null, pen, geometry);
    }

    private static Point GetPoint(
        Point center,
        double angleDegrees)
    {
        // Degrees are converted to radians for Math.Cos and Math.Sin.
        var angle = angleDegrees * Math.PI / 180d;

        return new Point(
            center.X + Radius * Math.Cos(angle),
            center.Y + Radius * Math.Sin(angle));
    }
}
