// Stands in for SLOBSharp (not served as a package): the client of the app's named pipe. A request is
// one line on a connection of its own and its answer the next line; a batch is a JSON array each way.
// Subscriptions share one lasting connection, whose lines (answers and events) a reader thread raises
// as SubscriptionResponseReaded.
namespace SLOBSharp.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SLOBSharp.Client.Requests;
    using SLOBSharp.Client.Responses;
    using SLOBSharp.Domain.Services;

    public class ResponseEventArgs : EventArgs
    {
        public String Response { get; }

        public ResponseEventArgs(String response) => this.Response = response;
    }

    public delegate void SubscriptionResponseEventHandler(ResponseEventArgs e);

    public class SlobsPipeClient
    {
        private readonly String pipeName;
        private readonly Object subscriptionLock = new Object();
        private SlobsPipe subscriptionPipe;

        public SlobsPipeClient(String pipeName) => this.pipeName = pipeName;

        /// <summary>
        /// Raised on the reader thread for each line that the subscription connection receives.
        /// </summary>
        public event SubscriptionResponseEventHandler SubscriptionResponseReaded;

        /// <summary>
        /// Sends the request and waits for its answer; throws when the pipe cannot be reached or closes unanswered.
        /// </summary>
        public SlobsRpcResponse ExecuteRequest(ISlobsRequest request) => new SlobsRpcResponse(this.Exchange(request.ToJson()));

        public Task<SlobsRpcResponse> ExecuteRequestAsync(ISlobsRequest request) => Task.Run(() => this.ExecuteRequest(request));

        /// <summary>
        /// Sends the requests as one batch and gives the answers in the app's order.
        /// </summary>
        public Task<IEnumerable<SlobsRpcResponse>> ExecuteRequestsAsync(ISlobsRequest[] requests) => Task.Run(() =>
        {
            var answer = JToken.Parse(this.Exchange("[" + String.Join(",", requests.Select(r => r.ToJson())) + "]"));
            var answers = answer is JArray array ? array.ToList() : new List<JToken> { answer };
            return answers.Select(a => new SlobsRpcResponse(a.ToString(Formatting.None))).ToList().AsEnumerable();
        });

        /// <summary>
        /// Sends a request that any app answers (an unknown method gets an error answer): true when an answer comes.
        /// </summary>
        public Task<Boolean> IsWarmingUpConnectionSucceeded() => Task.Run(() =>
        {
            try
            {
                return this.Exchange(SlobsRequestBuilder.NewRequest().SetRequestId("0").SetMethod("ping").BuildRequest().ToJson()) != null;
            }
            catch (Exception)
            {
                return false;
            }
        });

        public void ExecuteSubscription(ISlobsRequest request) => this.ExecuteSubscription(request.ToJson());

        /// <summary>
        /// Sends the text on the subscription connection, which the first call opens.
        /// </summary>
        public void ExecuteSubscription(String jsonRequest)
        {
            lock (this.subscriptionLock)
            {
                if (this.subscriptionPipe == null)
                {
                    var pipe = new SlobsPipe(this.pipeName);
                    new Thread(() => this.ReadSubscription(pipe)) { IsBackground = true, Name = "SLOBS subscription" }.Start();
                    this.subscriptionPipe = pipe;
                }

                this.subscriptionPipe.WriteLine(jsonRequest);
            }
        }

        /// <summary>
        /// Ends the subscription connection; its reader stops.
        /// </summary>
        public void CloseSubscriptionPipe()
        {
            lock (this.subscriptionLock)
            {
                this.subscriptionPipe?.Dispose();
            }
        }

        public void DisposeSubscriptionPipe()
        {
            lock (this.subscriptionLock)
            {
                this.subscriptionPipe?.Dispose();
                this.subscriptionPipe = null;
            }
        }

        private String Exchange(String line)
        {
            using (var pipe = new SlobsPipe(this.pipeName))
            {
                pipe.WriteLine(line);
                return pipe.ReadLine() ?? throw new InvalidOperationException("The app closed the pipe without an answer");
            }
        }

        private void ReadSubscription(SlobsPipe pipe)
        {
            try
            {
                for (var line = pipe.ReadLine(); line != null; line = pipe.ReadLine())
                {
                    this.SubscriptionResponseReaded?.Invoke(new ResponseEventArgs(line));
                }
            }
            catch (Exception)
            {
                // The connection was closed under the reader.
            }

            lock (this.subscriptionLock)
            {
                if (this.subscriptionPipe == pipe)
                {
                    this.subscriptionPipe = null;
                }
            }
        }
    }
}
