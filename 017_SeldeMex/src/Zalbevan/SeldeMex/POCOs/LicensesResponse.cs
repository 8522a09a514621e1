using System.Collections.Generic;
using Zalbevan.SeldeMex.Lics;

namespace Zalbevan.SeldeMex.POCOs
{
    /// <summary>
    /// Internal class to represent the result of getting 
    /// the licenses from the cloud by the plugin
    /// </summary>
    internal class LicensesResponse
    {
        public List<License> Item1 { get; set; }
        public int Item2 { get; set; }
    }
}
