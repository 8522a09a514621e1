/*
 * Builds and sends telemetry events that describe connected devices, with one Track/Create pair
 * for each of three device families. Each Track wrapper calls its Create method, then Track on the
 * result, and logs any exception instead of passing it on. Each Create method starts from
 * CreateDeviceInfoEvent, which adds the common type, id, firmware and serial properties, then
 * appends family-specific ones. Values treated as personal data (serial number, MCU id, user id)
 * go through the consent helpers at the end, which return them unchanged, return
 * InstanceUniqueId's salted hash, or return null, depending on PersonalDataConsent.
 */
namespace Zalbevan
{
    using System;
    using global::EvteFen;
    using global::EvteFen.Devices;
    using global::EvteFen.Devices.Zalbevan1Devices;
    using global::EvteFen.Devices.RalvivioDevices;
    using global::EvteFen.Devices.Zalbevan3Devices;

    public static class ZalbevanDeviceTelemetryExtensions
    {
        public static void TrackDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, Zalbevan1Device device)
        {
            try
            {
                // If building the event failed, CreateDeviceEvent returns a bare fallback event,
                // and that event is what gets tracked here.
                zalbevanTelemetry.CreateDeviceEvent(telemetryEventType, device)?.Track();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "TrackDeviceEvent - Exception");
            }
        }

        public static ZalbevanTelemetryEvent CreateDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, Zalbevan1Device device)
        {
            ZalbevanTelemetryEvent telemetryEvent = null;

            try
            {
                telemetryEvent = CreateDeviceInfoEvent(zalbevanTelemetry, telemetryEventType, device);
                // SubType is added after the common properties; the Zalbevan3 overload adds
                // DeviceModel at this point instead.
                telemetryEvent.AddProperty("SubType", device.SubType.ToString());
            }
            catch (Exception e)
            {
                Tracer.Error(e, "CreateDeviceEvent - Exception");
                // Any exception while adding properties, for example from a null device, discards
                // the partly filled event; the replacement comes from the parameterless
                // constructor, so it carries none of the device properties.
                telemetryEvent = new ZalbevanTelemetryEvent();
            }

            return telemetryEvent;
        }

        public static void TrackDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, RalvivioDevice device)
        {
            try
            {
                zalbevanTelemetry.CreateDeviceEvent(telemetryEventType, device)?.Track();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "TrackDeviceEvent - Exception");
            }
        }

        public static ZalbevanTelemetryEvent CreateDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, RalvivioDevice device)
        {
            ZalbevanTelemetryEvent telemetryEvent = null;

            try
            {
                telemetryEvent = CreateDeviceInfoEvent(zalbevanTelemetry, telemetryEventType, device);
                telemetryEvent.AddProperty("SubType", device.SubType.ToString());
                telemetryEvent.AddProperty("MediaType", device.MediaType.ToString());
                // Adapter and HardwareInfo may be null; the null-conditional operators then pass a
                // null value instead of throwing, so one missing part does not lose the whole
                // event.
                telemetryEvent.AddProperty("Adapter", device.Adapter?.Name);
                telemetryEvent.AddProperty("McuId", device.HardwareInfo?.CpuId.ToString());
                telemetryEvent.AddProperty("McuIdHex", device.HardwareInfo?.CpuIdString);
                telemetryEvent.AddProperty("McuDebugId", device.HardwareInfo?.DbgMcuRegister.ToString());
                telemetryEvent.AddProperty("McuDebugIdHex", device.HardwareInfo?.DbgMcuRegisterString);
                // GetMcuIdString gates this value on PersonalDataConsent and gives the salted hash
                // of McuIdString when consent is absent.
                telemetryEvent.AddProperty("McuId", zalbevanTelemetry.GetMcuIdString(device));
                telemetryEvent.AddProperty("HasWheel", device.HasWheel.ToString());
                telemetryEvent.AddProperty("SupportsBluetooth", device.IsBluetoothAvailable.ToString());
                telemetryEvent.AddProperty("IsBluetoothConnection", device.IsBluetoothConnection.ToString());
                telemetryEvent.AddProperty("BluetoothEnabled", device.IsBluetoothEnabled().ToString());
                telemetryEvent.AddProperty("SupportsDirectDraw", device.IsDirectDraw.ToString());
                telemetryEvent.AddProperty("SupportsFlashDrive", device.IsFlashDriveAvailable.ToString());
                telemetryEvent.AddProperty("FlashDriveEnabled", device.IsFlashDriveEnabled().ToString());
                telemetryEvent.AddProperty("SupportsMidi", device.IsMidiAvailable.ToString());
                telemetryEvent.AddProperty("MidiEnabled", device.IsMidiEnabled().ToString());
                telemetryEvent.AddProperty("IsUsbConnection", device.IsUsbConnection.ToString());
                telemetryEvent.AddProperty("VibraCore", device.GetVibraWaveformIndex().ToString());
                // This value comes from the global settings instance, not from the device.
                telemetryEvent.AddProperty("AlwaysShowEncoderPage", ZalbevanSettings.Instance.GetAlwaysShowEncoderPage().ToString());
            }
            catch (Exception e)
            {
                Tracer.Error(e, "CreateDeviceEvent - Exception");
                telemetryEvent = new ZalbevanTelemetryEvent();
            }

            return telemetryEvent;
        }

        public static void TrackDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, Zalbevan3Device device)
        {
            try
            {
                zalbevanTelemetry.CreateDeviceEvent(telemetryEventType, device)?.Track();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "TrackDeviceEvent - Exception");
            }
        }

        public static ZalbevanTelemetryEvent CreateDeviceEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, Zalbevan3Device device)
        {
            ZalbevanTelemetryEvent telemetryEvent = null;

            try
            {
                telemetryEvent = CreateDeviceInfoEvent(zalbevanTelemetry, telemetryEventType, device);
                telemetryEvent.AddProperty("DeviceModel", device.DeviceModel);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "CreateDeviceEvent - Exception");
                telemetryEvent = new ZalbevanTelemetryEvent();
            }

            return telemetryEvent;
        }

        private static ZalbevanTelemetryEvent CreateDeviceInfoEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType, DeviceInfo device)
        {
            // The event is bound to the telemetry instance and event type here; the Create
            // overloads only append properties to it.
            var telemetryEvent = new ZalbevanTelemetryEvent(zalbevanTelemetry, telemetryEventType);
            telemetryEvent.AddProperty("DeviceType", device.Type.ToString());
            telemetryEvent.AddProperty("DeviceId", device.DeviceId);
            telemetryEvent.AddProperty("FirmwareVersion", device.FirmwareVersionString);
            // This reads from the static Instance, not from the zalbevanTelemetry argument.
            telemetryEvent.AddProperty("SerialNumber", ZalbevanTelemetry.Instance.GetSerialNumberString(device));
            return telemetryEvent;
        }

        /// <summary>
        /// A serial number is considered personal data. It has to be hashed unless Zalbevan customer has explicitly
        /// given us the permission to collect it.
        /// </summary>
        public static string GetSerialNumberString(this ZalbevanTelemetry zalbevanTelemetry, DeviceInfo device)
        {
            // Without consent, three cases are checked in order: a serial made only of zeros, a
            // 24-character serial starting with 00010000, and every other serial.
            if (!zalbevanTelemetry.PersonalDataConsent)
            {
                // Determine whether the serial number consists of zeros only
                var identical = true;
                var serial = device.SerialNumberString;

                for (var i = 0; i < serial.Length; i += 1)
                {
                    if (serial[i] != '0')
                    {
                        identical = false;
                        break;
                    }
                }

                // A serial made only of '0' characters is returned before both the rewrite and the
                // hash below.
                if (identical)
                {
                    return device.SerialNumberString;
                }

                if (device.SerialNumberString?.Length == 24 && device.SerialNumberString.StartsWithNoCase("00010000"))
                {
                    var str = new System.Text.StringBuilder(device.SerialNumberString);

                    // Removes the five characters at indexes 8–12 and inserts eight in their
                    // place, so a 24-character serial becomes 27 characters: the first eight and
                    // the last eleven are kept, with 00000002 between them.
                    str.Remove(8, 5);
                    str.Insert(8, "00000002");

                    return str.ToString();
                }
                else
                {
                    // Every other serial is replaced by InstanceUniqueId's salted hash, so this
                    // method does not return the raw value.
                    return InstanceUniqueId.Instance.GetSaltedHash(device.SerialNumberString);
                }
            }
            else
            {
                return device.SerialNumberString;
            }
        }

        /// <summary>
        /// Follows the same consent rule as the serial number but without its special cases: the
        /// raw McuIdString with consent, otherwise its salted hash.
        /// </summary>
        public static string GetMcuIdString(this ZalbevanTelemetry zalbevanTelemetry, RalvivioDevice device) => zalbevanTelemetry.PersonalDataConsent ? device.McuIdString : InstanceUniqueId.Instance.GetSaltedHash(device.McuIdString);

        public static string GetUserIdString(this ZalbevanTelemetry zalbevanTelemetry, EvteFen evteFen)
        {
            // Without consent no user id is given at all, not even a hash; with consent the result
            // is still null when the cloud manager has no UserInfo.
            if (!zalbevanTelemetry.PersonalDataConsent)
            {
                return null;
            }

            return evteFen.CloudManager.UserInfo?.Id;
        }
    }
}
