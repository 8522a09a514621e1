namespace Zalbevan
{
    using Nancy;
    using Nancy.Extensions;


    public class ApplicationModule : NancyModule
    {
        public ApplicationModule(IRestApiContext restApiContext) : base("/api/application")
        {
            var evteFen = restApiContext.GetEvteFen();

            // Version is fetched from the context on each request, while the other routes reuse
            // the instance captured when the module was built.
            Get["/version"] = parameters => Response.AsJson(restApiContext.GetEvteFen().Version.ToString());
            Get["/updateavailable"] = parameters => Response.AsJson(evteFen.SoftwareUpdateInfo);
            Get["/language"] = parameters => Response.AsJson(evteFen.LocalizationManager.Language);

            Post["/translate"] = parameters => this.Translate(evteFen.LocalizationManager);

            Get["/options/disablewhennoactiveplugin"] = parameters => Response.AsJson(evteFen.DisableWhenNoActivePlugin);
            // Any body other than "true", in any case, turns the option off, including an empty
            // body.
            Put["/options/disablewhennoactiveplugin"] = parameters => evteFen.DisableWhenNoActivePlugin = Request.Body.AsString().EqualsNoCase("true");
        }


        /// <summary>
        /// Splits the body into CSV-style lines, translates each trimmed one, and returns them
        /// newline-joined in the same order, each with a trailing newline.
        /// </summary>
        private Response Translate(LocalizationManager localizationManager)
        {
            var texts = this.Request.Body.AsString().SplitCsv('\n');

            var result = "";
            foreach (var text in texts)
            {
                result += localizationManager.Translate(text.Trim()) + "\n";
            }

            return Response.AsText(result);
        }
    }
}
