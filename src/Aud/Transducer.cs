/*
 * Models one audiometric output transducer: names, supported couplers, reference threshold tables
 * (RETSPL) per coupler in a standard and an IEC set, correction tables and calibration state, and
 * turns them into levels per frequency. The active coupler comes from the calibration, so changing
 * the coupler or the calibration picks the active tables again through FindRETSPLs, and setting
 * RETSPL also rebuilds the list of test frequencies. Table lookups go through FindLevel (exact,
 * interpolated or nearest within an octave) or FindPropagatedLevel (nearest lower step).
 * SetParentTransducer fills unset properties from a parent. Calibration correction files load
 * lazily on the first GetCalibrationCorrection call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Seldavex.MvvmTools.Helpers.Implementations;
using Common.Interfaces.Enums;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Core.Aud;
using Cores.Core.Properties;
using Common.SuiteTools;
using Newtonsoft.Json;
using Common.Data.Helpers.Calc;
using Cores.Core.Common;

namespace Cores.Core.Aud {
	public class Transducer : PropertyChangeHelper, ITransducer {
		private string m_name;
		private string m_longName;
		private string m_noahName;
		private AudStandard m_standard = AudStandard.DIN;
		private IList<ICoupler> m_couplers;
		private IDictionary<int, double> m_retspl;
		/// <summary>
		/// Keyed by coupler id, each table maps frequency in Hz to level; key 0 holds the broadband
		/// value.
		/// </summary>
		private IDictionary<string, IDictionary<int, double>> m_retspls;
		private IDictionary<string, IDictionary<int, double>> m_retspls_iec;
		private IList<int> m_frequencies;
		private ITransducerCalibration m_calibration;
		/// <summary>
		/// Cached correction curve; null means not loaded yet, so the next GetCalibrationCorrection
		/// call loads the files again.
		/// </summary>
		private TransducerCalibrationCorrections m_calibrationCorrections;
		private Transducer m_parentTransducer;
		private bool m_isCalibrating;

		public string Id { get; set; }
		public TransducerType Type { get; set; }
		public TransducerSubType SubType { get; set; }
		public TransducerFlags Flags { get; set; }

		/// <summary>Name des Models z.b. TDH-39</summary>
		public string Name {
			// Name falls back to Id, but LongName and NoahName fall back to the raw field m_name,
			// so they stay null when only Id is set.
			get { return m_name ?? Id; }
			set { m_name = value; }
		}

		public string LongName {
			get { return m_longName ?? m_name; }
			set { m_longName = value; }
		}

		public string NoahName {
			get { return m_noahName ?? m_name; }
			set { m_noahName = value; }
		}

		[JsonIgnore]
		public string LocalName {
			get {
				// The resource key is Name with hyphens turned into underscores, e.g. "TDH-39"
				// becomes "TDH_39"; without a resource the plain Name is used.
				if (!string.IsNullOrEmpty(Name))
					return TransducerResources.ResourceManager.GetString(Name.Replace('-', '_')) ?? Name;
				return Id;
			}
		}

		[JsonIgnore]
		public string ShortLocalName {
			get {
				if (!string.IsNullOrEmpty(LocalName))
					return TransducerResources.ResourceManager.GetString("short_" + Name.Replace('-', '_')) ?? LocalName;
				return Name;
			}
		}

		public string ParentId { get; set; }

		[JsonIgnore]
		public AudStandard Standard {
			get { return m_standard; }
			set { SetProperty(value, ref m_standard); }
		}
		/// <summary>Liste der unterstützen Koppler</summary>
		[JsonProperty]
		public IList<ICoupler> Couplers {
			get { return m_couplers; }
			private set { m_couplers = value; }
		}
		/// <summary>Zurzeit aktiver Koppler</summary>
		[JsonIgnore]
		public ICoupler Coupler {
			// Reads m_calibration directly so the getter never creates a calibration; the id match
			// ignores case, and an id missing from Couplers gives null.
			get { return m_calibration?.CouplerId != null ? m_couplers?.FirstOrDefault(c => c.Id.Equals(m_calibration?.CouplerId, StringComparison.InvariantCultureIgnoreCase)) : null; }
			set {
				// The setter goes through Calibration, which creates a calibration if none exists
				// yet.
				if (Calibration.CouplerId == value?.Id)
					return;
				Calibration.CouplerId = value?.Id;
				// Coupler now resolves to the new id only if it is in Couplers; otherwise
				// FindRETSPLs gets no coupler id and falls back to the first table.
				RETSPL = FindRETSPLs(m_retspls);
				RETSPL_IEC = FindRETSPLs(m_retspls_iec);
				// Dropping the cache makes the next correction lookup read the file list for the
				// new coupler.
				m_calibrationCorrections = null;
			}
		}

		public IDictionary<string, IDictionary<int, double>> RETSPLs {
			get { return m_retspls; }
			set {
				if (m_retspls == value)
					return;
				m_retspls = value;
				if (m_retspls != null) {
					foreach (var coupler in m_retspls.Values) {
						// Adds a broadband entry at key 0 equal to the 1 kHz level plus 12.5 dB,
						// e.g. 7.5 at 1000 Hz gives 20.0 at 0, and changes the given dictionaries
						// in place; the IEC setter adds no such entry.
						if (!coupler.Keys.Any(f => f == 0) && coupler.TryGetValue(1000, out var level))
							coupler.Add(0, level + 12.5);
					}
				}
				RETSPL = FindRETSPLs(m_retspls);
			}
		}

		public IDictionary<string, IDictionary<int, double>> RETSPLsIEC {
			get { return m_retspls_iec; }
			set {
				if (m_retspls_iec == value)
					return;
				m_retspls_iec = value;
				RETSPL_IEC = FindRETSPLs(m_retspls_iec);
			}
		}

		/// <summary>RETSPL für aktiven Koppler</summary>
		[JsonIgnore]
		public IDictionary<int, double> RETSPL {
			get { return m_retspl; }
			private set {
				if (m_retspl == value)
					return;
				m_retspl = value;
				// Key 0 is left out so Frequencies lists only test tone frequencies; assigning
				// null keeps the previous list.
				if (m_retspl != null)
					m_frequencies = m_retspl.Keys.Where(f => f != 0).ToList();
				OnPropertyChanged(nameof(RETSPL));
			}
		}

		/// <summary>RETSPL für aktiven Koppler nach IEC</summary>
		[JsonIgnore]
		public IDictionary<int, double> RETSPL_IEC { get; set; }

		/// <summary>
		/// With fewer than two tables or no coupler id the first table is returned, e.g. a single
		/// table "A" serves any coupler; with tables "A" and "B" and coupler "C" the result is
		/// null.
		/// </summary>
		private IDictionary<int, double> FindRETSPLs(IDictionary<string, IDictionary<int, double>> retspls, string couplerId = null) {
			if (retspls == null)
				return null;
			if (couplerId == null)
				couplerId = Coupler?.Id;
			if ((retspls.Values.Count < 2) || string.IsNullOrEmpty(couplerId))				// Wenn nur ein Wert verfügbar, dann ausgeben
				return retspls.Values.FirstOrDefault();
			if (retspls.TryGetValue(couplerId, out var v))
				return v;
			return null;
		}
		/// <summary>Schmalbandrauschkorrektur pro transducer</summary>
		public IDictionary<int, double> NarrowbandMaskingCorrections { get; set; }

		/// <summary>verfübare Entzerrungen pro Transducer</summary>
		public Dictionary<SpeechEqType, Equalization> SpeechEqualization { get; set; }


		/// <summary>Kalibrierung des Hörers</summary>
		[JsonIgnore]
		public ITransducerCalibration Calibration {
			// Created on first read, so this getter never returns null; the setter picks the
			// active tables again only when SetProperty reports a change.
			get { return m_calibration ?? (m_calibration = new TransducerCalibration(this)); }
			set {
				if (SetProperty(value, ref m_calibration)) {
					RETSPL = FindRETSPLs(m_retspls);
					RETSPL_IEC = FindRETSPLs(m_retspls_iec);
				}
			}
		}

		/// <summary>Gue"ltige Pru"ftonfrequenzen</summary>
		[JsonIgnore]
		public IEnumerable<int> Frequencies => m_frequencies;

		/// <summary>Sollwerte der Frequenzgangkorrektur pro Frequenz</summary>
		public IDictionary<int, double> TestCorrections { get; set; }

		/// <summary>Referenzpegel pro Frequenz in dB SPL oder HL</summary>
		public IDictionary<int, double> CalibrationLevels { get; set; }

		/// <summary>Maximal zulässiger Pegel pro Frequenz in dB SPL oder HL</summary>
		public IDictionary<int, double> MaxLevels { get; set; }

		public IDictionary<SignalType, IDictionary<int, double>> StandardCalibration { get; set; }
		public string StandardCalibrationId { get; set; } = "AvantARC";

		/// <summary>In welchen Dateien ist der Freuenzgang zu finden pro Koppler</summary>
		public IDictionary<string, IList<string>> CalibrationCorrectionFiles { get; set; }

		/// <summary>Für Hörer, die normalerweise parent Hörer verwenden. Gibt eine Liste an gültigen adaptierten Hörern</summary>
		public IList<string> Adaptations { get; set; }

		/// <summary>
		/// Copies every property still at its default (null, or the zero enum value) from the
		/// parent by reference. StandardCalibrationId starts non-null, so it is inherited only when
		/// set to null. Name and its variants are never inherited.
		/// </summary>
		public void SetParentTransducer(Transducer parentTransducer) {
			if (parentTransducer == m_parentTransducer)
				return;
			m_parentTransducer = parentTransducer;
			ParentId = m_parentTransducer.Id;
			if (IsDefault(Type))
				Type = m_parentTransducer.Type;
			if (IsDefault(SubType))
				SubType = m_parentTransducer.SubType;
			if (IsDefault(Flags))
				Flags = m_parentTransducer.Flags;
			if (IsDefault(Couplers))
				Couplers = m_parentTransducer.Couplers;
			if (IsDefault(RETSPLs))
				RETSPLs = m_parentTransducer.RETSPLs;
			if (IsDefault(RETSPLsIEC))
				RETSPLsIEC = m_parentTransducer.RETSPLsIEC;
			if (IsDefault(NarrowbandMaskingCorrections))
				NarrowbandMaskingCorrections = m_parentTransducer.NarrowbandMaskingCorrections;
			if (IsDefault(SpeechEqualization))
				SpeechEqualization = m_parentTransducer.SpeechEqualization;
			if (IsDefault(StandardCalibration))
				StandardCalibration = m_parentTransducer.StandardCalibration;
			if (IsDefault(StandardCalibrationId))
				StandardCalibrationId = m_parentTransducer.StandardCalibrationId;
			if (IsDefault(CalibrationLevels))
				CalibrationLevels = m_parentTransducer.CalibrationLevels;
			if (IsDefault(MaxLevels))
				MaxLevels = m_parentTransducer.MaxLevels;
			if (IsDefault(CalibrationCorrectionFiles))
				CalibrationCorrectionFiles = m_parentTransducer.CalibrationCorrectionFiles;
			if (IsDefault(Adaptations))
				Adaptations = m_parentTransducer.Adaptations;
		}

		public IEqualization GetSpeechEqualization(SpeechEqType eqType) {
			// Disabled always gives null, even if the table has an entry for it.
			if (SpeechEqualization != null && eqType != SpeechEqType.Disabled && SpeechEqualization.TryGetValue(eqType, out Equalization e))
				return e;
			return null;
		}

		public double GetRETSPL(AudStandard standard, string couplerId, SignalType signal, int frequency, bool interpolate = true) {
			// Broadband signals read the key 0 entry added by the RETSPLs setter.
			if (signal.IsBroadband()) {
				signal = SignalType.Narrowband;
				frequency = 0;
			}
			double? retspl = null;
			// The IEC table is tried only when IEC is requested and loaded; a miss there, such as
			// frequency 0 with no key 0 in the IEC table, falls back to the standard table.
			if (standard == AudStandard.IEC && RETSPL_IEC != null)
				retspl = FindLevel(frequency, FindRETSPLs(m_retspls_iec, couplerId), interpolate);
			if (retspl == null)
				retspl = FindLevel(frequency, FindRETSPLs(m_retspls, couplerId), interpolate);
			// Also thrown for frequencies too far outside the table for FindLevel.
			if (retspl == null)
				throw new Exception("RETSPLs are not loaded for transducer " + Id);
			return retspl.Value;
		}

		public double GetRETSPL(SignalType signal, int frequency, bool interpolate = true) {
			return GetRETSPL(m_standard, Coupler?.Id, signal, frequency, interpolate);
		}

		public double GetSignalCorrection(SignalType signal, int frequency) {
			double correction = 0;
			// Only NarrowbandNoise is corrected; a missing table or frequency adds 0.
			if (signal == SignalType.NarrowbandNoise)
				correction += FindLevel(frequency, NarrowbandMaskingCorrections).GetValueOrDefault();
			return correction;
		}

		public double GetTestCorrection(SignalType signal, int frequency) {
			return GetCorrection(frequency, TestCorrections);
		}

		/// <summary>
		/// Needs keys in ascending order: it takes the last key below and the first key above the
		/// frequency, skipping key 0. With {500:10, 1000:6}: 750 interpolates, 250 returns 10
		/// (ratio 2), 200 gives null (ratio 2.5), 2000 returns 6, 2500 gives null.
		/// </summary>
		internal static double? FindLevel(int frequency, IDictionary<int, double> corrections, bool interpolate = true) {
			if (corrections == null)
				return null;
			if (corrections.TryGetValue(frequency, out var c))				// Exakte Frequenz gefunden
				return c;
			// Interpolieren für Frequenzen zwischen den gegebenen wenn sinnvoll
			if (frequency == 0)												// Dieser Sonderfall davor schon behandelt, daher NULL bei Frequenz 0
				return null;
			KeyValuePair<int, double>? lower = null;
			foreach (var ck in corrections) {
				if (ck.Key != 0) {
					if (ck.Key > frequency) {
						if (lower == null) {
							if (((double)ck.Key / frequency) > 2)
								return null;			// Unterer Metrics-Wert zu weit entfernt, daher eher keine Interpolation möglich
							return ck.Value;
						}
						// Neighbours more than an octave apart are not bridged, e.g. 1000 and 4000
						// leave 2000 at null.
						if (((double)ck.Key / lower.Value.Key) > 2)
							return null;				// In diesem Bereich ist Interpolation sicher nicht sinnvoll
						if (interpolate)
							return Calc.Interpolate(frequency, lower.Value.Key, lower.Value.Value, ck.Key, ck.Value);
						return null;
					} else
						lower = ck;
				}
			}
			if ((lower == null) || (((double)frequency / lower.Value.Key) > 2))
				return null;
			return lower.Value.Value;
		}

		/// <summary>
		/// Any miss becomes 0.
		/// </summary>
		private double GetCorrection(int frequency, IDictionary<int, double> corrections, bool interpolate = true) {
			return FindLevel(frequency, corrections, interpolate).GetValueOrDefault();
		}

		/// <summary>Gebe Korrektur an um die eine höhere Frequenz erhöht werden muss, um die gleiche Intensität zu bekommen</summary>
		private double? FindPropagatedLevel(int frequency, IDictionary<int, double> corrections) {
			if (corrections == null)
				return null;
			if (corrections.TryGetValue(frequency, out var c))              // Exakte Frequenz gefunden
				return c;
			KeyValuePair<int, double>? lower = null;
			foreach (var ck in corrections) {
				if (ck.Key > frequency) {
					if (lower == null)
						return ck.Value;
					return lower.Value.Value;
				} else
					lower = ck;
			}
			if (lower == null)
				return null;
			return lower.Value.Value;
		}

		/// <summary>Verfügbarkeit von Hörerkalibrierung</summary>
		[JsonIgnore]
		public bool IsCalibrated {
			get {
				if (m_calibration != null) {
					// Mono transducers are checked for both ears at once, stereo ones for left and
					// right; no calibration object means false.
					if (Flags.IsMono())
						return m_calibration.IsCalibrated(Earside.Both, SignalType.SinusLike);
					return m_calibration.IsCalibrated(Earside.Left, SignalType.SinusLike) && m_calibration.IsCalibrated(Earside.Right, SignalType.SinusLike);
				}
				return false;
			}
		}

		public double? GetStandardCalibraton(SignalType signal, int frequency) {
			if ((StandardCalibration != null) && StandardCalibration.ContainsKey(signal)) {
				// A table for the signal that is empty yields 0 rather than null.
				var a = FindPropagatedLevel(frequency, StandardCalibration[signal]);
				return a.GetValueOrDefault();
			}
			return null;
		}

		[JsonIgnore, CloneIgnore]
		public bool IsCalibrating {
			get { return m_isCalibrating; }
			set {
				if (m_isCalibrating != value) {
					m_isCalibrating = value;
					// Converts a standard calibration made on other hardware once; after a
					// successful conversion the id matches the current hardware, so the condition
					// fails on later switches.
					if (m_isCalibrating
					&& (StandardCalibration != null)
					&& (StandardCalibrationId != TransducerCalibration.TransducerManager.Hardware.Id)
					&& AudHardwareCorrections.CorrectForDifferentHardware(StandardCalibrationId, Type, StandardCalibration))					// Umrechnung falscher HW-Kal
						StandardCalibrationId = TransducerCalibration.TransducerManager.Hardware.Id;
				}
			}
		}

		private bool LoadCalibrationCorrections() {
			// Clearing the drive list makes this attempt enumerate removable drives again; the
			// fresh object stays even when nothing loads.
			removableDrives = null;
			m_calibrationCorrections = new TransducerCalibrationCorrections();
			if (CalibrationCorrectionFiles == null)
				return false;
			if ((Coupler != null) && CalibrationCorrectionFiles.ContainsKey(Coupler.Id) && FindCalibrationFiles(CalibrationCorrectionFiles[Coupler.Id]))
				return true;
			// The list under the empty-string key serves as the fallback for any coupler.
			if (CalibrationCorrectionFiles.ContainsKey(string.Empty) && FindCalibrationFiles(CalibrationCorrectionFiles[string.Empty]))
				return true;
			return false;
		}

		public double GetCalibrationCorrection(SignalType signal, int frequency, IEnvironmentalConditions environment) {
			if (m_calibrationCorrections == null) {
				if (!LoadCalibrationCorrections()) {
					// The parent's corrections are used only if the parent has already loaded
					// them.
					if (m_parentTransducer?.m_calibrationCorrections != null) {							// Kalibkorrekturkurve vom Parent ist noch Fallback
						m_calibrationCorrections = m_parentTransducer.m_calibrationCorrections;
					}
				}
				if ((m_calibrationCorrections == null) || m_calibrationCorrections.IsEmpty) {
					// Clearing the cache before throwing lets the next call try to load again.
					m_calibrationCorrections = null;
					throw new Exception("Cannot load calibration correction file for transducer " + Id);
				}
			}
			if (signal.IsBroadband())													// Bei Breitbandsignalen ist der Korrekturwert für alle Frequenzen gleich
				frequency = 0;
			return m_calibrationCorrections.GetCorrection(frequency, environment);
		}

		public double GetCalibrationLevel(int frequency, AudioMode audioMode = AudioMode.SignalDependentGain) {
			// Defaults to 70 without a table; in SPL mode the sine RETSPL is added, e.g. 70 plus
			// 7.5 gives 77.5, and that lookup may throw.
			var l = FindPropagatedLevel(frequency, CalibrationLevels) ?? 70;
			if (audioMode.IsSPL())
				l += GetRETSPL(SignalType.SinusLike, frequency);
			return l;
		}

		public double GetMaxLevel(SignalType signal, int frequency, AudioMode audioMode = AudioMode.SignalDependentLevel) {
			// Signals that do not depend on frequency use the key 0 entry; without a table the
			// maximum is 120.
			if (!signal.IsFrequencyDependent())
				frequency = 0;
			var l = FindPropagatedLevel(frequency, MaxLevels) ?? 120;
			if (audioMode.IsSPL())
				l += GetRETSPL(signal, frequency);
			return l;
		}

		public override string ToString() {
			return LocalName;
		}

		internal static bool IsDefault<T>(T value) {
			// Null for reference types, zero value for value types.
			return Equals(value, default(T));
		}

		private IEnumerable<string> removableDrives;
		private bool LocalFindCalibrationFiles(IList<string> files) {
			if (removableDrives == null)
				removableDrives = DriveInfo.GetDrives()?.Where(drive => drive.DriveType == DriveType.Removable).Select(drive => drive.Name);
			// Each file is tried at the drive root and in its Data folder; the first successful
			// Load ends the search.
			foreach (var drive in removableDrives) {
				foreach (var file in files) {
					if (m_calibrationCorrections.Load(Path.Combine(drive, file)) || m_calibrationCorrections.Load(Path.Combine(drive, "Data", file)))
						return true;
				}
			}
			return false;
		}

		private bool FindCalibrationFiles(IList<string> files) {
			foreach (var file in files) {
				// Search order per file: install folder, its parent, its Data folder, then every
				// file on removable drives.
				if (m_calibrationCorrections.Load(Path.Combine(SuiteProps.Configuration.InstallPath, file)) ||
					m_calibrationCorrections.Load(Path.Combine(SuiteProps.Configuration.InstallPath, "..", file)) ||
					m_calibrationCorrections.Load(Path.Combine(SuiteProps.Configuration.InstallPath, "Data", file)) ||
					LocalFindCalibrationFiles(files))
					return true;
			}
			return false;
		}
	}
}
