/*
 * Watches a parent process and cancels a token when that process ends, so other code can stop on
 * CancellationToken. WatchProcess must be called once to begin watching. A process id of -1 turns
 * watching off, and the token then never cancels. If the process is already gone, the token is
 * cancelled at once.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading;

namespace Garrera.Connector.Services
{
    internal class ProcessEndWatcher : IProcessEndWatcher
    {
        private int _processId;
        private readonly ILogger<ProcessEndWatcher> _logger;
        private CancellationTokenSource _parentProcessKilledCancellationSource = new CancellationTokenSource();

        public delegate ProcessEndWatcher Factory(int processId);

        public ProcessEndWatcher(int processId, ILogger<ProcessEndWatcher> logger)
        {
            _processId = processId;
            _logger = logger;
        }

        public CancellationToken CancellationToken => _parentProcessKilledCancellationSource.Token;

        public void WatchProcess()
        {
            // With -1 nothing is subscribed, so CancellationToken stays uncancelled for as long as
            // this instance lives.
            if (_processId != -1)
            {
                void ParentExited()
                {
                    _logger.LogWarning("Parent process {parentProcessId} has exited, this application will therefor shutdown", _processId);
                    _parentProcessKilledCancellationSource.Cancel(); 
                }

                Process parentProcess = null;
                try
                {
                    parentProcess = Process.GetProcessById(_processId);
                }
                catch (ArgumentException)
                {
                    // The parent process has already exited, so shut down as if it exited now.
                    ParentExited();
                }
                if (parentProcess != null)
                {
                    // Exited is only raised when EnableRaisingEvents is true, so it must be set
                    // before the handler can ever fire.
                    parentProcess.EnableRaisingEvents = true;
                    parentProcess.Exited += (s, e) => ParentExited();
                }
            }

        }
    }
}
