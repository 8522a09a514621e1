namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    /// <summary>
    /// Localized strings of an assembly: each embedded "&lt;name&gt;.&lt;language&gt;.xliff" resource
    /// holds the translations of one language (trans-unit source to target). The default language
    /// needs none: its strings are the texts themselves.
    /// </summary>
    public abstract class LocalizationEngine
    {
        public const String DefaultLanguage = "en-US";

        public event EventHandler<EventArgs> LanguageChanged;

        protected LocalizationEngine(Assembly assembly)
        {
            this._assembly = assembly;
        }

        public abstract String SystemLanguage { get; }

        public abstract String ZalbevanLanguage { get; }

        public String CurrentLanguage { get; private set; }

        public String Language => this.CurrentLanguage;

        public virtual Boolean SetCurrentLanguage(String newCurrentLanguage) => this.ChangeCurrentLanguage(newCurrentLanguage);

        /// <summary>
        /// The translation of the text in the current language; the text itself when there is none.
        /// </summary>
        public String Translate(String text) => text != null && this._strings.TryGetValue(text, out var translation) ? translation : text;

        public String GetString(String key) => this.Translate(key);

        /// <summary>
        /// Makes the language current if it is supported: the default language, or one with an xliff resource.
        /// </summary>
        protected Boolean ChangeCurrentLanguage(String language)
        {
            if (String.IsNullOrEmpty(language) || (!language.EqualsNoCase(DefaultLanguage) && this.FindXliff(language) == null))
            {
                return false;
            }

            this.ApplyCurrentLanguage(language);
            return true;
        }

        /// <summary>
        /// Makes the language current whether it is supported or not, and loads its translations.
        /// </summary>
        protected void ApplyCurrentLanguage(String language)
        {
            this.CurrentLanguage = language;
            this._strings.Clear();
            var resourceName = this.FindXliff(language);
            if (resourceName == null)
            {
                return;
            }

            using (var stream = this._assembly.GetManifestResourceStream(resourceName))
            {
                foreach (var unit in XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "trans-unit"))
                {
                    var source = unit.Elements().FirstOrDefault(e => e.Name.LocalName == "source")?.Value;
                    var target = unit.Elements().FirstOrDefault(e => e.Name.LocalName == "target")?.Value;
                    if (source != null && target != null)
                    {
                        this._strings[source] = target;
                    }
                }
            }
        }

        protected void InvokeLanguageChangedEvent(String oldLanguage, String newLanguage)
        {
            Tracer.Trace($"Language changed: '{oldLanguage}' -> '{newLanguage}'");
            this.LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        private String FindXliff(String language)
            => this._assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWithNoCase("." + language + ".xliff"));

        private readonly Assembly _assembly;
        private readonly Dictionary<String, String> _strings = new Dictionary<String, String>();
    }
}
