/*
 * Runs the GarreraJob executable from the install directory as a child process with the command's
 * arguments. It turns the process's output, error text, exit code and run time into a
 * GarreraJobTaskResult. Execute reports one 50% progress update after the process starts, waits up
 * to the timeout, and kills the process if it overruns. WaitForResult first polls until Start has
 * assigned RunningTask, because a caller may begin waiting before that.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.TaskFrames;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Proxy.Service.Tasks
{
    internal class GarreraJobTask : ProxyTaskWithResult<GarreraJobTaskResult>
    {
        private readonly GarreraJobCommand _command;

        private readonly Action<string> _monitor;
        private readonly TimeSpan _timeout;
        private readonly bool _allowGarreraJobWindow;

        public GarreraJobTask(GarreraJobCommand command, Action<string> monitor, TimeSpan timeout, bool allowGarreraJobWindow)
        {
            _command = command;
            _monitor = monitor;
            _timeout = timeout;
            _allowGarreraJobWindow = allowGarreraJobWindow;
        }

        public override async Task<GarreraJobTaskResult> WaitForResult(TimeSpan? timeout = null)
        {
            // Polls every 10 ms with no limit. The timeout argument only applies once RunningTask
            // exists.
            while (RunningTask == null)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(10));
            }

            return await base.WaitForResult(timeout);
        }

        protected override async Task<GarreraJobTaskResult> Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
        {
            // We expect to receive a GarreraJobProgress
            var garreraProgress = Progress as GarreraJobProgress;

            using Process cmd = new Process();
            // ChildProgram is a fixed name, so the path is always the install directory plus
            // GarreraJob.exe.
            string garreraJobExe = Path.Combine(Bootstrap.Instance.GarreraInstallDirectory, ChildProgram);
            cmd.StartInfo.FileName = garreraJobExe;
            cmd.StartInfo.Arguments = _command.Arguments;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.CreateNoWindow = !_allowGarreraJobWindow;
            cmd.StartInfo.UseShellExecute = false;
            var executionTime = Stopwatch.StartNew();
            cmd.Start();
            // Read both streams while the child runs, so a full pipe buffer cannot block it.
            var outputTask = cmd.StandardOutput.ReadToEndAsync();
            var errorsTask = cmd.StandardError.ReadToEndAsync();

            garreraProgress.Arguments = _command.Arguments;
            garreraProgress.ProgramRunned = garreraJobExe;
            garreraProgress.PercentageFinished = 50;
            progressReporter.Report(garreraProgress);

            _taskBoard._monitor.Request("GarreraJobTask called. Running GarreraJob with following arguments: " + _command.Arguments);
            // WaitForExit blocks the thread, and Execute has no await before this point, so Start
            // does not return until the process exits or times out. The timeout is truncated to
            // whole milliseconds; for example, 1.5 ms becomes 1.
            bool exitedWithoutTimeOut = cmd.WaitForExit((int)_timeout.TotalMilliseconds);
            executionTime.Stop();
            if (!exitedWithoutTimeOut)
            {
                // After Kill, the read tasks are left unawaited, and the result carries a fixed
                // error message with null Statistics.
                cmd.Kill();
                _monitor.Invoke($"{ChildProgram} exceeded timeout {_timeout}");
                var timedOutResult = new GarreraJobTaskResult()
                {
                    Output = "",
                    Errors = "The GarreraJob task has timed out",
                    Statistics = null
                };

                return timedOutResult;
            }

            string output = await outputTask;
            string errors = await errorsTask;
            // A non-zero exit code is always put into Errors. For example, exit code 3 with empty
            // stderr gives "ExitCode 3", and with stderr "bad" it gives "ExitCode 3\nbad".
            if (cmd.ExitCode != 0)
            {
                if (string.IsNullOrWhiteSpace(errors))
                {
                    errors = $"ExitCode {cmd.ExitCode}";  
                }
                else
                {
                    errors = $"ExitCode {cmd.ExitCode}\n{errors}";
                }
            }
            _monitor.Invoke($"{ChildProgram} Errors: " + errors);
            _monitor.Invoke($"{ChildProgram} Output: " + output);
            _monitor.Invoke($"{ChildProgram} finished in {executionTime.Elapsed}");
            GarreraJobStatistics statistics = new GarreraJobStatistics();
            // Only the wall-clock time from process start to exit is recorded.
            statistics.HandlerStats.Job_TimeToExecute = executionTime.Elapsed;
            var result = new GarreraJobTaskResult
            {
                Output = output,
                Errors = errors,
                Statistics = statistics
            };
            return result;

        }

        protected override void InitializeProgress()
        {
            // Execute casts Progress to GarreraJobProgress, so this must run before Execute; Start
            // calls it first.
            Progress = new GarreraJobProgress(GetType().Name);
        }

        private static string ChildProgram = "GarreraJob.exe";
    }

    internal class GarreraJobTaskResult
    {
        public string Output { get; set; }
        public string Errors { get; set; }
        public GarreraJobStatistics Statistics { get; set; }
    }
}
