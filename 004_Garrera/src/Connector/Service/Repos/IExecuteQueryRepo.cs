/*
 * Contract for running a query; it reuses the stored procedure command and reply types, and passes
 * the reply back as an out parameter.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;

namespace Garrera.Connector.Service.Repos
{
    public interface IExecuteQueryRepo
    {
        void ExecuteQuery(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply);
    }
}
