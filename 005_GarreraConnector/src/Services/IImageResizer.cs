/*
 * Resizes image bytes to fit within the given maximum width and height.
 */
namespace Garrera.Connector.Services
{
    public interface IImageResizer
    {
        byte[] ResizeImage(byte[] data, string fullfilename, int maxWidth, int maxHeight);
    }
}
