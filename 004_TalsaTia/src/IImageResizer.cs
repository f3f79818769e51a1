/*
 * Contract for resizing image bytes to a target width and height, or by one ratio.
 */
namespace TalsaTia
{
    public interface IImageResizer
    {
        byte[]    ResizeImage( byte[] imageData, float width, float height );
        byte[]    ResizeImage( byte[] imageData, float ratio );
    }
}
