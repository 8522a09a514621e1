/*
 * Translates "key=default" strings using a Lightroom translation file chosen by language.
 * SetLanguage must run first: it clears the cache, looks in the resources folder's language
 * subfolder, with .lproj appended on macOS, for a TranslatedStrings_Lr_<language>_*.txt file and
 * remembers the first one found. GetTranslation then scans that file for a line starting with the
 * key and '=', optionally caches the result, and falls back to the default part when there is no
 * file, no match or a read error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalbevan
{
    public class LightroomLocalization
    {
        public void SetLanguage(String language)
        {
            Tracer.Trace($"Language '{language}'");

            // The path and cache are reset before the language is checked, so a null or empty
            // language leaves every translation on its default and drops stale cached values.
            this._languageFilePath = null;
            this._translationCache.Clear();

            if (String.IsNullOrEmpty(language))
            {
                return;
            }

            var languageDirectory = Path.Combine(LightroomHelpers.GetResourcesDirectory(), language);
            if (Helpers.IsMacintosh())
            {
                languageDirectory += ".lproj";
            }

            Tracer.Trace($"Directory '{languageDirectory}'");

            try
            {
                var directoryInfo = new DirectoryInfo(languageDirectory);

                if (directoryInfo.Exists)
                {
                    var fileInfos = directoryInfo.GetFiles("TranslatedStrings_Lr_" + language + "_*.txt");

                    // With several matching files, the first entry GetFiles returns is used; with
                    // none, the path stays null.
                    this._languageFilePath = fileInfos.Length == 0 ? null : fileInfos[0].FullName;
                }
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot get language file", e);
                this._languageFilePath = null;
            }

            Tracer.Trace($"File '{this._languageFilePath}'");
        }

        public String GetTranslation(String textToTranslate, Boolean cacheTranslation)
        {
            // The key runs up to the first '='; text with no '=' or starting with '=' throws.
            // Example: "Hello=Hi" gives the prefix "Hello=" and the default "Hi".
            var prefixLen = textToTranslate.IndexOf('=');
            if (prefixLen <= 0)
            {
                throw new Exception($"Wrong text to translate: '{textToTranslate}'");
            }

            if (!String.IsNullOrEmpty(this._languageFilePath) && File.Exists(this._languageFilePath))
            {
                try
                {
                    var prefix = textToTranslate.Substring(0, prefixLen + 1);

                    // The cache is used only when the caller asks for it and only while the file
                    // still exists; uncached calls rescan the file every time.
                    if (cacheTranslation && this._translationCache.ContainsKey(prefix))
                    {
                        var value = this._translationCache[prefix];
                        Tracer.Trace($"Using cached '{value}'");
                        return value;
                    }

                    using (var sr = new StreamReader(this._languageFilePath, Encoding.UTF8))
                    {
                        while (sr.Peek() >= 0)
                        {
                            // Surrounding double quotes are stripped before matching, so a quoted
                            // line Hello=Bonjour yields "Bonjour"; the value is everything after
                            // the line's first '='.
                            var line = sr.ReadLine().Trim('"');
                            if (line.StartsWith(prefix))
                            {
                                var value = line.Substring(line.IndexOf('=') + 1);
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
                    Tracer.Trace($"Cannot read from '{this._languageFilePath}'", e);
                }
            }

            // Reached when there is no usable file, no matching line or a read error; the default
            // is never cached.
            var defaultValue = textToTranslate.Substring(prefixLen + 1);
            Tracer.Trace($"Using default value '{defaultValue}'");
            return defaultValue;
        }

        private Dictionary<String, String> _translationCache = new Dictionary<String, String>();
        private String _languageFilePath;
    }
}
