namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    public class LightroomLocalization
    {
        // Fields

        private String _languageFilePath = null;
        private Dictionary<String, String> _translationCache = new Dictionary<String, String>();

        public void SetLanguage(String language)
        {
            Tracer.Trace($@"Searching for language: '{language}'.");

            // Cache and path are reset first, so a null, empty or unresolved language leaves no
            // file selected.
            _translationCache.Clear();
            _languageFilePath = null;

            if (String.IsNullOrEmpty(language) == true)
            {
                return;
            }

            String localizationsDirectory = Path.Combine(LightroomHelpers.GetResourcesDirectory(), language);
            if (Helpers.IsMacintosh())
            {
                // On Mac the language folder takes the ".lproj" suffix, for example "de" gives
                // "de.lproj".
                localizationsDirectory += $@".lproj";
            }

            Tracer.Trace($@"From directory: '{localizationsDirectory}'.");

            try
            {
                var directoryInfo = new DirectoryInfo(localizationsDirectory);
                if (directoryInfo.Exists == true)
                {
                    // The pattern has no wildcards, so at most one file can match; no match leaves
                    // the path null.
                    var fileInfo = directoryInfo.GetFiles($@"translatePluginInterface_{language}.txt");
                    _languageFilePath = fileInfo.Length == 0 ? null : fileInfo[0].FullName;
                }
            }
            catch (Exception e)
            {
                // Any failure while listing the folder is logged and treated as no language file.
                Tracer.Trace(@"Cannot find language file!", e);
                _languageFilePath = null;
            }

            Tracer.Trace($@"Using language path: '{_languageFilePath}'.");
        }
    }
}
