using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Garrera.Connector.Services
{
    public class ImageResizer : IImageResizer
    {
	    private readonly IConfiguration _config;
	    private readonly IProxyMonitor _monitor;

	    public ImageResizer(IConfiguration config, IProxyMonitor monitor)
	    {
		    _config = config;
		    _monitor = monitor;
	    }
        /// <summary>
        /// Resize a picture by the given size parameters.
        /// The method first calculates the new picture size and then resizes the picture.
        /// The picture's ratio will be adjusted if necessary to fit the requested size.
        /// The source picture size should never be changed.
        /// It will not enlarge the source picture, so if the requested size is larger than the source picture, it will leave the source picture unchanged.
        /// </summary>
        /// <param name="data">The picture data to convert (not modified).</param>
        /// <param name="maxWidth">The maximum picture width of the converted picture.</param>
        /// <param name="maxHeight">The maximum picture height of the converted picture.</param>
        public byte[] ResizeImage(byte[] data, string fullfilename, int maxWidth, int maxHeight)
        {
	        // Null or empty input is returned unchanged.
	        if (data == null || data.Length == 0)
	        {
		        return data;
	        }

            try
            {
                // A single given bound becomes a square bound. For example, maxWidth 200 and
                // maxHeight 0 become 200×200.
                if (maxWidth > 0 && maxHeight == 0)
                {
                    maxHeight = maxWidth;
                }
                else if (maxHeight > 0 && maxWidth == 0)
                {
                    maxWidth = maxHeight;
                }

                // Both bounds zero, or any negative bound, skips resizing and returns the original
                // bytes.
                if (maxWidth > 0 && maxHeight > 0)
                {
	                using var inStream = new MemoryStream(data);
	                // The detected format is reused on save, so the output keeps the input's
	                // encoding.
	                using var image = Image.Load(inStream, out SixLabors.ImageSharp.Formats.IImageFormat imageFormat);

	                if (MeasureResize(image.Width, image.Height, out var newWidth, out var newHeight, maxWidth, maxHeight))
	                {
		                image.Mutate(x => x.Resize(newWidth, newHeight, KnownResamplers.Welch));

		                using var outStream = new MemoryStream();
		                image.Save(outStream, imageFormat);
		                data = outStream.ToArray();
	                }
                }
            }
            catch(SixLabors.ImageSharp.UnknownImageFormatException ex)
            {
	            _monitor.ExceptionThrown(ex, "The content in file " + fullfilename + " was not a valid image.");
            }
            catch (SixLabors.ImageSharp.InvalidImageContentException ex)
            {
				_monitor.ExceptionThrown(ex, "The content in file " + fullfilename + " was not a valid image.");
			}
            catch (SixLabors.ImageSharp.ImageProcessingException ex)
            {
				_monitor.ExceptionThrown(ex, "The content in file " + fullfilename + " was not a valid image.");
			}
            catch (Exception ex)
            {
                _monitor.ExceptionThrown(ex, "Error occurred during resizing image in file " + fullfilename);
            }

            return data;
        }

        /// <summary>
        /// Returns false with the sizes unchanged when the image already fits, so images are never
        /// enlarged.
        /// </summary>
        private bool MeasureResize(int width, int height, out int newWidth, out int newHeight, int maxWidth, int maxHeight)
        {
            newWidth = width;
            newHeight = height;
            if (width <= maxWidth && height <= maxHeight)
            {
                return false;
            }

            double ratioW = (double)maxWidth / (double)width;
            double ratioH = (double)maxHeight / (double)height;
            // A square source is scaled to the smaller bound. For example, 1000×1000 within
            // 400×300 becomes 300×300.
            if (width == height)
            {
                if (maxWidth > maxHeight)
                {
                    newWidth = (int)Math.Round(ratioH * width, 0);
                    newHeight = maxHeight;
                }
                else
                {
                    newWidth = maxWidth;
                    newHeight = (int)Math.Round(ratioW * height, 0);
                }
            }
            else
            {
                // The smaller ratio keeps the aspect ratio. For example, 1600×900 within 800×800
                // gives ratios 0.5 and 0.889, so the result is 800×450.
                double ratio = Math.Min(ratioW, ratioH);
                newWidth = (int)Math.Round(ratio * width, 0);
                newHeight = (int)Math.Round(ratio * height, 0);
            }
            return true;
        }
    }
}
