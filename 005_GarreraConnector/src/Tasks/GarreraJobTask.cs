/*
 * Runs the GarreraJob executable from the ERP install directory as a child process with the
 * command's arguments, captures its standard output and error, and turns the outcome into a
 * GarreraJobTaskResult. Execute reports 50 percent once the process has started. It then waits for
 * the process to exit, bounded by both the cancellation token and the configured timeout. A
 * timeout yields a result with an error message and no statistics, a cancellation kills the
 * process and rethrows, and a normal exit yields the captured text plus the measured run time.
 */
using Garrera.Connector.Context;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using static Garrera.Gateway.CloudContracts.TaskFrames;
using System.Diagnostics;

namespace Garrera.Connector.Tasks
{
  internal class GarreraJobTask : ProxyTaskWithResult<GarreraJobTaskResult>
  {
    private static string ChildProgram = "GarreraJob.exe";
    private readonly GarreraJobCommand _command;
    private readonly IContext _context;
    private readonly Action<string> _monitor;
    private readonly TimeSpan _timeout;
    private readonly bool _allowGarreraJobWindow;

    public GarreraJobTask(GarreraJobCommand command, IContext context, Action<string> monitor, TimeSpan timeout, bool allowGarreraJobWindow)
    {
      _command = command;
      _context = context;
      _monitor = monitor;
      _timeout = timeout;
      _allowGarreraJobWindow = allowGarreraJobWindow;
    }

    /// <summary>
    /// Polls every 10 ms until RunningTask is set, so a caller that asks for the result right after
    /// starting the task doesn't reach the base wait before the run has been registered.
    /// </summary>
    public override async Task<GarreraJobTaskResult> WaitForResultAsync(TimeSpan? timeout = null)
    {
      // Prevent no such running task error when starting and getting the result immediately
      while ( RunningTask == null )
      {
        await Task.Delay(TimeSpan.FromMilliseconds(10));
      }

      return await base.WaitForResultAsync(timeout);
    }

    protected override async Task<GarreraJobTaskResult> Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
    {
      var progress = Progress as GarreraJobProgress;

      var cmd = new Process();

      var executable = Path.Combine(_context.GarreraErp.GarreraErpInstallDirectory, ChildProgram);

      cmd.StartInfo.FileName = executable;
      cmd.StartInfo.Arguments = _command.Arguments;
      cmd.StartInfo.RedirectStandardOutput = true;
      cmd.StartInfo.RedirectStandardError = true;
      // The child window is hidden unless allowGarreraJobWindow is true.
      cmd.StartInfo.CreateNoWindow = _allowGarreraJobWindow == false;
      cmd.StartInfo.UseShellExecute = false;

      var executionTime = Stopwatch.StartNew();

      cmd.Start();

      // Both streams are drained concurrently from the moment the process starts, so the child
      // can't block on a full redirected pipe while this method waits for it to exit.
      var outputReader = cmd.StandardOutput.ReadToEndAsync();
      var errorsReader = cmd.StandardError.ReadToEndAsync();

      progress.Arguments = _command.Arguments;
      progress.ProgramRunned = executable;
      progress.PercentageFinished = 50;     // We started the process, still running.

      progressReporter.Report(progress);

      _taskBoard._monitor.Request("GarreraJobTask called. Running GarreraJob with following arguments: " + _command.Arguments);

      bool successful = true;
      try
      {
        // WaitAsync throws TimeoutException after _timeout, and the token surfaces as
        // OperationCanceledException; both are caught below and mark the run unsuccessful.
        await cmd.WaitForExitAsync(token).WaitAsync(_timeout);
      }
      catch ( Exception e ) when ( e is TimeoutException || e is OperationCanceledException )
      {
        successful = false;
      }

      executionTime.Stop();

      if ( !successful )
      {
        // The child is killed in both cases; ThrowIfCancellationRequested then rethrows only for a
        // cancellation, so reaching the return below means the timeout fired.
        cmd.Kill();
        token.ThrowIfCancellationRequested();
        _monitor($"{ChildProgram} exceeded timeout {_timeout}");
        return new GarreraJobTaskResult
        {
          Output = "",
          Errors = "The GarreraJob task has timed out",
          Statistics = null
        };
      }

      var output = await outputReader;
      var errors = await errorsReader;

      // A non-zero exit code is put in front of the error text: exit code 3 with stderr "bad arg"
      // gives "ExitCode 3\nbad arg", and exit code 3 with empty stderr gives just "ExitCode 3". On
      // exit code 0 the error text stays as read.
      if ( cmd.ExitCode != 0 )
      {
        if ( string.IsNullOrWhiteSpace(errors) )
        {
          errors = $"ExitCode {cmd.ExitCode}";
        }
        else
        {
          errors = $"ExitCode {cmd.ExitCode}\n{errors}";
        }
      }

      _monitor(ChildProgram + " Errors: " + errors);
      _monitor(ChildProgram + " Output: " + output);


      _monitor($"{ChildProgram} finished in {executionTime.Elapsed}");

      // Only the execution time is filled into the statistics.
      var statistics = new GarreraJobStatistics();
      statistics.HandlerStats.Job_TimeToExecute = executionTime.Elapsed;

      return new GarreraJobTaskResult
      {
        Output = output,
        Errors = errors,
        Statistics = statistics
      };
    }

    protected override void InitializeProgress()
    {
      Progress = new GarreraJobProgress(GetType().Name);
    }
  }

  internal class GarreraJobTaskResult
  {
    public string Output { get; set; }
    public string Errors { get; set; }
    public GarreraJobStatistics Statistics { get; set; }
  }
}
