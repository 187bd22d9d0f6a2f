/*
 * Moves files on the local machine and downloads files to it. MoveFile checks that the source
 * exists, then decides what to do when the target is already present, according to the action in
 * the command. Every path that returns a reply goes through FinishMove, which stops the shared
 * stopwatch and records the elapsed move time. After each move, the file's access rules are set to
 * inherit from its new folder. Permission errors become a failed reply; other I/O errors
 * propagate. TransferFile hands the download to the TaskBoard and waits for the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Processing;
using Garrera.Gateway.CloudIntegration.Processing.Exceptions;
using Garrera.Gateway.CloudIntegration.Processing.Interfaces;
using Garrera.Proxy.Service.Tasks;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class FilesHandler : IFilesHandler
    {
        /// <summary>
        /// Shared runner for background tasks. Only TransferFile uses it here.
        /// </summary>
        private readonly TaskBoard _taskBoard;
        private readonly IProxyMonitor _monitor;

        public FilesHandler(TaskBoard taskBoard, IProxyMonitor monitor)
        {
            _taskBoard = taskBoard;
            _monitor = monitor;
        }

        public Task<MoveFileOnProxyCommandReply> MoveFile(MoveFileOnProxyCommand cmd)
        {
            _monitor.Request(
                $"FilesHandler.MoveFile called. Moving file {cmd.FileToMove} to {cmd.TargetLocationForFile}");
            // The command carries the action as a number. It is cast straight to the enum without
            // validation.
            var action = (FileAlreadyExistsActions) cmd.ActionWhenTargetLocationAlreadyExists;

            // The reply starts out successful; each failure branch below clears the flags it
            // needs.
            var reply = new MoveFileOnProxyCommandReply {ExecutedSuccessfully = true, FileWasSuccessfullyCopied = true};
            var timeMeasurement = Stopwatch.StartNew();
            // A missing source file is thrown as an ArgumentException rather than returned as a
            // failed reply.
            if (!File.Exists(cmd.FileToMove))
            {
                throw new ArgumentException("The file '" + cmd.FileToMove +
                                            "', that should be moved does not exists does not exist.");
            }

            if (File.Exists(cmd.TargetLocationForFile))
            {
                switch (action)
                {
                    // The existing target is deleted first, because File.Move does not overwrite a
                    // file that is already there.
                    case FileAlreadyExistsActions.Overwrite:
                        try
                        {
                            File.Delete(cmd.TargetLocationForFile);
                            File.Move(cmd.FileToMove, cmd.TargetLocationForFile);
                            var fInfo = new FileInfo(cmd.TargetLocationForFile);
                            // After a move the file keeps the ACL it had at its old location.
                            // Turning off protection lets the target folder's inherited rules
                            // apply to it.
                            var fSecurity = fInfo.GetAccessControl(AccessControlSections.None);
                            fSecurity.SetAccessRuleProtection(false, false);
                            fInfo.SetAccessControl(fSecurity);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Only UnauthorizedAccessException is turned into a failed reply. Any
                            // other exception leaves the method.
                            reply.ExecutedSuccessfully = false;
                            reply.FileWasSuccessfullyCopied = false;
                            reply.FileNotCopiedReason = "Not enough permissions on target folder";
                            return FinishMove(reply, timeMeasurement);
                        }

                        reply.LocationOfFile = cmd.TargetLocationForFile;
                        return FinishMove(reply, timeMeasurement);
                    // Skip still reports ExecutedSuccessfully true. Only FileWasSuccessfullyCopied
                    // is false, together with the reason.
                    case FileAlreadyExistsActions.Skip:
                        reply.FileWasSuccessfullyCopied = false;
                        reply.FileNotCopiedReason = "There was already an existent file on the target location.";
                        return FinishMove(reply, timeMeasurement);
                    // Example: if C:\out\report.pdf exists, the loop tries C:\out\report (1).pdf,
                    // then report (2).pdf, and so on, stopping at the first name that does not
                    // exist.
                    case FileAlreadyExistsActions.Rename:

                        var folder = Path.GetDirectoryName(cmd.TargetLocationForFile);
                        var filenameWithoutExtention = Path.GetFileNameWithoutExtension(cmd.TargetLocationForFile);
                        var extention = Path.GetExtension(cmd.TargetLocationForFile);

                        var targetLocationForFile = string.Empty;
                        var attempt = 1;
                        do
                        {
                            var filename = $"{filenameWithoutExtention} ({attempt}){extention}";
                            targetLocationForFile = Path.Combine(folder, filename);

                            // Stops the loop before attempt++ can overflow past Int32.MaxValue.
                            // The method then throws instead of returning a reply.
                            if (attempt == Int32.MaxValue)
                            {
                                reply.ExecutedSuccessfully = false;
                                throw new ApplicationException("The maximum number has been reached");
                            }

                            attempt++;
                        } while (File.Exists(targetLocationForFile));

                        try
                        {
                            File.Move(cmd.FileToMove, targetLocationForFile);
                            var fInfo = new FileInfo(targetLocationForFile);
                            var fSecurity = fInfo.GetAccessControl(AccessControlSections.None);
                            fSecurity.SetAccessRuleProtection(false, false);
                            fInfo.SetAccessControl(fSecurity);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            reply.ExecutedSuccessfully = false;
                            reply.FileWasSuccessfullyCopied = false;
                            reply.FileNotCopiedReason = "Not enough permissions on target folder";
                            return FinishMove(reply, timeMeasurement);
                        }

                        // The reply reports the renamed path, not the requested target.
                        reply.LocationOfFile = targetLocationForFile;
                        return FinishMove(reply, timeMeasurement);
                    // The caller receives a typed exception instead of a failed reply.
                    case FileAlreadyExistsActions.Exception:
                        throw new FileAlreadyExistsOnTargetLocationException(
                            $"A file already exists on the target location: '{cmd.TargetLocationForFile}'");
                    // Actions with no case of their own return the initial successful reply
                    // without touching either file.
                    default:
                        return FinishMove(reply, timeMeasurement);
                }
            }
            try
            {
                // Creates the target folder and any missing parent folders, so File.Move has a
                // folder to move into.
                Directory.CreateDirectory(Path.GetDirectoryName(cmd.TargetLocationForFile));
                File.Move(cmd.FileToMove, cmd.TargetLocationForFile);
                var fInfo = new FileInfo(cmd.TargetLocationForFile);
                var fSecurity = fInfo.GetAccessControl(AccessControlSections.None);
                fSecurity.SetAccessRuleProtection(false, false);
                fInfo.SetAccessControl(fSecurity);
            }
            catch (UnauthorizedAccessException)
            {
                reply.ExecutedSuccessfully = false;
                reply.FileWasSuccessfullyCopied = false;
                reply.FileNotCopiedReason = "Not enough permissions on target folder";
            }

            reply.LocationOfFile = cmd.TargetLocationForFile;

            return FinishMove(reply, timeMeasurement);
        }

        /// <summary>
        /// Records the elapsed time in the reply statistics. The task it returns is already
        /// complete.
        /// </summary>
        private static Task<MoveFileOnProxyCommandReply> FinishMove(MoveFileOnProxyCommandReply reply, Stopwatch timeMeasurement)
        {
            timeMeasurement.Stop();
            reply.Statistics.HandlerStats.FileMoveToOtherLocationTime = timeMeasurement.Elapsed;
            return Task.FromResult(reply);
        }

        /// <summary>
        /// The stopwatch spans both queuing the transfer task on the TaskBoard and waiting for its
        /// result, so the recorded download time includes any queue wait.
        /// </summary>
        public async Task<TransferFileCommandReply> TransferFile(TransferFileCommand cmd)
        {
            _monitor.Request(
                $"{nameof(FilesHandler)}.TransferFile called. Downloading file {cmd.FileToTransfer} to {cmd.DestinationPath}");
            var reply = new TransferFileCommandReply();
            var timeMeasurement = Stopwatch.StartNew();
            var task = new TransferFileToProxyTask(cmd);
            _taskBoard.RunTask(task);

            var result = await task.WaitForResult();

            timeMeasurement.Stop();
            // Once a result arrives, the reply is marked successful and reports the local path
            // given by that result.
            reply.ExecutedSuccessfully = true;
            reply.LocalPathOfFile = result.LocalPathOfFile;
            reply.Statistics.HandlerStats.FileDownloadTime = timeMeasurement.Elapsed;
            return reply;
        }
    }
}
