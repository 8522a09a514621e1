/*
 * Holds which of the master and seven buses an input is routed to, as one flag each, and converts
 * between those flags and a letter string: M for master, A to G for the buses.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AudioBusses
    {

        public Boolean MasterEnabled { get; set; }

        public Boolean BusAEnabled { get; set; }

        public Boolean BusBEnabled { get; set; }

        public Boolean BusCEnabled { get; set; }

        public Boolean BusDEnabled { get; set; }

        public Boolean BusEEnabled { get; set; }

        public Boolean BusFEnabled { get; set; }

        public Boolean BusGEnabled { get; set; }

        /// <summary>
        /// Sets each flag when its letter appears anywhere in the string, so order, separators and
        /// other characters are ignored: "M,C" and "CM" both enable only master and bus C. Letters
        /// are case-sensitive, so "m" enables nothing, and a null string throws.
        /// </summary>
        public static explicit operator AudioBusses(String audioBussesStr) => new AudioBusses
        {
            MasterEnabled = audioBussesStr.Contains('M'),
            BusAEnabled = audioBussesStr.Contains('A'),
            BusBEnabled = audioBussesStr.Contains('B'),
            BusCEnabled = audioBussesStr.Contains('C'),
            BusDEnabled = audioBussesStr.Contains('D'),
            BusEEnabled = audioBussesStr.Contains('E'),
            BusFEnabled = audioBussesStr.Contains('F'),
            BusGEnabled = audioBussesStr.Contains('G')
        };

        /// <summary>
        /// Emits the enabled letters in the fixed order M, A to G, joined by commas. Master plus
        /// bus C gives "M,C", and no buses gives an empty string; the cast above reads this form
        /// back to the same flags.
        /// </summary>
        public override String ToString()
        {
            var busList = new List<Char>();

            if (this.MasterEnabled)
            {
                busList.Add('M');
            }
            if (this.BusAEnabled)
            {
                busList.Add('A');
            }
            if (this.BusBEnabled)
            {
                busList.Add('B');
            }
            if (this.BusCEnabled)
            {
                busList.Add('C');
            }
            if (this.BusDEnabled)
            {
                busList.Add('D');
            }
            if (this.BusEEnabled)
            {
                busList.Add('E');
            }
            if (this.BusFEnabled)
            {
                busList.Add('F');
            }
            if (this.BusGEnabled)
            {
                busList.Add('G');
            }

            return String.Join(",", busList);
        }
    }
}
