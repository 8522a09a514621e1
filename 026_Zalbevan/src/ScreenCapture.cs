/*
 * Saves all screens as one PNG, placed side by side in order of left edge. When asked, the first
 * open form is hidden during capture, and the finally block shows it again even if capture fails.
 */
namespace Zalbevan
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Windows.Forms;

    public static class ScreenCapture
    {
        public static void CaptureAllScreens(String fileName, Boolean hideThisApplication)
        {
            var thisApplication = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;

            // Hiding is skipped when no form is open, so the finally block never touches a null
            // form.
            hideThisApplication = hideThisApplication && thisApplication != null;
            if (hideThisApplication)
            {
                thisApplication.Hide();
            }

            try
            {
                var screens = Screen.AllScreens.OrderBy(s => s.Bounds.X);
                // Width sums and height takes the tallest: for example, 1920×1080 and 1280×1024
                // screens give a 3200×1080 bitmap.
                Int32 width = 0, height = 0;
                foreach (var screen in screens)
                {
                    width += screen.Bounds.Width;
                    height = Math.Max(height, screen.Bounds.Height);
                }

                using (var bmp = new Bitmap(width, height))
                {
                    Int32 offset = 0;
                    foreach (var screen in screens)
                    {
                        using (var graphics = Graphics.FromImage(bmp))
                        {
                            // Each screen is read from its own desktop position and drawn at the
                            // running x offset, at the top of the bitmap.
                            graphics.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, offset, 0, bmp.Size, CopyPixelOperation.SourceCopy);
                        }

                        offset += screen.Bounds.Width;
                    }

                    bmp.Save(fileName, ImageFormat.Png);
                }
            }
            finally
            {
                if (hideThisApplication)
                {
                    thisApplication.Show();
                }
            }
        }
    }
}
