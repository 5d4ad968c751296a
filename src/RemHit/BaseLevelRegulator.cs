/*
 * Drives a test signal's level toward a target RMS level and decides when the measured level is
 * stable enough to measure. Setting Mode starts or stops a run. Each RMS reading passed to
 * ProcessNewRms is smoothed, then moves the run through a noise-floor wait and a settle wait.
 * After that, passive modes only count stable readings, while active regulation calls Regulate to
 * step the signal level toward the target. One stopwatch times every stage and the interval
 * between level steps, so each stage change restarts it. Counters of in-tolerance and
 * out-of-tolerance readings decide when the level counts as reached or when the run stops with an
 * error state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Common.Data.Helpers.Calc;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;
using Common.Localization.Properties;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Cores.Core.RemHit
{
  public class BaseLevelRegulator : PropertyChangeHelper, ILevelRegulator
  {
    //---------------------------------------------------------------------------------------

    protected const double c_AveragingTime = 0.3;

    //---------------------------------------------------------------------------------------

    protected const double c_StablePeriod = 0.5;  //s

    //---------------------------------------------------------------------------------------

    protected const double c_ErrorPeriod = 5.0; //s

    //---------------------------------------------------------------------------------------

    protected readonly ITestSignal m_testSignal;

    protected LevelRegulatorMode m_mode;

    private double m_targetLevel;
    /// <summary>
    /// Allowed distance between the smoothed RMS and the target, in the same units as both.
    /// </summary>
    private double m_tolerance = 1.0;

    private double m_rmsLevel;

    /// <summary>
    /// Signal level at which the target was reached; in BackPlay, TargetLevel shifts it by each
    /// change of target.
    /// </summary>
    private double m_reachedLevel;

    private RegulationState m_state;
    private RegulationProcessState m_processState;
    /// <summary>
    /// Net count: it goes up on each out-of-tolerance reading and down, never below zero, on each
    /// in-tolerance one, whereas m_correctCount resets to zero on any miss.
    /// </summary>
    private int m_wrongCount;
    private int m_correctCount;

    private bool m_useProbeForRegulation;

    /// <summary>
    /// Null means the default c_AveragingTime is used.
    /// </summary>
    private double? m_averagingTime;

    /// <summary>
    /// Weight of each new reading in the running average; 0 or 1 turns smoothing off.
    /// </summary>
    protected double m_averageAlpha;

    private double? m_noiseFloor;

    private double? m_probeLimit;

    private bool m_autoStop = true;

    /// <summary>
    /// Times the noise-floor wait, the settle wait, skipped cycles and the regulation interval;
    /// each stage restarts it.
    /// </summary>
    private readonly Stopwatch m_stopWatch = new Stopwatch();

    /// <summary>
    /// Latency windows still to be discarded after SkipCycle; IsLevelReached stays false while this
    /// is nonzero.
    /// </summary>
    private int m_skipCycles;


    //---------------------------------------------------------------------------------------

    public BaseLevelRegulator(ITestSignal testSignal)
    {
      m_testSignal = testSignal;
      // Changes to the signal type or to calibration capability re-apply the calibrating flag
      // through UpdateSignal.
      m_testSignal.PropertyChanged += OnTestSignalPropertyChanged;

      m_averageAlpha = 1.0 / (SamplesPerSecond * c_AveragingTime);
    }

    //---------------------------------------------------------------------------------------

    public double? AveragingTime
    {
      get
      {
        // Reports the time implied by the current alpha, not the stored value, so setting 0 reads
        // back as 0 and setting null reads back as 0.3.
        return m_averageAlpha != 0.0 ? 1.0 / (SamplesPerSecond * m_averageAlpha) : 0.0;
      }
      set
      {
        if (SetProperty(value, ref m_averagingTime))
        {
          var aTime = m_averagingTime ?? c_AveragingTime;
          // A zero time gives alpha 0, which ProcessNewRms treats as no smoothing.
          m_averageAlpha = aTime != 0.0 ? (1.0 / (SamplesPerSecond * aTime)) : 0.0;
        }
      }
    }

    //---------------------------------------------------------------------------------------

    protected virtual double RegulationCycle => Math.Max(500, Latency);

    //---------------------------------------------------------------------------------------

    protected virtual double Latency => m_testSignal.Latency;

    //---------------------------------------------------------------------------------------

    protected virtual double SamplesPerSecond => 16.0;

    //---------------------------------------------------------------------------------------

    private double GetSamplesPerMs(int timeMs)
    {
      // Example: 500 ms × 16 / 1000 = 8.0 samples.
      return (timeMs * SamplesPerSecond / 1000.0);
    }

    //---------------------------------------------------------------------------------------

    private int GetSampleCount(double timeSec)
    {
      // Truncates toward zero, so 0.5 s gives 8 samples.
      return (int)(timeSec * SamplesPerSecond);
    }

    //---------------------------------------------------------------------------------------

    protected virtual void SubscribeEvents()
    {
    }

    //---------------------------------------------------------------------------------------

    protected virtual void UnsubscribeEvents()
    {
    }

    //---------------------------------------------------------------------------------------

    private void Stop(RegulationState state, RegulationProcessState processState = RegulationProcessState.None)
    {
      // Error states drop the signal to its minimum level; a plain stop leaves the level as it is.
      if (state.Error())
        m_testSignal.Level = m_testSignal.MinLevel;

      m_stopWatch.Stop();
      m_stopWatch.Reset();

      // Clearing the noise floor also blocks Regulate until a new floor is measured.
      NoiseFloor = null;

      Mode = LevelRegulatorMode.None;

      State = state;
      ProcessState = processState;

      m_testSignal.IsCalibrating = false;
      // Pending skips are dropped so they do not hold IsLevelReached false in the next run.
      m_skipCycles = 0;
    }

    //---------------------------------------------------------------------------------------

    public double TargetLevel
    {
      get
      {
        return m_targetLevel;
      }
      set
      {
        if (value == m_targetLevel)
          return;

        // Example: moving the target from 70 to 73 in BackPlay raises the remembered level and the
        // signal by 3, so the level follows the target without regulating again.
        var offset = value - m_targetLevel;
        m_targetLevel = value;

        if (m_testSignal.CanCalibrate && !m_testSignal.IsCalibrating && Mode == LevelRegulatorMode.BackPlay)
        {
          m_reachedLevel += offset;
          m_testSignal.Level = m_reachedLevel;
        }

        OnPropertyChanged();
      }
    }

    //---------------------------------------------------------------------------------------

    public double Tolerance
    {
      get
      {
        return m_tolerance;
      }
      set
      {
        SetProperty(value, ref m_tolerance);
      }
    }

    //---------------------------------------------------------------------------------------

    public double SignalLevel
    {
      get
      {
        return m_testSignal.Level;
      }
      set
      {
        m_testSignal.Level = value;
      }
    }

    //---------------------------------------------------------------------------------------

    public virtual LevelRegulatorMode Mode
    {
      get
      {
        return m_mode;
      }
      set
      {
        if (value == m_mode)
          return;

        var oldMode = m_mode;

        m_mode = value;

        // Entering BackPlay ends calibration on capable signals, which also makes ProcessNewRms
        // skip regulation.
        if (m_mode == LevelRegulatorMode.BackPlay && m_testSignal.CanCalibrate)
          m_testSignal.IsCalibrating = false;

        if (m_mode.IsActive())
        {
          // Hooks are subscribed only when coming from an inactive mode, so switching between
          // active modes does not subscribe twice.
          if (!oldMode.IsActive())
            SubscribeEvents();

          UpdateSignal();

          // Restarting the stopwatch and clearing the average and counters makes every active mode
          // start a fresh noise-floor wait, timed from here.
          m_stopWatch.Reset();
          m_stopWatch.Start();

          m_correctCount = 0;
          m_wrongCount = 0;
          m_rmsLevel = double.NaN;

          // Only a change into ActiveRegulation resets State and ProcessState to None, so the next
          // reading restarts at AdujstingStart and WaitingForNewRms; other active modes keep the
          // current state.
          if (m_mode == LevelRegulatorMode.ActiveRegulation && oldMode != m_mode)
          {
            State = RegulationState.None;
            ProcessState = RegulationProcessState.None;
          }
        }
        else
        {
          // The current ProcessState is passed through, so leaving an active mode keeps it.
          Stop(RegulationState.Stopped, ProcessState);
        }

        OnPropertyChanged();
      }
    }

    //---------------------------------------------------------------------------------------

    private void UpdateSignal()
    {

      // Silent signals are left untouched.
      if (!m_testSignal.SignalType.IsSilent())
      {
        if (m_mode == LevelRegulatorMode.ActiveRegulation)
        {
          // Active regulation starts from the lowest level, never below zero, and steps up from
          // there.
          m_testSignal.Level = Math.Max(0, m_testSignal.MinLevel);
          if (m_testSignal.CanCalibrate)
            m_testSignal.IsCalibrating = true;
        }
        else if (m_testSignal.CanCalibrate)
        {
          m_testSignal.IsCalibrating = false;
        }
      }
    }

    //---------------------------------------------------------------------------------------

    public RegulationState State
    {
      get
      {
        return m_state;
      }
      set
      {
        if (value == m_state)
          return;

        m_state = value;

        // Measuring always ends calibration on the signal.
        if (m_state == RegulationState.Measuring)
          m_testSignal.IsCalibrating = false;

        OnPropertyChanged();
        // StatusText is derived from State, so its change is raised together with State's.
        OnPropertyChanged(nameof(StatusText));
      }
    }

    //---------------------------------------------------------------------------------------

    public RegulationProcessState ProcessState
    {
      get
      {
        return m_processState;
      }
      set
      {
        SetProperty(value, ref m_processState);
      }
    }

    //---------------------------------------------------------------------------------------

    public string StatusText
    {
      get
      {
        // State values not listed here give null.
        switch (State)
        {
          case RegulationState.None:
          case RegulationState.Stopped: return Resources.ReadyToTest;
          case RegulationState.AdujstingStart:
          case RegulationState.AdujstingRegulating: return Resources.AdjustingLevel;
          case RegulationState.Measuring: return Resources.Measuring;
          case RegulationState.LevelReached: return Resources.CannotReachLevel;
          case RegulationState.TooMuchNoise: return Resources.TooMuchNoise;

          default: return null;
        }
      }
    }

    //---------------------------------------------------------------------------------------

    public bool IsLevelReached
    {
      get
      {
        // Pending skipped cycles hide a reached level even while State is Measuring.
        return Mode.IsActive() && State == RegulationState.Measuring && m_skipCycles == 0;
      }
      private set
      {
        // Compared before the assignments, so the notification fires only when the derived value
        // actually flips.
        var stateChanged = value != IsLevelReached;

        if (value)
        {
          ProcessState = RegulationProcessState.NoiseFloorOk;
          State = RegulationState.Measuring;
        }
        else
        {
          ProcessState = RegulationProcessState.Measuring;
          State = RegulationState.AdujstingRegulating;
        }

        if (stateChanged)
          OnPropertyChanged();
      }
    }

    //---------------------------------------------------------------------------------------

    private bool IsRegulating
    {
      get
      {
        return Mode == LevelRegulatorMode.ActiveRegulation && State == RegulationState.AdujstingRegulating;
      }
    }

    //---------------------------------------------------------------------------------------

    public virtual bool UseProbeReference
    {
      get
      {
        return m_useProbeForRegulation;
      }
      set
      {
        if (value == m_useProbeForRegulation)
          return;

        // The unsubscribe hook runs with the old value and the subscribe hook with the new one.
        UnsubscribeEvents();
        m_useProbeForRegulation = value;
        SubscribeEvents();

        OnPropertyChanged();
      }
    }

    //---------------------------------------------------------------------------------------

    public double? NoiseFloor
    {
      get
      {
        return m_noiseFloor;
      }
      private set
      {
        SetProperty(value, ref m_noiseFloor);
      }
    }

    //---------------------------------------------------------------------------------------

    public double? ProbeLimit
    {
      get
      {
        return m_probeLimit;
      }
      set
      {
        SetProperty(value, ref m_probeLimit);
      }
    }

    //---------------------------------------------------------------------------------------

    public bool AutoStop
    {
      get
      {
        return m_autoStop;
      }
      set
      {
        SetProperty(value, ref m_autoStop);
      }
    }

    //---------------------------------------------------------------------------------------

    public void SkipCycle(int cycles = 1)
    {
      // The count replaces any pending skips rather than adding to them; in ProcessNewRms each
      // skip uses up one Latency window.
      m_skipCycles = cycles;
      m_stopWatch.Restart();
    }

    //---------------------------------------------------------------------------------------

    public void Reset()
    {
      // Clears the average and counters but keeps Mode, State and ProcessState, so the current
      // stage goes on with fresh statistics.
      m_rmsLevel = double.NaN;
      m_correctCount = 0;
      m_wrongCount = 0;

      m_stopWatch.Restart();
    }

    //---------------------------------------------------------------------------------------

    protected virtual void ProcessNewRms(double rmsRef, double rmsProbe)
    {
      if (!m_mode.IsActive())
        return;

      // A probe reading over the limit stops the run with ProbeOverload, whichever channel drives
      // regulation.
      if (m_probeLimit.HasValue)
      {
        if (rmsProbe > m_probeLimit)
        {
          Stop(RegulationState.ProbeOverload);
          return;
        }
      }

      // Only one channel drives regulation: the probe when UseProbeReference is set, otherwise the
      // reference.
      ProcessNewRms(m_useProbeForRegulation ? rmsProbe : rmsRef);
    }

    //---------------------------------------------------------------------------------------

    protected virtual void ProcessNewRms(double newRms)
    {
      if (!m_mode.IsActive())
        return;

      // The first reading of a fresh run moves it into the noise-floor wait.
      if (State == RegulationState.None || State == RegulationState.Stopped)
      {
        State = RegulationState.AdujstingStart;
        ProcessState = RegulationProcessState.WaitingForNewRms;
      }

      // Example with SkipCycle(2) and a 200 ms latency: readings in the first 200 ms are dropped,
      // and the next one lowers the count to 1 and restarts the window. The first reading after
      // the second window lowers it to 0 and is processed.
      if (m_skipCycles != 0)
      {
        if (m_stopWatch.ElapsedMilliseconds < Latency)
          return;

        if (--m_skipCycles != 0)
        {
          m_stopWatch.Restart();
          return;
        }
        m_stopWatch.Restart();
      }

      // With the default alpha of about 0.208, each reading moves the average about a fifth of the
      // way; alpha 0 or 1 uses the raw reading.
      if (m_averageAlpha != 0.0 && m_averageAlpha != 1.0)
      {
        m_rmsLevel = Calc.AverageLinear(newRms, m_rmsLevel, m_averageAlpha);
      }
      else
      {
        m_rmsLevel = newRms;
      }

      // Subscribers get the smoothed value for every processed reading, including during the
      // waits.
      NewRms?.Invoke(m_rmsLevel);

      // The noise floor is the average taken at least 2 × Latency after the run started, before
      // the signal starts playing.
      if (m_processState == RegulationProcessState.WaitingForNewRms)
      {
        if (m_stopWatch.ElapsedMilliseconds < Latency * 2.0)
          return;

        NoiseFloor = m_rmsLevel;

        if (Mode == LevelRegulatorMode.ActiveRegulation && !m_testSignal.SignalType.IsSilent())
          m_testSignal.Level = Math.Max(0, m_testSignal.MinLevel);

        // In ActivePlayAndGain, IsPlaying is left unchanged.
        if (Mode != LevelRegulatorMode.ActivePlayAndGain && m_testSignal.SignalType.CanPlay())
          m_testSignal.IsPlaying = true;

        ProcessState = RegulationProcessState.WaitingForStablePeriod;
        m_stopWatch.Restart();
        return;
      }

      // After one more Latency window the run moves on, and the same reading falls through into
      // the next stage.
      if (m_processState == RegulationProcessState.WaitingForStablePeriod)
      {
        if (m_stopWatch.ElapsedMilliseconds < Latency)
          return;

        if (Mode.IsPassive())
        {
          ProcessState = RegulationProcessState.WaitingForMeasurement;
        }
        else
        {
          ProcessState = RegulationProcessState.DeterminateTarget;
        }
      }

      // Passive modes never change the level; they only need more than eight readings after
      // settling and never check the target.
      if (Mode.IsPassive())
      {
        if (State != RegulationState.Measuring)
        {
          m_correctCount++;

          if (m_correctCount > GetSampleCount(c_StablePeriod))
          {
            State = RegulationState.Measuring;
            ProcessState = RegulationProcessState.None;
          }
        }

        return;
      }

      // Regulation pauses once the level is reached outside ActiveRegulation, and whenever a
      // calibration-capable signal is not calibrating, as after switching to BackPlay.
      if ((IsLevelReached && Mode != LevelRegulatorMode.ActiveRegulation)
        || (m_testSignal.CanCalibrate && !m_testSignal.IsCalibrating))
        return;

      var diff = m_rmsLevel - m_targetLevel;
      var diffAbs = Math.Abs(diff);
      if (diffAbs > m_tolerance)
      {
        m_correctCount = 0;

        // A negative difference means the measurement is below the target.
        var isNoiseFloor = diff < 0;
        // Leaving Measuring in ActiveRegulation sets State to AdujstingRegulating, which Regulate
        // requires, and restarts the wrong-count budget.
        if (m_mode == LevelRegulatorMode.ActiveRegulation && !IsRegulating)
        {
          IsLevelReached = false;
          m_wrongCount = 0;
        }

        // An automatic stop is considered only when the level can move no further in the needed
        // direction. Below target at maximum level ends as TooMuchNoise, and above target at
        // minimum level ends as LevelReached.
        if ((!isNoiseFloor && m_testSignal.Level == m_testSignal.MinLevel)
          || (isNoiseFloor && m_testSignal.Level == m_testSignal.MaxLevel))
        {
          if (m_wrongCount > GetSampleCount(c_ErrorPeriod) && AutoStop)
          {
            Stop(isNoiseFloor ? RegulationState.TooMuchNoise : RegulationState.LevelReached,
              isNoiseFloor ? RegulationProcessState.MeasuredTooLow : RegulationProcessState.MeasuredTooHigh);
            return;
          }
        }

        // Regulate picks its branch from this ProcessState, so it must be set before the call.
        ProcessState = isNoiseFloor ? RegulationProcessState.MeasuredTooLow : RegulationProcessState.MeasuredTooHigh;

        m_wrongCount++;

        if (m_mode == LevelRegulatorMode.ActiveRegulation && !m_testSignal.SignalType.IsSilent())
          Regulate();
      }
      else
      {
        m_correctCount++;

        // Nine consecutive in-tolerance readings are needed, because any miss resets the count.
        if (m_correctCount > GetSampleCount(c_StablePeriod))
        {
          IsLevelReached = true;

          if (m_testSignal.CanCalibrate)
          {
            m_testSignal.IsCalibrating = false;
            // The reached level is kept for TargetLevel offsets, and switching to BackPlay ends
            // further regulation of this signal.
            m_reachedLevel = m_testSignal.Level;

            Mode = LevelRegulatorMode.BackPlay;
          }
        }
        else
        {
          IsLevelReached = false;
        }

        if (m_wrongCount > 0)
          m_wrongCount--;
      }
    }

    //---------------------------------------------------------------------------------------

    private bool Regulate()
    {
      if (m_mode != LevelRegulatorMode.ActiveRegulation)
        return false;

      // Level steps are spaced at least RegulationCycle apart (never under 500 ms), measured from
      // the last step or stage restart.
      if (m_stopWatch.ElapsedMilliseconds < RegulationCycle)
        return false;

      // No step is taken before a noise floor has been measured.
      if (NoiseFloor == null)
        return false;

      var diff = m_targetLevel - m_rmsLevel;
      var diffAbs = Math.Abs(diff);

      // Damped step: a difference of 25 moves the level by 12.5, 15 by 9, 8 by 5.6 and 3 by 2.25.
      if (diffAbs > 20)
      {
        diff *= 0.5;
      }
      else if (diffAbs > 10)
      {
        diff *= 0.6;
      }
      else if (diffAbs > 5)
      {
        diff *= 0.7;
      }
      else
      {
        diff *= 0.75;
      }

      switch (m_processState)
      {
        case RegulationProcessState.MeasuredTooLow:
          if (IsRegulating)
          {
            // diff is positive here because the reading is below the target; the result is capped
            // at MaxLevel.
            m_testSignal.Level = Math.Min(m_testSignal.Level + diff, m_testSignal.MaxLevel);
            m_stopWatch.Restart();
            return true;
          }
          break;

        case RegulationProcessState.MeasuredTooHigh:
          if (IsRegulating)
          {
            // diff is negative here; the result is floored at MinLevel.
            m_testSignal.Level = Math.Max(m_testSignal.Level + diff, m_testSignal.MinLevel);
            m_stopWatch.Restart();
            return true;
          }
          break;
      }

      return false;
    }

    //---------------------------------------------------------------------------------------

    private void OnTestSignalPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      // These changes can alter whether the signal is silent or can calibrate, so the calibrating
      // flag is re-applied.
      switch (args.PropertyName)
      {
        case nameof(ITestSignal.SignalType):
        case nameof(ITestSignal.CanCalibrate):
          UpdateSignal();
          break;
      }
    }

    /// <summary>
    /// Raised with the smoothed RMS after each processed reading.
    /// </summary>
    public event Action<double> NewRms;
  }
}
