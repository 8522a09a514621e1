using System;
using System.Linq;
using System.Threading.Tasks;
using EvteFen;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan1Devices;

namespace Zalbevan
{
	// The service core: brings up the settings, the localisation, the plugins, the layouts, the
	// devices, the REST host and the control bus on Start, and takes them down on Stop.
	public class EvteFen
	{
		public EvteFen(INativeApi nativeApi)
		{
			_nativeApi = nativeApi;
			ConfigurationWindow = new ConfigurationWindow(nativeApi);
			UrlProtocolHandler = new UrlProtocolHandler(new ZalbevanBackendManager(nativeApi, this));
		}

		private readonly INativeApi _nativeApi;
		private RestApiManager _restApiManager;
		private ControlBusServer _controlBusServer;

		public ConfigurationWindow ConfigurationWindow { get; }

		public UrlProtocolHandler UrlProtocolHandler { get; }

		public LocalizationManager LocalizationManager { get; private set; }

		public PluginManager PluginManager { get; private set; }

		public LibraryPackageManager LibraryPackageManager => PluginManager?.LibraryPackageManager;

		public LayoutManager LayoutManager { get; private set; }

		public ZalbevanDevice1Manager DeviceManager { get; private set; }

		public CloudManager CloudManager { get; } = new CloudManager();

		// The plug-in licences per device type.
		public ZalbevanLicenseManager LicenseManager { get; private set; }

		// The usage report, sent 5 minutes after the start.
		private readonly OnlineReporting _onlineReporting = new OnlineReporting();

		public int RestApiPort => _restApiManager?.RestApiPort ?? 0;

		// The control bus port.
		public int WebSocketPort => _controlBusServer?.Port ?? 0;

		// The licence validation: at start the cloud (setting Cloud/BaseUrl) is asked, through the cloud
		// manager, for the plug-in licences of the device; the service is validated only when it grants them.
		public bool IsValidated2() => Validator1 != null;

		// The date on which the cloud granted the licences.
		public string Validator1 { get; private set; }

		// When the licences were last asked for.
		public DateTime? Validator2 { get; private set; }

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
			return plugin?.ListActionParameterValues(actionName) ?? new PluginActionParameter[0];
		}

		public PluginActionParameter GetActionParameterValue(Plugin plugin, string actionName, string actionParameter)
		{
			return plugin?.GetActionParameterValue(actionName, actionParameter);
		}

		public void Start()
		{
			Tracer.Trace("Starting Zalbevan core");

			LocalizationManager = new LocalizationManager();

			CloudManager.Start();

			PluginManager = new PluginManager(_nativeApi);
			PluginManager.LoadPlugins();

			LayoutManager = new LayoutManager(PluginManager);
			LayoutManager.Load();

			DeviceManager = new ZalbevanDevice1Manager(_nativeApi);
			DeviceManager.ButtonEvent += OnButtonEvent;
			DeviceManager.EncoderEvent += OnEncoderEvent;
			PluginManager.CurrentPluginChanged += (s, e) => SwitchModeLeds();
			foreach (var plugin in PluginManager.Plugins)
			{
				plugin.ModeChanged += (s, e) => SwitchModeLeds();
			}
			DeviceManager.Start();

			LicenseManager = new ZalbevanLicenseManager(_nativeApi, this);
			LicenseManager.Start();

			_restApiManager = new RestApiManager(new RestApiContext(this, PluginManager, LayoutManager, DeviceManager));
			_restApiManager.Start();

			_controlBusServer = new ControlBusServer(_nativeApi, this);
			_controlBusServer.Start();

			_onlineReporting.Init(Version.ToString(), DeviceManager, PluginManager);

			Task.Factory.StartNew(Validate);
			Task.Factory.StartNew(() => _updateCheckResult = _updateChecker.IsUpdateAvailable(SoftwareType, Version.ToString()));

			Tracer.Trace("Zalbevan core started");
		}

		public void Stop()
		{
			Tracer.Trace("Stopping Zalbevan core");
			_controlBusServer?.Stop();
			if (ConfigurationWindow.CloseOnStop)
			{
				ConfigurationWindow.Close();
			}
			_restApiManager?.Stop();
			LicenseManager?.Stop();
			DeviceManager?.Dispose();
			_deviceEventQueue.Dispose();
			PluginManager?.UnloadPlugins();
			CloudManager.Stop();
			Tracer.Trace("Zalbevan core stopped");
		}

		private void Validate()
		{
			var deviceType = DeviceManager.GetZalbevan1ConnectedDevice()?.Type ?? DeviceType.Zalbevan1;
			var result = CloudManager.GetLicensedPluginsForDevice(deviceType, out _);
			Validator2 = DateTime.Now;
			if (result == ZalbevanErrorCodes.NoError)
			{
				Validator1 = DateTime.UtcNow.ToString("R");
			}
			else
			{
				Tracer.Warning($"The cloud refused the licences of {deviceType}: {result}");
			}
		}

		// Runs a plugin action as a device control would: a command when diff is 0, else an
		// adjustment by diff. The '@' actions are the service's own.
		public void SendAction(string pluginName, string actionName, string actionParameter, int diff)
		{
			Tracer.Trace($"Action '{pluginName}' '{actionName}' '{actionParameter}' {diff}");
			var plugin = PluginManager.GetPlugin(pluginName);
			if (plugin == null)
			{
				Tracer.Warning($"No plugin '{pluginName}'");
			}
			else if (actionName.StartsWith("@"))
			{
				RunGenericAction(plugin, actionName, diff);
			}
			else
			{
				plugin.ExecuteAction(actionName, actionParameter, diff);
			}
		}

		private void RunGenericAction(Plugin plugin, string actionName, int diff)
		{
			var nativeMethods = _nativeApi.GetNativeMethods();
			switch (actionName.ToLowerInvariant())
			{
				case "@activatezalbevanconfiguration":
					_nativeApi.GetNativeGui().OpenConfigurationWindow();
					break;
				case "@activateclientapplication":
					plugin.ClientApplication.Activate();
					break;
				case "@activateanyclientapplication":
					PluginManager.Plugins.FirstOrDefault(p => p.IsRunning())?.ClientApplication.Activate();
					break;
				case "@togglekeyboardmode":
					KeyboardMode = !KeyboardMode;
					break;
				case "@mousedoubleclick":
					for (var i = 0; i < 2; i++)
					{
						nativeMethods.MouseButtonDown();
						nativeMethods.MouseButtonUp();
					}
					break;
				case "@mousedraganddrophorizontally":
				case "@mousedraganddropvertically":
					var horizontally = actionName.EqualsNoCase("@MouseDragAndDropHorizontally");
					nativeMethods.MouseButtonDown();
					nativeMethods.MouseMove(horizontally ? diff : 0, horizontally ? 0 : diff);
					nativeMethods.MouseButtonUp();
					break;
			}
		}

		private readonly DeviceEventQueue _deviceEventQueue = new DeviceEventQueue();
		private readonly object _deviceEventLock = new object();
		private bool _secondaryFunctionButtonPressed;

		// While the secondary function button is held, the other controls carry its modifier.
		private DeviceControlModifier DeviceControlModifiers => _secondaryFunctionButtonPressed ? DeviceControlModifier.SecondaryControls : DeviceControlModifier.None;

		private void OnButtonEvent(object sender, DeviceButtonEventArgs e)
		{
			var controlCode = (DeviceControlCode)e.ControlId;
			if (controlCode != DeviceControlCode.None && controlCode == SecondaryFunctionButton)
			{
				_secondaryFunctionButtonPressed = e.IsPressed;
			}
			else if (e.IsPressed)
			{
				RunLayoutAction(new DeviceControl(controlCode, DeviceControlModifiers, DeviceControlType.Button), 0);
			}
		}

		// Turns are queued, so the clicks that arrive while an action runs merge into one adjustment.
		private void OnEncoderEvent(object sender, DeviceEncoderEventArgs e)
		{
			_deviceEventQueue.EnqueueOrUpdate(e, DeviceControlModifiers);
			Task.Factory.StartNew(() =>
			{
				lock (_deviceEventLock)
				{
					for (var item = _deviceEventQueue.Dequeue(); item != null; item = _deviceEventQueue.Dequeue())
					{
						if (item.Clicks != 0)
						{
							RunLayoutAction(new DeviceControl(item.ControlCode, item.ControlModifiers, DeviceControlType.Encoder), item.Clicks);
						}
					}
				}
			});
		}

		// Runs the action that the layout of the current plugin, mode and sub-mode gives the control.
		private void RunLayoutAction(DeviceControl deviceControl, int diff)
		{
			var plugin = PluginManager.CurrentPlugin;
			var deviceType = DeviceManager.GetZalbevan1ConnectedDevice()?.Type ?? DeviceType.Zalbevan1;
			var layoutItem = plugin == null ? null : LayoutManager.GetActionForControl(deviceType, plugin.Name, plugin.CurrentMode?.Name, plugin.CurrentSubMode?.Name, deviceControl);
			if (layoutItem == null)
			{
				Tracer.Trace($"No action for {deviceControl.ControlType} {deviceControl.Code} {deviceControl.Modifiers}");
				return;
			}

			SendAction(plugin.Name, layoutItem.ActionName, layoutItem.ActionParameter, diff);
		}

		// The LED named as the current plugin's sub-mode or mode is on, the others are off.
		private void SwitchModeLeds()
		{
			var plugin = PluginManager.CurrentPlugin;
			foreach (Zalbevan1Led led in Enum.GetValues(typeof(Zalbevan1Led)))
			{
				var name = led.ToString();
				DeviceManager.SwitchZalbevan1DeviceLed(led, name.EqualsNoCase(plugin?.CurrentSubMode?.Name) || name.EqualsNoCase(plugin?.CurrentMode?.Name));
			}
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
