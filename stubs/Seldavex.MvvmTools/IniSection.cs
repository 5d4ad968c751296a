// Stand-in for Seldavex.MvvmTools' IniSection (outside toolkit): reads one section of an INI file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Seldavex.MvvmTools.Helpers.Implementations
{
    public class IniSection
    {
        private readonly string m_path;
        private readonly string m_section;
        private List<string> m_lines;
        private bool m_read;

        public IniSection(string path, string section)
        {
            m_path = path;
            m_section = section;
        }

        /// <summary>Another section of the same file.</summary>
        public IniSection(IniSection file, string section) : this(file.m_path, section)
        {
        }

        /// <summary>The section's lines (comments and blank lines left out), null when the section is absent; read once.</summary>
        private List<string> Lines()
        {
            if (!m_read)
            {
                m_lines = Read();
                m_read = true;
            }
            return m_lines;
        }

        private List<string> Read()
        {
            if (m_section == null || !File.Exists(m_path))
                return null;
            List<string> lines = null;
            foreach (var raw in File.ReadAllLines(m_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (lines != null)
                        break;
                    if (string.Equals(line.Substring(1, line.Length - 2).Trim(), m_section, StringComparison.OrdinalIgnoreCase))
                        lines = new List<string>();
                }
                else if (lines != null && line.Length != 0 && !line.StartsWith(";"))
                    lines.Add(line);
            }
            return lines;
        }

        public bool Exists()
        {
            return Lines() != null;
        }

        /// <summary>The value of the key, null when absent.</summary>
        public string ReadString(string key)
        {
            foreach (var line in Lines() ?? new List<string>())
            {
                var i = line.IndexOf('=');
                if (i > 0 && string.Equals(line.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(i + 1).Trim();
            }
            return null;
        }

        /// <summary>The value of the key as a number, 0 when absent or not a number.</summary>
        public int ReadInt(string key)
        {
            return int.TryParse(ReadString(key), out var value) ? value : 0;
        }

        /// <summary>The section's key=value lines up to maxSize characters, null when the section is absent.</summary>
        public IList<string> ReadSection(int maxSize = 32767)
        {
            var lines = Lines();
            if (lines == null)
                return null;
            var result = new List<string>();
            var size = 0;
            foreach (var line in lines)
            {
                size += line.Length + 1;
                if (size > maxSize)
                    break;
                result.Add(line);
            }
            return result;
        }
    }
}
