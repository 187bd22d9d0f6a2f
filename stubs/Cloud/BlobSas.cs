// Stand-in for the Garrera cloud (Bocas, Puerto, inspector): the upload URLs Puerto hands out
// (GetFileUploadSasUrl). A real service SAS for one blob on Azurite, signed with Azurite's
// well-known development account key (devstoreaccount1).
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace Garrera.Cloud.StandIn;

internal static class BlobSas
{
    private const string Account = "devstoreaccount1";
    // Azurite's published development key (the same for every Azurite installation).
    private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private static volatile bool _containerChecked;

    public static async Task<string> CreateUploadUrlAsync(string licenseNr, string downloadId)
    {
        var credential = new StorageSharedKeyCredential(Account, AccountKey);
        var service = new BlobServiceClient(new Uri($"{Program.AzuriteBlobEndpoint.TrimEnd('/')}/{Account}"), credential,
            new BlobClientOptions { Retry = { MaxRetries = 0, NetworkTimeout = TimeSpan.FromSeconds(5) } });
        var container = service.GetBlobContainerClient(Program.BlobContainer);
        if (!_containerChecked)
        {
            try
            {
                await container.CreateIfNotExistsAsync();
                _containerChecked = true;
            }
            catch (Exception ex)
            {
                Program.Out($"PUERTO !! could not create container '{Program.BlobContainer}' on {service.Uri} (is Azurite running?): {ex.Message.Split('\n')[0]}");
            }
        }
        var blob = container.GetBlobClient($"{licenseNr}/{downloadId}");
        var sas = new BlobSasBuilder
        {
            BlobContainerName = container.Name,
            BlobName = blob.Name,
            Resource = "b",
            StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
            ExpiresOn = DateTimeOffset.UtcNow.AddHours(1),
        };
        sas.SetPermissions(BlobSasPermissions.Read | BlobSasPermissions.Create | BlobSasPermissions.Write);
        return blob.GenerateSasUri(sas).ToString();
    }
}
