namespace Zalbevan.StreamlabsPlugin
{
    using Newtonsoft.Json;
    using System;
    using System.Net.NetworkInformation;
    using System.Collections.Concurrent;

    public partial class StreamlabsPlugin : Plugin
    {
    }

    /// <summary>
    /// Defines the RequestParams 
    /// </summary>
    public class RequestParams
    {
        /// <summary>
        /// Gets or sets the ID for this request
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the MethodName for this request
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Gets or sets the ServiceName for this request
        /// </summary>
        public string ServiceName { get; set; }
        /// <summary>
        /// Backing field rather than an auto-property, so the parameters are read and written only
        /// through GetParameters and SetParameters.
        /// </summary>
        private Object[] parameters;

        /// <summary>
        /// Get The parameters of the request.
        /// </summary>
        /// <returns>Returns the object[] that contains the different parameters.</returns>
        public Object[] GetParameters() { return parameters; }

        /// <summary>
        /// Sets the parameters of the request.
        /// </summary>
        /// <param name="value">The desired parameter(s) for the request.</param>
        public void SetParameters(Object[] value) { parameters = value; }

        /// <summary>
        /// Constructor for the RequestParams class.
        /// </summary>
        /// <param name="methodName">The name of the method to call.</param>
        /// <param name="serviceName">The name of the service that holds the method.</param>
        /// <param name="parameters">The parameters of the request.</param>
        public RequestParams(string methodName, string serviceName, params Object[] parameters)
        {
            MethodName = methodName;
            ServiceName = serviceName;
            // Because of params, a call with no extra arguments stores an empty array rather than
            // null, while passing an explicit null array stores null. Id is not set here and stays
            // null until assigned.
            SetParameters(parameters);
        }
    }

    /// <summary>
    /// Defines the StreamlabsApplication, this is what creates a way for the plugin to comunicate with Streamlabs.
    /// </summary>
    public class StreamlabsApplication : ClientApplication
    {
        protected override string GetProcessName()
        {
            // This must match the running process name of the streaming application, or the plugin
            // will not recognise it.
            return "Streamlabs OBS";
        }

        /// <summary>
        /// An empty string here means no bundle identifier is supplied for launching.
        /// </summary>
        protected override string GetBundleName()
        {
            // Optional identifier used for later launching specific apps on macOS
            return String.Empty;
        }
    }
}
