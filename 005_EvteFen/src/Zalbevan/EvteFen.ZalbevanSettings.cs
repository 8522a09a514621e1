/*
 * Keeps program settings as "section/key" to value pairs and reads them once, when the class is
 * first used, from ZalbevanSettings.ini in the per-user application data folder. Each Set rewrites
 * the whole file, in key order because the pairs are held sorted, and then raises SettingChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalbevan
{
	public class ZalbevanSettings
	{
		// Singleton class
		public static ZalbevanSettings Instance = new ZalbevanSettings();
		private string _settingsFileName;

		static ZalbevanSettings()
		{
			// The Instance field is assigned before this constructor body runs, so the shared
			// object exists when it loads.
			Instance.Load();
		}

		private SortedDictionary<string, string> _settings = new SortedDictionary<string, string>();

		public ZalbevanSettings()
		{
			_settingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "ZalbevanSettings.ini");
		}

		private string FixKey(string key, string section)
		{
			return section + "/" + key;
		}

		public string Get(string key, string defaultValue = null, string section = "Zalbevan")
		{
			key = FixKey(key, section);
			if (_settings.ContainsKey(key) == false)
				return defaultValue;

			return _settings[key];
		}

		/// <summary>
		/// Reads a flag stored as "True"/"False"; a missing or unreadable value gives defaultValue.
		/// </summary>
		public bool Get(string key, bool defaultValue, string section = "Zalbevan")
		{
			// Set stores flags with ToString, giving "True" or "False", which TryParse reads back.
			return Boolean.TryParse(Get(key, null, section), out var value) ? value : defaultValue;
		}

		// Raised after a value is set, with its "section/key".
		public event EventHandler<ZalbevanSettingsChangedEventArgs> SettingChanged;

		public void Set(string key, string value, string section = "Zalbevan")
		{
			key = FixKey(key, section);
			_settings[key] = value;
			Save();
			SettingChanged?.Invoke(this, new ZalbevanSettingsChangedEventArgs(key));
		}

		public void Set(string key, bool value, string section = "Zalbevan")
		{
			Set(key, value.ToString(), section);
		}

		// Whether the encoder page stays on the device's screen.
		public bool GetAlwaysShowEncoderPage()
		{
			return Get("AlwaysShowEncoderPage", false);
		}

		public void Load()
		{
			try
			{
				using (var reader = new StreamReader(_settingsFileName))
				{
					while (reader.EndOfStream == false)
					{
						var s = reader.ReadLine().Trim();
						if (String.IsNullOrEmpty(s) == false)
						{
							var slashIndex = s.IndexOf('/');
							// Validate section/ before key= format
							if (slashIndex > 0 && s.IndexOf('=') > slashIndex + 1)
							{
								var pair = s.Split(new[] { '=' });
								_settings[pair[0]] = pair[1];
							}
							else
								throw new Exception("Invalid file format");
						}
					}
				}
			}
			catch(Exception exc)
			{
				Tracer.Error("Error reading settings file", exc);
			}
		}

		public void Save()
		{
			try
			{
				using (var writer = new StreamWriter(_settingsFileName))
				{
					foreach (var pair in _settings)
						writer.WriteLine(pair.Key + "=" + pair.Value);
				}
			}
			catch (Exception exc) { Tracer.Error("Error saving settings file", exc); }
		}
	}
}
