namespace Zalbevan.StreamlabsPlugin.DynamicActions
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// The plug-in's button images, drawn from texts, and the timing of scene changes.
    /// </summary>
    public static class StreamlabsCommon
    {
        /// <summary>
        /// Used for text whenever the caller does not ask for black.
        /// </summary>
        private static readonly BitmapColor TextColorPink = new BitmapColor(255, 192, 203);

        /// <summary>
        /// Measure the scene change before the current one and the current one (restarted on each
        /// step of the scenes dial).
        /// </summary>
        public static readonly Stopwatch PreviousStudioTimerChangingScene = new Stopwatch();

        public static readonly Stopwatch CurrentStudioTimerChangingScene = new Stopwatch();

        #region Bitmap image

        // Text over the whole image
        public static BitmapImage GetBitmapWithText(PluginImageSize imageSize, String buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                if (!String.IsNullOrEmpty(buttonText))
                {
                    bitmapBuilder.DrawText(buttonText, null, 15, 13, 3);
                }

                return bitmapBuilder.ToImage();
            }
        }

        // Text, and a second text UNDER it
        public static BitmapImage GetBitmapWithTextUnder(PluginImageSize imageSize, String text, String buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                bitmapBuilder.DrawText(text, 0, 0, bitmapBuilder.Width, bitmapBuilder.Height * 2 / 3, null, 15, 13, 2);
                if (!String.IsNullOrEmpty(buttonText))
                {
                    bitmapBuilder.DrawText(buttonText, 0, bitmapBuilder.Height * 2 / 3, bitmapBuilder.Width, bitmapBuilder.Height / 3, null, 11, 11, 1);
                }

                return bitmapBuilder.ToImage();
            }
        }

        // Text above, button text BELOW it: black on white when asked for black, else pink on black
        public static BitmapImage GetBitmapWithTextBelow(PluginImageSize imageSize, String textAbove, Boolean isTextBlack, String buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var color = isTextBlack ? BitmapColor.Black : TextColorPink;
                bitmapBuilder.Clear(isTextBlack ? BitmapColor.White : BitmapColor.Black);
                bitmapBuilder.DrawText(textAbove, 0, 0, bitmapBuilder.Width, bitmapBuilder.Height / 3, color, 11, 11, 1);
                if (!String.IsNullOrEmpty(buttonText))
                {
                    bitmapBuilder.DrawText(buttonText, 0, bitmapBuilder.Height / 3, bitmapBuilder.Width, bitmapBuilder.Height * 2 / 3, color, 13, 12, 2);
                }

                return bitmapBuilder.ToImage();
            }
        }

        #endregion Bitmap image

        /// <summary>
        /// Finds the parameter that the value or the name stands for (its value or its display name,
        /// ignoring case) and gives its value; false when none matches.
        /// </summary>
        public static Boolean TryGetComparedNames(String nameOrValue, PluginActionParameter[] parameters, StreamlabsPipesApi pipesApi, out String parameterName)
        {
            parameterName = parameters?.FirstOrDefault(p => p.Name.EqualsNoCase(nameOrValue) || p.DisplayName.EqualsNoCase(nameOrValue))?.Name;
            return parameterName != null;
        }
    }
}
