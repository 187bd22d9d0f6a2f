/*
 * Defines the task lifecycle used by TaskBoard. Start stores the board, creates the progress
 * object and a cancellation source, calls Execute to obtain RunningTask, and then assigns a new
 * Guid. ProxyTaskWithResult adds awaiting or polling for a typed result, and the board may drop a
 * completed task only after its result was read. A ProxyTaskFireAndForget can be dropped as soon
 * as it ends. Progress reports replace the Progress object that GetStatus returns.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.TaskFrames;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Proxy.Service.Tasks
{
    


    public abstract class ProxyTaskWithResult<T> : ProxyTask<Task<T>>
    {
        public virtual async Task<T> WaitForResult(TimeSpan? timeout = null)
        {
            if(timeout.HasValue)
            {
                // If the delay finishes first, the task is cancelled and default(T) is returned,
                // which is null for reference results.
                var result = await Task.WhenAny(RunningTask, Task.Delay(timeout.Value));
                if(result == RunningTask)
                {
                    ResultHasBeenRetrieved = true;
                    return await RunningTask;
                }
                else
                {
                    await Cancel();
                    return default(T);
                }
            }
            
            ResultHasBeenRetrieved = true;
            return await RunningTask;
        }

        public bool TryGetResult(out T result)
        {
            result = default(T);
            // Only a successful completion counts; a faulted or cancelled task returns false here
            // without throwing.
            if (RunningTask.Status == TaskStatus.RanToCompletion)
            {
                result = RunningTask.GetAwaiter().GetResult();
                ResultHasBeenRetrieved = true;
                return true;
            }
            return false;
        }

        public bool ResultHasBeenRetrieved { get; set; } = false;

        /// <summary>
        /// Faulted and cancelled tasks can always be removed. A successful task stays until
        /// WaitForResult or TryGetResult has marked its result as read.
        /// </summary>
        public override bool CanBeRemovedFromTaskBoard => RunningTask.IsCanceled
                                                          || RunningTask.IsFaulted
                                                          || (RunningTask.IsCompleted && ResultHasBeenRetrieved);
    }

    public abstract class ProxyTaskFireAndForget : ProxyTask<Task>
    {
        public override bool CanBeRemovedFromTaskBoard => RunningTask.IsCanceled || RunningTask.IsCompleted || RunningTask.IsFaulted;
    }
    public abstract class ProxyTask<T> : ProxyTask where T : Task
    {
        public T RunningTask { get; set; }

        protected abstract T Execute(IProgress<ProxyTaskProgress> progress, CancellationToken token);

        public override async Task<bool> Cancel()
        {
            // Only signals the token, then waits up to ProxyCancellationTimeout (10 seconds by
            // default) for Execute to notice it. Returns false and logs a warning if the task is
            // still running after that.
            CancellationToken.Cancel();
            var result = await Task.WhenAny(RunningTask, Task.Delay(ProxyCancellationTimeout));
            if (result != RunningTask)
            {
                _taskBoard._monitor.Warning($"Task with id {UniqueIdentifier} of type {GetType().Name} could not be stopped within timeout {ProxyCancellationTimeout}");
                return false;
            }
            else
            {
                return true;
            }
        }
        
        public override ProxyTaskProgress GetStatus()
        {
            var taskProgress = this.Progress;
            taskProgress.TaskStatus = RunningTask.Status;
            // GetStatus writes onto the same Progress instance it returns, and it attaches the
            // exception only when the task is faulted.
            if (RunningTask.Status == TaskStatus.Faulted)
            {
                taskProgress.Exceptions = RunningTask.Exception;
            }
            return taskProgress;
        }

        public override Guid Start(TaskBoard taskboard)
        {
            _taskBoard = taskboard;

            InitializeProgress();

            CancellationToken = new CancellationTokenSource();

            Progress<ProxyTaskProgress> progress = new Progress<ProxyTaskProgress>(SaveProgress);
            
            // Execute runs synchronously up to its first await before this returns.
            // UniqueIdentifier is assigned afterwards, so code in that part of Execute sees an
            // empty Guid.
            RunningTask = Execute(progress, CancellationToken.Token);

            UniqueIdentifier = Guid.NewGuid();

            return UniqueIdentifier;
        }

        protected override void SaveProgress(ProxyTaskProgress progress)
        {
            this.Progress = progress;
        }
    }

    public abstract class ProxyTask
    {
        protected TaskBoard _taskBoard;

        public Guid UniqueIdentifier { get; set; }
        public ProxyTaskProgress Progress { get; set; }
        public CancellationTokenSource CancellationToken { get; set; }
        protected TimeSpan ProxyCancellationTimeout = TimeSpan.FromSeconds(10);

        protected abstract void InitializeProgress();

        public abstract ProxyTaskProgress GetStatus();

        public abstract Guid Start(TaskBoard taskboard);

        public abstract bool CanBeRemovedFromTaskBoard { get; }

        public abstract Task<bool> Cancel();
   
        protected abstract void SaveProgress(ProxyTaskProgress progress);
    }
}
