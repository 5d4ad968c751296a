/*
 * Holds one transducer's calibration correction curve (frequency to dB) with metadata, loaded from
 * a JSON file or, failing that, from an INI file. Loading may attach environment corrections from
 * the file named in Environment and adds the curve of the file named in Microphone onto the main
 * curve; both paths are relative to the folder of the loaded file. GetCorrection reads the curve
 * with Transducer.FindLevel and adds the environment correction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;
using Newtonsoft.Json;
using Common.SuiteTools;
using System.Globalization;
using Cores.Core.Properties;
using Common.Data.Helpers.Calc;
using Common.Interfaces.Core.Aud;

namespace Cores.Core.Aud {
	internal class TransducerCalibrationCorrections {
		private IDictionary<int, double> m_corrections;
		private TransducerCalibrationCorrections m_extraCorrections;
		private CalibrationEnvironmentCorrections m_envCorrections;

		[JsonProperty]
		public string Name { get; private set; }

		[JsonProperty]
		public string Serial { get; private set; }

		[JsonProperty]
		public DateTime CalibrationTime { get; private set; }

		[JsonProperty]
		public string Microphone { get; private set; }

		[JsonProperty]
		public string Environment { get; private set; }

		[JsonIgnore]
		public bool IsEmpty => (m_corrections == null) || (m_corrections.Count == 0);

		[JsonProperty]
		public IDictionary<int, double> Corrections {
			get { return m_corrections; }
			private set { m_corrections = value; }
		}

		public double GetCorrection(int frequency, IEnvironmentalConditions environment = null) {
			if (m_corrections == null)
				return 0;
			// A frequency the curve cannot serve gives 0, but the environment correction is still
			// added.
			var d = Transducer.FindLevel(frequency, m_corrections).GetValueOrDefault();
			if (m_envCorrections != null)
				d += m_envCorrections.GetCorrection(frequency, environment);
			return d;
		}

		public bool Load(string path) {
			return Load(path, this);
		}

		/// <summary>
		/// Returns false only for a missing file; once the file exists it returns true whatever the
		/// parse yielded.
		/// </summary>
		private static bool Load(string path, TransducerCalibrationCorrections corrections) {
			if (!System.IO.File.Exists(path))
				return false;
			// The flag is static and is reset in finally, so a throwing load does not leave it
			// set.
			JsonTools.AllowInvalid = true;
			bool res;
			try {
				res = JsonTools.Load(corrections, path);
			} finally {
				JsonTools.AllowInvalid = false;
			}
			if (!res)
				LoadIni(path, corrections);
			if (!string.IsNullOrEmpty(corrections.Environment)) {
				var d = new CalibrationEnvironmentCorrections();
				if (d.Load(Path.Combine(Path.GetDirectoryName(path), corrections.Environment)))
					corrections.m_envCorrections = d;
			}
			if (!string.IsNullOrEmpty(corrections.Microphone)) {
				var f = Path.Combine(Path.GetDirectoryName(path), corrections.Microphone);
				if (File.Exists(f)) {
					corrections.m_extraCorrections = new TransducerCalibrationCorrections();
					Load(f, corrections.m_extraCorrections);
				}
			}
			// Adds the microphone value at each main-curve frequency, e.g. 2.0 plus -0.5 gives
			// 1.5; frequencies without a microphone value stay unchanged. ToArray takes a snapshot
			// because writing to a dictionary while enumerating it throws.
			if ((corrections.m_extraCorrections?.m_corrections != null) && (corrections.m_corrections != null)) {
				foreach (var c in corrections.m_corrections.ToArray()) {
					var d = Transducer.FindLevel(c.Key, corrections.m_extraCorrections.m_corrections);
					if (d != null)
						corrections.m_corrections[c.Key] += d.Value;
				}
			}
			return true;
		}

		private static bool LoadIni(string path, TransducerCalibrationCorrections corrections) {
			// The Corrections section holds metadata and names the section with the current
			// values; Serial falls back to that section name.
			var s = new IniSection(path, "Corrections");
			var version = s.ReadInt("Version");
			corrections.Name = s.ReadString("Name");
			corrections.Microphone = s.ReadString("Microphone");
			corrections.Environment = s.ReadString("Environment");
			corrections.Serial = s.ReadString("Serial");
			string current = s.ReadString("Current");
			if (string.IsNullOrEmpty(corrections.Serial))
				corrections.Serial = current;
			s = new IniSection(path, current);
			var lines = s.ReadSection();
			if (lines == null)
				return false;
			foreach (var line in lines) {
				var parts = line.Split('=');
				// Each line must hold exactly one '='; a key that is not a number, or a repeated
				// frequency, also throws.
				if (parts.Length != 2)
					throw new Exception("Syntax error in " + path + ":\n" + line);
				if (string.Equals(parts[0], "CalibrationTime", StringComparison.OrdinalIgnoreCase))
					corrections.CalibrationTime = DateTime.Parse(parts[1], CultureInfo.InvariantCulture);
				else {
					int frequency = Convert.ToInt32(parts[0]);
					if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var correction)) {
						// Before version 2, values without a decimal point are tenths: "15"
						// becomes 1.5 while "1.5" stays 1.5. Values that do not parse are skipped.
						if ((version < 2) && !parts[1].Contains("."))
							correction /= 10;
						if (corrections.m_corrections == null)
							corrections.m_corrections = new SortedDictionary<int, double>();
						corrections.m_corrections.Add(frequency, correction);
					}
				}
			}
			return true;
		}
	}
}
