/*
 * Serves a small REST API under the /zalbevan path that reads and writes application settings and
 * reports the version, update info and language. Each PUT stores whether the request body matches
 * "on" per EqualsNoCase, so any other body, including an empty one, stores false.
 */
namespace EvteFen
{
    using global::Nancy;
    using global::Nancy.Extensions;

    using Zalbevan.Helpers;

    public class ApplicationModule : NancyModule
    {
        public ApplicationModule(IRestApiContext restApiContext) : base("/zalbevan")
        {
            // Fetched once when the module is built and captured by every route lambda below.
            var evteFen = restApiContext.GetEvteFen();

            this.Get["version"] = (parameters) => this.Response.AsJson(ZalbevanSoftwareVersion.ToString());

            // A setting that was never stored reads back as true, the default passed to Get.
            this.Get["autoUpdate"] = (parameters) => this.Response.AsJson(ZalbevanSettings.Instance.Get("AutoUpdateEnable", true));
            this.Put["autoUpdate"] = (parameters) => { ZalbevanSettings.Instance.Set("AutoUpdateEnable", this.Request.Body.AsString().EqualsNoCase("on")); return true;  };

            this.Get["debugVersionEnable"] = (parameters) => this.Response.AsJson(ZalbevanSettings.Instance.Get("DebugVersionEnable", true));
            this.Put["debugVersionEnable"] = (parameters) => { ZalbevanSettings.Instance.Set("DebugVersionEnable", this.Request.Body.AsString().EqualsNoCase("on")); return true;  };

            this.Get["featureEnable"] = (parameters) => this.Response.AsJson(ZalbevanSettings.Instance.Get("FeatureEnable", true));
            this.Put["featureEnable"] = (parameters) => { ZalbevanSettings.Instance.Set("FeatureEnable", this.Request.Body.AsString().EqualsNoCase("on")); return true;  };

            this.Get["UpdateInfo"] = (parameters) => this.Response.AsJson(evteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo());
            this.Get["language"] = (parameters) => this.Response.AsJson(evteFen.LocalizationManager.CurrentLanguage);

            this.Get["AutoDisableWhenNoActivePlugin"] = (parameters) => this.Response.AsJson(evteFen.DisableWhenNoActivePlugin);
            // The assignment expression yields the stored bool, which becomes the response.
            this.Put["AutoDisableWhenNoActivePlugin"] = (parameters) => evteFen.DisableWhenNoActivePlugin = this.Request.Body.AsString().EqualsNoCase("on");
        }
    }
}
