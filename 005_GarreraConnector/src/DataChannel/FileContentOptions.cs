/*
 * File size limits in kilobytes, defaulting to 512 inline (base64) and 10240 blob store.
 */
namespace Garrera.Connector.DataChannel;
public class FileContentOptions
{
	public int MaxFileSizeBase64InKilobytes { get; set; } = 512;
	public int MaxFileSizeAzureBlobStoreInKilobytes { get; set; } = 10240;
}
