/*
 * Buffers timestamped positions for a remote object and replays them a delay behind the newest
 * one, blending between the two samples that bracket the playback age. Add drops samples that
 * arrive out of order and keeps at most 32. Evaluate moves the playback age forward only and trims
 * samples it has passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorsaLio
{
    internal sealed class RemoteMotion
    {
        private readonly List<Sample> samples = new();
        private float receivedAt;
        private float renderedAge;

        internal bool HasSamples => samples.Count > 0;
        internal void Clear() { samples.Clear(); renderedAge = 0f; }

        internal void Add(Vector3 position, float age, float now)
        {
            // Ages must strictly increase, so a late or duplicate packet is ignored.
            if (samples.Count > 0 && age <= samples[^1].Age) return;
            samples.Add(new Sample { Position = position, Age = age });
            receivedAt = now;
            if (samples.Count == 1) renderedAge = age;
            if (samples.Count > 32) samples.RemoveAt(0);
        }

        internal Vector3 Evaluate(float now, float delay, out float visualAge)
        {
            if (samples.Count == 0) { visualAge = 0f; return Vector3.zero; }

            Sample newest = samples[^1];
            // Extrapolates the newest age by the time since it arrived, minus the delay. For
            // example, age 1.0, received 0.05 s ago, with a 0.1 delay gives 0.95. The result is
            // clamped to the buffered range and never moves backwards.
            float target = newest.Age + Mathf.Max(0f, now - receivedAt) - delay;
            renderedAge = Mathf.Clamp(Mathf.Max(renderedAge, target), samples[0].Age, newest.Age);
            visualAge = renderedAge;
            while (samples.Count > 2 && samples[1].Age <= renderedAge) samples.RemoveAt(0);

            if (samples.Count == 1 || renderedAge >= newest.Age) return newest.Position;
            for (int i = 1; i < samples.Count; i++)
            {
                Sample next = samples[i];
                if (next.Age < renderedAge) continue;
                Sample previous = samples[i - 1];
                // With previous age 0.9, next 1.0 and renderedAge 0.95, t is 0.5, the midpoint.
                float t = (renderedAge - previous.Age) / (next.Age - previous.Age);
                return Vector3.Lerp(previous.Position, next.Position, t);
            }
            return newest.Position;
        }

        private struct Sample { internal Vector3 Position; internal float Age; }
    }
}
