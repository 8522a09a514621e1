/*
 * Finds the Camera Raw window among the top-level windows, collects its "Edit" child controls in
 * enumeration order, and maps adjustment names to positions in that list using an embedded CSV
 * chosen by how many edit boxes were found. Public calls then read, set or step a named adjustment
 * by getting or sending the edit box text through window messages. IsOpen stores the found window
 * in _cameraRawWindow, and UpdateControlsList does nothing until that field is non-zero, so IsOpen
 * must run first. When IsOpen later finds a different window it rebuilds the list itself. A name
 * is first tried with a "Local_" prefix, used only while the "Local_Size" edit box is visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalbevan.PhotoshopUxpPlugin
{
    /// <summary>
    /// Alows value adjustment of Camera RAW tools.
    /// </summary>
    internal class CameraRawWindows
    {
        private readonly ClientApplication _photoshopApplication;
        private readonly INativeApi _nativeApi;
        /// <summary>
        /// Chooses which embedded CSV ReadItems loads: 1 or 2 once UpdateControlsList has run, 0
        /// before that, when it only appears in trace messages.
        /// </summary>
        private int _cameraRawType = 0;

        /// <summary>
        /// Initializes new instance of <seealso cref="CameraRawWindows"/>.
        /// </summary>
        /// <param name="photoshopApplication"></param>
        /// <param name="nativeApi">Abstraction of native Window APIs.</param>
        public CameraRawWindows(ClientApplication photoshopApplication, INativeApi nativeApi)
        {
            this._photoshopApplication = photoshopApplication;
            this._nativeApi = nativeApi;
        }

        #region API

        /// <summary>
        /// Returns true if <see cref="CameraRawWindows"/> instance is controlling an open window.
        /// </summary>
        /// <returns>true if <see cref="CameraRawWindows"/> instance is controlling an open window.</returns>
        public bool IsOpen()
        {
            var cameraRawWindow = IntPtr.Zero;
            EnumWindows(EnumWindowsCallback, IntPtr.Zero);
            // Returning true keeps enumeration going. The first window that passes all three
            // checks stops it with false, so only one match is ever kept.
            bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam)
            {
                var className = this.GetClassName(hWnd);

                if (string.IsNullOrEmpty(className))
                {
                    return true;
                }

                // A window qualifies by either the class name that _nativeApi reports or "#32770",
                // compared case-insensitively, and it also needs the title prefix checked below.
                if (!StringExtensions.EqualsNoCase(className, this._nativeApi.GetCameraRawMainWindowClassName())
                    && !StringExtensions.EqualsNoCase(className, "#32770"))
                {
                    return true;
                }

                if (!this.GetWindowText(hWnd).StartsWith("Camera Raw "))
                {
                    return true;
                }

                cameraRawWindow = hWnd;

                // Rebuilds the lists only when a different window replaces one already tracked.
                // UpdateControlsList still sees the old non-zero field as open. The first window
                // found is not read here, and the caller must call UpdateControlsList afterwards.
                if (this._cameraRawWindow != IntPtr.Zero && this._cameraRawWindow != cameraRawWindow)
                {
                    this.UpdateControlsList(cameraRawWindow);
                }

                return false;
            }

            // If no window matched, the field becomes zero and IsOpen returns false, but the old
            // handle and index lists are kept.
            this._cameraRawWindow = cameraRawWindow;
            return this._isOpen;
        }

        /// <summary>
        /// Updates list of controls available in the window controlled by the instance used to call it.
        /// </summary>
        public void UpdateControlsList()
        {
            this.UpdateControlsList(this._cameraRawWindow);
        }

        /// <summary>
        /// Activates the window controlled by the instance used to call it.
        /// </summary>
        public void Activate()
        {
            try
            {
                if (!this.IsOpen())
                {
                    return;
                }

                _ = SetForegroundWindow(this._cameraRawWindow);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "CameraRawWindows.Activate() failed");
            }
        }

        /// <summary>
        /// Gets value of a control with given identifier.
        /// </summary>
        /// <param name="adjustmentName">Adjustment identifier.</param>
        /// <returns>Gets value of a control with given identifier.</returns>
        public float GetValue(string adjustmentName)
        {
            var handle = this.GetEditboxHandle(adjustmentName);
            // An unknown name or a missing handle gives 0, the same as a real zero value, so
            // callers cannot tell the two apart.
            return IntPtr.Zero == handle ? 0 : this.GetValue(handle);
        }

        /// <summary>
        /// Sets value of a control with given identifier.
        /// </summary>
        /// <param name="adjustmentName">Adjustment identifier.</param>
        /// <param name="newValue">New value.</param>
        /// <param name="numberOfDecimalPoints">Number of decimal points.</param>
        /// <param name="addPlusToPositive">Add "+" sign before positive values.</param>
        public void SetValue(string adjustmentName, float newValue, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            var handle = this.GetEditboxHandle(adjustmentName);
            if (IntPtr.Zero == handle)
            {
                return;
            }

            this.SetValue(handle, newValue, numberOfDecimalPoints, addPlusToPositive);
        }

        /// <summary>
        /// Sets value of a control with given identifier.
        /// </summary>
        /// <param name="adjustmentName">Adjustment identifier.</param>
        /// <param name="diff">Difference to be applied with current value.</param>
        /// <param name="minValue">Minimum possible value.</param>
        /// <param name="maxValue">Maximum possible value.</param>
        /// <param name="numberOfDecimalPoints">Number of decimal points.</param>
        /// <param name="addPlusToPositive">Add "+" sign before positive values.</param>
        public void ChangeValue(string adjustmentName, float diff, float minValue, float maxValue, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            var handle = this.GetEditboxHandle(adjustmentName);
            if (IntPtr.Zero == handle)
            {
                return;
            }

            // If the current text can't be parsed, GetValue returns 0 and the step starts from 0.
            // Example: text "45", diff 10, range -100..50 gives 55, which is clamped to 50.
            var value = this.GetValue(handle);
            value += diff;
            value = Math.Max(value, minValue);
            value = Math.Min(value, maxValue);

            this.SetValue(handle, value, numberOfDecimalPoints, addPlusToPositive);
        }
        #endregion

        private void ReadEditboxHandles(IntPtr windowHandle)
        {
            this._editboxHandles.Clear();
            // Fills _editboxHandles through EnumChildWindowsCallback. Positions in this list are
            // the indexes that the CSV refers to.
            EnumChildWindows(windowHandle, this.EnumChildWindowsCallback, IntPtr.Zero);
            Tracer.Trace($"CameraRawWindows.ReadEditboxHandles() - {this._editboxHandles.Count} items");
        }

        private bool IsLocalMode()
        {
            // The handle is cached after the first lookup, so later calls only check whether it is
            // visible. UpdateControlsList clears the cache when the layout changes.
            if (IntPtr.Zero != this._localSizeHandle)
            {
                return IsWindowVisible(this._localSizeHandle);
            }

            if (!this._editboxIndexes.ContainsKey("Local_Size"))
            {
                return false;
            }

            var i = this._editboxIndexes["Local_Size"];
            if (i >= this._editboxHandles.Count)
            {
                return false;
            }

            this._localSizeHandle = this._editboxHandles[i];
            return IntPtr.Zero != this._localSizeHandle && IsWindowVisible(this._localSizeHandle);
        }

        private IntPtr GetLocalEditboxHandle(string adjustmentName)
        {
            if (!this.IsLocalMode())
            {
                return IntPtr.Zero;
            }

            // Local tools use a separate CSV entry: name N is looked up as "Local_N". The
            // dictionary ignores case.
            adjustmentName = "Local_" + adjustmentName;

            if (!this._editboxIndexes.ContainsKey(adjustmentName))
            {
                return IntPtr.Zero;
            }

            var i = this._editboxIndexes[adjustmentName];
            if (i >= this._editboxHandles.Count)
            {
                return IntPtr.Zero;
            }

            Tracer.Trace($"CameraRawWindows.GetLocalEditboxHandle({adjustmentName}), index {i}, handle: {this._editboxHandles[i]}");
            return this._editboxHandles[i];
        }

        private IntPtr GetEditboxHandle(string adjustmentName)
        {
            // A local-tool edit box takes priority while local mode is active. Otherwise the plain
            // name is used.
            var handle = this.GetLocalEditboxHandle(adjustmentName);
            if (handle != IntPtr.Zero)
            {
                Tracer.Trace($"CameraRawWindows.GetEditboxHandle() type {this._cameraRawType}, local handle for {adjustmentName}");
                return handle;
            }

            Tracer.Trace($"CameraRawWindows.GetEditboxHandle() type {this._cameraRawType}, looking up {adjustmentName}");

            if (!this._editboxIndexes.ContainsKey(adjustmentName))
            {
                Tracer.Warning("CameraRawWindows.GetEditboxHandle(\"" + adjustmentName + "\") is not present in loaded adjustment names.");
                return IntPtr.Zero;
            }

            var index = this._editboxIndexes[adjustmentName];
            if (index >= this._editboxHandles.Count)
            {
                // this should not happen in production
                Tracer.Warning($"CameraRawWindows.GetEditboxHandle({adjustmentName}) returns null because index {index}" +
                    $" is out of range ({this._editboxHandles.Count})");
                return IntPtr.Zero;
            }

            return this._editboxHandles[index];
        }

        private float GetValue(IntPtr handle)
        {
            var text = this.GetWindowText(handle);
            Tracer.Trace($"CameraRawWindows.GetValue() handle {handle.ToInt32()} returns '{text}'");

            var value = 0.0f;
            // Parsing is done by StringExtensions.TryParseSingle. On failure a warning is logged
            // and 0 is returned.
            if (StringExtensions.TryParseSingle(text, out value))
            {
                return value;
            }

            Tracer.Warning("CameraRawWindows.GetValue() unable to parse '" + text + "'");
            return 0.0f; // generic fallback value
        }

        private void SetWindowText(IntPtr hWnd, string text)
        {
            const uint WM_SETTEXT = 12;
            // Sends the string as lParam through the bool-returning SendMessage overload. Failure
            // is only traced and does not throw.
            if (!SendMessage(hWnd, WM_SETTEXT, 0, text))
            {
                Tracer.Trace("CameraRawWindows.SetWindowText() failed to SendMessage WM_SETTEXT");
            }
        }

        private void SetValue(IntPtr handle, float newValue, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            // A plus sign is added only for values strictly above zero, so 0 and negative values
            // never get one.
            var text = (newValue > 0) & addPlusToPositive ? "+" : "";
            // Rounding to the requested decimals before formatting keeps the text identical to
            // what "F" would display.
            var value_D = Math.Round((double)newValue, numberOfDecimalPoints);
            // "F" format with the invariant culture has no group separators and a "." decimal,
            // e.g. 1234.5 with 1 decimal gives "1234.5".
            var valueText = value_D.ToString("F" + numberOfDecimalPoints, CultureInfo.InvariantCulture);

            // Send the text to Camera RAW window
            this.SetWindowText(handle, text + valueText);
        }

        public string GetClassName(IntPtr hWnd)
        {
            // The buffer holds 20 characters, and longer class names come back shortened to fit.
            // That can make the later exact comparisons fail.
            var lpClassName = new StringBuilder(20);
            // The switch with only a default label acts as a block that break can leave. A failed
            // call logs the last Win32 error and falls through to return "".
            switch (0)
            {
                default:
                    if (GetClassName(hWnd, lpClassName, lpClassName.Capacity) == 0)
                    {
                        var errCode = Marshal.GetLastWin32Error();
                        Tracer.Trace($"Failed to get class name, errCode: {errCode}, hWnd: {hWnd.ToInt32()}");
                        break;
                    }

                    return lpClassName.ToString();
            }

            return "";
        }

        public string GetWindowText(IntPtr hWnd)
        {
            const uint WM_GETTEXT = 13;
            const uint WM_GETTEXTLENGTH = 14;

            // Asks for the text length first. A result of 0 means the control is empty or the call
            // failed, and both return "".
            var length = SendMessage(hWnd, WM_GETTEXTLENGTH, 0, 0);
            if (length == 0)
            {
                return "";
            }

            // One extra character leaves room for the terminating null that WM_GETTEXT writes.
            var sb = new StringBuilder(length + 1);
            if (SendMessage(hWnd, WM_GETTEXT, sb.Capacity, sb) == 0)
            {
                return "";
            }

            return sb.ToString();
        }

        private bool EnumChildWindowsCallback(IntPtr hWnd, IntPtr lParam)
        {
            var className = this.GetClassName(hWnd);
            // Only the exact, case-sensitive class "Edit" is kept. The callback always returns
            // true, so every child window is visited.
            if (string.IsNullOrEmpty(className) || !className.Equals("Edit"))
            {
                return true;
            }

            this._editboxHandles.Add(hWnd);
            var text = this.GetWindowText(hWnd);
            Tracer.Trace($"Added Edit {this._editboxHandles.Count} -> ({hWnd.ToInt32()} \"{text}\")");

            return true;
        }

        private void UpdateControlsList(IntPtr windowHandle)
        {
            // Does nothing until IsOpen has stored a window handle.
            if (!this._isOpen)
            {
                return;
            }

            this.ReadEditboxHandles(windowHandle);
            // More than 19 edit boxes selects layout 2, otherwise layout 1. Example: 24 edit boxes
            // give type 2 and load "PhotoshopPlugin.CameraRaw.CameraRaw2.csv".
            this._cameraRawType = this._editboxHandles.Count > 19 ? 2 : 1;
            this.ReadItems();

            // reset the local tool handle with new layout
            this._localSizeHandle = IntPtr.Zero;
        }

        private void ReadItems()
        {
            // Each line has the form "name,index". Reading stops at the first empty or
            // whitespace-only line, so any entries after it are ignored.
            this._editboxIndexes.Clear();
            var text = AssemblyExtensions.ReadTextFile(Assembly.GetExecutingAssembly(), $"PhotoshopPlugin.CameraRaw.CameraRaw{this._cameraRawType}.csv");
            using (var reader = new StringReader(text))
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        return;
                    }

                    var args = StringExtensions.SplitCsv(line, new[] { ',' });
                    // Lines without exactly two fields, or with a non-integer index, are logged
                    // and skipped.
                    if (args.Length != 2 || !int.TryParse(args[1], out var index))
                    {
                        Tracer.Warning("Skipping invalid .csv line '" + line + "'");
                        continue;
                    }

                    // Dictionary.Add throws on a duplicate name, with case ignored, which aborts
                    // loading the rest of the file.
                    this._editboxIndexes.Add(args[0], index);
                }
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EnumWindows(EnumWindowsCallback lpEnumFunc, IntPtr lParam);

        private delegate bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern void EnumChildWindows(IntPtr hWndParent, EnumWindowsCallback lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Three SendMessage overloads cover three uses: an integer lParam for the length query, a
        /// StringBuilder that receives text, and a string that sends text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, int wparam, int lparam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, StringBuilder lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SendMessage(IntPtr hWnd, uint Msg, uint wParam, string lParam);

        /// <summary>
        /// Open means only that the last IsOpen call found a window. The window is not checked
        /// again here.
        /// </summary>
        private bool _isOpen => this._cameraRawWindow != IntPtr.Zero;
        private IntPtr _cameraRawWindow = IntPtr.Zero;
        /// <summary>
        /// Handles of the "Edit" child controls in the order they were enumerated. The CSV indexes
        /// point into this list, and entries are only replaced when the list is rebuilt.
        /// </summary>
        private readonly List<IntPtr> _editboxHandles = new List<IntPtr>();
        private IntPtr _localSizeHandle = IntPtr.Zero;
        /// <summary>
        /// Maps an adjustment name to its position in _editboxHandles, ignoring case. ReadItems
        /// clears and refills it for the current layout.
        /// </summary>
        private readonly Dictionary<string, int> _editboxIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
