/*
 * Drives the Camera Raw window through a proxy, turning adjustment steps and named commands into
 * value changes and keyboard shortcuts. Setup must run first: it loads three embedded CSV tables
 * and creates the proxy, and Start then needs that proxy. A 200 ms timer polls the proxy and keeps
 * a cached open flag, guarded by a lock shared with Start, and raises Opened or Closed when that
 * flag changes. Adjustments are looked up by name in the item table, and each change first sends
 * the item's panel shortcut.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Timers;

    public class CameraRawWindow
    {
        #region Private Fields

        /// <summary>
        /// Filled by ReadCommandsParameters and keyed by the command's second CSV field, which is
        /// the name RunCommand expects.
        /// </summary>
        private Dictionary<String, KeyboardKey> _commandKeyboardKeys = new Dictionary<String, KeyboardKey>();
        private Object _isOpenLock = new Object();
        /// <summary>
        /// ln(24000/2000)/500 ≈ 0.00497, so 500 steps span 2000 to 24000 on a log scale and each
        /// step multiplies the temperature by about 1.005.
        /// </summary>
        private Double _temperaturteStep = (Math.Log(24000) - Math.Log(2000)) / 500;
        /// <summary>
        /// Keyed by the first field of each Items.csv row; lookups are case-sensitive.
        /// </summary>
        private Dictionary<String, CameraRawWindowItem> _items = new Dictionary<String, CameraRawWindowItem>();

        private PhotoshopApplication _photoshopApplication;
        private INativeApi _nativeApi;
        private INativeMethods _nativeMethods;
        private PluginActionParameter[] _adjustmentsParameters;
        private PluginActionParameter[] _commandsParameters;
        private System.Timers.Timer _timer;
        private Boolean _isOpen;
        private CameraRawProxy _cameraRaw;
        #endregion

        #region Public Events

        public event EventHandler<EventArgs> Opened;
        public event EventHandler<EventArgs> Closed;

        #endregion

        #region Public Methods

        public PluginActionParameter[] GetAdjustmentsParameters()
        {
            return _adjustmentsParameters;
        }

        public PluginActionParameter[] GetCommandsParameters()
        {
            return _commandsParameters;
        }

        /// <summary>
        /// Items are read before the proxy is created. Any exception, including a duplicate command
        /// name, leaves the proxy null and returns false, so IsOpen then reports closed.
        /// </summary>
        public Boolean Setup(ClientApplication photoshopApplication, INativeApi nativeApi)
        {
            this._photoshopApplication = photoshopApplication as PhotoshopApplication;
            this._nativeApi = nativeApi;
            this._nativeMethods = nativeApi.GetNativeMethods();

            try
            {
                this.ReadItems();

                this._cameraRaw = new CameraRawProxy(photoshopApplication, nativeApi);

                this._adjustmentsParameters= this.ReadAdjustmentsParameters();
                this.ReadCommandsParameters();

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "PhotoshopCameraRawPlugin cannot be setup.");

                this._cameraRaw = null;

                return false;
            }
        }

        public void Start()
        {
            try
            {
                // The open flag is read before the timer exists, so the first tick only reports
                // changes made after Start. If the window is already open, the controls list is
                // refreshed here because no open transition will be seen for it.
                lock (this._isOpenLock)
                {
                    this._isOpen = this._cameraRaw.IsOpen();
                    if (this._isOpen)
                    {
                        this._cameraRaw.UpdateControlsList();
                    }
                }

                // Any exception before this point, such as one from the proxy, is logged and
                // leaves no timer running.
                this._timer = new System.Timers.Timer(200);
                this._timer.Elapsed += this.TimerCallback;
                this._timer.Enabled = true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "PhotoshopCameraRawPlugin cannot be started.");
            }
        }

        public void Stop()
        {
            try
            {
                if (this._timer != null)
                {
                    this._timer.Enabled = false;
                    this._timer = null;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "PhotoshopCameraRawPlugin cannot be stopped.");
            }
        }

        /// <summary>
        /// Asks the proxy directly, unlike GetItem, which relies on the state cached by the timer.
        /// Without a proxy (Setup failed) the window counts as closed.
        /// </summary>
        public Boolean IsOpen()
        {
            return this._cameraRaw != null && this._cameraRaw.IsOpen();
        }

        public void Activate()
        {
            this._cameraRaw.Activate();
        }

        public void ModifyAdjustment(String adjustmentName, Int32 diff)
        {
            // GetItem uses the flag cached by the timer, so changes made in the first ticks after
            // the window opens, up to 200 ms, are dropped.
            var item = this.GetItem(adjustmentName);
            if (item == null)
            {
                return;
            }

            var isPrimary = adjustmentName.StartsWith("Primary");

            // Primary adjustments have no early return. After this check they reach ChangeValue at
            // the end like any other item.
            if (isPrimary)
            {
                var tabIndex = (Int32)this._cameraRaw.GetValue("TabIndex");

                if (tabIndex == 0)
                {
                    var temperature = (Int32)this._cameraRaw.GetValue("Temperature");
                    var useDefault = (Int32)this._cameraRaw.GetValue("UseDefault");
                    var useAuto = (Int32)this._cameraRaw.GetValue("UseAuto");

                    // Switches to tab 0 only when temperature, default and auto all read zero;
                    // SetAdjustmentValue does nothing unless "TabIndex" is an item.
                    if (temperature == 0 && useDefault == 0 && useAuto == 0)
                    {
                        this.SetAdjustmentValue("TabIndex", 0);
                    }
                }
            }
            else if (this.IsTemperature(adjustmentName))
            {
                var oldValue = this._cameraRaw.GetValue(adjustmentName);
                if (oldValue > 0)
                {
                    // Example: 5000 with diff 10 gives exp(ln 5000 + 0.0497) ≈ 5255. The result is
                    // then clamped to 2000..24000. A value of zero or below skips this and takes
                    // the linear branch below.
                    var newValue = (Single)Math.Exp(Math.Log(oldValue) + (diff * this._temperaturteStep));
                    newValue = Math.Max(newValue, 2000);
                    newValue = Math.Min(newValue, 24000);

                    this.ActivatePanel(item);
                    this._cameraRaw.SetValue(adjustmentName, newValue, item.DecimalPoints, false);
                    return;
                }
            }

            if (adjustmentName == "Vibrance" || adjustmentName == "Temperature" || adjustmentName == "Saturation" || adjustmentName == "LensProfileDistortionScale")
            {
                var oldValue = this._cameraRaw.GetValue(adjustmentName);
                // Example: 10 with step 1 and diff 2 gives 12, stored as 11.9. -10 with diff -2
                // gives -12, stored as -11.9. Results above -0.1 lose 0.1, and the others gain
                // 0.1.
                oldValue += (Single)(item.Step * diff);

                if (oldValue > -0.1)
                {
                    oldValue -= 0.1F;
                }
                else if (oldValue < 0)
                {
                    oldValue = 0.1F - -oldValue;
                }

                this.ActivatePanel(item);
                this._cameraRaw.SetValue(adjustmentName, oldValue, item.DecimalPoints, false);
                return;
            }

            var minValue = item.MinValue;
            var maxValue = item.MaxValue;

            // On raw images Tint uses the range 0..200 instead of the item's configured range.
            if (this.IsTint(adjustmentName) && this.IsRawImage())
            {
                minValue = 0;
                maxValue = 200;
            }

            this.ActivatePanel(item);
            // The last argument is based on the configured minimum, even when the Tint override
            // above changed the range.
            this._cameraRaw.ChangeValue(adjustmentName, (Single)(item.Step * diff), minValue, maxValue, item.DecimalPoints, item.MinValue < 0);
        }

        /// <summary>
        /// Does not check the open flag: the shortcut is sent whatever window has focus.
        /// </summary>
        public void RunCommand(String commandName)
        {
            if (!this._commandKeyboardKeys.ContainsKey(commandName))
            {
                Tracer.Warning("Command not found: " + commandName + ".");
                return;
            }

            var keyboardKey = this._commandKeyboardKeys[commandName];

            _nativeMethods.SendKeyboardShortcut(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Goes through GetItem, so nothing happens while the cached flag is closed. Unlike
        /// ModifyAdjustment, it sends no panel shortcut.
        /// </summary>
        private void SetAdjustmentValue(String adjustmentName, Int32 value)
        {
            var item = this.GetItem(adjustmentName);
            if (item == null)
            {
                return;
            }

            this._cameraRaw.SetValue(adjustmentName, value, item.DecimalPoints, false);
        }

        private void ActivatePanel(CameraRawWindowItem item)
        {
            // The application may be null, because Setup casts with "as"; then no shortcut is
            // sent. PanelShortcut is null for items with an empty shortcut field.
            this._photoshopApplication?.SendKeyboardShortcut(item.PanelShortcut);
            // Pauses 25 ms after the panel shortcut, before the caller changes the value.
            Thread.Sleep(25);
        }

        /// <summary>
        /// Runs on a timer thread. The lock keeps this from interleaving with Start's initial read.
        /// </summary>
        private void TimerCallback(Object sender, EventArgs eventArgs)
        {
            lock (this._isOpenLock)
            {
                var isOpen = this._cameraRaw.IsOpen();

                if (!this._isOpen && isOpen)
                {
                    Tracer.Trace("!!!_isOpen != this._cameraRaw.IsOpen()");
                    this._isOpen = isOpen;
                    // Controls are refreshed before Opened is raised, so handlers see the current
                    // list. The early return keeps an open transition from also being tested as a
                    // close.
                    this._cameraRaw.UpdateControlsList();
                    // BeginInvoke raises the event asynchronously, so slow handlers do not hold
                    // the lock.
                    this.Opened?.BeginInvoke(this, new EventArgs(), null, null);
                    return;
                }

                if (this._isOpen && !isOpen)
                {
                    Tracer.Trace("Camera Raw window closed.");
                    this._isOpen = isOpen;
                    this.Closed?.BeginInvoke(this, new EventArgs(), null, null);
                }
            }
        }

        /// <summary>
        /// Only the first two of the seven fields are used. The first is passed as both the first
        /// and the third constructor argument.
        /// </summary>
        private PluginActionParameter[] ReadAdjustmentsParameters()
        {
            var csvText = Assembly.GetExecutingAssembly().ReadTextFile("AdjustmentsParameters.csv");
            var parametersList = new List<PluginActionParameter>();

            using (var stringReader = new StringReader(csvText))
            {
                String line;
                while ((line = stringReader.ReadLine()) != null)
                {
                    // Rows that do not split into exactly seven fields, blank lines included, are
                    // logged and skipped.
                    var csvItem = line.SplitCsv(',');
                    if (csvItem.Length != 7)
                    {
                        Tracer.Warning("Bad CSV row: " + line + ".");
                        continue;
                    }

                    parametersList.Add(new PluginActionParameter(csvItem[0], csvItem[1], csvItem[0]));
                }
            }

            return parametersList.ToArray();
        }

        private void ReadCommandsParameters()
        {
            var csvText = Assembly.GetExecutingAssembly().ReadTextFile("CommandsParameters.csv");
            var parametersList = new List<PluginActionParameter>();

            using (var stringReader = new StringReader(csvText))
            {
                String line;
                while ((line = stringReader.ReadLine()) != null)
                {
                    var csvItem = line.SplitCsv(',');
                    if (csvItem.Length != 4)
                    {
                        Tracer.Warning("Bad CSV row: " + line + ".");
                        continue;
                    }

                    // "[0x" is shortened to "0x" before the key text is parsed. Rows with a key
                    // that cannot be resolved are skipped, and no parameter is created for them.
                    var keyboardKey = KeyboardExtensions.GetKeyboardKey(csvItem[3].Replace("[0x", "0x"));
                    if (keyboardKey == null)
                    {
                        Tracer.Warning("Unknown keyboard key: " + csvItem[3] + ".");
                        continue;
                    }

                    parametersList.Add(new PluginActionParameter(csvItem[1], csvItem[0], csvItem[0]));
                    // Dictionary.Add throws on a repeated command name. Setup catches this and
                    // fails.
                    this._commandKeyboardKeys.Add(csvItem[1], keyboardKey);
                }
            }

            this._commandsParameters = parametersList.ToArray();
        }

        private Boolean IsTemperature(String adjustmentName)
        {
            return adjustmentName.EqualsNoCase("Temperature");
        }

        private Boolean IsTint(String adjustmentName)
        {
            return adjustmentName.EqualsNoCase("Tint");
        }

        private Boolean IsTemperatureOrTint(String adjustmentName)
        {
            if (this.IsTemperature(adjustmentName))
            {
                return true;
            }

            return this.IsTint(adjustmentName);
        }

        private Boolean IsRawImage()
        {
            // Any value above zero counts as a raw image.
            var value = this._cameraRaw.GetValue("MeteorInfo.IsRAWImage");
            return value > 0;
        }

        /// <summary>
        /// Row layout: name, panel shortcut, default, decimal points, step, minimum, maximum. A
        /// later row with the same name replaces an earlier one.
        /// </summary>
        private void ReadItems()
        {
            var csvText = Assembly.GetExecutingAssembly().ReadTextFile("Items.csv");

            using (var stringReader = new StringReader(csvText))
            {
                String line;
                while ((line = stringReader.ReadLine()) != null)
                {
                    if (String.IsNullOrWhiteSpace(line))
                    {
                        // A blank line ends the whole read, so rows after it are never loaded.
                        return;
                    }

                    var csvItem = line.SplitCsv(',');
                    if (csvItem.Length != 7)
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    var defaultValue = 0F;
                    // A row whose default, decimal points, step, minimum or maximum fails to parse
                    // is logged and skipped as a whole.
                    if (!csvItem[2].TryParseSingle(out defaultValue))
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    if (!int.TryParse(csvItem[3], out var decimalPoints))
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    var step = 0F;
                    if (!csvItem[4].TryParseSingle(out step))
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    var minValue = 0F;
                    if (!csvItem[5].TryParseSingle(out minValue))
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    var maxValue = 0F;
                    if (!csvItem[6].TryParseSingle(out maxValue))
                    {
                        Tracer.Warning("Bad CSV item: " + line + ".");
                        continue;
                    }

                    this._items[csvItem[0]] = new CameraRawWindowItem(decimalPoints, step, defaultValue, minValue, maxValue, csvItem[1]);
                }
            }
        }

        /// <summary>
        /// Returns null both when the cached flag says closed and when the name is unknown, so
        /// callers quietly do nothing in either case.
        /// </summary>
        private CameraRawWindowItem GetItem(String adjustmentName)
        {
            if (!this._isOpen)
            {
                Tracer.Warning("Trying to get adjustment, when the window is closed.");
                return null;
            }

            if (!this._items.ContainsKey(adjustmentName))
            {
                Tracer.Warning(" Trying to get adjustment " + adjustmentName + ", but the resource is not defined. Skipping.");
                return null;
            }

            return this._items[adjustmentName];
        }
        #endregion
        /// <summary>
        /// Holds one parsed Items.csv row. Its ranges and step feed ChangeValue, and its shortcut
        /// feeds ActivatePanel.
        /// </summary>
        private class CameraRawWindowItem
        {
            #region Public Properties

            public Int32 EditboxIndex { get; }

            public Int32 DecimalPoints { get; }

            public Double Step { get; private set; }

            public Single DefaultValue { get; private set; }

            public Single MinValue { get; private set; }

            public Single MaxValue { get; private set; }

            public KeyboardKey PanelShortcut { get; private set; }

            #endregion

            #region Constructors

            public CameraRawWindowItem(Int32 decimalPoints, Single step, Single defaultValue, Single minValue, Single maxValue, String panelShortcut)
            {
                this.DecimalPoints = decimalPoints;
                this.Step = step;
                this.DefaultValue = defaultValue;
                this.MinValue = minValue;
                this.MaxValue = maxValue;

                // Only the first character is used, upper-cased. A letter maps from VK_A, so "c"
                // becomes Ctrl+C, and anything else maps from VK_0, so "3" becomes Ctrl+3. An
                // empty field leaves no shortcut.
                if (!String.IsNullOrEmpty(panelShortcut))
                {
                    var panelShortcutChr = Char.ToUpper(panelShortcut[0]);

                    if (panelShortcutChr >= 'A' && panelShortcutChr <= 'Z')
                    {
                        this.PanelShortcut = new KeyboardKey(VirtualKeyCode.VK_A + (panelShortcutChr - 'A'), ModifierKey.Control);
                    }
                    else
                    {
                        this.PanelShortcut = new KeyboardKey(VirtualKeyCode.VK_0 + (panelShortcutChr - '0'), ModifierKey.Control);
                    }
                }
            }

            #endregion
        }
    }
}
