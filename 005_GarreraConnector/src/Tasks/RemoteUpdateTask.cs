/*
 * Downloads an installer from the given URI to a resolved local path, then runs it silently
 * through msiexec. Before writing, the target directory is probed for write access. After the
 * download there is a 10 second pause, then every other running task on the task board is stopped,
 * and only then is the installer launched. The token is checked between these stages, and a
 * cancellation after the download deletes the downloaded file and returns without installing.
 * Progress reports carry a status text for each stage.
 */
using Garrera.Gateway.CloudContracts;
using static Garrera.Gateway.CloudContracts.TaskFrames;
using System.Diagnostics;

namespace Garrera.Connector.Tasks
{
  /// <summary>
  /// Task to download an update installer to a specified location on the current machine of the Garrera.Connector and run it
  /// </summary>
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

      // The resolved path is written back into the parameters, so the probe, the download, the
      // status texts and the msiexec arguments all use it.
      _parameters.TargetLocation = LocalPathResolver.ResolvePath(_parameters.TargetLocation);
      
      IsDirectoryWritable();

      if ( token.IsCancellationRequested ) { token.ThrowIfCancellationRequested(); }

      progress.Status = $"Downloading update from {_parameters.UriToDownload} to {_parameters.TargetLocation}";

      using ( var client = new HttpClient() )
      {
        var uri = _parameters.UriToDownload;

        // This will download to memory so this may use too much memory
        HttpResponseMessage response = await client.GetAsync(uri, token);
        // A non-success HTTP status throws here, before any existing file at the target is
        // touched.
        response.EnsureSuccessStatusCode();

        token.ThrowIfCancellationRequested();

        // An earlier file at the target is removed first, because FileMode.CreateNew throws when
        // the file already exists.
        if(File.Exists(_parameters.TargetLocation))
          File.Delete(_parameters.TargetLocation);

        using ( var fs = new FileStream(_parameters.TargetLocation, FileMode.CreateNew) )
        {
          await response.Content.CopyToAsync(fs, token);
        }
      }

      progress.PercentageFinished = 100;
      progressReporter.Report(progress);

      // A cancellation check like this one follows each later stage, and each one deletes the
      // downloaded installer so a cancelled update leaves no file behind.
      if(token.IsCancellationRequested)
      {
        if ( File.Exists(_parameters.TargetLocation) )
          File.Delete(_parameters.TargetLocation);

        return;
      }

      var delayExecuteUpdate = TimeSpan.FromSeconds(10);

      _taskBoard._monitor.Info($"RemoteUpdate task, download finished, starting update in {delayExecuteUpdate.Seconds} seconds");

      // The delay itself is not tied to the token; cancellation is checked right after it.
      await Task.Delay(delayExecuteUpdate);

      if ( token.IsCancellationRequested )
      {
        if ( File.Exists(_parameters.TargetLocation) )
          File.Delete(_parameters.TargetLocation);

        return;
      }

      progress.Status = "Download complete to " + _parameters.TargetLocation + ", now stopping all running tasks...";
      progress.PercentageFinishedDownloading = 100;
      progressReporter.Report(progress);

      _taskBoard._monitor.Verbose("RemoteUpdate task, stop all active running tasks");
      // Passing this task's own identifier keeps the update task running while the other tasks are
      // stopped.
      await _taskBoard.StopAllRunningTasksExceptThisOneAsync(UniqueIdentifier);

      if ( token.IsCancellationRequested )
      {
        if ( File.Exists(_parameters.TargetLocation) )
          File.Delete(_parameters.TargetLocation);

        return;
      }

      progress.Status = "Download complete to " + _parameters.TargetLocation + ", executing update";
      progressReporter.Report(progress);

      _taskBoard._monitor.Info("RemoteUpdate task, now we start the update");

      // msiexec /i installs the package, /quiet suppresses its UI and /norestart prevents an
      // automatic reboot; the method returns once the process has started and does not wait for
      // the install to finish.
      Process.Start(new ProcessStartInfo
      {
        FileName = "msiexec.exe",
        Arguments = "/i \"" + _parameters.TargetLocation + "\" /quiet /norestart",
        WindowStyle = ProcessWindowStyle.Hidden
      });
    }

    /// <summary>
    /// Throws when not
    /// </summary>
    private void IsDirectoryWritable()
    {
      var fileToCheck = _parameters.TargetLocation;
      // A target with no file name part, such as a path ending in a separator, is treated as a
      // directory and probed with a random file name inside it.
      if ( string.IsNullOrWhiteSpace(Path.GetFileName(_parameters.TargetLocation)) )
      {
        fileToCheck = Path.Combine(_parameters.TargetLocation, Path.GetRandomFileName());
      }
      else if ( File.Exists(fileToCheck) )
      {
        // Probing an existing target would delete it (DeleteOnClose) before the download succeeds; probe beside it
        fileToCheck = Path.Combine(Path.GetDirectoryName(fileToCheck), Path.GetRandomFileName());
      }

      // Will throw when the path doesnt exist as a directory,
      // throw when the user has no access
      using ( File.Create(fileToCheck, 1, FileOptions.DeleteOnClose) ) { }
    }

    protected override void InitializeProgress()
    {
      Progress = new RemoteUpdateProgress(GetType().Name);
    }
  }
}
