/*
 * Holds an equalizer setting as either EQ points or biquad points, plus input and output gain and
 * compressor data, with change notification. Setting one point array through its property clears
 * the other; the point constructors set a single form, while the copy constructor takes both as
 * the source has them. Clone deep-copies the point elements on top of a general object clone.
 */
using System;
using Seldavex.MvvmTools.Helpers.Implementations;
using Common.Interfaces.Core.Common;

namespace Cores.Core.Common
{
    public class Equalization : PropertyChangeHelper, IEqualization, ICloneable
    {
        public Equalization()
        {
        }

        public Equalization(IEqualization eq)
        {
            // Copies references, so the point arrays are shared with the source rather than
            // duplicated.
            m_eqPoints = eq.EqualizationPoints;
            m_biquadPoints = eq.BiquadPoints;
            m_inputGain = eq.InputGain;
            m_outputGain = eq.OutputGain;
            m_compressorData = eq.CompressorData;
        }

        public Equalization(EqPoint[] points, double inputGain = 0, double outputGain = 0)
        {
            m_eqPoints = points;
            m_inputGain = inputGain;
            m_outputGain = outputGain;
        }

        public Equalization(BiquadPoint[] points, double inputGain = 0, double outputGain = 0)
        {
            m_biquadPoints = points;
            m_inputGain = inputGain;
            m_outputGain = outputGain;
        }

        public EqPoint[] EqualizationPoints
        {
            get { return m_eqPoints; }
            set
            {
                // When SetProperty reports a change, the biquad form is dropped so only the EQ
                // points remain.
                if (SetProperty(value, ref m_eqPoints))
                {
                    m_eqPoints = value;
                    m_biquadPoints = null;
                }
            }
        }

        public BiquadPoint[] BiquadPoints
        {
            get { return m_biquadPoints; }
            set
            {
                if (SetProperty(value, ref m_biquadPoints))
                {
                    m_biquadPoints = value;
                    m_eqPoints = null;
                }
            }
        }


        public double InputGain
        {
            get { return m_inputGain; }
            set { SetProperty(value, ref m_inputGain); }
        }

        public double OutputGain
        {
            get { return m_outputGain; }
            set { SetProperty(value, ref m_outputGain); }
        }

        public CompressorData CompressorData
        {
            get { return m_compressorData; }
            set { SetProperty(value, ref m_compressorData); }
        }

        public object Clone()
        {
            // ObjectCloner produces the copy; the loops below then give the clone its own point
            // objects.
            var eq = (Equalization)ObjectCloner.CloneObject(this);
            if (m_eqPoints != null)
            {
                // Replaces each element of the clone's array with a clone of the source element;
                // null entries stay null.
                for (int i = 0; i < m_eqPoints.Length; ++i)
                    eq.m_eqPoints[i] = (EqPoint)m_eqPoints[i]?.Clone();
            }

            if (m_biquadPoints != null)
            {
                for (int i = 0; i < m_biquadPoints.Length; ++i)
                    eq.m_biquadPoints[i] = (BiquadPoint)m_biquadPoints[i]?.Clone();
            }

            return eq;
        }

        private EqPoint[] m_eqPoints;
        private BiquadPoint[] m_biquadPoints;
        private double m_inputGain;
        private double m_outputGain;
        private CompressorData m_compressorData;
    }
}
