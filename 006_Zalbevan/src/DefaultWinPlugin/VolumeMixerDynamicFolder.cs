/*
 * Shows one mixing folder for either audio input or audio output, chosen by a constructor flag.
 * Load takes the shared VolumeMixer from VolumeMixerSingleton and keeps the default device and
 * application list for that direction; Unload drops them and releases the instance. Activate
 * subscribes to their change events and Deactivate removes the same handlers; those events refresh
 * either the action lists or one item's image and value. Each item's Id is the action parameter: a
 * button press toggles mute, and encoder rotation changes volume. Three device types get a fixed
 * grid padded with null slots.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class VolumeMixerDynamicFolder : PluginDynamicFolder
    {
        /// <summary>
        /// Set once in the constructor; it chooses the titles, the button image and which device
        /// and application list Load picks.
        /// </summary>
        private readonly Boolean _isInput;

        private VolumeMixer _volumeMixer;
        private VolumeMixerDefaultDevice _defaultDevice;
        private VolumeMixerApplications _applications;

        public VolumeMixerDynamicFolder(Boolean isInput) : base()
        {
            this._isInput = isInput;

            this.DisplayName = this._isInput ? "Audio input" : "Audio output";
            this.Description = this._isInput ? "Lets you control the audio input level and other audio input sources"
                                             : "Lets you control the output volume and other audio sources";
        }

        public override Boolean Load()
        {
            this._volumeMixer = VolumeMixerSingleton.GetInstance();
            // When no mixer is available, Load fails and _defaultDevice and _applications stay
            // null, which the Activate and Deactivate guards allow for.
            if (this._volumeMixer == null)
            {
                return false;
            }

            this._defaultDevice = this._isInput ? this._volumeMixer.DefaultInputDevice :
                                                  this._volumeMixer.DefaultOutputDevice;
            this._applications = this._isInput ? this._volumeMixer.InputApplications :
                                                 this._volumeMixer.OutputApplications;
            return true;
        }

        public override Boolean Unload()
        {
            this._defaultDevice = null;
            this._applications = null;
            this._volumeMixer = VolumeMixerSingleton.ReleaseInstance();
            return true;
        }

        /// <summary>
        /// Calls must alternate with Deactivate: each extra Activate adds another subscription per
        /// handler, so every event would run the handlers once more.
        /// </summary>
        public override Boolean Activate()
        {
            if (this._defaultDevice != null)
            {
                this._defaultDevice.DeviceChanged += this.OnItemsChanged;
                this._defaultDevice.PropertiesChanged += this.OnItemPropertiesChanged;
                this._defaultDevice.VolumeChanged += this.OnVolumeChanged;
            }

            if (this._applications != null)
            {
                this._applications.ApplicationsChanged += this.OnItemsChanged;
                this._applications.PropertiesChanged += this.OnItemPropertiesChanged;
                this._applications.VolumeChanged += this.OnVolumeChanged;
            }

            return true;
        }

        public override Boolean Deactivate()
        {
            if (this._defaultDevice != null)
            {
                this._defaultDevice.DeviceChanged -= this.OnItemsChanged;
                this._defaultDevice.PropertiesChanged -= this.OnItemPropertiesChanged;
                this._defaultDevice.VolumeChanged -= this.OnVolumeChanged;
            }

            if (this._applications != null)
            {
                this._applications.ApplicationsChanged -= this.OnItemsChanged;
                this._applications.PropertiesChanged -= this.OnItemPropertiesChanged;
                this._applications.VolumeChanged -= this.OnVolumeChanged;
            }

            return true;
        }

        private static readonly LibraryImage DefaultLibraryImage = new LibraryImage("volumemixer_color48");

        /// <summary>
        /// The set of items changed, so both the button and encoder name lists are flagged. The
        /// discarded call still runs GetIds, which builds its list at once and reads GetAll.
        /// </summary>
        private void OnItemsChanged(Object sender, EventArgs e)
        {
            this.ButtonActionNamesChanged();
            this.EncoderActionNamesChanged();
            _ = this.GetEncoderPressActionNames(DeviceType.All);
        }

        /// <summary>
        /// A property change refreshes the same image and value as a volume change, for the item id
        /// carried in the event.
        /// </summary>
        private void OnItemPropertiesChanged(Object sender, VolumeMixerItemEventArgs e) =>
            this.OnVolumeChanged(sender, e);

        private void OnVolumeChanged(Object sender, VolumeMixerItemEventArgs e)
        {
            this.CommandImageChanged(e.Id);
            this.AdjustmentImageChanged(e.Id);
            this.AdjustmentValueChanged(e.Id);
        }

        public override LibraryImage GetButtonLibraryImage() =>
            new LibraryImage(this._isInput ? "volumemixer_color48_input" : "volumemixer_color48_speaker");

        public override PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType) =>
            PluginDynamicFolderNavigation.ButtonArea;

        public override IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType)
        {
            // Other devices get exactly the encoder press list. The three grid devices get it
            // rearranged into fixed slots.
            var isCt = this.IsCtOrLiveDevice(deviceType);
            if (!isCt)
            {
                return this.GetEncoderPressActionNames(deviceType);
            }

            var items = this.GetEncoderPressActionNames(deviceType).ToList();

            // GetIds left the device in slot 0 here; inserting null at 1 leaves slot 1 empty and
            // shifts every later entry one step right.
            if (items.Count >= 21)
            {
                items.Insert(1, null);
            }
            else
            {
                // With exactly 20 entries from GetIds, padding to 24 and the five swaps empty
                // slots 0, 1, 4 and 10. They move the entries from 0, 1 and 10 to 20, 21 and 22,
                // and the default device from slot 4 to slot 23.
                while (items.Count < 24)
                {
                    items.Add(null);
                }

                items.Swap(0, 20);
                items.Swap(21, 0);
                items.Swap(1, 21);
                items.Swap(22, 10);
                items.Swap(4, 23);
            }

            return items;
        }

        /// <summary>
        /// Press names and rotate names come from the same id list, so position i in each refers to
        /// the same item.
        /// </summary>
        public override IEnumerable<String> GetEncoderPressActionNames(DeviceType deviceType) =>
            this.GetIds(deviceType).Select(id => this.CreateCommandName(id));

        public override IEnumerable<String> GetEncoderRotateActionNames(DeviceType deviceType) =>
            this.GetIds(deviceType).Select(id => this.CreateAdjustmentName(id));

        public override IEnumerable<String> GetWheelToolNames() => new[] { "LPC::TOOL:ZOOM" };

        /// <summary>
        /// Order is the default device first, then system-sounds applications, then all other
        /// applications, each group in GetAll order.
        /// </summary>
        private IEnumerable<String> GetIds(DeviceType deviceType)
        {
            var items = new List<String>();
            items.Add(this._defaultDevice.Id);

            var applications = this._applications.GetAll();
            foreach (var application in applications)
            {
                if (application.IsSystemSounds)
                {
                    items.Add(application.Id);
                }
            }

            foreach (var application in applications)
            {
                if (!application.IsSystemSounds)
                {
                    items.Add(application.Id);
                }
            }

            var isCt = this.IsCtOrLiveDevice(deviceType);
            // Grid devices get at least 20 slots. The swap runs only at exactly 20: the device
            // plus 3 applications is padded with 16 nulls, then the device moves to slot 4 and
            // null to slot 0. With 25 ids the device stays at slot 0.
            if (isCt)
            {
                while (items.Count < 20)
                {
                    items.Add(null);
                }

                // Moves the default device from slot 0 to slot 4.
                if (items.Count <= 20)
                {
                    items.Swap(0, 4);
                }
            }

            return items;
        }

        private Boolean IsCtOrLiveDevice(DeviceType deviceType) =>
            deviceType.IsRalvivio0() || deviceType.IsZalbevan30() || deviceType.IsZalbevan40();

        /// <summary>
        /// The label names the action a press performs, so a muted item reads "Un-mute" plus its
        /// name. Unknown ids give null.
        /// </summary>
        public override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            if (!this.TryGetItem(actionParameter, out var item))
            {
                return null;
            }

            if (item.Mute)
            {
                return $"{"Un-mute"} {item.DisplayName}";
            }

            return $"{"Mute"} {item.DisplayName}";
        }

        public override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            if (this.TryGetItem(actionParameter, out var item) && item.Icon != null)
            {
                // Unlike the display name, the caption states the current state ("Muted") when
                // muted.
                return BitmapBuilder.CreateActionImage(imageSize, item.Icon, item.Mute ? "Muted" : "Mute");
            }

            return null;
        }

        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            if (!this.TryGetItem(actionParameter, out var item))
            {
                return null;
            }

            return item.DisplayName;
        }

        /// <summary>
        /// The fallback library image is used when the item is unknown or has no icon; otherwise
        /// GetAdjustmentImage supplies the bitmap.
        /// </summary>
        public override LibraryImage GetAdjustmentLibraryImage(String actionParameter) =>
            this.GetItem(actionParameter)?.Icon == null ? DefaultLibraryImage : null;

        public override BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize)
        {
            if (!this.TryGetItem(actionParameter, out var item))
            {
                return null;
            }

            return BitmapImage.FromArray(item.Icon);
        }

        /// <summary>
        /// Gives null for an unknown id and "Muted" while muted. Otherwise the volume is formatted
        /// with no decimals, so a fractional value is rounded to a whole number.
        /// </summary>
        public override String GetAdjustmentValue(String actionParameter) =>
            !this.TryGetItem(actionParameter, out var item) ? (String)null : item.Mute ? "Muted" : item.Volume.ToString("0");

        public override void RunCommand(String actionParameter)
        {
            // Unknown ids do nothing. Only a default-device toggle also refreshes the whole mixer.
            this.GetItem(actionParameter)?.ToggleMute();

            if (this.IsDeviceVolume(actionParameter))
            {
                this._volumeMixer.Refresh();
            }
        }

        /// <summary>
        /// diff is passed unchanged to ChangeVolume; unknown ids are ignored.
        /// </summary>
        public override void ApplyAdjustment(String actionParameter, Int32 diff) =>
            this.GetItem(actionParameter)?.ChangeVolume(diff);

        private Boolean IsDeviceVolume(String actionParameter) =>
            actionParameter.EqualsNoCase(this._defaultDevice.Id);

        private Boolean TryGetItem(String actionParameter, out VolumeMixerItem item)
        {
            // The default device is checked before the application list, so an application with
            // the same id as the device is never returned.
            if (this.IsDeviceVolume(actionParameter))
            {
                item = this._defaultDevice;
                return true;
            }

            if (this._applications.TryGetOne(actionParameter, out var application))
            {
                item = application;
                return true;
            }

            item = null;
            return false;
        }

        private VolumeMixerItem GetItem(String actionParameter) =>
            !this.TryGetItem(actionParameter, out var item) ? null : item;
    }
}
