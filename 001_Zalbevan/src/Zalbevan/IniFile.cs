namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Reads an INI file: "[section]" lines, "key=value" lines, and comment lines that start with the comment prefix.
    /// </summary>
    public class IniFile
    {
        public IniFile(String filePath, String commentPrefix)
        {
            this._filePath = filePath;
            this._commentPrefix = commentPrefix;
        }

        /// <summary>
        /// The value of the key in the section (both ignoring case), or the default when the file, the section or the key is missing.
        /// </summary>
        public String GetValue(String section, String key, String defaultValue)
        {
            if (!File.Exists(this._filePath))
            {
                return defaultValue;
            }

            var currentSection = "";
            foreach (var rawLine in File.ReadAllLines(this._filePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || (!String.IsNullOrEmpty(this._commentPrefix) && line.StartsWith(this._commentPrefix, StringComparison.Ordinal)))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                }
                else if (currentSection.EqualsNoCase(section))
                {
                    var parts = line.SplitByFirst('=');
                    if (parts.Length == 2 && parts[0].Trim().EqualsNoCase(key))
                    {
                        return parts[1].Trim();
                    }
                }
            }

            return defaultValue;
        }

        private readonly String _filePath;
        private readonly String _commentPrefix;
    }
}
