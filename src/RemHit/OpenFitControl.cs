/*
 * Keeps, per signal type, a table of test signal levels reached when level regulation finished,
 * keyed by the regulator's target level, and reuses them. While IsActive is set, the regulator's
 * property changes drive it. When regulation becomes Ready or its process starts running, SetLevel
 * tries to apply a stored level and otherwise starts a calibration run. When such a run finishes,
 * StoreLevel records the result. Lookups go through SignalType, so FaroFrapIgpd shares the
 * SynchronizedFaroFrapOld table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Cores.Core.RemHit
{
    public class OpenFitControl : PropertyChangeHelper, IOpenFitControl
    {
        #region private fields

        private ILevelRegulator m_levelRegulator;
        private ITestSignal m_testSignal;
        private bool m_isActive;
        private bool m_isCalibrating;
        private bool m_recalibrate;

        /// <summary>
        /// Maps signal type to a table of target level to test signal level; an inner table exists
        /// only once StoreLevel has added to it.
        /// </summary>
        private readonly Dictionary<SignalType, Dictionary<double, double>> m_levels = new Dictionary<SignalType, Dictionary<double, double>>();
        #endregion private fields

        #region public constructor
        public OpenFitControl(ILevelRegulator levelRegulator, ITestSignal signal)
        {
            TestSignal = signal;
            LevelRegulator = levelRegulator;
        }
        #endregion public constructor

        #region public properties

        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                SetProperty(value, ref m_isActive, "IsActive");
            }
        }

        public ILevelRegulator LevelRegulator
        {
            set
            {
                // Assigning the same instance returns early, so the handler is never attached
                // twice; the old regulator is detached so it no longer drives this object.
                if (m_levelRegulator == value)
                    return;

                if (m_levelRegulator != null)
                    m_levelRegulator.PropertyChanged -= OnLevelRegulatorPropertyChanged;

                m_levelRegulator = value;

                if (m_levelRegulator != null)
                    m_levelRegulator.PropertyChanged += OnLevelRegulatorPropertyChanged;

                OnPropertyChanged("LevelRegulator");
            }
        }
        private SignalType SignalType
        {
            get
            {
                // Every calibration lookup and store uses this mapping, so both signal types read
                // and write one table.
                if (m_testSignal.SignalType == SignalType.FaroFrapIgpd) return SignalType.SynchronizedFaroFrapOld;
                return m_testSignal.SignalType;
            }
        }

        public ITestSignal TestSignal
        {
            get { return m_testSignal; }
            set
            {
                if (value == m_testSignal)
                    return;
                m_testSignal = value;
                OnPropertyChanged("TestSignal");
            }
        }

        public bool IsCalibrated
        {
            get { return m_levels.ContainsKey(SignalType); }
        }
        public void ClearCalibration()
        {
            // Only the current signal type's table is dropped; other types stay calibrated.
            RemoveLevel(SignalType);
            Recalibrate = false;
        }

        public bool IsCalibrating
        {
            get { return m_isCalibrating; }
            set
            {
                SetProperty(value, ref m_isCalibrating, "IsCalibrating");
            }
        }

        public bool Recalibrate
        {
            get { return m_recalibrate; }
            set
            {
                SetProperty(value, ref m_recalibrate, "Recalibrate");
            }
        }
        #endregion public properties

        #region private methods

        private void OnLevelRegulatorPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // An inactive instance ignores regulator changes entirely, leaving IsCalibrating as it
            // was.
            if (!m_isActive)
                return;

            switch (args.PropertyName)
            {
                case "State":
                    if (m_levelRegulator.State == RegulationState.Ready)
                    {
                        // A stored level means no calibration is needed; without one, the current
                        // run becomes a calibration run.
                        IsCalibrating = !SetLevel();
                    }
                    else if (m_levelRegulator.State == RegulationState.Finished &&
                             m_levelRegulator.ProcessState == RegulationProcessState.Finished)
                    {
                        // Only calibration runs store, so a run that started from a stored level
                        // cannot overwrite the table with its own result.
                        if (IsCalibrating)
                        {
                            StoreLevel();
                        }
                        IsCalibrating = false;
                    }
                    break;
                case "ProcessState":
                    if (m_levelRegulator.ProcessState == RegulationProcessState.Running)
                    {
                        IsCalibrating = !SetLevel();
                    }
                    break;
            }
        }

        private double? FindLevel()
        {
            if (!m_isActive) return null;
            if (!m_levels.ContainsKey(SignalType)) return null;

            double level = m_levelRegulator.TargetLevel;
            // An exact target match wins; otherwise the nearest stored target is shifted by the
            // difference.
            if (m_levels[SignalType].ContainsKey(level)) return m_levels[SignalType][level];

            KeyValuePair<double, double>? nearest = null;
            foreach (KeyValuePair<double, double> kv in m_levels[SignalType])
            {
                // When two entries are equally distant, the earlier entry is kept, because the
                // check uses <=.
                if (nearest.HasValue && Math.Abs(level - nearest.Value.Key) <= Math.Abs(level - kv.Key)) continue;
                nearest = kv;
            }
            if (!nearest.HasValue) return null;

            // Example: table {60: 58} with target 65 gives 58 + (65 - 60) = 63, lowered to
            // MaxLevel if that is smaller.
            return Math.Min(m_testSignal.MaxLevel, nearest.Value.Value + (level - nearest.Value.Key));
        }

        public bool SetLevel()
        {
            if (!m_isActive) return false;
            double? measureLevel = FindLevel();
            // If the instance is inactive, has no table for this signal type, or finds no entry,
            // the signal and regulator are left untouched and false is returned.
            if (!measureLevel.HasValue) return false;

            m_testSignal.Level = measureLevel.Value;
            m_levelRegulator.Mode = LevelRegulatorMode.Passive;

            return true;
        }

        private void RemoveLevel(SignalType signalType)
        {
            if (m_levels.ContainsKey(signalType))
            {
                m_levels.Remove(signalType);
                OnPropertyChanged("IsCalibrated");
            }
        }

        public void ClearAll()
        {
            m_levels.Clear();
            // IsCalibrated is raised even when the table was already empty.
            OnPropertyChanged("IsCalibrated");
        }

        private void StoreLevel()
        {
            if (!m_levels.ContainsKey(SignalType)) m_levels.Add(SignalType, new Dictionary<double, double>());
            // A repeated target level replaces the earlier measured level.
            m_levels[SignalType][m_levelRegulator.TargetLevel] = m_testSignal.Level;
            OnPropertyChanged("IsCalibrated");
        }
        #endregion private methods
    }
}
