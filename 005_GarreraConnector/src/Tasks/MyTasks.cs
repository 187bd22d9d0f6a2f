/*
 * Defines background jobs that a TaskBoard starts, tracks, reports on and cancels. Start creates
 * the progress object and the cancellation source, calls Execute to obtain the running Task, and
 * only then assigns the id. Fire-and-forget jobs may leave the board as soon as they finish. Jobs
 * with a result stay until the result has been taken, or until they are cancelled or faulted.
 * CancelAsync signals the token and waits at most ProxyCancellationTimeout for the job to end.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using static Garrera.Gateway.CloudContracts.TaskFrames;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Connector.Tasks
{
    public abstract class ProxyTask
    {
        protected TaskBoard _taskBoard;

        protected TimeSpan ProxyCancellationTimeout = TimeSpan.FromSeconds(10);

        public Guid UniqueIdentifier { get; set; }

        public ProxyTaskProgress Progress { get; set; }

        public CancellationTokenSource CancellationToken { get; set; }

        public abstract bool CanBeRemovedFromTaskBoard { get; }

        protected abstract void InitializeProgress();

        public abstract ProxyTaskProgress GetStatus();

        public abstract Guid Start(TaskBoard taskboard);

        public abstract ValueTask<bool> CancelAsync();

        protected abstract void SaveProgress(ProxyTaskProgress progress);
    }

    public abstract class ProxyTask<T> : ProxyTask where T : Task
    {
        public T RunningTask { get; set; }

        protected abstract T Execute(IProgress<ProxyTaskProgress> progress, CancellationToken token);

        /// <summary>
        /// Start must run before CancelAsync, GetStatus or any result call, since it sets
        /// RunningTask, CancellationToken and the board used for warnings.
        /// </summary>
        public override Guid Start(TaskBoard taskboard)
        {
            _taskBoard = taskboard;
            InitializeProgress();
            CancellationToken = new CancellationTokenSource();
            var progressReporter = new Progress<ProxyTaskProgress>(SaveProgress);
            // Progress<T> calls SaveProgress on the captured synchronization context or the thread
            // pool, so Progress can change after Report returns, on another thread.
            RunningTask = Execute(progressReporter, CancellationToken.Token);
            // The id is assigned only after Execute has returned its task, so code that runs
            // synchronously inside Execute still sees Guid.Empty.
            UniqueIdentifier = Guid.NewGuid();
            return UniqueIdentifier;
        }

        public override async ValueTask<bool> CancelAsync()
        {
            CancellationToken.Cancel();
            // WhenAny does not rethrow a fault, so a job that faulted during the wait still counts
            // as stopped and gives true.
            var finishedTask = await Task.WhenAny(RunningTask, Task.Delay(ProxyCancellationTimeout));
            if (finishedTask != RunningTask)
            {
                _taskBoard._monitor.Warning($"Task with id {UniqueIdentifier} of type {GetType().Name} could not be stopped within timeout {ProxyCancellationTimeout}");
                return false;
            }

            return true;
        }

        public override ProxyTaskProgress GetStatus()
        {
            // The stored progress object itself is updated and returned, not a copy; when faulted,
            // the task's AggregateException is attached.
            var progress = Progress;
            progress.TaskStatus = RunningTask.Status;
            if (RunningTask.Status == TaskStatus.Faulted)
            {
                progress.Exceptions = RunningTask.Exception;
            }

            return progress;
        }

        protected override void SaveProgress(ProxyTaskProgress progress)
        {
            Progress = progress;
        }
    }

    public abstract class ProxyTaskFireAndForget : ProxyTask<Task>
    {
        /// <summary>
        /// IsCompleted is already true for cancelled and faulted tasks, so any finished job can be
        /// removed.
        /// </summary>
        public override bool CanBeRemovedFromTaskBoard => RunningTask.IsCanceled || RunningTask.IsCompleted || RunningTask.IsFaulted;
    }

    public abstract class ProxyTaskWithResult<T> : ProxyTask<Task<T>>
    {
        public bool ResultHasBeenRetrieved { get; set; }

        public virtual async Task<T> WaitForResultAsync(TimeSpan? timeout = null)
        {
            if (timeout.HasValue)
            {
                // With a timeout, an unfinished job is cancelled and default is returned; without
                // one, the wait has no limit.
                var finishedTask = await Task.WhenAny(RunningTask, Task.Delay(timeout.Value));
                if (finishedTask == RunningTask)
                {
                    ResultHasBeenRetrieved = true;
                    return await RunningTask;
                }

                await CancelAsync();
                return default;
            }

            ResultHasBeenRetrieved = true;
            return await RunningTask;
        }

        public bool TryGetResult(out T result)
        {
            result = default;
            if (RunningTask.IsCompleted)
            {
                // IsCompleted also holds for faulted or cancelled tasks; then GetResult throws
                // their exception instead of returning false.
                result = RunningTask.GetAwaiter().GetResult();
                ResultHasBeenRetrieved = true;
                return true;
            }

            return false;
        }

        public override bool CanBeRemovedFromTaskBoard
        {
            get
            {
                // A failed or cancelled job has no result to collect, so it can be removed at
                // once; a successful one waits until the result has been read.
                if (RunningTask.IsCanceled || RunningTask.IsFaulted)
                {
                    return true;
                }

                if (RunningTask.IsCompleted && ResultHasBeenRetrieved)
                {
                    return true;
                }

                return false;
            }
        }
    }

    internal class TransferFileToProxyTask : ProxyTaskWithResult<TransferFileToProxyResult>
    {
        private readonly TransferFileCommand _command;

        public TransferFileToProxyTask(TransferFileCommand command)
        {
            _command = command;
        }

        protected override async Task<TransferFileToProxyResult> Execute(IProgress<ProxyTaskProgress> progressReporter, CancellationToken token)
        {
	        // Downloads the file at the command's source URL and writes it to the locally resolved
	        // destination, giving that path as the result.
	        string resolvedPath = LocalPathResolver.ResolvePath(_command.DestinationPath);


			using var client = new HttpClient();
	        using var request = new HttpRequestMessage(HttpMethod.Get, _command.FileToTransfer);

	        // A non-success HTTP status throws here, which faults RunningTask; GetStatus then
	        // reports the exception.
	        var response = await client.SendAsync(request);
	        response.EnsureSuccessStatusCode();
	        using var contentStream = await response.Content.ReadAsStreamAsync();
            using var md5 = System.Security.Cryptography.MD5.Create();
	        // File.Create overwrites any existing file at the resolved path.
	        await using var file = File.Create(resolvedPath);
	        await contentStream.CopyToAsync(file);

	        await file.FlushAsync();

	        return new TransferFileToProxyResult
        	{
		        LocalPathOfFile = resolvedPath
	        };
        }

        protected override void InitializeProgress()
        {
	        Progress = new TransferFileToProxyTaskProgess(GetType().Name);
        }
    }


    internal class TransferFileToProxyResult
    {
        public string LocalPathOfFile { get; set; }
    }
}
