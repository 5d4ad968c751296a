/*
 * Holds the name of the technician who made a calibration.
 */
using Common.Interfaces.Core.Common;

namespace Cores.Core.Common
{
	public class CalibrationTechnician : ICalibrationTechnician
	{
		#region Properties

		public string Name { get; set; }

		#endregion
	}
}
