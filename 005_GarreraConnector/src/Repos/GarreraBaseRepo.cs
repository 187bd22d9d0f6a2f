/*
 * Provides a base class for repositories that talk to a SQL Anywhere database through a
 * WatchedConnection, which the repo owns and disposes. Derived repos build SACommands on
 * Connection, add parameters with the static helpers, and run them through ExecuteCommand or
 * ExecuteNonQuery. Both of those time the call and report it to the IProxyMonitor as a dependency,
 * on success and on failure alike, then rethrow any exception unchanged. Static helpers also read
 * nullable columns with default values, and write the small "__HEAD" JSON envelopes that mark a
 * result as Ok or OkNoData or serialize a multi-resultset reader.
 */
using Garrera.Connector.Repos.DataAccess;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Newtonsoft.Json;
using Sap.Data.SQLAnywhere;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Garrera.Connector.Repos
{
	internal class GarreraBaseRepo : IDisposable
	{
		/// <summary>
		/// Disposing this repo disposes the connection, after which its Connection is null, so a
		/// repo must not be used after Dispose.
		/// </summary>
		private readonly WatchedConnection _watchedConnection;
		private readonly IProxyMonitor _monitor;

		public GarreraBaseRepo(WatchedConnection watchedConnection, IProxyMonitor monitor)
		{
			_watchedConnection = watchedConnection;
			_monitor = monitor;
		}

		/// <summary>
		/// Read through on every access rather than cached, so it follows the WatchedConnection and
		/// is null once that has been disposed.
		/// </summary>
		protected SAConnection Connection { get => _watchedConnection.Connection; }
		protected IProxyMonitor Monitor => _monitor;


        /// <summary>
        /// Wraps the term in % on both sides so the LIKE matches it anywhere in the column, e.g.
        /// "abc" becomes "%abc%". The parameter has no name, so it binds by its position among the
        /// command's parameters and must be added in the order the markers appear in the SQL.
        /// </summary>
        protected static void AddLikeParam(string zoekterm, SACommand cmd)
        {
            cmd.Parameters.Add(new SAParameter { SADbType = SADbType.VarChar, Value = "%" + zoekterm + "%" });
        }

        /// <summary>
        /// Unnamed like AddLikeParam, so the order in which parameters are added decides which
        /// marker it fills.
        /// </summary>
        protected static void AddNumericParam(int id, SACommand cmd)
        {
            cmd.Parameters.Add(new SAParameter { SADbType = SADbType.Integer, Value = id });
        }

        /// <summary>
        /// The name given here is also what LogDBDependency prints; unnamed parameters appear in
        /// that log as "unknown".
        /// </summary>
        protected static void AddStringParam(string value, SACommand cmd, string parameterName)
        {
            cmd.Parameters.Add(new SAParameter { ParameterName = parameterName, SADbType = SADbType.VarChar, Value = value });
        }

        protected static string StringNullable(SADataReader dr, int colnr)
        {
            return dr.IsDBNull(colnr) ? null : dr.GetString(colnr);
        }

        /// <summary>
        /// A NULL column comes back as 0, so a caller cannot tell NULL apart from a stored zero.
        /// </summary>
        protected static int IntegerNullable(SADataReader dr, int colnr)
        {
            return dr.IsDBNull(colnr) ? 0 : dr.GetInt32(colnr);
        }

        /// <summary>
        /// Any nonzero integer reads as true and NULL reads as false.
        /// </summary>
        protected static bool BooleanFieldAsIntegerNullable(SADataReader dr, int colnr)
        {
            return dr.IsDBNull(colnr) ? false : dr.GetInt32(colnr) != 0;
        }

        /// <summary>
        /// Same rule as BooleanFieldAsIntegerNullable, but the column is read with GetInt16.
        /// </summary>
        protected static bool BooleanFieldAsSmallIntNullable(SADataReader dr, int colnr)
        {
            return dr.IsDBNull(colnr) ? false : dr.GetInt16(colnr) != 0;
        }

        /// <summary>
        /// The converter consumes the reader: its first result set must list the names of the sets
        /// that follow, and the output is wrapped in an outer JSON object.
        /// </summary>
        protected static string MultiResultsetToJson(SADataReader dr)
        {
            // note: do not move it from this DLL to another DLL because it relies on finding the override on the
            // 'MultiResultsetHandler' which is 'internal' and hence is found only, when they are in the same assembly

            return JsonConvert.SerializeObject(dr, Formatting.Indented, new SaMultiResultsetDataReaderJsonConverter());
        }

        /// <summary>
        /// JsonTextWriter writes without indentation by default, so the result is the compact text
        /// {"__HEAD":{"result":"Ok"}}.
        /// </summary>
        protected static string OkResultToJSon()
        {
            StringWriter sw = new StringWriter();
            JsonWriter writer = new JsonTextWriter(sw);
            writer.WriteStartObject();
            writer.WritePropertyName("__HEAD");
            writer.WriteStartObject();
            writer.WritePropertyName("result");
            writer.WriteValue("Ok");
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Produces {"__HEAD":{"result":"OkNoData"}}; the outer object is opened and closed here
        /// and the head itself comes from the public overload.
        /// </summary>
        protected static string OkNoDataToJSon()
        {
            StringWriter sw = new StringWriter();
            JsonWriter writer = new JsonTextWriter(sw);
            writer.WriteStartObject();
            OkNoDataToJSon(writer);
            writer.WriteEndObject();

            writer.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Writes only the "__HEAD" property and its object, so the caller must already be inside
        /// an open JSON object; it is public so other writers can embed the same head.
        /// </summary>
        public static void OkNoDataToJSon(JsonWriter writer)
        {
            writer.WritePropertyName("__HEAD");
            writer.WriteStartObject();
            writer.WritePropertyName("result");
            writer.WriteValue("OkNoData");
            writer.WriteEndObject();
        }

        /// <summary>
        /// Executes the specified SQL command.
        /// </summary>
        /// <param name="cmd">The SQL command.</param>
        ///
        /// <exception cref="SAException">In case of failure (e.g. when a trigger raises an error)</exception>
        protected void ExecuteNonQuery(SACommand cmd, string dependencyName, bool logData = true)
        {
            // Both the stopwatch and the start time are taken before the call so that a failing
            // call is timed and reported as well.
            Stopwatch timeToExecuteCommandSw = Stopwatch.StartNew();
            DateTimeOffset started = DateTime.UtcNow;
            try
            {
                cmd.ExecuteNonQuery();

                timeToExecuteCommandSw.Stop();
                // Logged here only after success; the catch blocks log the same dependency with
                // the failure message, which marks it as unsuccessful.
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData);
            }
            // 2022-06 stay away from logging exception in this private method, just work this way: expose it all in the way it was thrown.
            catch (SAException ex)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData, ex.Message);
                // A bare throw keeps the original stack trace, so callers see the exception
                // exactly as the provider raised it.
                throw;
            }
            catch (Exception ex)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(cmd, dependencyName, started, timeToExecuteCommandSw, logData, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Executes the specified SQL command.
        /// </summary>
        /// <param name="command">The SQL command.</param>
        /// <returns>
        /// Result in a SADataReader .
        /// Caller is responsible for disposing the returned datareader as soon as possible
        /// </returns>
        ///
        /// <exception cref="SAException">In case of failure, when 
        /// the SQL command is erroneous or another exception like in rollback scenarios</exception>
        protected SADataReader ExecuteCommand(SACommand command, string dependencyName, bool logData = true)
        {
            Stopwatch timeToExecuteCommandSw = Stopwatch.StartNew();
            DateTimeOffset started = DateTime.UtcNow;
            try
            {
                // The reader is returned still open; the caller must dispose it.
                SADataReader reader = command.ExecuteReader();

                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData);

                return reader;
            }
            // 2022-06 stay away from logging exception in this private method, just work this way: expose it all in the way it was thrown.
            catch (SAException saEx)
            {
                // Attaches the SQL text to the exception's Data under a shared key, so handlers
                // further up can report which statement failed; only SAException gets this.
                saEx.Data[SAExceptionDataKeys.SqlStatement] = command.CommandText;

                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData, saEx.Message);
                throw;
            }
            catch (Exception ex)
            {
                timeToExecuteCommandSw.Stop();
                LogDBDependency(command, dependencyName, started, timeToExecuteCommandSw, logData, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// When logData is true the detail is the SQL text, a blank line, one "name = value" line
        /// per parameter and the failure message if any; when false the detail is empty but the
        /// call, its timing and its outcome are still reported. Success is taken from failure being
        /// null.
        /// </summary>
        private void LogDBDependency(SACommand command, string dependencyName, DateTimeOffset started, Stopwatch timeToExecuteCommandSw, bool logData, string failure = null)
        {
            StringBuilder sb = new StringBuilder();
            if (logData)
            {
                sb.AppendLine(command.CommandText);
                sb.AppendLine();
                foreach (SAParameter param in command.Parameters)
                {
                    var name = string.IsNullOrWhiteSpace(param.ParameterName) ? "unknown" : param.ParameterName;
                    // Case-insensitive match anywhere in the name, so e.g. "UserPassword" prints
                    // as "UserPassword = *****"; an unnamed parameter is shown as unknown and is
                    // never masked.
                    if (name.ToLower().Contains("password"))
                    {
                        sb.AppendLine($"{name} = *****");
                    }
                    else
                    {
                        sb.AppendLine($"{name} = {param.Value}");
                    }
                }
                if (failure != null)
                {
                    sb.AppendLine(failure);
                }
            }
            // Reported under the fixed type "Garrera5DB" with the connection's database name as
            // the target.
            this._monitor.Dependency("Garrera5DB", _watchedConnection.Connection.Database, dependencyName,
                sb.ToString(), started, timeToExecuteCommandSw.Elapsed, "", failure == null);
        }

        #region Dispose

        /// <summary>
        /// Makes Dispose idempotent: a second call changes nothing.
        /// </summary>
        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Releasing the connection also decrements its usage counter inside
                    // WatchedConnection.
                    _watchedConnection?.Dispose();
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

}
