/*
 * Describes one API call as a tree of levels, held in plain serializable objects. A top-level
 * CallStoredProcedureCommand holds its own SQL pieces, parameters, columns and ordering. Through
 * Details it holds any number of NestedCallGroup levels, each of which is again a full CallGroup
 * and may nest further. Column, parameter, ordering and limit descriptors hang off each level, and
 * small context classes carry the database name alongside a command. The only behaviour is JSON
 * output of a command and two suffix tests on parameter names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    /// <summary>
    /// One level of an API call: a stored procedure or a query, with its parameters, columns and
    /// nested levels (Details).
    /// </summary>
    public class CallGroup : IQueryCallSpecs, IStoredProcCallSpecs
    {
        public string Name { get; set; }
        public string SQLQueryFromClause { get; set; }
        public string SQLQueryWhereClause { get; set; }
        public string ApiFilterExpression { get; set; }
        public string ApiOrderExpression { get; set; }
        public int ApiGeneration { get; set; }
        public CustomFieldsDescriptor CustomFields { get; set; }

        public string VrijeRubriekenApiName { get; set; }
        public string VrijeRubriekenTableId { get; set; }
        public string VrijeRubriekenGroupId { get; set; }
        public VrijeRubriekGroupSource VrijeRubriekenGroupIdSource { get; set; }
        public string VrijeRubriekenSubGroupId { get; set; }
        public VrijeRubriekGroupSource VrijeRubriekenSubGroupIdSource { get; set; }
        public string VrijeRubriekenRecordId { get; set; }

        public SkipAndTakeDescriptor Limits { get; set; }

        /// <summary>
        /// The three lists and Details start empty on a new instance, so code that builds a level
        /// in memory can add to them without a null check.
        /// </summary>
        public List<ProxyStoredProcParam> Parameters { get; set; } = new List<ProxyStoredProcParam>();
        public List<QueryColumn> Columns { get; set; } = new List<QueryColumn>();
        public List<OrderByDescriptor> OrderBy { get; set; } = new List<OrderByDescriptor>();

        public bool ScaleSingle { get; set; }
        public ResultType Result { get; set; }
        /// <summary>
        /// NestedCallGroup derives from CallGroup, so each entry carries its own Details and the
        /// tree has no fixed depth.
        /// </summary>
        public List<NestedCallGroup> Details { get; set; } = new List<NestedCallGroup>();
    }

    public class CallStoredProcedureCommand : CallGroup
    {
        public string RequiredRights { get; set; }
        public RequestType Request { get; set; }

        /// <summary>
        /// Serializes the whole command with Newtonsoft defaults, including inherited CallGroup
        /// properties and nested Details, so logging it writes the full tree.
        /// </summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Adds only LevelName and StoredProcNameExpanded to a level; everything else comes from
    /// CallGroup.
    /// </summary>
    public class NestedCallGroup : CallGroup
    {
        public string LevelName { get; set; }
        public string StoredProcNameExpanded { get; set; }
    }

    public class CustomFieldsDescriptor
    {
        public string TableId { get; set; }
        public string RecordId { get; set; }
        public CustomFieldsGroupId GroupId { get; set; }

        /// <summary>
        /// GroupId carries two strings, Param and Query; nothing here checks which of them is set.
        /// </summary>
        public class CustomFieldsGroupId
        {
            public string Param { get; set; }
            public string Query { get; set; }
        }
    }

    public class ProxyStoredProcParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string FeedFromParent { get; set; }
        public ParameterSource Source { get; set; }
        public ParameterRole Role { get; set; }
        public string SADbTypeAsText { get; set; }

        /// <summary>
        /// Tests case-insensitively whether Name ends with a constant of
        /// CallStoredProcedureParameterPostFixes. A null Name gives false instead of throwing, and
        /// IsGarrera5Rights does the same with the Rights suffix.
        /// </summary>
        public bool IsGarrera5Registry() =>
            Name?.EndsWith(CallStoredProcedureParameterPostFixes.Garrera5Registry, StringComparison.OrdinalIgnoreCase) ?? false;

        public bool IsGarrera5Rights() =>
            Name?.EndsWith(CallStoredProcedureParameterPostFixes.Rights, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public class QueryColumn
    {
        public string ApiFieldName { get; set; }
        /// <summary>
        /// The column's alias in the SQL; the query builder makes one (CLn) when none is given.
        /// </summary>
        public string ColumnName { get; set; }
        public string ColumnExpression { get; set; }
        public string BooleanExpression { get; set; }
        public string IntegerExpression { get; set; }
        public string SwitchExpression { get; set; }
        public string MultiSwitchExpression { get; set; }
        public string Option { get; set; }
        public string When { get; set; }
        /// <summary>
        /// Publish defaults to true, so a column is published unless the payload sets it to false.
        /// </summary>
        public bool Publish { get; set; } = true;
        public bool Express { get; set; }
        public bool VrijeRubriek { get; set; }
        public bool IsBooleanType { get; set; }
        public bool IsIntegerType { get; set; }
        public ColumnType Type { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Map has no initializer and stays null when the payload omits it, unlike the lists on
        /// CallGroup.
        /// </summary>
        public Dictionary<string, QueryColumnMapValue> Map { get; set; }
    }

    public class QueryColumnMapValue
    {
        public string Code { get; set; }
    }

    public enum OrderByClauseDirection
    {
        Asc,
        Desc
    }

    public class OrderByDescriptor
    {
        public string ApiFieldName { get; set; }
        public int Number { get; set; }
        public OrderByClauseDirection Direction { get; set; }
    }

    public class SkipAndTakeDescriptor
    {
        /// <summary>
        /// TakeLimit is nullable, so an absent take limit is distinct from zero.
        /// </summary>
        public ulong? TakeLimit { get; set; }
        public string OrderByDbColumn { get; set; }
        public long DataLimit { get; set; }
    }

    public class CallDatabaseContext
    {
        public string DatabaseName { get; set; }
        public string Garrera5User { get; set; }
    }

    public class FetchParametersFromStoredProcedureContext
    {
        public string DatabaseName { get; set; }
    }

    public class PlaceStoredProcedureContext
    {
        public string DatabaseName { get; set; }
    }
}
