/*
 * Holds three version values, a full build string and two integers, fixed at construction because
 * every property has only a getter.
 */
using System.Security.Policy;
using System.Linq.Expressions;

namespace Zalbevan.CaptureOnePlugin
{
    public class CaptureOneVersionInformation
    {
        public string BuildVersionFull { get; }
        public int BuildVersionMajor { get; }
        public int MarketingVersion { get; }
        /// <summary>
        /// Stores each argument unchanged, so a null build string or any integer, including
        /// negatives, is kept as given.
        /// </summary>
        public CaptureOneVersionInformation(string buildVersionFull, int buildVersionMajor, int marketingVersion)
        {
            BuildVersionFull = buildVersionFull;
            BuildVersionMajor = buildVersionMajor;
            MarketingVersion = marketingVersion;
           
        }


    }
}
