/*
 * Lets callers read or replace a calibration side by ear rather than by property name.
 */
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;

namespace Cores.Core.RemHit
{
  public static class SpeakerCalibrationExtensions
  {
    public static ISpeakerCalibrationData Get(this ISpeakerCalibration calibration, Earside earside)
    {
      // Any value other than Earside.Right maps to the left side.
      return earside == Earside.Right ? calibration.RightCalibration : calibration.LeftCalibration;
    }

    public static void Set(this ISpeakerCalibration calibration, Earside earside, ISpeakerCalibrationData data)
    {
      if (earside == Earside.Right)
        calibration.RightCalibration = data;
      else
        calibration.LeftCalibration = data;
    }
  }
}
