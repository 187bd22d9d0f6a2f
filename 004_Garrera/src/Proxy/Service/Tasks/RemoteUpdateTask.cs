/*
 * Downloads an installer to a resolved local path. After a ten-second pause, it asks the task
 * board to cancel every other task and starts msiexec to install the package quietly. Cancellation
 * is checked before the download, during it through the progress callback, and at each later
 * stage. Each cancelled stage after the download starts deletes any file at the target. Being
 * fire-and-forget, the task can be dropped by the board once Execute ends, and msiexec is started
 * without being awaited.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.TaskFrames;
using Garrera.Gateway.CloudIntegration;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Proxy.Service.Tasks
{
    internal class RemoteUpdateTask : ProxyTaskFireAndForget
    {
        private readonly FileDownloadParameters _parameters;

        public RemoteUpdateTask(FileDownloadParameters parameters)
        {
            _parameters = parameters;
        }

        protected override async Task Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
        {
            var progress = Progress as RemoteUpdateProgress;
            
            _taskBoard._monitor.Info("RemoteUpdate task started");
            
            WebClient client = new WebClient();
            Uri downLoadUri = _parameters.UriToDownload;
            bool taskWasCancelled = false;

            // The resolved path is written back into the parameters object, so every later step
            // uses the local path.
            _parameters.TargetLocation = LocalPathResolver.ResolvePath(_parameters.TargetLocation);

            // Test upfront whether we can write to the specified directory, we want to know this when downloading
            // as well as when updating...
            IsDirectoryWritable();
           
            if(token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
            }

            progress.Status = $"Downloading update from {_parameters.UriToDownload} to {_parameters.TargetLocation}";
            // A cancel during the download is only noticed when a progress event fires.
            // CancelAsync then makes DownloadFileTaskAsync fail with RequestCanceled, and the flag
            // separates that case from other cancellations.
            client.DownloadProgressChanged += (sender, args) =>
            {
                if (token.IsCancellationRequested)
                {
                    taskWasCancelled = true;
                    client.CancelAsync();
                }

                _taskBoard._monitor.Verbose($"RemoteUpdate task, download at {args.ProgressPercentage}%");
                progress.PercentageFinishedDownloading = args.ProgressPercentage;
                progressReporter.Report(progress);
            };
            
            try
            {
                await client.DownloadFileTaskAsync(downLoadUri, _parameters.TargetLocation);
            }
            catch (WebException webException)
            {
                // After deleting the partial file, ThrowIfCancellationRequested ends the task as
                // cancelled. Any other WebException is rethrown and faults the task.
                if ( (webException.Status == WebExceptionStatus.RequestCanceled)
                     && taskWasCancelled )
                {
                    // This means that our download request has been interrupted. The client has
                    // released the file now, so a partly written file can be deleted here.
                    if (File.Exists(_parameters.TargetLocation))
                    {
                        File.Delete(_parameters.TargetLocation);
                    }
                    token.ThrowIfCancellationRequested();
                }

                throw;
            }

            // Cancellation after the download returns normally, so the task ends as completed
            // rather than cancelled.
            if (token.IsCancellationRequested)
            {
                if (File.Exists(_parameters.TargetLocation))
                {
                    File.Delete(_parameters.TargetLocation);
                }
                return;
            }

            TimeSpan delayBeforeStartingUpdate = TimeSpan.FromSeconds(10);

            // Seconds is only the seconds component, so it prints 10 here but would print 0 for a
            // one-minute delay.
            _taskBoard._monitor.Info($"RemoteUpdate task, download finished, starting update in {delayBeforeStartingUpdate.Seconds} seconds");

            // The delay ignores the token, so a cancel during these ten seconds only takes effect
            // at the next check.
            await Task.Delay(delayBeforeStartingUpdate);
            
            if(token.IsCancellationRequested)
            {
                // Unfortunately we do not know if the file has already been created at
                // this stage.
                if (File.Exists(_parameters.TargetLocation))
                {
                    File.Delete(_parameters.TargetLocation);
                }
                return;
            }

            progress.Status = $"Download complete to {_parameters.TargetLocation}, now stopping all running tasks...";
            progress.PercentageFinishedDownloading = 100;
            progressReporter.Report(progress);
            _taskBoard._monitor.Verbose("RemoteUpdate task, stop all active running tasks");
            // This task's own id is excluded so it does not cancel itself.
            await _taskBoard.StopAllRunningTasksExceptThisOneAsync(UniqueIdentifier);

            if (token.IsCancellationRequested)
            {
                // Unfortunately we do not know if the file has already been created at
                // this stage.
                if (File.Exists(_parameters.TargetLocation))
                {
                    File.Delete(_parameters.TargetLocation);
                }
                return;
            }

            progress.Status = $"Download complete to {_parameters.TargetLocation}, executing update";
            progressReporter.Report(progress);

            
            _taskBoard._monitor.Info($"RemoteUpdate task, now we start the update");

            // The path is quoted so spaces survive. /quiet and /norestart run msiexec without a UI
            // or a reboot.
            Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + _parameters.TargetLocation + "\" /quiet /norestart",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            
        }

        /// <summary>
        /// Throws if the target cannot be created. When the path has no file name, a random file
        /// inside that folder is probed. Otherwise the target itself is created, which also removes
        /// any existing file there when it is closed.
        /// </summary>
        private void IsDirectoryWritable()
        {
            string fileNameToTest = _parameters.TargetLocation;
            
            if (string.IsNullOrWhiteSpace(Path.GetFileName(_parameters.TargetLocation)))
            {
                fileNameToTest = Path.Combine(_parameters.TargetLocation, Path.GetRandomFileName());
            }

            using (File.Create(fileNameToTest, 1, FileOptions.DeleteOnClose))
            {
            }
        }



        protected override void InitializeProgress()
        {
            Progress = new RemoteUpdateProgress(GetType().Name);
        }
    }
}
