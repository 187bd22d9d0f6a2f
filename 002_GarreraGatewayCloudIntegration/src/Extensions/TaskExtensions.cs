/*
 * Adds timeouts to tasks by racing them against a Task.Delay. If the delay finishes first, a
 * TaskTimedOutException is thrown. Otherwise the delay is cancelled and the task's own result or
 * exception is passed on. A timeout only ends the wait: nothing here stops the watched task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Gateway.CloudIntegration.Extensions
{
    public static class TaskExtensions
    {
        public static async Task WithTimeout(this Task runningTask, int timeoutInSeconds)
        {
            await WithTimeout(runningTask, TimeSpan.FromSeconds(timeoutInSeconds));
        }
        public static async Task WithTimeout(this Task runningTask, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                // WhenAny returns whichever task completes first and never throws itself.
                // Comparing its result with runningTask decides which branch runs.
                if (await Task.WhenAny(runningTask, Task.Delay(timeout, timeoutCancellationTokenSource.Token)) == runningTask)
                {
                    // Cancelling the token ends the pending delay so its timer does not linger
                    // until the timeout expires.
                    timeoutCancellationTokenSource.Cancel();
                    // Awaiting the completed task again is what rethrows its exception or
                    // cancellation, because WhenAny does not surface them.
                    await runningTask;
                }
                else
                {
                    throw new TaskTimedOutException();
                }
            }
        }

        /// <summary>
        /// The seconds are converted with TimeSpan.FromSeconds, so 30 means a 30-second limit, as
        /// in the receive timeout used by the protocols.
        /// </summary>
        public static async Task<TV> WithTimeout<TV>(this Task<TV> runningTask, int timeoutInSeconds)
        {
            return await WithTimeout(runningTask, TimeSpan.FromSeconds(timeoutInSeconds));
        }

        public static async Task<TV> WithTimeout<TV>(this Task<TV> runningTask, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                if (await Task.WhenAny(runningTask, Task.Delay(timeout, timeoutCancellationTokenSource.Token)) == runningTask)
                {
                    timeoutCancellationTokenSource.Cancel();
                    return await runningTask;
                }

                throw new TaskTimedOutException();
            }
        }
    }

    /// <summary>
    /// Deriving from OperationCanceledException means handlers that catch cancellation also catch
    /// timeouts. The receive path relies on this by rethrowing it unchanged.
    /// </summary>
    [Serializable]
    public class TaskTimedOutException : OperationCanceledException
    {
        public TaskTimedOutException()
        {
        }

        public TaskTimedOutException(string message) : base(message)
        {
        }

        public TaskTimedOutException(string message, Exception inner) : base(message, inner)
        {
        }

        protected TaskTimedOutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public TaskTimedOutException(string message, Exception innerException, CancellationToken token) : base(message, innerException, token)
        {
        }

        public TaskTimedOutException(string message, CancellationToken token) : base(message, token)
        {
        }

        public TaskTimedOutException(CancellationToken token) : base(token)
        {
        }
    }

}
