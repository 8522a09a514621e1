/*
 * Forwards Camera Raw control calls to a platform-specific implementation chosen once, in the
 * constructor. On Windows the implementation type comes from the running assembly. Elsewhere it is
 * loaded from a C# source file whose path is built from the assembly's path, and it lives under a
 * different namespace. Each public method passes its name and arguments unchanged to the wrapped
 * object and returns that object's result.
 */
using System;
using System.IO;
using System.Reflection;

#pragma warning disable 618
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System.Reflection;

    class CameraRawProxy
    {
        /// <summary>
        /// Held as an untyped reflection wrapper, so every method below is looked up by a string
        /// name that the compiler cannot check against the target type.
        /// </summary>
        private ReflectionClass<object> _cameraRawImplementation;

        public CameraRawProxy(ClientApplication photoshopApplication, INativeApi nativeApi)
        {
            if (Helpers.IsWindows())
            {
                // Both constructor arguments are passed through to the implementation's
                // constructor.
                this._cameraRawImplementation = new ReflectionClass<object>(Assembly.GetExecutingAssembly(), "Zalbevan.PhotoshopUxpPlugin.CameraRawWindows", photoshopApplication, nativeApi);
            }
            else
            {
                // For the sake of installation simplicity, it's better to leave the actual CS file in the root folder.
                // If we add it into the PhotoshopPluginMac folder, the bridge would fail to load it.
                var executingFilePath = (Assembly.GetExecutingAssembly()).GetFilePath();
                var rootPath = Path.Combine(executingFilePath, "CameraRawProxyMsg2.cs");

                this._cameraRawImplementation = new ReflectionClass<object>(rootPath, "Zalbevan.PhotoshopPlugin.PhotoshopApi.CameraRaw.CameraRawImplementation", photoshopApplication, nativeApi);
            }
        }

        public bool IsOpen() => this._cameraRawImplementation.CallMethod<bool>("IsOpen");

        public void UpdateControlsList() => this._cameraRawImplementation.CallMethod("UpdateControlsList");

        public void Activate() => this._cameraRawImplementation.CallMethod("Activate");

        public float GetValue(String adjustmentName) => this._cameraRawImplementation.CallMethod<float>("GetValue", adjustmentName);
        /// <summary>
        /// Arguments are forwarded positionally, so their order must match the implementation's
        /// SetValue parameters; the same holds for ChangeValue below.
        /// </summary>
        public void SetValue(String adjustmentName, float newValue, int numberOfDecimalPoints, bool addPlusToPositive) => this._cameraRawImplementation.CallMethod("SetValue", adjustmentName, newValue, numberOfDecimalPoints, addPlusToPositive);
        public void ChangeValue(String adjustmentName, float diff, float minValue, float maxValue, int numberOfDecimalPoints, bool addPlusToPositive) => this._cameraRawImplementation.CallMethod("ChangeValue", adjustmentName, diff, minValue, maxValue, numberOfDecimalPoints, addPlusToPositive);
    }
}
