/*
 * Lists the nine record quantization choices. Each one has a short name, a description that starts
 * with an escaped character, and the "Record Quantization" group.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    public static class RecordQuantizationOptions
    {
        private const String Group = "Record Quantization";
        /// <summary>
        /// Entries run from None, Global and Zero through note values from 1/4 down to 1/32, with
        /// each triplet variant right after its plain value; the array is shared and the order
        /// shown is the order readers get.
        /// </summary>
        public static readonly PluginActionParameter[] RecordQuantizationParameters = new PluginActionParameter[]
        {
            new PluginActionParameter("\uED8A None",        "\uED8A    No Quantization",           Group),
            new PluginActionParameter("\uED8B Global",      "\uED8B    Use Global Quantization",    Group),
            new PluginActionParameter("Zero",               "\uED8E   Zero quantization",           Group),
            new PluginActionParameter("1/4",                "\uED8F   Quarter Notes",               Group),
            new PluginActionParameter("1/8",                "\uED8C   Eighth Notes",                Group),
            new PluginActionParameter("1/8 Triplet",        "\uED8D    Eighth Notes (Triplet)",     Group),
            new PluginActionParameter("1/16",               "\uED90   Sixteenth Notes",             Group),
            new PluginActionParameter("1/16 Triplet",        "\uED91   Sixteenth Notes (Triplet)",   Group),
            new PluginActionParameter("1/32",               "\uED92   Thirty-Secondth Notes",       Group),
        };
    }
}
