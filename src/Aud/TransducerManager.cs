/*
 * Loads transducer descriptors from a JSON data file into this manager. It then links each
 * transducer to its parent and expands declared adaptations into derived transducers placed right
 * after their source. Once hardware is known, it narrows the list to what the audiometer accepts,
 * attaches stored calibrations and builds the output-to-transducer map. The nested converter lets
 * the JSON loader fill the existing collections and read couplers, RETSPL tables and equalization
 * points from compact forms. Changes to the output map are written back to calibration storage
 * through its PropertyChanged event. The constructor publishes the instance through a static
 * Current property, a static on TransducerCalibration and the suite registry, and Dispose clears
 * all three.
 */
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Localization.Properties;
using Common.SuiteTools;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Cores.Core.Aud
{
    /// <summary>
    /// Only members marked JsonProperty are read, which is how the private priority field below
    /// receives its value from the file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TransducerManager : ITransducerManager, IDisposable
    {
        private const string TransducerDescriptorFile = "Transducers.dat";
        private readonly IList<ICoupler> m_couplers;
        private readonly ObservableCollection<ITransducer> m_transducers;
        private readonly ITransducerOutputMap m_outputMap;
        /// <summary>
        /// Assigned through the NarrowBandRETSPLCorrections setter during loading, so it always
        /// holds a SortedList keyed in ascending order.
        /// </summary>
        private IDictionary<int, double> m_nbnRETSPLCorrections;
        private IHardware m_hardware;
        private IAudiometerCalibrationStorage m_calibrationStorage;
        /// <summary>
        /// Changes to this value are pushed to the transducers only through the Standard setter.
        /// </summary>
        private AudStandard m_standard = AudStandard.DIN;
        /// <summary>
        /// The file fills this readonly field through the serializer; the constructor uses it once
        /// to reorder the transducers and then drops it.
        /// </summary>
        [JsonProperty(PropertyName = "Priority")]
        private readonly IList<string> m_priority;
        /// <summary>
        /// Adaptation templates from the file; SetAdaptations clones one for each transducer that
        /// lists its id, and the templates never enter the transducer list themselves.
        /// </summary>
        private List<Transducer> m_adaptations;

        /// <summary>
        /// The steps run in a fixed order: load and validate, publish, reorder, link parents,
        /// expand adaptations, then load hardware state. Adaptation clones are created after parent
        /// linking, so SetParent never sees them, and Load needs the complete list.
        /// </summary>
        public TransducerManager(IConfiguration configuration, IHardware hardware = null)
        {
            m_couplers = new List<ICoupler>();
            m_transducers = new ObservableCollection<ITransducer>();
            m_outputMap = new TransducerOutputMap();
            m_hardware = hardware;

            // The loader populates this instance; the converter gets a reference to it so that
            // coupler ids met later in the file can be resolved against the Couplers already read.
            if (!JsonTools.Load(
                this,
                Path.Combine(configuration.ProtectedDataPath, TransducerDescriptorFile),
                true,
                new StringEnumConverter(),
                new JsonTransducerConverter(this)))
            {
                throw new Exception("Cannot load transducer descriptors\n\n" + (JsonTools.LastException?.Message ?? String.Empty));
            }

            // A file that loads without error but yields no transducers is still rejected.
            if (m_transducers == null || m_transducers.Count == 0)
            {
                throw new Exception("Transudcer descriptors are not valid");
            }

            // The instance is published before any further descriptor error can be thrown below.
            Current = this;
            TransducerCalibration.TransducerManager = this;
            SuiteProps.Register<ITransducerManager>(this);

            if (m_priority != null)
            {
                // OrderBy is stable, so unlisted transducers keep their file order at the end.
                // Example: priority ["B","A"] and file order A, B, C give keys 1, 0 and
                // int.MaxValue, so the result is B, A, C.
                m_transducers = new ObservableCollection<ITransducer>(
                    m_transducers.OrderBy(t => m_priority.IndexOf(t.Id) is { } i && i >= 0 ? i : int.MaxValue));
                m_priority = null;
            }

            // Every element is cast to Transducer; the converter always creates Transducer for
            // ITransducer entries, so the cast holds for loaded items.
            foreach (Transducer transducer in m_transducers)
            {
                // The manager's shared correction table is used only when the descriptor supplies
                // none of its own.
                transducer.NarrowbandMaskingCorrections ??= NarrowBandRETSPLCorrections;
                SetParent(transducer);

                if (transducer.RETSPLs == null)
                {
                    throw new Exception("Transducer descriptor error: No RETSPLs for transducer " + transducer.Id);
                }
            }

            SetAdaptations();

            if (m_hardware != null)
            {
                Load();
            }
        }

        public static ITransducerManager Current { get; private set; }

        /// <summary>
        /// Resolves the whole ancestor chain before linking, so a parent already has its own parent
        /// when a child attaches to it. A ParentId naming no loaded transducer aborts construction.
        /// </summary>
        private void SetParent(Transducer transducer)
        {
            if (transducer.ParentId != null)
            {
                var parent = (Transducer)m_transducers.FirstOrDefault(n => n.Id == transducer.ParentId);
                if (parent == null)
                {
                    throw new Exception("Transducer descriptor error: Cannot find parent " + transducer.ParentId + " for transducer " + transducer.Id);
                }

                SetParent(parent);
                transducer.SetParentTransducer(parent);
            }
        }

        /// <summary>
        /// For each transducer that lists adaptation ids, each template is cloned and takes the
        /// source as parent. The clone's flags gain the source's flags plus Adaptation, and its id
        /// becomes source id, a dash, then template id. Its names come from the template's format
        /// strings with the source's names as {0}. Example: source "X" named "Foo" with template
        /// "Y" named "{0} ext" yields id "X-Y", name "Foo ext".
        /// </summary>
        private void SetAdaptations()
        {
            // Count is read again on each pass because the list grows during the loop.
            for (var i = 0; i < m_transducers.Count; i++)
            {
                var transducer = (Transducer)m_transducers[i];
                if (transducer.Adaptations != null &&
                    transducer.Adaptations.Count != 0)
                {
                    var adaptations = new List<Transducer>();
                    foreach (var aId in transducer.Adaptations)
                    {
                        var adaptation = m_adaptations.FirstOrDefault(x => x.Id == aId);
                        var adapted = JsonTools.Clone(adaptation);
                        adapted.SetParentTransducer(transducer);
                        adapted.Flags |= transducer.Flags | TransducerFlags.Adaptation;
                        adapted.Id = transducer.Id + "-" + adaptation.Id;
                        adapted.Name = string.Format(adaptation.Name, transducer.Name);
                        adapted.LongName = string.Format(adaptation.LongName, transducer.LongName);
                        adapted.NoahName = string.Format(adaptation.NoahName, transducer.NoahName);

                        adaptations.Add(adapted);
                    }

                    // Inserting each item at i + 1 in reverse keeps the declared order: [a1, a2]
                    // reversed is inserted as a2 then a1, leaving T, a1, a2.
                    adaptations.Reverse();
                    foreach (var adapted in adaptations)
                    {
                        m_transducers.Insert(i + 1, adapted);
                    }

                    // Skips past the inserted clones so they are not expanded again; the loop's
                    // own increment then moves to the next original transducer.
                    i += adaptations.Count;
                }
            }
        }

        [JsonProperty]
        public IList<ICoupler> Couplers => m_couplers;

        [JsonProperty]
        public IObservableCollection<ITransducer> Transducers => m_transducers;

        [JsonProperty]
        public List<Transducer> Adaptations
        {
            // The private setter lets the serializer assign the list read from the file.
            get => m_adaptations;
            private set => m_adaptations = value;
        }

        [JsonProperty]
        public IDictionary<int, double> NarrowBandRETSPLCorrections
        {
            get => m_nbnRETSPLCorrections;
            // The incoming dictionary is copied into a SortedList so iteration runs in ascending
            // key order.
            private set => m_nbnRETSPLCorrections = new SortedList<int, double>(value);
        }

        [JsonIgnore]
        public ITransducerOutputMap OutputMap => m_outputMap;

        public ITransducer GetTransducer(OutputType output)
        {
            // The map is keyed by the value of output.Output(), not by the OutputType passed in;
            // an unmapped output falls back to the default choice.
            if (m_outputMap != null && m_outputMap.OutputMap.TryGetValue(output.Output(), out var transducer))
            {
                return transducer;
            }

            return GetDefaultTransducer(output);
        }

        public ITransducer GetTransducer(TransducerType type)
        {
            if (m_outputMap != null)
            {
                // Takes the first output that may carry this type and whose assigned transducer
                // has that type. FirstOrDefault returns a default pair when nothing matches, and
                // its default key is what signals no match.
                var kvp = m_outputMap.OutputMap.FirstOrDefault(m => m.Key.CanAssignTransducer(type) && m.Value.Type == type);
                if (kvp.Key != default)
                {
                    return kvp.Value;
                }
            }

            return GetDefaultTransducer(type);
        }

        public ITransducer FindTransducer(string id)
        {
            // Ids are compared ignoring case, unlike the Noah name lookups below.
            return m_transducers?.FirstOrDefault(t => id.Equals(t.Id, StringComparison.OrdinalIgnoreCase));
        }

        public string GetTransducerIdFromNoahString(string noahName)
        {
            // Noah names are compared exactly, including case.
            var transducer = m_transducers.FirstOrDefault(n => n.NoahName == noahName);
            if (transducer != null)
            {
                return transducer.Id;
            }

            return "Undefined";
        }

        /// <summary>
        /// Falls back in three steps: an exact Noah name match, then a mapping of B72 to the
        /// transducer named B71, and finally a new Transducer. That new Transducer is never added
        /// to the managed list. Its Id and Noah name are the localized name of the subtype for
        /// Insert, otherwise of the type, and an Undefined type becomes Air.
        /// </summary>
        public ITransducer GetTransducerFromNoahString(string noahName, TransducerType type, TransducerSubType subType)
        {
            var foundTransducer = m_transducers.FirstOrDefault(n => n.NoahName == noahName);
            if (foundTransducer != null)
            {
                return foundTransducer;
            }

            if (noahName == "B72")
            {
                return m_transducers.FirstOrDefault(n => n.NoahName == "B71");
            }

            var typeString = SuiteProps.ResourceEnumString(subType == TransducerSubType.Insert ? (object)subType : type, true);
            return new Transducer
            {
                Id = typeString,
                NoahName = typeString,
                Type = type == TransducerType.Undefined ? TransducerType.Air : type,
                SubType = subType
            };
        }

        public IHardware Hardware
        {
            get => m_hardware;
            // Assigning the same hardware does nothing. Clearing it drops only the calibration
            // storage and leaves the transducer list, calibrations and output map as they were.
            set
            {
                if (m_hardware == value)
                {
                    return;
                }
                m_hardware = value;

                if (m_hardware == null)
                {
                    m_calibrationStorage = null;
                }
                else
                {
                    Load();
                }
            }
        }

        /// <summary>
        /// Filtering must run first so that later steps only see negotiated transducers, and the
        /// output map uses calibration times, so calibrations must load before it.
        /// </summary>
        private void Load()
        {
            FilterTransducers();
            LoadCalibrations();
            LoadOutputMap();
        }

        private void FilterTransducers()
        {
            var audiometer = m_hardware.Device.GetInterface<IAudiometer>();
            if (audiometer == null)
            {
                return;
            }

            // Notifications are held back while the audiometer edits the list, and whether it
            // reported a change is passed when they resume.
            m_transducers.SuppressNotifications(true, true);
            var changed = audiometer.NegotiateTransducers(m_transducers);
            m_transducers.SuppressNotifications(false, changed);
        }

        /// <summary>
        /// Calibrations come from device storage when it loads and has a calibration list.
        /// Otherwise they come from per-transducer files in a directory named after the hardware
        /// id.
        /// </summary>
        private void LoadCalibrations()
        {
            m_calibrationStorage = m_hardware.Device.GetInterface<IAudiometerCalibrationStorage>();
            var calibrationLoaded = false;
            if (m_calibrationStorage != null && m_calibrationStorage.Load() && m_calibrationStorage.Calibrations != null)
            {
                foreach (Transducer transducer in m_transducers)
                {
                    // Transducers that can calibrate, or have no parent, use the record stored
                    // under their own id; others, including adaptation clones, reuse their
                    // parent's record.
                    var calibration = transducer.Flags.CanCalibrate() || transducer.ParentId == null
                        ? m_calibrationStorage.Calibrations.FirstOrDefault(n => n.TransducerId == transducer.Id)
                        : m_calibrationStorage.Calibrations.FirstOrDefault(n => n.TransducerId == transducer.ParentId);

                    // Records below major version 2 are upgraded in place before use; a version
                    // string that Version.Parse rejects throws out of this method.
                    if (calibration != null && Version.Parse(calibration.Version).Major < 2)
                    {
                        LegacyCalibration.Upgrade((TransducerCalibration)calibration);
                    }
                    // Assigned even when no record matched, which clears any earlier calibration
                    // on that transducer.
                    transducer.Calibration = calibration;
                    // Set for any transducer once storage has loaded, so the file fallback runs
                    // only when storage is missing, fails to load or has no calibration list.
                    calibrationLoaded = true;
                }
            }

            if (!calibrationLoaded)
            {
                // Load calibration from company directory: <CompanyData>\AvantAUDX\Avant<HardwareId>\*.cal
                var calDir = Path.Combine(SuiteProps.Configuration.CompanyDataPath, "AvantAUDX", "Avant" + Hardware.Id);
                // Each file name without extension must equal a transducer id exactly, including
                // case; files that fail to import are skipped silently.
                if (Directory.Exists(calDir))
                {
                    foreach (var file in Directory.GetFiles(calDir, "*.cal"))
                    {
                        var id = Path.GetFileNameWithoutExtension(file);
                        var transducer = m_transducers.FirstOrDefault(x => x.Id == id);
                        if (transducer != null)
                        {
                            var newCalibration = new TransducerCalibration(transducer);
                            if (newCalibration.Import(file))
                            {
                                transducer.Calibration = newCalibration;
                            }
                        }
                    }
                }
            }
        }

        private void LoadOutputMap()
        {
            var hwOutputMap = m_calibrationStorage?.OutputMap ?? new TransducerOutputMap();
            // For each transducer output the device has but the map lacks, a candidate must fit
            // the output and already be mapped to another output. It must also have a calibration
            // time, and the earliest such time wins. The default transducer for the output is the
            // fallback.
            foreach (var outputType in m_hardware.Device.Outputs)
            {
                // Outputs that are not transducer outputs, or already have an entry, keep their
                // current state.
                if (!outputType.IsTransducer() || hwOutputMap.OutputMap.Any(n => n.Key == outputType))
                {
                    continue;
                }

                // Find a calibrated transducer for this output, ordered by calibration time
                var transducer = m_transducers.Where(t =>
                        outputType.CanAssignTransducer(t.Type, t.Flags)
                        && hwOutputMap.OutputMap.Any(m => m.Value == t)
                        && t.Calibration?.GetTime() != null)
                    .OrderBy(n => n.Calibration?.GetTime())
                    .FirstOrDefault()
                    ?? GetDefaultTransducer(outputType);
                hwOutputMap.OutputMap.Add(outputType, transducer);
            }

            // The handler is detached while the map is synced so that each change does not trigger
            // a save. Detaching before attaching also keeps a repeated Load from subscribing
            // twice.
            m_outputMap.PropertyChanged -= OnOutputMapPropertyChanged;
            foreach (var output in hwOutputMap.OutputMap.Keys)
            {
                m_outputMap.OutputMap[output] = hwOutputMap.OutputMap[output];
            }
            // The keys are copied with ToList because removing entries while enumerating the live
            // key collection would fail.
            foreach (var output in m_outputMap.OutputMap.Keys.Where(o => !hwOutputMap.OutputMap.Keys.Contains(o)).ToList())
            {
                m_outputMap.OutputMap.Remove(output);
            }
            m_outputMap.PropertyChanged += OnOutputMapPropertyChanged;
        }

        /// <summary>
        /// Hands storage a new copy of the map. Failures are only logged, since this runs from an
        /// event handler.
        /// </summary>
        private void SaveOutputMap()
        {
            if (m_calibrationStorage == null)
            {
                return;
            }

            try
            {
                m_calibrationStorage.OutputMap = new TransducerOutputMap(m_outputMap.OutputMap);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(nameof(TransducerManager), ex.ToString());
            }
        }

        public void SaveCalibration(ITransducerCalibration calibration)
        {
            SaveCalibration(calibration, false);
        }

        /// <summary>
        /// With prepareOnly true the calibration is only staged, so ImportCalibration can stage
        /// many and then save storage once. Without storage nothing happens and false is returned.
        /// </summary>
        private bool SaveCalibration(ITransducerCalibration calibration, bool prepareOnly)
        {
            if (m_calibrationStorage == null)
            {
                return false;
            }

            return prepareOnly ? calibration.PrepareSave(m_calibrationStorage) : calibration.Save(m_calibrationStorage);
        }

        public void DeleteCalibration(ITransducerCalibration calibration)
        {
            if (m_calibrationStorage == null)
            {
                return;
            }

            // Removes by transducer id and saves storage at once; the transducer's own Calibration
            // property is left as it is.
            m_calibrationStorage.Remove(calibration.TransducerId);
            m_calibrationStorage.Save();
        }

        public AudStandard Standard
        {
            get => m_standard;
            set
            {
                if (m_standard == value)
                {
                    return;
                }

                m_standard = value;
                // Every transducer in the list receives the new standard, adaptation clones
                // included.
                foreach (var transducer in m_transducers)
                {
                    transducer.Standard = m_standard;
                }
            }
        }

        private void OnOutputMapPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveOutputMap();
        }

        /// <summary>
        /// Picks, in order: the index-th calibrated candidate, then the candidate with defaultId,
        /// then for a nonzero index the index-th candidate overall, then the first candidate; null
        /// when none fit. Example: index 1, one calibrated candidate A, defaultId not present. The
        /// first two steps yield nothing, so the second candidate overall is returned.
        /// </summary>
        private ITransducer CalibratedOrDefault(TransducerType type, TransducerFlags flags, string defaultId, int index = 0)
        {
            // The query is deferred, so each fallback below enumerates the transducers again.
            var list = m_transducers.Where(t => t.Type == type && t.Flags.CompatibleFlags(flags));

            return list.Where(t => t.IsCalibrated).Skip(index).FirstOrDefault()
                ?? list.FirstOrDefault(t => t.Id == defaultId)
                ?? (index == 0 ? null : list.Skip(index).FirstOrDefault())
                ?? list.FirstOrDefault();
        }

        /// <summary>
        /// Returns a preferred id by type and output index; other types give null, so the id step
        /// in CalibratedOrDefault then finds nothing for transducers that have an id.
        /// </summary>
        private string GetPreferredId(TransducerType type, int index = 0)
        {
            return type switch
            {
                TransducerType.Air => index == 0
                    ? "DD45"
                    : "IP30",
                TransducerType.Bone => "BC81",
                TransducerType.FieldTransducer => index == 0
                    ? "FF"
                    : "FFAmp",
                _ => null,
            };
        }

        public ITransducer GetDefaultTransducer(TransducerType type) => CalibratedOrDefault(type, type.DefaultFlags(), GetPreferredId(type));

        /// <summary>
        /// The output index selects both the preferred id and how many calibrated candidates to
        /// skip.
        /// </summary>
        public ITransducer GetDefaultTransducer(OutputType type)
            => CalibratedOrDefault(type.TransducerType(), type.TransducerFlags(), GetPreferredId(type.TransducerType(), type.OutputIndex()), type.OutputIndex());

        /// <summary>
        /// Gathers calibrations from the given file or directory, or with no path from every ready
        /// drive whose root holds a .set file. A file dialog is the last resort. Each calibration
        /// is then attached to the transducer whose id matches its TransducerId, staged, and saved
        /// to storage in one step.
        /// </summary>
        public bool ImportCalibration(string path = null)
        {
            var calDataSet = new Dictionary<string, ITransducerCalibration>(StringComparer.InvariantCultureIgnoreCase);
            // Each failed file shows its own error message and does not stop the others.
            bool LoadFile(string file)
            {
                var calData = new TransducerCalibration();
                if (calData.Import(file))
                {
                    calDataSet.Add(file, calData);
                    return true;
                }

                SuiteProps.ErrorMessageBox("Cannot import file: " + Path.GetFileName(file));
                return false;
            }

            // Returns true when at least one .cal file in the directory imported.
            bool LoadDir(string dir)
            {
                var loaded = false;
                foreach (var file in Directory.GetFiles(dir, "*.cal"))
                {
                    if (LoadFile(file))
                    {
                        loaded = true;
                    }
                }
                return loaded;
            }

            if (path != null)
            {
                // GetAttributes throws when the path does not exist.
                if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                {
                    LoadDir(path);
                }
                else
                {
                    LoadFile(path);
                }
            }
            else
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady && Directory.GetFiles(drive.Name, "*.set").Any())
                    {
                        LoadDir(drive.Name);
                    }
                }
            }

            // The dialog is reached whenever nothing imported, including when a given path
            // produced no calibrations.
            if (calDataSet.Count == 0)
            {
                var ofd = new OpenFileDialog
                {
                    Filter = Resources.File_CalibrationFiles + " (*.cal)|*.cal|" + Resources.File_CalibrationSets + " (*.set)|*.set"
                };

                // Cancelling returns false without showing the result message.
                if (ofd.ShowDialog() != true || ofd.FileName == null)
                {
                    return false;
                }

                if (Path.GetExtension(ofd.FileName).Equals(".cal", StringComparison.OrdinalIgnoreCase))
                {
                    if (!LoadFile(ofd.FileName))
                    {
                        return false;
                    }
                }
                else if (Path.GetExtension(ofd.FileName).Equals(".set", StringComparison.OrdinalIgnoreCase))
                {
                    // A chosen .set file only picks its directory; its contents are not read, and
                    // every .cal file beside it is imported.
                    LoadDir(Path.GetDirectoryName(ofd.FileName));
                }
            }

            var saved = false;
            foreach (var calData in calDataSet)
            {
                // Calibrations whose TransducerId matches no transducer exactly are ignored.
                var transducer = Transducers.FirstOrDefault(n => n.Id == calData.Value.TransducerId);
                if (transducer != null)
                {
                    transducer.Calibration = calData.Value;
                    if (SaveCalibration(transducer.Calibration, true))
                    {
                        saved = true;
                    }
                }
            }

            // The short circuit skips the storage save when nothing was staged. That also covers
            // missing storage, since staging then returns false.
            saved = saved && m_calibrationStorage.Save();

            // Report
            SuiteProps.InfoMessageBox(saved ? Resources.CalibrationLoadSuccess : Resources.CalibrationLoadFailure);
            // The success or failure message is shown before returning the same result.
            return saved;
        }

        /// <summary>
        /// Without a path the user picks a file, defaulting to the transducer id with a .cal
        /// extension. Cancelling returns false, and any exception during export is shown as a
        /// warning and also returns false.
        /// </summary>
        public bool ExportCalibration(ITransducer transducer, string path = null)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    var sfd = new SaveFileDialog
                    {
                        Filter = Resources.File_CalibrationFiles + " (*.cal)|*.cal",
                        DefaultExt = ".cal",
                        FileName = transducer.Id + ".cal"
                    };

                    if (sfd.ShowDialog() != true)
                    {
                        return false;
                    }

                    transducer.Calibration.Export(sfd.FileName);
                    return true;
                }

                transducer.Calibration.Export(path);
                return true;
            }
            catch (Exception ex)
            {
                SuiteProps.WarningMessageBox(ex.Message);
            }

            return false;
        }

        public void Dispose()
        {
            // Clears the three registrations made by the constructor.
            TransducerCalibration.TransducerManager = null;
            Current = null;
            SuiteProps.UnRegister(this);
        }

        /// <summary>
        /// Read-only converter used while loading descriptors; it handles only the exact declared
        /// types listed in CanConvert.
        /// </summary>
        private class JsonTransducerConverter : JsonConverter
        {
            private readonly TransducerManager m_manager;

            internal JsonTransducerConverter(TransducerManager manager)
            {
                m_manager = manager;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // The existing collection from the getter-only property is filled in place, so
                // items land in the manager's own list.
                if (objectType == typeof(IObservableCollection<ITransducer>))
                {
                    serializer.Populate(reader, existingValue);
                    return existingValue;
                }

                if (objectType == typeof(ITransducer))
                {
                    // Asking for the concrete Transducer does not re-enter this converter, because
                    // CanConvert matches ITransducer only.
                    return serializer.Deserialize<Transducer>(reader);
                }

                if (objectType == typeof(ICoupler))
                {
                    return ParseCoupler(reader, serializer);
                }

                if (objectType == typeof(IDictionary<int, double>))
                {
                    return serializer.Deserialize<SortedList<int, double>>(reader);
                }

                if (objectType == typeof(IDictionary<string, IDictionary<int, double>>))
                {
                    return ParseRetspl(reader);
                }

                if (objectType == typeof(IDictionary<string, IList<string>>))
                {
                    // Lists under a CalibrationCorrectionFiles path may be keyed by coupler;
                    // others are read as an ordinary dictionary.
                    return reader.Path.Contains("CalibrationCorrectionFiles") ? ParseCalCorrFiles(reader) : serializer.Deserialize<Dictionary<string, IList<string>>>(reader);
                }

                if (objectType == typeof(EqPoint))
                {
                    return ParseEqPoint(reader);
                }

                if (objectType == typeof(BiquadPoint))
                {
                    return ParseBiquadPoint(reader);
                }

                if (objectType == typeof(IEqualization))
                {
                    return serializer.Deserialize<Common.Equalization>(reader);
                }

                if (objectType == typeof(IEnvironmentalConditions))
                {
                    return serializer.Deserialize<Common.EnvironmentalConditions>(reader);
                }

                // Not reached for the types CanConvert accepts.
                return null;
            }

            /// <summary>
            /// A string value names a coupler already in Couplers, compared ignoring case, and
            /// First throws when none matches; any other value is read as a full Coupler object.
            /// </summary>
            private object ParseCoupler(JsonReader reader, JsonSerializer serializer)
            {
                // Coupler parse, fetch coupler by id from transducer manager
                if (reader.ValueType == typeof(string))
                {
                    var id = reader.Value as string;
                    return m_manager.Couplers.First(c => c.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));
                }

                return serializer.Deserialize<Coupler>(reader);
            }

            /// <summary>
            /// Accepts two shapes and decides by the first property name only. When it names a
            /// known coupler, each property becomes a coupler-keyed table. Otherwise the whole
            /// object is one frequency table stored under the empty key. Example: {"250": 10.5} has
            /// no coupler key, so it becomes a single-entry map keyed by the empty string.
            /// </summary>
            private object ParseRetspl(JsonReader reader)
            {
                var jObj = JToken.Load(reader);
                IDictionary<string, IDictionary<int, double>> retspl;

                if (m_manager.Couplers.Any(c => c.Id.Equals(jObj.First.Path, StringComparison.InvariantCultureIgnoreCase)))
                {
                    retspl = new Dictionary<string, IDictionary<int, double>>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var child in jObj.Children())
                    {
                        retspl[child.Path] = child.First.ToObject<SortedList<int, double>>();
                    }
                }
                else
                {
                    retspl = new Dictionary<string, IDictionary<int, double>>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        [string.Empty] = jObj.ToObject<SortedList<int, double>>()
                    };
                }

                return retspl;
            }

            /// <summary>
            /// Same two shapes as RETSPLs, but an empty first path also selects the keyed form, and
            /// the flat form is a list of file names stored under the empty key.
            /// </summary>
            private object ParseCalCorrFiles(JsonReader reader)
            {
                var jObj = JToken.Load(reader);
                IDictionary<string, IList<string>> fileMap;

                if (string.IsNullOrEmpty(jObj.First.Path) || m_manager.Couplers.Any(c => c.Id.Equals(jObj.First.Path, StringComparison.InvariantCultureIgnoreCase)))
                {
                    fileMap = new Dictionary<string, IList<string>>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var child in jObj.Children())
                    {
                        fileMap[child.Path] = child.First.ToObject<List<string>>();
                    }
                }
                else
                {
                    fileMap = new Dictionary<string, IList<string>>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        [string.Empty] = jObj.ToObject<List<string>>()
                    };
                }

                return fileMap;
            }

            /// <summary>
            /// Reads a compact array: integer, double, an optional double defaulting to 0.5 and an
            /// optional flag defaulting to false. Example: [1000, -3.5] becomes EqPoint(1000, -3.5,
            /// 0.5, false); fewer than two items are rejected.
            /// </summary>
            private object ParseEqPoint(JsonReader reader)
            {
                var arr = JArray.Load(reader);
                if (arr.Count < 2)
                {
                    throw new JsonSerializationException();
                }

                return new EqPoint(
                    (int)arr[0],
                    (double)arr[1],
                    arr.Count > 2 ? (double)arr[2] : 0.5,
                    arr.Count > 3 && (bool)arr[3]);
            }

            /// <summary>
            /// Every array element is read as a double, in order; an empty array is rejected.
            /// </summary>
            private object ParseBiquadPoint(JsonReader reader)
            {
                var arr = JArray.Load(reader);
                if (arr.Count == 0)
                {
                    throw new JsonSerializationException();
                }

                return new BiquadPoint(arr.Select(x => (double)x).ToArray());
            }

            /// <summary>
            /// Types are compared exactly, so concrete types such as Transducer or Coupler bypass
            /// this converter.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return typeof(IObservableCollection<ITransducer>) == objectType
                    || typeof(ITransducer) == objectType
                    || typeof(ICoupler) == objectType
                    || typeof(IEnvironmentalConditions) == objectType
                    || typeof(IEqualization) == objectType
                    || typeof(EqPoint) == objectType
                    || typeof(BiquadPoint) == objectType
                    || typeof(IDictionary<int, double>) == objectType
                    || typeof(IDictionary<string, IDictionary<int, double>>) == objectType
                    || typeof(IDictionary<string, IList<string>>) == objectType;
            }

            /// <summary>
            /// With writing disabled the serializer writes these types itself, so WriteJson is
            /// never called by it.
            /// </summary>
            public override bool CanWrite => false;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
