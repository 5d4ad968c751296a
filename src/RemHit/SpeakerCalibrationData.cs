/*
 * Stores one ear's calibration: equalizer calibration points, resulting gain points and an input
 * gain. Clone copies the object, then the two helpers rewrite the copy's arrays element by element
 * from the source.
 */
using System;
using Seldavex.MvvmTools.Helpers.Implementations;

using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;

namespace Cores.Core.RemHit
{
  public class SpeakerCalibrationData : PropertyChangeHelper, ISpeakerCalibrationData
  {
    private EqPoint[] m_calibrationPoints;
    public EqPoint[] CalibrationPoints
    {
      get
      {
        return m_calibrationPoints;
      }
      set
      {
        SetProperty(value, ref m_calibrationPoints);
      }
    }

    private GainPoint[] m_resultPoints;
    public GainPoint[] ResultPoints
    {
      get
      {
        return m_resultPoints;
      }
      set
      {
        SetProperty(value, ref m_resultPoints);
      }
    }

    private double m_inputGain;
    public double InputGain
    {
      get
      {
        return m_inputGain;
      }
      set
      {
        SetProperty(value, ref m_inputGain);
      }
    }

    public object Clone()
    {
      var clone = (SpeakerCalibrationData)ObjectCloner.CloneObject(this);

      // Both helpers write into arrays the clone already holds, so each target needs at least as
      // many slots as its source; a null source leaves the target untouched.
      CloneEqPoints(m_calibrationPoints, clone.m_calibrationPoints);
      CloneGainPoints(m_resultPoints, clone.m_resultPoints);

      return clone;
    }

    static void CloneEqPoints(EqPoint[] source, EqPoint[] target)
    {
      if (source != null)
      {
        for (int i = 0; i < source.Length; i++)
        {
          // Null entries stay null; the others are replaced by fresh EqPoint clones.
          target[i] = (EqPoint)source[i]?.Clone();
        }
      }
    }

    static void CloneGainPoints(GainPoint[] source, GainPoint[] target)
    {
      if (source != null)
      {
        for (int i = 0; i < source.Length; i++)
        {
          // Copies values into the clone's existing GainPoint objects rather than replacing them.
          source[i].CopyTo(target[i]);
        }
      }
    }
  }
}
