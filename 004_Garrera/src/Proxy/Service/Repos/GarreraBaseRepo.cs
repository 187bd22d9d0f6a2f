/*
 * Serves as the base for the SQL Anywhere repositories: it holds a WatchedConnection, exposes its
 * connection and wraps command execution. Every call through ExecuteCommand or ExecuteNonQuery is
 * timed and reported to the monitor as a dependency, whether it succeeds or fails, and failures
 * are then rethrown. It also supplies parameter builders, reader getters that tolerate nulls and
 * small JSON status writers. Disposing the repository disposes the watched connection, whose
 * Connection is then null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Garrera.Gateway.CloudIntegration;
using Sap.Data.SQLAnywhere;
using Garrera.Proxy.Service.Repos.OldSadataReaderJsonConverter;
using Newtonsoft.Json;

namespace Garrera.Proxy.Service.Repos
{
    internal class GarreraBaseRepo : IDisposable
    {
        private readonly WatchedConnection _watchedConnection;
        private readonly IProxyMonitor _monitor;

        public GarreraBaseRepo(WatchedConnection watchedConnection, IProxyMonitor monitor)
        {
            _watchedConnection = watchedConnection;
            _monitor = monitor;
        }

        /// <summary>
        /// Reads the watched connection on every access instead of caching it, so the value becomes
        /// null once the WatchedConnection has been disposed.
        /// </summary>
        protected SAConnection Connection
        {
            get { return _watchedConnection.Connection; }
        }

        protected IProxyMonitor Monitor
        {
            get { return _monitor; }
        }

        /// <summary>
        /// Adds an unnamed VarChar parameter wrapped in wildcards, so "abc" becomes "%abc%" and
        /// matches any value containing abc in a LIKE clause. Without a name, LogDBDependency
        /// prints it as "unknown".
        /// </summary>
        protected static void AddLikeParam(string zoekterm, SACommand cmd)
        {
            cmd.Parameters.Add(new SAParameter
            {
                SADbType = SADbType.VarChar,
                Value = "%" + zoekterm + "%"
            });
        }

        protected static void AddNumericParam(int id, SACommand cmd)
        {
            cmd.Parameters.Add(new SAParameter
            {
                SADbType = SADbType.Integer,
                Value = id
            });
        }

        /// <summary>
        /// Binds the value as NChar. The name given here is the one LogDBDependency prints next to
        /// the value.
        /// </summary>
        protected static void AddStringParam(string value, SACommand cmd, string parameterName)
        {
            cmd.Parameters.Add(new SAParameter
            {
                ParameterName = parameterName,
                SADbType = SADbType.NChar,
                Value = value
            });
        }

        protected static string StringNullable(SADataReader dr, int colnr)
        {
            if (dr.IsDBNull(colnr))
                return null;
            return dr.GetString(colnr);
        }

        /// <summary>
        /// A null column reads as 0, so callers cannot tell a null from a stored 0.
        /// </summary>
        protected static int IntegerNullable(SADataReader dr, int colnr)
        {
            if (dr.IsDBNull(colnr))
                return 0;
            return dr.GetInt32(colnr);
        }

        /// <summary>
        /// A null column reads as false and any nonzero Int32 as true. The SmallInt variant below
        /// does the same with GetInt16.
        /// </summary>
        protected static bool BooleanFieldAsIntegerNullable(SADataReader dr, int colnr)
        {
            if (dr.IsDBNull(colnr))
                return false;
            return dr.GetInt32(colnr) != 0;
        }

        protected static bool BooleanFieldAsSmallIntNullable(SADataReader dr, int colnr)
        {
            if (dr.IsDBNull(colnr))
                return false;
            return dr.GetInt16(colnr) != 0;
        }

        /// <summary>
        /// Serializes every result set of the reader through the custom converter as indented JSON.
        /// </summary>
        protected static string MultiResultsetToJson(SADataReader dr)
        {
            return JsonConvert.SerializeObject(dr, Newtonsoft.Json.Formatting.Indented, new SaMultiResultsetDataReaderJsonConverter());
        }

        /// <summary>
        /// Produces {"__HEAD":{"result":"Ok"}} as a standalone string.
        /// </summary>
        protected static string OkResultToJSon()
        {
            var stringWriter = new StringWriter();
            var jsonWriter = new JsonTextWriter(stringWriter);

            jsonWriter.WriteStartObject(); // {
            jsonWriter.WritePropertyName("__HEAD");
            jsonWriter.WriteStartObject(); // {
            jsonWriter.WritePropertyName("result");
            jsonWriter.WriteValue("Ok"); // "Ok"
            jsonWriter.WriteEndObject(); // }
            jsonWriter.WriteEndObject(); // }
            jsonWriter.Flush();

            return stringWriter.ToString();
        }

        /// <summary>
        /// Wraps the writer overload in its own outer object, which gives
        /// {"__HEAD":{"result":"OkNoData"}}.
        /// </summary>
        protected static string OkNoDataToJSon()
        {
            var stringWriter = new StringWriter();
            var jsonWriter = new JsonTextWriter(stringWriter);

            jsonWriter.WriteStartObject();
            OkNoDataToJSon(jsonWriter);
            jsonWriter.WriteEndObject();
            jsonWriter.Flush();

            return stringWriter.ToString();
        }

        /// <summary>
        /// Writes only the "__HEAD" property and its object, so the caller must already have an
        /// object open on the writer. That lets the status sit beside other properties in one
        /// response.
        /// </summary>
        public static void OkNoDataToJSon(JsonWriter writer)
        {
            writer.WritePropertyName("__HEAD"); // "__HEAD":
            writer.WriteStartObject(); // {
            writer.WritePropertyName("result");
            writer.WriteValue("OkNoData"); // "OkNoData"
            writer.WriteEndObject(); // }
        }

        /// <summary>
        /// Each branch stops the stopwatch before logging, so the elapsed time covers only the
        /// database call. The exception is rethrown unchanged after it has been logged as a failed
        /// dependency.
        /// </summary>
        protected void ExecuteNonQuery(SACommand cmd, string dependencyName, bool logData = true)
        {
            var timeToExecuteCommandSw = Stopwatch.StartNew();
            var started = DateTimeOffset.UtcNow;
            try
            {
                cmd.ExecuteNonQuery();
                timeToExecuteCommandSw.Stop();
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData);
            }
            catch (SAException e)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData, e.Message);
                throw;
            }
            catch (Exception e)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the open reader, which the caller owns and must dispose. Only an SAException
        /// gets the command text attached under "sqlstatement" in its Data before it is rethrown.
        /// </summary>
        protected SADataReader ExecuteCommand(SACommand command, string dependencyName, bool logData = true)
        {
            var timeToExecuteCommandSw = Stopwatch.StartNew();
            var started = DateTimeOffset.UtcNow;

            try
            {
                var reader = command.ExecuteReader();

                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData);

                return reader;
            }
            catch (SAException e)
            {

                e.Data[@"sqlstatement"] = command.CommandText;
                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData, e.Message);
                throw;
            }
            catch (Exception e)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData, e.Message);
                throw;
            }
        }

        private void LogDBDependency(SACommand command, string dependencyName, DateTimeOffset started, Stopwatch timeToExecuteCommandSw, bool logData, string failure = null)
        {
            var strLogData = new StringBuilder();
            if (logData)
            {
                strLogData.AppendLine(command.CommandText);
                strLogData.AppendLine();

                foreach (var param in command.Parameters)
                {
                    var parameter = (SAParameter)param;
                    var name = string.IsNullOrWhiteSpace(parameter.ParameterName) ? "unknown" : parameter.ParameterName;

                    if (name.ToLower().Contains("password"))
                    {
                        strLogData.AppendLine(name + " = *****");
                    }
                    else
                    {
                        strLogData.AppendLine($"{name} = {parameter.Value}");
                    }
                }
                if (failure != null)
                {
                    strLogData.AppendLine(failure);
                }
            }
            _monitor.Dependency("Garrera5DB",  _watchedConnection.Connection.Database, dependencyName, strLogData.ToString(), started, timeToExecuteCommandSw.Elapsed, "", failure == null);
        }

        /// <summary>
        /// Only the disposing branch does any work, releasing the watched connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _watchedConnection.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
