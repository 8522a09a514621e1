using System;
using System.Linq;
using System.Threading.Tasks;
using EvteFen.Devices.Zalbevan1Devices;

namespace Zalbevan
{
	// The service core: brings up the settings, the localisation, the plugins, the layouts, the
	// devices and the REST host on Start, and takes them down on Stop.
	public class EvteFen
	{
		public EvteFen(INativeApi nativeApi)
		{
			_nativeApi = nativeApi;
		}

		private readonly INativeApi _nativeApi;
		private RestApiManager _restApiManager;

		public LocalizationManager LocalizationManager { get; private set; }

		public PluginManager PluginManager { get; private set; }

		public LayoutManager LayoutManager { get; private set; }

		public ZalbevanDevice1Manager DeviceManager { get; private set; }

		public CloudManager CloudManager { get; } = new CloudManager();

		public int RestApiPort => _restApiManager?.RestApiPort ?? 0;

		// This service hosts plugins of both API generations.
		public ZalbevanSoftwareType SoftwareType => ZalbevanSoftwareType.PluginApiV2;

		public Version Version => Helpers.ZalbevanSoftwareVersion;

		public bool KeyboardMode
		{
			get => ZalbevanSettings.Instance.Get("KeyboardMode", false);
			set => ZalbevanSettings.Instance.Set("KeyboardMode", value);
		}

		// The device control that works as a shift key for the others.
		public DeviceControlCode SecondaryFunctionButton
		{
			get => Enum.TryParse(ZalbevanSettings.Instance.Get("SecondaryFunctionButton", ""), out DeviceControlCode code) ? code : DeviceControlCode.None;
			set => ZalbevanSettings.Instance.Set("SecondaryFunctionButton", value.ToString());
		}

		public bool DisableWhenNoActivePlugin
		{
			get => ZalbevanSettings.Instance.Get("DisableWhenNoActivePlugin", false);
			set => ZalbevanSettings.Instance.Set("DisableWhenNoActivePlugin", value);
		}

		// What the update check found: its result, and the latest version with its download address.
		public object SoftwareUpdateInfo => new { Result = _updateCheckResult.ToString(), _updateChecker.Version, _updateChecker.DownloadUrl };

		private readonly SoftwareUpdateChecker _updateChecker = new SoftwareUpdateChecker();
		private SoftwareUpdateCheckResult _updateCheckResult = SoftwareUpdateCheckResult.NotAvailable;

		public PluginActionParameter[] GetActionParameterValues(Plugin plugin, string actionName)
		{
			return plugin?.GetActionParameterValues(actionName) ?? new PluginActionParameter[0];
		}

		public PluginActionParameter GetActionParameterValue(Plugin plugin, string actionName, string actionParameter)
		{
			return GetActionParameterValues(plugin, actionName).FirstOrDefault(p => p.Value == actionParameter);
		}

		public void Start()
		{
			Tracer.Trace("Starting Zalbevan core");

			LocalizationManager = new LocalizationManager();

			PluginManager = new PluginManager(_nativeApi);
			PluginManager.LoadPlugins();

			LayoutManager = new LayoutManager(PluginManager);
			LayoutManager.Load();

			DeviceManager = new ZalbevanDevice1Manager(_nativeApi);
			DeviceManager.Start();

			_restApiManager = new RestApiManager(new RestApiContext(this, PluginManager, LayoutManager, DeviceManager));
			_restApiManager.Start();

			Task.Factory.StartNew(() => _updateCheckResult = _updateChecker.IsUpdateAvailable(SoftwareType, Version.ToString()));

			Tracer.Trace("Zalbevan core started");
		}

		public void Stop()
		{
			Tracer.Trace("Stopping Zalbevan core");
			_restApiManager?.Stop();
			DeviceManager?.Dispose();
			PluginManager?.UnloadPlugins();
			Tracer.Trace("Zalbevan core stopped");
		}

		// The device emulator is the stand-in device program beside the service, announced as a Ralvivio device.
		public void StartRalvivioDeviceEmulator()
		{
			Helpers.StartZalbevanExecutable("DeviceStandIn.exe", DeviceType.Ralvivio.ToString());
		}

		// Writes the HTML list of the current device's actions, all of them or the assigned ones only.
		public void ListAllActions(bool showOnlyAssignedActions)
		{
			Experimental.ListAllActions(DeviceManager, PluginManager, LayoutManager, showOnlyAssignedActions);
		}
	}
}
