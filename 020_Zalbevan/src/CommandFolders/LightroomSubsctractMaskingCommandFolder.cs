/*
 * Builds a folder of buttons from the controller's localized mask tool dictionary and turns a
 * press into a "MaskSubtract" command carrying the matching dictionary value. Each key is used
 * both as the button's command parameter and as its label. On a press, the key is looked up again
 * in a fresh dictionary. The folder is offered only in "MasksMode" and shows the subtract tool
 * image.
 */
namespace Zalbevan.CommandFolders
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	public class LightroomSubsctractMaskingCommandFolder : PluginDynamicFolder
	{
		private LightroomPlugin LightroomPlugin() => this.Plugin as LightroomPlugin;

		public LightroomSubsctractMaskingCommandFolder()
		{
			PluginLocalizationEngine localization = this.Plugin?.Localization;
			// If Plugin or its Localization is null, the raw resource strings are used as the
			// group and display names.
			this.GroupName = localization?.GetString(PluginResources.Name_Section_Masking) ?? PluginResources.Name_Section_Masking;
			this.DisplayName = localization?.GetString(PluginResources.DisplayName_Folder_LightroomSubsctractMasking) ?? PluginResources.DisplayName_Folder_LightroomSubsctractMasking;

			this.SetSupportedModes(new List<String> { "MasksMode" });

			this.Navigation = PluginDynamicFolderNavigation.ButtonArea;
		}

		public override LibraryImage GetButtonLibraryImage()
		{
			return new LibraryImage(PluginLibrary.FileAssetImages.Masking_Subtract_Tool);
		}

		public override IEnumerable<String> GetButtonPressActionNames()
		{
			var actions = new List<String>();

			// One button per key, in the dictionary's enumeration order.
			foreach (KeyValuePair<String, String> subtractTool in LightroomPlugin().Controller.GetLocalizedMaskToolsNames())
			{
				actions.Add(CreateCommandName(subtractTool.Key));
			}
			return actions;
		}

		public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize)
		{
			// Returning the parameter unchanged makes the label equal to the dictionary key.
			return commandParameter;
		}

		public override void RunCommand(String actionParameter) => this.SelectMaskAndToolByActionParameter(actionParameter);

		private void SelectMaskAndToolByActionParameter(String actionParameter)
		{
			String maskButtonTag;
			// A key missing from the freshly fetched dictionary leaves the press without effect,
			// so no command is sent.
			if (LightroomPlugin().Controller.GetLocalizedMaskToolsNames().TryGetValue(actionParameter, out maskButtonTag))
			{
				this.Plugin.RunCommand("MaskSubtract", maskButtonTag);
			}
		}

		public override IEnumerable<String> GetWheelToolNames()
		{
			// The masking wheel tool; the tool list itself is shared with the intersect
			// folder.
			return new[] { "WheelToolMasking" };
		}
	}
}
