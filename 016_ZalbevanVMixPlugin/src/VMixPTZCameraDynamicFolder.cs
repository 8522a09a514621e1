/*
 * Drives the selected input's PTZ camera from a touch folder and three encoder speeds. Touch
 * presses and releases on the movement, zoom and focus entries send start and stop functions
 * through the plugin's communication service, and the folder records per category which action is
 * in progress. The speed adjustments change a stored speed and resend that in-progress action at
 * the new speed. Every command is addressed to SelectedInput's key.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Implements PanTilt Camera controls with the speed selection adjustments.
    /// </summary>
    public class VMixPtzCameraDynamicFolder : VMixInputsDynamicFolderBase
    {
        #region Private Fields

        /// <summary>
        /// Speeds start at half and are kept between 0.01 and 1.0 by ApplyAdjustment; each is sent
        /// as the Value of its start commands.
        /// </summary>
        private Double _panSpeed = 0.5;
        private Double _zoomSpeed = 0.5;
        private Double _focusSpeed = 0.5;
        /// <summary>
        /// For each category (pan, zoom, focus), this holds the action parameter that was pressed
        /// last and not yet released; an empty string means nothing is running. A release only
        /// stops its category if the entry still matches, and adjustments resend the stored entry.
        /// </summary>
        private readonly Dictionary<String, String> _executingCommand = new Dictionary<string, string>
        {
            { "pan", String.Empty },
            { "zoom", String.Empty },
            { "focus", String.Empty },
        };

        #endregion

        #region Constructors

        public VMixPtzCameraDynamicFolder() : base("PTZ Camera Controller", "Control Centers")
        {
            this.Navigation = PluginDynamicFolderNavigation.None;
            this.UnsupportedDevices = DeviceType.VirtualGroup2;
        }

        #endregion

        #region Base overrides

        /// <summary>
        /// Fills the list of command instructions for the deck surfaces.
        /// </summary>
        protected override void FillInputCommands()
        {
            // Order is significant: there are two groups of twelve, movement and zoom ending with
            // NavigateRight, then focus ending with NavigateLeft. The empty entries hold
            // positions, so adding or removing any entry shifts every later one.
            this.AddInputCommand(actionParameter: "PTZMoveUpLeft", displayName: "U+L");
            this.AddInputCommand(actionParameter: "PTZMoveUp", displayName: "U");
            this.AddInputCommand(actionParameter: "PTZMoveUpRight", displayName: "U+R");
            this.AddInputCommand(actionParameter: "PTZZoomIn", displayName: "+");

            this.AddInputCommand(actionParameter: "PTZMoveLeft", displayName: "L");
            this.AddInputCommand(actionParameter: "PTZHome", displayName: "H");
            this.AddInputCommand(actionParameter: "PTZMoveRight", displayName: "R");
            this.AddInputCommand(actionParameter: "PTZZoomOut", displayName: "-");

            this.AddInputCommand(actionParameter: "PTZMoveDownLeft", displayName: "D+L");
            this.AddInputCommand(actionParameter: "PTZMoveDown", displayName: "D");
            this.AddInputCommand(actionParameter: "PTZMoveDownRight", displayName: "D+R");
            this.AddInputCommand(actionParameter: PluginDynamicFolder.NavigateRightActionName, displayName: String.Empty);

            // Focus reuses the + and - labels of zoom; only the action parameter tells them apart.
            this.AddInputCommand(actionParameter: "PTZFocusFar", displayName: "+");
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty); //pad
            this.AddInputCommand(actionParameter: "PTZFocusAuto", displayName: "Auto");
            this.AddInputCommand(actionParameter: "PTZFocusManual", displayName: "Manual");
            this.AddInputCommand(actionParameter: "PTZFocusNear", displayName: "-");

            //padding
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputCommand(actionParameter: String.Empty, displayName: String.Empty);

            this.AddInputCommand(actionParameter: PluginDynamicFolder.NavigateLeftActionName, displayName: String.Empty);
        }

        protected override void FillInputAdjustments()
        {
            // The empty first adjustment holds that position, and the three speeds follow it.
            this.AddInputAdjustment(actionParameter: String.Empty, displayName: String.Empty);
            this.AddInputAdjustment(actionParameter: "PanSpeed", displayName: "Speed");
            this.AddInputAdjustment(actionParameter: "ZoomSpeed", displayName: "Zoom Speed");
            this.AddInputAdjustment(actionParameter: "FocusSpeed", displayName: "Focus Speed");
        }

        /// <inheritdoc/>
        public override void RunCommand(String actionParameter)
        {
            //call the base when no implementation found
            if (!this.RunInputDynamicFolderCommand(actionParameter))
            {
                base.RunCommand(actionParameter);
            }
        }

        /// <inheritdoc/>
        public override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            switch (actionParameter)
            {
                case "PanSpeed":
                    // Each step changes the speed by 0.01: at 0.50, diff 3 gives 0.53. At 0.98,
                    // diff 5 clamps to 1.0, and at 0.03, diff -10 clamps to 0.01.
                    _panSpeed = Math.Min(1.0, Math.Max(val1: 0.01, val2: ((Double)diff / 100) + _panSpeed));
                    this.SendCameraCommand(_executingCommand["pan"], _panSpeed);
                    break;
                case "ZoomSpeed":
                    _zoomSpeed = Math.Min(1.0, Math.Max(val1: 0.01, val2: ((Double)diff / 100) + _zoomSpeed));
                    this.SendCameraCommand(_executingCommand["zoom"], _zoomSpeed);
                    break;
                case "FocusSpeed":
                    _focusSpeed = Math.Min(1.0, Math.Max(val1: 0.01, val2: ((Double)diff / 100) + _focusSpeed));
                    this.SendCameraCommand(_executingCommand["focus"], _focusSpeed);
                    break;
            }

            // Runs for every parameter, unknown ones included, so the displayed speed values are
            // refreshed.
            this.EncoderActionNamesChanged();
        }

        /// <inheritdoc/>
        public override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            // Only the nine movement and home actions get an icon, read from an embedded PNG;
            // PTZHome, for example, reads Zalbevan.VMixPlugin.Resources.Icons.Home.png. Every
            // other entry returns null.
            var iconName = actionParameter switch
            {
                "PTZMoveUp" => "NavigateUp",
                "PTZMoveDown" => "NavigateDown",
                "PTZMoveLeft" => "NavigateLeft",
                "PTZMoveRight" => "NavigateRight",
                "PTZMoveUpLeft" => "NavigateLeftUp",
                "PTZMoveUpRight" => "NavigateRightUp",
                "PTZMoveDownLeft" => "NavigateLeftDown",
                "PTZMoveDownRight" => "NavigateRightDown",
                "PTZHome" => "Home",
                _ => null,
            };
            return iconName == null ? null : EmbeddedResources.ReadImage($"Zalbevan.VMixPlugin.Resources.Icons.{iconName}.png");
        }

        /// <inheritdoc/>
        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            // Shows a speed as a percentage, so 0.5 displays as "Speed 50"; any other parameter
            // falls back to the base name.
            return actionParameter switch
            {
                "PanSpeed" => $"Speed {(_panSpeed * 100).Round()}",
                "ZoomSpeed" => $"Zoom Speed {(_zoomSpeed * 100).Round()}",
                "FocusSpeed" => $"Focus Speed {(_focusSpeed * 100).Round()}",
                _ => base.GetAdjustmentDisplayName(actionParameter, imageSize),
            };
        }

        /// <inheritdoc/>
        public override Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent)
        {
            // Navigate entries and parameters not in InputCommands return false and are left
            // unhandled here.
            if (actionParameter == PluginDynamicFolder.NavigateRightActionName || actionParameter == PluginDynamicFolder.NavigateLeftActionName
                || !this.InputCommands.Contains(actionParameter))
            {
                return false;
            }

            String executingCommandType;
            Double speed;
            String stopCamercommand;

            // Picks the speed, stop function and category. Zoom and focus in/out use their own
            // speeds and stops, auto and manual focus send Value 0 with no stop, and everything
            // else counts as pan with PTZMoveStop.
            switch (actionParameter)
            {
                case "PTZZoomIn" or "PTZZoomOut":
                    speed = _zoomSpeed;
                    stopCamercommand = "PTZZoomStop";
                    executingCommandType = "zoom";
                    break;
                case "PTZFocusFar" or "PTZFocusNear":
                    speed = _focusSpeed;
                    stopCamercommand = "PTZFocusStop";
                    executingCommandType = "focus";
                    break;
                case "PTZFocusAuto" or "PTZFocusManual":
                    speed = 0.0;
                    stopCamercommand = String.Empty;
                    executingCommandType = "focus";
                    break;
                default:
                    speed = _panSpeed;
                    stopCamercommand = "PTZMoveStop";
                    executingCommandType = "pan";
                    break;
            }

            switch (touchEvent.EventType)
            {
                case DeviceTouchEventType.Press:
                    // The action is recorded before sending so that a later release can match it;
                    // pressing another action of the same category replaces the record.
                    _executingCommand[executingCommandType] = actionParameter;
                    this.SendCameraCommand(actionParameter, speed);
                    break;
                // The guard ignores a release whose action is no longer recorded. For example,
                // after press Up, press Left, release Up, no stop is sent, and Left stays recorded
                // until it is released.
                case DeviceTouchEventType.Release when _executingCommand[executingCommandType] == actionParameter:
                    _executingCommand[executingCommandType] = String.Empty;
                    // Auto and manual focus only clear their record, because they have no stop
                    // function.
                    if (stopCamercommand != String.Empty)
                    {
                        this.SendCameraCommand(stopCamercommand);
                    }

                    break;
            }

            // Other event types are consumed without sending anything.
            return true;
        }

        public override IEnumerable<String> GetWheelToolNames()
        {
            // nameof keeps this name in step if the wheel tool class is renamed.
            return new[] { nameof(PtzCameraWheelTool) };
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds "&lt;command&gt; Input=&lt;key&gt;&amp;Value=&lt;speed&gt;", for example
        /// "PTZMoveUp Input=k&amp;Value=0.5". The invariant culture keeps a dot as the decimal
        /// separator under any locale.
        /// </summary>
        private void SendCameraCommand(String command, Double value)
            => this.VMixPlugin.VMixCommunicationService.SendVMixCommand(CommandType.Function,
                $"{command} Input={this.SelectedInput.Key}&Value={value.ToString(CultureInfo.InvariantCulture)}");

        /// <summary>
        /// Same form without Value, used for the stop functions.
        /// </summary>
        private void SendCameraCommand(String command) => this.VMixPlugin.VMixCommunicationService.SendVMixCommand(CommandType.Function, $"{command} Input={this.SelectedInput.Key}");

        #endregion
    }
}
