/*
 * Drives a remote host application over the LightroomConnection base by building script text and
 * sending it through SendScript, which cleans the text, wraps it with SendFunction and hands it to
 * SendMessage for a fire-and-forget Send or a timed SendAndReceive. Most option lists (flag
 * filters, crop ratios, tools, color gradings, quick-develop settings) are built on first request
 * and cached in fields. Mask state lives in Masks, SelectedMaskId and SelectedMaskToolId,
 * refreshed by GetMasks(false), while change notices arrive through OnMessageReceived. Export
 * presets come from a watched user directory, and develop presets come from scripted queries that
 * fill a key-to-uuid map. OnConnected runs the initial queries in a fixed order.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public partial class LightroomController : LightroomConnection
    {
        /// <summary>
        /// Cached flag-filter list; null until GetFlagFilters first builds it, then returned as the
        /// same array on every call.
        /// </summary>
        private PluginActionParameter[] _flagFilters;

        /// <summary>
        /// Cached list for GetQuickDevelopAdjustImageParameters, built once on first call.
        /// </summary>
        private PluginActionParameter[] _quickDevelopAdjustImageParameters;

        /// <summary>
        /// Cached list for GetQuickDevelopAdjustWhiteBalance, built once on first call.
        /// </summary>
        private PluginActionParameter[] _quickDevelopAdjustWhiteBalanceParameters;

        /// <summary>
        /// Maps localized mask tool names to the identifiers sent to the host; null until
        /// UpdateLocalizedMaskToolNames runs.
        /// </summary>
        private Dictionary<String, String> _localizedMaskTools;

        /// <summary>
        /// Export presets read from disk; rebuilt by OnFolderChanged and set to null by ClearCache
        /// so the next GetExportPresets reads them again.
        /// </summary>
        private PluginActionParameter[] _exportPresets;

        /// <summary>
        /// Watcher on the export presets directory; stays null when that directory did not exist at
        /// InitExportPresetsWatcher time.
        /// </summary>
        private FileSystemWatcher _exportPresetsWatcher;

        /// <summary>
        /// Cached crop aspect ratio list, built once by GetCropAspectRatios.
        /// </summary>
        private PluginActionParameter[] _cropAspectRatios;

        /// <summary>
        /// NaN marks the step as not computed yet; GetTemperatureStep fills it once from the host's
        /// reported range.
        /// </summary>
        private Double _temperatureStep;

        /// <summary>
        /// Cached tool list; it is built with the localization engine and version known on the
        /// first GetTools call and then reused.
        /// </summary>
        private PluginActionParameter[] _tools;

        /// <summary>
        /// Cached color grading list, built once with the first localization engine passed in.
        /// </summary>
        private PluginActionParameter[] _colorGradings;

        /// <summary>
        /// Develop presets from the host; null means UpdateDevelopPresets must run before
        /// GetDevelopPresets can answer.
        /// </summary>
        private PluginActionParameter[] _developPresets;

        /// <summary>
        /// Maps each develop preset key (folder plus name) to the uuid the host needs; cleared at
        /// the start of every UpdateDevelopPresets and by ClearCache.
        /// </summary>
        private Dictionary<String, String> _developPresetUuids;

        /// <summary>
        /// Zero means the host version is not known yet, so MajorVersion queries it again.
        /// </summary>
        private Int32 _majorVersion;

        /// <summary>
        /// Last of Hue, Saturation or Luminance chosen in SetColorMode; ToggleColorMode returns to
        /// it when leaving black and white.
        /// </summary>
        private LightroomColorMode _lastColorMode;

        /// <summary>
        /// True while a color panel mode is active, false in black and white; read by IsColorMode
        /// and flipped by ToggleColorMode.
        /// </summary>
        private Boolean _isColorMode;

        private LightroomController.BeforeAfterOnly _beforeAfterOnly;

        private Boolean _beforeAfterFromLibrary;

        /// <summary>
        /// Decides whether SetRating sends a star rating or a color label, and which filter
        /// RatingFilter uses.
        /// </summary>
        private LightroomController.RatingMode _ratingMode;

        /// <summary>
        /// Culture used both to format numbers into scripts and to parse numbers back, so both
        /// directions agree on the decimal separator whatever the UI culture is.
        /// </summary>
        private CultureInfo _doubleFormattingCultureInfo;

        public void TogglePickFlag()
        {
            // Fire-and-forget: waitForResult is false, so SendMessage returns an empty string once
            // Send completes.
            this.SendScript(global::p.bq(32325), false, global::t.bu(1));
        }

        public void ToggleRejectFlag()
        {
            this.SendScript(global::p.bq(32574), false, global::t.bu(1));
        }

        public void RemoveFlag()
        {
            this.SendScript(global::p.bq(31784), false, global::t.bu(1));
        }

        /// <summary>
        /// Wraps the flag value between two script pieces; the value is inserted as given, with no
        /// escaping.
        /// </summary>
        public void FlagFilter(String flag)
        {
            var script = global::p.bq(31810) + flag + global::p.bq(31613);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Returns the cached array after the first call, so the three entries are created only
        /// once.
        /// </summary>
        public PluginActionParameter[] GetFlagFilters()
        {
            if (this._flagFilters != null)
            {
                return this._flagFilters;
            }

            var flagFilters = new List<PluginActionParameter>();

            AddFlagFilter(global::p.bq(31600), global::p.bq(31624));
            AddFlagFilter(global::p.bq(31658), global::p.bq(31649));
            AddFlagFilter(global::p.bq(31622), global::p.bq(31644));

            this._flagFilters = flagFilters.ToArray();
            return this._flagFilters;

            // Each entry's display name gets a common prefix, and all entries share one group
            // name.
            void AddFlagFilter(String value, String displayName) => flagFilters.Add(new PluginActionParameter(value, global::p.bq(55819) + displayName, global::p.bq(55810)));
        }

        /// <summary>
        /// Mask list cached by GetMasks(false); null until that first call or after
        /// CleanAllProperties.
        /// </summary>
        internal List<Mask> Masks { get; set; }

        internal String SelectedMaskId { get; set; }

        internal String SelectedMaskToolId { get; set; }

        internal LightroomController.MaskingMode CurrentMaskMode { get; set; }

        /// <summary>
        /// Raised from OnMessageReceived with the raw message parameter; this class does not parse
        /// it.
        /// </summary>
        internal event EventHandler<String> OnMasksChanged;

        internal event EventHandler<String> OnSelectedMaskChanged;

        internal event EventHandler<String> OnSelectedMaskToolChanged;

        /// <summary>
        /// Drops the cached mask list and both selection ids together, so later cached lookups
        /// start from a blank state.
        /// </summary>
        private void CleanAllProperties()
        {
            this.Masks = null;
            this.SelectedMaskId = null;
            this.SelectedMaskToolId = null;
        }

        public void DeselectOtherPhotos()
        {
            this.SendScript(global::p.bq(31677), false, global::t.bu(1));
        }

        public void ToggleQuickCollection()
        {
            this.SendScript(global::p.bq(30880), false, global::t.bu(1));
        }

        /// <summary>
        /// Builds the list once; every entry uses the same text for its value and its display name.
        /// </summary>
        public PluginActionParameter[] GetQuickDevelopAdjustImageParameters()
        {
            if (this._quickDevelopAdjustImageParameters != null)
            {
                return this._quickDevelopAdjustImageParameters;
            }

            var parameters = new List<PluginActionParameter>();

            AddParameter(global::p.bq(30220), global::p.bq(30220));
            AddParameter(global::p.bq(31209), global::p.bq(31209));
            AddParameter(global::p.bq(31171), global::p.bq(31171));
            AddParameter(global::p.bq(30213), global::p.bq(30213));
            AddParameter(global::p.bq(31230), global::p.bq(31230));
            AddParameter(global::p.bq(31201), global::p.bq(31201));
            AddParameter(global::p.bq(31185), global::p.bq(31185));
            AddParameter(global::p.bq(31194), global::p.bq(31194));
            AddParameter(global::p.bq(30219), global::p.bq(30219));

            this._quickDevelopAdjustImageParameters = parameters.ToArray();
            return this._quickDevelopAdjustImageParameters;

            void AddParameter(String value, String displayName) => parameters.Add(new PluginActionParameter(value, displayName, global::p.bq(55829)));
        }

        /// <summary>
        /// The control delta is multiplied by 5 before it goes into the script, so a delta of 3
        /// sends 15 and a delta of -1 sends -5.
        /// </summary>
        public void QuickDevelopAdjustImage(String settingName, Int32 value)
        {
            var script = String.Format(global::p.bq(30236), settingName, value * 5);
            this.SendScript(script, false, global::t.bu(1));
        }

        public PluginActionParameter[] GetQuickDevelopAdjustWhiteBalance()
        {
            if (this._quickDevelopAdjustWhiteBalanceParameters != null)
            {
                return this._quickDevelopAdjustWhiteBalanceParameters;
            }

            var parameters = new List<PluginActionParameter>();

            AddParameter(global::p.bq(30539), global::p.bq(30539));
            AddParameter(global::p.bq(30535), global::p.bq(30535));

            this._quickDevelopAdjustWhiteBalanceParameters = parameters.ToArray();
            return this._quickDevelopAdjustWhiteBalanceParameters;

            void AddParameter(String value, String displayName) => parameters.Add(new PluginActionParameter(value, displayName, global::p.bq(55847)));
        }

        /// <summary>
        /// Uses the same scaling as QuickDevelopAdjustImage: a delta of 2 is sent as 10.
        /// </summary>
        public void QuickDevelopAdjustWhiteBalance(String settingName, Int32 value)
        {
            var script = String.Format(global::p.bq(30554), settingName, value * 5);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void QuickDevelopSetWhiteBalance(String value)
        {
            var script = global::p.bq(29828) + value + global::p.bq(30101);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Only the direction text differs between left and right; the surrounding script pieces
        /// are shared.
        /// </summary>
        public void RotateLeftOrRight(Boolean rotateLeft)
        {
            var direction = rotateLeft ? global::p.bq(30114) : global::p.bq(30120);
            var script = global::p.bq(30117) + direction + global::p.bq(29288);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Returns null until UpdateLocalizedMaskToolNames has run.
        /// </summary>
        public Dictionary<String, String> GetLocalizedMaskToolsNames() => this._localizedMaskTools;

        /// <summary>
        /// Keys are localized names, so the collection initializer's Add throws ArgumentException
        /// if two of them translate to the same text. Calling again replaces the whole map.
        /// </summary>
        public void UpdateLocalizedMaskToolNames(LocalizationEngine localization)
        {
            this._localizedMaskTools = new Dictionary<String, String>
            {
                { localization.GetString(LightroomController.MaskType.Brush.ToString()), global::p.bq(29318) },
                { localization.GetString(LightroomController.MaskType.Gradient.ToString()), global::p.bq(29342) },
                { localization.GetString(LightroomController.MaskType.RadialGradient.ToString()), global::p.bq(29355) },
                { localization.GetString(LightroomController.MaskSubType.Color.ToString()), global::p.bq(29370) },
                { localization.GetString(LightroomController.MaskSubType.Luminance.ToString()), global::p.bq(29390) },
                { localization.GetString(LightroomController.MaskSubType.Subject.ToString()), global::p.bq(29398) },
                { localization.GetString(LightroomController.MaskSubType.Sky.ToString()), global::p.bq(29438) },
                { localization.GetString(LightroomController.MaskSubType.Background.ToString()), global::p.bq(29442) },
                { localization.GetString(LightroomController.MaskSubType.People.ToString()), global::p.bq(29487) },
                { localization.GetString(LightroomController.MaskSubType.Objects.ToString()), global::p.bq(29488) },
            };
        }

        /// <summary>
        /// Picks the reset script from the develop tool last reported by the host; if the tool
        /// matches none of the four names, nothing is sent.
        /// </summary>
        public void ResetLocalizedAdjustments()
        {
            var developToolName = this.DevelopToolName;

            if (developToolName == global::p.bq(29551))
            {
                this.SendScript(global::p.bq(29556), false, global::t.bu(1));
            }
            else if (developToolName == global::p.bq(29528))
            {
                this.SendScript(global::p.bq(29607), false, global::t.bu(1));
            }
            else if (developToolName == global::p.bq(29565))
            {
                this.SendScript(global::p.bq(29674), false, global::t.bu(1));
            }
            else if (developToolName == global::p.bq(29541))
            {
                this.SendScript(global::p.bq(28677), false, global::t.bu(1));
            }
        }

        /// <summary>
        /// The adjustment name gets a prefix before ChangeAdjustmentValue runs, so
        /// GetAdjustmentStep sees the prefixed name when it chooses the step.
        /// </summary>
        public void ChangeLocalizedAdjustmentValue(String adjustment, Int32 delta) => this.ChangeAdjustmentValue(global::p.bq(28721) + adjustment, delta, false);

        public void ResetLocalizedAdjustmentValue(String adjustment) => this.ResetAdjustmentValue(global::p.bq(28746) + adjustment);

        /// <summary>
        /// Waits for the host's reply with its own timeout argument; an empty string comes back
        /// when the send fails.
        /// </summary>
        public String GetSerializedMasks()
        {
            var script = global::p.bq(28739);
            return this.SendScript(script, true, global::t.bu(9));
        }

        public String GetSelectedMaskId()
        {
            var script = global::p.bq(28922);
            // The reply is trimmed in SendMessage, and then one fixed substring is removed from it
            // before it is returned as the id.
            return this.SendScript(script, true, global::t.bu(1)).Replace(global::p.bq(29099), String.Empty);
        }

        public String GetSelectedMaskToolId()
        {
            var script = global::p.bq(29103);
            return this.SendScript(script, true, global::t.bu(1)).Replace(global::p.bq(29097), String.Empty);
        }

        /// <summary>
        /// With the default true this returns the cached list, which is null if no refresh has
        /// happened. With false it queries the host, caches the parsed list and returns it; a
        /// failed parse caches an empty list, not null.
        /// </summary>
        public List<Mask> GetMasks(Boolean getCachedMasks = true)
        {
            if (getCachedMasks)
            {
                return this.Masks;
            }

            var masks = this.DeserializeMasks(this.GetSerializedMasks());
            this.Masks = masks;
            return masks;
        }

        public Mask GetCachedMask() => this.GetCachedMask(this.SelectedMaskId);

        public Tool GetCachedMaskTool() => this.GetCachedMaskTool(this.SelectedMaskToolId);

        /// <summary>
        /// An empty maskSubType is skipped by GetLuaStringParameters, so only the type is passed.
        /// </summary>
        public void CreateNewMask(String maskType, String maskSubType = "")
        {
            var script = global::p.bq(28244) + this.GetLuaStringParameters(maskType, maskSubType) + global::p.bq(28288);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void AddToCurrentMask(String maskType, String maskSubType)
        {
            var script = global::p.bq(28294) + this.GetLuaStringParameters(maskType, maskSubType) + global::p.bq(28343);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Unlike the two-argument overload, the combined type and subtype text is inserted as is,
        /// without GetLuaStringParameters.
        /// </summary>
        public void AddToCurrentMask(String maskTypeAndSubtype) => this.SendScript(global::p.bq(28341) + maskTypeAndSubtype + global::p.bq(28390), false, global::t.bu(1));

        public void SubstractFromCurrentMask(String maskTypeAndSubtype) => this.SendScript(global::p.bq(28388) + maskTypeAndSubtype + global::p.bq(28462), false, global::t.bu(1));

        public void SubstractFromCurrentMask(String maskType, String maskSubType)
        {
            var script = global::p.bq(28460) + this.GetLuaStringParameters(maskType, maskSubType) + global::p.bq(28502);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void IntersectWithCurrentMask(String maskTypeAndSubtype) => this.SendScript(global::p.bq(28500) + maskTypeAndSubtype + global::p.bq(28573), false, global::t.bu(1));

        public void IntersectWithCurrentMask(String maskType, String maskSubType)
        {
            var script = global::p.bq(28563) + this.GetLuaStringParameters(maskType, maskSubType) + global::p.bq(28612);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void SelectMaskingTool(String toolId) => this.SendScript(global::p.bq(28634) + toolId + global::p.bq(28660), false, global::t.bu(1));

        public void SelectMask(String maskId) => this.SendScript(global::p.bq(27657) + maskId + global::p.bq(27687), false, global::t.bu(1));

        public void DeleteMask(String maskId) => this.SendScript(global::p.bq(27684) + maskId + global::p.bq(27730), false, global::t.bu(1));

        public void DeleteMaskTool(String maskId) => this.SendScript(global::p.bq(27735) + maskId + global::p.bq(27777), false, global::t.bu(1));

        public void ToggleInvertMaskTool(String maskId) => this.SendScript(global::p.bq(27782) + maskId + global::p.bq(27850), false, global::t.bu(1));

        public void ToggleHideMask(String maskId) => this.SendScript(global::p.bq(27855) + maskId + global::p.bq(27897), false, global::t.bu(1));

        public void ToggleHideMaskTool(String maskId) => this.SendScript(global::p.bq(27902) + maskId + global::p.bq(27948), false, global::t.bu(1));

        public void ToggleClipping() => this.SendScript(global::p.bq(27937), false, global::t.bu(1));

        /// <summary>
        /// Returns an empty Mask, not null, when the text is empty or does not parse, so callers
        /// can read its members without a null check.
        /// </summary>
        public Mask DeserializeMask(String serializedMask)
        {
            if (!String.IsNullOrEmpty(serializedMask) && JsonHelpers.TryDeserializeObject<Mask>(serializedMask, out var mask))
            {
                return mask;
            }

            return new Mask();
        }

        /// <summary>
        /// Returns an empty list on empty or unparsable input, which GetMasks then stores as the
        /// cached list.
        /// </summary>
        public List<Mask> DeserializeMasks(String serializedMasks)
        {
            if (!String.IsNullOrEmpty(serializedMasks) && JsonHelpers.TryDeserializeObject<List<Mask>>(serializedMasks, out var masks))
            {
                return masks;
            }

            return new List<Mask>();
        }

        public void ToggleInvertActiveMaskTool() => this.SendScript(global::p.bq(27997), false, global::t.bu(1));

        public void ToggleHideActiveMaskTool() => this.SendScript(global::p.bq(28148), false, global::t.bu(1));

        public void ToggleHideActiveMask() => this.SendScript(global::p.bq(27309), false, global::t.bu(1));

        public void DeleteActiveMaskTool() => this.SendScript(global::p.bq(27470), false, global::t.bu(1));

        public void DeleteActiveMask() => this.SendScript(global::p.bq(27619), false, global::t.bu(1));

        /// <summary>
        /// Chooses the mask to select after deleting. If the selected mask sits at index 2,
        /// previousIndex is 1 and Masks[1] is selected. If it sits at index 0 (or is not found,
        /// giving -2), the second mask is chosen when there is more than one. With a single mask
        /// the plain delete script is sent. Any exception, such as Masks being null, is only
        /// traced.
        /// </summary>
        public void DeleteActiveMaskAndSelectNext()
        {
            try
            {
                var previousIndex = this.Masks.FindIndex(x => x.Id == this.SelectedMaskId) - 1;

                if (previousIndex >= 0)
                {
                    this.SendScript(global::p.bq(26760) + this.Masks[previousIndex].Id + global::p.bq(26991), false, global::t.bu(1));
                }
                else if (this.Masks.Count > 1)
                {
                    this.SendScript(global::p.bq(26988) + this.Masks[1].Id + global::p.bq(26991), false, global::t.bu(1));
                }
                else
                {
                    this.SendScript(global::p.bq(26219), false, global::t.bu(1));
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, global::p.bq(26384));
            }
        }

        /// <summary>
        /// The parameter must contain the separator at least once; parts[1] throws
        /// IndexOutOfRangeException otherwise. Several masks may share a name, so the search goes
        /// on until a same-named mask contains the tool. On failure both ids are left empty.
        /// </summary>
        internal Boolean TryGetMaskAndToolId(String actionParameter, String actionNameSeparator, List<Mask> masks, out String maskId, out String toolId)
        {
            maskId = String.Empty;
            toolId = String.Empty;

            var parts = actionParameter.Split(new[] { actionNameSeparator }, StringSplitOptions.RemoveEmptyEntries);
            var maskName = parts[0];
            var toolName = parts[1];

            foreach (var mask in masks)
            {
                if (mask.Name != maskName)
                {
                    continue;
                }

                if (this.TryGetToolId(toolName, mask.Tools, out toolId))
                {
                    maskId = mask.Id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the cached Masks list, so it is only as current as the last GetMasks(false).
        /// </summary>
        internal Boolean TryGetMaskId(String maskName, out String maskId) => this.TryGetMaskId(maskName, this.Masks, out maskId);

        /// <summary>
        /// This searches the tools of the selected cached mask.
        /// </summary>
        internal Boolean TryGetToolId(String toolName, out String toolId) => this.TryGetToolId(toolName, this.GetCachedMask()?.Tools ?? new List<Tool>(), out toolId);

        /// <summary>
        /// Returns the first tool whose name matches exactly (case-sensitive); toolId stays empty
        /// when none does.
        /// </summary>
        internal Boolean TryGetToolId(String toolName, List<Tool> tools, out String toolId)
        {
            toolId = String.Empty;

            foreach (var tool in tools)
            {
                if (tool.Name == toolName)
                {
                    toolId = tool.Id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each non-empty parameter is wrapped in the same prefix and suffix, and the last
        /// character of the result is then cut off. If every parameter is null or empty, the
        /// builder stays empty and ToString(0, -1) throws ArgumentOutOfRangeException, so at least
        /// one value must be non-empty.
        /// </summary>
        private String GetLuaStringParameters(params String[] parameters)
        {
            var builder = new StringBuilder();

            foreach (var parameter in parameters)
            {
                if (!String.IsNullOrEmpty(parameter))
                {
                    builder.Append(global::p.bq(26463) + parameter + global::p.bq(26461));
                }
            }

            return builder.ToString(0, builder.Length - 1);
        }

        /// <summary>
        /// Both the watcher and the preset reader use this path, so relative preset values always
        /// resolve against the same root.
        /// </summary>
        private static String GetExportPresetsDirectoryPath() => Path.Combine(LightroomHelpers.GetUserDirectory(), global::p.bq(26450));

        /// <summary>
        /// Created, renamed and deleted files all cause a full re-read of the tree, not an
        /// incremental update; listeners then get an EventRaised notice with an empty parameter.
        /// </summary>
        private void OnFolderChanged(Object sender, FileSystemEventArgs e)
        {
            try
            {
                this._exportPresets = ReadExportPresets();
                this.EventRaised?.Invoke(this, new LightroomEventEventArgs(global::p.bq(26467), String.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Trace(global::p.bq(26486), ex);
            }
        }

        /// <summary>
        /// After a watcher error the handlers are detached and a new watcher is created, which also
        /// picks up a directory created since the last attempt.
        /// </summary>
        private void OnError(Object sender, ErrorEventArgs e)
        {
            Tracer.Trace(global::p.bq(26528), e.GetException());
            this.StopExportPresetsWatcher();
            this.InitExportPresetsWatcher();
        }

        /// <summary>
        /// Returns without a watcher when the directory is missing. Subdirectories are watched too,
        /// matching the recursive read in ReadExportPresets. Setup failures are traced and not
        /// rethrown.
        /// </summary>
        internal void InitExportPresetsWatcher()
        {
            try
            {
                var directoryPath = GetExportPresetsDirectoryPath();
                if (!Directory.Exists(directoryPath))
                {
                    return;
                }

                this._exportPresetsWatcher = new FileSystemWatcher();
                this._exportPresetsWatcher.Path = directoryPath;
                this._exportPresetsWatcher.IncludeSubdirectories = true;
                this._exportPresetsWatcher.Filter = global::p.bq(26575);
                this._exportPresetsWatcher.NotifyFilter = (NotifyFilters)global::t.bu(10);
                this._exportPresetsWatcher.Created += this.OnFolderChanged;
                this._exportPresetsWatcher.Renamed += this.OnFolderChanged;
                this._exportPresetsWatcher.Deleted += this.OnFolderChanged;
                this._exportPresetsWatcher.Error += this.OnError;
                this._exportPresetsWatcher.InternalBufferSize = global::t.bu(11);
                this._exportPresetsWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, global::p.bq(26586));
            }
        }

        /// <summary>
        /// Only detaches the four handlers, and only while the watcher is raising events; the
        /// watcher object itself is kept.
        /// </summary>
        public void StopExportPresetsWatcher()
        {
            if (this._exportPresetsWatcher?.EnableRaisingEvents == true)
            {
                this._exportPresetsWatcher.Created -= this.OnFolderChanged;
                this._exportPresetsWatcher.Renamed -= this.OnFolderChanged;
                this._exportPresetsWatcher.Deleted -= this.OnFolderChanged;
                this._exportPresetsWatcher.Error -= this.OnError;
            }
        }

        /// <summary>
        /// Reads the presets from disk on first use or after ClearCache; otherwise returns the
        /// array last set here or by OnFolderChanged.
        /// </summary>
        public PluginActionParameter[] GetExportPresets()
        {
            this._exportPresets = this._exportPresets ?? ReadExportPresets();
            return this._exportPresets;
        }

        /// <summary>
        /// Walks the preset directory depth-first and keeps only files whose content matches the
        /// pattern. Each value is the path relative to the root: prefixLength skips the root plus
        /// one separator, so for a 20-character root the value starts at index 21.
        /// </summary>
        private static PluginActionParameter[] ReadExportPresets()
        {
            var exportPresets = new List<PluginActionParameter>();
            var directoryPath = GetExportPresetsDirectoryPath();
            var prefixLength = directoryPath.Length + 1;

            AddExportPresets(new DirectoryInfo(directoryPath));

            return exportPresets.ToArray();

            void AddExportPresets(DirectoryInfo directoryInfo)
            {
                if (!directoryInfo.Exists)
                {
                    return;
                }

                foreach (var file in directoryInfo.GetFiles())
                {
                    try
                    {
                        var content = File.ReadAllText(file.FullName);
                        // Files that do not match are traced and skipped; read failures are logged
                        // as warnings and skipped, so one bad file does not stop the scan.
                        if (!Regex.IsMatch(content, global::p.bq(55857), (RegexOptions)global::t.bu(14)))
                        {
                            Tracer.Trace(global::p.bq(55877) + file.Name);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(global::p.bq(55894), ex);
                        continue;
                    }

                    // The group name is built from the file's own folder, so presets in nested
                    // folders are grouped by their nearest folder name, not by their full path.
                    var exportPreset = new PluginActionParameter(file.FullName.Substring(prefixLength), Path.GetFileNameWithoutExtension(file.Name), global::p.bq(55934) + directoryInfo.Name);
                    exportPresets.Add(exportPreset);
                }

                foreach (var subdirectory in directoryInfo.GetDirectories())
                {
                    AddExportPresets(subdirectory);
                }
            }
        }

        /// <summary>
        /// Takes a relative value as produced by ReadExportPresets. Two separator characters are
        /// first mapped to the platform separator, and the result is then joined to the preset
        /// root. The preset id is capture group 1 of the pattern match, and the script carries the
        /// id, the full path and the file name without its extension.
        /// </summary>
        public void ApplyExportPreset(String presetFilePath)
        {
            presetFilePath = presetFilePath.Replace((Char)global::t.bu(12), Path.DirectorySeparatorChar).Replace((Char)global::t.bu(13), Path.DirectorySeparatorChar);
            presetFilePath = Path.Combine(GetExportPresetsDirectoryPath(), presetFilePath);

            if (!File.Exists(presetFilePath))
            {
                Tracer.Warning(global::p.bq(26612) + presetFilePath + global::p.bq(25619));
                return;
            }

            var presetName = Path.GetFileNameWithoutExtension(presetFilePath);
            var content = File.ReadAllText(presetFilePath);
            var match = Regex.Match(content, global::p.bq(25617), (RegexOptions)global::t.bu(14));

            if (!match.Success || match.Groups.Count < 1)
            {
                Tracer.Warning(global::p.bq(25690) + presetFilePath);
                return;
            }

            var presetId = match.Groups[1].Value;
            var script = String.Concat(global::p.bq(25701), presetId, global::p.bq(25943), presetFilePath, global::p.bq(25546), presetName, global::p.bq(25549));
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ToggleLoupeGridView()
        {
            this.SendScript(global::p.bq(25536), false, global::t.bu(1));
        }

        /// <summary>
        /// Entries without an explicit display name derive it from the value by a text replacement;
        /// every entry gets the same display prefix and group.
        /// </summary>
        public PluginActionParameter[] GetCropAspectRatios()
        {
            if (this._cropAspectRatios != null)
            {
                return this._cropAspectRatios;
            }

            var cropAspectRatios = new List<PluginActionParameter>();

            AddCropAspectRatio(global::p.bq(25587));
            AddCropAspectRatio(global::p.bq(24625));
            AddCropAspectRatio(global::p.bq(24585), global::p.bq(24589));
            AddCropAspectRatio(global::p.bq(24615));
            AddCropAspectRatio(global::p.bq(24594), global::p.bq(24598));
            AddCropAspectRatio(global::p.bq(24629));
            AddCropAspectRatio(global::p.bq(24635));
            AddCropAspectRatio(global::p.bq(24607));
            AddCropAspectRatio(global::p.bq(25591));
            AddCropAspectRatio(global::p.bq(24639));

            this._cropAspectRatios = cropAspectRatios.ToArray();
            return this._cropAspectRatios;

            void AddCropAspectRatio(String value, String displayName = null)
            {
                displayName = String.IsNullOrEmpty(displayName) ? value.Replace(global::p.bq(55948), global::p.bq(55938)) : displayName;
                cropAspectRatios.Add(new PluginActionParameter(value, global::p.bq(55942) + displayName, global::p.bq(55979)));
            }
        }

        public void ResetCrop()
        {
            this.SendScript(global::p.bq(24649), false, global::t.bu(1));
        }

        /// <summary>
        /// The per-step angle is scaled by the signed diff, so diff -2 with step 0.5 sends -1,
        /// formatted with the shared culture.
        /// </summary>
        public void RotateCropArea(Int32 diff, Double step)
        {
            step *= diff;
            this.SendScript(global::p.bq(24678) + this.FormatLuaDouble(step) + global::p.bq(24694), false, global::t.bu(1));
        }

        /// <summary>
        /// diff is inserted as an integer through String.Format, with no scaling.
        /// </summary>
        public void ChangeCropAreaSize(Int32 diff)
        {
            var script = String.Format(global::p.bq(24692), diff);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ResetCropAreaSize()
        {
            this.SendScript(global::p.bq(7055), false, global::t.bu(1));
        }

        /// <summary>
        /// The ratio is formatted with the shared culture so its decimal separator is always the
        /// one the script side expects.
        /// </summary>
        public void SetCropAspectRatio(Double cropAspectRatio)
        {
            var script = global::p.bq(6344) + this.FormatLuaDouble(cropAspectRatio) + global::p.bq(1527);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Asks the host for the adjustment's range only while the cached step is NaN. The reply
        /// must split into exactly two values, or an exception is thrown. The step is the log ratio
        /// divided by a constant: for a range of 2000 to 50000 the numerator is ln(25), about
        /// 3.219.
        /// </summary>
        private Double GetTemperatureStep(String adjustment)
        {
            if (Double.IsNaN(this._temperatureStep))
            {
                var script = global::p.bq(1524) + adjustment + global::p.bq(770);
                var response = this.SendScript(script, true, global::t.bu(1));
                var range = StringExtensions.Split(response, (Char)global::t.bu(15), StringSplitOptions.RemoveEmptyEntries);

                if (range.Length != 2)
                {
                    throw new Exception(global::p.bq(773));
                }

                var minimum = this.ParseLuaDouble(range[0]);
                var maximum = this.ParseLuaDouble(range[1]);
                this._temperatureStep = (Math.Log(maximum) - Math.Log(minimum)) / global::t.bx(0);
            }

            return this._temperatureStep;
        }

        /// <summary>
        /// Two names share one step value, four others share a second, and every other adjustment
        /// gets a default; the result is multiplied by the delta in each Change method.
        /// </summary>
        private Double GetAdjustmentStep(String adjustment)
        {
            if (adjustment == global::p.bq(807) || adjustment == global::p.bq(830))
            {
                return global::t.bx(1);
            }

            if (adjustment == global::p.bq(872) || adjustment == global::p.bq(858) || adjustment == global::p.bq(847) || adjustment == global::p.bq(890))
            {
                return global::t.bx(2);
            }

            return global::t.bx(3);
        }

        public String GetValue(String adjustmentName) => this.SendScript(global::p.bq(885), true, global::t.bu(1));

        /// <summary>
        /// The value sent is step times delta, so a step of 0.5 with delta -3 sends -1.5. One
        /// adjustment name switches the script function used, and the clipping flag is added as
        /// script boolean text.
        /// </summary>
        public void ChangeAdjustmentValue(String adjustment, Int32 delta, Boolean clippingOn = false)
        {
            var step = this.GetAdjustmentStep(adjustment);
            var value = step * delta;

            var function = global::p.bq(956);
            if (adjustment == global::p.bq(928))
            {
                function = global::p.bq(966);
            }

            var script = String.Concat(function, global::p.bq(1007), adjustment, global::p.bq(1004), this.FormatLuaDouble(value), global::p.bq(992), this.FormatLuaBoolean(clippingOn), global::p.bq(997));
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Same step lookup as ChangeAdjustmentValue, but with a hue-specific script and no
        /// clipping argument.
        /// </summary>
        public void ChangeColorGradingHueAdjustmentValue(String adjustment, Int32 delta)
        {
            var value = this.GetAdjustmentStep(adjustment) * delta;
            var script = String.Concat(global::p.bq(1019), adjustment, global::p.bq(28), this.FormatLuaDouble(value), global::p.bq(16));
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ChangeColorGradingAdjustmentValue(String adjustment, Int32 delta)
        {
            var value = this.GetAdjustmentStep(adjustment) * delta;
            var script = String.Concat(global::p.bq(22), adjustment, global::p.bq(74), this.FormatLuaDouble(value), global::p.bq(78));
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ChangeSplitToningLegacyAdjustmentValue(String adjustment, Int32 delta)
        {
            var value = this.GetAdjustmentStep(adjustment) * delta;
            var script = String.Concat(global::p.bq(76), adjustment, global::p.bq(123), this.FormatLuaDouble(value), global::p.bq(127));
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ResetAdjustmentValue(String adjustment)
        {
            var script = global::p.bq(125) + adjustment + global::p.bq(65026);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ResetAllAdjustments()
        {
            this.SendScript(global::p.bq(65029), false, global::t.bu(1));
        }

        /// <summary>
        /// Queries the host only when the current module name matches one value; in any other
        /// module it returns an empty string without sending anything.
        /// </summary>
        public String GetSelectedTool()
        {
            var script = global::p.bq(65241);

            if (global::p.bq(65286) == this.ModuleName)
            {
                return this.SendScript(script, true, global::t.bu(1));
            }

            return "";
        }

        /// <summary>
        /// The list is cached on the first call, so the localization engine and the version check
        /// from that call hold for all later calls. Reading MajorVersion here may send a version
        /// query to the host.
        /// </summary>
        public PluginActionParameter[] GetTools(LocalizationEngine localizationEngine)
        {
            if (this._tools != null)
            {
                return this._tools;
            }

            var tools = new List<PluginActionParameter>();

            AddTool(global::p.bq(64550), global::p.bq(64568));
            AddTool(global::p.bq(64560), global::p.bq(64587));
            AddTool(global::p.bq(65518), global::p.bq(65511));
            AddTool(global::p.bq(64582), global::p.bq(64601));
            tools.Add(new PluginActionParameter(global::p.bq(65527), localizationEngine.GetString(global::p.bq(64525)), localizationEngine.GetString(global::p.bq(65478))));
            tools.Add(new PluginActionParameter(global::p.bq(64519), localizationEngine.GetString(global::p.bq(64534)), localizationEngine.GetString(global::p.bq(65478))));
            tools.Add(new PluginActionParameter(global::p.bq(65471), localizationEngine.GetString(global::p.bq(65462)), localizationEngine.GetString(global::p.bq(65478))));

            // The extra tool is added only when the host reports at least a given major version; a
            // version of 0 from a failed query leaves it out.
            if (this.MajorVersion >= global::t.bu(17))
            {
                AddTool(global::p.bq(64604), global::p.bq(64596));
            }

            this._tools = tools.ToArray();
            return this._tools;

            void AddTool(String value, String displayName) => tools.Add(new PluginActionParameter(value, localizationEngine.GetString(displayName), localizationEngine.GetString(global::p.bq(55993))));
        }

        public PluginActionParameter[] GetColorGradings(LocalizationEngine localizationEngine)
        {
            if (this._colorGradings != null)
            {
                return this._colorGradings;
            }

            var colorGradings = new List<PluginActionParameter>();

            AddColorGrading(global::p.bq(64620), global::p.bq(64614));
            AddColorGrading(global::p.bq(64715), global::p.bq(64716));
            AddColorGrading(global::p.bq(64725), global::p.bq(64749));
            AddColorGrading(global::p.bq(64662), global::p.bq(64684));
            AddColorGrading(global::p.bq(64650), global::p.bq(64643));

            this._colorGradings = colorGradings.ToArray();
            return this._colorGradings;

            void AddColorGrading(String actionName, String displayName) => colorGradings.Add(new PluginActionParameter(actionName, localizationEngine.GetString(displayName), localizationEngine.GetString(global::p.bq(55987))));
        }

        /// <summary>
        /// The flag only chooses the middle script piece; copy and paste use the same pattern.
        /// </summary>
        public void CopyDevelopSettings(Boolean copyAll = false) => this.SendScript(global::p.bq(64758) + (copyAll ? global::p.bq(64787) : global::p.bq(64793)) + global::p.bq(64790), false, global::t.bu(1));

        public void PasteDevelopSettings(Boolean pasteAll = false) => this.SendScript(global::p.bq(64788) + (pasteAll ? global::p.bq(64816) : global::p.bq(64830)) + global::p.bq(64843), false, global::t.bu(1));

        public void TogglePerspectiveUpright()
        {
            this.SendScript(global::p.bq(64841), false, global::t.bu(1));
        }

        public void CyclePerspectiveUpright()
        {
            this.SendScript(global::p.bq(64368), false, global::t.bu(1));
        }

        public void ToggleLensProfileCorrections()
        {
            this.SendScript(global::p.bq(63990), false, global::t.bu(1));
        }

        public void ToggleSplitToning()
        {
            this.SendScript(global::p.bq(62513), false, global::t.bu(1));
        }

        public void SetColorGradingView(String colorGradingView)
        {
            var script = global::p.bq(62676) + colorGradingView + global::p.bq(62739);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void SetColorGradingViewOnAdjustment(String colorGradingView)
        {
            var script = global::p.bq(62736) + colorGradingView + global::p.bq(62774);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Nulls the list and refreshes it on a background task. Until the task sets the field
        /// again, a GetDevelopPresets call sees null and runs UpdateDevelopPresets itself.
        /// </summary>
        public void ClearDevelopPresets()
        {
            if (this._developPresets != null)
            {
                this._developPresets = null;
            }

            Helpers.StartNewTask(this.UpdateDevelopPresets, TaskCreationOptions.DenyChildAttach);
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
        /// First asks for folder names, then for each folder asks for its presets as pairs of name
        /// and uuid. The empty array is stored before the loop, so callers during the loop see an
        /// empty list instead of starting another update. If an exception occurs, whatever was
        /// collected up to then becomes the result.
        /// </summary>
        private void UpdateDevelopPresets()
        {
            this._developPresetUuids.Clear();
            var developPresets = new List<PluginActionParameter>();

            try
            {
                var script = global::p.bq(62795);
                var response = this.SendScript(script, true, global::t.bu(1));

                if (String.IsNullOrEmpty(response))
                {
                    Tracer.Warning(global::p.bq(62108));
                    this._developPresets = developPresets.ToArray();
                    return;
                }

                this._developPresets = developPresets.ToArray();

                var folderNames = response.Split((Char)global::t.bu(18));
                Tracer.Trace(String.Format(global::p.bq(62147), folderNames.Length));

                var folderScript = global::p.bq(62186);

                foreach (var folderName in folderNames)
                {
                    var folder = folderName.Replace(global::p.bq(61802), global::p.bq(61794));
                    // The per-folder script is made by replacing a placeholder in one template
                    // with the folder name after a further text replacement on it.
                    response = this.SendScript(folderScript.Replace(global::p.bq(61792), folder.Replace(global::p.bq(61815), global::p.bq(61813))), true, global::t.bu(1));

                    if (String.IsNullOrEmpty(response))
                    {
                        continue;
                    }

                    var values = StringExtensions.SplitCsv(response, new[] { (Char)global::t.bu(18) });
                    // Values come in name-uuid pairs, so integer division drops an unpaired
                    // trailing value: 5 values give 2 presets.
                    var presetCount = values.Length / 2;
                    Tracer.Trace(String.Format(global::p.bq(61837), presetCount, folder));

                    var valueIndex = 0;
                    for (var presetIndex = 0; presetIndex < presetCount; presetIndex++)
                    {
                        var presetName = values[valueIndex].Replace(global::p.bq(61802), global::p.bq(61794));
                        var presetUuid = values[valueIndex + 1];
                        // The key joins folder and preset name, so presets with the same name in
                        // different folders stay distinct; a repeated key overwrites the earlier
                        // uuid in the map.
                        var presetKey = folder + global::p.bq(61794) + presetName;

                        developPresets.Add(new PluginActionParameter(presetKey, presetName, global::p.bq(61859) + folder));
                        this._developPresetUuids[presetKey] = presetUuid;

                        valueIndex += 2;
                    }
                }

                Tracer.Trace(String.Format(global::p.bq(61872), developPresets.Count));
            }
            catch (Exception ex)
            {
                Tracer.Error(global::p.bq(61917), ex);
            }

            this._developPresets = developPresets.ToArray();
        }

        /// <summary>
        /// A value containing the marker character after its first position is treated as a preset
        /// key and mapped to its uuid, loading the presets first if needed. Any other value is sent
        /// as a uuid directly. An unknown key is logged and nothing is sent.
        /// </summary>
        public void ApplyDevelopPreset(String parameterValue)
        {
            var presetUuid = parameterValue;

            if (presetUuid.IndexOf((Char)global::t.bu(18)) > 0)
            {
                if (this._developPresets == null)
                {
                    this.UpdateDevelopPresets();
                }

                if (!this._developPresetUuids.ContainsKey(parameterValue))
                {
                    Tracer.Warning(global::p.bq(61946) + parameterValue + global::p.bq(60928));
                    return;
                }

                presetUuid = this._developPresetUuids[parameterValue];
            }

            var script = global::p.bq(60934) + presetUuid + global::p.bq(60584);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Caches only a non-zero result, so a failed query (0) is repeated on the next read.
        /// </summary>
        public Int32 MajorVersion
        {
            get
            {
                if (this._majorVersion == 0)
                {
                    this._majorVersion = this.GetMajorVersion();
                }

                return this._majorVersion;
            }
        }

        /// <summary>
        /// Returns 0 when the reply does not parse as an integer, including the empty reply of a
        /// failed send.
        /// </summary>
        public Int32 GetMajorVersion() => Int32.TryParse(this.SendScript(global::p.bq(60579), true, global::t.bu(1)), out var majorVersion) ? majorVersion : 0;

        public String GetVersion()
        {
            var script = global::p.bq(60624);
            return this.SendScript(script, true, global::t.bu(1));
        }

        /// <summary>
        /// Calls a host function directly through SendFunction, skipping the text cleaning that
        /// SendScript does.
        /// </summary>
        public String GetLoggingMode() => this.SendFunction(global::p.bq(60895), "", true, global::t.bu(1));

        public void SetLoggingMode(String loggingMode) => this.SendFunction(global::p.bq(60884), loggingMode, false, global::t.bu(1));

        /// <summary>
        /// The message and the delay in seconds are placed with String.Format, so braces inside the
        /// message would be read as format items.
        /// </summary>
        public void ShowBezel(String message, Int32 delay = 2)
        {
            var script = String.Format(global::p.bq(60897), message, delay);
            this.SendScript(script, false, global::t.bu(1));
        }

        public String GetUiLanguage() => this.SendScript(global::p.bq(59919), true, global::t.bu(1));

        public String GetCurrentModuleName()
        {
            var script = global::p.bq(59966);
            return this.SendScript(script, true, global::t.bu(1));
        }

        public void SwitchToModule(String moduleName)
        {
            var script = global::p.bq(60024) + moduleName + global::p.bq(60074);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// IsDevelopModule decides which of two module names is sent; ToggleDevelopPrintModules
        /// follows the same pattern with a different pair.
        /// </summary>
        public void ToggleDevelopLibraryModules() => this.SwitchToModule(this.IsDevelopModule() ? global::p.bq(60093) : global::p.bq(60069));

        public void ToggleDevelopPrintModules() => this.SwitchToModule(this.IsDevelopModule() ? global::p.bq(60109) : global::p.bq(60085));

        public void Redo()
        {
            this.SendScript(global::p.bq(60103), false, global::t.bu(1));
        }

        public void Undo()
        {
            this.SendScript(global::p.bq(60176), false, global::t.bu(1));
        }

        public void ZoomToOneToOne()
        {
            this.SendScript(global::p.bq(60257), false, global::t.bu(1));
        }

        public void ZoomIn()
        {
            this.SendScript(global::p.bq(60305), false, global::t.bu(1));
        }

        public void ZoomInSome()
        {
            this.SendScript(global::p.bq(60361), false, global::t.bu(1));
        }

        public void ZoomOut()
        {
            this.SendScript(global::p.bq(60389), false, global::t.bu(1));
        }

        public void ZoomOutSome()
        {
            this.SendScript(global::p.bq(59420), false, global::t.bu(1));
        }

        public void CreateVirtualCopies()
        {
            this.SendScript(global::p.bq(59471), false, global::t.bu(1));
        }

        public Boolean IsColorMode() => this._isColorMode;

        /// <summary>
        /// Hue, Saturation and Luminance set _isColorMode true and remember the mode. BlackAndWhite
        /// sets the flag true and then negates it, leaving it false while keeping the last color
        /// mode. An unlisted value returns early with the flag already set to true and no event
        /// raised. The panel script is sent only when switchToPanel is set, but the bitmap event is
        /// raised in every listed case.
        /// </summary>
        public void SetColorMode(LightroomColorMode colorMode, Boolean switchToPanel)
        {
            String panelName;
            this._isColorMode = true;

            switch (colorMode)
            {
                case LightroomColorMode.Hue:
                    this._lastColorMode = LightroomColorMode.Hue;
                    panelName = global::p.bq(59653);
                    break;

                case LightroomColorMode.Saturation:
                    this._lastColorMode = LightroomColorMode.Saturation;
                    panelName = global::p.bq(59668);
                    break;

                case LightroomColorMode.Luminance:
                    this._lastColorMode = LightroomColorMode.Luminance;
                    panelName = global::p.bq(59708);
                    break;

                case LightroomColorMode.BlackAndWhite:
                    this._isColorMode = !this._isColorMode;
                    panelName = global::p.bq(59717);
                    break;

                default:
                    return;
            }

            if (switchToPanel)
            {
                var script = String.Concat(global::p.bq(59728), panelName, global::p.bq(59903), panelName, global::p.bq(59018));
                this.SendScript(script, false, global::t.bu(1));
            }

            this.RaiseActionBitmapChangedEvent(global::p.bq(59045), null);
        }

        /// <summary>
        /// The flag is flipped before SetColorMode, which sets it again to match. Starting in Hue:
        /// one toggle gives black and white (false), and a second returns to Hue (true).
        /// </summary>
        public void ToggleColorMode()
        {
            this._isColorMode = !this._isColorMode;
            this.SetColorMode(this._isColorMode ? this._lastColorMode : LightroomColorMode.BlackAndWhite, true);
        }

        public void ToggleBeforeAfter()
        {
            this.SetBeforeAfterOnly(LightroomController.BeforeAfterOnly.BeforeAfter);
        }

        public void ToggleBeforeOnly()
        {
            this.SetBeforeAfterOnly(LightroomController.BeforeAfterOnly.Before);
        }

        /// <summary>
        /// Alternates between Star and Color and shows a bezel naming the new mode for 2 seconds.
        /// </summary>
        public void ToggleRatingMode()
        {
            this._ratingMode = this._ratingMode != LightroomController.RatingMode.Star ? LightroomController.RatingMode.Star : LightroomController.RatingMode.Color;
            this.ShowBezel(this._ratingMode == LightroomController.RatingMode.Star ? global::p.bq(59203) : global::p.bq(59180), 2);
        }

        /// <summary>
        /// Passes the base character that SetRatingColor subtracts, so in color mode clearing picks
        /// the first color entry (index 0).
        /// </summary>
        public void ClearRating()
        {
            this.SetRating((Char)global::t.bu(19));
        }

        public void SetRatingStar(Char rating)
        {
            var script = String.Format(global::p.bq(59235), rating);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// The rating character minus the base character indexes the six colors, so ratings beyond
        /// base plus 5, or below the base, throw IndexOutOfRangeException.
        /// </summary>
        public void SetRatingColor(Char rating)
        {
            var colors = new[]
            {
                global::p.bq(57923),
                global::p.bq(57926),
                global::p.bq(57946),
                global::p.bq(57939),
                global::p.bq(57941),
                global::p.bq(57960),
            };

            var color = colors[rating - global::t.bu(19)];
            var script = global::p.bq(58417) + color + global::p.bq(57928);
            this.SendScript(script, false, global::t.bu(1));
        }

        /// <summary>
        /// Routes by _ratingMode, so the same key press sets stars or a color label depending on
        /// the last ToggleRatingMode.
        /// </summary>
        public void SetRating(Char rating)
        {
            if (this._ratingMode == LightroomController.RatingMode.Star)
            {
                this.SetRatingStar(rating);
            }
            else
            {
                this.SetRatingColor(rating);
            }
        }

        /// <summary>
        /// In color mode, or whenever filterByColor is true, the color filter name is used;
        /// otherwise the star filter.
        /// </summary>
        public void RatingFilter(Char rating, Boolean filterByColor = false)
        {
            var filterName = this._ratingMode == LightroomController.RatingMode.Star ? global::p.bq(57979) : global::p.bq(57953);

            if (filterByColor)
            {
                filterName = global::p.bq(57953);
            }

            var script = String.Format(global::p.bq(57982), filterName, rating);
            this.SendScript(script, false, global::t.bu(1));
        }

        public void ResetFiltering()
        {
            this.SendScript(global::p.bq(57783), false, global::t.bu(1));
        }

        public event EventHandler<LightroomModuleChangedEventArgs> ModuleChanged;

        public event EventHandler<LightroomDevelopToolChangedEventArgs> DevelopToolChanged;

        public event EventHandler<LightroomEventEventArgs> EventRaised;

        /// <summary>
        /// Raised by SetColorMode so the color-mode action can redraw its image; it carries no
        /// command and no parameter.
        /// </summary>
        public event EventHandler<ActionStateChangedEventArgs> ActionBitmapChanged;

        public String Version { get; private set; }

        public String UiLanguage { get; private set; }

        public String ModuleName { get; private set; }

        public String DevelopToolName { get; private set; }

        /// <summary>
        /// Passes a null first argument and false, with only the action name and parameter set.
        /// </summary>
        private void RaiseActionBitmapChangedEvent(String actionName, String actionParameter) => this.ActionBitmapChanged?.Invoke(this, new ActionStateChangedEventArgs(null, actionName, actionParameter, false));

        private String FormatLuaDouble(Double doubleValue) => doubleValue.ToString(this._doubleFormattingCultureInfo);

        /// <summary>
        /// Parse failures return a fallback constant instead of throwing, so range computations go
        /// on with that value.
        /// </summary>
        private Double ParseLuaDouble(String stringValue) => Double.TryParse(stringValue, (NumberStyles)global::t.bu(20), this._doubleFormattingCultureInfo, out var value) ? value : global::t.bx(5);

        private String FormatLuaBoolean(Boolean booleanValue) => booleanValue ? global::p.bq(56605) : global::p.bq(56603);

        /// <summary>
        /// Runs in a fixed order once the connection is up. Logging mode is set first, then
        /// version, UI language, module and tool are read. SetColorMode(Hue, false) sets the color
        /// state without switching panels, and develop presets are loaded synchronously before the
        /// method returns.
        /// </summary>
        protected override void OnConnected()
        {
            this.SetLoggingMode(Tracer.IsLogFileEnabled() ? global::p.bq(56619) : global::p.bq(56592));

            this.Version = this.GetVersion();
            this.ShowBezel(global::p.bq(56611), 2);
            this.UiLanguage = this.GetUiLanguage();
            this.ModuleName = this.GetCurrentModuleName();
            this.DevelopToolName = this.GetSelectedTool();
            this.SetColorMode(LightroomColorMode.Hue, false);
            this.UpdateDevelopPresets();
        }

        /// <summary>
        /// The name is lower-cased for matching, and the first match handles the message and
        /// returns. Unmatched messages are passed on through EventRaised with the original name and
        /// parameter.
        /// </summary>
        protected override void OnMessageReceived(String name, String parameter)
        {
            var messageName = name.ToLower();

            if (messageName == global::p.bq(56717))
            {
                this.ModuleName = parameter;
                Tracer.Trace(global::p.bq(56739) + this.ModuleName + global::p.bq(56766));
                this.ModuleChanged?.Invoke(this, new LightroomModuleChangedEventArgs(parameter));
                return;
            }

            if (messageName == global::p.bq(56696))
            {
                this.DevelopToolName = parameter;
                Tracer.Trace(global::p.bq(56764) + this.DevelopToolName + global::p.bq(56766));
                this.DevelopToolChanged?.Invoke(this, new LightroomDevelopToolChangedEventArgs(parameter));
                return;
            }

            if (messageName == global::p.bq(56645))
            {
                this.OnMasksChanged?.Invoke(this, parameter);
                return;
            }

            if (messageName == global::p.bq(56735))
            {
                this.OnSelectedMaskChanged?.Invoke(this, parameter);
                return;
            }

            if (messageName == global::p.bq(56656))
            {
                this.OnSelectedMaskToolChanged?.Invoke(this, parameter);
                return;
            }

            this.EventRaised?.Invoke(this, new LightroomEventEventArgs(name, parameter));
        }

        /// <summary>
        /// Timing covers the whole send, and the elapsed milliseconds are traced. Without
        /// waitForResult the result is an empty string. Any exception is traced and also gives an
        /// empty string, so callers cannot tell a failure from an empty reply.
        /// </summary>
        private String SendMessage(String message, Boolean waitForResult, Int32 millisecondsTimeout = 5000)
        {
            var startTime = DateTime.Now;

            try
            {
                var response = "";

                if (waitForResult)
                {
                    response = this.SendAndReceive(message, millisecondsTimeout).Trim();
                }
                else
                {
                    this.Send(message);
                }

                var elapsed = DateTime.Now - startTime;
                Tracer.Trace(String.Format(global::p.bq(56777), elapsed.TotalMilliseconds));

                return response;
            }
            catch (Exception ex)
            {
                Tracer.Trace(global::p.bq(56792), ex);
                return "";
            }
        }

        /// <summary>
        /// The message is the function name, a separator and the parameters; the parameters are not
        /// escaped.
        /// </summary>
        private String SendFunction(String functionName, String functionParameters, Boolean waitForResult, Int32 millisecondsTimeout = 5000)
        {
            var message = functionName + global::p.bq(56812) + functionParameters;
            return this.SendMessage(message, waitForResult, millisecondsTimeout);
        }

        /// <summary>
        /// The script is trimmed and then goes through ordered replacements. In the chained pair,
        /// text matching the first pattern becomes the second, and that result is then replaced by
        /// the third, so both patterns end up as the third. Swapping the order would change the
        /// output.
        /// </summary>
        public String SendScript(String script, Boolean waitForResult = false, Int32 millisecondsTimeout = 5000)
        {
            script = script.Trim().Replace(global::p.bq(56816), global::p.bq(56822));
            script = script.Replace(global::p.bq(56802), global::p.bq(56807)).Replace(global::p.bq(56807), global::p.bq(56805));
            return this.SendFunction(global::p.bq(56826), script, waitForResult, millisecondsTimeout);
        }

        /// <summary>
        /// Only the develop and export preset caches are reset; tools, filters, crop ratios and
        /// other cached lists stay as they are.
        /// </summary>
        public void ClearCache()
        {
            this._developPresets = null;
            this._developPresetUuids.Clear();
            this._exportPresets = null;
        }

        private enum BeforeAfterOnly
        {
            Before = 0,
            After = 1,
            BeforeAfter = 2,
        }

        /// <summary>
        /// Names are passed through ToString to the localization engine in
        /// UpdateLocalizedMaskToolNames, so renaming a member changes the lookup key.
        /// </summary>
        public enum MaskSubType
        {
            Color = 0,
            Luminance = 1,
            Depth = 2,
            Subject = 3,
            Sky = 4,
            Background = 5,
            People = 6,
            Objects = 7,
        }

        /// <summary>
        /// Member names are used as localization keys, as with MaskSubType.
        /// </summary>
        public enum MaskType
        {
            Brush = 0,
            Gradient = 1,
            [DisplayName("Radial Gradient")]
            RadialGradient = 2,
            RangeMask = 3,
            AiSelection = 4,
        }

        public enum MaskingMode
        {
            Masks = 0,
            MaskTools = 1,
            None = 2,
        }

        /// <summary>
        /// Chooses between star ratings and color labels in SetRating and RatingFilter.
        /// </summary>
        private enum RatingMode
        {
            Star = 0,
            Color = 1,
        }
    }
}
