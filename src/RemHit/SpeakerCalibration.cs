/*
 * Holds one named speaker calibration: an identifier, an output type and left and right
 * calibration data, each property stored through SetProperty. Clone copies the object, then gives
 * the copy its own clones of both sides.
 */
using System;

using Seldavex.MvvmTools.Helpers.Implementations;

using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;

namespace Cores.Core.RemHit
{
  public class SpeakerCalibration : PropertyChangeHelper, ISpeakerCalibration
  {
    private Guid m_guid = Guid.NewGuid();
    public Guid Guid
    {
      get { return m_guid; }
      set { SetProperty(value, ref m_guid); }
    }

    private string m_name;
    public string Name
    {
      get { return m_name; }
      set { SetProperty(value, ref m_name); }
    }

    public override string ToString()
    {
      return m_name;
    }

    private OutputType m_outputType;

    public OutputType OutputType
    {
      get { return m_outputType; }
      set { SetProperty(value, ref m_outputType); }
    }

    /// <summary>
    /// Index 0 backs LeftCalibration and index 1 backs RightCalibration; the array itself is
    /// readonly, so only its two slots change.
    /// </summary>
    private readonly ISpeakerCalibrationData[] m_data = new ISpeakerCalibrationData[2];

    public ISpeakerCalibrationData LeftCalibration
    {
      get { return m_data[0]; }
      set { SetProperty(value, ref m_data[0]); }
    }

    public ISpeakerCalibrationData RightCalibration
    {
      get { return m_data[1]; }
      set { SetProperty(value, ref m_data[1]); }
    }

    public object Clone()
    {
      var clone = (SpeakerCalibration)ObjectCloner.CloneObject(this);

      // A null side stays null; a non-null side must implement ICloneable and clone to a
      // SpeakerCalibrationData, or the casts throw.
      clone.LeftCalibration = (SpeakerCalibrationData)((ICloneable)LeftCalibration)?.Clone();
      clone.RightCalibration = (SpeakerCalibrationData)((ICloneable)RightCalibration)?.Clone();

      return clone;
    }
  }
}
