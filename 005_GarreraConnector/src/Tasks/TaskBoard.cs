/*
 * Holds the started ProxyTask instances by their id, so callers can poll their status, cancel them
 * one by one or all together, and clear finished ones. A job is added only after Start has given
 * it its id. Polling reports every job and drops those that say they can be removed.
 */
using System.Collections.Concurrent;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Connector.Tasks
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
			// Start generates a new Guid for each job, so Add does not meet an existing key in
			// practice.
			var taskid = proxyTaskToRun.Start(this);
			_tasks.Add(taskid, proxyTaskToRun);

			return taskid;
		}

		public Dictionary<Guid, ProxyTask> RunningTasks => _tasks;

		public Dictionary<Guid, ProxyTaskProgress> GetStatusOfAllRunningTasksAndRemoveThemFromTaskBoard()
		{
			var progressDict = new Dictionary<Guid, ProxyTaskProgress>();

			IList<Guid> taskIdsToRemove = new List<Guid>();
			foreach (var task in _tasks)
			{
				progressDict.Add(task.Key, task.Value.GetStatus());
				if (task.Value.CanBeRemovedFromTaskBoard)
					taskIdsToRemove.Add(task.Key);
			}

			// Removal waits for a second loop because changing a Dictionary while enumerating it
			// throws InvalidOperationException.
			foreach (var taskId in taskIdsToRemove)
			{
				_tasks.Remove(taskId);
			}

			return progressDict;
		}

		public async Task StopAllRunningTasksAsync()
		{
			var cancelTasks = new List<ValueTask<bool>>();
			foreach (var runningTask in _tasks.Values)
			{
				cancelTasks.Add(runningTask.CancelAsync());
			}

			// All cancellations run at the same time, so the total wait is about the slowest
			// single timeout (10 seconds by default), not their sum; the jobs stay on the board
			// afterwards.
			await Task.WhenAll(cancelTasks.Select(t => t.AsTask()).ToArray());
		}

		public async Task StopAllRunningTasksExceptThisOneAsync(Guid taskId)
		{
			var cancelTasks = new List<ValueTask<bool>>();

			var allTasksThatAreNotCurrenly = _tasks.Where(x => x.Key != taskId).Select(x => x.Value);

			foreach (var runningTask in allTasksThatAreNotCurrenly)
			{
				cancelTasks.Add(runningTask.CancelAsync());
			}

			await Task.WhenAll(cancelTasks.Select(t => t.AsTask()).ToArray());
		}

		public async ValueTask<bool> TryCancelTaskAsync(Guid taskId)
		{
			if (_tasks.TryGetValue(taskId, out var task))
			{
				// The job is removed even when CancelAsync reports that it did not stop within its
				// timeout; an unknown id gives false.
				await task.CancelAsync();
				_tasks.Remove(taskId);
				return true;
			}

			return false;
		}
	}
}
