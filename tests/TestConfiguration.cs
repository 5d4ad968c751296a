/*
 * Gives tests a throw-away configuration: a folder tree under the temporary directory that is
 * unique per instance, a copy of the transducer descriptors in its protected folder, and one
 * lazily created instance per settings type. The constructor installs it process-wide as
 * SuiteProps.Configuration, and Dispose deletes the whole tree, so tests wrap it in using. The
 * assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Interfaces.Configuration;
using Common.SuiteTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cores.Core.Tests
{
    /// <summary>The application's part: folders under a temporary directory, the shipped descriptors under ProtectedDataPath.</summary>
    public sealed class TestConfiguration : IConfiguration, ISettingsManager, IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps two configurations from sharing any folder.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "CoresCoreTests", Guid.NewGuid().ToString("N"));
        private readonly Dictionary<Type, object> m_settings = new Dictionary<Type, object>();

        public TestConfiguration()
        {
            foreach (var dir in new[] { DataPath, InstallPath, ProtectedDataPath, CompanyDataPath })
                Directory.CreateDirectory(dir);
            // Needs Transducers.dat beside the test assembly; tests that need other descriptors
            // overwrite this copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Transducers.dat"), Path.Combine(ProtectedDataPath, "Transducers.dat"));
            // Static and shared by every test, like the other SuiteProps registrations the tests
            // make.
            SuiteProps.Configuration = this;
        }

        public string DataPath => Path.Combine(m_root, "Data");
        public string InstallPath => Path.Combine(m_root, "Install");
        public string ProtectedDataPath => Path.Combine(m_root, "Protected");
        public string CompanyDataPath => Path.Combine(m_root, "Company");
        public ISettingsManager SettingsManager => this;

        public T GetSetting<T>()
        {
            // The first call creates T through its parameterless constructor, and later calls
            // return that same instance.
            if (!m_settings.TryGetValue(typeof(T), out var setting))
                m_settings[typeof(T)] = setting = Activator.CreateInstance<T>();
            return (T)setting;
        }

        /// <summary>Writes a file below the root, creating its folder.</summary>
        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(m_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }
    }
}
