/*
 * Static helpers for button bitmaps and action parameters. Each bitmap helper draws a named
 * library image and then, only if the text is non-empty, draws it at a fixed placement: on, under,
 * or below the image. The below-image variant picks black or pink text. A separate helper splits
 * an action parameter on '|' and accepts it only when there are three or more parts.
 */
namespace Zalbevan.ObsStudioPlugin.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Localization;

    public static class ObsCommon
    {
        /// <summary>
        /// This pink is used for below-image text whenever isTextBlack is false.
        /// </summary>
        private static readonly BitmapColor TextColorPink = new BitmapColor(255, 192, 203);

        #region Bitmap image

        // Text ON image
        public static BitmapImage GetBitmapWithText(PluginImageSize imageSize, string imageName, string buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                // IMAGE
                bitmapBuilder.DrawLibraryImage(imageName, imageSize, Int32.MinValue, Int32.MinValue);

                // TEXT
                if (!String.IsNullOrEmpty(buttonText))
                {
                    // This overload takes no box, unlike the other two helpers, so the position is
                    // left to DrawText itself.
                    bitmapBuilder.DrawText(buttonText, null, 15, 13, 3);
                }


                return bitmapBuilder.ToImage();
            }
        }


        // Text UNDER image
        public static BitmapImage GetBitmapWithTextUnder(PluginImageSize imageSize, string imageName, string buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                // IMAGE
                bitmapBuilder.DrawLibraryImage(imageName, imageSize, Int32.MinValue, Int32.MinValue);

                // TEXT
                if (!String.IsNullOrEmpty(buttonText))
                {
                    // The box numbers are constants and do not scale with the imageSize passed in.
                    bitmapBuilder.DrawText(buttonText, 5, 50, 70, 20, null, 13, 13, 1);
                }


                return bitmapBuilder.ToImage();
            }
        }

        // Text BELOW image
        public static BitmapImage GetBitmapWithTextBelow(PluginImageSize imageSize, string imageName, bool isTextBlack, string buttonText)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                // IMAGE
                bitmapBuilder.DrawLibraryImage(imageName, imageSize, Int32.MinValue, Int32.MinValue);

                // TEXT
                if (!String.IsNullOrEmpty(buttonText))
                {
                    // Content color
                    if (isTextBlack)
                    {
                        bitmapBuilder.DrawText(buttonText, 5, 35, 70, 40, BitmapColor.Black, 13, 12, 1);
                    }
                    else
                    {
                        // PINK
                        bitmapBuilder.DrawText(buttonText, 5, 35, 70, 40, TextColorPink, 13, 12, 1);
                    }
                }

                return bitmapBuilder.ToImage();
            }
        }

        #endregion Bitmap image



        public static Boolean IsSplitToGetSceneSource(string sourceId, out String[] val)
        {
            // val is set before the null check so the out parameter has a value on every path.
            val = null; // check of call in 'MuteAudioProfileActions' ...
            if (sourceId == null)
            {
                return false;
            }

            // For example, "a|b|c" gives three parts and passes. "a|b" gives two, is logged and
            // returns false, yet val still holds that two-element array.
            val = sourceId.Split('|');
            if (val.Length < 3)
            {
                Tracer.Error("OBS: expected 3 vals at least: '" + sourceId + "'");
                return false;
            }

            return true;
        }
    }
}
