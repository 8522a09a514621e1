/*
 * Queues commands and writes them in batches from a background task to a TCP socket on localhost,
 * each batch as a JSON array prefixed with its byte length. Commands passed to Send go into a
 * shared list, where a command equal to one already pending has its values summed into it.
 * Commands passed to SendAndReceiveAsync get a fresh Guid and go into a queue, and the caller then
 * asks the receiver for the reply with that Id. A ManualResetEvent wakes the loop, which after
 * each successful write waits on the receiver for any message before the next batch. Connect must
 * run first; until it does, each batch is discarded with a warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImTools;
using Newtonsoft.Json;

namespace Zalbevan.AbletonPlugin
{
    public class AbletonCommandSender : IAbletonCommandSender
    {
        /// <summary>
        /// Pairs a queued command with the timeout the loop uses when waiting for a message after
        /// sending it.
        /// </summary>
        private struct CommandWithTimeout
        {
            public int Timeout { get; }

            public AbletonCommand Command { get; }

            public CommandWithTimeout(AbletonCommand command, Int32 timeout = DefaultSendTimeout)
            {
                this.Command = command;
                this.Timeout = timeout;
            }
        }

        private const int DefaultSendTimeout = 5000;

        private const string Localhost = "localhost";

        /// <summary>
        /// Static, so it is shared by every instance; it guards the pending list and also
        /// serializes socket writes in TrySendJson.
        /// </summary>
        private static readonly object _aggregatedCommandsLocker = new Object();

        private readonly IAbletonCommandReceiver _abletonCommandReceiver;

        /// <summary>
        /// Starts unsignalled; Send and SendAndReceiveAsync set it, and the loop resets it after
        /// each wake.
        /// </summary>
        private readonly ManualResetEvent _backgroundSenderReset;

        /// <summary>
        /// Starts at 0 with a maximum of 1; the loop releases it once it has taken a timed command,
        /// which lets SendAndReceiveAsync stop waiting.
        /// </summary>
        private readonly SemaphoreSlim _commandWithTimeoutSentSemaphore;

        private readonly List<AbletonCommand> _aggregatedCommands;

        private ConcurrentQueue<CommandWithTimeout> _commandsWithTimeout;

        private Socket _sender;

        public Boolean Connected => _sender?.Connected ?? false;

        public AbletonCommandSender(IAbletonCommandReceiver abletonCommandReceiver)
        {
            this._abletonCommandReceiver = abletonCommandReceiver;
            this._backgroundSenderReset = new ManualResetEvent(false);
            this._commandWithTimeoutSentSemaphore = new SemaphoreSlim(0, 1);
            this._aggregatedCommands = new List<AbletonCommand>();
            this._commandsWithTimeout = new ConcurrentQueue<CommandWithTimeout>();
            // The loop starts here and runs until an exception ends it.
            this.BackgroundSenderTask();
        }

        public Task<AbletonCommand> SendAndReceiveAsync(AbletonCommand command, Int32 timeout = DefaultSendTimeout)
            => Task.Run(() =>
            {
                var start = DateTime.Now;
                // The fresh Id is what ReceiveCommand uses to match the reply to this request.
                command.Id = Guid.NewGuid();
                this._commandsWithTimeout.Enqueue(new CommandWithTimeout(command, timeout));
                this._backgroundSenderReset.Set();
                // Whether or not the loop signals within the timeout, the caller goes on to
                // ReceiveCommand with its own full timeout, so with 5000 ms the whole call can
                // take about 10 s.
                this._commandWithTimeoutSentSemaphore.Wait(timeout);

                var result = this._abletonCommandReceiver.ReceiveCommand(command.Id.Value, timeout);
                Tracer.Trace($"Command {command.CommandName} took <{(DateTime.Now - start).TotalMilliseconds} ms> to run.");
                return result;
            });

        public void Send(AbletonCommand command)
        {
            lock (_aggregatedCommandsLocker)
            {
                // Matching uses AbletonCommand.Equals; a match is merged instead of added, so at
                // most one equal command is pending at a time.
                var existingCommand = this._aggregatedCommands.FirstOrDefault(c => c.Equals(command));
                if (existingCommand != null)
                {
                    // Values are added element by element over the existing command's length, e.g.
                    // pending [3] plus incoming [-1] becomes [2]; if the existing Values is null
                    // the comparison is false and nothing is added.
                    for (var i = 0; i < existingCommand.Values?.Length; i += 1)
                    {
                        existingCommand.Values[i] += command.Values[i];
                    }
                }
                else
                {
                    this._aggregatedCommands.Add(command);
                }
            }

            this._backgroundSenderReset.Set();
        }

        public void Connect(Int32 port)
        {
            // Any earlier socket is shut down and closed before a new one is opened.
            this.CloseSenderIfOpened();
            this._sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this._sender.Connect(Localhost, port);
        }

        public void Disconnect()
        {
            lock (_aggregatedCommandsLocker)
            {
                this._aggregatedCommands.Clear();
            }
            // Replacing the queue discards any timed commands not yet picked up.
            this._commandsWithTimeout = new ConcurrentQueue<CommandWithTimeout>();
            this.CloseSenderIfOpened();
            this._abletonCommandReceiver.Disconnect();
        }

        private void BackgroundSenderTask()
        {
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        this._backgroundSenderReset.WaitOne();
                        // Resetting before the list is drained means a Send arriving after the
                        // drain sets the event again and triggers another pass.
                        this._backgroundSenderReset.Reset();

                        var aggregatedCommands = GetAndClearAggregatedCommands();
                        var timeout = DefaultSendTimeout;
                        // Each pass takes at most one timed command, appended after the merged
                        // batch, and its timeout replaces the default for the wait below.
                        if (this._commandsWithTimeout.TryDequeue(out var commandWithTimeout))
                        {
                            aggregatedCommands.Add(
                                    commandWithTimeout.Command);
                            timeout = commandWithTimeout.Timeout;
                            // The maximum count is 1, so releasing when the count is already 1
                            // would throw SemaphoreFullException.
                            if (this._commandWithTimeoutSentSemaphore.CurrentCount == 0)
                            {
                                this._commandWithTimeoutSentSemaphore.Release();
                            }
                        }

                        if (aggregatedCommands.Count <= 0)
                        {
                            continue;
                        }

                        var json = JsonConvert.SerializeObject(aggregatedCommands);
                        if (!this.TrySendJson(json))
                        {
                            continue;
                        }

                        // Holding back the next batch until any message arrives or the timeout
                        // passes lets commands sent meanwhile build up and merge.
                        this._abletonCommandReceiver.WaitForAnyMessage(timeout);
                    }
                }
                catch (Exception e)
                {
                    // After this the task ends and this instance sends nothing more.
                    Tracer.Error(e, "Command sending task exception");
                }

                return;
            });
        }

        /// <summary>
        /// Copies and empties the shared list under the lock, and returns an empty list rather than
        /// null so the caller can add to it.
        /// </summary>
        private List<AbletonCommand> GetAndClearAggregatedCommands()
        {
            List<AbletonCommand> aggregatedCommands = null;
            lock (_aggregatedCommandsLocker)
            {
                if (this._aggregatedCommands.Count > 0)
                {
                    aggregatedCommands = new List<AbletonCommand>(this._aggregatedCommands);
                    this._aggregatedCommands.Clear();
                }
                else
                {
                    aggregatedCommands = new List<AbletonCommand>();
                }
            }

            return aggregatedCommands;
        }

        private bool TrySendJson(String json)
        {
            if (!this.Connected)
            {
                Tracer.Warning($"_sender is null: <{this._sender == null}>, JSON is <{json}>");
                return false;
            }

            lock (_aggregatedCommandsLocker)
            {
                try
                {
                    var bytesToSend = Encoding.UTF8.GetBytes(json);
                    // The 4-byte length from BitConverter is in the machine's byte order; a
                    // 10-byte JSON payload goes out as 14 bytes.
                    var bytesToSendWithHeader = BitConverter.GetBytes(bytesToSend.Length).Append(bytesToSend);
                    this._sender.Send(bytesToSendWithHeader);
                }
                catch (Exception e)
                {
                    Tracer.Error(e, "Failed sending command");
                    return false;
                }
            }

            return true;
        }

        private void CloseSenderIfOpened()
        {
            if (this._sender != null)
            {
                // Shutdown throws on a socket that never connected, so it is only called on a
                // connected one.
                if (this._sender.Connected)
                {
                    this._sender.Shutdown(SocketShutdown.Both);
                }
                this._sender.Close();
                this._sender = null;
            }
        }
    }
}
