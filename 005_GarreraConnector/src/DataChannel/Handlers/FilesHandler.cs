/*
 * Carries out two file commands and reports each outcome in a reply object, including how long the
 * work took. MoveFile works synchronously on the local file system: it checks that the source
 * exists, picks a branch according to whether the target is already taken, moves the file, and
 * then switches the moved file to inherit permissions from its new folder. TransferFile does no
 * file work itself: it hands the command to the task board as a task and waits for that task's
 * result. Each call logs its request through the monitor before doing anything else.
 */
using CloudContracts.Garrera5Commands;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Processing;
using Garrera.Gateway.CloudIntegration.Processing.Exceptions;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace Garrera.Connector.DataChannel.Handlers
{
    class FilesHandler : IFilesHandler
    {
        /// <summary>
        /// Shared task runner, used only by TransferFile to run the transfer as a task.
        /// </summary>
        private readonly TaskBoard _taskBoard;
        private readonly IProxyMonitor _monitor;
        /// <summary>
        /// Both collaborators are injected and kept for the handler's lifetime.
        /// </summary>
        public FilesHandler(TaskBoard taskBoard, IProxyMonitor monitor)
        {
            _taskBoard = taskBoard;
            _monitor = monitor;
        }

        public Task<MoveFileOnProxyCommandReply> MoveFile(MoveFileOnProxyCommand cmd)
        {
            _monitor.Request($"{nameof(FilesHandler)}.MoveFile called. Moving file {cmd.FileToMove} to {cmd.TargetLocationForFile}");

            // The numeric action from the command is cast straight to the enum, so the switch
            // below decides what each value does.
            var actionWhenFileAlreadyExists = (FileAlreadyExistsActions)cmd.ActionWhenTargetLocationAlreadyExists;

            // The reply starts out as a success, and each branch below clears these flags only for
            // the outcomes it reports as failures.
            var reply = new MoveFileOnProxyCommandReply { ExecutedSuccessfully = true };
            reply.FileWasSuccessfullyCopied = true;

            // Timing covers the whole move, including any renaming search and permission change.
            // If an exception is thrown, the elapsed time is never recorded.
            var timeMeasurement = Stopwatch.StartNew();

            if (!File.Exists(cmd.FileToMove))
            {
                throw new ArgumentException($"The file '{cmd.FileToMove}', that should be moved does not exists does not exist.");
            }
            else
            {
                if (File.Exists(cmd.TargetLocationForFile))
                {
                    switch (actionWhenFileAlreadyExists)
                    {
                        case FileAlreadyExistsActions.Overwrite:
                            try
                            {
                                File.Delete(cmd.TargetLocationForFile);
                                File.Move(cmd.FileToMove, cmd.TargetLocationForFile);
                                var fileInfo = new FileInfo(cmd.TargetLocationForFile);
                                var fileSecurity = fileInfo.GetAccessControl(AccessControlSections.None);
                                // Turns protection off without keeping the explicit rules, so the
                                // moved file takes its access rules from the target folder instead
                                // of the ones it carried from the source.
                                fileSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                                fileInfo.SetAccessControl(fileSecurity);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                reply.ExecutedSuccessfully = false;
                                reply.FileWasSuccessfullyCopied = false;
                                reply.FileNotCopiedReason = "Not enough permissions on target folder";
                                break;
                            }

                            reply.LocationOfFile = cmd.TargetLocationForFile;
                            break;
                        // The source file stays where it is. ExecutedSuccessfully stays true while
                        // FileWasSuccessfullyCopied is false, so a caller can tell that a file was
                        // skipped from a command that failed.
                        case FileAlreadyExistsActions.Ignore:
                            reply.FileWasSuccessfullyCopied = false;
                            reply.FileNotCopiedReason = "There was already an existent file on the target location.";
                            break;
                        case FileAlreadyExistsActions.CreateNew:

                            // file exists and should not be overwritten. create new name: filename (n).ext
                            string folder = Path.GetDirectoryName(cmd.TargetLocationForFile);
                            string filename = Path.GetFileNameWithoutExtension(cmd.TargetLocationForFile);
                            string ext = Path.GetExtension(cmd.TargetLocationForFile);
                            var newValidFilename = string.Empty;
                            // Candidate names start at 1. If report.pdf and report (1).pdf both
                            // exist, the loop tries report (1).pdf, then report (2).pdf, finds the
                            // second one free, and stops there.
                            int i = 1;
                            do
                            {
                                var newFileName = $"{filename} ({i}){ext}";
                                newValidFilename = Path.Combine(folder, newFileName);

                                // Stops the counter before it could overflow, and turns an endless
                                // supply of taken names into an exception.
                                if (i == int.MaxValue)
                                {
                                    reply.ExecutedSuccessfully = false;
                                    throw new ApplicationException("The maximum number has been reached");
                                }

                                i++;
                            } while (File.Exists(newValidFilename));

                            try
                            {
                                // Another process could create the chosen name between the last
                                // exists check and this move.
                                File.Move(cmd.FileToMove, newValidFilename);
                                var fileInfo = new FileInfo(newValidFilename);
                                var fileSecurity = fileInfo.GetAccessControl(AccessControlSections.None);
                                fileSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                                fileInfo.SetAccessControl(fileSecurity);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                reply.ExecutedSuccessfully = false;
                                reply.FileWasSuccessfullyCopied = false;
                                reply.FileNotCopiedReason = "Not enough permissions on target folder";
                                break;
                            }

                            reply.LocationOfFile = newValidFilename;
                            break;
                        case FileAlreadyExistsActions.ReturnErrorOccurered:
                            // Unlike the Ignore case, this outcome reaches the caller as an
                            // exception instead of a flag in the reply.
                            throw new FileAlreadyExistsOnTargetLocationException($"A file already exists on the target location: '{cmd.TargetLocationForFile}'");

                    }

                }
                else
                {
                    // make sure the directories exists and then.
                    // move (is copy and than delete on network paths)
                    try
                    {
                        // CreateDirectory does nothing if the folder already exists, so it is safe
                        // to call every time before the move.
                        Directory.CreateDirectory(Path.GetDirectoryName(cmd.TargetLocationForFile));
                        File.Move(cmd.FileToMove, cmd.TargetLocationForFile);
                        var fileInfo = new FileInfo(cmd.TargetLocationForFile);
                        var fileSecurity = fileInfo.GetAccessControl(AccessControlSections.None);
                        fileSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                        fileInfo.SetAccessControl(fileSecurity);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        reply.ExecutedSuccessfully = false;
                        reply.FileWasSuccessfullyCopied = false;
                        reply.FileNotCopiedReason = "Not enough permissions on target folder";
                    }

                    reply.LocationOfFile = cmd.TargetLocationForFile;
                }
            }

            timeMeasurement.Stop();
            // The elapsed time is stored in the handler statistics of the reply object.
            reply.Statistics.HandlerStats.FileMoveToOtherLocationTime = timeMeasurement.Elapsed;

            // All the work above has already finished, so the reply is wrapped in a completed
            // task.
            return Task.FromResult(reply);
        }

        public async Task<TransferFileCommandReply> TransferFile(TransferFileCommand cmd)
        {
            _monitor.Request($"{nameof(FilesHandler)}.TransferFile called. Downloading file {cmd.FileToTransfer} to {cmd.DestinationPath}");
            var reply = new TransferFileCommandReply();

            // use StopWatch to measure time spend inside command
            var timeMeasurement = Stopwatch.StartNew();
            // The command is wrapped in a task so that the task board runs the actual download.
            var task = new TransferFileToProxyTask(cmd);
            _taskBoard.RunTask(task);
            // Waits until the task produces its result. Any fault the task reports while waiting
            // comes out of this await before the reply is filled in.
            var res = await task.WaitForResultAsync();
            timeMeasurement.Stop();

            // Success is set only once the awaited result has come back, and the local path is
            // taken from that result.
            reply.ExecutedSuccessfully = true;
            reply.LocalPathOfFile = res.LocalPathOfFile;

            // set time measurement in reply
            reply.Statistics.HandlerStats.FileDownloadTime = timeMeasurement.Elapsed;

            return reply;
        }

    }
}
