using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;

namespace Common.Data.Helpers.Calc
{
    public static class Calc
    {
        /// <summary>Linear interpolation of y at x between (x1, y1) and (x2, y2).</summary>
        public static double Interpolate(double x, double x1, double y1, double x2, double y2)
        {
            return x2 == x1 ? y1 : y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        /// <summary>The power sums of the reference and probe levels.</summary>
        public static void Rms(ProbePoint[] points, out double reference, out double probe)
        {
            RmsOf(points, out reference, out probe);
        }

        /// <summary>The power sums of the points within the band around the frequency.</summary>
        public static void RmsBandwidth(ProbePoint[] points, out double reference, out double probe, double frequency, double bandwidthOctaves)
        {
            var factor = Math.Pow(2, bandwidthOctaves / 2);
            RmsOf(points.Where(p => p.Frequency >= frequency / factor && p.Frequency <= frequency * factor), out reference, out probe);
        }

        /// <summary>The power sums of the points from first to last frequency; last 0 has no upper bound.</summary>
        public static void RmsRange(ProbePoint[] points, out double reference, out double probe, double first, double last)
        {
            RmsOf(points.Where(p => p.Frequency >= first && (last == 0 || p.Frequency <= last)), out reference, out probe);
        }

        private static void RmsOf(IEnumerable<ProbePoint> points, out double reference, out double probe)
        {
            double r = 0, p = 0;
            foreach (var point in points)
            {
                r += Math.Pow(10, point.Reference / 10);
                p += Math.Pow(10, point.Probe / 10);
            }
            reference = 10 * Math.Log10(r);
            probe = 10 * Math.Log10(p);
        }

        /// <summary>Exponential average: the average moved by alpha towards the value; a NaN or 0 average (not started) starts at the value.</summary>
        public static double AverageLinear(double value, double average, double alpha)
        {
            return double.IsNaN(average) || average == 0 ? value : average + alpha * (value - average);
        }
    }

    /// <summary>Frequency weighting of a spectrum (IEC 61672-1).</summary>
    public class DBWeighting
    {
        public DBWeighting(WeightingType type)
        {
            Type = type;
        }

        public WeightingType Type { get; set; }

        /// <summary>Adds the weighting to the Input and Output of each point.</summary>
        public void Process(ProbePoint[] points)
        {
            for (var i = 0; i < points.Length; i++)
            {
                var weight = Weight(points[i].Frequency);
                points[i].Input += weight;
                points[i].Output += weight;
            }
        }

        private double Weight(double f)
        {
            const double f1 = 20.598997, f2 = 107.65265, f3 = 737.86223, f4 = 12194.217;
            var fSquared = f * f;
            var c = f4 * f4 * fSquared / ((fSquared + f1 * f1) * (fSquared + f4 * f4));
            switch (Type)
            {
                case WeightingType.A:
                    return 20 * Math.Log10(c * fSquared / Math.Sqrt((fSquared + f2 * f2) * (fSquared + f3 * f3))) + 2.000;
                case WeightingType.C:
                    return 20 * Math.Log10(c) + 0.062;
                default:
                    return 0;
            }
        }
    }
}
