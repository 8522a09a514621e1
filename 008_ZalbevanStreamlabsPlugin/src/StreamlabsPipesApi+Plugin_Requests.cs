namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using SLOBSharp.Client.Requests;

    /// <summary>
    /// What the plug-in asks of the pipe beyond the methods above: the event subscription, requests by
    /// name, the scene names, the next scene of a step, opacities.
    /// </summary>
    public partial class StreamlabsPipesApi
    {
        private EventBus eventBus;

        /// <summary>
        /// Subscribes to and unsubscribes from single events of the app.
        /// </summary>
        public EventBus EventBus => this.eventBus ?? (this.eventBus = new EventBus(this));

        /// <summary>
        /// The names of the scenes read last.
        /// </summary>
        public IEnumerable<String> Scenes => this.ScenesList()?.Select(scene => scene.Name) ?? Enumerable.Empty<String>();

        /// <summary>
        /// Subscribes to the known events on the subscription connection, off the caller's thread.
        /// </summary>
        internal void InitSubscriptionOnEvents()
        {
            this.responseListener = new BackgroundTask(this.SubscribeToKnownEvents);
            this.responseListener.Start();
        }

        internal void StopEventsListener()
        {
            this.responseListener?.Stop();
            this.responseListener = null;
        }

        /// <summary>
        /// Sends the request named "Service.method" with the arguments and reads its answer as T.
        /// </summary>
        public async Task<T> SendRequestAsync<T>(String requestName, Object args)
        {
            var names = requestName.Split('.');
            var request = PrepareRequest(names[1], names[0], false, new[] { args });
            var response = await this.slobsPipeClient.ExecuteRequestAsync(request).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(response.JsonResponse);
        }

        /// <summary>
        /// The id of the scene that a step of diff scenes from the active one reaches, going round.
        /// </summary>
        internal String GetNextSceneId(Int32 diff)
            => CalcIdOfTheSceneToBeSelectedNext(this.ScenesList()?.ToArray() ?? new SLOBSharp.Client.Responses.SlobsResult[0], this.ActiveScene?.Id, diff);

        /// <summary>
        /// Changes the opacity (0 to 100) of the resource (a scene item or a filter) by diff.
        /// </summary>
        internal async Task ChangeOpacity(String resource, Int32 diff)
        {
            if (String.IsNullOrEmpty(resource))
            {
                return;
            }

            var json = (await this.ExecuteSlobsMethod(Constants.ObtainJsonModel, resource).ConfigureAwait(false)).JsonResponse;
            if (!Double.TryParse(Utils.GetValueFromJson(json, Constants.Opacity), NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
            {
                Tracer.Trace($"{Constants.LogHeader} No opacity in: " + json);
                return;
            }

            await this.ExecuteSlobsMethod(Constants.SetOpacity, resource, false, Math.Max(0, Math.Min(100, opacity + diff))).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The single events of the app that the plug-in follows for a while.
    /// </summary>
    public class EventBus
    {
        private readonly StreamlabsPipesApi pipesApi;

        public EventBus(StreamlabsPipesApi pipesApi) => this.pipesApi = pipesApi;

        /// <summary>
        /// Subscribes to (or unsubscribes from) each event on the subscription connection.
        /// </summary>
        public Task KnownEventsAsync(Boolean subscribe, String[] eventNames) => Task.Run(() =>
        {
            foreach (var eventName in eventNames)
            {
                this.pipesApi.ExecuteSubscription(subscribe ? Constants.Event : Constants.UnEvent, eventName);
            }
        });
    }

    /// <summary>
    /// An answer of the app whose result is read as T.
    /// </summary>
    public class StreamlabsQueryJsonResponse<T>
    {
        public T Result { get; set; }
    }

    public class StreamlabsStatus
    {
        public String Status { get; set; }
    }
}
