namespace Zalbevan.Devices.RalvivioDevices
{
    using System;

    /// <summary>
    /// A tool of the touch wheel that a plug-in declares as a class of its assembly; the plug-in
    /// finds it on load and looks it up by class name (Plugin.GetWheelTool), as the folders name it.
    /// Started on the wheel, it gets the wheel's encoder and touch events and draws its image.
    /// </summary>
    public abstract class WheelTool
    {
        /// <summary>
        /// The width and height of the wheel's image.
        /// </summary>
        public const Int32 ImageSize = 240;

        protected WheelTool(String displayName, String description)
        {
            this.DisplayName = displayName;
            this.Description = description;
        }

        public String Name => this.GetType().Name;

        public String DisplayName { get; }

        public String Description { get; }

        /// <summary>
        /// The plug-in, set once the tool is created.
        /// </summary>
        public Plugin Plugin { get; internal set; }

        public Boolean IsStarted { get; private set; }

        /// <summary>
        /// True for a tool that stays on the wheel once started.
        /// </summary>
        public Boolean LockOnStart { get; set; }

        /// <summary>
        /// The image last drawn.
        /// </summary>
        public BitmapImage Image { get; private set; }

        protected INativeMethods NativeMethods => this.Plugin?.NativeMethods;

        //#######################################################################

        /// <summary>
        /// Puts the tool on the wheel; the first start initialises it.
        /// </summary>
        public void Start()
        {
            if (!this._isInitialized)
            {
                this._isInitialized = true;
                this.OnInit();
            }

            this.IsStarted = true;
            this.OnStart();
            this.Draw();
        }

        public void Stop()
        {
            this.OnStop();
            this.IsStarted = false;
        }

        public void ProcessEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
            if (this.IsStarted)
            {
                this.OnEncoderEvent(encoderEvent);
            }
        }

        public void ProcessTouchEvent(DeviceTouchEvent touchEvent)
        {
            if (this.IsStarted)
            {
                this.OnTouchEvent(touchEvent);
            }
        }

        /// <summary>
        /// An action of the plug-in handed to the started tool; false when the tool does not take it.
        /// </summary>
        public Boolean RunAction(String actionName, String actionParameter, Int32 valueDiff) => this.IsStarted && this.OnAction(actionName, actionParameter, valueDiff);

        /// <summary>
        /// The image shown for the tool before it is started.
        /// </summary>
        public BitmapImage GetDemoImage() => this.CreateDemoImage();

        //#######################################################################

        protected virtual void OnInit()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnEncoderEvent(DeviceEncoderEvent encoderEvent)
        {
        }

        protected virtual void OnTouchEvent(DeviceTouchEvent touchEvent)
        {
        }

        protected virtual Boolean OnAction(String actionName, String actionParameter, Int32 valueDiff) => false;

        protected virtual BitmapImage CreateImage() => null;

        protected virtual BitmapImage CreateDemoImage() => this.CreateImage();

        /// <summary>
        /// Redraws the tool's image.
        /// </summary>
        protected void Draw() => this.Image = this.CreateImage();

        protected BitmapBuilder CreateBitmapBuilder() => new BitmapBuilder(ImageSize, ImageSize);

        /// <summary>
        /// Lets the wheel vibrate once; a device without a motor only traces it.
        /// </summary>
        protected void Vibrate() => Tracer.Trace($"Wheel tool '{this.Name}' vibrates");

        /// <summary>
        /// Runs an action of the plug-in as a control does: a command when the delta is 0, else an adjustment.
        /// </summary>
        protected void ExecuteAction(String actionName, String parameter, Int32 deltaPlusMinusOne) => this.Plugin.ExecuteAction(actionName, parameter, deltaPlusMinusOne);

        private Boolean _isInitialized;
    }
}
