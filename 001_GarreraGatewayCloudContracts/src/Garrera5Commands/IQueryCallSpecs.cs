/*
 * Read-only contract describing a query call. It covers the name, SQL from and where clauses, API
 * filter and order expressions, and custom-field and vrije rubrieken settings. It also covers skip
 * and take limits, parameters, columns, ordering, the result shape and nested detail groups. Every
 * member is a getter, so implementers decide how the values are filled.
 */
using System.Collections.Generic;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public interface IQueryCallSpecs
    {
        string Name { get; }
        string SQLQueryFromClause { get; }
        string SQLQueryWhereClause { get; }
        string ApiFilterExpression { get; }
        string ApiOrderExpression { get; }
        int ApiGeneration { get; }
        CustomFieldsDescriptor CustomFields { get; }

        //vrije rubrieken
        string VrijeRubriekenApiName { get; }
        string VrijeRubriekenTableId { get; }

        string VrijeRubriekenGroupId { get; }
        /// <summary>
        /// Says where the group id is read; Direct is the same value as None.
        /// </summary>
        VrijeRubriekGroupSource VrijeRubriekenGroupIdSource { get; }
        string VrijeRubriekenSubGroupId { get; }
        VrijeRubriekGroupSource VrijeRubriekenSubGroupIdSource { get; }
        string VrijeRubriekenRecordId { get; }

        // skip take paging
        SkipAndTakeDescriptor Limits { get; }

        List<ProxyStoredProcParam> Parameters { get; }
        List<QueryColumn> Columns { get; }
        List<OrderByDescriptor> OrderBy { get; }

        bool ScaleSingle { get; }
        ResultType Result { get; }
        List<NestedCallGroup> Details { get; }
    }
}
