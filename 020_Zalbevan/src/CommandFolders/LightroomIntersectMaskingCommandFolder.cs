/*
 * Builds a folder of buttons from the controller's localized mask tool dictionary and turns a
 * press into a "MaskIntersect" command. Each dictionary key becomes a button's command parameter.
 * On a press, the key is looked up again in a freshly fetched dictionary, and the matching value
 * is passed as the command argument. The folder is offered only in "MasksMode".
 */
namespace Zalbevan.CommandFolders
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	public class LightroomIntersectMaskingCommandFolder : PluginDynamicFolder
	{
		private LightroomPlugin LightroomPlugin() => this.Plugin as LightroomPlugin;

		public LightroomIntersectMaskingCommandFolder()
		{
			PluginLocalizationEngine localization = this.Plugin?.Localization;
			// Both Plugin and Localization are reached through null-conditional access, so if
			// either is missing, the raw resource value is used as the label.
			this.DisplayName = localization?.GetString(PluginResources.DisplayName_Folder_LightroomIntersectMasking) ?? PluginResources.DisplayName_Folder_LightroomIntersectMasking;
			this.GroupName = localization?.GetString(PluginResources.Name_Section_Masking) ?? PluginResources.Name_Section_Masking;

			this.SetSupportedModes(new List<String> { "MasksMode" });

			this.Navigation = PluginDynamicFolderNavigation.ButtonArea;
		}

		public override LibraryImage GetButtonLibraryImage()
		{
			return new LibraryImage(PluginLibrary.FileAssetImages.Masking_Intersect_Tool);
		}

		public override IEnumerable<String> GetButtonPressActionNames()
		{
			var actions = new List<String>();

			// Buttons appear in the dictionary's enumeration order, one per key.
			foreach (KeyValuePair<String, String> intersectTool in LightroomPlugin().Controller.GetLocalizedMaskToolsNames())
			{
				actions.Add(CreateCommandName(intersectTool.Key));
			}
			return actions;
		}

		public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize)
		{
			// The parameter is shown unchanged, so each button's label is exactly its dictionary
			// key.
			return commandParameter;
		}
		
		public override void RunCommand(String actionParameter) => this.SelectMaskAndToolByActionParameter(actionParameter);

		private void SelectMaskAndToolByActionParameter(String actionParameter)
		{
			String maskButtonTag;
			// The lookup is repeated at press time, so a key that is no longer in the dictionary
			// makes the press do nothing.
			if (LightroomPlugin().Controller.GetLocalizedMaskToolsNames().TryGetValue(actionParameter, out maskButtonTag))
			{
				this.Plugin.RunCommand("MaskIntersect", maskButtonTag);
			}
		}

		public override IEnumerable<String> GetWheelToolNames()
		{
			return new[] { "WheelToolMasking" };
		}
	}
}
