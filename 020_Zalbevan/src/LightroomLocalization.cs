/*
 * Looks up translated strings from a per-language text file in the application's resources and
 * falls back to a default that is built into each request. SetLanguage has to run first to choose
 * the file. GetTranslation then scans that file line by line for a key, and it can remember hits
 * in a cache that is cleared whenever the language changes.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    public class LightroomLocalization
    {
        // Fields

        private String _languageFilePath = null;
        /// <summary>
        /// Keyed by the key plus its trailing colon; only successful lookups are stored.
        /// </summary>
        private Dictionary<String, String> _translationCache = new Dictionary<String, String>();

        public void SetLanguage(String language)
        {
            Tracer.Trace($@"Searching for language: '{language}'.");

            // Clearing first means a null or empty language, or a failed search, leaves no file,
            // so every later lookup returns its default.
            _translationCache.Clear();
            _languageFilePath = null;

            if (String.IsNullOrEmpty(language) == true)
            {
                return;
            }

            String localizationsDirectory = Path.Combine(LightroomHelpers.GetResourcesDirectory(), language);
            if (Helpers.IsMacintosh())
            {
                localizationsDirectory += $@".lproj";
            }

            Tracer.Trace($@"From directory: '{localizationsDirectory}'.");

            try
            {
                var directoryInfo = new DirectoryInfo(localizationsDirectory);
                if (directoryInfo.Exists == true)
                {
                    // The pattern has no wildcard, so this matches only the exact file name, for
                    // example translatePluginInterface_fr.txt for "fr".
                    var fileInfo = directoryInfo.GetFiles($@"translatePluginInterface_{language}.txt");
                    _languageFilePath = fileInfo.Length == 0 ? null : fileInfo[0].FullName;
                }
            }
            catch (Exception e)
            {
                Tracer.Trace(@"Cannot find language file!", e);
                _languageFilePath = null;
            }

            Tracer.Trace($@"Using language path: '{_languageFilePath}'.");
        }

        /// <summary>
        /// The input has the form "key:default", e.g. "create snapshot:command|n"; the key with ":"
        /// is searched for in the language file, and "command|n" is returned when no match is found.
        /// </summary>
        public String GetTranslation(String textToTranslate, Boolean cacheTranslation)
        {
            var prefixLen = textToTranslate.IndexOf(':');
            // A missing ":" or an empty key throws, since there is nothing to match on.
            if (prefixLen <= 0)
            {
                throw new Exception($"Wrong text to translate: '{textToTranslate}'");
            }

            if (!String.IsNullOrEmpty(this._languageFilePath) && File.Exists(this._languageFilePath))
            {
                try
                {
                    // The prefix keeps the colon so that "create snapshot:" cannot match a line
                    // for "create snapshots:"; with the example input, prefixLen is 15.
                    var prefix = textToTranslate.Substring(0, prefixLen + 1);

                    if (cacheTranslation && this._translationCache.ContainsKey(prefix))
                    {
                        var value = this._translationCache[prefix];
                        Tracer.Trace($"Using cached '{value}'");
                        return value;
                    }

                    using (var sr = new StreamReader(this._languageFilePath, Encoding.UTF8))
                    {
                        // A line that matches the prefix ends the scan at once. A miss reads the
                        // whole file on every call, because misses are never cached.
                        while (sr.Peek() >= 0)
                        {
                            // Quotes around each line are removed before matching, and the value
                            // runs from the first ":" to the end.
                            var line = sr.ReadLine().Trim('"');
                            if (line.StartsWith(prefix))
                            {
                                // Because the prefix itself ends with a colon, the first colon in
                                // a matching line is that one, so "create snapshot:Foo" yields
                                // "Foo".
                                var value = line.Substring(line.IndexOf(':') + 1);
                                if (cacheTranslation)
                                {
                                    this._translationCache[prefix] = value;
                                }
                                Tracer.Trace($"Using value '{value}'");
                                return value;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read failure is logged and falls through to the default value rather than
                    // being thrown.
                    Tracer.Trace($"Cannot read from '{this._languageFilePath}'", e);
                }
            }

            // For "create snapshot:command|n", the text after index 15 is "command|n".
            var defaultValue = textToTranslate.Substring(prefixLen + 1);
            Tracer.Trace($"Using default value '{defaultValue}'");
            return defaultValue;
        }
    }
}
