using System;

namespace LorsaLio
{
    internal static class AmbushMotion
    {
        /// <summary>
        /// Visible from launch until the dive ends, except during the 600-unit hold phase (4.31 to
        /// 6.81 s), when the wisp is off screen.
        /// </summary>
        internal static bool Visible(double time) { return time >= 0d && time < 12.836598639 && (time < 4.311496599 || time >= 6.811496599); }
        /// <summary>
        /// Times are in seconds from launch. Before the orbit the point stays relative to the
        /// launch point; from then on it comes from the path, which is centred on its own origin.
        /// </summary>
        internal static AmbushTrajectory.Point Sample(AmbushTrajectory path, AmbushTrajectory.Point launch, double time)
        {
            AmbushTrajectory.Point point = launch;
            if (time < 2.654875283)
            {
                // One full sine bob of 1.5 units over the first 2.65 s; negative times are clamped
                // to the start.
                double t = Math.Max(0d, time) / 2.654875283;
                point.Y += Math.Sin(t * Math.PI * 2d) * 1.5;
                point.Scale = 1.8181818181818181;
                return point;
            }
            if (time < 4.311496599)
            {
                double t = (time - 2.654875283) / 1.6566213159999998;
                // Quadratic rise: t runs 0 to 1 over 1.66 s, so the height ends at 600 units,
                // which matches the hold phase.
                point.Y += t * t * 600d;
                point.Scale = 1.8181818181818181;
                return point;
            }
            if (time < 6.811496599)
            {
                point.Y += 600d;
                point.Scale = 1.8181818181818181;
                return point;
            }
            // Path progress 0 to 0.62 over 2.82 s, then 0.62 to 0.8 over 2.5 s. These are the same
            // boundaries Sample uses for orbit and turn.
            if (time < 9.634331066) return path.Sample(0.62 * (time - 6.811496599) / 2.822834467);
            if (time < 12.134331066) return path.Sample(0.62 + 0.18 * (time - 9.634331066) / 2.5);
            if (time < 12.486598639) return path.Sample(0.8 + 0.004 * (time - 12.134331066) / 0.35226757300000067);
            // Final 0.35 s covers the dive to 1.0, clamped so later times stay at the target.
            return path.Sample(0.804 + 0.196 * Math.Min(1d, Math.Max(0d, (time - 12.486598639) / 0.34999999999999964)));
        }
    }
}
