/*
 * Holds equipment name, serial and optional calibration date, and joins them into one display
 * string.
 */
using System;
using Common.Interfaces.Core.Common;

namespace Cores.Core.Common
{
	public class CalibrationEquipment : ICalibrationEquipment
	{
		#region Properties

		public string Name{get;set;}
		public string Serial{get;set;}
		public DateTime? CalibrationDate{ get; set; }

		#endregion

		#region Overrides

		public override string ToString()
		{
			// Without a name the result is empty, even when serial or date are set; Name "Meter",
			// Serial "42" gives "Meter, #42".
			if (string.IsNullOrEmpty(Name))
				return string.Empty;
			
			var result = Name;
			if (!string.IsNullOrEmpty(Serial))
				result+=", #"+ Serial;

			// Validate if there is calibration date
			if (CalibrationDate.HasValue)
				result+=", "+CalibrationDate.Value.ToShortDateString();

			return result;
		}

		#endregion
	}
}
