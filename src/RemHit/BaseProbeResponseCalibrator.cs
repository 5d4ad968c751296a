using System;
using System.ComponentModel;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Cores.Core.RemHit
{
    /// <summary>
    /// Base class for calibration of a tube-type sound and vibration probe 
    /// or a standalone microphone probe that is optionally supported by the REM.
    /// </summary>
    public abstract class BaseProbeResponseCalibrator : PropertyChangeHelper, IProbeResponseCalibrator, INotifyPropertyChanged
    {
        protected bool m_isActive;
        protected readonly int m_probeNumber;
        protected readonly RemHitCore m_core;
        protected readonly ProbePoint[][] m_probePoints;
        protected readonly IProbeResponseCalibration[] m_probeCalibrations;
        protected TubeCalibratorState m_state;
        protected Earside m_earside = Earside.LeftRight;

        /// <summary>
        /// Load the stored calibration of one or both sensors.
        /// </summary>
        public abstract void Load(Earside earside = Earside.LeftRight);

        /// <summary>
        /// Store the calibration of one sensor.
        /// </summary>
        protected abstract void Save(Earside earside, IProbeResponseCalibration calibration);

        /// <summary>
        /// Passed to the core in both Activate and Start.
        /// </summary>
        public int OctaveBands { get; set; } = 48;

        public int MinFrequency { get; set; } = 125;

        public int MaxFrequency { get; set; } = 20000;

        /// <summary>
        /// TargetLevel and Tolerance are passed to the level regulator at Start, and only new runs
        /// see changes to them.
        /// </summary>
        public double TargetLevel { get; set; } = 70d;

        public double Tolerance { get; set; } = 3d;

        #region Construction

        /// <summary>
        /// Create a calibrator.
        /// </summary>
        /// <param name="core">The core this instance belongs to.</param>
        /// <param name="probeNumber">The number of probes.</param>
        public BaseProbeResponseCalibrator(RemHitCore core, int probeNumber = 2)
        {
            m_core = core;
            m_probeNumber = probeNumber;
            // LeftCalibration and RightCalibration use slots 0 and 1, so probeNumber must be at
            // least 2 for both sides to work.
            m_probePoints = new ProbePoint[m_probeNumber][];
            m_probeCalibrations = new ProbeResponseCalibration[m_probeNumber];
        }

        /// <summary>
        /// The REM core instance.
        /// </summary>
        public RemHitCore RemHitCore => m_core;

        /// <summary>
        /// The measurement instance of the REM core.
        /// </summary>
        public CalibratorMeasurement[] CalibratorMeasurement => RemHitCore.CalibratorMeasurement;

        /// <summary>
        /// Currently applied calibration of the left ear sensor.
        /// </summary>
        public IProbeResponseCalibration LeftCalibration
        {
            get => m_probeCalibrations[0];
            set
            {
                // Compares references so that change notification fires only when a different
                // instance is assigned, whatever equality the calibration type defines.
                if ((object)value == (object)m_probeCalibrations[0])
                {
                    return;
                }
                m_probeCalibrations[0] = value;
                OnPropertyChanged(nameof(LeftCalibration));
            }
        }

        /// <summary>
        /// Currently applied calibration of the right ear sensor.
        /// </summary>
        public IProbeResponseCalibration RightCalibration
        {
            get => m_probeCalibrations[1];
            set
            {
                if ((object)value == (object)m_probeCalibrations[1])
                {
                    return;
                }
                m_probeCalibrations[1] = value;
                OnPropertyChanged(nameof(RightCalibration));
            }
        }

        /// <summary>
        /// Set the current result at one or both ear sensors.
        /// </summary>
        protected void SetProbePoints(Earside earside, ProbePoint[] points)
        {
            // For both sides the same array instance is stored in both slots.
            if (earside.IsDualSide())
            {
                SetProbePoints(Earside.Left, points);
                SetProbePoints(Earside.Right, points);
                return;
            }

            if (earside == Earside.Left)
            {
                m_probePoints[0] = points;
                OnPropertyChanged(nameof(LeftProbePoints));
                return;
            }

            // Any single side other than Left is stored in slot 1.
            m_probePoints[1] = points;
            OnPropertyChanged(nameof(RightProbePoints));
        }

        /// <summary>
        /// Current level control and frequency shaping result
        /// at the left ear sensor.
        /// </summary>
        public ProbePoint[] LeftProbePoints => m_probePoints[0];

        /// <summary>
        /// Current level control and frequency shaping results
        /// at the right ear sensor.
        /// </summary>
        public ProbePoint[] RightProbePoints => m_probePoints[1];

        public bool IsActive
        {
            get => m_isActive;
            set => SetProperty(value, ref m_isActive, nameof(IsActive));
        }

        /// <summary>
        /// Set this calibrator instance active for operation.
        /// </summary>
        public void Activate()
        {
            RemHitCore.ResetState();
            RemHitCore.OctaveBands = OctaveBands;
            RemHitCore.MaxFrequency = MaxFrequency;
            RemHitCore.AveragingMode = AveragingMode.ExponentialAveraging;
            RemHitCore.TestSignal.SignalType = SignalType.Stabilizing;
            // Detaching before attaching keeps a single subscription when Activate is called more
            // than once, so each core event reaches this calibrator only once.
            RemHitCore.PropertyChanged -= OnRemHitCoreProperty;
            RemHitCore.PropertyChanged += OnRemHitCoreProperty;
            RemHitCore.OnImmediateData -= OnNewImmediatePointsAvailable;
            RemHitCore.OnImmediateData += OnNewImmediatePointsAvailable;
            RemHitCore.ProcessRms = true;
            RemHitCore.ProcessStableData = true;
            IsActive = true;
        }

        /// <summary>
        /// Set this calibrator instance inactive.
        /// </summary>
        public void Deactivate()
        {
            // The handlers are still attached while Stop() runs, so an IsRunning change raised by
            // the core at this point is still handled here before State is forced to Stopped.
            Stop();
            RemHitCore.PropertyChanged -= OnRemHitCoreProperty;
            RemHitCore.OnImmediateData -= OnNewImmediatePointsAvailable;
            RemHitCore.ResetState();
            State = TubeCalibratorState.Stopped;
            IsActive = false;
        }

        public TubeCalibratorState State
        {
            get => m_state;
            set => SetProperty(value, ref m_state, nameof(State));
        }
        #endregion

        #region Operation

        /// <summary>
        /// The hardware currently used.
        /// Starts with the value passed to Start(Earside) and
        /// changes to EarPair when calibrating a stereo pair of
        /// probes.
        /// </summary>
        public Earside Earside => m_earside;

        /// <summary>
        /// Start this calibration.
        /// The caller must insert the sensor according to
        /// the promts of the GUI before calling this method.
        /// </summary>
        /// <param name="earside">
        /// Switches between the Left, Right, and Both sensors.
        /// Both sensors are used the select instance is LeftRight.
        /// </param>
        public bool Start(Earside earside)
        {
            m_earside = earside;

            // Removes the applied calibration from each probe in use before measuring, and clears
            // the previous points.
            for (int i = 0; i < m_probeNumber; ++i)
            {
                if (earside.Includes(i))
                {
                    RemHitCore.SetProbeResponseCalibration(EarsideExtensions.ToEarside(i), null);
                    SetProbePoints(earside, null);
                }
            }

            // A single side becomes the reference; for a dual side, Left is used.
            RemHitCore.ReferenceEarside =
                earside.SingleOrDefault(Earside.Left);
            RemHitCore.LevelRegulator.TargetLevel = TargetLevel;
            RemHitCore.LevelRegulator.Tolerance = Tolerance;
            RemHitCore.LevelRegulator.Mode = LevelRegulatorMode.Balanced;
            RemHitCore.TestSignal.IsPlaying = true;
            // Set again here so that a change to OctaveBands after Activate takes effect for this
            // run.
            RemHitCore.OctaveBands = OctaveBands;
            RemHitCore.Start(true, earside);
            return true;
        }

        /// <summary>
        /// Stop an ongoing calibration.
        /// </summary>
        public void Stop()
        {
            // The test signal is silenced before the core stops, and both sides are stopped
            // whatever side was started.
            RemHitCore.TestSignal.IsPlaying = false;
            RemHitCore.Stop(Earside.LeftRight);
        }

        /// <summary>
        /// Stop from this calibrator interinsically.
        /// Save or discard the result.
        /// </summary>
        /// <param name="accept"></param>
        protected void Stop(bool accept)
        {
            Stop();

            // Listeners see Ready or Rejected first and then always Stopped, so they can react to
            // the outcome before the final state.
            if (accept)
            {
                Save(m_earside);
                State = TubeCalibratorState.Ready;
            }
            else
            {
                // The stored calibration is reloaded only for a single side; a rejected dual-side
                // run leaves the current values in memory.
                if (m_earside.IsSide())
                {
                    Load(m_earside);
                }
                State = TubeCalibratorState.Rejected;
            }
            State = TubeCalibratorState.Stopped;
        }

        /// <summary>
        /// Called from the REM core when remote controlled.
        /// </summary>
        private void OnRemHitCoreProperty(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(RemHitCore.IsRunning):

                    if (RemHitCore.IsRunning)
                    {
                        State = TubeCalibratorState.Calibrating;
                    }
                    else
                    {
                        // When the core stops, the result is saved only if it reports ready result
                        // data; otherwise it is rejected.
                        Stop(RemHitCore.IsResultDataReady);
                    }
                    break;
            }
        }

        /// <summary>
        /// Transducer response received during calibration.
        /// </summary>
        /// <param name="earside"></param>
        /// <param name="points"></param>
        private void OnNewImmediatePointsAvailable(Earside earside, ProbePoint[] points)
        {
            SetProbePoints(earside, points);
        }
        #endregion

        #region

        /// <summary>
        /// Save the calibration.
        /// </summary>
        /// <param name="earside">
        /// One of the sensors to save.
        /// The method assumes 
        /// that the matching sensors are plugged in</param>
        public void Save(Earside earside)
        {
            // A dual side is split into one Save per probe index, and each call takes the
            // single-side path below.
            if (earside.IsLikeDualSide())
            {
                for (int i = 0; i < m_probeNumber; ++i)
                {
                    Save(EarsideExtensions.ToEarside(i));
                }
                return;
            }

            var points = RemHitCore.GetResultData(earside);
            SetProbePoints(earside, points);
            // Built from the points just fetched from the core, so the saved calibration matches
            // what is shown in the probe points.
            var cal = CopyCalibrations(earside);
            cal.Time = DateTime.Now;
            Save(earside, cal);

            if (earside == Earside.Left)
            {
                LeftCalibration = cal;
            }
            else
            {
                RightCalibration = cal;
            }

            // The core receives the result of Clone() rather than the instance held in
            // LeftCalibration or RightCalibration.
            RemHitCore.SetProbeResponseCalibration(earside, (IProbeResponseCalibration)((ICloneable)cal).Clone());
        }

        /// <summary>
        /// Clear a calibration at one earside.
        /// This will delete a newer but not yet applied one.
        /// </summary>
        /// <param name="earside">
        /// Left, Right or LeftRight
        /// </param>
        public void Clear(Earside earside)
        {
            if (earside.IsLikeDualSide())
            {
                for (int i = 0; i < m_probeNumber; ++i)
                {
                    Clear(EarsideExtensions.ToEarside(i));
                }
                return;
            }
            // Clear changes the existing calibration object in place, so the reference check in
            // the LeftCalibration and RightCalibration setters would not raise a change; the
            // explicit notification below covers that.
            m_probeCalibrations[earside.Index()].Time = default(DateTime);
            m_probeCalibrations[earside.Index()].Points = null;
            SetProbePoints(earside, null);
            Save(earside, null);
            OnPropertyChanged(earside == Earside.Right ? nameof(RightCalibration) : nameof(LeftCalibration));
        }

        /// <summary>
        /// Make a newly allocated copy of the passed sensor calibration.
        /// </summary>
        /// <param name="earside"></param>
        /// <returns></returns>
        protected IProbeResponseCalibration CopyCalibrations(Earside earside)
        {
            int hardware = earside.Index();

            // Returns null when no points exist for this side.
            if (m_probePoints[hardware] == null)
            {
                return null;
            }

            return new ProbeResponseCalibration(earside, m_probePoints[hardware]);
        }
        #endregion
    }
}
