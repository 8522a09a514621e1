namespace Zalbevan
{
	using System;
	using System.Globalization;
	using System.Reflection;

	/// <summary>
	/// The system language is read once and never changes; the current language comes from the last
	/// saved setting, then the default.
	/// </summary>
	public class LocalizationManager : LocalizationEngine
	{
		public override string SystemLanguage => this._systemLanguage;
		public override string ZalbevanLanguage => this.CurrentLanguage;

		private readonly string _systemLanguage;
		private readonly string _forcedPluginLanguage;

		// The service's localisation, once the core has made it; the plugin loader gives each plugin its own from it.
		public static LocalizationManager Instance { get; private set; }

		public LocalizationManager()
			: base(Assembly.GetExecutingAssembly())
		{
			Instance = this;
			// The system language, which is a constant.
			this._systemLanguage = CultureInfo.InstalledUICulture.Name;

			Tracer.Trace("SystemLanguage: \"" + this.SystemLanguage + "\"");

			// A missing or blank setting falls back to the installed UI culture.
			var lastLanguageEasySettingsValue = ZalbevanSettings.Instance.Get("lastLanguage")?.Trim();

			Tracer.Trace("easySettingsValue: \"" + lastLanguageEasySettingsValue + "\"");

			var lastLanguage = string.IsNullOrEmpty(lastLanguageEasySettingsValue) ? this.SystemLanguage : lastLanguageEasySettingsValue;

			Tracer.Trace("SetLanguage: \"" + lastLanguage + "\"");

			// Try to set the last used language. This succeeds only if the language is one of our supported ones.
			if (this.ChangeCurrentLanguage(lastLanguage))
			{
				// Success needs no further action; only failure moves to the next fallback.
				;
			}
			else
			{
				// Try to set the default language.
				if (this.ChangeCurrentLanguage(DefaultLanguage))
				{
					;
				}
				else
				{
					// Set the default language without going through our property setter.
					this.ApplyCurrentLanguage(DefaultLanguage);
				}
			}

			Tracer.Trace("ZalbevanLanguage: \"" + this.ZalbevanLanguage + "\"");

			// Force the locale that plugins use to a particular one.
			this._forcedPluginLanguage = ZalbevanSettings.Instance.Get("forcePluginLanguage", null, "Localization")?.Trim();

			Tracer.Trace("ForcedPluginLanguage: \"" + this._forcedPluginLanguage + "\"");
		}

		/// <summary>
		/// Sets a new current language for localized text retrieval in Zalbevan.
		/// </summary>
		/// <returns>
		///  true - if newCurrentLanguage is supported for Zalbevan, and the method
		///         succeeded in changing the current localization language.
		///
		///  false - newCurrentLanguage is not supported for Zalbevan or
		///          the method did not succeed in changing the current
		///          localization language.
		/// </returns>
		public override bool SetCurrentLanguage(string newCurrentLanguage)
		{
			var changed = this.ChangeCurrentLanguage(newCurrentLanguage);

			if (changed)
			{
				// Only a successful change is persisted, so an unsupported language is never saved
				// as lastLanguage.
				ZalbevanSettings.Instance.Set("lastLanguage", base.CurrentLanguage);

				// oldLanguage is passed as null.
				base.InvokeLanguageChangedEvent(oldLanguage: null, newLanguage: this.CurrentLanguage);
			}

			return changed;
		}

		public PluginLocalizationEngine CreatePluginLocalizationEngine(Assembly assembly, string pluginName)
		{
			return new PluginLocalizationEngine(assembly, pluginName, this, this._forcedPluginLanguage, base.InvokeLanguageChangedEvent);
		}
	}
}
