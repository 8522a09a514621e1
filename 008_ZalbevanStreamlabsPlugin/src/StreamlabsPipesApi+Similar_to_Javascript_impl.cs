namespace Zalbevan.StreamlabsPlugin
{
    using SLOBSharp.Client;
    using SLOBSharp.Client.Requests;

    /// <summary>
    /// This file contains the subscriptions on the known events, similar to the javascript client.
    /// </summary>
    public partial class StreamlabsPipesApi
    {
        #region Similar to Javascript implementation
        /// <summary>
        /// Joins twelve JSON requests with commas and sends them as one subscription message; the
        /// scenes service request appears twice.
        /// </summary>
        private void SubscribeToKnownEvents() {
            // Monitor scene collection change
            var req1 = GetJsonRequest(Constants.Event, Constants.ScenesService);
            
            // Monitor scene item change
            var req2 = GetJsonRequest(Constants.Event, Constants.SceneItemsService);

            // Monitor change in volume
            var req3 = GetJsonRequest(Constants.Event, Constants.VolmetersService);

            // Monitor change in audio sources
            var req4 = GetJsonRequest(Constants.Event, Constants.SourcesService);
            
            //A scene has become active
            var req5 = GetJsonRequest(Constants.Event, Constants.ScenesService);

            var req6 = GetJsonRequest(Constants.Event, Constants.AlertModelService);

            // Monitor mute changes
            var req7 = GetJsonRequest(Constants.AudioChange, Constants.SourcesService);
            
            // Monitor streaming status change
            var req8 = GetJsonRequest(Constants.Event, Constants.StreamingService);
            
            // Monitor "recording" status change
            var req9 = GetJsonRequest(Constants.RecordingRecordedFileChanged, Constants.StreamingService);
            var req10 = GetJsonRequest(Constants.RecordingStatusesChanged, Constants.StreamingService);

            // Replay buffer saved
            var req11 = GetJsonRequest(Constants.ReplayBufferFileWrite, Constants.StreamingService);

            //Studio Mode changed
            var req12 = GetJsonRequest(Constants.Event, Constants.TransitionsService);

            // The order here decides the order of requests in the joined message.
            var requestArray = new[] {req1, req2, req3, req4, req5, req6, req7, req8, req9, req10, req11, req12};
            var longReqString = string.Join(",", requestArray);
            ExecuteSubscription(longReqString);
        }

        /// <summary>
        /// Sends the same count of requests as the subscribe side, but several of them pass an
        /// event name where the subscribe side passed a service name.
        /// </summary>
        internal void UnSubscribeFromKnownEvents()
        {
            // Monitor scene collection change
            var req1 = GetJsonRequest(Constants.UnEvent, Constants.ScenesService);
            // Monitor scene item change
            var req2 = GetJsonRequest(Constants.UnEvent, Constants.SceneItemsService);
            // Monitor change in volume
            var req3 = GetJsonRequest(Constants.UnEvent, Constants.VolmetersService);
            // Monitor change in audio sources
            var req4 = GetJsonRequest(Constants.UnEvent, Constants.SourcesService);
            //A scene has become active
            var req5 = GetJsonRequest(Constants.UnEvent, Constants.ScenesService);
            var req6 = GetJsonRequest(Constants.UnEvent, Constants.AlertModelService);
            // Monitor mute changes
            var req7 = GetJsonRequest(Constants.UnEvent, Constants.AudioChange);
            // Monitor streaming state
            var req8 = GetJsonRequest(Constants.UnEvent, Constants.StreamingService);
            // Monitor recording state
            var req9 = GetJsonRequest(Constants.UnEvent, Constants.RecordingRecordedFileChanged);
            var req10 = GetJsonRequest(Constants.UnEvent, Constants.RecordingStatusesChanged);
            var req11 = GetJsonRequest(Constants.UnEvent, Constants.ReplayBufferFileWrite);
            //Studio Mode changed
            var req12 = GetJsonRequest(Constants.UnEvent, Constants.TransitionsService);
            
            var requestArray = new[] {req1, req2, req3, req4, req5, req6, req7, req8, req9, req10, req11, req12};
            var longReqString = string.Join(",", requestArray);
            ExecuteSubscription(longReqString);
        }
        
        /// <summary>
        /// Builds a request with no id and no args, serialised straight to JSON for the joined
        /// subscription message.
        /// </summary>
        private static string GetJsonRequest(string method, string service)
        {
            var builder = SlobsRequestBuilder.NewRequest()
                                       .SetMethod(method)
                                       .SetResource(service);

            var request = builder.BuildRequest();
            var jsonResult = request.ToJson();
            return jsonResult;
        }
        #endregion
    }
}
