/*
 * Holds a serializable value together with its display and group names.
 */
using System;

namespace Zalbevan.Models
{
    [Serializable]
    public class Parameter
    {
        public String Value { get; set; }

        public String DisplayName { get; set; }

        public String GroupName { get; set; }
    }
}
