/*
 * Holds timeline tick settings and derives the seconds between minor ticks by dividing the major
 * interval by the minor tick count.
 */
namespace Qualarix.Framework
{
    public readonly record struct TimelineTickConfiguration(double MajorIntervalSeconds, int MinorTicksPerMajor, double MinorSpacingPixels)
    {
        public double MinorIntervalSeconds => MinorTicksPerMajorSafe > 0
            ? MajorIntervalSeconds / MinorTicksPerMajorSafe
            : MajorIntervalSeconds;

        /// <summary>
        /// Counts of zero or below become one, so a 10-second major interval with 0 minor ticks
        /// gives a 10-second minor interval.
        /// </summary>
        private int MinorTicksPerMajorSafe => MinorTicksPerMajor <= 0 ? 1 : MinorTicksPerMajor;
    }
}
