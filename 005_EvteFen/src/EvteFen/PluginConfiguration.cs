/*
 * Builds, loads and saves a per-plugin table of actions, each holding an image and display names
 * for specific image widths. Load tries three sources in turn: a configuration generated from the
 * plugin's Configuration2 (internal builds only), then a JSON file in the "ConfigurationShipped"
 * folder, then an embedded "Configuration.json" resource. It rejects any result whose PluginName
 * differs from the plugin's. Import instead rebuilds the table from the Configuration2 images and
 * strings, and on internal builds sorts it and writes it to the "ConfigurationRevised" folder
 * through Save. Every public entry point catches exceptions, logs a warning and reports failure as
 * false or null.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    /// <summary>
    /// <see cref="T:Zalbevan.Plugin" />
    /// </summary>
    public class PluginConfiguration
    {
        public string PluginName { get; set; }
        public string SupportedDevices { get; set; }

        /// <summary>
        /// Starts empty, so lookups on a new instance find nothing instead of throwing; the public
        /// setter lets deserialized data replace it.
        /// </summary>
        public DictionaryNoCase<PluginConfigurationAction> Actions { get; set; } = new DictionaryNoCase<PluginConfigurationAction>();

        /// <summary>
        /// Returns null for an unknown name, which Import pairs with ?? to reuse an existing entry
        /// or create a new one.
        /// </summary>
        public PluginConfigurationAction GetAction(string actionName) => this.Actions.TryGetValue(actionName, out var action) ? action : null;

        /// <summary>
        /// False both when the action is missing and when it exists but GetImage yields null
        /// because its ImageName is empty.
        /// </summary>
        public bool TryGetImage(string actionName, out PluginImage pluginImage)
        {
            pluginImage = this.Actions.TryGetValue(actionName, out var action) ? action.GetImage() : null;
            return pluginImage != null;
        }

        /// <summary>
        /// False when the action is missing or has no name for this size; GetDisplayName knows only
        /// Width90 and Width60, so any other size always gives false.
        /// </summary>
        public bool TryGetDisplayName(string actionName, PluginImageSize imageSize, out string displayName)
        {
            displayName = this.Actions.TryGetValue(actionName, out var action) ? action.GetDisplayName(imageSize) : null;
            return displayName != null;
        }

        /// <summary>
        /// Writes the whole object to &lt;data
        /// dir&gt;/ConfigurationRevised/&lt;PluginName&gt;.json, creating the folder first; Load
        /// reads the ConfigurationShipped folder, not this one.
        /// </summary>
        public bool Save()
        {
            try
            {
                var filePath = GetFilePath("Revised", this.PluginName);
                IoHelpers.EnsureFileDirectoryExists(filePath);
                JsonHelpers.SerializeObjectToFile(this, filePath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "PluginConfiguration.Save");
            }

            return false;
        }

        public static PluginConfiguration Load(Plugin plugin)
        {
            try
            {
                PluginConfiguration pluginConfiguration = null;

                // Only internal builds use the generated configuration; other builds go straight
                // to the file.
                if (Helpers.IsInternalVersion && plugin.Configuration2 is PluginConfiguration2 pluginConfiguration2)
                {
                    // If available, create internal plugin configuration from plugin configuration 2
                    pluginConfiguration = pluginConfiguration2.Generate(plugin);
                }

                // A generated table with zero actions is discarded for the file; if Actions is
                // null, ?. yields null, which does not equal 0, so that configuration is kept.
                if (pluginConfiguration == null || pluginConfiguration.Actions?.Count == 0)
                {
                    // If IPlugin2 configuration isn't available, try reading From file
                    pluginConfiguration = JsonHelpers.DeserializeObjectFromFile<PluginConfiguration>(GetFilePath("Shipped", plugin.Name));
                }

                // The embedded resource is tried only when the file attempt produced null; an
                // empty or null resource leaves the result null.
                if (pluginConfiguration == null)
                {
                    var json = plugin.ReadResourceFile("Configuration.json");
                    if (!String.IsNullOrEmpty(json))
                    {
                        pluginConfiguration = JsonHelpers.DeserializeObject<PluginConfiguration>(json);
                    }
                }

                if (pluginConfiguration == null)
                {
                    return null;
                }
                // Rejects a source describing another plugin; for example, a Foo.json whose
                // PluginName is Bar returns null for plugin Foo.
                if (!pluginConfiguration.PluginName.EqualsNoCase(plugin.Name))
                {
                    Tracer.Warning($"Configuration file plugin name ({pluginConfiguration.PluginName}) doesn't match plugin name");
                    return null;
                }

                return pluginConfiguration;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "PluginConfiguration.Load");
                return null;
            }
        }

        public static PluginConfiguration Import(Plugin plugin)
        {
            try
            {
                var pluginConfiguration2 = plugin.Configuration2;
                if (pluginConfiguration2 == null)
                {
                    Tracer.Trace("Plugin2 configuration not available for plugin " + plugin.Name);
                    return null;
                }

                // Construct 1.0 plugin configuration
                var pluginConfiguration = new PluginConfiguration { PluginName = plugin.Name };

                // Actions with images
                foreach (var kvp in plugin.Configuration2.ActionImages.GetImages())
                {
                    // Create or find action for this plugin image
                    var combined = new CombinedString(kvp.Key);
                    // Keys whose first part starts with ':' are skipped. An empty first part makes
                    // the index throw, and the catch then returns null for the whole import.
                    if (combined.String1[0] == ':') { continue; } // Exclude Feedback Actions from 1.0 plugin configuration import 

                    // The strings loop builds the same action string, so an action with both an
                    // image and display names ends up as a single entry.
                    var actionName = plugin.Name.MakeActionString(combined.String1, combined.String2);
                    var action = pluginConfiguration.GetAction(actionName) ?? new PluginConfigurationAction(actionName);

                    // Set image name, library and sizes imported from 2.0 configuration
                    action.SetImage(kvp.Value.ImageName, kvp.Value.ImageLibrary);

                    // Assigning by key adds new actions and leaves existing ones in place, because
                    // the same object is stored again.
                    pluginConfiguration.Actions[action.ActionName] = action;
                }

                // Actions with strings


                var strings = plugin.Configuration2.ActionStrings.GetStrings();
                // Runs after the image loop, so display names attach to entries it created; each
                // row sets one size, and rows for Width90 and Width60 fill both fields.
                for (var i = 0; i < strings.Length; i++)
                {
                    // Create or find action for this plugin action
                    var ps = strings[i];
                    if (ps.ActionName[0] == ':') { continue; } // Exclude Feedback Actions from 1.0 plugin configuration import 

                    var actionName = plugin.Name.MakeActionString(ps.ActionName, ps.ActionParameter);
                    var action = pluginConfiguration.GetAction(actionName) ?? new PluginConfigurationAction(actionName);

                    // Set display name, sizes imported from 2.0 configuration
                    action.SetDisplayName(ps.ImageSize, ps.Text);

                    pluginConfiguration.Actions[action.ActionName] = action;
                }

                // Sorting and saving happen only on internal builds; other builds return the table
                // without writing it.
                if (Helpers.IsInternalVersion)
                {
                    pluginConfiguration.Actions.Sort();
                    pluginConfiguration.Save();
                }
                return pluginConfiguration;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "PluginConfiguration.Import");
                return null;
            }
        }

        #region Implementation details

        /// <summary>
        /// For example, postfix "Shipped" and plugin "Foo" give &lt;data
        /// dir&gt;/ConfigurationShipped/Foo.json.
        /// </summary>
        private static string GetFilePath(String postfix, String pluginName) =>
            Path.Combine(Helpers.GetZalbevanDataDirectory(), "Configuration" + postfix, pluginName + ".json");

        #endregion
    }
}
