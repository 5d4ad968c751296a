/*
 * Adapts the base level regulator to an FFT control and an RMS measurement feed. The FFT control
 * supplies the sample rate, the latency and the averaging coefficient. The RMS measurement
 * delivers the values passed to the base ProcessNewRms. Swapping the RMS source and processing its
 * values both lock this instance, so a callback never runs during a resubscription.
 */
using System.ComponentModel;

using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;
using Common.Interfaces.Core.Common;

namespace Cores.Core.RemHit
{
    public class LevelRegulator : BaseLevelRegulator,
    ILevelRegulator, INotifyPropertyChanged
    {
        #region private fields

        private IFftControl m_fftControl;
        private IRmsMeasurement m_rmsMeasurement;

        #endregion private fields


        #region public constructors

        /// <summary>
        /// Both optional dependencies go through their property setters, so the RMS source is
        /// subscribed here and the averaging coefficient comes from the FFT rate.
        /// </summary>
        public LevelRegulator(ITestSignal testSignal, IFftControl fftControl = null, IRmsMeasurement rmsMeasurement = null)
        : base(testSignal)
        {
            if (fftControl != null)
                FftControl = fftControl;
            if (rmsMeasurement != null)
                RmsMeasurement = rmsMeasurement;
            // The coefficient is one over the number of samples in the averaging time; for
            // example, 16 transforms per second over 0.5 s gives 1/8.
            if (fftControl != null)
                m_averageAlpha = 1.0 / (SamplesPerSecond * c_AveragingTime);
        }

        #endregion public constructors

        #region private properties

        protected override double Latency
        {
            get
            {
                // Without an FFT control, a fixed 20 is added in place of the transform and device
                // latency.
                return m_testSignal.Latency
                       + ((this.m_fftControl != null) ? this.m_fftControl.Latency + this.m_fftControl.Hardware.Device.LevelLatency : 20);
            }
        }

        protected override double SamplesPerSecond
        {
            // A rate of 16 per second is used when no FFT control is set.
            get { return ((m_fftControl == null) ? 16.0 : m_fftControl.TransformsPerSecond); } // This are samples for RMS
        }

        #endregion private properties

        #region public properties

        public IRmsMeasurement RmsMeasurement
        {
            get
            {
                return m_rmsMeasurement;
            }
            set
            {
                if (value == m_rmsMeasurement)
                    return;

                // The old source is unsubscribed before the new one is assigned, so its events
                // stop reaching this regulator. This is the same lock OnNewRmsAvailable takes, so
                // no value is processed during the swap.
                lock (this)
                {
                    UnsubscribeEvents();
                    m_rmsMeasurement = value;
                    SubscribeEvents();
                }
                OnPropertyChanged("RmsMeasurement");
            }
        }

        public IFftControl FftControl
        {
            get
            {
                return m_fftControl;
            }
            set
            {
                if (value == m_fftControl)
                    return;
                m_fftControl = value;
                // Recomputes the averaging coefficient from the new transform rate.
                m_averageAlpha = 1.0 / (this.m_fftControl.TransformsPerSecond * c_AveragingTime);
                OnPropertyChanged("FftControl");
            }
        }

        // New Mode - that might not be set at once because of measuruing time 
        public override LevelRegulatorMode Mode
        {
            get
            {
                return base.Mode;
            }

            set
            {
                // Do not process the same thing again
                if (value == this.m_mode)
                    return;

                // Switch to active regulation if RmsMeasuremnt is missed
                lock (this)
                {
                    // Without an RMS source, any non-passive mode is replaced by Regulated before
                    // it reaches the base class. The early return above compares the requested
                    // value, before this replacement.
                    if (m_rmsMeasurement == null
                        && !value.IsPassive())
                        value = LevelRegulatorMode.Regulated;
                }

                base.Mode = value;
            }
        }

        #endregion public properties

        #region private methodes

        override protected void SubscribeEvents()
        {
            if (m_rmsMeasurement != null)
            {
                // Removing the handler before adding it leaves one subscription even when this is
                // called repeatedly.
                m_rmsMeasurement.NewRmsValuesAvailable -= this.OnNewRmsAvailable;
                m_rmsMeasurement.NewRmsValuesAvailable += this.OnNewRmsAvailable;
            }
        }

        override protected void UnsubscribeEvents()
        {
            if (m_rmsMeasurement != null)
                m_rmsMeasurement.NewRmsValuesAvailable -= this.OnNewRmsAvailable;
        }

        /// <summary>
        /// The ear side is ignored. Both RMS values are processed under the lock shared with the
        /// RmsMeasurement setter.
        /// </summary>
        private void OnNewRmsAvailable(Earside earside, double rmsRef, double rmsProbe)
        {
            lock (this)
            {
                ProcessNewRms(rmsRef, rmsProbe);
            }
        }

        #endregion private methodes
    }
}
