/*
 * Converts ARGB pixel buffers, four bytes per pixel, into packed RGB565 or RGB888 byte arrays,
 * either from a raw array or from a BitmapImage. Each BitmapImage overload reads width and height
 * from its image info, takes its ARGB bytes and hands all three to the matching array overload,
 * which checks the length and converts the pixels in order.
 */
namespace Zalbevan
{
    using System;

    public static class BitmapImageBytes
    {
        public static byte[] ConvertToRgb565(this BitmapImage bitmapImage, Boolean swapBytes)
        {
            var imageInfo = bitmapImage.GetImageInfo();
            var width = imageInfo.Width;
            var height = imageInfo.Height;
            var argbBytes = bitmapImage.GetArgbBytes();
            var rgb565Bytes = ConvertToRgb565(argbBytes, width, height, swapBytes);

            return rgb565Bytes;
        }

        public static byte[] ConvertToRgb888(this BitmapImage bitmapImage)
        {
            var imageInfo = bitmapImage.GetImageInfo();
            var width = imageInfo.Width;
            var height = imageInfo.Height;
            var argbBytes = bitmapImage.GetArgbBytes();
            var rgb888Bytes = ConvertToRgb888(argbBytes, width, height);

            return rgb888Bytes;
        }

        /// <summary>
        /// Convert a byte array of ARGB image (4 bytes per pixel) to a byte array of RGB565 (2 bytes per pixel).
        /// </summary>
        public static byte[] ConvertToRgb565(Byte[] argbBytes, Int32 width, Int32 height, Boolean swapBytes)
        {
            var pixelCount = width * height;
            // A length other than width × height × 4 is logged and answered with a zero-filled
            // buffer of the expected output size, not an exception; zero width or height passes
            // and yields an empty array.
            if (!(argbBytes.Length == pixelCount * 4))
            {
                Tracer.Error($"Error converting image bytes (width: {width}, height: {height}, argb count (expected): {argbBytes.Length} ({pixelCount * 4})");
                return new Byte[pixelCount * 2];
            }

            var rgb565Bytes = new Byte[pixelCount * 2];

            for (var i = 0; i < pixelCount; i++)
            {
                var argbIndex = i * 4;
                var rgb565Index = i * 2;

                // Only the top five bits of each byte are kept: byte 0 goes to bits 0–4, byte 1 to
                // bits 6–10, byte 2 to bits 11–15, and byte 3 is ignored; bytes FF,00,00 give
                // 0x001F.
                var color = (argbBytes[argbIndex + 0] & 0xF8) >> 3;
                color |= (argbBytes[argbIndex + 1] & 0xF8) << 3;
                color |= (argbBytes[argbIndex + 2] & 0xF8) << 8;

                // swapBytes writes the high byte first, so 0x001F is stored as 00 1F instead of 1F
                // 00.
                if (swapBytes)
                {
                    rgb565Bytes[rgb565Index + 0] = (Byte)(color >> 8);
                    rgb565Bytes[rgb565Index + 1] = (Byte)(color & 0xff);
                }
                else
                {
                    rgb565Bytes[rgb565Index + 0] = (Byte)(color & 0xff);
                    rgb565Bytes[rgb565Index + 1] = (Byte)(color >> 8);
                }
            }

            return rgb565Bytes;
        }

        public static byte[] ConvertToRgb888(Byte[] argbBytes, Int32 width, Int32 height)
        {
            var pixelCount = width * height;
            if (!(argbBytes.Length == pixelCount * 4))
            {
                Tracer.Error($"Error converting image bytes (width: {width}, height: {height}, argb count (expected): {argbBytes.Length} ({pixelCount * 4})");
                return new Byte[pixelCount * 3];
            }

            var rgb888Bytes = new Byte[pixelCount * 3];

            for (var i = 0; i < pixelCount; i++)
            {
                var argbIndex = i * 4;
                var rgb888Index = i * 3;

                // Bytes 0–2 are written in reverse order and byte 3 is dropped, so 10,20,30,FF
                // becomes 30,20,10.
                rgb888Bytes[rgb888Index + 0] = argbBytes[argbIndex + 2];
                rgb888Bytes[rgb888Index + 1] = argbBytes[argbIndex + 1];
                rgb888Bytes[rgb888Index + 2] = argbBytes[argbIndex + 0];
            }

            return rgb888Bytes;
        }
    }
}
