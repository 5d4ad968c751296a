/*
 * Holds a probe response calibration for one ear side, with the time it was taken and its probe
 * points, and can turn the points into gain points or deep-copy itself.
 */
using System;
using System.Linq;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.RemHit;
using Common.Interfaces.Enums;

namespace Cores.Core.RemHit
{
  public class ProbeResponseCalibration : IProbeResponseCalibration
  {
    public ProbeResponseCalibration()
    {
    }

    public ProbeResponseCalibration(Earside earside, ProbePoint[] points)
    {
      // Defaults to the current local time.
      Time = DateTime.Now;
      Earside = earside;
      Points = points;
    }

    public ProbeResponseCalibration(DateTime time, Earside earside, ProbePoint[] points)
    {
      Time = time;
      Earside = earside;
      Points = points;
    }

    public DateTime Time { get; set; }
    public Earside Earside { get; set; }
    public ProbePoint[] Points { get; set; }

    public GainPoint[] GetGain()
    {
      // A null Points array gives a null result, not an empty array.
      return Points?.Select(p => new GainPoint(p)).ToArray();
    }

    public virtual object Clone()
    {
      // Each point is copied through its copy constructor, so the clone shares no array or points
      // with this instance.
      IProbeResponseCalibration clone = new ProbeResponseCalibration(Time, Earside, null);
      if (Points != null)
      {
        clone.Points = new ProbePoint[Points.Length];
        for (int i = 0; i < Points.Length; i++)
        {
          clone.Points[i] = new ProbePoint(Points[i]);
        }
      }

      return clone;
    }
  }
}
