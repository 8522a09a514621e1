/*
 * Plain event holder, an event name with its string arguments, that ConnectionManager reads by
 * EventName and Args.
 */
using System;

namespace Zalbevan.AbletonPlugin
{
    public class AbletonEvent
    {
        public String EventName { get; set; }
        public String[] Args { get; set; }
    }
}
