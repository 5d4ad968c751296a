/*
 * Groups a frequency response into fractional-octave bands and reports one averaged level per
 * band. CalcBins runs from the parameterised constructor or can be called later. It fills the
 * shared bin list in ascending order. Both Calc overloads then walk that list and a
 * frequency-sorted point array with one forward cursor, summing levels as linear power and
 * converting each band's total back to dB. After the parameterless constructor, IsEmpty is true
 * and Calc returns null until CalcBins has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Core.Common;

namespace Cores.Core.RemHit
{
    public class FftRecalulations
    {
        /// <summary>
        /// One band. Center is the frequency reported for it, and Low and High are its half-band
        /// edges in Hz, rounded to integers. Only High decides which points the Calc methods assign
        /// to it.
        /// </summary>
        private class Bin
        {
            public int Center;
            public int Low;
            public int High;
        }

        #region privat fields
        private readonly List<Bin> m_bins = new List<Bin>();
        #endregion privat fields

        #region constructors
        public FftRecalulations()
        {
        }

        public FftRecalulations(int bandsPerOctave, int minFreq, int maxFreq)
        {
            CalcBins(bandsPerOctave, minFreq, maxFreq);
        }

        #endregion constructors

        #region public properties

        public bool IsEmpty
        {
            get { return m_bins.Count == 0; }
        }

        #endregion public properties

        #region privat methodes

        public bool CalcBins(int bandsPerOctave, int minFreq, int maxFreq)
        {
            m_bins.Clear();
            // Indexes step in half-bands, so even indexes are band centers and odd indexes the
            // edges between them. Example: bandsPerOctave 3 gives 6; index 2 is 125*2^(2/6), about
            // 157 Hz, with edges at indexes 1 and 3, about 140 and 177 Hz.
            int halfBands = bandsPerOctave*2;

            // if minFreq < 125 Hz => calculate bins below 125 Hz down to minFreq, then continue from 125 Hz
            if (minFreq < 125)
            {
                // Walks downward from 125 Hz one band at a time, inserting at the front so the
                // list stays ascending. Math.Max(minFreq, 1) ends the loop even when minFreq is
                // zero or negative, because rounded centers eventually fall below 1.
                for (int i = -2; /*always true*/; i -= 2)
                {
                    Bin b = new Bin();
                    b.Center = Index2Frequency(i, halfBands);

                    if (b.Center < Math.Max(minFreq, 1))
                        break;

                    b.Low = Index2Frequency(i - 1, halfBands);
                    b.High = Index2Frequency(i + 1, halfBands);
                    m_bins.Insert(0, b); // Insert at first point
                }

                // Limmit first entry at minFreq
                if (m_bins.Count > 0 && m_bins.First().Center > minFreq)
                {
                    // The lowest center is at or above minFreq, so this moves it down to minFreq
                    // itself; its edges keep their grid values.
                    m_bins.First().Center = minFreq;
                }
                // The upward loop then starts at index 0, which is 125 Hz, directly after the band
                // at index -2, so no center is repeated.
                minFreq = 125; // use these 125 Hz for all following frequency testsignals
            }

            for (int i = 0; /*always true*/; i += 2)
            {
                Bin b = new Bin();
                // From here on minFreq is also the grid origin, so index 0 yields minFreq exactly
                // and every later center lies above it.
                b.Center = Index2Frequency(i, halfBands, minFreq);

                // The first center at or above maxFreq closes the list with a clamped bin whose
                // Center and High are maxFreq. If maxFreq is at or below the origin, this is the
                // only bin the upward loop adds.
                if (b.Center >= maxFreq)
                {
                    b.Low = Index2Frequency(i - 1, halfBands, minFreq);
                    b.Center = maxFreq;
                    b.High = maxFreq;
                    m_bins.Add(b);
                    break;
                }
                if (b.Center >= minFreq)
                {
                    b.Low = Index2Frequency(i - 1, halfBands, minFreq);
                    b.High = Index2Frequency(i + 1, halfBands, minFreq);
                    m_bins.Add(b);
                }
            }

            return m_bins.Any();
        }


        private int Index2Frequency(int index, int bandsPerOctave = 24, int startFrequency = 125)
        {
            // Rounds startFrequency * 2^(index / bandsPerOctave). Callers pass the doubled band
            // count, so index counts half-bands.
            return (int)Math.Round(startFrequency * Math.Pow(2.0, (double)index / bandsPerOctave));
        }

        #endregion privat methodes

        #region interface

        /// <summary>
        /// Points must be sorted by ascending Frequency, because one cursor p only moves forward.
        /// Each bin takes every remaining point up to its High, so points below the first bin's Low
        /// go into the first bin. Bins that receive no point are skipped, so the result can be
        /// shorter than the bin list.
        /// </summary>
        public GainPoint[] Calc(GainPoint[] points, bool normalize=true)
        {
            var l_result = new List<GainPoint>();

            if (points == null || points.Length == 0 || m_bins.Count == 0)
                return null;

            int p = 0;
            for (int bin = 0; bin < m_bins.Count(); bin++)
            {
                Bin b = m_bins[bin];
                double power = 0.0;
                int n = 0;
                int first = p;

                while (p < points.Length && points[p].Frequency <= b.High)
                {
                    power += Db2Pow(points[p].Level);
                    ++p;
                    ++n;
                }
                // A non-empty bin also takes the first point above High and the point just before
                // its own first one. Neighbouring bins therefore share their edge points, and a
                // bin with one point is averaged with its neighbours.
                if (n > 0)
                {
                    // add before and after frequenzy bins, so all points are considered
                    if (p < points.Length)
                    {
                        power += Db2Pow(points[p].Level);
                        n += 1;
                    }
                    if (first != 0)
                    {
                        power += Db2Pow(points[first - 1].Level);
                        n += 1;
                    }
                }

                if (n != 0)
                {
                    // Example: 0 dB and 10 dB give powers 1 and 10. Normalized, that is 5.5, about
                    // 7.4 dB; without normalizing it is 11, about 10.4 dB.
                    if (normalize)
                        power /= n;
                    power = Pow2db(power);
                    l_result.Add(new GainPoint(b.Center, power));
                }
            }
            return l_result.ToArray();
        }

        /// <summary>
        /// Same banding as the GainPoint overload, applied separately to the Input and Output
        /// levels with one shared point count.
        /// </summary>
        public ProbePoint[] Calc(ProbePoint[] points, bool normalize = true)
        {
            var l_result = new List<ProbePoint>();

            if (points == null || points.Length == 0 || m_bins.Count == 0)
                return null;

            int p = 0;
            for (int bin = 0; bin < m_bins.Count(); bin++)
            {
                Bin b = m_bins[bin];
                double pI = 0.0;
                double pO = 0.0;
                int n = 0;
                int first = p;

                while (p < points.Length && points[p].Frequency <= b.High)
                {
                    pI += Db2Pow(points[p].Input);
                    pO += Db2Pow(points[p].Output);
                    ++p;
                    ++n;
                }
                if (n > 0)
                {
                    // add before and after frequenzy bins, so all points are considered
                    if (p < points.Length)
                    {
                        pI += Db2Pow(points[p].Input);
                        pO += Db2Pow(points[p].Output);
                        n += 1;
                    }
                    if (first != 0)
                    {
                        pI += Db2Pow(points[first - 1].Input);
                        pO += Db2Pow(points[first - 1].Output);
                        n += 1;
                    }
                }
                if (n != 0)
                {
                    if (normalize)
                    {
                        pI /= n;
                        pO /= n;
                    }
                    pI = Pow2db(pI);
                    pO = Pow2db(pO);
                    l_result.Add(new ProbePoint(b.Center, pI, pO));
                }
            }
            return l_result.ToArray();
        }

        private double Db2Pow(double value)
        {
            // Converts dB to linear power, for example -3 dB to about 0.5.
            return Math.Pow(10, value / 10.0);
        }
        private double Pow2db(double value)
        {
            // Zero or negative power has no finite dB value, so it is reported as -120 dB.
            if (value > 0 )
            {
                return 10.0 * Math.Log10(value);
            }
            return -120.0; // borderline of -infinity values.
        }
        #endregion interface
    }
}
