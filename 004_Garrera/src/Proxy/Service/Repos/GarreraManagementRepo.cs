/*
 * Runs SQL scripts taken from commands and reads stored procedure signatures, reporting each
 * outcome as a reply object instead of throwing. A single script runs on its own. A batch runs
 * inside one read-committed transaction that is committed only if no script failed. Procedure
 * parameters are derived from the server and mapped to descriptors holding their types, sizes and
 * resolved CLR type names. Scripts run through the base class with data logging off, so script
 * bodies never appear in dependency records.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Sap.Data.SQLAnywhere;
using CommandType = System.Data.CommandType;

namespace Garrera.Proxy.Service.Repos
{
    internal class GarreraManagementRepo : GarreraBaseRepo
    {
        public GarreraManagementRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {
        }

        /// <summary>
        /// Runs SqlBody as plain text. Any exception becomes a reply with Succes false and the
        /// exception message, and only an SAException also fills NativeError.
        /// </summary>
        public PlaceStoredProcedureReply ExecuteSqlScript(PlaceStoredProcedureCommand placeStoredProcedure)
        {
            try
            {
                using (var command = new SACommand(placeStoredProcedure.SqlBody, Connection))
                {
                    command.CommandType = CommandType.Text;
                    // The reader that comes back is not read, only disposed.
                    ExecuteCommand(command, "PlaceStoredProcedure", false).Dispose();

                    return new PlaceStoredProcedureReply()
                    {
                        Name = placeStoredProcedure.Name,
                        Succes = true
                    };
                }
            }
            catch (SAException ex)
            {
                return new PlaceStoredProcedureReply()
                {
                    Name = placeStoredProcedure.Name,
                    Succes = false,
                    ExceptionMessage = ex.Message,
                    NativeError = ex.NativeError
                };
            }
            catch (Exception ex)
            {
                return new PlaceStoredProcedureReply()
                {
                    Name = placeStoredProcedure.Name,
                    Succes = false,
                    ExceptionMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Runs every script on the same connection inside one transaction. A failure is recorded
        /// but does not stop the loop, so later scripts still run before the batch is rolled back.
        /// For example, if the second of three scripts fails, Results holds a success, a failure
        /// and an entry for the third, and then Rollback undoes everything and ExecutedSuccessfully
        /// is false.
        /// </summary>
        public PlaceStoredProcedureReplies ExecuteSqlScriptsTransactional(PlaceStoredProcedureCommands placeStoredProcedures)
        {
            var replies = new PlaceStoredProcedureReplies(placeStoredProcedures.SqlScripts.Count);

            using (var transaction = Connection.BeginTransaction(SAIsolationLevel.ReadCommitted))
            {
                var failed = false;
                foreach (var script in placeStoredProcedures.SqlScripts)
                {
                    // A script with a null body is skipped with a verbose note and gets no entry
                    // in Results, so Results can be shorter than SqlScripts. A batch made only of
                    // null bodies still commits.
                    if (script.Body == null)
                    {
                        Monitor.Verbose("Dbn [" + Connection.Database + "] Script [" + script.FullResourceName + "] is empty");
                        continue;
                    }

                    // The command is given the transaction so that its work falls under the commit
                    // or rollback below.
                    using (var command = new SACommand(script.Body, Connection, transaction))
                    {
                        // This stopwatch times the script for the verbose log line;
                        // ExecuteNonQuery keeps separate timing for the dependency record.
                        var timeToExecuteCommandSw = System.Diagnostics.Stopwatch.StartNew();
                        command.CommandType = CommandType.Text;

                        try
                        {
                            // ExecuteNonQuery logs and then rethrows, so the catch blocks below
                            // see each error after it has already been reported.
                            ExecuteNonQuery(command, "PlaceStoredProcedure", false);
                            timeToExecuteCommandSw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{script.FullResourceName}] Success Took: {timeToExecuteCommandSw.ElapsedMilliseconds}ms");
                            replies.Results.Add(new NamedScriptSuccessResult
                            {
                                FullResourceName = script.FullResourceName,
                                SourceName = script.SourceName
                            });
                        }
                        catch (SAException ex)
                        {
                            timeToExecuteCommandSw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{script.FullResourceName}] Fail Took: {timeToExecuteCommandSw.ElapsedMilliseconds}ms");
                            replies.Results.Add(new NamedScriptFailedResult
                            {
                                FullResourceName = script.FullResourceName,
                                SourceName = script.SourceName,
                                FailureMessage = ex.Message
                            });
                            failed = true;
                        }
                        catch (Exception ex)
                        {
                            timeToExecuteCommandSw.Stop();
                            Monitor.Verbose($"Dbn [{Connection.Database}] Script [{script.FullResourceName}] Fail Took: {timeToExecuteCommandSw.ElapsedMilliseconds}ms");
                            replies.Results.Add(new NamedScriptFailedResult
                            {
                                FullResourceName = script.FullResourceName,
                                SourceName = script.SourceName,
                                FailureMessage = ex.Message
                            });
                            failed = true;
                        }
                    }
                }
                // The transaction is committed only if no script set failed; either way it is
                // disposed at the end of the using block.
                if (!failed)
                {
                    transaction.Commit();
                    replies.ExecutedSuccessfully = true;
                }
                else
                {
                    transaction.Rollback();
                    replies.ExecutedSuccessfully = false;
                }
            }

            return replies;
        }

        /// <summary>
        /// DeriveParameters fills command.Parameters from the server's description of the
        /// procedure. This path skips ExecuteCommand, so no dependency record is written. Any
        /// exception becomes a reply with Succes false, and only an SAException also carries
        /// NativeError.
        /// </summary>
        public FetchParametersFromStoredProcedureReply FetchParameters2(string procName)
        {
            try
            {
                using (var command = new SACommand(procName, Connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    SACommandBuilder.DeriveParameters(command);

                    var result = new FetchParametersFromStoredProcedureReply
                    {
                        Succes = true,
                        Name = procName,
                        Parameters = new List<FetchParametersFromStoredProcedureReply.SaStoredProcParamDescriptor>()
                    };

                    foreach (SAParameter saParameter in command.Parameters)
                    {
                        result.Parameters.Add(new FetchParametersFromStoredProcedureReply.SaStoredProcParamDescriptor()
                        {
                            ParameterName = saParameter.ParameterName,
                            SADbType = saParameter.SADbType.ToString(),
                            DbType = saParameter.DbType.ToString(),
                            Precision = saParameter.Precision,
                            Scale = saParameter.Scale,
                            Size = saParameter.Size,
                            ClrType = DataAccess.SqlAnywhereTypeResolver.GetClrType(saParameter.SADbType).Name,
                            FullClrTypeName = DataAccess.SqlAnywhereTypeResolver.GetClrType(saParameter.SADbType).AssemblyQualifiedName
                        });
                    }

                    return result;
                }
            }
            catch (SAException ex)
            {
                return new FetchParametersFromStoredProcedureReply()
                {
                    Succes = false,
                    Name = procName,
                    ExceptionMessage = ex.Message,
                    NativeError = ex.NativeError
                };
            }
            catch (Exception ex)
            {
                return new FetchParametersFromStoredProcedureReply()
                {
                    Succes = false,
                    Name = procName,
                    ExceptionMessage = ex.Message
                };
            }
        }
    }
}
