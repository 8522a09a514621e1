/*
 * Drives a Lightroom Lua plugin over the connection inherited from the base class by building Lua
 * source text and sending it as "runscript" messages. A caller can send without waiting or wait
 * for a trimmed text reply. Every public action ends in SendScript, then SendFunction, then
 * SendMessage, so escaping, the wire format and error swallowing all live in one chain. Incoming
 * plugin messages update ModuleName and DevelopToolName and are re-raised as .NET events.
 * Client-side state shapes later calls: cached parameter lists, a preset-key-to-UUID map, the
 * color/black-and-white mode, the before/after view mode and the star/color rating mode.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class LightroomController : Lightroom6Connection
    {
        /// <summary>
        /// Chooses whether SetRating and RatingFilter act on star ratings or color labels; only
        /// ToggleRatingMode changes it.
        /// </summary>
        private enum RatingMode { Star, Color }
        /// <summary>
        /// The view SetBeforeAfterOnly last applied; After stands for the plain develop loupe view
        /// and is the toggle's "off" state.
        /// </summary>
        private enum BeforeAfterOnly { Before, After, BeforeAfter }

        /// <summary>
        /// Culture used for every number written into or read from Lua text; its "." separator
        /// keeps a value such as 0.05 from being written as "0,05", which Lua would read as two
        /// arguments.
        /// </summary>
        private CultureInfo _doubleFormattingCultureInfo;

        public event EventHandler<LightroomModuleChangedEventArgs> ModuleChanged;
        public event EventHandler<LightroomDevelopToolChangedEventArgs> DevelopToolChanged;
        public event EventHandler<LightroomEventEventArgs> EventRaised;

        public String Version { get; private set; }
        public String UiLanguage { get; private set; }
        /// <summary>
        /// Set on connect and on each "modulechanged" message, never by SwitchToModule, so right
        /// after a switch request it still holds the previous module.
        /// </summary>
        public String ModuleName { get; private set; }
        public String DevelopToolName { get; private set; }

        /// <summary>
        /// Log-scale step cached by GetTemperatureStep; NaN means not yet queried, and ClearCache
        /// does not reset it.
        /// </summary>
        private Double _temperatureStep = Double.NaN;

        /// <summary>
        /// Lazily built parameter lists; tools, crop ratios and flag filters are fixed, while
        /// develop and export presets come from Lightroom or disk and ClearCache can drop them.
        /// </summary>
        private PluginActionParameter[] _tools;
        private PluginActionParameter[] _cropAspectRatios;
        private PluginActionParameter[] _developPresets;
        /// <summary>
        /// Maps a "folder|preset name" key to the preset UUID; UpdateDevelopPresets rebuilds it and
        /// ApplyDevelopPreset reads it.
        /// </summary>
        private Dictionary<String, String> _developPresetUuids = new Dictionary<String, String>();
        private PluginActionParameter[] _exportPresets;
        private PluginActionParameter[] _flagFilters;

        /// <summary>
        /// Remembers the last of Hue, Saturation or Luminance so ToggleColorMode can return to it
        /// after black-and-white.
        /// </summary>
        private LightroomColorMode _lastColorMode = LightroomColorMode.Hue;
        /// <summary>
        /// True while a color panel (not the gray mixer) is the active mode; SetColorMode and
        /// ToggleColorMode both flip it.
        /// </summary>
        private Boolean _isColorMode = true;
        private BeforeAfterOnly _beforeAfterOnly = BeforeAfterOnly.After;
        /// <summary>
        /// True after SetBeforeAfterOnly switched into develop from another module, so the next
        /// before/after call switches to library instead of changing the view.
        /// </summary>
        private Boolean _beforeAfterFromLibrary;
        private RatingMode _ratingMode = RatingMode.Star;

        public LightroomController()
        {
            this._doubleFormattingCultureInfo = CultureInfo.InvariantCulture.Clone() as CultureInfo;
            this._doubleFormattingCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
        }

        /// <summary>
        /// Always two decimals: 0.05 becomes "0.05" and 0.1 × 3 becomes "0.30". A value below 0.005
        /// prints as "0.00", so tiny steps reach Lua as zero.
        /// </summary>
        private String FormatLuaDouble(Double doubleValue) => String.Format(this._doubleFormattingCultureInfo, "{0:F2}", doubleValue);

        /// <summary>
        /// Yields 0 for text that does not parse, such as an empty reply. NumberStyles.Any also
        /// accepts signs, exponents and group separators.
        /// </summary>
        private Double ParseLuaDouble(String stringValue) => !Double.TryParse(
            stringValue,
            NumberStyles.Any,
            this._doubleFormattingCultureInfo,
            out var result
        ) ? 0 : result;

        /// <summary>
        /// Backslashes are doubled before quotes are escaped so the backslash added before a quote
        /// is not doubled again; C:\a'b becomes C:\\a\'b.
        /// </summary>
        private static String EscapeLuaString(String value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>
        /// Order matters: ModuleName is set before GetSelectedTool, which returns "" unless the
        /// module is develop. Color mode is reset to Hue without revealing a panel, and develop
        /// presets load synchronously before the method returns.
        /// </summary>
        protected override void OnConnected()
        {
            this.Version = this.GetVersion();
            this.ShowBezel("Zalbevan thinks you look great today");

            this.UiLanguage = this.GetUiLanguage();
            this.ModuleName = this.GetCurrentModuleName();
            this.DevelopToolName = this.GetSelectedTool();
            this.SetColorMode(LightroomColorMode.Hue, false);

            this.UpdateDevelopPresets();
        }

        /// <summary>
        /// The name is lowercased for matching only; unrecognised messages are re-raised with their
        /// original name and parameter.
        /// </summary>
        protected override void OnMessageReceived(String name, String parameter)
        {
            switch (name.ToLower())
            {
                case "modulechanged":
                    this.ModuleName = parameter;
                    Tracer.Trace($"New module '{this.ModuleName}'");
                    this.ModuleChanged?.Invoke(this, new LightroomModuleChangedEventArgs(parameter));
                    break;
                case "developtoolchanged":
                    this.DevelopToolName = parameter;
                    Tracer.Trace($"New tool '{this.DevelopToolName}'");
                    this.DevelopToolChanged?.Invoke(this, new LightroomDevelopToolChangedEventArgs(parameter));
                    break;
                default:
                    this.EventRaised?.Invoke(this, new LightroomEventEventArgs(name, parameter));
                    break;
            }
        }

        /// <summary>
        /// Returns the trimmed reply when waiting, and an empty string when not waiting or when
        /// Send/SendAndReceive throws. Exceptions are traced and swallowed, so callers cannot tell
        /// a failure from an empty reply. The elapsed time is traced on success only.
        /// </summary>
        private String SendMessage(String message, Boolean waitForResult, Int32 millisecondsTimeout = 5000)
        {
            var t = DateTime.Now;
            try
            {
                var s = String.Empty;
                if (waitForResult)
                {
                    s = this.SendAndReceive(message, millisecondsTimeout).Trim();
                }
                else
                {
                    this.Send(message);
                }

                var d = (DateTime.Now - t).TotalMilliseconds;
                Tracer.Trace($"{d:N0}ms elapsed");

                return s;
            }
            catch (Exception exception)
            {
                Tracer.Trace("Cannot send message", exception);
                return String.Empty;
            }
        }

        /// <summary>
        /// Wire format is "name|parameters"; GetLoggingMode, for example, sends "getlogging|".
        /// </summary>
        private String SendFunction(String functionName, String functionParameters, Boolean waitForResult, Int32 millisecondsTimeout = 5000)
        {
            var message = functionName + "|" + functionParameters;
            return this.SendMessage(message, waitForResult, millisecondsTimeout);
        }

        /// <summary>
        /// Trims the script, doubles backslashes, normalises CRLF to LF, then replaces each LF with
        /// the two characters backslash and n, so a multi-line script travels as one line.
        /// Backslashes must be doubled before newlines are encoded, or the new "\n" would be
        /// doubled too. The line x='a\b' followed by y=1 is sent as x='a\\b'\ny=1.
        /// </summary>
        public String SendScript(String script, Boolean waitForResult = false, Int32 millisecondsTimeout = 5000)
        {
            script = script.Trim().Replace("\\", "\\\\");
            script = script.Replace("\r\n", "\n").Replace("\n", "\\n");
            return this.SendFunction("runscript", script, waitForResult, millisecondsTimeout);
        }

        /// <summary>
        /// Only the preset caches and UUID map are dropped; the next GetDevelopPresets or
        /// GetExportPresets call rebuilds them.
        /// </summary>
        public void ClearCache()
        {
            this._developPresets = null;
            this._developPresetUuids.Clear();
            this._exportPresets = null;
        }

        /// <summary>
        /// Returns true only when it requested a switch; a null ModuleName counts as not develop.
        /// It does not update ModuleName, which changes only when the plugin reports the new
        /// module.
        /// </summary>
        private Boolean EnsureDevelopModule()
        {
            if (this.ModuleName?.EqualsNoCase("develop") == true)
            {
                return false;
            }

            this.SwitchToModule("develop");

            return true;
        }

        /// <summary>
        /// Outside develop it answers "" without a round trip.
        /// </summary>
        public String GetSelectedTool()
        {
            const String script = @"
return  import 'LrDevelopController'.getSelectedTool()
";

            return  "develop" != this.ModuleName ? "" : this.SendScript(script, true);
        }

        /// <summary>
        /// Choosing the tool that is already active selects "loupe" instead, so the same action
        /// toggles a tool off. toolName must not be null, because Equals is called on it.
        /// </summary>
        public void SelectTool(String toolName)
        {
            this.EnsureDevelopModule();
            if (toolName.Equals(this.DevelopToolName))
            {
                toolName = "loupe";
            }

            var script = @"
import 'LrDevelopController'.selectTool('" + toolName + @"')
";

            this.SendScript(script);
        }

        /// <summary>
        /// Built once and cached; each value is the develop tool id sent to selectTool, in group
        /// "Tools".
        /// </summary>
        public PluginActionParameter[] GetTools()
        {
            if (this._tools != null)
            {
                return this._tools;
            }

            var tools = new List<PluginActionParameter>();
            void AddTool(String value, String displayName) => tools.Add(new PluginActionParameter(value, displayName ?? "", "Tools"));

            AddTool("loupe", "Develop");
            AddTool("localized", "Adjustment Brush");
            AddTool("circularGradient", "Radial Filter");
            AddTool("gradient", "Graduated Filter");
            AddTool("dust", "Spot Removal");
            AddTool("redeye", "Red Eye Removal");
            AddTool("crop", "Crop");

            this._tools = tools.ToArray();

            return this._tools;
        }

        /// <summary>
        /// Calls a Lua function that this script does not define, so it must resolve in the
        /// plugin's script environment, as must pasteDevelopSettings.
        /// </summary>
        public void CopyDevelopSettings() => this.SendScript($"copyDevelopSettings()");

        public void PasteDevelopSettings() => this.SendScript($"pasteDevelopSettings()");

        /// <summary>
        /// Reveals the panel first. A value of 0 becomes 1 and any other value becomes 0.
        /// </summary>
        public void TogglePerspectiveUpright()
        {
            const String script = @"
local function togglePerspectiveUpright()
	local LrDevelopController = import 'LrDevelopController'
	
    LrDevelopController.revealPanel('PerspectiveUpright')

    local value = LrDevelopController.getValue('PerspectiveUpright')

    if 0 == value then value = 1 else value = 0 end

    LrDevelopController.setValue('PerspectiveUpright', value)
end

togglePerspectiveUpright()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Steps to the next Upright mode and wraps past the range maximum back to the minimum;
        /// with a range of 0..5, the value 5 becomes 0.
        /// </summary>
        public void CyclePerspectiveUpright()
        {
            const String script = @"
local function cyclePerspectiveUpright()
	local LrDevelopController = import 'LrDevelopController'
	
    LrDevelopController.revealPanel('PerspectiveUpright')

    local value = LrDevelopController.getValue('PerspectiveUpright')
    value = value + 1

    local min, max = LrDevelopController.getRange('PerspectiveUpright')
	if value > max then value = min end

    LrDevelopController.setValue('PerspectiveUpright', value)
end

cyclePerspectiveUpright()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Same 0-to-1, anything-else-to-0 toggle as TogglePerspectiveUpright, applied to
        /// LensProfileEnable.
        /// </summary>
        public void ToggleLensProfileCorrections()
        {
            const String script = @"
local function toggleLensProfileCorrections()
	local LrDevelopController = import 'LrDevelopController'
	
    LrDevelopController.revealPanel('lensCorrectionsPanel')

    local value = LrDevelopController.getValue('LensProfileEnable')

    if 0 == value then value = 1 else value = 0 end

    LrDevelopController.setValue('LensProfileEnable', value)
end

toggleLensProfileCorrections()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Queries the adjustment's min and max once and caches (ln max − ln min) / 400, so 400
        /// steps cover the range on a log scale; for 2000..50000 that is ln 25 / 400 ≈ 0.00805. The
        /// cache ignores the adjustment name after the first call. An empty or malformed reply,
        /// including one from a failed send, throws.
        /// </summary>
        private Double GetTemperatureStep(String adjustment)
        {
            if (Double.IsNaN(this._temperatureStep))
            {
                var script = @"
local function getAdjustmentRange(adjustment)
    import 'LrApplicationView'.switchToModule('develop') -- required for getRange

	local min, max = import 'LrDevelopController'.getRange(adjustment)
	return min .. ';' .. max
end

return getAdjustmentRange('" + adjustment + @"')
";
                var range = this.SendScript(script, true).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (range.Length != 2)
                {
                    throw new Exception("Wrong adjustment tange format");
                }

                var rangeMin = this.ParseLuaDouble(range[0]);
                var rangeMax = this.ParseLuaDouble(range[1]);
                this._temperatureStep = (System.Math.Log(rangeMax) - System.Math.Log(rangeMin)) / 400;
            }

            return this._temperatureStep;
        }
        /// <summary>
        /// Value change for one unit of delta: 0.05 for global or local Exposure, 0.1 for sharpen
        /// radius and the perspective values, 1 for anything else including Temperature.
        /// </summary>
        private Double GetAdjustmentStep(String adjustment)
        {
            switch (adjustment)
            {
                case "Exposure":
                case "local_Exposure":
                    return 0.05;
                case "SharpenRadius":
                    return 0.1;
                case "PerspectiveRotate":
                case "PerspectiveX":
                case "PerspectiveY":
                    return 0.1;
            }

            return 1;
        }

        /// <summary>
        /// Multiplies the step by delta and formats it with two decimals; Exposure with delta −3
        /// sends changeAdjustmentValue('Exposure', -0.15). Temperature goes to
        /// changeTemperatureValue with 1 × delta. Both Lua functions come from the plugin
        /// environment.
        /// </summary>
        public void ChangeAdjustmentValue(String adjustment, Int32 delta)
        {
            var step = this.GetAdjustmentStep(adjustment) * delta;
            var scriptName = "changeAdjustmentValue";
            if (adjustment == "Temperature")
            {
                scriptName = "changeTemperatureValue";
            }
            var script = $"{scriptName}('{adjustment}', {this.FormatLuaDouble(step)})";

            this.SendScript(script);
        }

        /// <summary>
        /// Reveals the adjustment's panel before resetting it, so the change is visible in the UI.
        /// </summary>
        public void ResetAdjustmentValue(String adjustment)
        {
            var script = @"
local function resetAdjustmentValue(adjustment)
    local LrDevelopController = import 'LrDevelopController'
    LrDevelopController.revealPanel(adjustment)
    LrDevelopController.resetToDefault(adjustment)
end

resetAdjustmentValue('" + adjustment + @"')
";

            this.SendScript(script);
        }

        public void ResetAllAdjustments()
        {
            const String script = @"
local function resetAllAdjustments()
    local LrDevelopController = import 'LrDevelopController'
    LrDevelopController.resetAllDevelopAdjustments()
end

resetAllAdjustments()
";

            this.SendScript(script);
        }

        /// <summary>
        /// When no display name is given, it is derived from the ratio, so "16:9" is shown as "Crop
        /// Aspect Ratio 16 x 9"; the value stays "w:h".
        /// </summary>
        public PluginActionParameter[] GetCropAspectRatios()
        {
            if (this._cropAspectRatios != null)
            {
                return this._cropAspectRatios;
            }

            var cropAspectRatios = new List<PluginActionParameter>();
            void AddCropAspectRatio(String value, String displayName)
            {
                displayName = String.IsNullOrEmpty(displayName) ? value.Replace(":", " x ") : displayName;
                cropAspectRatios.Add(new PluginActionParameter(value, "Crop Aspect Ratio " + displayName, "Crop aspect ratio"));
            }

            AddCropAspectRatio("1:1", null);
            AddCropAspectRatio("2:1", null);
            AddCropAspectRatio("2:3", "2 x 3 / 4 x 6");
            AddCropAspectRatio("4:3", null);
            AddCropAspectRatio("4:5", "4 x 5 / 8 x 10");
            AddCropAspectRatio("5:3", null);
            AddCropAspectRatio("5:7", null);
            AddCropAspectRatio("16:9", null);
            AddCropAspectRatio("16:10", null);
            AddCropAspectRatio("17:22", null);

            this._cropAspectRatios = cropAspectRatios.ToArray();

            return this._cropAspectRatios;
        }

        public void ResetCrop()
        {
            const String script = @"
import 'LrDevelopController'.resetCrop()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Sends step × diff with two decimals; step 0.1 and diff −2 give rotateCropArea(-0.20), a
        /// function from the plugin environment.
        /// </summary>
        public void RotateCropArea(Int32 diff, Double step)
        {
            step *= diff;
            var script = $"rotateCropArea({this.FormatLuaDouble(step)})";
            this.SendScript(script);
        }

        /// <summary>
        /// diff is written into the script as an integer literal through interpolation.
        /// </summary>
        public void ChangeCropAreaSize(Int32 diff)
        {
            // Crop edges are fractions of the photo size. Width changes by 0.25% of photo width
            // per diff, height follows the current crop aspect, both are clamped to the photo, and
            // the crop is re-centred and pushed back inside 0..1. It stops when a side would drop
            // below 4 pixels. For a full 6000×4000 crop and diff −4, width 5940 and height 3960
            // give edges 0.005–0.995.
            var script = $@"
local function changeCropAreaSize(diff)
	local LrApplication = import 'LrApplication'
	local photo = LrApplication.activeCatalog():getTargetPhoto()
    local photoWidth = photo:getRawMetadata('width')
	local photoHeight = photo:getRawMetadata('height')

    local LrDevelopController = import 'LrDevelopController'
    local cropLeft = LrDevelopController.getValue('CropLeft')
    local cropRight = LrDevelopController.getValue('CropRight')
    local cropTop = LrDevelopController.getValue('CropTop')
    local cropBottom = LrDevelopController.getValue('CropBottom')

    local cropWidth = photoWidth * (cropRight - cropLeft)
    local cropHeight = photoHeight * (cropBottom - cropTop)
    local cropAspectRatio = cropWidth / cropHeight

    cropWidth = cropWidth + photoWidth * 0.0025 * diff
    if (cropWidth < 4) then return end
    if cropWidth > photoWidth then
        cropWidth = photoWidth
--        cropHeight = cropWidth / cropAspectRatio
    end

    cropHeight = cropWidth / cropAspectRatio
    if (cropHeight < 4) then return end
    if cropHeight > photoHeight then
        cropHeight = photoHeight
--        cropWidth = cropHeight * cropAspectRatio
    end
    
    local width = cropWidth / photoWidth
    local height = cropHeight / photoHeight

    local cropCenterX = cropLeft + (cropRight - cropLeft) / 2
    local cropCenterY = cropTop + (cropBottom - cropTop) / 2

    cropLeft = cropCenterX - width / 2
    if cropLeft < 0 then
    	cropLeft = 0
    	cropRight = cropLeft + width  
    end
    
    cropRight = cropLeft + width
    if cropRight > 1 then
    	cropRight = 1
    	cropLeft = cropRight - width  
    end

	cropTop = cropCenterY - height / 2
    if cropTop < 0 then
    	cropTop = 0
    	cropBottom = cropTop + height  
    end

	cropBottom = cropTop + height
    if cropBottom > 1 then
    	cropBottom = 1
    	cropTop = cropBottom - height  
    end

	LrDevelopController.setValue('CropLeft', cropLeft)
    LrDevelopController.setValue('CropRight', cropRight)
    LrDevelopController.setValue('CropTop', cropTop)
    LrDevelopController.setValue('CropBottom', cropBottom)
end

changeCropAreaSize({diff})
";
            this.SendScript(script);
        }

        /// <summary>
        /// Restores the full frame by setting all four edges; the crop angle is left unchanged.
        /// </summary>
        public void ResetCropAreaSize()
        {
            const String script = @"
local function resetCropAreaSize()
    local LrDevelopController = import 'LrDevelopController'

    LrDevelopController.setValue('CropLeft', 0)
    LrDevelopController.setValue('CropRight', 1)
    LrDevelopController.setValue('CropTop', 0)
    LrDevelopController.setValue('CropBottom', 1)
end

resetCropAreaSize()
";

            this.SendScript(script);
        }

        /// <summary>
        /// The ratio reaches Lua with two decimals, so 16/9 arrives as 1.78. The script applies it
        /// to the longer side of the current crop, width on a landscape crop and height on a
        /// portrait one.
        /// </summary>
        public void SetCropAspectRatio(Double cropAspectRatio)
        {
            // Finds the crop's corner from lines of slope tan(angle) and tan(angle−90°) to get
            // rotated sides oldw and oldh. It skips sides under 10 pixels or ratios already within
            // 0.00001. It then moves opposite edges inward by dif = half the excess, split into
            // cos/sin parts and normalised by pixel size. Unrotated 6000×4000 at 1.00: dif = 1000,
            // so left and right each move 1/6 and give 4000×4000.
            var script = @"
local function setCropAspectRatio(cropAspectRatio)
    local LrDevelopController = import 'LrDevelopController'
    
    local photo = import 'LrApplication'.activeCatalog():getTargetPhoto()
    local height = photo:getRawMetadata('height')
    local width = photo:getRawMetadata('width')

    local cropAngle = LrDevelopController.getValue('CropAngle')

    local cropTop = LrDevelopController.getValue('CropTop')
    local cropBottom = LrDevelopController.getValue('CropBottom')
    local cropRight = LrDevelopController.getValue('CropRight')
    local cropLeft = LrDevelopController.getValue('CropLeft')


    local k1 = math.tan(cropAngle*2*math.pi/360)
    local k2 = math.tan((-90+cropAngle)*2*math.pi/360)

    local a = width*cropLeft
    local b = height*cropTop
    local c = width*cropRight
    local d = height*cropBottom

    local x0_1 = b-k1*a
    local x0_2 = d-k2*c

    local newx = (x0_1-x0_2)/(k2-k1)
    local newy = k1*newx+x0_1

    local oldw = math.sqrt((newx-a)^2+(newy-b)^2)
    local oldh = math.sqrt((newx-c)^2+(newy-d)^2)

    if oldh < 10 or oldw < 10 then
        return
    end

    local hstep = 1/height
    local wstep = 1/width

    -- If aspect ratio is already correct, do nothing
    local limit = 0.00001
    if oldw > oldh then
        if math.abs(oldw - cropAspectRatio*oldh) < limit then return end
    else
        if math.abs(oldh - cropAspectRatio*oldw) < limit then return end
    end

    local dif
    local dir = 1
    if oldw > oldh then
            if oldw < cropAspectRatio*oldh then 
                dif = (oldh-oldw/cropAspectRatio)/2 
                dir = -1
            else
                dif = (oldw-oldh*cropAspectRatio)/2
                dir = 1
         end

        if dir == 1 then
            if cropAngle < 0 then
                cropAngle = -cropAngle

                LrDevelopController.setValue('CropRight', cropRight-dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft+dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom+dif*math.sin(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop-dif*math.sin(cropAngle*2*math.pi/360)*hstep)
            else
                LrDevelopController.setValue('CropRight', cropRight-dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft+dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.sin(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.sin(cropAngle*2*math.pi/360)*hstep)
            end
        else
            if cropAngle < 0 then
                cropAngle = -cropAngle

                LrDevelopController.setValue('CropRight', cropRight-dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft+dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.cos(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.cos(cropAngle*2*math.pi/360)*hstep)
            else
                LrDevelopController.setValue('CropRight', cropRight+dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft-dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.cos(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.cos(cropAngle*2*math.pi/360)*hstep)
            end
        end

    else
    
        if oldh < cropAspectRatio*oldw then 
            dif = (oldw-oldh/cropAspectRatio)/2 
            dir = -1
        else
            dif = (oldh-oldw*cropAspectRatio)/2
            dir = 1
        end

        if dir == 1 then
            if cropAngle < 0 then
                cropAngle = -cropAngle

                LrDevelopController.setValue('CropRight', cropRight-dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft+dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.sin(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.sin(cropAngle*2*math.pi/360)*hstep)
            else
                LrDevelopController.setValue('CropRight', cropRight+dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft-dif*math.cos(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom+dif*math.sin(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop-dif*math.sin(cropAngle*2*math.pi/360)*hstep)
            end
        else            
            if cropAngle < 0 then
                cropAngle = -cropAngle

                LrDevelopController.setValue('CropRight', cropRight-dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft+dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.cos(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.cos(cropAngle*2*math.pi/360)*hstep)
            else
                LrDevelopController.setValue('CropRight', cropRight+dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropLeft', cropLeft-dif*math.sin(cropAngle*2*math.pi/360)*wstep)
                LrDevelopController.setValue('CropBottom', cropBottom-dif*math.cos(cropAngle*2*math.pi/360)*hstep)
                LrDevelopController.setValue('CropTop', cropTop+dif*math.cos(cropAngle*2*math.pi/360)*hstep)
            end
        end 
    end
end

setCropAspectRatio(" + this.FormatLuaDouble(cropAspectRatio) + @")
";

            this.SendScript(script);
        }

        /// <summary>
        /// Chooses the reset call from the cached DevelopToolName; for any other tool it sends
        /// nothing.
        /// </summary>
        public void ResetLocalizedAdjustments()
        {
            switch (this.DevelopToolName)
            {
                case "localized":
                    this.SendScript($"import 'LrDevelopController'.resetBrushing()");
                    break;

                case "circularGradient":
                    this.SendScript($"import 'LrDevelopController'.resetCircularGradient()");
                    break;

                case "gradient":
                    this.SendScript($"import 'LrDevelopController'.resetGradient()");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Prefixes "local_", so "Exposure" becomes "local_Exposure" and gets the 0.05 step.
        /// </summary>
        public void ChangeLocalizedAdjustmentValue(String adjustment, Int32 delta) => this.ChangeAdjustmentValue("local_" + adjustment, delta);

        public void ResetLocalizedAdjustmentValue(String adjustment) => this.ResetAdjustmentValue("local_" + adjustment);

        /// <summary>
        /// Drops the list and reloads it on a background task; a GetDevelopPresets call before that
        /// finishes sees null and reloads synchronously too.
        /// </summary>
        public void ClearDevelopPresets()
        {
            if (this._developPresets != null)
            {
                this._developPresets = null;
            }

            Task.Factory.StartNew(this.UpdateDevelopPresets);
        }

        public PluginActionParameter[] GetDevelopPresets()
        {
            if (this._developPresets == null)
            {
                this.UpdateDevelopPresets();
            }
            return this._developPresets;
        }

        /// <summary>
        /// Rebuilds the preset list in two stages: one request for all folder names, then one
        /// request per folder for its "name|uuid|" pairs. The UUID map is cleared first and
        /// refilled as folders are read.
        /// </summary>
        private void UpdateDevelopPresets()
        {
            this._developPresetUuids.Clear();
            var presets = new List<PluginActionParameter>();

            try
            {
                // get preset folders
                var getPresetsFoldersScript = @"
function getDevelopPresetFolders()
    local response = ''

    local presetFolders = import 'LrApplication'.developPresetFolders()
    for _,folder in pairs(presetFolders) do
        response = response .. '|' .. string.gsub(folder:getName(), '|', '#&@!@&#')
    end

    return response
end

return getDevelopPresetFolders()
";

                // Folder names come back joined by '|', with any '|' inside a name replaced by a
                // marker so the split stays unambiguous.
                var presetFoldersText = this.SendScript(getPresetsFoldersScript, true);

                if (String.IsNullOrEmpty(presetFoldersText))
                {
                    Tracer.Warning("Cannot get develop preset folders from Lightroom");
                    // With no reply the cache becomes an empty array, so callers get an empty list
                    // instead of null.
                    this._developPresets = presets.ToArray();
                    return;
                }

                // An empty array is published before the per-folder loop, so a concurrent
                // GetDevelopPresets sees an empty list rather than starting another load.
                this._developPresets = presets.ToArray();

                var presetFolders = presetFoldersText.SplitCsv('|');
                Tracer.Trace($"{presetFolders.Length} preset folders found");

                // The %%%folderName%%% placeholder is replaced in C#. Lua turns the apostrophe
                // marker back into "'" and returns "name|uuid|" for each preset in the first
                // folder whose name matches exactly, or "" if none matches.
                var getPresetsScriptTemplate = @"
function getDevelopPresets(folderName)
    folderName = string.gsub(folderName, '@#&!&#@', ""'"")

    local response = ''

	local presetFolders = import 'LrApplication'.developPresetFolders()
	for _,folder in pairs(presetFolders) do
        if folder:getName() == folderName then
            local presets = folder:getDevelopPresets()
		    for _,preset in pairs(presets) do    
                response = response .. string.gsub(preset:getName(), '|', '#&@!@&#') .. '|' .. preset:getUuid() .. '|'
		    end
            return response
        end
	end

   return ''
end

return getDevelopPresets('%%%folderName%%%')
";
                foreach (var presetFolder in presetFolders)
                {
                    // Restores '|' characters that the folder script had replaced with the marker.
                    var folderName = presetFolder.Replace("#&@!@&#", "|");

                    // Apostrophes become a marker so the name can sit inside a single-quoted Lua
                    // literal.
                    var presetsText = this.SendScript(getPresetsScriptTemplate.Replace("%%%folderName%%%", folderName.Replace("'", "@#&!&#@")), true);

                    if (String.IsNullOrEmpty(presetsText))
                    {
                        continue;
                    }

                    // get presets
                    var presetNamesAndUuids = presetsText.SplitCsv('|');
                    // Entries alternate name and UUID, so integer division gives the pair count
                    // and an odd trailing item is ignored.
                    var presetCount = presetNamesAndUuids.Length / 2;
                    Tracer.Trace($"{presetCount} presets found in folder '{folderName}'");

                    var i = 0;

                    for (var j = 0; j < presetCount; j++)
                    {
                        var presetName = presetNamesAndUuids[i].Replace("#&@!@&#", "|");
                        var presetUuid = presetNamesAndUuids[i + 1];

                        // The key joins folder and preset name, so equal names in different
                        // folders stay distinct; a repeated key overwrites the earlier UUID.
                        var presetValue = folderName + "|" + presetName;

                        presets.Add(new PluginActionParameter(presetValue, presetName, folderName));

                        this._developPresetUuids[presetValue] = presetUuid;

                        i += 2;
                    }
                }

                Tracer.Trace($"{presets.Count} presets found in total");
            }
            catch (Exception exception)
            {
                Tracer.Error("Cannot get develop presets", exception);
            }

            // Reached also after an exception, publishing whatever presets were collected before
            // the failure.
            this._developPresets = presets.ToArray();
        }

        /// <summary>
        /// A value with '|' after its first character is treated as a "folder|name" key and
        /// translated to a UUID, loading presets once if never loaded. Any other value is used
        /// directly as a UUID. An unknown key logs a warning and sends nothing.
        /// </summary>
        public void ApplyDevelopPreset(String parameterValue)
        {
            var presetValue = parameterValue;

            if (presetValue.IndexOf('|') > 0)
            {
                // try to get uuid from cached develop presets
                if (this._developPresets == null)
                {
                    this.UpdateDevelopPresets();
                }

                if (!this._developPresetUuids.ContainsKey(parameterValue))
                {
                    Tracer.Warning("Unknown develop preset: '" + parameterValue + "'");
                    return;
                }

                presetValue = this._developPresetUuids[parameterValue];
            }

            // Applies the preset to every target photo in an async task inside one write-access
            // block named after the preset, which becomes its undo step, then shows a bezel.
            var script = @"
local function applyDevelopPreset(presetUuid)
	local LrApplication = import 'LrApplication'
	local preset = LrApplication.developPresetByUuid(presetUuid)
	local presetName = preset:getName() .. ' preset'

	local LrTasks = import 'LrTasks'
	LrTasks.startAsyncTask(function()
		local catalog = LrApplication.activeCatalog()
		catalog:withWriteAccessDo(presetName, function (context)
            local photos = catalog:getTargetPhotos()
            for _, photo in ipairs(photos) do
    			if photo ~= nil then photo:applyDevelopPreset(preset) end
            end

			showBezel(presetName .. ' applied')
		end)
	end)
end

applyDevelopPreset('" + presetValue + @"')
";
            this.SendScript(script);
        }

        /// <summary>
        /// Export presets live in an "Export Presets" folder under the directory from
        /// Lightroom6Helpers.GetUserDirectory.
        /// </summary>
        private String GetExportPresetsDirectoryPath()
        {
            var userDirectory = Lightroom6Helpers.GetUserDirectory();
            return Path.Combine(userDirectory, "Export Presets");
        }

        /// <summary>
        /// Recursively scans the folder and caches the result; a missing folder gives an empty
        /// cached list. Each value is the file path relative to the export presets folder (the +1
        /// skips the separator), the display name is the file name without extension, and the group
        /// is the containing folder's name.
        /// </summary>
        public PluginActionParameter[] GetExportPresets()
        {
            if (this._exportPresets != null)
            {
                return this._exportPresets;
            }

            var developPresets = new List<PluginActionParameter>();

            var userDirectory = Lightroom6Helpers.GetUserDirectory();
            var exportPresetsPath = this.GetExportPresetsDirectoryPath();

            var userDirectoryPrefixLength = exportPresetsPath.Length + 1;

            void ScanDirectory(DirectoryInfo directoryInfo)
            {
                if (!directoryInfo.Exists)
                {
                    return;
                }

                foreach (var fileInfo in directoryInfo.GetFiles())
                {
                    try
                    {
                        // Only files whose text contains type = "Export", with whitespace on both
                        // sides of '=', are listed; unreadable files are skipped with a warning.
                        if (!Regex.IsMatch(File.ReadAllText(fileInfo.FullName), @"type\s+=\s+""Export""", RegexOptions.Singleline))
                        {
                            Tracer.Trace("File skipped: " + fileInfo.Name);
                            continue;
                        }
                    }
                    catch (Exception exception)
                    {
                        Tracer.Warning("Cannot read export file", exception);
                        continue;
                    }

                    var developPreset = new PluginActionParameter(fileInfo.FullName.Substring(userDirectoryPrefixLength), Path.GetFileNameWithoutExtension(fileInfo.Name), directoryInfo.Name);
                    developPresets.Add(developPreset);
                }

                foreach (var subDirectoryInfo in directoryInfo.GetDirectories())
                {
                    ScanDirectory(subDirectoryInfo);
                }
            }

            ScanDirectory(new DirectoryInfo(exportPresetsPath));

            this._exportPresets = developPresets.ToArray();

            return this._exportPresets;
        }

        /// <summary>
        /// Accepts paths written with '/' on any platform and resolves them under the export
        /// presets folder.
        /// </summary>
        public void ApplyExportPreset(String presetFilePath)
        {
            presetFilePath = presetFilePath.Replace('/', Path.DirectorySeparatorChar);

            presetFilePath = Path.Combine(this.GetExportPresetsDirectoryPath(), presetFilePath);
            if (!File.Exists(presetFilePath))
            {
                Tracer.Warning("Preset file not found: '" + presetFilePath + "'");
                return;
            }

            var presetName = Path.GetFileNameWithoutExtension(presetFilePath);

            var presetContent = File.ReadAllText(presetFilePath);
            // Takes the text between "value = {" and the nearest "}," across lines and pastes it
            // unchanged as the body of the Lua settings table.
            var match = Regex.Match(presetContent, @"value\s*=\s*{(.*?)},", RegexOptions.Singleline);
            if (!match.Success || match.Groups.Count != 2)
            {
                Tracer.Warning("Invalid export preset file: " + presetFilePath);
                return;
            }

            var valueContent = match.Groups[1].Value;

            // Runs the export synchronously on the current Lua task, counts the renditions that
            // rendered with a path, and reports the count in a bezel. Path and name are escaped
            // with EscapeLuaString.
            var script = @"
local function applyExportPreset(presetFilePath, presetName)
    showBezel('Starting export using ""' .. presetName .. '"" preset')

    local photos = import 'LrApplication'.activeCatalog():getTargetPhotos()

    local settings =
    {" + valueContent + @"
    }

    local exportSession = import 'LrExportSession'
    {
        photosToExport = photos,
        exportSettings = settings,
    }

    exportSession:doExportOnCurrentTask()

    local count = 0
    for _, rendition in exportSession:renditions() do
        local success, path = rendition:waitForRender()
    
        if success and path then
            count = count + 1
        else
            trace('Export failed: ' .. success .. ': ' .. path)
        end
    end

    showBezel(tostring(count) .. ' photos exported using ""' .. presetName .. '"" preset')
end

applyExportPreset('" + EscapeLuaString(presetFilePath) + @"', '" + EscapeLuaString(presetName) + @"')
";
            this.SendScript(script);
        }

        /// <summary>
        /// Flag 1 means pick, so a picked photo loses its flag; an unflagged or rejected photo
        /// becomes a pick.
        /// </summary>
        public void TogglePickFlag()
        {
            const String script = @"
local function togglePickFlag()
    local LrSelection = import 'LrSelection'
    local flag = LrSelection.getFlag()
    if 1 == flag then LrSelection.removeFlag() else LrSelection.flagAsPick() end
end;

togglePickFlag()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Flag −1 means reject, so a rejected photo loses its flag; any other photo is rejected.
        /// </summary>
        public void ToggleRejectFlag()
        {
            const String script = @"
local function toggleRejectFlag()
    local LrSelection = import 'LrSelection'
    local flag = LrSelection.getFlag()
    if -1 == flag then LrSelection.removeFlag() else LrSelection.flagAsReject() end
end;

toggleRejectFlag()
";

            this.SendScript(script);
        }

        public void RemoveFlag()
        {
            const String script = @"
import 'LrSelection'.removeFlag()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Indexes run '' = 0, flagged 1, unflagged 2, unrejected 3, rejected 4, nonneutral 5,
        /// nonflagged 6, all 7, and unknown names map to 0. The new filter is the current index XOR
        /// the requested one: flagged twice gives 0 (''), flagged then unflagged gives 3
        /// (unrejected), flagged then rejected gives 5 (nonneutral).
        /// </summary>
        public void FlagFilter(String flag)
        {
            var script = @"
local flagNames = { '','flagged', 'unflagged', 'unrejected', 'rejected', 'nonneutral', 'nonflagged', 'all' }

local function getFlagIndex(flagName)
  for key, value in pairs(flagNames) do
    if value == flagName then
      return key - 1
    end
  end
  return 0
end

local function flagFilter(flag)
	local catalog = import 'LrApplication'.activeCatalog() 
	local filter = catalog:getCurrentViewFilter()

    local pick = filter['pick']

	local pickIndex = getFlagIndex(pick)
    local flagIndex = getFlagIndex(flag)
    
	pickIndex = import 'LrMath'.bitXor(pickIndex, flagIndex)
	pick = flagNames[pickIndex + 1]

    filter['pick'] = pick

    if pick then
	    filter['filtersActive'] = true
    end
	
	catalog:setViewFilter(filter)
	
	return pick
end

return flagFilter('" + flag + @"')
";

            // Sent without waiting, so the filter name the script returns is discarded.
            this.SendScript(script);
        }

        /// <summary>
        /// Values are flag names from FlagFilter's Lua table; the list is built once.
        /// </summary>
        public PluginActionParameter[] GetFlagFilters()
        {
            if (this._flagFilters != null)
            {
                return this._flagFilters;
            }

            var flagFilters = new List<PluginActionParameter>();
            void AddTool(String value, String displayName) => flagFilters.Add(new PluginActionParameter(value, "Filter: " + displayName, "Rating & Collections"));

            AddTool("flagged", "Pick flag");
            AddTool("rejected", "Reject flag");
            AddTool("unflagged", "Unflagged");

            this._flagFilters = flagFilters.ToArray();

            return this._flagFilters;
        }

        /// <summary>
        /// Reply is major.minor.revision.build.publicBeta joined by dots, with publicBeta passed
        /// through tostring; an empty string means the call failed.
        /// </summary>
        public String GetVersion()
        {
            const String script = @"
function getVersion()
	local table = import 'LrApplication'.versionTable()
	return table['major'] .. '.' .. table['minor'] .. '.' .. table['revision'] .. '.' .. table['build'] .. '.' .. tostring(table['publicBeta'])
end

return getVersion()";

            return this.SendScript(script, true);
        }

        /// <summary>
        /// Logging calls use their own plugin functions rather than runscript; only the getter
        /// waits for a reply.
        /// </summary>
        public String GetLoggingMode() => this.SendFunction("getlogging", "", true);

        public void SetLoggingMode(String loggingMode) => this.SendFunction("setlogging", loggingMode, false);

        /// <summary>
        /// Calls the plugin environment's showBezel with the message in single quotes and delay
        /// passed through unchanged.
        /// </summary>
        public void ShowBezel(String message, Int32 delay = 2)
        {
            var script = $@"
showBezel('{message}', {delay})
";

            this.SendScript(script);
        }

        public String GetUiLanguage() => this.SendScript(@"return import 'LrLocalization'.currentLanguage()", true);

        public String GetCurrentModuleName()
        {
            const String script = @"
return  import 'LrApplicationView'.getCurrentModuleName()
";

            return this.SendScript(script, true);
        }

        /// <summary>
        /// Only requests the switch; ModuleName changes when the plugin sends "modulechanged".
        /// </summary>
        public void SwitchToModule(String moduleName)
        {
            var script = @"
import 'LrApplicationView'.switchToModule('" + moduleName + @"')
";

            this.SendScript(script);
        }

        /// <summary>
        /// Exact, case-sensitive comparison; ModuleName must already be set, or Equals throws on
        /// null.
        /// </summary>
        public Boolean IsDevelopModule() => this.ModuleName.Equals("develop");

        public void ToggleDevelopLibraryModules() => this.SwitchToModule(this.IsDevelopModule() ? "library" : "develop");

        public void ToggleDevelopPrintModules() => this.SwitchToModule(this.IsDevelopModule() ? "print" : "develop");

        /// <summary>
        /// Guarded by canRedo, so nothing happens when there is nothing to redo; Undo is guarded
        /// the same way.
        /// </summary>
        public void Redo()
        {
            const String script = @"
local LrUndo = import 'LrUndo'
if LrUndo.canRedo() then LrUndo.redo() end
";

            this.SendScript(script);
        }

        public void Undo()
        {
            const String script = @"
local LrUndo = import 'LrUndo'
if LrUndo.canUndo() then LrUndo.undo() end
";

            this.SendScript(script);
        }

        public void ZoomIn()
        {
            const String script = @"
import 'LrApplicationView'.zoomIn()
";

            this.SendScript(script);
        }

        public void ZoomInSome()
        {
            const String script = @"
import 'LrApplicationView'.zoomInSome()
";

            this.SendScript(script);
        }

        public void ZoomOut()
        {
            const String script = @"
import 'LrApplicationView'.zoomOut()
";

            this.SendScript(script);
        }

        public void ZoomOutSome()
        {
            const String script = @"
import 'LrApplicationView'.zoomOutSome()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Runs inside an async task, so the call returns before the copies exist.
        /// </summary>
        public void CreateVirtualCopies()
        {
            const String script = @"
local function createVirtualCopies()
    import 'LrTasks'.startAsyncTask(function ()
        import 'LrApplication'.activeCatalog():createVirtualCopies()
    end)
end;

createVirtualCopies()
";

            this.SendScript(script);
        }

        /// <summary>
        /// _isColorMode is set true first, so BlackAndWhite flips it to false, while Hue,
        /// Saturation and Luminance also record themselves in _lastColorMode. An unknown mode
        /// returns without sending. The panel is revealed only when switchToPanel is true.
        /// </summary>
        public void SetColorMode(LightroomColorMode colorMode, Boolean switchToPanel)
        {
            var panelName = String.Empty;
            this._isColorMode = true;

            switch (colorMode)
            {
                default:
                    return;

                case LightroomColorMode.Hue:
                    this._lastColorMode = LightroomColorMode.Hue;
                    panelName = "HueAdjustmentRed";
                    break;

                case LightroomColorMode.Saturation:
                    this._lastColorMode = LightroomColorMode.Saturation;
                    panelName = "SaturationAdjustmentRed";
                    break;

                case LightroomColorMode.Luminance:
                    this._lastColorMode = LightroomColorMode.Luminance;
                    panelName = "LuminanceAdjustmentRed";
                    break;

                case LightroomColorMode.BlackAndWhite:
                    this._isColorMode = !this._isColorMode;
                    panelName = "GrayMixerRed";
                    break;
            }

            if (switchToPanel)
            {
                var script = @"
import 'LrDevelopController'.revealPanel('" + panelName + @"')
";

                this.SendScript(script);
            }
        }

        /// <summary>
        /// From color with Hue last used, the first call flips to false and
        /// SetColorMode(BlackAndWhite) reveals the gray mixer, leaving _isColorMode false. The next
        /// call flips to true and reveals the Hue panel.
        /// </summary>
        public void ToggleColorMode()
        {
            this._isColorMode = !this._isColorMode;
            this.SetColorMode(this._isColorMode ? this._lastColorMode : LightroomColorMode.BlackAndWhite, true);
        }

        /// <summary>
        /// From another module it switches to develop, applies the requested view and sets the
        /// return flag. A later call while ModuleName is develop switches to library and clears the
        /// flag without changing the view. Inside develop, repeating the current mode shows the
        /// loupe, so BeforeAfter twice shows develop_before_after_horiz and then develop_loupe.
        /// </summary>
        private void SetBeforeAfterOnly(BeforeAfterOnly beforeAfterOnly)
        {
            // if returning from Before/After in Library lets go back there
            if (this._beforeAfterFromLibrary && this.IsDevelopModule())
            {
                this.SwitchToModule("library");
                this._beforeAfterFromLibrary = false;
                return;
            }

            // if not on Develop lets switch there, but remember to return when Before/After is turned off
            if (this.EnsureDevelopModule())
            {
                this._beforeAfterFromLibrary = true;
            }
            // if already in Develop then toggle view mode - turn off when it's the same and make sure to turn on other modes
            else if (beforeAfterOnly == this._beforeAfterOnly)
            {
                beforeAfterOnly = BeforeAfterOnly.After;
            }

            this._beforeAfterOnly = beforeAfterOnly;

            // After, the default, maps to the plain loupe view.
            var script = "develop_loupe";
            switch (this._beforeAfterOnly)
            {
                case BeforeAfterOnly.Before:
                    script = "develop_before";
                    break;
                case BeforeAfterOnly.BeforeAfter:
                    script = "develop_before_after_horiz";
                    break;
            }
            script = @"
import 'LrApplicationView'.showView('" + script + @"')
";

            this.SendScript(script);
        }

        public void ToggleBeforeAfter() => this.SetBeforeAfterOnly(BeforeAfterOnly.BeforeAfter);

        public void ToggleBeforeOnly() => this.SetBeforeAfterOnly(BeforeAfterOnly.Before);

        /// <summary>
        /// Adds the target photo to the target collection or removes it if already there; nothing
        /// happens without a target photo.
        /// </summary>
        public void ToggleQuickCollection()
        {
            const String script = @"
local function addOrRemovePhotoFromTargetCollection()
	local catalog = import 'LrApplication'.activeCatalog()
	local photo = catalog:getTargetPhoto()
	if photo ~= nil then
        photo:addOrRemoveFromTargetCollection()
    end
end

addOrRemovePhotoFromTargetCollection()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Each unit of value is five Quick Develop units, so 2 sends 10; the white balance variant
        /// below scales the same way.
        /// </summary>
        public void QuickDevelopAdjustImage(String settingName, Int32 value)
        {
            var script = $@"
local function quickDevelopAdjustImage(settingName, value)
	local catalog = import 'LrApplication'.activeCatalog()
	local photo = catalog:getTargetPhoto()
	if photo ~= nil then
        photo:quickDevelopAdjustImage(settingName, value)
    end
end

quickDevelopAdjustImage('{settingName}', {value * 5})
";

            this.SendScript(script);
        }

        public void QuickDevelopAdjustWhiteBalance(String settingName, Int32 value)
        {
            var script = $@"
local function quickDevelopAdjustWhiteBalance(settingName, value)
	local catalog = import 'LrApplication'.activeCatalog()
	local photo = catalog:getTargetPhoto()
	if photo ~= nil then
        photo:quickDevelopAdjustWhiteBalance(settingName, value)
    end
end

quickDevelopAdjustWhiteBalance('{settingName}', {value * 5})
";

            this.SendScript(script);
        }

        /// <summary>
        /// The Lua method name is assembled from the suffix, giving rotateLeft or rotateRight on
        /// the target photo.
        /// </summary>
        public void RotateLeftOrRight(Boolean rotateLeft)
        {
            var suffix = rotateLeft ? "Left" : "Right";

            var script = @"
local function rotateLeftOrRight()
	local catalog = import 'LrApplication'.activeCatalog()
	local photo = catalog:getTargetPhoto()
	if photo ~= nil then
        photo:rotate" + suffix + @"()
    end
end

rotateLeftOrRight()
";

            this.SendScript(script);
        }

        /// <summary>
        /// Changes only client-side state and shows a bezel; no rating is sent.
        /// </summary>
        public void ToggleRatingMode()
        {
            this._ratingMode = this._ratingMode == RatingMode.Star ? RatingMode.Color : RatingMode.Star;
            this.ShowBezel(this._ratingMode == RatingMode.Star ? "Zalbevan is using Star ratings" : "Zalbevan is using Color ratings");
        }

        /// <summary>
        /// '0' means no stars in star mode and the "none" label in color mode.
        /// </summary>
        public void ClearRating() => this.SetRating('0');

        /// <summary>
        /// In star mode the character is written into Lua as a numeric literal, so '3' sends
        /// setRating(3), and repeating the current rating clears it to 0. In color mode '0'…'5'
        /// index none, red, yellow, green, blue, purple, and other characters throw
        /// IndexOutOfRangeException. Choosing the current label removes it, and the bezel
        /// capitalises the first letter, so red shows as Red.
        /// </summary>
        public void SetRating(Char rating)
        {
            var script = "";

            if (this._ratingMode == RatingMode.Star)
            {
                script = $@"
function setRating(newRating)
    local LrSelection = import 'LrSelection'
    if newRating == LrSelection.getRating() then newRating = 0 end
    LrSelection.setRating(newRating)
end

setRating({rating})
";
            }
            else
            {
                var colorLabels = new[] { "none", "red", "yellow", "green", "blue", "purple" };

                var colorLabel = colorLabels[rating - '0'];

                script = @"
local function setColorLabel(newColorLabel)
    local LrSelection = import 'LrSelection'
    if newColorLabel == LrSelection.getColorLabel() then newColorLabel = 'none' end
    LrSelection.setColorLabel(newColorLabel)

    newColorLabel = LrSelection.getColorLabel()
    if 'none' == newColorLabel then
        showBezel('Removed color label')
    else
        newColorLabel = newColorLabel:gsub('^%l', string.upper)
        showBezel('Set color label to ' .. newColorLabel)
    end
end

setColorLabel('" + colorLabel + @"')
";
            }

            this.SendScript(script);
        }

        public void RatingFilter(Char rating)
        {
            // Written into the script as the Lua literal true or false, choosing the star or color
            // branch.
            var filterType = this._ratingMode == RatingMode.Star ? "true" : "false";

            // Doubled braces become one literal brace in Lua's label table. In star mode,
            // requesting the active ">=" minimum resets minRating to 0; otherwise it sets ">=
            // stars". In color mode the digit selects label1…label5, which is cleared if already
            // set while filters are active and set otherwise.
            var script = $@"

local function ratingFilter(starsString)
	local catalog = import 'LrApplication'.activeCatalog() 
	local filter = catalog:getCurrentViewFilter()
	
	local stars = tonumber(starsString)
	
	if {filterType} then
        if ('>=' == filter['ratingOp']) and (stars == filter['minRating']) then
		    filter['minRating'] = 0
	    else
		    filter['minRating'] = stars
		    filter['ratingOp'] = '>='
		    filter['filtersActive'] = true
	    end
    else
        local labels = {{ 'label1', 'label2', 'label3', 'label4', 'label5' }}
        local label = labels[stars]

        if filter['filtersActive'] and filter[label] then
            filter[label] = false
	    else
		    filter[label] = true
		    filter['filtersActive'] = true
	    end
    end
	
	catalog:setViewFilter(filter)
end

return ratingFilter('{rating}')
";
            this.SendScript(script);
        }
    }
}
