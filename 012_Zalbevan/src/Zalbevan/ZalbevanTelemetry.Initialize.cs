namespace Zalbevan
{
    using System;
    using System.IO;

    using Microsoft.ApplicationInsights;
    using Microsoft.ApplicationInsights.Channel;
    using Microsoft.ApplicationInsights.Extensibility;

    /// <summary>
    /// The set-up of the telemetry client. No telemetry service stands here: the key is a
    /// placeholder and the channel sends nothing, so items go at most to the local JSON log.
    /// </summary>
    public partial class ZalbevanTelemetry
    {
        private const String PlaceholderInstrumentationKey = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Names of the properties that device events carry.
        /// </summary>
        public static class PropertyKey
        {
            public const String CpuId = nameof(CpuId);
            public const String CpuIdString = nameof(CpuIdString);
            public const String DbgMcuRegister = nameof(DbgMcuRegister);
            public const String DbgMcuRegisterString = nameof(DbgMcuRegisterString);
            public const String DeviceAdapter = nameof(DeviceAdapter);
            public const String DeviceId = nameof(DeviceId);
            public const String DeviceMediaType = nameof(DeviceMediaType);
            public const String DeviceSubtype = nameof(DeviceSubtype);
            public const String DeviceType = nameof(DeviceType);
            public const String FirmwareVersion = nameof(FirmwareVersion);
            public const String HasKiss = nameof(HasKiss);
            public const String IsBluetoothAvailable = nameof(IsBluetoothAvailable);
            public const String IsBluetoothConnection = nameof(IsBluetoothConnection);
            public const String IsBluetoothEnabled = nameof(IsBluetoothEnabled);
            public const String IsDirectDraw = nameof(IsDirectDraw);
            public const String IsFlashDriveAvailable = nameof(IsFlashDriveAvailable);
            public const String IsFlashDriveEnabled = nameof(IsFlashDriveEnabled);
            public const String IsMidiAvailable = nameof(IsMidiAvailable);
            public const String IsMidiEnabled = nameof(IsMidiEnabled);
            public const String IsUsbConnection = nameof(IsUsbConnection);
            public const String McuIdString = nameof(McuIdString);
            public const String SerialNumber = nameof(SerialNumber);
        }

        /// <summary>
        /// Reads the opt-in and the consent from the settings (both off by default), turns the JSON
        /// log on when the tool's "telemetrymessages" marker file exists, and builds the client.
        /// </summary>
        private void InitializeTelemetry()
        {
            this.IsEnabled = ZalbevanSettings.Instance.Get(ZalbevanSettingsProperties.TelemetryEnabled, false);
            this.PersonalDataConsent = ZalbevanSettings.Instance.Get(ZalbevanSettingsProperties.TelemetryPersonalDataConsent, false);

            // The marker file that the tool (018) reads for its "Log telemetry data" switch.
            var markerFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalbevan", "CoreConfiguration$telemetrymessages");
            if (File.Exists(markerFilePath))
            {
                var logDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), "Telemetry");
                if (IoHelpers.EnsureDirectoryExists(logDirectoryPath))
                {
                    this._logDirectoryPath = logDirectoryPath;
                }
            }

            var configuration = new TelemetryConfiguration(PlaceholderInstrumentationKey, new LocalTelemetryChannel());
            configuration.TelemetryProcessorChainBuilder.Use(next => new ZalbevanTelemetryProcessor(next, this)).Build();
            this._telemetryClient = new TelemetryClient(configuration);

            Tracer.Trace($"{nameof(ZalbevanTelemetry)}: enabled {this.IsEnabled}, consent {this.PersonalDataConsent}, log '{this._logDirectoryPath}'");
        }

        /// <summary>
        /// The end of the pipeline: it sends nothing anywhere.
        /// </summary>
        private sealed class LocalTelemetryChannel : ITelemetryChannel
        {
            public Boolean? DeveloperMode { get; set; }

            public String EndpointAddress { get; set; }

            public void Send(ITelemetry item)
            {
            }

            public void Flush()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
