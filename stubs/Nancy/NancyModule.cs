// Stands in for Nancy (not served as a package): the base of the REST modules and its route indexers.
namespace Nancy
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A set of routes under one base path. The host finds every non-abstract subclass, makes it with its
    /// constructor arguments from the container, and makes a new instance for each request it routes to it.
    /// </summary>
    public abstract class NancyModule
    {
        protected NancyModule(string modulePath)
        {
            this.ModulePath = modulePath ?? "";
            this.Get = new RouteBuilder(this, "GET");
            this.Post = new RouteBuilder(this, "POST");
            this.Put = new RouteBuilder(this, "PUT");
            this.Delete = new RouteBuilder(this, "DELETE");
            this.Response = new ResponseFormatter();
        }

        /// <summary>
        /// GET routes: <c>Get["/path/{name}"] = parameters => ...</c>.
        /// </summary>
        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        public RouteBuilder Put { get; }

        public RouteBuilder Delete { get; }

        /// <summary>
        /// The request being answered.
        /// </summary>
        public Request Request => this.Context?.Request;

        /// <summary>
        /// Makes JSON and text responses.
        /// </summary>
        public ResponseFormatter Response { get; }

        internal string ModulePath { get; }

        internal NancyContext Context { get; set; }

        internal List<Route> Routes { get; } = new List<Route>();
    }

    /// <summary>
    /// Adds routes of one HTTP method to a module.
    /// </summary>
    public class RouteBuilder
    {
        private readonly NancyModule module;
        private readonly string method;

        internal RouteBuilder(NancyModule module, string method)
        {
            this.module = module;
            this.method = method;
        }

        /// <summary>
        /// Adds a route under the module's base path. The path's segments are literals (matched without regard
        /// to case), <c>{name}</c> (one segment) or a last <c>{name*}</c> (all remaining segments, joined by '/').
        /// The action gets the captures as a <see cref="DynamicDictionary"/>; it returns a <see cref="Nancy.Response"/>,
        /// a string (sent as text/html) or any other object (sent as JSON).
        /// </summary>
        public Func<dynamic, dynamic> this[string path]
        {
            set
            {
                this.module.Routes.Add(new Route(this.method, this.module.ModulePath + "/" + path, value));
            }
        }
    }
}
