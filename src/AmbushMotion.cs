/*
 * Turns time since an ambush began into a position and scale. The object bobs at its launch point,
 * sinks away, stays hidden, then follows an AmbushTrajectory to impact. Visible is false before
 * zero, from Impact on, and between Hide and Reappear.
 */
using System;

namespace LorsaLio
{
    internal static class AmbushMotion
    {
        internal static bool Visible(double time) { return time >= 0d && time < AmbushTiming.Impact && (time < AmbushTiming.Hide || time >= AmbushTiming.Reappear); }
        internal static AmbushTrajectory.Point Sample(AmbushTrajectory path, AmbushTrajectory.Point launch, double time)
        {
            AmbushTrajectory.Point point = launch;
            if (time < AmbushTiming.Away)
            {
                // t runs from 0 to 1 across the Away span, giving one full sine cycle of ±1.5 in
                // Y; negative time is clamped to the start.
                double t = Math.Max(0d, time) / AmbushTiming.Away;
                point.Y += Math.Sin(t * Math.PI * 2d) * 1.5;
                point.Scale = 1.8181818181818181;
                return point;
            }
            if (time < AmbushTiming.Hide)
            {
                double t = (time - AmbushTiming.Away) / (AmbushTiming.Hide - AmbushTiming.Away);
                // The Y offset grows quadratically to 600 by Hide; halfway (t = 0.5) it is 150.
                point.Y += t * t * 600d;
                point.Scale = 1.8181818181818181;
                return point;
            }
            if (time < AmbushTiming.Reappear)
            {
                point.Y += 600d;
                point.Scale = 1.8181818181818181;
                return point;
            }
            // Later phases map time onto trajectory progress: 0–0.62 is the orbit, 0.62–0.8 the
            // turn, 0.8–0.804 a slow creep, then the dive to 1, clamped at Impact.
            if (time < AmbushTiming.Turn) return path.Sample(0.62 * (time - AmbushTiming.Reappear) / (AmbushTiming.Turn - AmbushTiming.Reappear));
            if (time < AmbushTiming.CurveEnd) return path.Sample(0.62 + 0.18 * (time - AmbushTiming.Turn) / 2.5);
            if (time < AmbushTiming.Dive) return path.Sample(0.8 + 0.004 * (time - AmbushTiming.CurveEnd) / (AmbushTiming.Dive - AmbushTiming.CurveEnd));
            return path.Sample(0.804 + 0.196 * Math.Min(1d, Math.Max(0d, (time - AmbushTiming.Dive) / (AmbushTiming.Impact - AmbushTiming.Dive))));
        }
    }
}
