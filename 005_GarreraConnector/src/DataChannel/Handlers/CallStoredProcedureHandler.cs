/*
 * Serves two data-channel requests: running a stored procedure and running a query. Each call
 * builds a new repository and hands it the database context and command, and the repository fills
 * the reply through an out parameter. A new GUID ties the start and completion log lines of one
 * call together. A failure is logged with the command text and rethrown. On success the input is
 * logged next to either the serialized result or the failure message, and the reply is wrapped in
 * an already completed task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CloudContracts.Garrera5Commands;
using Garrera.Connector.Context;
using Garrera.Connector.Repos;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;

namespace Garrera.Connector.DataChannel.Handlers
{
    internal class CallStoredProcedureHandler : IStoredProcedureHandler
    {
        /// <summary>
        /// These services are only held to be passed into the per-call repositories. ExecuteQuery
        /// passes all of them, while CallStoredProcedure passes only the factory, the locks, the
        /// user-rights cache, the monitor and the context.
        /// </summary>
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly IVrijeRubriekenCacheService _vrijeRubriekenService;
        private readonly IVrijeRubriekenCacheServiceV2 _vrijeRubriekenService2;
        private readonly IVastegegevensCacheService _vastegegevensCacheService;
        private readonly IProxyMonitor _monitor;
        private readonly IImageResizer _imageResizer;
        private readonly IContext _context;
        private readonly DataChannelFromConnectorToPuerto _dataChannelToPuerto;

        public CallStoredProcedureHandler(
            IRepositoryFactory repositoryFactory,
            IAdministratieLocks administratieLocks,
            IGarreraUserRightsCacheService userRightsCacheService,
            IVrijeRubriekenCacheService vrijeRubriekenService,
            IVrijeRubriekenCacheServiceV2 vrijeRubriekenService2,
            IVastegegevensCacheService vastegegevensCacheService,
            IProxyMonitor monitor,
            IImageResizer imageResizer,
            IContext context,
            DataChannelFromConnectorToPuerto dataChannelToPuerto)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _vrijeRubriekenService = vrijeRubriekenService;
            _vrijeRubriekenService2 = vrijeRubriekenService2;
            _vastegegevensCacheService = vastegegevensCacheService;
            _monitor = monitor;
            _imageResizer = imageResizer;
            _context = context;
            _dataChannelToPuerto = dataChannelToPuerto;
        }

        public Task<CallStoredProcedureReply> CallStoredProcedure(CallStoredProcedureCommand command, CallDatabaseContext context)
        {
            // The same GUID appears in the started and completed lines, so the two can be matched
            // when calls interleave in the log.
            var actionGuid = Guid.NewGuid();
            var timer = Stopwatch.StartNew();

            _monitor.Request($"Request-id: {actionGuid}, {nameof(CallStoredProcedure)} started. Command: {command.Name}");

            var repo = new CallStoredProcedureRepo(_repositoryFactory, _administratieLocks, _userRightsCacheService, _monitor, _context);
            CallStoredProcedureReply reply = null;
            // The command text is captured before execution, so the failure log can show the input
            // even when the call throws.
            var commandString = command.ToString();

            try
            {
                repo.ExecuteStoredProcedure(context, command, out reply);
            }
            catch (Exception ex)
            {
                _monitor.ExceptionThrown(ex, $"{nameof(CallStoredProcedureHandler)} failed. \n\tCommand: {command.Name} \n\tInput: {commandString}");
                // The bare throw keeps the original stack trace, so the caller receives the
                // exception rather than a failed reply.
                throw;
            }
            finally
            {
                // Stopping the timer in finally ends timing on both paths, but the duration is
                // only logged when the call returns normally.
                timer.Stop();
            }

            // On success the log shows the serialized result, or an empty value when SerialResult
            // is null; otherwise it shows Melding, the repository's failure text.
            var replyString = reply.ExecutedSuccessfully ? reply.SerialResult?.ToString() : reply.Melding;
            _monitor.Request($"Request-id: {actionGuid}, {nameof(CallStoredProcedure)} completed. Command: {command.Name}, duration: {timer.ElapsedMilliseconds}ms");
            _monitor.Verbose($"Input: {commandString} {Environment.NewLine}\tOutput: {replyString}");
            return Task.FromResult(reply);
        }

        public Task<CallStoredProcedureReply> ExecuteQuery(CallStoredProcedureCommand command, CallDatabaseContext context)
        {
            var actionGuid = Guid.NewGuid();
            _monitor.Request($"Request-id: {actionGuid}, {nameof(ExecuteQuery)} started. Command: {command.Name}");

            // Unlike CallStoredProcedure, the query repository also receives both VrijeRubrieken
            // caches, the Vastegegevens cache, the image resizer and the Puerto data channel.
            var repo = new ExecuteQueryRepo(_repositoryFactory, _administratieLocks, _userRightsCacheService, _vrijeRubriekenService, _vrijeRubriekenService2, _vastegegevensCacheService, _monitor, _imageResizer, _context, _dataChannelToPuerto);
            CallStoredProcedureReply reply = null;
            var commandString = command.ToString();

            try
            {
                repo.ExecuteQuery(context, command, out reply);
            }
            catch (Exception ex)
            {
                _monitor.ExceptionThrown(ex, $"{nameof(ExecuteQuery)} failed. \n\tCommand: {command.Name} \n\tInput: {commandString}");
                throw;
            }

            // There is no timer on this path, so the completion line carries no duration.
            var replyString = reply.ExecutedSuccessfully ? reply.SerialResult?.ToString() : reply.Melding;
            _monitor.Request($"Request-id: {actionGuid}, {nameof(ExecuteQuery)} completed. Command: {command.Name}");
            _monitor.Verbose($"Input: {commandString} {Environment.NewLine}\tOutput: {replyString}");
            return Task.FromResult(reply);
        }
    }
}
