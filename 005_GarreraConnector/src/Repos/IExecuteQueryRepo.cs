/*
 * Runs a query described by a stored procedure command within a database call context, returning
 * the result through an out reply.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;

namespace Garrera.Connector.Repos
{
    public interface IExecuteQueryRepo
    {
        void ExecuteQuery(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply);
    }
}
