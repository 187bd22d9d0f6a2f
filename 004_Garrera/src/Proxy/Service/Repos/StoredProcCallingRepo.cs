/*
 * Runs SQL Anywhere stored procedures and text queries and writes their results as JSON.
 * StoredProcCallingRepo binds string request values to command parameters, converting dates, times
 * and numerics on the way. It gets those parameters in one of three ways: derived from the server,
 * built from a type text such as Numeric(10,2), or taken from a per-instance cache that
 * DeriveParametersRecursive fills. Results go through one of two writers.
 * SaMultiResultsetDataReaderJsonConverter expects a first result set naming the sets that follow.
 * SaWebServicesResultsetDataReaderJsonConverter writes one row's fields flat. ExecuteQuery and
 * CallStoredProcToJTokenWriter join the transaction opened by StartTransaction until
 * EndTransaction drops it, and they add row counts to the caller's statistics.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service.Repos.DataAccess;
using Garrera.Proxy.Service.Repos.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ParameterRole = Garrera.Gateway.CloudContracts.Garrera5Commands.ParameterRole;

namespace Garrera.Proxy.Service.Repos
{
    /// <summary>
    /// This is a write-only Json.NET converter, and CanConvert accepts only the exact types listed,
    /// never subclasses of them.
    /// </summary>
    internal class SaMultiResultsetDataReaderJsonConverter : JsonConverter
    {
        private readonly Type[] _types;

        public SaMultiResultsetDataReaderJsonConverter(params Type[] types)
        {
            _types = types;
        }

        public SaMultiResultsetDataReaderJsonConverter()
        {
            _types = new[] { typeof(SADataReader) };
        }

        /// <summary>
        /// Only an SADataReader is accepted, even when other types were passed to the constructor
        /// for CanConvert.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object reader, JsonSerializer serializer)
        {
            var dr = reader as SADataReader;

            if (dr == null)
            {
                throw new Exception("Can only handle SADataReader");
            }

            // Write only fills the object; the braces around it are written here.
            writer.WriteStartObject();
            Write(writer, dr, null);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads the first result set as a list of names, one per row from column 0, and writes
        /// them under __HEAD. Each following set is then written as an array of row objects under
        /// its name, and __TAIL ends the output with counts. Example: the names "orders" and
        /// "lines" followed by three data sets give the properties orders and lines. The third set
        /// sets MoreResultSetsDetected and stops the loop, leaving numofsetnames 2 and numofsets 2.
        /// </summary>
        public static void Write(JsonWriter writer, SADataReader dr,
            CallStoredProcedureHandlerStatisticsOutputStatistics statistics, Action<string, object> tap = null)
        {
            var resultsetnames = new List<string>();
            while (dr.Read())
            {
                // A value in column 0 that is not a string becomes a null name through the as
                // cast.
                resultsetnames.Add(dr.GetValue(0) as string);
            }

            writer.WritePropertyName(@"__HEAD"); writer.WriteStartObject();
            writer.WritePropertyName(@"result"); writer.WriteValue(@"OkMultiRSWithData");
            writer.WritePropertyName(@"types"); writer.WriteStartArray();
            foreach (var n in resultsetnames)
            {
                writer.WriteValue(n);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();

            var numberOfResultSets = 0;
            // NextResult runs before the first data set is read, which moves past the set of names
            // consumed above.
            while (dr.NextResult())
            {
                // Result sets beyond the named ones are not written. The loop stops at the first
                // extra set, and that set and any later ones stay unread.
                if (numberOfResultSets < resultsetnames.Count)
                {
                    writer.WritePropertyName(resultsetnames[numberOfResultSets]);
                }
                else
                {
                    if (statistics != null)
                    {
                        statistics.MoreResultSetsDetected = true;
                    }

                    break;
                }


                writer.WriteStartArray();
                long numberofrows = 0;
                while (dr.Read())
                {
                    var fieldcount = dr.FieldCount;

                    writer.WriteStartObject();

                    for (var i = 0; i < fieldcount; i++)
                    {
                        var fieldname = dr.GetName(i);
                        // SQL NULL comes back as DBNull, which Json.NET's WriteValue(object)
                        // writes as JSON null.
                        var fieldvalue = dr.GetValue(i);

                        if (tap != null)
                        {
                            tap(fieldname, fieldvalue);
                        }
                        
                        writer.WritePropertyName(fieldname);
                        writer.WriteValue(fieldvalue);
                    }

                    // Clearing tap here means it sees only the fields of the first data row
                    // written, whichever result set that row is in. Later rows and sets are not
                    // passed to it.
                    tap = null;

                    writer.WriteEndObject();
                    numberofrows++;
                }

                // The counts are keyed by result set name, so a name listed twice in the first set
                // makes Dictionary.Add throw ArgumentException.
                if (statistics?.NumberOfRowsByResultSet != null)
                    statistics.NumberOfRowsByResultSet.Add(resultsetnames[numberOfResultSets], numberofrows);
                writer.WriteEndArray();
                numberOfResultSets++;
            }

            // By comparing numofsetnames with numofsets, a reader can tell whether fewer data sets
            // arrived than were named.
            writer.WritePropertyName(@"__TAIL"); writer.WriteStartObject();
            writer.WritePropertyName(@"numofsetnames"); writer.WriteValue(resultsetnames.Count);
            writer.WritePropertyName(@"numofsets"); writer.WriteValue(numberOfResultSets);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return _types.Any(t => t == objectType);
        }
    }

    /// <summary>
    /// This write-only converter produces a flat object: a Status property followed by the columns
    /// of at most one row as sibling properties.
    /// </summary>
    internal class SaWebServicesResultsetDataReaderJsonConverter : JsonConverter
    {
        private readonly Type[] _types;

        public SaWebServicesResultsetDataReaderJsonConverter(params Type[] types)
        {
            _types = types;
        }

        public SaWebServicesResultsetDataReaderJsonConverter()
        {
            _types = new[] { typeof(SADataReader) };
        }

        public override void WriteJson(JsonWriter writer, object reader, JsonSerializer serializer)
        {
            var dr = reader as SADataReader;

            if (dr == null)
            {
                throw new Exception("Can only handle SADataReader");
            }

            writer.WriteStartObject();
            Write(writer, dr, null);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Only the first row of the first result set is read, and further rows and result sets are
        /// left unread. With no rows, only Status 0 is written and a count of 0 is recorded.
        /// </summary>
        public static void Write(JsonWriter writer, SADataReader dr, CallStoredProcedureHandlerStatisticsOutputStatistics statistics)
        {
            writer.WritePropertyName(@"Status"); writer.WriteValue(0);

            long numberofrows = 0;
            if (dr.HasRows && dr.Read())
            {
                var fieldcount = dr.FieldCount;

                for (var i = 0; i < fieldcount; i++)
                {
                    var fieldname = dr.GetName(i);
                    var fieldvalue = dr.GetValue(i);

                    writer.WritePropertyName(fieldname);
                    writer.WriteValue(fieldvalue);
                }

                numberofrows++;
            }

            // One fixed key is used, so a statistics object can take this entry only once.
            // CallStoredProcToJTokenWriter creates a new statistics object for each call.
            if (statistics?.NumberOfRowsByResultSet != null)
            {
                statistics.NumberOfRowsByResultSet.Add(@"webservices2.0", numberofrows);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return _types.Any(t => t == objectType);
        }
    }

    /// <summary>
    /// Each instance holds an optional current transaction and a cache of derived parameter
    /// collections keyed by procedure name. Both last as long as the instance.
    /// </summary>
    internal class StoredProcCallingRepo : GarreraBaseRepo
    {
        /// <summary>
        /// This is the lower bound for dates: handleDate and handleDateTime reject any date part
        /// before 1 January 1000.
        /// </summary>
        internal static class Garrera5Constants
        {
            // ReSharper disable ConvertToConstant.Local
            public static DateTime GeldigeMinimumDatum = new DateTime(1000, 1, 1);
            // ReSharper restore ConvertToConstant.Local
        }

        /// <summary>
        /// The field is null until StartTransaction and again after EndTransaction. While it is
        /// null, commands created with it are not enlisted in any transaction.
        /// </summary>
        private SATransaction _transaction;
        /// <summary>
        /// Keyed by procedure name with the default case-sensitive comparer.
        /// DeriveParametersRecursive fills it, and AssignParametersWebservice looks entries up by
        /// cmd.CommandText, so the name must match exactly.
        /// </summary>
        private IDictionary<string, SAParameterCollection> _parameterCache = new Dictionary<string, SAParameterCollection>();

        public StoredProcCallingRepo(WatchedConnection watchedConnection, IProxyMonitor monitor)
            : base(watchedConnection, monitor)
        {
        }

        private int findParameterIndex(SAParameterCollection parameters, string parameterName)
        {
            for (var i = 0; i < parameters.Count; i++)
            {
                if (string.Equals(parameters[i].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }

                if (string.Equals(parameters[i].ParameterName, "@" + parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            throw new ProxyGeneralException(string.Format("Onbekende parameter: '{0}'.", parameterName));
        }

        /// <summary>
        /// Fills only the parameters named in the request, and the others keep the values
        /// DeriveParameters gave them. An empty request, or a procedure with no parameters, returns
        /// right after deriving.
        /// </summary>
        private void processParameters(SACommand cmd, List<ProxyStoredProcParam> requestParameters)
        {
            // Asks the server for the procedure's declared parameters, which means a round trip on
            // every call.
            SACommandBuilder.DeriveParameters(cmd);

            if (cmd.Parameters.Count <= 0 || requestParameters.Count <= 0)
            {
                return;
            }

            foreach (var requestParameter in requestParameters)
            {
                var index = findParameterIndex(cmd.Parameters, requestParameter.Name);
                var dbParam = cmd.Parameters[index];
                // A null request value sets the parameter to null, while
                // AssignParametersWebservice uses DBNull.Value in the same case.
                if (requestParameter.Value == null)
                {
                    dbParam.Value = null;
                }
                else
                {
                    // The server-derived type decides the conversion: Date, DateTime and Time have
                    // their own parsers, and every other type goes through handleOthers.
                    switch (dbParam.SADbType)
                    {
                        case SADbType.Date:
                            dbParam.Value = handleDate(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.DateTime:
                            dbParam.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.Time:
                            dbParam.Value = handleTime(requestParameter.Name, requestParameter.Value);
                            break;
                        default:
                            dbParam.Value = handleOthers(dbParam, requestParameter.Name, requestParameter.Value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the text with Convert.ChangeType to the CLR type mapped from the SA type, using
        /// the current culture, and unparseable text throws FormatException. For Numeric, the value
        /// must survive precision and scale unchanged. With numeric(5,2), "123.45" passes.
        /// "123.456" is adjusted to two decimals, no longer equals the input and is rejected.
        /// "1234.5" needs six digits, so ConvertToPrecScale throws and the value is also rejected.
        /// The decimal cast assumes Numeric maps to decimal.
        /// </summary>
        private object handleOthers(SAParameter saParameter, string requestParameterName, string requestParameterValue)
        {
            var clrType = SqlAnywhereTypeResolver.GetClrType(saParameter.SADbType);
            var convertedValue = Convert.ChangeType(requestParameterValue, clrType);
            if (convertedValue != null && saParameter.SADbType == SADbType.Numeric)
            {
                var requestValue = (decimal)convertedValue;
                System.Data.SqlTypes.SqlDecimal parameterConvertertedToItsScaleAndPrecision;
                try
                {
                    parameterConvertertedToItsScaleAndPrecision =
                        System.Data.SqlTypes.SqlDecimal.ConvertToPrecScale(new System.Data.SqlTypes.SqlDecimal(requestValue), saParameter.Precision,
                            saParameter.Scale);
                }
                catch (Exception)
                {
                    throw new InvalidDataException(string.Format("{0}: waarde '{1}' is geen geldige waarde voor datatype numeric({2},{3}).",
                        requestParameterName, requestParameterValue, saParameter.Precision, saParameter.Scale));
                }

                if (parameterConvertertedToItsScaleAndPrecision.Value != requestValue)
                {
                    throw new InvalidDataException(string.Format("{0}: waarde '{1}' is geen geldige waarde voor datatype numeric({2},{3}).",
                        requestParameterName, requestParameterValue, saParameter.Precision, saParameter.Scale));
                }
            }
            return convertedValue;
        }

        /// <summary>
        /// Empty text maps to null here, while the date handlers map it to 1899-01-01. A rejected
        /// time raises a plain Exception rather than InvalidDataException.
        /// </summary>
        private object handleTime(string requestParameterName, string requestParameterValue)
        {
            if (requestParameterValue == "")
            {
                return null;
            }

            TimeSpan? time;
            if (!DateTimeFormatHelper.IsValidTimeString(requestParameterValue, out time))
            {
                throw new Exception("Tijdformaat onjuist.");
            }
            else
            {
                return time;
            }
        }

        /// <summary>
        /// Empty text becomes 1899-01-01 00:00:00. A failed parse, or a date part before
        /// 1000-01-01, throws InvalidDataException naming the parameter. Only the date part is
        /// compared, so 1000-01-01 23:59 passes. If the helper succeeds without a value, null is
        /// returned.
        /// </summary>
        private object handleDateTime(string requestParameterName, string requestParameterValue)
        {
            if (requestParameterValue == "")
            {
                return new DateTime(1899, 1, 1, 0, 0, 0);
            }

            DateTime? datetime;
            if (!DateTimeFormatHelper.IsValidDateTimeString(requestParameterValue, out datetime))
            {
                throw new InvalidDataException(string.Format("{0}: datum/tijd '{1}' is een ongeldige datum/tijd.",
                    requestParameterName, requestParameterValue));
            }

            if (datetime.HasValue)
            {
                if (datetime.Value.Date < Garrera5Constants.GeldigeMinimumDatum)
                {
                    throw new InvalidDataException(string.Format("{0}: datum/tijd '{1}' is een ongeldige datum/tijd.",
                        requestParameterName, requestParameterValue));
                }
            }
            return datetime;
        }

        /// <summary>
        /// The rules are the same as in handleDateTime, except that the empty-text default has no
        /// time part.
        /// </summary>
        private object handleDate(string requestParameterName, string requestParameterValue)
        {
            if (requestParameterValue == "")
            {
                return (new DateTime(1899, 1, 1)).Date;
            }

            DateTime? date;
            if (!DateTimeFormatHelper.IsValidDateString(requestParameterValue, out date))
            {
                throw new InvalidDataException(string.Format("{0}: datum '{1}' is een ongeldige datum.",
                    requestParameterName, requestParameterValue));
            }

            if (date.HasValue)
            {
                if (date.Value.Date < Garrera5Constants.GeldigeMinimumDatum)
                {
                    throw new InvalidDataException(string.Format("{0}: datum '{1}' is een ongeldige datum.",
                        requestParameterName, requestParameterValue));
                }
            }
            return date;
        }

        /// <summary>
        /// Caches parameter lists for the procedure and all its nested details ahead of web service
        /// calls. A name met twice is derived again and its cached list replaced.
        /// </summary>
        internal void DeriveParametersRecursive(IStoredProcCallSpecs group)
        {
            // This command is created without the current transaction.
            using (var cmd = new SACommand(group.Name, Connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                try
                {
                    SACommandBuilder.DeriveParameters(cmd);
                }
                catch (SAException ex)
                {
                    throw new Exception("Unable to derive parameters for stored procedure '" + group.Name + "'", ex);
                }
                // The command's parameter collection is kept after the command is disposed.
                // AssignParametersWebservice later adds these same SAParameter objects to new
                // commands.
                _parameterCache[group.Name] = cmd.Parameters;
            }

            // GroupBy keeps the order in which names are first seen and still yields every detail,
            // so it only places same-named details next to each other.
            foreach (var detailGroup in group.Details.GroupBy(d => d.Name))
            {
                foreach (var detail in detailGroup)
                {
                    DeriveParametersRecursive(detail);
                }
            }
        }

        /// <summary>
        /// Runs outside _transaction and derives parameters on every call. It returns JSON text
        /// from the base repo's MultiResultsetToJson, or from OkNoDataToJSon when the first result
        /// set is empty.
        /// </summary>
        public string CallStoredProc(IStoredProcCallSpecs callStoredProcedure)
        {
            using (var cmd = new SACommand(callStoredProcedure.Name, Connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                processParameters(cmd, callStoredProcedure.Parameters);
                using (var dr = ExecuteCommand(cmd, "CallSP: " + callStoredProcedure.Name))
                {
                    return dr.HasRows ? MultiResultsetToJson(dr) : OkNoDataToJSon();
                }
            }
        }

        /// <summary>
        /// Builds parameters from each request's type text instead of asking the server, and adds
        /// them in request order. Example: "Numeric(10,2)" splits at '(' into "Numeric" and
        /// "10,2)", then at ',' into "10" and "2)", giving precision 10 and scale 2. "Integer" has
        /// no '(' and keeps the default precision and scale. The type name is parsed against
        /// SADbType names with case-sensitive matching.
        /// </summary>
        private void AssignParameters(SACommand cmd, IEnumerable<ProxyStoredProcParam> requestParameters)
        {
            foreach (var requestParameter in requestParameters)
            {
                var typeTextParts = requestParameter.SADbTypeAsText.Split('(');
                SADbType parsedSADbType;
                if (!Enum.TryParse(typeTextParts[0], out parsedSADbType))
                {
                    throw new Exception("Unknown SA parameter type " + requestParameter.SADbTypeAsText);
                }
                var parameter = new SAParameter { SADbType = parsedSADbType, ParameterName = requestParameter.Name };
                if (typeTextParts.Length > 1)
                {
                    var precisionAndScaleParts = typeTextParts[1].Split(',');
                    // Removing ')' covers a precision-only form, so "Numeric(10)" gives "10".
                    // byte.Parse throws on non-numeric text or on values above 255.
                    var precision = byte.Parse(precisionAndScaleParts[0].Replace(")", ""));
                    parameter.Precision = precision;

                    if (precisionAndScaleParts.Length > 1)
                    {
                        // Anything after the first ')' is dropped, so "2)" gives scale 2.
                        var scale = byte.Parse((precisionAndScaleParts[1].Split(')')[0]));
                        parameter.Scale = scale;
                    }
                }
                if (requestParameter.Value == null)
                {
                    parameter.Value = null;
                }
                else
                {
                    switch (parameter.SADbType)
                    {
                        case SADbType.Date:
                            parameter.Value = handleDate(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.DateTime:
                            parameter.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.Time:
                            parameter.Value = handleTime(requestParameter.Name, requestParameter.Value);
                            break;
                        default:
                            parameter.Value = handleOthers(parameter, requestParameter.Name, requestParameter.Value);
                            break;
                    }
                }
                cmd.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Reuses the cache filled by DeriveParametersRecursive instead of a server round trip.
        /// That method must have run for this exact procedure name first, or this throws.
        /// </summary>
        private void AssignParametersWebservice(SACommand cmd, IEnumerable<ProxyStoredProcParam> requestParameters)
        {
            SAParameterCollection internalParameters;
            if (_parameterCache.TryGetValue(cmd.CommandText, out internalParameters))
            {
                foreach (SAParameter internalParameter in internalParameters)
                {
                    // The cached SAParameter instances themselves are added, so the value of the
                    // previous call to this procedure is cleared first.
                    internalParameter.Value = null;
                    cmd.Parameters.Add(internalParameter);
                }
            }
            else
            {
                throw new Exception("There isn't a cached parameter collection for this stored procedure");
            }

            // With an empty request, every cached parameter keeps the null set just above.
            if (cmd.Parameters.Count <= 0 || requestParameters.Count() <= 0)
            {
                return;
            }

            foreach (var requestParameter in requestParameters)
            {
                var index = findParameterIndex(cmd.Parameters, requestParameter.Name);
                var internalParameter = cmd.Parameters[index];
                // A null request value becomes DBNull.Value here, while parameters missing from
                // the request stay null from the reset above.
                if (requestParameter.Value == null)
                {
                    internalParameter.Value = DBNull.Value;
                }
                else
                {
                    // Determine the precision that the SA Engine want before we can do conversions
                    var typeTextParts = requestParameter.SADbTypeAsText.Split('(');
                    if (typeTextParts.Length > 1)
                    {
                        var precisionAndScaleParts = typeTextParts[1].Split(',');
                        var precision = byte.Parse(precisionAndScaleParts[0].Replace(")", ""));
                        // The request's precision and scale overwrite those of the cached
                        // parameter instance, so they carry over to later calls of this procedure.
                        internalParameter.Precision = precision;

                        if (precisionAndScaleParts.Length > 1)
                        {
                            var scale = byte.Parse((precisionAndScaleParts[1].Split(')')[0]));
                            internalParameter.Scale = scale;
                        }
                    }

                    // The type comes from the cached parameter, and only the precision and scale
                    // are taken from the request's type text.
                    switch (internalParameter.SADbType)
                    {
                        case SADbType.Date:
                            internalParameter.Value = handleDate(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.DateTime:
                            internalParameter.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.Time:
                            internalParameter.Value = handleTime(requestParameter.Name, requestParameter.Value);
                            break;
                        default:
                            internalParameter.Value = handleOthers(internalParameter, requestParameter.Name, requestParameter.Value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs sql as text within the current transaction, binding only parameters whose Role is
        /// Direct. readdata gets the open reader only when the first result has rows, and its
        /// return value is taken as the row count. The statistics entry added carries the query
        /// name and an empty row map, because nothing here fills that map.
        /// </summary>
        public long ExecuteQuery(string sql, IQueryCallSpecs queryCallSpecs, CallStoredProcedureHandlerStatistics statistics, Func<SADataReader, long> readdata)
        {
            long numberofrows = 0;
            var outputStatistics = new CallStoredProcedureHandlerStatisticsOutputStatistics
            {
                StoredProcedureName = queryCallSpecs.Name,
                NumberOfRowsByResultSet = new Dictionary<string, long>()
            };

            using (var cmd = new SACommand(sql, Connection, _transaction))
            {
                cmd.CommandType = CommandType.Text;
                AssignParameters(cmd, queryCallSpecs.Parameters.Where(p => p.Role == ParameterRole.Direct));

                using (var dr = ExecuteCommand(cmd, "CallQuery: " + queryCallSpecs.Name))
                {
                    if (dr.HasRows)
                    {
                        numberofrows = readdata(dr);
                    }
                }
            }

            // This is reached only after the query ran without an exception, so a failed query
            // adds no entry.
            statistics.StoredProcedureOutputStatistics.Add(outputStatistics);

            return numberofrows;
        }

        /// <summary>
        /// Works like the overload above, but binds no parameters and records no statistics.
        /// dependencyLogName is the label passed to ExecuteCommand.
        /// </summary>
        public long ExecuteQuery(string sql, string dependencyLogName, Func<SADataReader, long> readdata)
        {
            long numberofrows = 0;
            using (var cmd = new SACommand(sql, Connection, _transaction))
            {
                cmd.CommandType = CommandType.Text;

                using (var dr = ExecuteCommand(cmd, dependencyLogName))
                {
                    if (dr.HasRows)
                    {
                        numberofrows = readdata(dr);
                    }
                }
            }
            return numberofrows;
        }

        /// <summary>
        /// Writes the result as properties without surrounding braces, like the converters' Write
        /// methods, so writer must already be inside an object. WebServices results use cached
        /// parameters, which need DeriveParametersRecursive first, and the flat single-row format.
        /// Any other ResultType uses type-text parameters and the multi-set format, or
        /// OkNoDataToJSon when the first result has no rows.
        /// </summary>
        public void CallStoredProcToJTokenWriter(IStoredProcCallSpecs callStoredProcedure, JTokenWriter writer,
            CallStoredProcedureHandlerStatistics statistics, Action<string, object> tap = null)
        {
            var outputStatistics = new CallStoredProcedureHandlerStatisticsOutputStatistics
            {
                StoredProcedureName = callStoredProcedure.Name,
                NumberOfRowsByResultSet = new Dictionary<string, long>()
            };

            using (var cmd = new SACommand(callStoredProcedure.Name, Connection, _transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                if (callStoredProcedure.Result == ResultType.WebServices)
                {
                    AssignParametersWebservice(cmd, callStoredProcedure.Parameters);
                }
                else
                {
                    AssignParameters(cmd, callStoredProcedure.Parameters);
                }

                using (var dr = ExecuteCommand(cmd, "CallSP: " + callStoredProcedure.Name))
                {
                    switch (callStoredProcedure.Result)
                    {
                        case ResultType.WebServices:
                            {
                                SaWebServicesResultsetDataReaderJsonConverter.Write(writer, dr, outputStatistics);
                                break;
                            }

                        case ResultType.Garrera5:
                        default:
                            {
                                if (dr.HasRows)
                                {
                                    SaMultiResultsetDataReaderJsonConverter.Write(writer, dr, outputStatistics, tap);
                                }
                                else
                                {
                                    OkNoDataToJSon(writer);
                                }
                                break;
                            }
                    }
                }
            }

            // The entry is added only when execution and writing both succeed, so an exception
            // leaves statistics without it.
            statistics.StoredProcedureOutputStatistics.Add(outputStatistics);
        }

        /// <summary>
        /// StartTransaction must come first, because with no transaction this throws
        /// NullReferenceException. The field is not cleared here, which is left to EndTransaction.
        /// </summary>
        public void Rollback()
        {
            _transaction.Rollback();
        }

        /// <summary>
        /// The same preconditions apply as for Rollback, and the field still holds the finished
        /// transaction afterwards.
        /// </summary>
        public void Commit()
        {
            _transaction.Commit();
        }

        /// <summary>
        /// Uses ReadCommitted isolation. Later commands from ExecuteQuery and
        /// CallStoredProcToJTokenWriter join this transaction, but those from CallStoredProc and
        /// DeriveParametersRecursive do not. Calling again replaces the field without ending the
        /// earlier transaction.
        /// </summary>
        public SATransaction StartTransaction()
        {
            _transaction = Connection.BeginTransaction(SAIsolationLevel.ReadCommitted);
            return _transaction;
        }

        /// <summary>
        /// Only drops the reference, neither committing nor rolling back, so Commit or Rollback has
        /// to come first.
        /// </summary>
        public void EndTransaction()
        {
            _transaction = null;
        }
    }

}
