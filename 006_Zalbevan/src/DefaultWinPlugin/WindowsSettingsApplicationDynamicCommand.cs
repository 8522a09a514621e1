/*
 * Exposes Windows Settings pages as one dynamic command whose parameter is the page URI. OnLoad
 * fills a URI-keyed table from an embedded CSV, in which category lines group the entries that
 * follow them. The table supplies display names, and the profile tree lists categories and then
 * their items. Running the command starts a process with the URI.
 */
namespace Zalbevan.DefaultWinPlugin
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.IO;

	public class WindowsSettingsApplicationDynamicCommand : PluginDynamicCommand
	{
		private class WindowsSettingsApplication
		{
			public String CategoryName { get; }

			public String ApplicationName { get; }

			public String ApplicationUri { get; }

			public WindowsSettingsApplication(String categoryName, String applicationName, String applicationUri)
			{
				this.CategoryName = categoryName;
				this.ApplicationName = applicationName;
				this.ApplicationUri = applicationUri;
			}
		}

		private readonly DictionaryNoCase<WindowsSettingsApplication> _applications = new DictionaryNoCase<WindowsSettingsApplication>();

		public WindowsSettingsApplicationDynamicCommand()
			: base(DeviceType.All)
		{
			this.DisplayName = "Windows system application";
			this.GroupName = "Windows Settings";
			this.Description = "Shows windows system application";

			this.MakeProfileAction("list");
		}

		protected override Boolean OnLoad()
		{
			var retVal = false;

			// The table is cleared first, so a repeated load rebuilds it rather than adding to it.
			_applications.Clear();

			var filePath = EmbeddedResources.FindFile(@"DefaultWinPlugin/WindowsSettingsApplications.csv");
			Tracer.ThrowIfNull(filePath);

			using (var sr = new StringReader(EmbeddedResources.ReadTextFile(filePath)))
			{
				var lastCategoryName = "";

				// Reading ends when ReadLine returns null. Only that exit returns true, and a
				// malformed line throws.
				while (true)
				{
					var line = sr.ReadLine()?.Trim();

					if (line == null)
					{
						retVal = true;
						break;
					}

					if (String.IsNullOrEmpty(line))
					{
						continue;
					}

					// A line such as ";Display" makes "Display" the category for every later entry
					// until the next such line. Entries before any category line get "".
					if (line.StartsWith(";"))
					{
						lastCategoryName = line.Substring(1).Trim();
						continue;
					}

					var values = line.SplitCsv(',');

					// Each entry must split into exactly two fields, URI first and display name
					// second. An entry with a repeated URI replaces the earlier one.
					Tracer.ThrowIf(values.Length != 2);
					_applications[values[0]] = new WindowsSettingsApplication(lastCategoryName, values[1], values[0]);
				}
			}

			return retVal;
		}

		/// <summary>
		/// A null name comes back for a parameter that was not loaded from the CSV.
		/// </summary>
		protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
		{
			if (!_applications.TryGetValueSafe(actionParameter, out var application))
			{
				return null;
			}

			return application.ApplicationName;
		}

		protected override void RunCommand(String actionParameter)
		{
			Process.Start(actionParameter);
		}

		protected override PluginProfileActionData GetProfileActionData()
		{
			var actionTree = new PluginProfileActionTree("Windows system application");
			actionTree.AddLevel("Categories List");
			actionTree.AddLevel("Item List");

			// Categories are taken once each with the no-case comparer. Items are then matched to
			// each category without regard to case, keyed by their URI.
			foreach (var category in _applications.Values.Select(x => x.CategoryName).Distinct(StringExtensions.StringComparerNoCase))
			{
				var categoryNode = actionTree.Root.AddNode(category);

				foreach (var application in _applications.Values.Where(x => x.CategoryName.EqualsNoCase(category)))
				{
					categoryNode.AddItem(application.ApplicationUri, application.ApplicationName);
				}
			}

			return actionTree;
		}
	}
}
