/*
 * Exposes the current device's parameters as dial adjustments and button commands, and rebuilds
 * those lists whenever the plugin reports a device change. Each action name is built as
 * "DisplayName: Value". GetDisplayNameOrValue splits that string so the display calls show the
 * name part and the run calls pass the value part to the plugin. Load subscribes to device changes
 * and Unload removes that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan.AbletonPlugin.Implementations
{
	public class DeviceDynamicFolder : PluginDynamicFolder
	{
		/// <summary>
		/// Starts as an empty device and is replaced on each DeviceChanged event; the getters' null
		/// checks also cover a null device from the event.
		/// </summary>
		private AbletonDevice _device;

		private const string ResetEncoderPrefix = "encoderReset";

		public DeviceDynamicFolder()
		{
			base.DisplayName = "Devices";
			base.GroupName = "Ableton";
			base.UnsupportedDevices = (DeviceType)0x4B;
			base.Navigation = PluginDynamicFolderNavigation.None;
			_device = new AbletonDevice();
		}

		public override bool Load()
		{
			((AbletonPlugin)base.Plugin).DeviceChanged += OnDeviceChanged;
			return base.Load();
		}

		public override bool Unload()
		{
			((AbletonPlugin)base.Plugin).DeviceChanged -= OnDeviceChanged;
			return base.Unload();
		}

		private void OnDeviceChanged(object sender, AbletonDevice device)
		{
			_device = device;
			// Raised only after _device is replaced, so the lists rebuilt by the getters below
			// reflect the new device.
			ButtonActionNamesChanged();
			EncoderActionNamesChanged();
		}

		public override IEnumerable<string> GetEncoderRotateActionNames()
		{
			return (from t in _device?.CurrentDeviceEncoders ?? new PluginActionParameter[0]
				select t.DisplayName + ": " + t.Value).Select(base.CreateAdjustmentName).ToList();
		}

		public override IEnumerable<string> GetEncoderPressActionNames()
		{
			// The marker sits right before the value, as in "Volume: encoderReset5", so RunCommand
			// can tell a reset from a plain command.
			return (from t in _device?.CurrentDeviceEncoders ?? new PluginActionParameter[0]
				select t.DisplayName + ": encoderReset" + t.Value).Select(base.CreateCommandName).ToList();
		}

		public override IEnumerable<string> GetButtonPressActionNames()
		{
			return (_device?.CurrentDeviceButtons ?? new PluginActionParameter[0]).Select((PluginActionParameter device) => base.CreateCommandName(device.DisplayName + ": " + device.Value)).ToArray();
		}

		public override string GetCommandDisplayName(string actionParameter, PluginImageSize imageSize)
		{
			return GetDisplayNameOrValue(isGetDisplayName: true, actionParameter);
		}

		public override string GetAdjustmentDisplayName(string actionParameter, PluginImageSize imageSize)
		{
			return GetDisplayNameOrValue(isGetDisplayName: true, actionParameter);
		}

		public override IEnumerable<string> GetWheelToolNames()
		{
			return new string[1] { "Ableton: Navigate Tool" };
		}

		public override void ApplyAdjustment(string actionParameter, int diff)
		{
			string displayNameOrValue = GetDisplayNameOrValue(isGetDisplayName: false, actionParameter);
			base.Plugin.ApplyAdjustment("ableton.adjust.parameter", displayNameOrValue, diff);
		}

		public override void RunCommand(string commandParameter)
		{
			string displayNameOrValue = GetDisplayNameOrValue(isGetDisplayName: false, commandParameter);
			if (!displayNameOrValue.StartsWith("encoderReset"))
			{
				base.Plugin.RunCommand("ableton.command.parameter", displayNameOrValue);
				return;
			}
			// Removing exactly the prefix length leaves the value, so "encoderReset5" sends "5".
			base.Plugin.RunCommand("ableton.command.resetEncoder", displayNameOrValue.Remove(0, "encoderReset".Length));
		}

		private static string GetDisplayNameOrValue(bool isGetDisplayName, string parameter)
		{
			// "Volume: 5" splits to ["Volume", "5"]: the display call returns "Volume" and the
			// value call returns "5". Without ": ", the display name is empty and the value is the
			// whole string.
			string[] array = parameter.Split(new string[1] { ": " }, StringSplitOptions.None);
			if (!isGetDisplayName)
			{
				if (array.Length > 1)
				{
					return array[1];
				}
				return parameter;
			}
			if (array.Length <= 1)
			{
				return string.Empty;
			}
			return array[0];
		}
	}
}
