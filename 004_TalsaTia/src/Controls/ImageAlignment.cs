/*
 * Two placement values, Left and Right, for positioning an image.
 */
namespace TalsaTia.Controls
{
    public enum ImageAlignment
    {
        Left,
        Right
    }
}
