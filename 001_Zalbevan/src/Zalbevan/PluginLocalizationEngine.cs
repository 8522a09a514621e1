namespace Zalbevan
{
    using System;
    using System.Reflection;

    /// <summary>
    /// The localized strings of a plug-in, in the service's language unless a plug-in language is forced.
    /// </summary>
    public class PluginLocalizationEngine : LocalizationEngine
    {
        public PluginLocalizationEngine(Assembly assembly, String pluginName, LocalizationEngine serviceLocalization, String forcedLanguage, Action<String, String> invokeLanguageChangedEvent)
            : base(assembly)
        {
            this._serviceLocalization = serviceLocalization;
            this._forcedLanguage = forcedLanguage;
            if (!this.ChangeCurrentLanguage(this.ZalbevanLanguage))
            {
                this.ApplyCurrentLanguage(DefaultLanguage);
            }
        }

        public override String SystemLanguage => this._serviceLocalization.SystemLanguage;

        public override String ZalbevanLanguage => String.IsNullOrEmpty(this._forcedLanguage) ? this._serviceLocalization.ZalbevanLanguage : this._forcedLanguage;

        private readonly LocalizationEngine _serviceLocalization;
        private readonly String _forcedLanguage;
    }
}
