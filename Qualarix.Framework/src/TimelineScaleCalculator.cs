/*
 * Derives a horizontal timeline scale in pixels per second from a duration, viewport width and
 * zoom, and picks major and minor tick spacing for a given scale. The scale method fits the whole
 * duration into a few viewport widths but never exceeds the baseline before zoom, then clamps the
 * result. The tick method takes a pixels-per-second value, such as the one the scale method
 * returns, chooses the first interval from the major table that is wide enough on screen, and then
 * splits it into the most subdivisions that keep minor ticks apart.
 */
using System;

namespace Qualarix.Framework;

public static class TimelineScaleCalculator
{
    // Keep the normal timeline readable while still allowing tiny pixel pitches for long projects.
    private static readonly double[] MajorIntervalsSeconds =
    {
        0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900,
        1800, 3600, 7200, 14400, 21600, 43200
    };

    private static readonly int[] PreferredSubdivisions = { 10, 8, 6, 5, 4, 3, 2, 1 };

    public static double CalculateAdaptivePixelsPerSecond(
        TimeSpan duration,
        double viewportWidth,
        double zoomFactor,
        double baselinePixelsPerSecond = 32,
        double preferredViewportScreens = 3,
        double minimumPixelsPerSecond = 0.05,
        double maximumPixelsPerSecond = 4096)
    {
        // A width or zoom that is not finite, or not positive, falls back to a default instead of
        // failing.
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0) viewportWidth = 1200;
        if (!double.IsFinite(zoomFactor) || zoomFactor <= 0) zoomFactor = 1;

        double seconds = Math.Max(0, duration.TotalSeconds);
        // A zero or negative duration yields 0, which the tick method treats as invalid input.
        if (seconds <= 0) return 0;

        // For example, a width of 1200, 3 screens and 600 s give 3600 / 600 = 6 px/s; the baseline
        // is then min(32, 6) = 6, and a zoom of 2 makes 12.
        double automaticScale = Math.Max(300, viewportWidth * Math.Max(1, preferredViewportScreens)) / seconds;
        double baseline = Math.Min(Math.Max(1, baselinePixelsPerSecond), automaticScale);
        double scale = baseline * zoomFactor;

        // If the product overflows, the unzoomed baseline is clamped and returned instead.
        if (!double.IsFinite(scale)) return Math.Max(minimumPixelsPerSecond, Math.Min(maximumPixelsPerSecond, baseline));

        return Math.Clamp(scale, minimumPixelsPerSecond, maximumPixelsPerSecond);
    }

    public static TimelineTickConfiguration CalculateAdaptiveTickConfiguration(
        double pixelsPerSecond,
        double targetMajorSpacingPixels = 96,
        double minimumMinorSpacingPixels = 10)
    {
        if (!double.IsFinite(pixelsPerSecond) || pixelsPerSecond <= 0)
        {
            return new TimelineTickConfiguration(1, 1, Math.Max(1, targetMajorSpacingPixels));
        }

        // Used when even the largest interval stays narrower than the target spacing.
        double majorInterval = MajorIntervalsSeconds[^1];
        foreach (double candidate in MajorIntervalsSeconds)
        {
            // At 12 px/s with a target of 96, 5 s gives 60 px, which is too narrow, while 10 s
            // gives 120 px and is chosen.
            if (candidate * pixelsPerSecond >= targetMajorSpacingPixels)
            {
                majorInterval = candidate;
                break;
            }
        }

        double major = Math.Max(1, majorInterval * pixelsPerSecond);
        int subdivisions = 1;
        foreach (int candidate in PreferredSubdivisions)
        {
            // With 120 px, 120 / 10 = 12 is at least 10, so ten minor ticks of 12 px are used.
            if (major / candidate >= minimumMinorSpacingPixels)
            {
                subdivisions = candidate;
                break;
            }
        }

        // The third value is the minor tick spacing in pixels, never below 1.
        return new TimelineTickConfiguration(majorInterval, subdivisions, Math.Max(1, major / subdivisions));
    }
}
