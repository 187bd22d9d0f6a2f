using Garrera.Gateway.CloudContracts;
using static Garrera.Gateway.CloudContracts.TaskFrames;

namespace Garrera.Connector.Tasks
{
  /// <summary>
  /// Task to download a file to a specified location on the current machine of the Garrera.Connector
  /// </summary>
  internal class DownloadFileTask : ProxyTaskFireAndForget
  {
    private readonly FileDownloadParameters _parameters;

    public DownloadFileTask(FileDownloadParameters parameters)
    {
      _parameters = parameters;
    }

    protected override async Task Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
    {   
      var progress = Progress as FileDownloadProgress;

      /*
        Check if directory is writable
      */
      _parameters.TargetLocation = LocalPathResolver.ResolvePath(_parameters.TargetLocation);

      // Runs after the path is resolved, so the probe checks the real location and throws before
      // any network traffic.
      IsDirectoryWritable();

      progress.DownloadLocation = _parameters.TargetLocation;

      if ( token.IsCancellationRequested ) { token.ThrowIfCancellationRequested(); }

      using ( var client = new HttpClient() )
      {
        var uri = _parameters.UriToDownload;

        // This will download to memory so this may use too much memory
        HttpResponseMessage response = await client.GetAsync(uri, token);
        response.EnsureSuccessStatusCode();

        token.ThrowIfCancellationRequested();

        // FileMode.CreateNew throws if the target already exists, so an existing file is never
        // overwritten, even after a successful download.
        using ( var fs = new FileStream(_parameters.TargetLocation, FileMode.CreateNew) )
        {
          await response.Content.CopyToAsync(fs, token);
        }
      }

      // Reaches 100 only after the file stream is closed. Any earlier throw leaves the percentage
      // unchanged.
      progress.PercentageFinished = 100;

      progressReporter.Report(progress);
    }

    /// <summary>
    /// Throws when not
    /// </summary>
    private void IsDirectoryWritable()
    {
      var fileToCheck = _parameters.TargetLocation;
      // A path ending in a separator has no file name, so the probe goes to a random file inside
      // that directory.
      if ( string.IsNullOrWhiteSpace(Path.GetFileName(_parameters.TargetLocation)) )
      {
        fileToCheck = Path.Combine(_parameters.TargetLocation, Path.GetRandomFileName());
      }
      else if ( File.Exists(fileToCheck) )
      {
        // Probing an existing target would delete it (DeleteOnClose); probe beside it, CreateNew refuses the target
        fileToCheck = Path.Combine(Path.GetDirectoryName(fileToCheck), Path.GetRandomFileName());
      }

      // Will throw when the path doesnt exist as a directory,
      // throw when the user has no access
      using ( File.Create(fileToCheck, 1, FileOptions.DeleteOnClose) ) { }
    }
    protected override void InitializeProgress()
    {
      Progress = new FileDownloadProgress(GetType().Name);
    }
  }
}
