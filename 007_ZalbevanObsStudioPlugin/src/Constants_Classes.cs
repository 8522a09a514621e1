/*
 * Defines two small helper types. The first is an immutable record that pairs a scene name and a
 * source name with the action parameter string used as its key. The second is a concurrent queue
 * that drops its oldest entry whenever an enqueue pushes it past its limit, and that can read the
 * element after the head.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

using OBSWebsocketDotNet.Types;

namespace Zalbevan.ObsStudioPlugin
{

    // will use:
    // 1) to handle audio state change in adjustment 'AudioProfileActionsTreeAdj'
    // 2) to handle audio state change in dynamic command 'MuteAudioProfileActions'
    internal class SceneSource
    {
        public String SceneName { get; }
        public String SourceName { get; }
        public String SourceActionParameter { get; }

        public SceneSource(String sceneName, String sourceName, String actionParameter)
        {
            this.SceneName = sceneName;
            this.SourceName = sourceName;
            this.SourceActionParameter = actionParameter;
        }
    }

    public class LimitedConcurrentQueue<T> : ConcurrentQueue<T>
    {
        private readonly Int32 Limit;

        public LimitedConcurrentQueue(Int32 limit)
        {
            this.Limit = limit;
        }

        /// <summary>
        /// This method hides the base Enqueue rather than overriding it, so only calls made through
        /// a LimitedConcurrentQueue reference are trimmed.
        /// </summary>
        public new void Enqueue(T element)
        {
            base.Enqueue(element);
            // The item is added before one is removed, so the count briefly exceeds Limit. With a
            // limit of 3, a fourth Enqueue drops the oldest item.
            if (this.Count > this.Limit)
            {
                base.TryDequeue(out _);
            }
        }

        // https://social.msdn.microsoft.com/Forums/vstudio/en-US/5cadb825-f0ed-4f95-8c57-6f7090cb1dcc/bizarre-way-to-peek-into-a-queue?forum=csharpgeneral
        public Boolean PeekNext(out T el)
        {
            if (this.Count < 2)
            {
                el = default(T);
                return false;
            }

            // ElementAt(1) enumerates the queue to reach the element right after the head, which
            // is the one TryDequeue would return next.
            el = this.ElementAt(1);
            return true;
        }
    }
}
