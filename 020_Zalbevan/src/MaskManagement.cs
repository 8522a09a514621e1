/*
 * Plain property bags for a mask and the tools in its list; both carry an id, a name and a hidden
 * flag.
 */
using System;
using System.Collections.Generic;

namespace Zalbevan
{
    public class Mask
    {
        public String Id { get; set; }
        /// <summary>
        /// This list is not initialized, so it stays null until it is set.
        /// </summary>
        public List<Tool> Tools { get; set; }
        public String Name { get; set; }
        public Boolean Hidden { get; set; }
    }

    public class Tool
    {
        public String Type { get; set; }
        public String Name { get; set; }
        public String Subtype { get; set; }
        public String Id { get; set; }
        public Boolean Hidden { get; set; }
        public Boolean Inverted { get; set; }
    }
}
