/*
 * Subscribes to a measurement's NewDataAvailable event and, for each batch of probe points,
 * computes a reference and a probe RMS value and raises them through three events. When a
 * weighting is set, points first pass through it using a reused buffer. Which Calc call runs
 * depends on whether Frequency is set, then FirstFrequency. When AverageAlpha is neither 0 nor 1,
 * results are folded into running averages kept across batches until Reset clears them.
 */
using System;
using System.Linq;
using Common.Data.Helpers.Calc;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;

namespace Cores.Core.RemHit
{
  public class RmsMeasurement : IRmsMeasurement
  {
    private readonly IMeasurement m_measurement;

    private double m_averageRef;

    private double m_averageProbe;

    private DBWeighting? m_weighting;

    /// <summary>
    /// Kept between batches while the point count stays the same, and rebuilt from the points when
    /// the count changes.
    /// </summary>
    private ProbePoint[]? m_buffer;

    public RmsMeasurement(IMeasurement measurement, double averageCount = 0, WeightingType weightingType = WeightingType.None)
    {
      m_measurement = measurement;
      m_measurement.NewDataAvailable += OnNewMeasurementDataAvailable;
      // Skipping zero leaves AverageAlpha at its default of 1, which means no averaging.
      if (averageCount != 0)
      {
        AverageCount = averageCount;
      }
      WeightingType = weightingType;
    }

    public double AverageAlpha { get; set; } = 1;

    public double AverageCount
    {
      // A count n maps to alpha 1/(n+1) and back: count 3 gives alpha 0.25, and 1/0.25 - 1 returns
      // 3; alpha 0 reports a count of 0.
      get => AverageAlpha != 0 ? 1 / AverageAlpha - 1 : 0;
      set
      {
        var alpha = value == 0 ? 0 : (1 / (value + 1));
        if (alpha == AverageAlpha)
        {
          return;
        }

        AverageAlpha = alpha;
      }
    }

    public double? Frequency { get; set; }

    public double? FrequencyBandwidth { get; set; } = 1 / 3.0;

    public double? FirstFrequency { get; set; }

    public double? LastFrequency { get; set; }

    public WeightingType WeightingType
    {
      get => m_weighting?.Type ?? WeightingType.None;
      set
      {
        // Switching between two non-None types keeps the existing weighting object and only
        // changes its Type.
        if (value == WeightingType)
        {
          return;
        }

        if (value == WeightingType.None)
        {
          m_weighting = null;
          return;
        }

        if (m_weighting is null)
        {
          m_weighting = new DBWeighting(value);
          return;
        }

        m_weighting.Type = value;
      }
    }

    public void Reset()
    {
      // The next averaged value then starts from zero, and the next weighted batch rebuilds the
      // buffer.
      m_averageRef = m_averageProbe = 0;
      m_buffer = null;
    }

    private void OnNewMeasurementDataAvailable(Earside earside, ProbePoint[] points)
    {
      if (m_weighting is not null)
      {
        if (m_buffer is null || m_buffer.Length != points.Length)
        {
          m_buffer = points.ToArray();
        }
        else
        {
          Array.Copy(points, m_buffer, points.Length);
        }

        m_weighting.Process(m_buffer);
        points = m_buffer;
      }

      double refRms, probeRms;
      if (Frequency.HasValue)
      {
        // Frequency wins over FirstFrequency; a null bandwidth falls back to one third.
        Calc.RmsBandwidth(points, out refRms, out probeRms, Frequency.Value, FrequencyBandwidth ?? 1 / 3.0);
      }
      else if (FirstFrequency.HasValue)
      {
        // A null LastFrequency is passed as 0.
        Calc.RmsRange(points, out refRms, out probeRms, FirstFrequency.Value, LastFrequency ?? 0);
      }
      else
      {
        Calc.Rms(points, out refRms, out probeRms);
      }

      // Alpha 0 or 1 means no smoothing, so raw values are raised and the running averages are
      // left unchanged.
      if (AverageAlpha is not 0 and not 1)
      {
        m_averageRef = Calc.AverageLinear(refRms, m_averageRef, AverageAlpha);
        m_averageProbe = Calc.AverageLinear(probeRms, m_averageProbe, AverageAlpha);
        NewRefRmsValueAvailable?.Invoke(earside, m_averageRef);
        NewTubeRmsValueAvailable?.Invoke(earside, m_averageProbe);
        NewRmsValuesAvailable?.Invoke(earside, m_averageRef, m_averageProbe);
      }
      else
      {
        NewRefRmsValueAvailable?.Invoke(earside, refRms);
        NewTubeRmsValueAvailable?.Invoke(earside, probeRms);
        NewRmsValuesAvailable?.Invoke(earside, refRms, probeRms);
      }
    }

    public event Action<Earside, double>? NewRefRmsValueAvailable;

    public event Action<Earside, double>? NewTubeRmsValueAvailable;

    public event Action<Earside, double, double>? NewRmsValuesAvailable;
  }
}
