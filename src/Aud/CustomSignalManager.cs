/*
 * Loads custom signal definitions from JSON files in two folders, the data folder and a folder for
 * the current language under the install path, and indexes them by SignalType. Each definition
 * that parses is given the next free Custom or TransducerCustom slot in the order the files are
 * found, and it keeps its folder so GetFile can build a full path later. Lookups for signals that
 * were never loaded return null or zero instead of throwing.
 */
using Common.Config.Suite;
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.IO;

namespace Cores.Core.Aud
{
    public class CustomSignalManager : ICustomSignalManager
    {
        /// <summary>
        /// Subfolder name searched in both the data and the localized install locations.
        /// </summary>
        const string DirName = "CustomSignals";
        readonly Dictionary<SignalType, CustomSignal> m_signals = new Dictionary<SignalType, CustomSignal>();

        public CustomSignalManager(IConfiguration configuration)
        {
            // Slot counters are shared by both folders and never reset, so files in the second
            // folder continue numbering where the first stopped.
            var custSignal = SignalType.Custom1;
            var custTransducer = SignalType.TransducerCustom1;
            var folders = new string[] { 
                Path.Combine(configuration.DataPath, DirName),
                Path.Combine(configuration.InstallPath, configuration.SettingsManager.GetSetting<SuiteSettings>().LocalizationSettings.Language, DirName)
            };
            foreach (var folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.json"))
                    {
                        var signal = LoadSignal(file);
                        // A file that fails to load is skipped and uses up no slot.
                        if (signal == null)
                            continue;
                        // Definitions without the Transducer flag take the plain custom sequence;
                        // for example, two plain files and one transducer file become Custom1,
                        // Custom2 and TransducerCustom1.
                        if ((signal.SignalType & CustomSignalType.Transducer) == 0)
                            signal.Signal = custSignal++;
                        else
                            signal.Signal = custTransducer++;
                        signal.Path = folder;
                        m_signals.Add(signal.Signal,signal);
                    }
                }

            }
        }

        private CustomSignal LoadSignal(string path)
        {
            CustomSignal signal = new CustomSignal();
            // The converter lets enum values appear as names in the JSON; the filled instance is
            // returned only when the load reports success.
            return JsonTools.Load(signal, path, new StringEnumConverter()) ? signal : null;
        }

        public string GetFile(SignalType signal)
        {
            if (!m_signals.ContainsKey(signal))
                return null;
            // Joins the stored folder with the definition's own file name using a backslash
            // separator.
            return m_signals[signal].Path + @"\" + m_signals[signal].File;
        }

        public double GetCalibrationOffset(SignalType signal)
        {
            if (!m_signals.ContainsKey(signal))
                return 0;
            return m_signals[signal].CalibrationOffset;
        }

        public IEnumerable<ICustomSignal> CustomSignals => m_signals.Values;
    }
}
