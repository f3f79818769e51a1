/*
 * Scales encoded image bytes on Android and returns them re-encoded as PNG. One overload fits the
 * image to a target box while keeping its aspect ratio, and the other applies a single scale
 * factor. Both decode the bytes to a Bitmap, make a filtered scaled copy, recycle the native
 * bitmaps once they are no longer needed and compress the result into a byte array.
 */
using System.IO;
using Android.Graphics;
using TalsaTia.Services;

[assembly: Xamarin.Forms.Dependency(typeof(TalsaTia.Droid.Dependencies.ImageResizerImplementation))]

namespace TalsaTia.Droid.Dependencies
{
    public class ImageResizerImplementation : IImageResizer
    {
        public byte[] ResizeImage(byte[] imageData, float width, float height)
        {
            //Load the bitmap
            BitmapFactory.Options options = new BitmapFactory.Options();
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);
            float resizedHeight = 0, resizedWidth = 0;


            var originalHeight = originalImage.Height;
            var originalWidth = originalImage.Width;

            // The longer side is pinned to the target. A portrait image takes the requested
            // height; a landscape or square image takes the requested width. Example: 3000 wide by
            // 4000 high with height 800 gives a ratio of 5 and a width of 600.
            if (originalHeight > originalWidth)
            {
                resizedHeight = height;
                float ratio = originalHeight / height;
                resizedWidth = originalWidth / ratio;
            }
            else
            {
                resizedWidth = width;
                float ratio = originalWidth / width;
                resizedHeight = originalHeight / ratio;
            }

            // The int casts truncate, so a computed width of 600.9 becomes 600.
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)resizedWidth, (int)resizedHeight, true);
            // Both bitmaps are recycled as soon as they are used, to release native pixel memory
            // before the next image loads. At the same size the scaled bitmap is the original.
            if (resizedImage != originalImage)
                originalImage.Recycle();

            using (MemoryStream ms = new MemoryStream())
            {
                // PNG is lossless, so the quality argument does not change the output.
                resizedImage.Compress(Bitmap.CompressFormat.Png, 100, ms);
                resizedImage.Recycle();

                return ms.ToArray();
            }
        }

        public byte[] ResizeImage(byte[] imageData, float ratio)
        {
            //Load the bitmap
            BitmapFactory.Options options = new BitmapFactory.Options();
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length, options);
            // Both sides scale by the same factor; for example, ratio 0.5 turns 4000x3000 into
            // 2000x1500. The float results are truncated by the int casts below.
            var resizedHeight = originalImage.Height * ratio;
            var resizedWidth = originalImage.Width * ratio;

            Logger.Log($"RESIZE IMAGE: {originalImage.Height}x{originalImage.Width} --> {resizedHeight}x{resizedWidth}");

            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)resizedWidth, (int)resizedHeight, true);
            if (resizedImage != originalImage)
                originalImage.Recycle();

            using (MemoryStream ms = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Png, 100, ms);
                resizedImage.Recycle();

                return ms.ToArray();
            }
        }
    }
}
