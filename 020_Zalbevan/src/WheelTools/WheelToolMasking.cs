/*
 * Keeps a wheel-and-touchscreen list in step with Lightroom masking, showing either the image's
 * masks, the tools of the selected mask, or a placeholder, depending on a three-state masking
 * mode. Every path first rebuilds the shared Actions array for the current mode and then picks
 * Adjustment from it, after which Draw renders five rows centred on that pick. Wheel turns move
 * the highlight at once but send the Lightroom selection only when a one-shot timer fires, while
 * vertical touches select immediately and horizontal swipes step the mode along None, Masks and
 * MaskTools. OnStart builds the initial list before subscribing to controller events, and OnStop
 * removes those same subscriptions.
 */
namespace Zalbevan.WheelTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    using Zalbevan.Devices.RalvivioDevices;

    partial class WheelToolMasking : WheelToolGeneric
    {
        private LightroomController _lightroomController;
        /// <summary>
        /// Resolved on first use from the plugin cast to LightroomPlugin; while that cast or its
        /// Controller yields null, nothing is cached and the next access tries again.
        /// </summary>
        internal LightroomController Controller => this._lightroomController ?? (this._lightroomController = (this.Plugin as LightroomPlugin)?.Controller);

        /// <summary>
        /// Local copy of the masking mode that every list, selection and drawing decision switches
        /// on; the swipe handler also writes it back to Controller.CurrentMaskMode.
        /// </summary>
        private LightroomController.MaskingMode _currentMaskingMode;
        /// <summary>
        /// One-shot 300 ms timer: with AutoReset false each Start produces a single Elapsed call.
        /// </summary>
        private readonly Timer _wheelBlockedTimer = new Timer(300) { AutoReset = false };
        /// <summary>
        /// True from the first wheel step of a burst until the timer's handler has sent the
        /// selection.
        /// </summary>
        private bool _wheelBlocked;

        public WheelToolMasking()
            : base("Masking", "Masking Navigation", 0)
        {
            this.LockOnStart = true;
            // Attached once per instance here, not in OnStart, so repeated start/stop cycles never
            // add the handler twice.
            this._wheelBlockedTimer.Elapsed += this.WheelBlockExpired;
        }

        protected override void OnStart()
        {
            // Must be copied before UpdateMasks, which builds the list by switching on this field.
            this._currentMaskingMode = this.Controller.CurrentMaskMode;

            this.UpdateMasks();

            // In None mode the list is a single placeholder with an empty parameter, so looking up
            // the selected mask id there resolves to index 0.
            switch (this.Controller.CurrentMaskMode)
            {
                case LightroomController.MaskingMode.Masks:
                    this.UpdateSelectedMaskOrTool(this.Controller.SelectedMaskId);
                    break;
                case LightroomController.MaskingMode.MaskTools:
                    this.UpdateSelectedMaskOrTool(this.Controller.SelectedMaskToolId);
                    break;
                case LightroomController.MaskingMode.None:
                    this.UpdateSelectedMaskOrTool(this.Controller.SelectedMaskId);
                    break;
            }

            // The first draw happens before the handlers below are attached, so no controller
            // event can rebuild the list during start-up.
            this.Draw();

            // Event that is raised when the masks have changed (masks added, removed or a new set selected)
            this.Controller.OnMasksChanged += this.OnMasksChanged;

            // Event that is raised when the active mask changed
            this.Controller.OnSelectedMaskChanged += this.OnSelectedMaskChanged;

            // Event that is raised when the active mask tool changed
            this.Controller.OnSelectedMaskToolChanged += this.OnSelectedMaskToolChanged;
        }

        /// <summary>
        /// Each removal must match a subscription made in OnStart; a missing one would leave this
        /// tool redrawing after it is stopped and add a duplicate handler on the next start.
        /// </summary>
        protected override void OnStop()
        {
            // Event that is raised when the masks have changed (masks added, removed or a new set selected)
            this.Controller.OnMasksChanged -= this.OnMasksChanged;

            // Event that is raised when the active mask changed
            this.Controller.OnSelectedMaskChanged -= this.OnSelectedMaskChanged;

            // Event that is raised when the active mask tool changed
            this.Controller.OnSelectedMaskToolChanged -= this.OnSelectedMaskToolChanged;
        }

        #region Wheel Blocking Methods

        /// <summary>
        /// Steps arriving while the flag is set still move the highlight but do not restart the
        /// timer, so the selection is sent 300 ms after the first step of a burst with whatever is
        /// highlighted then. Example: three clicks within 100 ms produce one SelectMask call for
        /// the item three rows on.
        /// </summary>
        private void StartWheelBlockerTimer() // Needed to prevent noise generating differences on the rotary encoder resulting in multiple events being triggered
        {
            this._wheelBlocked = true;

            this._wheelBlockedTimer.Start();
        }

#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// No SynchronizingObject is set on the timer, so this runs on a thread-pool thread rather
        /// than the caller's.
        /// </summary>
        private void WheelBlockExpired(Object o, ElapsedEventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            // In None mode nothing is sent; the method only clears the block.
            if (this._currentMaskingMode == LightroomController.MaskingMode.Masks)
            {
                this.Controller.SelectMask(this.Adjustment.ActionParameter);
            } else if (this._currentMaskingMode == LightroomController.MaskingMode.MaskTools)
            {
                this.Controller.SelectMaskingTool(this.Adjustment.ActionParameter);
            }

            // Cleared after sending, so the next wheel step opens a new 300 ms window.
            this._wheelBlocked = false;
        }
        #endregion

        #region Event based methods
        protected override void OnEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            var currentIndex = this.GetAdjustmentIndex();
            // Only the sign of Clicks counts, so each event moves exactly one row: Clicks of -3
            // gives currentIndex - 1, and a Clicks of 0 is treated as +1.
            var newIndex = currentIndex + (deviceEncoderEvent.Clicks < 0 ? -1 : 1);

            // When this returns false, neither the timer is started nor the image redrawn.
            var shouldUpdateAdjustment = this.CheckIndexAndAssignAdjustment(currentIndex, newIndex);

            if (shouldUpdateAdjustment && !this._wheelBlocked)
            {
                this.StartWheelBlockerTimer();
            }

            if (!shouldUpdateAdjustment)
            {
                return;
            }

            this.Draw();
        }

        protected override void OnTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            // Only TouchMove and TouchUp are handled; every other touch type is ignored.
            switch (deviceTouchEvent.EventType)
            {
                case DeviceTouchEventType.TouchMove:
                    this.OnSwipeEvent(deviceTouchEvent);
                    break;
                case DeviceTouchEventType.TouchUp:
                    this.OnTouchUp(deviceTouchEvent);
                    break;
            }
        }

        private void OnSwipeEvent(DeviceTouchEvent deviceTouchEvent)
        {
            var oldMaskingMode = this._currentMaskingMode;
            // A DeltaX of zero counts as a left swipe.
            var goingRight = deviceTouchEvent.DeltaX > 0;
            LightroomController.MaskingMode newMaskingMode;

            // Left swipes move None to Masks to MaskTools, right swipes move back; MaskTools stays
            // put on a left swipe and None on a right one, and any unlisted mode falls to None.
            switch (oldMaskingMode)
            {
                default:
                    newMaskingMode = LightroomController.MaskingMode.None;
                    break;
                case LightroomController.MaskingMode.None:
                    newMaskingMode = goingRight ? LightroomController.MaskingMode.None : LightroomController.MaskingMode.Masks;
                    break;
                case LightroomController.MaskingMode.Masks:
                    newMaskingMode = goingRight ? LightroomController.MaskingMode.None : LightroomController.MaskingMode.MaskTools;
                    break;
                case LightroomController.MaskingMode.MaskTools:
                    newMaskingMode = goingRight ? LightroomController.MaskingMode.Masks : LightroomController.MaskingMode.MaskTools;
                    break;
            }

            // A swipe against the end of the chain returns here without redraw or vibration.
            if (oldMaskingMode == newMaskingMode)
            {
                return;
            }

            var selectedMaskOrToolIndex = 0;
            switch (newMaskingMode)
            {
                case LightroomController.MaskingMode.None:
                    // The list is emptied and an empty mask id is sent to the controller.
                    this.Actions = Array.Empty<WheelToolGenericAction>();
                    this.Controller.SelectMask(string.Empty);
                    break;
                case LightroomController.MaskingMode.Masks:
                    this.ConvertMasksToActions();

                    var maskId = this.Controller.SelectedMaskId;

                    // Coming from None, the first mask is picked instead of the controller's
                    // selection; with no masks FirstOrDefault yields null, so the index stays 0.
                    var wasPreviouslyInNone = this._currentMaskingMode == LightroomController.MaskingMode.None;
                    if (wasPreviouslyInNone)
                    {
                        maskId = this.Actions.FirstOrDefault()?.ActionParameter;
                    }

                    selectedMaskOrToolIndex = this.GetSelectedMaskOrToolIndex(maskId);

                    this.Controller.SelectMask(maskId);
                    break;
                case LightroomController.MaskingMode.MaskTools:
                    // Builds the tool list for the controller's currently selected mask.
                    this.ConvertMaskToolsToActions(this.Controller.SelectedMaskId);

                    var toolMaskId = this.Controller.SelectedMaskToolId;
                    if (string.IsNullOrEmpty(toolMaskId))
                    {
                        // Falls back to the first tool of the cached mask; if there is none, the
                        // switch is left with index 0, no tool selection is sent, and the mode
                        // still changes below.
                        toolMaskId = this.Controller.GetCachedMask()?.Tools.FirstOrDefault()?.Id;
                        if (string.IsNullOrEmpty(toolMaskId))
                        {
                            break;
                        }
                    }

                    selectedMaskOrToolIndex = this.GetSelectedMaskOrToolIndex(toolMaskId);

                    this.Controller.SelectMaskingTool(toolMaskId);
                    break;
            }

            if (selectedMaskOrToolIndex < 0)
            {
                selectedMaskOrToolIndex = 0;
            }

            // Moves the highlight onto the chosen row of the freshly built list.
            this.CheckIndexAndAssignAdjustment(this.GetAdjustmentIndex(), selectedMaskOrToolIndex);

            // Sets both the local and the controller mode; this must precede Draw because the
            // arrows and font drawn depend on the mode.
            this._currentMaskingMode = this.Controller.CurrentMaskMode = newMaskingMode;

            this.Draw();

            this.Vibrate();
        }

        private void OnTouchUp(DeviceTouchEvent deviceTouchEvent)
        {
            var oldValue = this.GetAdjustmentIndex();
            // A negative DeltaY (upward swipe) steps to the next item, anything else including
            // zero to the previous one. Unlike the wheel, the selection is sent straight away.
            var newValue = oldValue + (deviceTouchEvent.DeltaY < 0 ? 1 : -1);
            if (this.CheckIndexAndAssignAdjustment(oldValue, newValue))
            {
                this.Adjustment = this.Actions[newValue];

                // In None mode nothing is sent; only the redraw and vibration follow.
                switch (this._currentMaskingMode)
                {
                    case LightroomController.MaskingMode.Masks:
                        this.Controller.SelectMask(this.Adjustment.ActionParameter);
                        break;
                    case LightroomController.MaskingMode.MaskTools:
                        this.Controller.SelectMaskingTool(this.Adjustment.ActionParameter);
                        break;
                }

                this.Draw();

                this.Vibrate();
            }
        }
        #endregion 
        #region Image update methods
        protected override BitmapImage CreateImage()
        {
            BitmapImage image;
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);

                // An empty list is rebuilt before the index is read, so the drawing has something
                // to show.
                if (this.Actions.Length < 1) // No actions available
                {
                    this.UpdateMasks();
                }

                // Five rows are drawn from index - 2 to index + 2, with the centre one marked as
                // the navigating row and each pair of neighbours sharing the same size and opacity
                // values.
                var index = this.GetAdjustmentIndex();

                DrawAction(index - 2, 23, 300, 14, 350, false);
                DrawAction(index - 1, 351, 300, 319, 24, false);

                DrawAction(index, 352, 353, 354, 355, true);

                DrawAction(index + 1, 356, 300, 319, 24, false);
                DrawAction(index + 2, 357, 300, 14, 350, false);

                image = bitmapBuilder.ToImage();

                void DrawAction(int i, int y, int dy, int fontSize, int opacity, bool isNavigatingAction = false)
                {
                    // Rows outside the list are skipped, so near either end fewer than five rows
                    // appear.
                    if (i >= 0 && i < this.Actions.Length)
                    {
                        var displayName = new CombinedString(this.Actions[i].ActionString).String2;

                        displayName = displayName.Replace(LightroomController.NewRadialMask, LightroomController.NewRadialMaskDisplay);

                        // Arrows mark the swipe directions that change the mode: "<" where a left
                        // swipe leaves the current mode (None, Masks) and ">" where a right swipe
                        // does (Masks, MaskTools).
                        if (isNavigatingAction)
                        {
                            switch (this._currentMaskingMode)
                            {
                                case LightroomController.MaskingMode.Masks:
                                    bitmapBuilder.DrawText("<", 0, 352, 359, 353, new BitmapColor(140, 5, 130), 26, 340, 5);
                                    bitmapBuilder.DrawText(">", 0, 352, 319, 304, new BitmapColor(140, 5, 130), 26, 340, 5);

                                    // Example: an 18-character mask name becomes its first 14
                                    // characters, trailing spaces trimmed, plus "...".
                                    if (displayName.Length > 14)
                                    {
                                        displayName = displayName.Substring(0, 14).TrimEnd() + "...";
                                    }
                                    break;
                                case LightroomController.MaskingMode.MaskTools:
                                    bitmapBuilder.DrawText(">", 0, 352, 319, 304, new BitmapColor(140, 5, 130), 26, 340, 5);

                                    // Tool names of 21 or more characters are cut to their first
                                    // 14 plus "..."; names up to 20 characters are drawn whole.
                                    if (displayName.Length > 20)
                                    {
                                        displayName = displayName.Substring(0, 14).TrimEnd() + "...";
                                    }
                                    break;
                                case LightroomController.MaskingMode.None:
                                    // Overrides the passed font size for the placeholder row in
                                    // None mode.
                                    fontSize = 25;
                                    bitmapBuilder.DrawText("<", 0, 352, 359, 353, new BitmapColor(140, 5, 130), 26, 340, 5);
                                    break;
                            }
                        }

                        bitmapBuilder.DrawText(displayName, 0, y, 363, dy, new BitmapColor(BitmapColor.White, opacity), fontSize, 340, 5);
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// A fixed "Masking" label on black, independent of controller state.
        /// </summary>
        protected override BitmapImage CreateDemoImage()
        {
            BitmapImage image;
            using (var bitmapBuilder = this.CreateBitmapBuilder())
            {
                bitmapBuilder.Clear(BitmapColor.Black);

                bitmapBuilder.DrawText("Masking", null, 358, 340, 5);

                image = bitmapBuilder.ToImage();
            }

            return image;
        }
        #endregion
        #region Lightroom event based methods

        /// <summary>
        /// Eventhandler that is triggered when the masks are changed
        /// </summary>
        /// <param name="sender">The LightroomController instance</param>
        /// <param name="newMasks">The changed masks</param>
        private void OnMasksChanged(object sender, string newMasks)
        {
            // Rebuilds the list from the controller for the current mode, which also re-picks the
            // selected item.
            this.UpdateMasks();

            this.Draw();
        }

        private void OnSelectedMaskChanged(object o, string maskId)
        {
            // Mask changes are ignored while tools are listed, so a mask switch does not disturb
            // the tool list.
            var isMaskingModeApplicable = this._currentMaskingMode == LightroomController.MaskingMode.None || this._currentMaskingMode == LightroomController.MaskingMode.Masks;

            if (!isMaskingModeApplicable)
            {
                return;
            }

            // An empty id or one matching NewMask, compared without regard to case, means no mask
            // is active.
            var hasNoActiveMask = string.IsNullOrEmpty(maskId) || StringExtensions.EqualsNoCase(maskId, LightroomController.NewMask);

            // Only the local field changes here; Controller.CurrentMaskMode is not written.
            this._currentMaskingMode = hasNoActiveMask ? LightroomController.MaskingMode.None : LightroomController.MaskingMode.Masks;

            // The list is rebuilt for the new mode first, so the following lookup searches the
            // right set of items.
            this.UpdateMasks();

            this.UpdateSelectedMaskOrTool(maskId);

            this.Draw();
        }

        private void OnSelectedMaskToolChanged(object o, string maskToolId)
        {
            // Tool changes are ignored unless tools are being listed.
            var isMaskToolsMode = this._currentMaskingMode == LightroomController.MaskingMode.MaskTools;

            if (!isMaskToolsMode)
            {
                return;
            }

            this.UpdateMasks();

            this.UpdateSelectedMaskOrTool(maskToolId);

            this.Draw();
        }
        #endregion

        #region Action List helper methods

        /// <summary>
        /// Rebuilds Actions for the current mode and points Adjustment at the selected entry,
        /// substituting a one-item placeholder when the mode has nothing to list.
        /// </summary>
        private void UpdateMasks()
        {
            var selectedIndex = 0;

            switch (this._currentMaskingMode)
            {
                case LightroomController.MaskingMode.None:
                    this.Actions = new List<WheelToolGenericAction>
                    {
                        this.CreateGenericAction("No Active Masking Mode", "No Active Masking Mode", string.Empty)
                    }.ToArray();
                    break;
                case LightroomController.MaskingMode.Masks:
                    this.ConvertMasksToActions();

                    var maskId = this.Controller.SelectedMaskId;

                    if (string.IsNullOrEmpty(maskId))
                    {
                        // Without a controller selection, the first mask returned by
                        // GetMasks(true) is highlighted.
                        maskId = this.Controller.GetMasks(true)?.FirstOrDefault()?.Id;
                    }

                    // The index is taken before the placeholder below is substituted; with no
                    // masks it comes out as 0, which then points at the placeholder.
                    selectedIndex = this.GetSelectedMaskOrToolIndex(maskId);

                    // We have no masks so we add the "No Masks" item
                    if (this.Actions.Length < 1)
                    {
                        this.Actions = new List<WheelToolGenericAction>
                        {
                            this.CreateGenericAction("No Masks", "No Masks", string.Empty)
                        }.ToArray();
                    }
                    break;
                case LightroomController.MaskingMode.MaskTools:
                    var toolMaskId = this.Controller.SelectedMaskToolId;
                    if (string.IsNullOrEmpty(toolMaskId))
                    {
                        toolMaskId = this.Controller.GetCachedMask()?.Tools?.FirstOrDefault()?.Id;
                        if (string.IsNullOrEmpty(toolMaskId))
                        {
                            // Only a mask collection with exactly zero entries empties the list; a
                            // null collection makes the comparison false and the previous Actions
                            // stay in place.
                            if (this.Controller.Masks?.Count == 0)
                            {
                                this.Actions = Array.Empty<WheelToolGenericAction>();
                            }
                            break;
                        }
                    }

                    // The tool list is built from the cached mask's id.
                    var maskId2 = this.Controller.GetCachedMask()?.Id;
                    this.ConvertMaskToolsToActions(maskId2);

                    selectedIndex = this.GetSelectedMaskOrToolIndex(toolMaskId);

                    // We have no mask tools so we add the "No Mask Tools" item
                    if (this.Actions.Length < 1)
                    {
                        this.Actions = new List<WheelToolGenericAction>
                        {
                            this.CreateGenericAction("No Mask Tools", "No Mask Tools", string.Empty)
                        }.ToArray();
                    }
                    break;
            }

            // Example: with three actions, index 2 passes (3 >= 3) and index 3 does not; an empty
            // list leaves Adjustment unchanged.
            var inRange = this.Actions.Length >= selectedIndex + 1;
            if (inRange)
            {
                this.Adjustment = this.Actions[selectedIndex];
            }
        }

        /// <summary>
        /// Points Adjustment at the item whose parameter equals the given id, filling an empty list
        /// with a "No Items" placeholder first.
        /// </summary>
        private void UpdateSelectedMaskOrTool(string maskToolId)
        {
            // Computed against the list as it stands, so when the placeholder is added the index
            // is 0 and selects it.
            var selectedIndex = this.GetSelectedMaskOrToolIndex(maskToolId);

            // We have no actions so we add a placeholder item
            if (this.Actions.Length < 1)
            {
                this.Actions = new List<WheelToolGenericAction>
                {
                    this.CreateGenericAction("No Items", "No Items", string.Empty)
                }.ToArray();
            }

            var inRange = this.Actions.Length >= selectedIndex + 1;
            if (inRange)
            {
                this.Adjustment = this.Actions[selectedIndex];
            }
        }

        private int GetSelectedMaskOrToolIndex(string maskOrToolId)
        {
            var validMaskOrToolId = !string.IsNullOrEmpty(maskOrToolId);

            // Uses C# string ==, so ids must match exactly, case included; a null or empty id goes
            // straight to 0.
            var index = validMaskOrToolId ? this.Actions.IndexOf(a => a.ActionParameter == maskOrToolId) : 0;

            // Any result below one becomes 0, so the first item is the fallback whenever no later
            // match is found.
            return index > 0 ? index : 0;
        }

        /// <summary>
        /// Mask and tool entries pass their id as actionParameter, which the selection code reads
        /// back through ActionParameter; the PluginAction has commandSupported false and no key
        /// bound.
        /// </summary>
        private WheelToolGenericAction CreateGenericAction(string actionName, string actionDisplayName, string actionParameter) =>
            new WheelToolGenericAction(new ActionString(this.Plugin.Name, actionName, actionParameter).ToString(),
                new PluginAction(
                    commandSupported: false,
                    ActionName: actionName,
                    displayName: actionDisplayName,
                    description: string.Empty,
                    category: "Masking",
                    groupAction: false,
                    setAction: false,
                    KB: new KeyboardShortcut(new KeyboardKey(VirtualKeyCode.Unknown, ModifierKey.None))
                )
            );

        private void ConvertMasksToActions()
        {
            var actions = new List<WheelToolGenericAction>();
            // The masks from GetMasks(true) are tried first, and GetMasks(false) only when that
            // result is null or empty.
            var masks = this.Controller.GetMasks(true);

            if (masks == null || !masks.Any())
            {
                masks = this.Controller.GetMasks(false);

                // If the fallback is also null, Actions keeps its previous contents; an empty
                // fallback yields an empty Actions array.
                if (masks == null)
                {
                    return;
                }
            }

            foreach (var mask in masks)
            {
                // One action per mask in enumeration order, with the mask name as label and the
                // mask id as parameter.
                actions.Add(this.CreateGenericAction(mask.Name, mask.Name, mask.Id));
            }

            this.Actions = actions.ToArray();
        }
        #endregion
    }
}
