/*
 * Tracks started proxy tasks by the Guid that their Start returns. Offers status collection, bulk
 * cancellation and cancellation by id. The tasks are held in a plain Dictionary, and this class
 * does no locking around it.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.TaskFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service.Handlers;
using Garrera.Proxy.Service.Repos;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garrera.Proxy.Service.Tasks
{
    public class TaskBoard
    {
        public readonly IProxyMonitor _monitor;
        private readonly Dictionary<Guid, ProxyTask> _tasks;

        public TaskBoard(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _tasks = new Dictionary<Guid, ProxyTask>();
        }

        public Guid RunTask(ProxyTask proxyTaskToRun)
        {
            // Start runs before Add, so Execute's synchronous part runs while the task is not yet
            // on the board.
            var id = proxyTaskToRun.Start(this);

            _tasks.Add(id, proxyTaskToRun);

            return id;
        }

        public Dictionary<Guid, ProxyTask> RunningTasks => _tasks;

        /// <summary>
        /// Every task's status is returned, but only tasks that report CanBeRemovedFromTaskBoard
        /// are removed. Removal happens after the loop because removing during enumeration would
        /// throw.
        /// </summary>
        public Dictionary<Guid, ProxyTaskProgress> GetStatusOfAllRunningTasksAndRemoveThemFromTaskBoard()
        {
            var result = new Dictionary<Guid, ProxyTaskProgress>();
            var runningTasksToRemove = new List<Guid>();
            foreach (var runningTask in _tasks)
            {
                result.Add(runningTask.Key, runningTask.Value.GetStatus());
                if(runningTask.Value.CanBeRemovedFromTaskBoard)
                {
                    runningTasksToRemove.Add(runningTask.Key); 
                }
            }

            foreach(var keyToRemove in runningTasksToRemove)
            {
                _tasks.Remove(keyToRemove);
            }

            return result;
        }


        public async Task StopAllRunningTasksAsync()
        {
            var taskList = new List<Task>();
            var runningTasks = _tasks.Values;
            foreach (var proxyTask in runningTasks)
            {
                taskList.Add(proxyTask.Cancel());
            }

            await Task.WhenAll(taskList.ToArray());
        }

        public async Task StopAllRunningTasksExceptThisOneAsync(Guid taskId)
        {
            // Cancel calls run concurrently, and this waits for all of them. Cancelled tasks stay
            // on the board until a status sweep removes them.
            var runningTasks = _tasks.Where(x => x.Key != taskId).Select(x => x.Value);
            var taskList = new List<Task>();
            foreach (var proxyTask in runningTasks)
            {
                taskList.Add(proxyTask.Cancel());
            }

            await Task.WhenAll(taskList.ToArray());
        }

        public async Task<bool> TryCancelTask(Guid taskId)
        {
            var foundTask = _tasks.TryGetValue(taskId, out var taskInQuestion);
            if(foundTask == false)
            {
                return false;
            }

            // The task is removed even when Cancel returns false because it did not stop in time.
            await taskInQuestion.Cancel();
            _tasks.Remove(taskId);

            return true;
        }

    }
}
