/*
 * Runs stored-procedure and query commands against a database and logs each call through the
 * monitor. Both public methods follow the same path: log the start, build a fresh repo for the
 * call, turn the command into a string once, run the repo call synchronously and wrap its reply in
 * a completed task. If the repo throws, the failure is logged with the command name and input,
 * then rethrown. Otherwise the output is logged: the serial result on success, the message on
 * failure. The cache services and locks are held only to be passed into each new repo.
 */
using System;
using System.Threading.Tasks;
using Garrera.Connector.Service.Repos;
using Garrera.Connector.Service.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service.Handlers;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service.Services;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class CallStoredProcedureHandler : IStoredProcedureHandler
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        /// <summary>
        /// Used only by ExecuteQuery; CallStoredProcedure builds its repo without the vrije
        /// rubrieken and vastegegevens caches.
        /// </summary>
        private readonly IVrijeRubriekenCacheService _vrijeRubriekenService;
        private readonly IVastegegevensCacheService _vastegegevensCacheService;
        private readonly IProxyMonitor _monitor;

        public CallStoredProcedureHandler(IRepositoryFactory repositoryFactory, IAdministratieLocks administratieLocks, IGarreraUserRightsCacheService userRightsCacheService, IVrijeRubriekenCacheService vrijeRubriekenService, IVastegegevensCacheService vastegegevensCacheService , IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _vrijeRubriekenService = vrijeRubriekenService;
            _vastegegevensCacheService = vastegegevensCacheService;
            _monitor = monitor;
        }

        /// <summary>
        /// The work is synchronous, so the returned task is already complete when the method
        /// returns. Callers cannot overlap the repo call with other work.
        /// </summary>
        public Task<CallStoredProcedureReply> CallStoredProcedure(CallStoredProcedureCommand command, CallDatabaseContext context)
        {
            _monitor.Request("CallStoredProcedure started. Command: " + command.Name);
         
            // A new repo is built on every call. No repo state is carried from one command to the
            // next.
            var repo = new CallStoredProcedureRepo(_repositoryFactory, _administratieLocks, _userRightsCacheService, _monitor);
            CallStoredProcedureReply reply = null;
            // The string is built once, before execution, and reused for both the failure log and
            // the verbose success log.
            var input = command.ToString(); // ok for logging ;-) 
            string output;

            try
            {
                // The repo supplies the reply through the out parameter. The lines after the try
                // block read it without a null check.
                repo.ExecuteStoredProcedure(context, command, out reply);
            }
            catch (Exception e)
            {
                _monitor.ExceptionThrown(e, "CallStoredProcedureHandler failed. " +
                                            "\n\tCommand: " + command.Name +
                                            " \n\tInput: " + input);
                // The bare throw rethrows the original exception with its stack trace intact,
                // after the context has been logged.
                throw;
            }

            // Example: a reply with ExecutedSuccessfully false logs its Melding as output. On
            // success the SerialResult is logged, or null if there is none.
            output = reply.ExecutedSuccessfully ? reply.SerialResult?.ToString() : reply.Melding;
            _monitor.Request("CallStoredProcedure completed. Command: " + command.Name);
            _monitor.Verbose("Input: " + input + " \n\tOutput: " + output);
            return Task.FromResult(reply);
        }

        public Task<CallStoredProcedureReply> ExecuteQuery(CallStoredProcedureCommand command, CallDatabaseContext context)
        {
            _monitor.Request("ExecuteQuery started. Command: " + command.Name);

            // Differs from CallStoredProcedure only in its repo, which also receives the vrije
            // rubrieken and vastegegevens cache services.
            var repo = new ExecuteQueryRepo(_repositoryFactory, _administratieLocks, _userRightsCacheService, _vrijeRubriekenService,_vastegegevensCacheService, _monitor);
            CallStoredProcedureReply reply = null;
            var input = command.ToString(); // ok for logging ;-) 
            string output;

            try
            {
                repo.ExecuteQuery(context, command, out reply);
            }
            catch (Exception e)
            {
                _monitor.ExceptionThrown(e, "CallStoredProcedureHandler failed. " +
                    "\n\tCommand: " + command.Name +
                    " \n\tInput: " + input);
                throw;
            }

            output = reply.ExecutedSuccessfully ? reply.SerialResult?.ToString() : reply.Melding;
            _monitor.Request("ExecuteQuery completed. Command: " + command.Name);
            _monitor.Verbose("Input: " + input + " \n\tOutput: " + output);
            return Task.FromResult(reply);
        }
    }
}
