/*
 * Maps an image URL to an image file string; MainPage passes one implementation into image
 * preprocessing.
 */
namespace ReviewRenderer
{
    public interface ICacheEngine
    {
        string GetImageFile(string url);
    }
}
