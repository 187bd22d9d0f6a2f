/*
 * Runs SQL scripts and inspects stored procedure signatures on a database connection, reporting
 * outcomes as reply objects instead of throwing. ExecuteSqlScript runs a single script without an
 * explicit transaction. ExecuteSqlScriptsTransactional runs a batch inside one ReadCommitted
 * transaction and commits only when every non-null script succeeded. FetchParameters2 asks the
 * database for a procedure's parameters and describes each one by its SQL Anywhere type, DbType
 * and CLR type. Script bodies run with logData false, so the monitor receives their timing and
 * outcome but not the SQL text.
 */
using Garrera.Connector.Common.DataAccess;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace Garrera.Connector.Repos
{
    internal class GarreraManagementRepo : GarreraBaseRepo
    {
        public GarreraManagementRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {}


        // Hint: if rows are affected by the drop but not by the create, warnings are thrown ut exception - no autorollback anyway!
        public PlaceStoredProcedureReply ExecuteSqlScript(PlaceStoredProcedureCommand placeStoredProcedure)
        {
            // Any exception, SQL Anywhere or otherwise, becomes a reply with Succes false and its
            // message; only an SAException also supplies NativeError.
            try
            {
                using (SACommand cmdWrite = new SACommand(placeStoredProcedure.SqlBody, Connection))
                {
                    cmdWrite.CommandType = System.Data.CommandType.Text;
                    // logData false keeps the possibly large script body out of the dependency
                    // log.
                    ExecuteCommand(cmdWrite, "PlaceStoredProcedure", false); // in 'large' case we can not use Non-Query: The Row/values was not properly initialized.
                    return new PlaceStoredProcedureReply { Name = placeStoredProcedure.Name, Succes = true };
                }
            }
            catch (SAException sae)
            {
                return new PlaceStoredProcedureReply { Name = placeStoredProcedure.Name, Succes = false, ExceptionMessage = sae.Message, NativeError = sae.NativeError };
            }
            catch (Exception ex)
            {
                return new PlaceStoredProcedureReply { Name = placeStoredProcedure.Name, Succes = false, ExceptionMessage = ex.Message };
            }
        }


        /// <summary>
        /// Warning is higher than setting possible: often affects many rows on the metadata table but due to being metadata expected not to have severe performance effect
        /// *    TO_CHAR( COUNT(*) ) : SQLCODE :100 NOT_FOUND: 0:  SQLSTATE_NOTFOUND: 02000: message: Zero rows affected
        /// </summary>
        /// <param name="placeStoredProcedures"></param>
        /// <returns></returns>
        public PlaceStoredProcedureReplies ExecuteSqlScriptsTransactional(PlaceStoredProcedureCommands placeStoredProcedures)
        {
            PlaceStoredProcedureReplies reply = new PlaceStoredProcedureReplies(placeStoredProcedures.SqlScripts.Count);

            // need a tranasction to provide true or false for one or more scripts execution result
            using (SATransaction transaction = Connection.BeginTransaction(SAIsolationLevel.ReadCommitted))
            {
                // Set by any failing script; a failure does not stop the loop, so later scripts
                // still run in the same transaction and get their own result before the whole
                // batch is rolled back.
                bool atLeastOneInError = false;
                // Results receive one entry per script whose body is not null, in input order;
                // skipped scripts leave no entry.
                foreach (var singleScript in placeStoredProcedures.SqlScripts)
                {
                    // A null body is skipped with a verbose log and counts as neither success nor
                    // failure; an empty string is not null and is executed.
                    if (singleScript.Body == null)
                    {
                        Monitor.Verbose($"Dbn [{Connection.Database}] Script [{singleScript.FullResourceName}] is empty");
                        continue;
                    }

                    // The command is bound to the transaction so its work falls under the commit
                    // or rollback below.
                    using (SACommand cmdWrite = new SACommand(singleScript.Body, Connection, transaction))
                    {
                        // Local timing for the verbose log, separate from the timing that
                        // ExecuteNonQuery reports to the monitor.
                        Stopwatch sw = Stopwatch.StartNew();
                        cmdWrite.CommandType = System.Data.CommandType.Text;
                        
                        try
                        {
                            ExecuteNonQuery(cmdWrite, "PlaceStoredProcedure",false);
                            sw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{singleScript.FullResourceName}] Success Took: {sw.ElapsedMilliseconds}ms");

                            reply.Results.Add(new NamedScriptSuccessResult { FullResourceName = singleScript.FullResourceName, SourceName = singleScript.SourceName });
                        }
                        catch (SAException sae)
                        {
                            sw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{singleScript.FullResourceName}] Fail Took: {sw.ElapsedMilliseconds}ms");
                            reply.Results.Add(new NamedScriptFailedResult { FullResourceName = singleScript.FullResourceName, SourceName = singleScript.SourceName, FailureMessage = sae.Message });
                            atLeastOneInError = true;
                            continue;
                        }
                        catch (Exception ex)
                        {
                            sw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{singleScript.FullResourceName}] Fail Took: {sw.ElapsedMilliseconds}ms");
                            reply.Results.Add(new NamedScriptFailedResult { FullResourceName = singleScript.FullResourceName, SourceName = singleScript.SourceName, FailureMessage = ex.Message });
                            atLeastOneInError = true;
                            continue;
                        }
                    }
                }

                // Example: three scripts with the second failing give results success, failed,
                // success, a rollback of all three, and ExecutedSuccessfully false. If every body
                // is null there are no results, and the empty transaction is committed with true.
                if (!atLeastOneInError)
                {
                    transaction.Commit();
                    reply.ExecutedSuccessfully = true;
                }
                else
                {
                    transaction.Rollback();

                    reply.ExecutedSuccessfully = false;
                }

            }
            return reply;
        }

        /// <summary>
        /// Voert de stored procedure uit op de database en geeft een te gebruiken gegevenstructuur terug
        /// </summary>
        /// <param name="procName">naam van de uit te voeren stored procedure op de database</param>
        public FetchParametersFromStoredProcedureReply FetchParameters2(string procName)
        {
            try
            {
                // The name is used as the command text with StoredProcedure type, so it must be
                // the procedure name alone.
                using (SACommand cmdWrite = new SACommand(procName, Connection))
                {
                    cmdWrite.CommandType = System.Data.CommandType.StoredProcedure;

                    // Queries the database for the procedure's parameter list and fills
                    // cmdWrite.Parameters; an unknown procedure raises an exception and so ends as
                    // a failed reply.
                    SACommandBuilder.DeriveParameters(cmdWrite);

                    FetchParametersFromStoredProcedureReply reply = new FetchParametersFromStoredProcedureReply()
                    {
                        Succes = true,
                        Name = procName,
                        Parameters = new List<FetchParametersFromStoredProcedureReply.SaStoredProcParamDescriptor>()
                    };

                    // ClrType holds the short name and FullClrTypeName the assembly-qualified name
                    // of the CLR type that SqlAnywhereTypeResolver maps the parameter's SADbType
                    // to.
                    foreach (SAParameter parameter in cmdWrite.Parameters)
                    {
                        reply.Parameters.Add(new FetchParametersFromStoredProcedureReply.SaStoredProcParamDescriptor()
                        {
                            ParameterName = parameter.ParameterName,
                            SADbType = parameter.SADbType.ToString(),
                            DbType = parameter.DbType.ToString(),
                            Precision = parameter.Precision,
                            Scale = parameter.Scale,
                            Size = parameter.Size,
                            ClrType = SqlAnywhereTypeResolver.GetClrType(parameter.SADbType).Name,
                            FullClrTypeName = SqlAnywhereTypeResolver.GetClrType(parameter.SADbType).AssemblyQualifiedName
                        });
                    }
                    return reply;
                }
            }
            catch (SAException sae)
            {
                // NativeError is only available on an SAException, so the generic catch below
                // leaves it unset.
                return new FetchParametersFromStoredProcedureReply() { Succes = false, Name = procName, ExceptionMessage = sae.Message, NativeError = sae.NativeError };
            }
            catch (Exception ex)
            {
                return new FetchParametersFromStoredProcedureReply() { Succes = false, Name = procName, ExceptionMessage = ex.Message };
            }
        }
    }
}
