/*
 * Downloads a connector update package over HTTP, unpacks it in the temp directory and copies its
 * bin and externals folders into version-suffixed folders under the version root. It then hands
 * over to a generated cmd script and stops the host. SelfUpdateAsync drives the sequence:
 * DownloadUpdatePackageAsync, ExtractPackage, the two copies, GenerateUpdateScript, starting the
 * script, and finally setting the exit code and requesting shutdown. The order matters because the
 * script template is read from the newly copied bin.<version> folder. A failed download ends the
 * run quietly, while failures after that throw to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Connector.Common.FileSytem;
using Garrera.Connector.Context;
using Garrera.Connector.Utils;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garrera.Connector.SelfUpdater
{
    internal class SelfUpdater : ISelfUpdater
    {
        private readonly ILogger<SelfUpdater> _logger;
        private readonly IContext _context;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Receives the exit code the process should end with; SelfUpdateAsync sets it just before
        /// asking the host to stop.
        /// </summary>
        private readonly IRunCommandExitCode _applicationExitCodes;
        private readonly IConnectorContext _connectorContext;
        private readonly IGarreraErpContext _garreraErpContext;

        public SelfUpdater(ILogger<SelfUpdater> logger, IContext context, IHostApplicationLifetime hostApplicationLifetime, IHttpClientFactory httpClientFactory, IRunCommandExitCode applicationExitCodes, IConnectorContext connectorContext, IGarreraErpContext garreraErpContext)
        {
            _logger = logger;
            _context = context;
            _hostApplicationLifetime = hostApplicationLifetime;
            _httpClientFactory = httpClientFactory;
            _applicationExitCodes = applicationExitCodes;
            _connectorContext = connectorContext;
            _garreraErpContext = garreraErpContext;
        }
        /// <summary>
        /// Returns without touching the exit code or the host lifetime when the download fails, so
        /// the connector keeps running. The cancellation token reaches only the two directory
        /// copies; the download, extraction and script generation do not observe it.
        /// </summary>
        public async Task SelfUpdateAsync(UpdateRequest updateRequest, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Started selfupdater");

            var (downloadSucceeded, downloadLocation) = await DownloadUpdatePackageAsync(updateRequest);

            if (!downloadSucceeded)
            {
                return;
            }

            var selfUpdatePackageLocation = ExtractPackage(downloadLocation);

            var upgradePackageBinDirectory = Path.Combine(selfUpdatePackageLocation, "bin");
            // For TargetVersion "2.1.0" the package's bin folder goes to bin.2.1.0 under the
            // version root, a separate folder from the one the running connector uses.
            var binVersionDirectory = Path.Combine(ConnectorWellKnownDirectory.Version.GetDirectory(), "bin." + updateRequest.TargetVersion);
            _logger.LogInformation("Copy contents from {upgradePackageBinDirectory} to {binVersionDirectory}", upgradePackageBinDirectory, binVersionDirectory);
            IOUtil.CopyDirectory(upgradePackageBinDirectory, binVersionDirectory, cancellationToken);

            var upgradePackageExternalsDirectory = Path.Combine(selfUpdatePackageLocation, "externals");
            var externalsVersionDirectory = Path.Combine(ConnectorWellKnownDirectory.Version.GetDirectory(), "externals." + updateRequest.TargetVersion);
            _logger.LogInformation("Copy contents from {upgradePackageExternalsDirectory} to {externalsVersionDirectory}", upgradePackageExternalsDirectory, externalsVersionDirectory);
            IOUtil.CopyDirectory(upgradePackageExternalsDirectory, externalsVersionDirectory, cancellationToken);

            // Must follow the bin copy, because the template is read from bin.<TargetVersion>,
            // which exists only after the copy above.
            var updateScript = GenerateUpdateScript(updateRequest.TargetVersion);

            var processStart = new ProcessStartInfo
            {   //cmd.exe /c filepath
                FileName = WhichUtil.Which("cmd.exe", false),
                Arguments = "/c \"" + updateScript + "\"",
            };
            var process = new Process()
            {
                StartInfo = processStart
            };

            // The script process is started but not awaited, so the connector sets its exit code
            // and shuts down while the script runs.
            process.Start();
            // Return code that specifies to perform self update
            _applicationExitCodes.ExitCodeToEndApplicationWith = (int)RunCommandExitCodes.AgentUpdateInProcess;
            // The exit code is set before shutdown is requested, so it is already in place when
            // the host stops.
            _hostApplicationLifetime.StopApplication();
        }

        /// <summary>
        /// Saves the response body as &lt;TargetVersion&gt;.zip in the temp directory, replacing
        /// any file of that name (FileMode.Create). A non-success status or an error while writing
        /// the body is logged and yields (false, null). An exception thrown by GetAsync itself is
        /// not caught here and reaches SelfUpdateAsync's caller.
        /// </summary>
        private async Task<(bool succeeded, string downloadLocation)> DownloadUpdatePackageAsync(UpdateRequest updateRequest)
        {
            _logger.LogInformation("Download upgrade package");

            string packageDownloadDirectory = ConnectorWellKnownDirectory.Temp.GetDirectory();
            var downloadPackageLocation = Path.Combine(packageDownloadDirectory, updateRequest.TargetVersion + ".zip");

            using (var response = await _httpClientFactory.CreateClient().GetAsync(updateRequest.UriToDownload))
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("The update package from uri {uriToDownloadPackage} could not be downloaded", updateRequest.UriToDownload);
                    return (false, null);
                }

                using (FileStream fs = new FileStream(downloadPackageLocation, FileMode.Create))
                {
                    {
                        try
                        {
                            await response.Content.CopyToAsync(fs);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Exception during writing downloaded package to file {downloadPackageLocation}", downloadPackageLocation);
                            return (false, null);
                        }
                    }

                    return (true, downloadPackageLocation);
                }
            }
        }

        /// <summary>Extract update package to parent dir of downloadPackageLocation</summary>
        private string ExtractPackage(string downloadPackageLocation)
        {
            _logger.LogInformation("Extracting update package to {downloadPackageLocation}", downloadPackageLocation);

            // The extraction folder is named after the zip without its extension, so "2.1.0.zip"
            // unpacks into temp/2.1.0.
            string updatePackageDestinationDirectory = Path.Combine(ConnectorWellKnownDirectory.Temp.GetDirectory(), Path.GetFileNameWithoutExtension(downloadPackageLocation));

            // An earlier extraction of the same version is deleted first, since
            // ZipFile.ExtractToDirectory throws when a file it would write already exists.
            if (Directory.Exists(updatePackageDestinationDirectory))
            {
                _logger.LogTrace("Removing existing directory {downloadPackageLocation}", downloadPackageLocation);
                var downloadPackageExtractDirectoryInfo = new DirectoryInfo(updatePackageDestinationDirectory);
                downloadPackageExtractDirectoryInfo.Delete(recursive: true);
            }

            ZipFile.ExtractToDirectory(downloadPackageLocation, updatePackageDestinationDirectory);

            return updatePackageDestinationDirectory;
        }

        /// <summary>
        /// A standalone run by the ERP is checked first and wins, giving false even in an
        /// interactive session. Otherwise the result is true only for an interactive session. It
        /// fills _RESTART_INTERACTIVE_CONNECTOR_ as "1" or "0".
        /// </summary>
        private bool ShouldGARRERAConnectorBeRestartedAfterUpgrade
        {
            get
            {
                if(_connectorContext.IsRunByGarreraErpStandalone)
                {
                    return false;
                }
                if (_context.Connector.IsInteractiveSession)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Fills update.cmd.template from bin.&lt;targetVersion&gt; and writes the result to
        /// _update.cmd in the temp directory, returning that path. string.Replace substitutes every
        /// occurrence, and a placeholder absent from the template is simply skipped.
        /// </summary>
        private string GenerateUpdateScript(string targetVersion)
        {
            var processId = Process.GetCurrentProcess().Id;

            // The log name uses UTC time in yyyyMMdd-HHmmss form, so each run gets its own file
            // unless two start within the same second.
            var updateLogFile = Path.Combine(ConnectorWellKnownDirectory.Log.GetDirectory(), $"SelfUpdate-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")}.log");

            var rootDirectory = ConnectorWellKnownDirectory.Version.GetDirectory();
            var templateFile = "update.cmd.template";

            var targetVersionBinDirectory = Path.Combine(rootDirectory, "bin." + targetVersion);

            string output = File.ReadAllText(Path.Combine(targetVersionBinDirectory, templateFile));

            output = output.Replace("_PROCESS_ID_", processId.ToString());
            output = output.Replace("_CONNECTOR_PROCESS_NAME_", "Garrera.Connector.exe");
            output = output.Replace("_ROOT_FOLDER_", rootDirectory);
            output = output.Replace("_EXIST_CONNECTOR_VERSION_", _connectorContext.AssemblyFileVersion);
            output = output.Replace("_DOWNLOAD_CONNECTOR_VERSION_", targetVersion);
            output = output.Replace("_UPDATE_LOG_", updateLogFile);
            output = output.Replace("_RESTART_INTERACTIVE_CONNECTOR_", (ShouldGARRERAConnectorBeRestartedAfterUpgrade ? "1" : "0"));

            var upgradeInProgressFile = Path.Combine(_garreraErpContext.GarreraErpApplicationDataPath, "GarreraConnectorUpdate.log");
            output = output.Replace("_UPGRADE_IN_PROGRESS_FILE_", upgradeInProgressFile);

            var updateScriptFile = "_update.cmd";
            var updateScriptFilePath = Path.Combine(ConnectorWellKnownDirectory.Temp.GetDirectory(), updateScriptFile);
            // A script left from a previous run is removed before the new one is written.
            if (File.Exists(updateScriptFilePath))
            {
                IOUtil.DeleteFile(updateScriptFilePath);
            }
            File.WriteAllText(updateScriptFilePath, output);
            return updateScriptFilePath;
        }
    }

    /// <summary>
    /// TargetVersion names the downloaded zip, the extraction folder and the bin. and externals.
    /// target folders.
    /// </summary>
    internal class UpdateRequest
    {
        public Uri UriToDownload { get; set; }
        public string TargetVersion { get; set; }
    }
}
