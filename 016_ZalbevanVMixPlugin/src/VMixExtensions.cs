/*
 * Helpers for looking up vMix list items and inputs, and for converting values read from vMix
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan.VMixPlugin
{
    public static class VMixExtensions
    {
        public static T GetVMixListItem<T>(this List<T> items, int number) where T : IVMixListItem
        {
            // First throws InvalidOperationException when no item has the number.
            return items.First(i => i.Number == number);
        }

        public static T GetVMixListItem<T>(this List<T> items, string numberStr) where T : IVMixListItem
        {
            return GetVMixListItem(items, int.Parse(numberStr));
        }

        public static bool ParseVMixBoolean(this string str)
        {
            // Only exactly "1" is true; "True" or " 1" give false.
            return str == "1";
        }

        public static double ToVolume(this double amplitude)
        {
            // Takes the fourth root and scales it to 100: amplitude 0.0625 gives 50, and 1 gives
            // 100.
            return Math.Pow(amplitude, 0.25) * 100;
        }

        public static Input GetSelectedPreview(this VMixAppState appState)
        {
            return appState.Inputs.GetVMixListItem(appState.Preview);
        }

        public static int Round(this double value)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(value);
        }

        public static Input GetByKey(this List<Input> inputs, string key)
        {
            // Exact, case-sensitive key match; throws when no input has the key.
            return inputs.First(i => string.Equals(i.Key, key));
        }
    }
}
