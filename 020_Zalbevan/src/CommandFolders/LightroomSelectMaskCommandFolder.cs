/*
 * Lists the controller's current masks as buttons, and on a press sends a select-mask event
 * carrying that mask's id. Listing fetches the masks, caches them in _masks and uses each mask
 * name as the command parameter. A press resolves the name back to an id through that cache, so it
 * depends on an earlier listing call. No buttons are produced when the plugin is absent or there
 * are no masks.
 */
namespace Zalbevan.CommandFolders
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	public class LightroomSelectMaskCommandFolder : PluginDynamicFolder
	{
		/// <summary>
		/// Replaced only when a listing finds at least one mask; an empty or null result keeps the
		/// previous cache.
		/// </summary>
		private List<Mask> _masks;

		private LightroomPlugin GetPlugin() => this.Plugin as LightroomPlugin;

		public LightroomSelectMaskCommandFolder()
		{
			PluginLocalizationEngine localization = this.Plugin?.Localization;
			this.DisplayName = localization?.GetString(PluginResources.DisplayName_Folder_LightroomSelectMask) ?? PluginResources.DisplayName_Folder_LightroomSelectMask;
			this.GroupName = localization?.GetString(PluginResources.Name_Section_LightroomTools) ?? PluginResources.Name_Section_LightroomTools;

			this.SetSupportedModes(new List<String> { "MasksMode" });

			this.Navigation = PluginDynamicFolderNavigation.ButtonArea;
		}

		public override IEnumerable<String> GetButtonPressActionNames()
		{
			var actions = new List<String>();
			var plugin = this.GetPlugin();
			if (plugin == null)
			{
				return actions;
			}
			var masks = plugin.Controller.GetMasks(true);
			// The null-conditional check treats a null list and an empty list alike.
			var hasMasks = masks?.Any() == true;
			if (!hasMasks)
			{
				return actions;
			}
			// The list is cached here so TryGetMaskId can map a pressed name back to its id later.
			this._masks = masks;

			foreach (var mask in masks)
			{
				actions.Add(this.CreateCommandName(mask.Name));
			}

			return actions;
		}

		public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize)
		{
			return commandParameter;
		}
		public override void RunCommand(String actionParameter) => this.SelectMaskAndToolByActionParameter(actionParameter);

		private void SelectMaskAndToolByActionParameter(String actionParameter)
		{
			// The name is resolved before the plugin is checked, so an unknown name returns
			// without further work.
			if (this.TryGetMaskId(actionParameter, out var maskId))
			{
				var plugin = this.GetPlugin();
				if (plugin == null)
				{
					return;
				}

				try
				{
					plugin.RunCommand(LightroomController.EVENT_SELECT_MASK, maskId);
				}
				catch
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Walks the cached masks and returns the id of the first mask whose name matches. With
		/// duplicate names, every such button selects the first mask's id; on no match, maskId
		/// stays empty and the result is false.
		/// </summary>
		private Boolean TryGetMaskId(String actionParameter, out String maskId)
		{
			maskId = String.Empty;

			var name = actionParameter;

			foreach (var mask in this._masks)
			{
				// String equality here is ordinal and case-sensitive, so names that differ only in
				// case do not match.
				if (mask.Name == name)
				{
					maskId = mask.Id;
					return true;
				}
			}
			return false;
		}

		public override IEnumerable<String> GetWheelToolNames()
		{
			return new[] { "WheelToolMasking" };
		}
	}
}
