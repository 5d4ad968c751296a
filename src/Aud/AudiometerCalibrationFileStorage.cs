/*
 * Keeps transducer calibrations and an output map for one device tag as files under a Calibration
 * folder named by that tag. Calibrations live in memory: Add, Remove and Clear mark them changed,
 * Save writes each one as its TransducerId plus .cal, and Load reads them back, first from the
 * company data path's Common folder and, only when that yields nothing, from the protected data
 * path. The output map is read lazily on first access and written at once on assignment.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.SuiteTools;
using System.Collections.Generic;
using System.IO;

namespace Cores.Core.Aud
{
    public class AudiometerCalibrationFileStorage : IAudiometerCalibrationStorage
    {
        public AudiometerCalibrationFileStorage(string deviceTag = null)
        {
            DeviceTag = deviceTag;
        }


        public bool IsReadOnly => false;

        public string DeviceTag { get; set; }

        public ITransducerOutputMap OutputMap
        {
            get
            {
                // Loaded only once; a failed import still leaves a newly constructed map in place,
                // so later reads do not retry the file.
                if (m_outputMap == null)
                    LoadOutputMap();
                return m_outputMap;
            }
            set
            {
                m_outputMap = value;
                SaveOutputMap();
            }
        }

        public IEnumerable<ITransducerCalibration> Calibrations => m_calibrations;
        public void Add(ITransducerCalibration data)
        {
            if (m_calibrations == null)
                m_calibrations = new List<ITransducerCalibration>();
            // Replaces any calibration with the same TransducerId, which also deletes its .cal
            // file until Save writes it again.
            Remove(data.TransducerId);
            m_calibrations.Add(data);
            m_calChanged = true;
        }

        public void Remove(string transducerId)
        {
            if(m_calibrations == null)
                return;
            for (int i = 0; i < m_calibrations.Count; ++i)
            {
                if (m_calibrations[i].TransducerId == transducerId)
                {
                    m_calibrations.RemoveAt(i);
                    // Steps back so the element shifted into this slot is also checked, removing
                    // every match.
                    --i;
                }
            }

            // The file is deleted immediately, whether or not a matching entry was in memory.
            m_calChanged = true;
            var file = Path.Combine(GetCalDir(), transducerId + ".cal");
            if (File.Exists(file))
                File.Delete(file);
        }

        private string GetCalDir(string dirPath = null)
        {
            // Example: with no dirPath the result is CompanyDataPath\Common\Calibration\DeviceTag.
            return Path.Combine(dirPath??Path.Combine(SuiteProps.Configuration.CompanyDataPath, "Common"), "Calibration", DeviceTag);
        }

        private string OutMapPath => Path.Combine(GetCalDir(), "OutputMap.dat");

        public bool Save()
        {
            return m_calChanged && SaveCalibration();
        }

        private bool Load(string dirPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(dirPath);
                var fileInfos = dir.EnumerateFiles("*.cal");
                foreach (var fi in fileInfos)
                {
                    ITransducerCalibration data = new TransducerCalibration();
                    if (data.Import(fi.FullName))
                        m_calibrations.Add(data);
                }
            }
            catch { }

            // Also true if the list already held entries before this scan; files whose import
            // fails and folder errors are skipped silently.
            return m_calibrations.Count > 0;
        }
        public bool Load()
        {
            if (m_calibrations == null)
                m_calibrations = new List<ITransducerCalibration>();
            if (Load(GetCalDir()))
                return true;
            return Load(GetCalDir(SuiteProps.Configuration.ProtectedDataPath));
        }

        public void Clear()
        {
            if (m_calibrations != null)
            {
                m_calibrations.Clear();
                m_calChanged = true;
            }
        }

        private bool LoadOutputMap()
        {
            m_outputMap = new TransducerOutputMap();
            return m_outputMap.Import(OutMapPath);
        }

        private bool SaveOutputMap()
        {
            if (m_outputMap == null)
                return false;
            m_outputMap.Export(OutMapPath);
            return true;
        }

        private bool SaveCalibration()
        {
            if (m_calibrations == null || !m_calChanged)
                return false;

            // Only the entries in memory are written; Clear deletes no files.
            foreach (ITransducerCalibration cal in m_calibrations)
                cal.Export(Path.Combine(GetCalDir(), cal.TransducerId + ".cal"));

            m_calChanged = false;
            return true;
        }

        private List<ITransducerCalibration> m_calibrations;
        private ITransducerOutputMap m_outputMap;
        private bool m_calChanged = false;
    }
}
