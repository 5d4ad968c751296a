using System.Collections.Generic;
using Common.Interfaces.Core.Common;

namespace Cores.Core.Common
{
	/// <summary>
	///     Notes carried in a calibration: who calibrated, and with which equipment
	/// </summary>
	public class CalibrationNotes : ICalibrationNotes
	{
		#region Properties

		public ICalibrationTechnician Technician { get; set; }
		public IList<ICalibrationEquipment> Equipment { get; set; } = new List<ICalibrationEquipment>();

		#endregion
	}
}
