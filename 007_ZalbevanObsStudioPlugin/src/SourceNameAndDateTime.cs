/*
 * An immutable pair of a source name and the local time of creation; the parameterless constructor
 * leaves the name null.
 */
using System;

namespace Zalbevan.ObsStudioPlugin
{
    public class SourceNameAndDateTime
    {
        public string SourceName { get; }
        public DateTime DT { get; }

        public SourceNameAndDateTime()
        {
            // дата
            this.DT = DateTime.Now;
        }

        public SourceNameAndDateTime(string sourceName)
        {
            // заголовок
            this.SourceName = sourceName;

            // дата
            this.DT = DateTime.Now;
        }
    }
}
