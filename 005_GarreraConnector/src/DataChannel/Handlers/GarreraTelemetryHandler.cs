/*
 * Uploads telemetry log files from the Telemetry\Pickup folder under the ERP database path to an
 * Azure blob container, using the endpoint, account name, key and container named in the command.
 * Files go oldest first, each under a prefix of the connector's LicentieNummer, and are optionally
 * deleted after upload, until a size cap stops the batch. The file count, byte count, last
 * uploaded name and elapsed time are logged and returned in the reply and its statistics. Any
 * exception ends the batch and is reported as text instead of being thrown.
 */
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using CloudContracts.Garrera5Commands;
using Garrera.Connector.Context;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garrera.Connector.DataChannel.Handlers;

internal class GarreraTelemetryHandler : IGarreraTelemetryHandler
{
    private readonly IProxyMonitor _monitor;
    private readonly IConfiguration _configuration;
    private readonly IContext _context;

    public GarreraTelemetryHandler(IProxyMonitor monitor, IConfiguration configuration, IContext context)
    {
        _monitor = monitor;
        _configuration = configuration;
        _context = context;
    }

    public Task<GarreraTelemetryReply> CallGarreraTelemetry(GarreraTelemetryCommand command)
    {
        uint filesUploaded = 0;
        long bytesUploaded = 0;
        string finalFileSize = "";

        string lastErrors = "";
        string lastFileName = "";
        bool executedSuccessfully = true;

        string pickUpFolder = Path.Combine(_context.GarreraErp.GarreraErpDatabasePath, "Telemetry", "Pickup");

        string storageEndPoint = command.StorageEndPoint;
        string storageAccountName = command.StorageAccountName;
        string storageAccountKey = command.StorageAccountKey;
        string storageContainerName = command.StorageContainerName;
        uint maximumKb = command.MaximumKb;

        Stopwatch watch = Stopwatch.StartNew();

        try
        {
            BlobServiceClient blobServiceClient = new BlobServiceClient(new Uri(storageEndPoint), new StorageSharedKeyCredential(storageAccountName, storageAccountKey));
            BlobContainerClient containerClient = blobServiceClient.GetBlobContainerClient(storageContainerName);
            // A missing container is created; an existing one is left as it is.
            containerClient.CreateIfNotExists();

            // Sorting by last write time uploads the oldest logs first, so when the cap stops a
            // batch, the newest files are the ones left behind. A missing pickup folder makes
            // GetFiles throw, which ends as a failed reply.
            string[] files = Directory.GetFiles(pickUpFolder, "GarreraTelemetryLog*.txt").OrderBy(f => new FileInfo(f).LastWriteTime).ToArray();
            foreach (var filePath in files)
            {
                string fileName = Path.GetFileName(filePath);
                long calculatedByteSize = bytesUploaded + new FileInfo(filePath).Length;
                // The cap applies only once at least one file has been uploaded, so a single
                // oversized file still goes alone, and a MaximumKb of 0 disables it. For example,
                // with MaximumKb 100 (102400 bytes) and files of 60000 and 50000 bytes, the first
                // uploads, while the second gives 110000 and stops the loop with an error text,
                // and ExecutedSuccessfully stays true.
                if (maximumKb > 0 && calculatedByteSize > maximumKb * 1024 && filesUploaded >= 1)
                {
                    lastErrors = $"Total bytesize of {calculatedByteSize} for {filesUploaded + 1} files exceeds maximum size of {maximumKb} KB";
                    break;
                }

                filesUploaded++;
                bytesUploaded = calculatedByteSize;
                // Each LicentieNummer gets its own blob prefix; because overwrite is set,
                // re-sending a file of the same name replaces the earlier blob.
                string targetBlobName = _context.Connector.Identification.LicentieNummer.ToString() + "/" + fileName;
                BlobClient blobClient = containerClient.GetBlobClient(targetBlobName);

                _monitor.Request("Uploading file: " + fileName);
                blobClient.Upload(filePath, overwrite: true);
                _monitor.Request("Uploaded file: " + fileName);
                // Deletion only follows a completed upload, so a failed upload leaves the file for
                // the next run; only an explicit true deletes.
                if (command.DeleteFiles == true)
                {
                    File.Delete(filePath);
                    _monitor.Request("Deleted file: " + fileName);
                }

                lastFileName = fileName;
            }

            _monitor.Request("All files uploaded successfully.");
        }
        catch (Exception ex)
        {
            // Errors are returned as text and ExecutedSuccessfully is set to false.
            lastErrors = "exception " + ex.ToString();
            executedSuccessfully = false;
        }

        watch.Stop();

        _monitor.Request("TelemetryUpload Last filename: " + lastFileName);
        _monitor.Request("TelemetryUpload Errors: " + lastErrors);
        _monitor.Request($"TelemetryUpload Filecount: {filesUploaded}");
        _monitor.Request($"TelemetryUpload ByteCount: {bytesUploaded}");
        _monitor.Request($"TelemetryUpload finished in {watch.Elapsed}");

        GarreraTelemetryStatistics statistics = new GarreraTelemetryStatistics();
        statistics.HandlerStats.Telemetry_TimeToExecute = watch.Elapsed;
        statistics.HandlerStats.Telemetry_FilesUploaded = filesUploaded;
        statistics.HandlerStats.Telemetry_BytesUploaded = bytesUploaded;
        finalFileSize = BytesToString(bytesUploaded);

        GarreraTelemetryReply reply = new GarreraTelemetryReply
        {
            LastFilename = lastFileName,
            FileCount = filesUploaded,
            ByteCount = bytesUploaded,
            FileSize = finalFileSize,
            Duration = watch.Elapsed.ToString(),
            Errors = lastErrors,
            Statistics = statistics,
            ExecutedSuccessfully = executedSuccessfully
        };

        return Task.FromResult(reply);
    }

    /// <summary>
    /// Picks the unit from the base-1024 logarithm: 1536 gives place 1 and 1.5, formatted as "1.5
    /// KB". Zero is handled first because its logarithm is negative infinity.
    /// </summary>
    public static string BytesToString(long byteCount)
    {
        string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        if (byteCount == 0)
            return "0B";
        int place = Convert.ToInt32(Math.Floor(Math.Log(byteCount, 1024)));
        double num = byteCount / Math.Pow(1024, place);
        return string.Format("{0:##.##} {1}", num, suf[place]);
    }
}

/// <summary>
/// Holds only the configuration section name.
/// </summary>
public class GarreraTelemetryOptions
{
    public const string SectionName = "GarreraTelemetry";
}
