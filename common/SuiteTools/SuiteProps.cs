/*
 * Holds the suite's process-wide state: the configuration the application sets, and a registry of
 * services keyed by type. It also wraps WPF message boxes and reads enum display text from
 * resources. Every registry call locks the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Common.Interfaces.Configuration;
using Common.Localization.Properties;

namespace Common.SuiteTools
{
    /// <summary>The suite's shared state: its configuration and registered services.</summary>
    public static class SuiteProps
    {
        /// <summary>
        /// Keyed by the static type T given to Register, not by the instance's runtime type.
        /// Resolve&lt;T&gt; finds a service only under that exact type, and one object can sit
        /// under several keys.
        /// </summary>
        private static readonly Dictionary<Type, object> m_services = new Dictionary<Type, object>();

        /// <summary>Set by the application.</summary>
        public static IConfiguration Configuration { get; set; }

        public static void Register<T>(T service)
        {
            lock (m_services)
                m_services[typeof(T)] = service;
        }

        /// <summary>The registered service, null when none.</summary>
        public static T Resolve<T>() where T : class
        {
            lock (m_services)
                return m_services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }

        /// <summary>Removes every registration of the service.</summary>
        public static void UnRegister(object service)
        {
            lock (m_services)
            {
                // The keys are copied with ToList first, because removing from the dictionary
                // while enumerating it throws. Matching is by reference, so an equal but distinct
                // object stays registered.
                foreach (var key in m_services.Where(s => ReferenceEquals(s.Value, service)).Select(s => s.Key).ToList())
                    m_services.Remove(key);
            }
        }

        public static void ErrorMessageBox(string message)
        {
            MessageBox.Show(message, null, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void InfoMessageBox(string message)
        {
            MessageBox.Show(message, null, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void WarningMessageBox(string message)
        {
            MessageBox.Show(message, null, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>The enum value's text from the suite's resources (key Type_Value); else its name when nameIfMissing.</summary>
        public static string ResourceEnumString(object value, bool nameIfMissing)
        {
            // For a value Left of an enum named Earside, the key looked up is "Earside_Left" in
            // Resources.Culture.
            var text = Resources.ResourceManager.GetString(value.GetType().Name + "_" + value, Resources.Culture);
            return text ?? (nameIfMissing ? value.ToString() : null);
        }
    }

    public static class ErrorLogger
    {
        public static void Log(string source, string message)
        {
            System.Diagnostics.Trace.TraceError(source + ": " + message);
        }
    }
}
