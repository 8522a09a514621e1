/*
 * Turns a colon-separated shortcut string such as "Cmd:s:k" into a KeyboardKey: the leading tokens
 * are looked up as modifier aliases and OR-combined, and the last token names the key. Empty input
 * and any unrecognised modifier both yield null.
 */
using System.Collections.Generic;

namespace Zalbevan.PhotoshopUxpPlugin
{
   public static class PhotoshopKeyboardExtensions
   {
      /// <summary>
      /// Unknown names give 0, which the caller treats as failure. Lookup is case-sensitive, so "C"
      /// is not a modifier.
      /// </summary>
      private static ModifierKey GetPhotoshopModifierKey(this string @string) =>
         _modifierKeys.TryGetValue(@string, out var value) ? value : 0;

      public static KeyboardKey GetPhotoshopKeyboardKey(this string @string)
      {
         var modifierKey = default(ModifierKey);

         if (@string == "")
            return null;

         var array = @string.SplitCsv(':');

         // For "Cmd:s:k", Command and Shift are combined, and then 'K' is resolved.
         for (var i = 0; i < array.Length - 1; i += 1)
         {
            if (GetPhotoshopModifierKey(array[i]) == 0)
            {
               Tracer.Error("Unknown Modifier Key name received: [" + array[i] + "]");
               return null;
            }

            modifierKey |= GetPhotoshopModifierKey(array[i]);
         }
         KeyboardKey result;

         // Multi-character tokens are resolved by key name and get the modifiers afterwards.
         // Single characters are uppercased first.
         if (array[array.Length - 1].Length > 1)
         {
            result = KeyboardExtensions.GetKeyboardKey(array[array.Length - 1]);
            return KeyboardKey.ChangeModifierKey(result, modifierKey);
         }

         result = KeyboardExtensions.GetKeyboardKey(char.ToUpper(array[array.Length - 1][0]), modifierKey);
         return result;
      }

      /// <summary>
      /// Short and long aliases map to the same modifier.
      /// </summary>
      private static readonly Dictionary<string, ModifierKey> _modifierKeys =
         new Dictionary<string, ModifierKey>
         {
            { "c", ModifierKey.Control },
            { "Command", ModifierKey.Command },
            { "Cmd", ModifierKey.Command },
            { "s", ModifierKey.Shift },
            { "Shft", ModifierKey.Shift },
            { "a", ModifierKey.Alt },
            { "Opt", ModifierKey.Alt }
         };
   }
}
