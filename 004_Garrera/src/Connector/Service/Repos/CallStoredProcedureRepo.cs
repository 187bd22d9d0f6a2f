/*
 * Runs a stored procedure on a named database for a user and returns the outcome, timings and any
 * access blockage in a CallStoredProcedureReply. Unless the target is QSysteem itself, access is
 * first judged from admin info read from QSysteem under a non-blocking read lock, and only a zero
 * AccessBlockageCode lets the call go on. The call then runs under a non-blocking read lock on the
 * target database's own locker, after a rights check, inside one transaction. Walk executes the
 * root group and recurses into detail groups, filling ":rights" and registry parameters, feeding
 * child parameters from the parent's row and streaming every result set into one JTokenWriter. SQL
 * Anywhere errors, the two database-server exceptions and blockages become ErrorCode, Melding and
 * ExecutedSuccessfully; other exceptions leave the method.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Gateway.CloudIntegration.Json;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service;
using Sap.Data.SQLAnywhere;


namespace Garrera.Connector.Service.Repos
{

    internal class CallStoredProcedureRepo : ICallStoredProcedureRepo
    {
        /// <summary>
        /// Builds both the QSysteem environment repo used for the access check and the per-database
        /// stored procedure caller.
        /// </summary>
        private readonly IRepositoryFactory _repositoryFactory;
        /// <summary>
        /// Supplies one reader-writer locker per administration name; this class only ever takes
        /// read locks, with a zero timeout.
        /// </summary>
        private readonly Proxy.Service.Handlers.IAdministratieLocks _administratieLocks;
        /// <summary>
        /// Source of the user's rights for both SatifiesRights and the ":rights" parameter filling.
        /// </summary>
        private readonly Proxy.Service.Services.IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly IProxyMonitor _monitor;

        internal CallStoredProcedureRepo(IRepositoryFactory repositoryFactory, Proxy.Service.Handlers.IAdministratieLocks administratieLocks, Proxy.Service.Services.IGarreraUserRightsCacheService userRightsCacheService, IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _monitor = monitor;
        }

        /// <summary>
        /// The reply is an out parameter and is assigned before anything can throw, so callers get
        /// a populated reply even when an uncaught exception propagates, because the outer finally
        /// still runs first.
        /// </summary>
        public void ExecuteStoredProcedure(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply)
        {
            // Starts optimistic; every failure path below sets ExecutedSuccessfully back to false.
            reply = new CallStoredProcedureReply
            {
                ExecutedSuccessfully = true
            };

            try
            {
                // Calls against QSysteem skip this check, so their AccessBlockageCode stays at its
                // default and they go straight on to execution.
                if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
                {
                    var openConnectionTimer = Stopwatch.StartNew();
                    using (var enviromentRepo = _repositoryFactory.BuildEnvironmentRepoForQSysteem(_monitor))
                    {
                        openConnectionTimer.Stop();
                        reply.Statistics.OpenConnectionQSysteemTime = openConnectionTimer.Elapsed;
                        var readLockTimer = Stopwatch.StartNew();
                        var adminInfoLocker = _administratieLocks.GetAdministrationLocker("QSysteem");
                        // A zero timeout means the lock is tried once and never waited for; if a
                        // writer holds it the call is refused at once with
                        // StoredProcedureUpdateInProgress.
                        if (adminInfoLocker.TryEnterReadLock(0))
                        {
                            readLockTimer.Stop();
                            reply.Statistics.GetReadLockQSysteemTime = readLockTimer.Elapsed;
                            List<ToegangsDescriptor> admininfoListNew;
                            try
                            {
                                var adminInfoTimer = Stopwatch.StartNew();
                                admininfoListNew = enviromentRepo.AdminInfo(context.DatabaseName, context.Garrera5User);
                                adminInfoTimer.Stop();
                                reply.Statistics.ReadAdminInfoSPTime = adminInfoTimer.Elapsed;
                            }
                            finally
                            {
                                // The QSysteem lock is released as soon as the admin info is read,
                                // so it is not held while the target database is used.
                                adminInfoLocker.ExitReadLock();
                            }
                            // Only the first descriptor is consulted; an empty list means the
                            // database or user was not found.
                            if (admininfoListNew.Count == 0)
                            {
                                reply.AccessBlockageCode = AdminBlockade.AdminNotFoundOrInaccessable;
                            }
                            else
                            {
                                // Access needs the login flag plus either system-management status
                                // or an AccessToAdmin other than -1, for example login allowed,
                                // not systeembeheer and AccessToAdmin 3 passes; the admin's own
                                // blockage code is then copied through.
                                if (admininfoListNew[0].GebruikerMagInloggen && (admininfoListNew[0].GebruikerIsSysteembeheer || (admininfoListNew[0].AccessToAdmin != -1)))
                                {

                                    reply.AccessBlockageCode = admininfoListNew[0].AdminGeblokkeerd;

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
                // Zero means no blockage, either from the check above or because the target is
                // QSysteem.
                if (reply.AccessBlockageCode == 0)
                {

                    var adminLockTimer = Stopwatch.StartNew();
                    var adminLocker = _administratieLocks.GetAdministrationLocker(context.DatabaseName);
                    // Same non-blocking rule as for QSysteem, now on the target database's own
                    // locker; it is released only in the finally below, after the transaction
                    // ends.
                    if (adminLocker.TryEnterReadLock(0))
                    {
                        adminLockTimer.Stop();
                        reply.Statistics.GetReadLockAdminTime = adminLockTimer.Elapsed;
                        try
                        {

                            // Only result-table calls open the connection with impersonation.
                            var logOn = command.Result == ResultType.ResultTable
                                ? Impersonate.Yes
                                : Impersonate.No;
                            var openAdminConnectionTimer = Stopwatch.StartNew();
                            using (var adminRepo = _repositoryFactory.BuildStoredProcCaller(context.DatabaseName, _monitor, logOn))
                            {
                                openAdminConnectionTimer.Stop();
                                reply.Statistics.OpenConnectionAdminTime = openAdminConnectionTimer.Elapsed;
                                var rightsTimer = Stopwatch.StartNew();
                                // The connection is already open when rights are checked, so a
                                // user without rights still pays the connection cost, and that
                                // time is recorded.
                                var hasRights = SatifiesRights(command.RequiredRights, context);
                                rightsTimer.Stop();
                                reply.Statistics.GetSatifiesRightsTime = rightsTimer.Elapsed;
                                if (hasRights)
                                {
                                    var executeTimer = Stopwatch.StartNew();
                                    //de result is een tabel. De types van de columns staat nergens beschreven dus moeten we het zelf achterhalen.
                                    if (command.Result == ResultType.ResultTable)
                                    {
                                        // Result-table calls have no described column types, so
                                        // parameters are derived recursively over the whole
                                        // command tree before execution.
                                        adminRepo.DeriveParametersRecursive(command);
                                    }

                                    using (adminRepo.StartTransaction())
                                    {
                                        try
                                        {
                                            //Het resultaat van de StoredProc wordt via de TokenWriter gepiped naar de result
                                            //chop nested groups in pieces and feed them with the values for foreign key associated parameters
                                            JTokenWriter tokenWriter = new JTokenWriter();
                                            // The root group gets a null parent resolver; only
                                            // nested detail groups receive one.
                                            Walk(command, tokenWriter, adminRepo, null, context, reply.Statistics);
                                            adminRepo.Commit();
                                            // The writer's token is taken only after a successful
                                            // commit, so a failed call never sets SerialResult.
                                            reply.SerialResult = (JObject)tokenWriter.Token;
                                        }
                                        catch(SAException)
                                        {
                                            // Both catches roll back and rethrow; an SAException
                                            // lands in the handler below, while any other
                                            // exception leaves this method after the lock and the
                                            // transaction are released.
                                            adminRepo.Rollback();
                                            throw;
                                        }
                                        catch(Exception)
                                        {
                                            adminRepo.Rollback();
                                            throw;
                                        }
                                        finally
                                        {
                                            // Runs after commit or rollback and before the admin
                                            // lock is released in the outer finally.
                                            adminRepo.EndTransaction();
                                        }
                                    }
                                    // Reached only when execution succeeded, so
                                    // ExecuteSpOnAdminTime is never set on failure.
                                    executeTimer.Stop();
                                    reply.Statistics.ExecuteSpOnAdminTime = executeTimer.Elapsed;
                                }
                                else
                                {
                                    // Insufficient rights is reported as ErrorCode 1 without any
                                    // blockage code.
                                    reply.ErrorCode = 1;
                                    reply.Melding = "Onvoldoende rechten";
                                    reply.ExecutedSuccessfully = false;
                                }
                            }
                        }
                        catch (SAException sae)
                        {
                            // For result-table calls the native error is kept as is; for other
                            // calls a RAISERROR gets its absolute value, for example -17000
                            // becomes 17000.
                            if (command.Result == ResultType.ResultTable)
                            {
                                reply.ExecutedSuccessfully = false;
                                reply.ErrorCode = sae.NativeError;
                                if (sae.Message.StartsWith("RAISERROR"))
                                {
                                    // Strips the prefix and newlines, so "RAISERROR executed: Bad
                                    // input\n" becomes "Bad input".
                                    reply.Melding = sae.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                                }
                                else
                                {
                                    reply.Melding = sae.Message;
                                }
                            }
                            else
                            {
                                reply.ExecutedSuccessfully = false;
                                if (sae.Message.StartsWith("RAISERROR"))
                                {
                                    reply.ErrorCode = Math.Abs(sae.NativeError);
                                    reply.Melding = sae.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                                }
                                else
                                {
                                    reply.ErrorCode = sae.NativeError;
                                    reply.Melding = sae.Message;
                                }
                            }
                        }
                        finally
                        {
                            // Always releases the read lock taken at the TryEnterReadLock above,
                            // on success or on any exception.
                            adminLocker.ExitReadLock();
                        }
                    }
                    else
                    {
                        reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                    }
                }
            }
            catch (GarreraDatabaseServerInaccessableException kse)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseServerInaccessable;
                // Uses the first server error's native code, or -1 when the error list is empty.
                reply.ErrorCode = kse.Errors.FirstOrDefault()?.NativeError ?? -1;
                reply.Melding = kse.Message;
                reply.ExecutedSuccessfully = false;
            }
            catch (GarreraDatabaseServerInvalidLoginException kle)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseLoginInvalid;
                reply.ErrorCode = kle.NativeError;
                reply.Melding = kle.Message;
                reply.ExecutedSuccessfully = false;
            }
            finally
            {
                // Runs for every outcome; a Melding already set by an exception handler is kept,
                // otherwise the blockage's reason text is formatted with the database name.
                if (reply.AccessBlockageCode != 0)
                {
                    reply.Melding = reply.Melding ?? string.Format(AdminBlockade.GetReason(reply.AccessBlockageCode), context.DatabaseName);
                    reply.ExecutedSuccessfully = false;
                }
            }
        }


        /// <summary>
        /// Executes one group and writes its results, then recurses into each detail; findInParent
        /// resolves a column name from the parent group's first-seen row values.
        /// </summary>
        private void Walk(IStoredProcCallSpecs group, JTokenWriter writer, StoredProcCallingRepo repo, Func<string, object> findInParent, CallDatabaseContext context, CallStoredProcedureHandlerStatistics statistics)
        {
            // Collects this group's column values so that children can feed foreign key parameters
            // from them.
            Dictionary<string, object> valueRow = new Dictionary<string, object>();

            // Parameter names and values are rewritten in place before the call, at every level of
            // the tree.
            FillGebruikersRechtenParams(group.Parameters, context);
            FillGarrera5RegistryParams(group.Parameters);

            //When this is not the root node.
            if (findInParent != null)
            {
                // Each parameter with FeedFromParent takes the parent's value for that column as a
                // string; a column name missing from the parent row makes the dictionary indexer
                // throw, which rolls back the whole call.
                foreach (var fkParameter in group.Parameters.Where(p => p.FeedFromParent != null))
                {
                    var feeder = findInParent.Invoke(fkParameter.FeedFromParent);

                    fkParameter.Value = feeder.ToString();
                }
            }
            using (writer.CreateNestedWriter())
            {
                //write stored procedure resultset (append as properties to current jobject in the writer)

                repo.CallStoredProcToJTokenWriter(group, writer, statistics,
                    (columnname, value) =>
                    {
                        // Only the first value reported for each column name is kept, so later
                        // rows cannot change what children receive.
                        if (!valueRow.ContainsKey(columnname))
                        {
                            valueRow.Add(columnname, value);
                        }
                    });

                // get and execute all detailgroups
                foreach (var detailGroup in group.Details.GroupBy(d => d.Name))
                {
                    //write the name of the detailgroup
                    writer.WritePropertyName(detailGroup.Key);
                    //write the beginning of an array
                    writer.WriteStartArray();
                    // Details sharing a Name go into one JSON array, one element per detail, each
                    // executed with its own call.
                    foreach (var detail in detailGroup)
                    {
                        // Children resolve values from this level's row, not from their own.
                        var row = valueRow; //local vars needed for the lambda closures
                                            //recurse into the details.. pass in a closure wich can resolve the parents values.
                        Walk(detail, writer, repo, s => row[s], context, statistics);
                    }
                    //write end of array
                    writer.WriteEndArray();
                }
            }
        }

        /// <summary>
        /// Garrera registry parameters worden doorgezet naar database. _GetDirectory
        /// </summary>
        /// <param name="parameters"></param>
        private void FillGarrera5RegistryParams(List<ProxyStoredProcParam> parameters)
        {
            // Matching parameters are copied to a list because their names are changed inside the
            // loop.
            var regpar = parameters.Where(p => p.IsGarrera5Registry());
            var garreraRegistryParameterList = regpar.ToList();
            if (garreraRegistryParameterList.Any())
            {
                foreach (var registryParameter in garreraRegistryParameterList)
                {
                    // The marker suffix is removed so the database sees the plain parameter name.
                    registryParameter.Name = registryParameter.Name.Replace(":garrera5Registry", "");

                    // The parameter's incoming Value is the registry key; it is replaced by the
                    // value found in the registry.
                    registryParameter.Value = Bootstrap.Instance.Registry.GetValueFromGarreraRegistry(registryParameter.Value,"");
                }
            }
        }

        /// <summary>
        /// Als er, bij het afhandelen van de stored proc, parameters met de suffix ":rights" worden gevonden dan krijgen die parameters de waarde van de aanwezige rechten.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="context"></param>
        private void FillGebruikersRechtenParams(List<ProxyStoredProcParam> parameters, CallDatabaseContext context)
        {
            // Against QSysteem ":rights" parameters are left untouched, including their suffix.
            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var rightsParameters = parameters.Where(p => p.IsGarrera5Rights());
                var gebruikersRechtenParameterList = rightsParameters.ToList();
                if (gebruikersRechtenParameterList.Any())
                {
                    // The rights are fetched once per group, and only when at least one rights
                    // parameter exists.
                    var allUserRights = _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                    foreach (var rightsParameter in gebruikersRechtenParameterList)
                    {
                        rightsParameter.Name = rightsParameter.Name.Replace(":rights", "");
                        var valuesToCheck = rightsParameter.Value;
                        // The result is wrapped in commas: a Value of "A,B,C" for a user holding A
                        // and C becomes ",A,C,", and a user holding none of them gets ",".
                        var activeRights = new StringBuilder(",");
                        foreach (var r in valuesToCheck.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(r) && allUserRights.Contains(r))
                            {
                                activeRights.Append(r);
                                activeRights.Append(",");
                            }
                        }

                        rightsParameter.Value = activeRights.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// De aangeversde rechten komen uit de tabel var ":rights"
        /// </summary>
        /// <param name="benodigdeRechten"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private bool SatifiesRights(string benodigdeRechten, CallDatabaseContext context)
        {
            // A blank requirement always passes, and so does any requirement against QSysteem.
            if (string.IsNullOrWhiteSpace(benodigdeRechten))
                return true;


            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var allUserRights = _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                // Every non-blank comma-separated entry must be held; "X,,Y" checks only X and Y,
                // and the first missing right fails the check.
                foreach (var r in benodigdeRechten.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(r) && !allUserRights.Contains(r))
                        return false;
                }
            }

            return true;
        }
    }
}
