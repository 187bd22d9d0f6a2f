/*
 * Executes a stored procedure command within a database call context and returns the result
 * through the out reply.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;

namespace Garrera.Connector.Repos
{
    public interface ICallStoredProcedureRepo
    {
        void ExecuteStoredProcedure(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply);

    }
}
