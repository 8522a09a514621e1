/*
 * Sends subscription requests over the pipe client's subscription channel and tears that channel
 * down. One overload builds a request with a fresh shared message id, a method, a resource and
 * optional arguments; the other forwards a JSON string that is already built. Teardown calls
 * StopEventsListener, closes and disposes the subscription pipe, then drops the client reference,
 * so later subscription calls do nothing.
 */
namespace Zalbevan.StreamlabsPlugin
{
    using Newtonsoft.Json.Linq;
    using SLOBSharp.Client;
    using SLOBSharp.Client.Requests;

    public partial class StreamlabsPipesApi
    {
        internal void ExecuteSubscription(string methodName, string serviceName, params object[] parameters)
        {
            GenerateNewMessageId(out var messageId);

            var slobsRequestBuilder = SlobsRequestBuilder.NewRequest()
                                                         .SetRequestId(messageId)
                                                         .SetMethod(methodName)
                                                         .SetResource(serviceName);

            // Arguments are added only when at least one was passed, so a null or empty params
            // array leaves the request without args.
            if (parameters is { Length: > 0 }) {
                slobsRequestBuilder.AddArgs(parameters);
            }

            var request = slobsRequestBuilder.BuildRequest();

            if(slobsPipeClient != null) {
                slobsPipeClient.ExecuteSubscription(request);
            }
        }

        internal void ExecuteSubscription(string jsonRequest)
        {
            if (slobsPipeClient != null) {
                slobsPipeClient.ExecuteSubscription(jsonRequest);
            }
        }

        private void DisposeSubscriptionOnEvents()
        {
            StopEventsListener();

            if (slobsPipeClient != null) {
                slobsPipeClient.CloseSubscriptionPipe();
                slobsPipeClient.DisposeSubscriptionPipe();
            }
            slobsPipeClient = null;
        }
    }
}
