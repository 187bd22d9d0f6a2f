/*
 * Contract for running a stored procedure command inside a database call context, with the reply
 * passed back as an out parameter.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;


namespace Garrera.Connector.Service.Repos
{
    public interface ICallStoredProcedureRepo
    {
        void ExecuteStoredProcedure(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply);
    }
}
