using Garrera.Connector.Common.DataAccess;
using Garrera.Connector.Repos.Framework;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Garrera.Connector.Repos
{
    /// <summary>
    /// Calls stored procedures and text queries on the shared connection, binding request values
    /// typed from the database or from the request. The transaction field is used by every command
    /// built here until EndTransaction clears it.
    /// </summary>
    internal class StoredProcCallingRepo : GarreraBaseRepo
    {
        private SATransaction _transaction = null;
        /// <summary>
        /// Keyed by procedure name, filled by DeriveParametersRecursive and read by
        /// AssignParametersWebservice; procedures that are not cached make that binding throw.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, SAParameterCollection> _parameterCache = new System.Collections.Generic.Dictionary<string, SAParameterCollection>();

        public StoredProcCallingRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {
            ;
        }

        internal static class Garrera5Constants
        {
            public static DateTime GeldigeMinimumDatum = new DateTime(1000, 1, 1);
        }

        private int findParameterIndex(SAParameterCollection parameters, string parameterName, bool throwExceptionWhenNoParameterFound = true)
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                if (
                    // nieuw: gebruik de parameternaam
                    string.Equals(parameters[i].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)
                    // legacy: gebruik @parameterName
                    || (string.Equals(parameters[i].ParameterName, $"@{parameterName}", StringComparison.OrdinalIgnoreCase))
                    )
                {
                    return i;
                }
            }
            if (throwExceptionWhenNoParameterFound)
            {
                throw new Framework.ProxyGeneralException($"Onbekende parameter: '{parameterName}'.");
            }
            return -1;
        }




        /// <summary>
        /// Derives the parameters first, so every request parameter must already exist in the
        /// procedure; an unknown name throws through findParameterIndex.
        /// </summary>
        private void processParameters(SACommand cmd, List<ProxyStoredProcParam> requestParameters)
        {
            ///
            /// Gebruik de information_Schema om de juiste types af te leiden.
            ///            
            SACommandBuilder.DeriveParameters(cmd);

            ///
            /// Bindings de parameters die zijn opgegeven in de opdracht op de parameters voor 
            /// de aan te roepen stored procedure.
            /// 
            if (cmd.Parameters.Count > 0 && requestParameters.Count > 0)
            {
                foreach (ProxyStoredProcParam requestParameter in requestParameters)
                {
                    int prmindex = findParameterIndex(cmd.Parameters, requestParameter.Name);
                    SAParameter parameter = cmd.Parameters[prmindex];
                    // A null value is passed on as plain null here, unlike the webservice binding,
                    // which uses DBNull.Value.
                    if (requestParameter.Value == null)
                    {
                        parameter.Value = null;
                        continue;
                    }

                    //dates, datetime, and time will need to be handled differently. 
                    switch (parameter.SADbType)
                    {
                        case SADbType.Date:
                            //this should be able to be a date.  Can be null
                            parameter.Value = handleDate(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.DateTime:
                            //this should be able to be a datetime.  Can be null. 
                            parameter.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.Time:
                            //this should be able to be a time.  Can be null
                            parameter.Value = handleTime(requestParameter.Name, requestParameter.Value);
                            break;
                        default:
                            //handle the rest appropriately. 
                            parameter.Value = handleOthers(parameter, requestParameter.Name, requestParameter.Value);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Converts the text to the CLR type of the database type. Any failure, including the
        /// numeric range and scale checks, comes out as ParameterTypeMismatchException.
        /// </summary>
        private object handleOthers(SAParameter saParameter, string requestParameterName, string requestParameterValue)
        {
            //we need it to be object so it can be consumed by the function
            Type targetType = SqlAnywhereTypeResolver.GetClrType(saParameter.SADbType);
            try
            {

                object targetValue = Convert.ChangeType(requestParameterValue, targetType);

                //Do not accept values of rounded on input e.g. parameter decimal(4,0) = 121.4 is not allowed and 
                //the same value passed to a web service would be silently rounded to 121, resulting in an undesirable
                //inconsistency
                if (targetValue != null && saParameter.SADbType == SADbType.Numeric)
                {
                    // ChangeType to decimal gives a boxed decimal, which this cast relies on for
                    // Numeric columns.
                    var inputValue = (decimal)targetValue;
                    System.Data.SqlTypes.SqlDecimal dbValue;
                    try
                    {
                        // Example: for numeric(4,0), 121.4 becomes 121, which differs from the
                        // input and is rejected; 12345 does not fit 4 digits and throws here.
                        dbValue = System.Data.SqlTypes.SqlDecimal.ConvertToPrecScale(new System.Data.SqlTypes.SqlDecimal(inputValue), saParameter.Precision, saParameter.Scale);
                    }
                    catch (Exception)
                    {
                        throw new InvalidDataException($"{requestParameterName}: waarde '{requestParameterValue}' is geen geldige waarde voor datatype numeric({saParameter.Precision},{saParameter.Scale}).");
                    }
                    // Rejects any value that would be rounded, so the procedure never receives a
                    // silently changed number.
                    if (dbValue.Value != inputValue)
                    {
                        throw new InvalidDataException($"{requestParameterName}: waarde '{requestParameterValue}' is geen geldige waarde voor datatype numeric({saParameter.Precision},{saParameter.Scale}).");
                    }
                }
                return targetValue;
            }
            catch (Exception inner)
            {
                throw new ParameterTypeMismatchException($"Wrong value type for parameter {requestParameterName} '{requestParameterValue}'", inner);
            }
        }

        private object handleTime(string requestParameterName, string requestParameterValue)
        {
            // An empty string means no time and becomes null. A bad format throws a plain
            // Exception, not InvalidDataException.
            if (requestParameterValue == "")
            {
                return null;
            }
            TimeSpan? value;
            if (!DateTimeFormatHelper.IsValidTimeString(requestParameterValue, out value))
            {
                throw new Exception("Tijdformaat onjuist.");
            }
            else
            {

                return value;
            }

        }

        private object handleDateTime(string requestParameterName, string requestParameterValue)
        {
            // An empty string gives the fixed value 1899-01-01 00:00 rather than null.
            if (requestParameterValue == "")
            {
                //apparently when it is passed and it's not been included in the message
                //we're going to have to eat the exception again and insert null.
                //this is normally available, but since we're using value templates, 
                //any value assigned is used for every single call.
                //so we use the default for the db. 
                return new DateTime(1899, 1, 1, 0, 0, 0);
            }
            DateTime? value;
            if (!DateTimeFormatHelper.IsValidDateTimeString(requestParameterValue, out value))
            {
                throw new InvalidDataException($"{requestParameterName}: datum/tijd '{requestParameterValue}' is een ongeldige datum/tijd.");
            }
            else
            {
                if (value.HasValue)
                {
                    // Only the date part is checked against the minimum of year 1000; a date
                    // before that is refused.
                    if (value.Value.Date < Garrera5Constants.GeldigeMinimumDatum)
                    {
                        throw new InvalidDataException($"{requestParameterName}: datum/tijd '{requestParameterValue}' is een ongeldige datum/tijd.");
                    }
                }
                return value;
            }

        }

        private object handleDate(string requestParameterName, string requestParameterValue)
        {
            
            //apparently when it is passed and it's not been included in the message
            //we're going to have to eat the exception again and insert null.
            //this is normaly available, but since we're using value templates, 
            //any value assigned is used for every single call through that templates.
            //Then  it's null if you want a specific error, or can throw this exception
            //we're going to use the default for the db.  
            if (requestParameterValue == "")
            {
                return new DateTime(1899, 1, 1).Date;
            }
            
            DateTime? value;
            if (!DateTimeFormatHelper.IsValidDateString(requestParameterValue, out value))
            {
                throw new InvalidDataException($"{requestParameterName}: datum '{requestParameterValue}' is een ongeldige datum.");
            }
            else
            {
                if (value.HasValue)
                {
                    if (value.Value.Date < Garrera5Constants.GeldigeMinimumDatum)
                    {
                        throw new InvalidDataException($"{requestParameterName}: datum '{requestParameterValue}' is een ongeldige datum.");
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Caches the derived parameters of this procedure and then of every nested detail call,
        /// depth first.
        /// </summary>
        internal void DeriveParametersRecursive(IStoredProcCallSpecs group)
        {
                using (SACommand command = new SACommand(group.Name, Connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    // KNOWNISSUE: derive parameters is helaas niet mogelijk voor procs met een 
                    // resultset parameter.
                    // Als je toch het paramter cache opvraagt dan krijg je voor het eerste
                    // het volgende foutbericht. Kennelijk wordt iets verwacht dat je niet
                    // meteen kan conluderen want een tweede keer lukt het gewoon wel.
                    /*
                     [
                       "Indexing parameters by name is not supported. ",
                       "Consider using positional reference or a -giving- the parameter a name at creation [F:/dbsp/src/OpenClient/sqlany_frontend/odbc/cursor.cxx, 7516]"
                     ],

                     */
                    try
                    {
                        // Derivation goes to the database on every call, so this costs one round
                        // trip per procedure in the tree.
                        SACommandBuilder.DeriveParameters(command);
                    }
                    catch(SAException inner)
                    {
                        throw new Exception($"Unable to derive parameters for stored procedure '{group.Name}'", inner);
                    }
                    _parameterCache[group.Name] = command.Parameters;
            }
            // Grouping by name keeps same-named details next to each other but still visits each
            // one; a duplicate derives again and replaces the cached parameters.
            foreach (var detailsgroup in group.Details.GroupBy(d => d.Name))
            {
                foreach (var detail in detailsgroup)
                {
                    DeriveParametersRecursive(detail);
                }
            }
        }

        public string CallStoredProc(IStoredProcCallSpecs callStoredProcedure)
        {
            string json;

            using (SACommand cmd = new SACommand(callStoredProcedure.Name, Connection, _transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Legacy-connector gebruikt "true" voor de parameter HasResultSet.
                // Hierdoor wordt derive parameters aangeroepen.
                // Tot nu toe is het elke keer goed gegaan met dit legacy gedrag deze parameter op "true"
                // te laten staan.
                processParameters(cmd, callStoredProcedure.Parameters);

                const bool logData = true;
                using (var dr = ExecuteCommand(cmd, $"CallSP: {callStoredProcedure.Name}", logData))
                {
                    if (dr.HasRows)
                    {
                        json = MultiResultsetToJson(dr);
                    }
                    else
                    {
                        json = OkNoDataToJSon();
                    }
                }
            }

            return json;
        }

        private void AssignParameters(SACommand cmd, IEnumerable<ProxyStoredProcParam> requestParameters)
        {

            // Parameters are built only from the request text, without asking the database, so
            // their order and types must match what the procedure or query expects.
            var parameters = CreateParams(requestParameters);
            foreach (var saParameter in parameters)
            {
                cmd.Parameters.Add(saParameter);
            }

        }

        //handle basic JSON deserialization issues for the proxy level.
        //we're going to do it here since it's going to get awful heavy to 
        //do it down the stored procs level. 
        private System.Collections.Generic.List<SAParameter> CreateParams(IEnumerable<ProxyStoredProcParam> requestParameters)
        {
            var prmsOut = new System.Collections.Generic.List<SAParameter>();
            foreach (ProxyStoredProcParam requestParameter in requestParameters)
            {
                //will give: { numeric, 14,10 }.  Examine this closely. 
                string[] parameterString = requestParameter.SADbTypeAsText.Split('(');

                //(string, number, number)
                if (!Enum.TryParse(parameterString[0], out SADbType type))
                {
                    throw new Exception("Unknown SA parameter type " + requestParameter.SADbTypeAsText);
                }

                var parameter = new SAParameter()
                {
                    SADbType = type,
                    ParameterName = requestParameter.Name
                };

                if (parameterString.Length > 1)
                {
                    string[] numbers = parameterString[1].Split(',');
                    // Example: "varchar(20)" leaves "20)", so the ")" is removed and precision
                    // becomes 20 with no scale; a length beyond a byte leaves precision unset.
                    if (byte.TryParse(numbers[0].Replace(")", ""), out var precision))
                    {
                        parameter.Precision = precision;
                    }
                    if (numbers.Length > 1)
                    {
                        var scale = byte.Parse(numbers[1].Split(')')[0]);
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
                            //this should be able to be a date.  Can be null
                            parameter.Value = handleDate(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.DateTime:
                            //this should be able to be a datetime.  Can be null. 
                            parameter.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                            break;
                        case SADbType.Time:
                            //this should be able to be a time.  Can be null
                            parameter.Value = handleTime(requestParameter.Name, requestParameter.Value);
                            break;
                        default:
                            //handle the rest appropriately. 
                            parameter.Value = handleOthers(parameter, requestParameter.Name, requestParameter.Value);
                            break;
                    }
                }
                prmsOut.Add(parameter);
            }
            return prmsOut;
        }


        private void AssignParametersWebservice(SACommand cmd, IEnumerable<ProxyStoredProcParam> requestParameters)
        {
            // The cached SAParameter objects themselves are added; their values are cleared first,
            // so a value of an earlier call of the same procedure is not sent again.
            if (_parameterCache.TryGetValue(cmd.CommandText, out var chachedParameters))
            {
                foreach (SAParameter cachedParam in chachedParameters)
                {
                    cachedParam.Value = null;
                    cmd.Parameters.Add(cachedParam);
                }
            }
            else
            {
                throw new Exception($"There isn't a cached parameter collection for this stored procedure");
            }

            if (cmd.Parameters.Count > 0 && requestParameters.Count() > 0)
            {
                foreach (ProxyStoredProcParam requestParameter in requestParameters)
                {
                    // Unknown request parameters are only logged here, unlike processParameters,
                    // which throws on them.
                    int prmindex = findParameterIndex(cmd.Parameters, requestParameter.Name, false);

                    if (prmindex == -1)
                    {
                        Monitor.Warning($"The request-parameter '{requestParameter.Name}' was not found as a parameter in the stored procedure '{cmd.CommandText}'");
                    }
                    else
                    {
                        SAParameter parameter = cmd.Parameters[prmindex];
                        //dates, datetime, and time will need to be handled differently.
                        if (requestParameter.Value == null)
                        {
                            // DBNull sends NULL for a parameter given without a value.
                            parameter.Value = DBNull.Value;
                            continue;
                        }

                        // Precision and scale given in the request override the derived ones
                        // before the value is checked against them.
                        var parameterString = requestParameter.SADbTypeAsText.Split('(');

                        if (parameterString.Length > 1)
                        {
                            string[] numbers = parameterString[1].Split(',');
                            if (byte.TryParse(numbers[0].Replace(")", ""), out var precision))
                            {
                                parameter.Precision = precision;
                            }
                            if (numbers.Length > 1)
                            {
                                var scale = byte.Parse(numbers[1].Split(')')[0]);
                                parameter.Scale = scale;
                            }
                        }

                        switch (parameter.SADbType)
                        {
                            case SADbType.Date:
                                //this should be able to be a date.  Can be null
                                parameter.Value = handleDate(requestParameter.Name, requestParameter.Value);
                                break;
                            case SADbType.DateTime:
                                //this should be able to be a datetime.  Can be null. 
                                parameter.Value = handleDateTime(requestParameter.Name, requestParameter.Value);
                                break;
                            case SADbType.Time:
                                //this should be able to be a time.  Can be null
                                parameter.Value = handleTime(requestParameter.Name, requestParameter.Value);
                                break;
                            default:
                                //handle the rest appropriately. 
                                parameter.Value = handleOthers(parameter, requestParameter.Name, requestParameter.Value);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds only input parameters, executes inside the current transaction if there is one,
        /// and lets readdata consume the reader; returns the byte count it gives back, or 0 when
        /// there are no rows.
        /// </summary>
        public long ExecuteQuery(
            string sql,
            IQueryCallSpecs queryCallSpecs,
            CallStoredProcedureHandlerStatistics statistics,
            Func<SADataReader, long> readdata)
        {
            long bytecount = 0;
            CallStoredProcedureHandlerStatisticsOutputStatistics spStatistics =
                new CallStoredProcedureHandlerStatisticsOutputStatistics();

            spStatistics.StoredProcedureName = queryCallSpecs.Name;
            spStatistics.NumberOfRowsByResultSet = new Dictionary<string, long>();

            using (SACommand cmd = new SACommand(sql, Connection, _transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                // KNOWNISSUE: message selects support hardcoded optional filters identified by names 
                // "NameXXXX" and "ValueXXXX". All other user-defined types do not support that and
                // are passed as ordinal parameters "@Parameter1" ..  "@Parameter50".
                // 
                var inputParameters = queryCallSpecs.Parameters.Where(p => p.Role == ParameterRole.Input).ToList();
                AssignParameters(cmd, inputParameters);

                using (var dr = ExecuteCommand(cmd, $"CallQuery: {queryCallSpecs.Name}", true))
                {
                    if (dr.HasRows)
                    {
                        bytecount = readdata(dr);
                    }
                }
            }
            // The statistics entry is added even when no rows were read.
            statistics.StoredProcedureOutputStatistics.Add(spStatistics);
            return bytecount;
        }

        public long ExecuteQuery(
            string sql,
            string dependencyLogName,
            Func<SADataReader, long> readdata)
        {
            long bytecount = 0;
            
            using (SACommand cmd = new SACommand(sql, Connection, _transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                using (var dr = ExecuteCommand(cmd, dependencyLogName, true))
                {
                    if (dr.HasRows)
                    {
                        bytecount = readdata(dr);
                    }
                }
            }
            
            return bytecount;
        }


        /// <summary>
        /// Positional parameters are typed from their CLR values. Returns the single int column of
        /// the first row, or 0 when there is no row; more than one column throws.
        /// </summary>
        public int ExecuteSql(string sql, params object[] parameters)
        {

            using (SACommand cmd = new SACommand(sql, Connection, _transaction))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                foreach (object parameter in parameters)
                {
                    var dbParameter = new SAParameter() { Value = parameter };
                    cmd.Parameters.Add(dbParameter);
                }
                using (var dr = ExecuteCommand(cmd, $"ExecuteSql {sql}", true))
                {
                    if (dr.HasRows && dr.Read())
                    {
                        if (dr.FieldCount != 1)
                        {
                            throw new Exception("Unsupported fieldcount in ExecuteSql");
                        }
                        return dr.GetFieldValue<int>(0);
                    }
                }
            }
            return 0;
        }

        //Here we're to call the proper stored procedure and return 
        //the appropriate json back to the connector  

        public void CallStoredProcToJTokenWriter(
            IStoredProcCallSpecs callStoredProcedure, 
            JTokenWriter writer, 
            CallStoredProcedureHandlerStatistics statistics, 
            Action<string,object> tap = null)
        {
            CallStoredProcedureHandlerStatisticsOutputStatistics spStatistics =
                new CallStoredProcedureHandlerStatisticsOutputStatistics();
            
            spStatistics.StoredProcedureName = callStoredProcedure.Name;
            spStatistics.NumberOfRowsByResultSet = new Dictionary<string, long>();

            using (SACommand cmd = new SACommand(callStoredProcedure.Name, Connection, _transaction))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                // Resultset_Plus procedures bind through the parameter cache, so
                // DeriveParametersRecursive must have run for them first.
                System.Action<SACommand, List<ProxyStoredProcParam>> parameterBindingStrategy = AssignParameters;

                if (callStoredProcedure.Result == ResultType.Resultset_Plus)
                {
                    parameterBindingStrategy = AssignParametersWebservice;
                }
                
                parameterBindingStrategy(cmd, callStoredProcedure.Parameters);

                using (var dr = ExecuteCommand(cmd, $"CallSP: {callStoredProcedure.Name}", true))
                {
                    switch (callStoredProcedure.Result)
                    {
                        case ResultType.Resultset_Plus:
                            // The StoredProcedure has a result-set (which will be defined as a webservice-table in the laspfile)
                            // Use the result-set as output in the webservice-response
                            SaWebServicesResultsetDataReaderJsonConverter.Write(/*JsonWriter*/writer, /*SADataReader*/dr, spStatistics);
                            break;
                        default:
                            if (dr.HasRows)
                            {
                                SaMultiResultsetDataReaderJsonConverter.Write(writer, dr, spStatistics, tap);
                            }
                            else
                            {
                                OkNoDataToJSon(writer);
                            }
                            break;
                    }
                }
            }
            statistics.StoredProcedureOutputStatistics.Add(spStatistics);
        }

        /// <summary>
        /// Both Rollback and Commit need StartTransaction to have run and EndTransaction not yet to
        /// have run, otherwise the field is null.
        /// </summary>
        public void Rollback()
        {
            _transaction.Rollback();
        }

        public void Commit()
        {
            _transaction.Commit();
        }

        public SATransaction StartTransaction()
        {
            // Commands created after this point join the transaction; ones created earlier do not.
            _transaction = Connection.BeginTransaction(SAIsolationLevel.ReadCommitted);

            return _transaction;
        }

        public void EndTransaction()
        {
            // Als je nog een keer StartTransaction wil uitvoeren of als je
            // een commando wil uitvoeren op de ExecuteCommand-functie dan krijg
            // je een leuke foutmelding ...
            _transaction = null;
        }
    }
}
