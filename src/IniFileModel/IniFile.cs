using System;
using System.IO;

namespace dBadge2_Download_Utility.IniFileModel
{
    /// <summary>
    /// Reads the program's settings from the plain INI file beside the executable. The file is
    /// read again at each call, so a change takes effect without a restart. A missing file,
    /// section or key gives the caller's default.
    /// </summary>
    public static class IniFile
    {
        public const string FILE_NAME = "dBadge2_Download_Utility.ini";

        public static string ReadString(string section, string key, string defaultValue)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FILE_NAME);

            if (!File.Exists(path))
            {
                return defaultValue;
            }

            string currentSection = null;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();

                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');

                if (equals > 0 &&
                    string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }

            return defaultValue;
        }

        public static int ReadInt(string section, string key, int defaultValue)
        {
            int value;
            return Int32.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        public static bool ReadBool(string section, string key, bool defaultValue)
        {
            string text = ReadString(section, key, null);
            bool value;

            if (Boolean.TryParse(text, out value))
            {
                return value;
            }

            // 1 and 0 are accepted as well as true and false.
            int number;
            return Int32.TryParse(text, out number) ? number != 0 : defaultValue;
        }
    }
}
