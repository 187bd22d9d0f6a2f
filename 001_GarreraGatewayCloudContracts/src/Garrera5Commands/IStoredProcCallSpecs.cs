/*
 * Read-only contract for a stored procedure call: its name, from clause, parameters, result type
 * and nested detail groups.
 */
using System.Collections.Generic;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public interface IStoredProcCallSpecs
    {
        string Name { get; }
        string SQLQueryFromClause { get; }
        List<ProxyStoredProcParam> Parameters { get; }

        ResultType Result { get; }                                
        List<NestedCallGroup> Details { get; }        
    }
}
