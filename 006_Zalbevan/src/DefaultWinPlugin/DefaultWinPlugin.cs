/*
 * Connects host commands, adjustments and action images to Windows volume, media keys, screen
 * lock, menu-bar activation and monitor brightness. Load tags ungrouped actions, reads the icons,
 * subscribes to the default output device's volume changes, opens the mixer, and starts native
 * power-mode events feeding the mixer. Unload undoes these steps in reverse order. A volume change
 * makes the host re-query the volume adjustment and both volume images, which read mute and volume
 * back from the same mixer. Commands and adjustments are dispatched by name, and unknown names are
 * only traced.
 */
namespace Zalbevan.DefaultWinPlugin
{
	using System;
	using System.Threading;
	using Zalnenor;

	public class DefaultWinPlugin : Plugin
	{
		private readonly Object _activateMenuBarLockObject = new Object();

		private INativeSystemEvents _nativeSystemEvents;

		private readonly SystemActions _systemActions = new SystemActions();
		private readonly VolumeMixer _volumeMixer = new VolumeMixer();

		public DefaultWinPlugin()
		{
		}

		public override void Load()
		{
			// Only actions with an empty super-group get the desktop one, so any group an action
			// already carries is kept.
			foreach (var action in this.GetActions())
			{
				if (!action.SuperGroupName.IsNullOrEmpty())
				{
					continue;
				}

				action.SuperGroupName = GenericActions.DesktopSuperGroupName;
			}

			this.Info.Icon16x16 = EmbeddedResources.ReadImage("DefaultWinPlugin/Resources/Metadata/Icon16.png");
			this.Info.Icon32x32 = EmbeddedResources.ReadImage("DefaultWinPlugin/Resources/Metadata/Icon32.png");
			this.Info.Icon48x48 = EmbeddedResources.ReadImage("DefaultWinPlugin/Resources/Metadata/Icon48.png");
			this.Info.Icon256x256 = EmbeddedResources.ReadImage("DefaultWinPlugin/Resources/Metadata/Icon256.png");

			// The handler is attached before the mixer opens, so changes made while it opens are
			// also reported.
			_volumeMixer.DefaultOutputDevice.VolumeChanged += this.OnDeviceVolumeChanged;
			_volumeMixer.Open();

			_nativeSystemEvents = this.NativeApi.GetNativeSystemEvents();
			_nativeSystemEvents.SystemPowerModeChanged += _volumeMixer.SystemPowerModeChanged;
			_nativeSystemEvents.StartListening();
		}

		public override void Unload()
		{
			// Listening stops before the mixer's power-mode handler is detached, then the mixer
			// closes before the volume handler is removed.
			_nativeSystemEvents.StopListening();

			_nativeSystemEvents.SystemPowerModeChanged -= _volumeMixer.SystemPowerModeChanged;
			_nativeSystemEvents = null;

			_volumeMixer.Close();
			_volumeMixer.DefaultOutputDevice.VolumeChanged -= this.OnDeviceVolumeChanged;
		}

		/// <summary>
		/// Any default-device volume change refreshes the volume adjustment's value and the images
		/// of both the mute and the volume actions.
		/// </summary>
		private void OnDeviceVolumeChanged(Object sender, EventArgs e)
		{
			this.OnAdjustmentValueChanged("Windows.SystemVolume");

			this.OnActionImageChanged("Windows.SystemVolume.Mute");
			this.OnActionImageChanged("Windows.SystemVolume");
		}

		/// <summary>
		/// Taps the Menu key, with a 50 ms press between down and up. The lock is waited on for at
		/// most 25 ms and is released only if it was taken.
		/// </summary>
		private void ActivateMenuBar()
		{
			var lockTaken = false;

			try
			{
				Monitor.TryEnter(_activateMenuBarLockObject, 25, ref lockTaken);
				this.NativeMethods.SendKeyboardEvent(true, VirtualKeyCode.Menu, ModifierKey.None);
				Helpers.Sleep(50);
				this.NativeMethods.SendKeyboardEvent(false, VirtualKeyCode.Menu, ModifierKey.None);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_activateMenuBarLockObject);
				}
			};
		}

		public override void RunCommand(String commandName, string parameter)
		{
			switch (commandName)
			{
				case "Windows.Lock":
				{
					_systemActions.RunCommand(commandName);
					break;
				}
				// Both mute names toggle the mute state, so the same command mutes and then
				// unmutes.
				case "Windows.SystemVolume.Mute":
				case "Windows.SystemVolume.ToggleMute":
				{
					_volumeMixer.DefaultOutputDevice.ToggleMute();
					break;
				}
				case "Windows.SystemVolume.VolumeDown":
				{
					// A volume button moves the volume by one step per press; the dial path below
					// passes its whole diff instead.
					_volumeMixer.DefaultOutputDevice.ChangeVolume(-1);
					break;
				}
				case "Windows.SystemVolume.VolumeUp":
				{
					_volumeMixer.DefaultOutputDevice.ChangeVolume(+1);
					break;
				}
				case "Windows.PlayPause":
				{
					this.NativeMethods.MediaPlayPause();
					break;
				}
				case "Windows.Stop":
				{
					this.NativeMethods.MediaStop();
					break;
				}
				case "Windows.NextTrack":
				{
					this.NativeMethods.MediaNextTrack();
					break;
				}
				case "Windows.PreviousTrack":
				{
					this.NativeMethods.MediaPrevTrack();
					break;
				}
				case "Windows.ActivateMenuBar":
				{
					this.ActivateMenuBar();
					break;
				}
				case "Windows.DisplayBrightness":
				{
					// This command always sets active monitors to the fixed value 50, whatever the
					// parameter.
					MonitorBrightness.SetBrightness(50);
					break;
				}
				default:
				{
					Tracer.Trace("Windows.RunCommand: unknown command: " + commandName);
					break;
				}
			}
		}

		/// <summary>
		/// diff goes through unchanged: a dial turned by +3 raises brightness or volume by 3, with
		/// brightness then clamped to 0..100.
		/// </summary>
		public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
		{
			switch (adjustmentName)
			{
				case "Windows.Brightness":
				{
					MonitorBrightness.ChangeBrightness(diff);
					break;
				}
				case "Windows.SystemVolume":
				{
					_volumeMixer.DefaultOutputDevice.ChangeVolume(diff);
					break;
				}
				default:
				{
					Tracer.Trace("WindowsPlugin.ApplyAdjustment: unknown adjustment: " + adjustmentName);
					break;
				}
			}
		}

		/// <summary>
		/// Both volume names get the mute image while the default device is muted, and the normal
		/// image otherwise; other names return false.
		/// </summary>
		protected override Boolean TryGetActionLibraryImage(String actionName, String actionParameter, out String imageFileName, out String imageLibraryName)
		{
			imageFileName = null;
			imageLibraryName = null;

			switch (actionName)
			{
				case "Windows.SystemVolume.AdjustmentDefaultImage":
				case "Windows.SystemVolume.Mute":
				{
					imageFileName = _volumeMixer.DefaultOutputDevice.Mute
						? "DefaultWinPlugin/Resources/Actions/SystemVolume_Mute.png"
						: "DefaultWinPlugin/Resources/Actions/SystemVolume.png";

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only the text is set for the volume: "MUTE" while muted, otherwise the volume formatted
		/// with no decimals. The numeric value stays 0.
		/// </summary>
		protected override Boolean TryGetAdjustmentValue(String actionName, String actionParameter, out Double adjustmentValue, out String adjustmentValueString)
		{
			adjustmentValue = 0;
			adjustmentValueString = null;

			switch (actionName)
			{
				case "Windows.SystemVolume":
				{
					adjustmentValueString = _volumeMixer.DefaultOutputDevice.Mute ? "MUTE" : _volumeMixer.DefaultOutputDevice.Volume.ToString("0");
					return true;
				}
			}

			return false;
		}
	}
}
