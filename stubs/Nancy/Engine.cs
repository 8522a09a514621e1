// Stands in for Nancy (not served as a package): the request pipeline (before, route, after, error,
// status code handlers) behind the self-host.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Nancy.Bootstrapper;
    using Nancy.ErrorHandling;
    using Nancy.Responses;
    using Nancy.TinyIoc;

    /// <summary>
    /// Routes a request to a new instance of the module that holds the best matching route and runs the pipelines.
    /// </summary>
    internal class Engine
    {
        private readonly TinyIoCContainer container;
        private readonly Pipelines pipelines;
        private readonly List<IStatusCodeHandler> statusCodeHandlers = new List<IStatusCodeHandler>();
        private readonly List<(Type ModuleType, int Index, Route Route)> routes = new List<(Type, int, Route)>();

        /// <summary>
        /// Makes each module once to learn its routes, and each status code handler once.
        /// </summary>
        internal Engine(TinyIoCContainer container, Pipelines pipelines, IEnumerable<Type> moduleTypes, IEnumerable<Type> statusCodeHandlerTypes)
        {
            this.container = container;
            this.pipelines = pipelines;

            foreach (var moduleType in moduleTypes)
            {
                var module = (NancyModule)this.container.Resolve(moduleType);
                for (var index = 0; index < module.Routes.Count; index++)
                {
                    this.routes.Add((moduleType, index, module.Routes[index]));
                }
            }

            foreach (var handlerType in statusCodeHandlerTypes)
            {
                this.statusCodeHandlers.Add((IStatusCodeHandler)this.container.Resolve(handlerType));
            }
        }

        /// <summary>
        /// Leaves the response in <c>context.Response</c>: the before pipeline's, else the route's (404 when no
        /// route matches), passed through the after pipeline; on an exception the error pipeline's (500 when it
        /// gives none); then the first status code handler that takes the status may replace it.
        /// </summary>
        internal void HandleRequest(NancyContext context)
        {
            try
            {
                context.Response = this.pipelines.RunBeforeRequest(context) ?? this.Dispatch(context);
                this.pipelines.RunAfterRequest(context);
            }
            catch (Exception ex)
            {
                context.Response = this.HandleError(context, ex);
            }

            try
            {
                foreach (var handler in this.statusCodeHandlers)
                {
                    if (handler.HandlesStatusCode(context.Response.StatusCode, context))
                    {
                        handler.Handle(context.Response.StatusCode, context);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                context.Response = Engine.ErrorResponse(ex);
            }
        }

        private Response Dispatch(NancyContext context)
        {
            var request = context.Request;
            (Type ModuleType, int Index, Route Route) best = default;
            DynamicDictionary bestParameters = null;
            var bestScore = -1;
            foreach (var entry in this.routes)
            {
                if (entry.Route.TryMatch(request.Method, request.PathSegments, out var parameters, out var score) && (score > bestScore))
                {
                    best = entry;
                    bestParameters = parameters;
                    bestScore = score;
                }
            }

            if (bestParameters == null)
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }

            var module = (NancyModule)this.container.Resolve(best.ModuleType);
            module.Context = context;
            object result = module.Routes[best.Index].Action(bestParameters);
            return Engine.ToResponse(result);
        }

        private Response HandleError(NancyContext context, Exception ex)
        {
            object result = null;
            try
            {
                result = this.pipelines.RunOnError(context, ex);
            }
            catch (Exception)
            {
                result = null;
            }

            if (!context.Items.ContainsKey(NancyContext.ErrorExceptionKey))
            {
                context.Items[NancyContext.ErrorExceptionKey] = ex;
            }

            return (result != null) ? Engine.ToResponse(result) : Engine.ErrorResponse(ex);
        }

        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case null:
                    return new Response();
                case Response response:
                    return response;
                case string text:
                    return text;
                default:
                    return new JsonResponse(result, new DefaultJsonSerializer());
            }
        }

        private static Response ErrorResponse(Exception ex)
        {
            var response = new Response { StatusCode = HttpStatusCode.InternalServerError, ContentType = "text/plain; charset=utf-8" };
            if (!StaticConfiguration.DisableErrorTraces)
            {
                response.Contents = Response.WriteBytes(Encoding.UTF8.GetBytes(ex.ToString()));
            }

            return response;
        }
    }
}
