/*
 * Builds a seeded, repeatable flight path and samples it by progress from 0 to 1. The path is a
 * partial elliptical orbit above center, then a cubic Bezier turn, then an accelerating Bezier
 * dive ending at (0, 0, 0) regardless of center. The constructor draws every random shape value
 * and the turn's control points once, so the same seed always gives the same path.
 */
using System;

namespace LorsaLio
{
    internal sealed class AmbushTrajectory
    {
        private readonly double radius, height, aspect, angle, loops, direction;
        private readonly Point turnStart, turnControl, turnEnd, turnEndControl;
        private readonly Point center;
        internal AmbushTrajectory(int seed, Point center = default(Point))
        {
            this.center = center;
            var random = new Random(seed);
            radius = 45 + random.NextDouble() * 15;
            height = 100 + random.NextDouble() * 20;
            aspect = 0.65 + random.NextDouble() * 0.45;
            angle = random.NextDouble() * Math.PI * 2;
            // loops is the fraction of a full revolution, 0.12–0.22, swept during the orbit phase;
            // direction picks clockwise or counterclockwise.
            loops = 0.12 + random.NextDouble() * 0.1;
            direction = random.Next(2) == 0 ? -1 : 1;
            turnStart = Orbit(1);
            double turnAngle = angle + direction * loops * Math.PI * 2;
            // speed scales the orbit's tangent at turnStart to place turnControl, so the turn
            // leaves the orbit along its direction of travel.
            double speed = direction * loops * Math.PI * 2 * 2.5 / 8.468503401;
            turnControl = new Point(turnStart.X - Math.Sin(turnAngle) * radius * speed, turnStart.Y + 3.5425385784762704, turnStart.Z + Math.Cos(turnAngle) * radius * aspect * speed);
            // turnEnd keeps 12% of turnStart's X and Z, 12 units higher; turnEndControl sits 45
            // above it, so the turn arrives at turnEnd moving straight down.
            turnEnd = new Point(turnStart.X * 0.12, turnStart.Y + 12, turnStart.Z * 0.12);
            turnEndControl = new Point(turnEnd.X, turnEnd.Y + 45, turnEnd.Z);
        }
        private Point Orbit(double t)
        {
            // t from 0 to 1 sweeps the angle by loops of a turn; height climbs by 6·t², so t = 1
            // is 6 above the base height.
            double a = angle + direction * loops * Math.PI * 2 * t;
            return new Point(center.X + Math.Cos(a) * radius, center.Y + height + 6 * t * t, center.Z + Math.Sin(a) * radius * aspect);
        }
        private static Point Bezier(Point a, Point b, Point c, Point d, double t)
        {
            // Cubic Bezier by repeated interpolation; Lerp results carry the default Scale of 1,
            // so Sample sets Scale afterwards.
            Point p1 = Point.Lerp(a, b, t);
            Point p2 = Point.Lerp(b, c, t);
            Point p3 = Point.Lerp(c, d, t);
            return Point.Lerp(Point.Lerp(p1, p2, t), Point.Lerp(p2, p3, t), t);
        }
        internal Point Sample(double progress)
        {
            // Clamping means out-of-range progress returns the path's start or end point.
            progress = Math.Max(0, Math.Min(1, progress));
            Point point;
            if (progress < 0.62)
            {
                point = Orbit(progress / 0.62); point.Scale = 0.24;
            }
            else if (progress < 0.8)
            {
                double t = (progress - 0.62) / 0.18; point = Bezier(turnStart, turnControl, turnEndControl, turnEnd, t); point.Scale = 0.24 + 0.06 * t;
            }
            else
            {
                double t = (progress - 0.8) / 0.2;
                // Exponential easing keeps 0 and 1 fixed but starts slowly: t = 0.5 gives about
                // 0.18, so the dive speeds up toward the end.
                double curved = (Math.Exp(3 * t) - 1) / (Math.Exp(3) - 1);
                // turnEndControl differs from turnEnd only in Y, so diveStart lies 15 straight
                // below turnEnd, continuing the turn's downward tangent.
                var diveStart = new Point(turnEnd.X + (turnEnd.X - turnEndControl.X) * 0.25, turnEnd.Y - 15, turnEnd.Z + (turnEnd.Z - turnEndControl.Z) * 0.25);
                point = Bezier(turnEnd, diveStart, new Point(0, 22, 0), new Point(0, 0, 0), curved);
                // Scale grows from 0.3 to 1 over the dive.
                point.Scale = 0.3 + 0.7 * t;
            }
            return point;
        }
        internal struct Point
        {
            internal double X, Y, Z, Scale;
            internal Point(double x, double y, double z, double scale = 1) { X = x; Y = y; Z = z; Scale = scale; }
            internal static Point Lerp(Point a, Point b, double t) { return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t); }
        }
    }
}
