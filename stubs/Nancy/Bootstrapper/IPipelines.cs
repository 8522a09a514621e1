// Stands in for Nancy (not served as a package): the request pipelines a bootstrapper hooks into.
namespace Nancy.Bootstrapper
{
    using System;

    /// <summary>
    /// Hooks run around every request.
    /// </summary>
    public interface IPipelines
    {
        /// <summary>
        /// Runs before routing; the first handler that returns a response answers the request instead of the route.
        /// </summary>
        event Func<NancyContext, Response> BeforeRequest;

        /// <summary>
        /// Runs after the route (or before pipeline) answered; it may read or replace <c>context.Response</c>.
        /// </summary>
        event Action<NancyContext> AfterRequest;

        /// <summary>
        /// Runs when the before pipeline, the route or the after pipeline throws; the first handler that returns
        /// non-null gives the response (a <see cref="Response"/>, a string or a model sent as JSON).
        /// </summary>
        event Func<NancyContext, Exception, object> OnError;
    }

    /// <summary>
    /// The pipelines of one host.
    /// </summary>
    internal class Pipelines : IPipelines
    {
        public event Func<NancyContext, Response> BeforeRequest;

        public event Action<NancyContext> AfterRequest;

        public event Func<NancyContext, Exception, object> OnError;

        internal Response RunBeforeRequest(NancyContext context)
        {
            foreach (Func<NancyContext, Response> handler in this.BeforeRequest?.GetInvocationList() ?? new Delegate[0])
            {
                var response = handler(context);
                if (response != null)
                {
                    return response;
                }
            }

            return null;
        }

        internal void RunAfterRequest(NancyContext context)
        {
            this.AfterRequest?.Invoke(context);
        }

        internal object RunOnError(NancyContext context, Exception ex)
        {
            foreach (Func<NancyContext, Exception, object> handler in this.OnError?.GetInvocationList() ?? new Delegate[0])
            {
                var result = handler(context, ex);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
