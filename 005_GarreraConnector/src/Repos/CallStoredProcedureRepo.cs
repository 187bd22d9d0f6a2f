/*
 * Runs a stored-procedure command against a chosen administration database and fills a reply with
 * its JSON result, error details, access blockage code and timings. For databases other than
 * QSysteem, an access check against QSysteem runs first, and the administration is opened only
 * when that check leaves the blockage code at 0. Both stages try to take a read lock from the
 * shared administration locks without waiting, so a lock that is not free at once gives a blockage
 * instead of a wait. Walk builds the result by recursing through the command's detail groups
 * inside one transaction and feeding parent row values into child parameters. DebugHelpers formats
 * a command's parameters and call-group tree for the monitor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Garrera.Connector.Context;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Gateway.CloudIntegration.Extensions;
using Garrera.Gateway.CloudIntegration.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Repos
{
    class CallStoredProcedureRepo : ICallStoredProcedureRepo
    {
        private readonly IRepositoryFactory _repositoryFactory;
        /// <summary>
        /// Supplies one locker per administration name; both QSysteem and the target database are
        /// locked through it.
        /// </summary>
        private readonly IAdministratieLocks _administratieLocks;
        /// <summary>
        /// Used both by SatifiesRights and by the filling of rights parameters in Walk.
        /// </summary>
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly Garrera.Gateway.CloudIntegration.IProxyMonitor _monitor;
        /// <summary>
        /// Supplies the registry keys that FillGarrera5RegistryParams substitutes into parameters.
        /// </summary>
        private readonly IContext _context;


        public CallStoredProcedureRepo(IRepositoryFactory repositoryFactory, IAdministratieLocks administratieLocks, IGarreraUserRightsCacheService userRightsCacheService, Garrera.Gateway.CloudIntegration.IProxyMonitor monitor, IContext context)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _monitor = monitor;
            _context = context;
        }

        /// <summary>
        /// The reply is created first with ExecutedSuccessfully true, and only failure paths set it
        /// to false. A rights failure or a stored-procedure error is reported through ErrorCode and
        /// Melding with the blockage code left at 0. Access problems set AccessBlockageCode
        /// instead, and the finally block supplies their message. Exceptions other than the three
        /// caught types reach the caller after the finally has run.
        /// </summary>
        public void ExecuteStoredProcedure(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply)
        {
            reply = new CallStoredProcedureReply();
            reply.ExecutedSuccessfully = true;

            try
            {
                // When the target is QSysteem itself, the access check is skipped, so the blockage
                // code stays 0 and execution goes straight to the administration stage.
                if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
                {
                    //Open en After_connect van Qsysteem
                    var openQsysteemWatch = System.Diagnostics.Stopwatch.StartNew();
                    using (var qsysRepo = _repositoryFactory.BuildEnvironmentRepoForQSysteem(_monitor))
                    {
                        openQsysteemWatch.Stop();
                        reply.Statistics.OpenConnectionQSysteemTime = openQsysteemWatch.Elapsed;

                        var getQSysteemReadLockWatch = System.Diagnostics.Stopwatch.StartNew();
                        // With a timeout of 0, TryEnterReadLock returns at once, so a lock that
                        // cannot be had immediately is reported as StoredProcedureUpdateInProgress
                        // instead of making the call wait.
                        var qsysLock = _administratieLocks.GetAdministrationLocker("QSysteem");
                        if (qsysLock.TryEnterReadLock(0))
                        {
                            getQSysteemReadLockWatch.Stop();
                            reply.Statistics.GetReadLockQSysteemTime = getQSysteemReadLockWatch.Elapsed;
                            List<ToegangsDescriptor> descriptors;

                            try
                            {
                                var execAdminInfoWatch = System.Diagnostics.Stopwatch.StartNew();
                                descriptors = qsysRepo.AdminInfo(context.DatabaseName, context.Garrera5User);
                                execAdminInfoWatch.Stop();
                                reply.Statistics.ReadAdminInfoSPTime = execAdminInfoWatch.Elapsed;


                            }
                            finally
                            {
                                // The lock is released right after AdminInfo, before the
                                // descriptors are evaluated, and also when AdminInfo throws.
                                qsysLock.ExitReadLock();
                            }

                            // Only the first descriptor decides access. Example: a descriptor that
                            // may log in, is not systeembeheer and has AccessToAdmin -1 gives
                            // UserHasNoAccess. With AccessToAdmin 3, the code becomes that
                            // descriptor's AdminGeblokkeerd, so an AdminGeblokkeerd of 0 lets
                            // execution continue.
                            if (descriptors.Count == 0)
                            {
                                reply.AccessBlockageCode = AdminBlockade.AdminNotFoundOrInaccessable;
                            }
                            else
                            {
                                if (descriptors[0].GebruikerMagInloggen )
                                {
                                    if (descriptors[0].GebruikerIsSysteembeheer || descriptors[0].AccessToAdmin != -1)
                                    {
                                        reply.AccessBlockageCode = descriptors[0].AdminGeblokkeerd;
                                    }
                                    else
                                    {
                                        reply.AccessBlockageCode = AdminBlockade.UserHasNoAccess; 
                                    }
                                }
                                else
                                {
                                    reply.AccessBlockageCode = AdminBlockade.UserHasNoAccess;
                                }
                            }
                        }
                        else
                        {
                            reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                        }
                    }
                }

                // Zero means no blockage, reached either after a passing QSysteem check or
                // directly for QSysteem.
                if (reply.AccessBlockageCode == 0)
                {
                    //Open van de gekozen administratie en uitvoering van sp.
                    var getAdminReadLockWatch = System.Diagnostics.Stopwatch.StartNew();
                    var readLock = _administratieLocks.GetAdministrationLocker(context.DatabaseName);

                    // The same zero-timeout attempt as for QSysteem, now on the lock named after
                    // the target database.
                    if (readLock.TryEnterReadLock(0))
                    {
                        getAdminReadLockWatch.Stop();
                        reply.Statistics.GetReadLockAdminTime = getAdminReadLockWatch.Elapsed;

                        try
                        {
                            // DataSet results open the connection as the web-service user and
                            // other result types as the user. The same result type also selects
                            // parameter derivation and the error mapping below.
                            var impersonate = command.Result == ResultType.DataSet ? Impersonate.AsWebServiceUser : Impersonate.AsUser;

                            var openAdminWatch = System.Diagnostics.Stopwatch.StartNew();
                            using (var repository = _repositoryFactory.BuildStoredProcCaller(context.DatabaseName, _monitor, impersonate)) //Open en After_connect van administratie database
                            {
                                openAdminWatch.Stop();

                                reply.Statistics.OpenConnectionAdminTime = openAdminWatch.Elapsed;

                                var getSatifiesRightWatch = System.Diagnostics.Stopwatch.StartNew();
                                // Rights are checked only after the connection is open. If they
                                // fail, nothing is executed and the reply carries ErrorCode 1 with
                                // blockage 0.
                                var satifiesRights = SatifiesRights(command.RequiredRights, context);
                                getSatifiesRightWatch.Stop();

                                reply.Statistics.GetSatifiesRightsTime = getSatifiesRightWatch.Elapsed;

                                if (satifiesRights)
                                {
                                    var executeOnAdminWatch = System.Diagnostics.Stopwatch.StartNew();

                                    if (command.Result == ResultType.DataSet)
                                    {
                                        // Parameters of the command and its nested groups are
                                        // derived only for DataSet results.
                                        repository.DeriveParametersRecursive(command);
                                    }
                                    // All nested procedure calls made by Walk share this one
                                    // transaction, so a failure in any child group rolls back the
                                    // whole tree.
                                    using (repository.StartTransaction())
                                    {
                                        try
                                        {
                                            var writer = new JTokenWriter();
                                            // The root group is walked with no parent lookup, so
                                            // FeedFromParent values are filled only for detail
                                            // groups.
                                            Walk(command, writer, repository, null, context, reply.Statistics);
                                            repository.Commit();

                                            // The reply receives the writer's token, cast to
                                            // JObject, only after the commit has succeeded.
                                            reply.SerialResult = (JObject)writer.Token;
                                        }
                                        catch (SAException)
                                        {
                                            // Every exception rolls back and is rethrown. SA
                                            // errors are then mapped by the catch below, other
                                            // types reach the outer handlers, and EndTransaction
                                            // runs in every case.
                                            repository.Rollback(); //Return en throw de exceptie.
                                            throw;
                                        }
                                        catch (Exception)
                                        {
                                            repository.Rollback();
                                            throw;
                                        }
                                        finally { repository.EndTransaction(); }
                                    }
                                    executeOnAdminWatch.Stop();
                                    reply.Statistics.ExecuteSpOnAdminTime = executeOnAdminWatch.Elapsed;
                                }
                                else
                                {
                                    reply.ErrorCode = 1;
                                    reply.Melding = "Onvoldoende rechten";
                                    reply.ExecutedSuccessfully = false;
                                }
                            }
                        }
                        catch (SAException ex) //Fout bij sp-uitvoering.
                        {
                            // This handler sits inside the lock's try, so the read lock is still
                            // released by the finally below. For DataSet results the native error
                            // code is kept as it is; for other results a RAISERROR has its code
                            // made positive.
                            if (command.Result == ResultType.DataSet)
                            {
                                reply.ExecutedSuccessfully = false;
                                reply.ErrorCode = ex.NativeError;
                                if (ex.Message.StartsWith("RAISERROR"))
                                {
                                    // Replace removes the prefix wherever it appears and drops all
                                    // newlines. For example, "RAISERROR executed: Stock too low\n"
                                    // becomes "Stock too low".
                                    reply.Melding = ex.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                                }
                                else
                                {
                                    reply.Melding = ex.Message;
                                }
                            }
                            else
                            {
                                reply.ExecutedSuccessfully = false;
                                if (ex.Message.StartsWith("RAISERROR"))
                                {
                                    reply.ErrorCode = Math.Abs(ex.NativeError);
                                    reply.Melding = ex.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                                }
                                else
                                {
                                    reply.ErrorCode = ex.NativeError;
                                    reply.Melding = ex.Message;
                                }
                            }
                        }
                        finally { readLock.ExitReadLock(); }
                    }
                    else
                    {
                        reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                    }
                }
            }
            catch (ParameterTypeMismatchException ex) //Fout bij opbouwen json in stored proc daemon.
            {
                // Clearing the blockage keeps the finally below from adding a blockage message;
                // the finally still runs after this return.
                reply.AccessBlockageCode = 0;
                reply.ErrorCode = 1;
                reply.Melding = ex.Message;
                reply.ExecutedSuccessfully = false;
                return;
            }
            catch (GarreraDatabaseServerInaccessableException ex)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseServerInaccessable;
                // Uses the native error of the first listed error, or -1 when the list is empty.
                reply.ErrorCode = ex.Errors.FirstOrDefault()?.NativeError ?? -1;
                reply.Melding = ex.Message;
                reply.ExecutedSuccessfully = false;
            }
            catch (GarreraDatabaseServerInvalidLoginException ex)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseLoginInvalid;
                reply.ErrorCode = ex.NativeError;
                reply.Melding = ex.Message;
                reply.ExecutedSuccessfully = false;
            }
            finally
            {
                if (reply.AccessBlockageCode != 0)
                {
                    // ??= keeps a message already set by a catch block; otherwise the blockage
                    // reason is formatted with the database name as its argument. Any nonzero
                    // blockage forces ExecutedSuccessfully to false.
                    reply.Melding ??= string.Format(AdminBlockade.GetReason(reply.AccessBlockageCode), context.DatabaseName);
                    reply.ExecutedSuccessfully = false;
                }
            }
        }

        /// <summary>
        /// Writes one group's procedure output as nested JSON and recurses into its detail groups.
        /// The group's parameters are changed in place before the call: rights and registry markers
        /// are resolved, and FeedFromParent parameters are read from the parent's row.
        /// </summary>
        private void Walk(IStoredProcCallSpecs group, JTokenWriter writer, StoredProcCallingRepo repo, Func<string, object> findInParent, CallDatabaseContext context, CallStoredProcedureHandlerStatistics statistics)
        {
            // Holds the first value reported for each column name; the child groups of this group
            // read their FeedFromParent values from it.
            var valueRow = new Dictionary<string, object>();

            // als parameters bijv. :rights bevatten zo invullen
            FillGebruikersRechtenParams(group.Parameters, context);

            // als parameters bijv. :HKEY_LOCAL_MACHINE\SOFTWARE\Garrera5 zo invullen
            FillGarrera5RegistryParams(group.Parameters);

            // findInParent is null only for the root call. A FeedFromParent name that is absent
            // from the parent row makes the dictionary lookup throw KeyNotFoundException, which
            // aborts the walk.
            if (findInParent != null)
            {
                foreach (var parentkey in group.Parameters.Where(p => p.FeedFromParent != null))
                {
                    var parentValue = findInParent(parentkey.FeedFromParent);
                    // The parent value is stored as its ToString text.
                    parentkey.Value = parentValue.ToString();
                }
            }

            using (JTokenWriterHelpers.CreateNestedWriter(writer))
            {
                // A later value for a column name already present is ignored, so children see the
                // first one reported.
                repo.CallStoredProcToJTokenWriter(group, writer, statistics, (columnname, value) =>
                {
                    if (!valueRow.ContainsKey(columnname))
                    {
                        valueRow.Add(columnname, value);
                    }
                });

                // Details sharing a Name go under one JSON property whose array holds one nested
                // output per child group. For example, details named Lines, Lines and Notes give a
                // Lines array with two entries and a Notes array with one.
                foreach (var details in group.Details.GroupBy(d => d.Name))
                {
                    writer.WritePropertyName(details.Key);

                    writer.WriteStartArray();

                    foreach (var childgroup in details)
                    {
                        // Every child of this group gets a lookup into the same parent row.
                        var immutableValueRow = valueRow;
                        Walk(childgroup, writer, repo, s => immutableValueRow[s], context, statistics);
                    }
                    writer.WriteEndArray();
                }
            }
        }

        /// <summary>
        /// Strips the ":garrera5Registry" marker from the name and replaces the value, which is used
        /// as a registry key, with that key's stored value, or empty when it is null.
        /// </summary>
        private void FillGarrera5RegistryParams(List<ProxyStoredProcParam> parameters)
        {
            var garrera5Registry =
                parameters.Where(p => p.IsGarrera5Registry()).ToList();

            if (garrera5Registry.Any())
            {
                foreach (var param in garrera5Registry)
                {
                    param.Name = param.Name.Replace(":garrera5Registry", "");
                    param.Value = _context.GarreraErp.AllGarreraErpRegistryKeys[param.Value] ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// For databases other than QSysteem, each rights parameter loses ":rights" from its name.
        /// Its comma-separated value is cut down to the rights the user holds, written with a
        /// leading and a trailing comma. Example: "A,B,,C" for a user holding A and C becomes
        /// ",A,C,", and holding none gives ",". Entries are compared without trimming. For
        /// QSysteem, the parameters are left unchanged, markers included.
        /// </summary>
        private void FillGebruikersRechtenParams(List<ProxyStoredProcParam> parameters, CallDatabaseContext context)
        {
            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var userRightsParams = parameters.Where(p => p.IsGarrera5Rights()).ToList();
                if (userRightsParams.Any())
                {
                    var userRights = _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                    foreach (var param in userRightsParams)
                    {
                        param.Name = param.Name.Replace(":rights", "");
                        string paramRights = param.Value;
                        var stringBuilder = new StringBuilder(",");
                        foreach (var paramRight in paramRights.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(paramRight) && userRights.Contains(paramRight))
                            {
                                stringBuilder.Append(paramRight);
                                stringBuilder.Append(",");
                            }
                        }
                        param.Value = stringBuilder.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when no rights are required or the target is QSysteem. Otherwise every
        /// non-blank comma-separated entry must be among the user's rights. Example: "A,,B" needs A
        /// and B and ignores the empty entry, while " A" is looked up with its leading space.
        /// </summary>
        private bool SatifiesRights(string benodigdeRechten, CallDatabaseContext context)
        {
            if (string.IsNullOrWhiteSpace(benodigdeRechten))
            {
                return true;
            }

            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var userRights = _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                foreach (var recht in benodigdeRechten.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(recht) && !userRights.Contains(recht))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }


    /// <summary>
    /// Builds one multi-line Info message per command: a header with the command name, one line per
    /// top-level parameter, then the call-group tree.
    /// </summary>
    static class DebugHelpers
    {
        internal static void ToLogger(this CallStoredProcedureCommand command,
            Garrera.Gateway.CloudIntegration.IProxyMonitor monitor)
        {
            var text = new StringBuilder();
            text.AppendLine($"GET Call Request {command.Name}");
            LogParameters(command, text);
            LogCallGroup(command, text);
            monitor.Info(text.ToString());
        }

        private static void LogParameters(CallStoredProcedureCommand command, StringBuilder text)
        {
            text.AppendLine("Parameters");
            foreach (var parameter in command.Parameters)
            {
                LogParameter(parameter, text);
            }
        }

        private static void LogParameter(ProxyStoredProcParam parameter, StringBuilder text)
        {
            // Null names and values print as placeholders rather than as empty text.
            text.AppendLine($" Name: {parameter.Name ?? "unknown"} Value: {parameter.Value ?? "NULL"} Source {parameter.Source} Role {parameter.Role}");
        }


        /// <summary>
        /// The command itself is passed in as the root group. Each detail is headed by a "Detail"
        /// line and recursed into, but only the command's own parameters are logged.
        /// </summary>
        private static void LogCallGroup(CallGroup callGroup, StringBuilder text)
        {
            if (callGroup.ScaleSingle)
            {
                text.AppendLine(" ScaleSingle");
            }

            LogColumns(callGroup.Columns, text);

            foreach (var detail in callGroup.Details)
            {
                text.AppendLine($"Detail {detail.Name}");
                LogCallGroup(detail, text);
            }
        }

        private static void LogColumns(List<QueryColumn> columns, StringBuilder text)
        {
            // Columns that are neither Publish nor Express are left out of the log.
            foreach (var column in columns.Where(column => column.Publish || column.Express))
            {
                text.Append($"ColumnName {column.ColumnName}");
                if (column.Express)
                {
                    text.Append(" Express");
                }

                if (column.Publish)
                {
                    text.Append(" Publish");
                }

                if (column.ApiFieldName != null)
                {
                    text.Append($" ApiFieldName {column.ApiFieldName}");
                }

                text.AppendLine();
            }
        }
    }
}
