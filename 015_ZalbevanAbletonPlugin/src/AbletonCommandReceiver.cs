/*
 * Receives JSON replies from a listener and hands them to callers who ask for a reply by command
 * id. ProcessMessage stores each command in a concurrent dictionary keyed by id and then sets a
 * manual-reset event. ReceiveCommand first takes a reply that is already stored, and otherwise
 * waits on that event through WaitForCommand until the id shows up or the timeout runs out.
 * Commands named "logger" are never returned. Connect stops any running listener before listening
 * again.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    public class AbletonCommandReceiver : ListenerBase, IAbletonCommandReceiver
    {
        /// <summary>
        /// Set by ProcessMessage, reset by waiters; it stays signalled until reset, so one Set
        /// wakes every blocked thread.
        /// </summary>
        private readonly ManualResetEvent _messageReceived;

        /// <summary>
        /// Unclaimed replies by command id; each id holds one entry, so a second message with that
        /// id fails TryAdd until ReceiveCommand removes the first.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AbletonCommand> _receivedCommands;

        public Boolean Connected => this.IsListening;

        public AbletonCommandReceiver()
        {
            this._messageReceived = new ManualResetEvent(false);
            this._receivedCommands = new ConcurrentDictionary<Guid, AbletonCommand>();
        }

        /// <summary>
        /// Returns null if no matching non-logger reply is found after waiting up to timeout
        /// milliseconds in total.
        /// </summary>
        public AbletonCommand ReceiveCommand(Guid commandId, Int32 timeout)
        {
            // Claims a reply that arrived before waiting began; a null or logger entry is dropped
            // and the id retried, which ends the loop unless another entry was stored meanwhile.
            while (this._receivedCommands.TryRemove(commandId, out var receivedCommand))
            {
                if (receivedCommand == null)
                {
                    continue;
                }

                if (receivedCommand.CommandName == "logger")
                {
                    // Internal logger command, just try to remove next command
                    continue;
                }

                return receivedCommand;
            }

            // Start waiting for next message
            this.WaitForCommand(commandId, timeout);

            // If the timeout elapsed before a reply for this id arrived, the id is still absent
            // and the loop ends with null.
            while (true)
            {
                // Event raised but no command received; this is an error
                if (!this._receivedCommands.TryRemove(commandId, out var receivedCommand))
                {
                    Tracer.Warning("Event raised but no command received; this is an error");
                    break;
                }

                if (receivedCommand == null)
                {
                    Tracer.Warning("Ableton command received is null");
                    break;
                }

                // Reset event for next message
                this._messageReceived.Reset();

                // Message is not an Ableton logger command, return result
                if (receivedCommand.CommandName != "logger")
                {
                    return receivedCommand;
                }

                // Message was only an Ableton logger command, keep waiting
                Thread.Sleep(1);
            }

            // Reached on timeout, on a stored null entry, or when a logger reply is not followed
            // within the 1 ms pause by another entry for the same id.
            return null;
        }

        private void WaitForCommand(Guid commandId, Int32 timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            // Messages carrying other ids also set the event, so the loop just rechecks and waits
            // again.
            while (!this._receivedCommands.ContainsKey(commandId))
            {
                var remaining = timeout;
                if (timeout != Timeout.Infinite)
                {
                    // With timeout 500 and 320 ms elapsed, remaining is 180; at 500 or more the
                    // Min clamp gives 0 and the wait ends, while Timeout.Infinite passes through
                    // so WaitOne has no limit.
                    remaining = timeout - (Int32)Math.Min(stopwatch.ElapsedMilliseconds, timeout);
                    if (remaining <= 0)
                    {
                        return;
                    }
                }

                // Resetting before the second key check means an entry stored between the loop
                // test and this Reset is caught by the recheck instead of leaving WaitOne blocked
                // on a cleared event.
                this._messageReceived.Reset();
                if (this._receivedCommands.ContainsKey(commandId))
                {
                    return;
                }

                this._messageReceived.WaitOne(remaining);
            }
        }

        public void WaitForAnyMessage(Int32 timeout)
        {
            // Any message, whatever its id, ends the wait; both outcomes reach the Reset so the
            // next call needs a fresh Set.
            if (!this._messageReceived.WaitOne(timeout))
            {
                Tracer.Warning($"No messages received in the last {timeout}ms");
            }

            Tracer.Warning("Waiting for messages finished");
            Thread.Sleep(0);

            // Reset event for next message
            this._messageReceived.Reset();
        }

        public void Connect(Int32 port)
        {
            // Stopping first lets Connect be called again to move to another port.
            if (this.IsListening)
            {
                this.StopListening();
            }

            this.StartListening(port);
        }

        public void Disconnect() => this.StopListening();

        protected override void ProcessMessage(String message)
        {
            // Stores nothing but still sets the event so waiters recheck their ids and timeouts.
            if (String.IsNullOrEmpty(message))
            {
                this._messageReceived.Set();
                return;
            }

            try
            {
                var processMessage = JsonConvert.DeserializeObject<List<AbletonCommand>>(message);
                Tracer.Trace(string.Format("Ableton command count sent is {0}", processMessage.Count));

                if (processMessage.Count > 1)
                {
                    Tracer.Warning("Ableton command count contains more than one element");
                }

                // A missing id or an id already stored throws; the catch then skips the Set, yet
                // commands added earlier from the same message stay stored.
                Guid? commandId = null;
                foreach (var abletonCommand in processMessage)
                {
                    commandId = abletonCommand.Id;
                    if (!commandId.HasValue)
                    {
                        throw new ArgumentException("Ableton command count contains more than one element");
                    }
                    if (!this._receivedCommands.TryAdd(commandId.Value, abletonCommand))
                    {
                        throw new Exception("The Ableton command could not be saved");
                    }
                }

                Tracer.Trace("Ableton command saved, raising event");

                // Raise event for any received message
                this._messageReceived.Set();
            }
            catch (Exception exception)
            {
                // Malformed JSON also ends here and is only logged, so waiters learn nothing until
                // their timeout or another Set.
                Tracer.Warning(exception, "The message could not be processed");
            }
        }
    }
}
