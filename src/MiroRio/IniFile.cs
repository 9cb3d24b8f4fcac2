using System;
using System.IO;

namespace MiroRio
{
    /// <summary>
    /// Reads keys of a plain ini file ([Section] then Key=Value lines); a missing file, section or
    /// key reads as an empty string.
    /// </summary>
    public class IniFile
    {
        private string mPath;

        public IniFile(string IniPath)
        {
            mPath = IniPath;
        }

        public string Read(string Key, string Section)
        {
            if (!File.Exists(mPath)) return string.Empty;

            string _section = string.Empty;
            foreach (string _raw in File.ReadAllLines(mPath))
            {
                string _line = _raw.Trim();
                if (_line.StartsWith("[") && _line.EndsWith("]"))
                {
                    _section = _line.Substring(1, _line.Length - 2).Trim();
                }
                else if (_line.Contains("=") && String.Equals(_section, Section, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(_line.Substring(0, _line.IndexOf('=')).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return _line.Substring(_line.IndexOf('=') + 1).Trim();
                }
            }

            return string.Empty;
        }
    }
}
