/*
 * Runs a described, possibly nested query against a SQL Anywhere administration database for one
 * user and returns the rows as a JSON object under a "Data" property. ExecuteQuery checks access
 * in two steps. First it reads admin info from QSysteem under a non-blocking read lock. Then it
 * takes a non-blocking read lock on the target database, checks the required rights and walks the
 * query tree inside one transaction. QueryWalker builds each level's select statement with
 * BuildSQL and executes it. For every row it writes the fields, recurses into detail levels with
 * the ancestor rows kept on an immutable stack, and appends custom-field values. Columns can be
 * converted to booleans, padded numbers, base64 file or image contents, or JSON file messages, and
 * large files are pushed to Azure Blob Storage on a background task. Instance fields such as
 * _databaseName, _repo, _selectedFields and the alias counters are set during ExecuteQuery and
 * read by the helpers it calls.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Garrera.Connector.Context;
using Garrera.Connector.DataChannel;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sap.Data.SQLAnywhere;
using System.Diagnostics;
using System.Text;
using System.Collections.Immutable;
using ApiQuery.Core.FilterParser;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudIntegration.Exceptions;

namespace Garrera.Connector.Repos
{
    /// <summary>
    /// Only ExecuteQuery and UploadToAzureBlobStoreInBackground are public. All other members serve
    /// one ExecuteQuery call through instance fields that ExecuteQuery fills before it calls them.
    /// </summary>
    internal class ExecuteQueryRepo : IExecuteQueryRepo
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IAdministratieLocks _administratieLocks;
        private readonly IGarreraUserRightsCacheService _userRightsCacheService;
        private readonly IVrijeRubriekenCacheService _vrijeRubriekenCacheService;
        private readonly IVrijeRubriekenCacheServiceV2 _vrijeRubriekenCacheService2;
        private readonly IVastegegevensCacheService _vastegegevensCacheService;
        /// <summary>
        /// Set at the start of every ExecuteQuery. The cache lookups in WriteCustomFields, Convert
        /// and BuildSQL read it, so those lookups are keyed on the database of the current call.
        /// </summary>
        private string _databaseName;
        private readonly IProxyMonitor _monitor;
        /// <summary>
        /// Holds the stored-proc caller opened in ExecuteQuery. BuildSQL uses it for custom-field
        /// group-id queries and metadata, and Convert uses it for the picture-folder lookup. It
        /// only refers to an open connection while that using block runs.
        /// </summary>
        private StoredProcCallingRepo _repo;
        private readonly IImageResizer _imageResizer;
        private readonly IContext _context;
        /// <summary>
        /// Supplies the file-size limits in FileContentOptions and the signed upload URLs used for
        /// blob uploads.
        /// </summary>
        private readonly DataChannelFromConnectorToPuerto _dataChannelToPuerto;

        public ExecuteQueryRepo(IRepositoryFactory repositoryFactory, IAdministratieLocks administratieLocks, IGarreraUserRightsCacheService userRightsCacheService, IVrijeRubriekenCacheService vrijeRubriekenCacheService, IVrijeRubriekenCacheServiceV2 vrijeRubriekenService2, IVastegegevensCacheService vastegegevensCacheService, IProxyMonitor monitor, IImageResizer iamgeResizer, IContext context, DataChannelFromConnectorToPuerto dataChannelToPuerto)
        {
            _repositoryFactory = repositoryFactory;
            _administratieLocks = administratieLocks;
            _userRightsCacheService = userRightsCacheService;
            _vrijeRubriekenCacheService = vrijeRubriekenCacheService;
            _vrijeRubriekenCacheService2 = vrijeRubriekenService2;
            _vastegegevensCacheService = vastegegevensCacheService;
            _monitor = monitor;
            _imageResizer = iamgeResizer;
            _context = context;
            _dataChannelToPuerto = dataChannelToPuerto;

            // With separateLines true, select items are joined with a comma plus newline and
            // clauses are split with newlines. BuildSQL reads both strings, so each select item
            // appears on its own line in the logged SQL.
            separateLines = true;
            itemSeparator = separateLines ? "," + Environment.NewLine : ", ";
            linebreak = separateLines ? Environment.NewLine : "";
        }

        /// <summary>
        /// The reply starts as successful, and each failure path switches ExecutedSuccessfully off.
        /// Blockades are reported through AccessBlockageCode, and query errors through ErrorCode
        /// and Melding. The finally block turns any blockade into a failure. An exception type that
        /// no handler here lists, such as the NotSupportedException from a bad sort or filter,
        /// still leaves the method after that finally runs.
        /// </summary>
        public void ExecuteQuery(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply)
        {
            // Stored before any work so that the cache lookups deeper in the walk see the database
            // of this call.
            _databaseName = context.DatabaseName;
            reply = new CallStoredProcedureReply
            {
                ExecutedSuccessfully = true
            };

            try
            {
                // Stap 1 van 2: Controleer of gebruiker mag inloggen en opent database.
                if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
                {
                    // Step 1 is skipped when the target itself is QSysteem. In that case
                    // AccessBlockageCode stays None and step 2 runs at once.
                    var elapsedMsQSysteem = Stopwatch.StartNew();
                    // This connection is disposed at the end of step 1, before step 2 opens its
                    // own connection to the target database.
                    using (var environmentRepo = _repositoryFactory.BuildEnvironmentRepoForQSysteem(_monitor))
                    {
                        elapsedMsQSysteem.Stop();
                        reply.Statistics.OpenConnectionQSysteemTime = elapsedMsQSysteem.Elapsed;

                        var elapsedMsQSysteemReadLock = Stopwatch.StartNew();
                        var qsysteemLocker = _administratieLocks.GetAdministrationLocker("QSysteem");

                        // A zero timeout means the call never waits. If another thread holds the
                        // QSysteem lock for writing, the request is turned away with
                        // StoredProcedureUpdateInProgress instead of blocking.
                        if (qsysteemLocker.TryEnterReadLock(0))
                        {
                            elapsedMsQSysteemReadLock.Stop();
                            reply.Statistics.GetReadLockQSysteemTime = elapsedMsQSysteemReadLock.Elapsed;

                            List<ToegangsDescriptor> toegangsInfo;
                            try
                            {
                                var elapsedMsAdminInfo = Stopwatch.StartNew();
                                toegangsInfo =
                                    environmentRepo.AdminInfo(context.DatabaseName, context.Garrera5User);
                                elapsedMsAdminInfo.Stop();
                                reply.Statistics.ReadAdminInfoSPTime = elapsedMsAdminInfo.Elapsed;
                            }
                            finally
                            {
                                // The lock is released straight after AdminInfo returns, so it
                                // covers only the read and not the access decision below.
                                qsysteemLocker.ExitReadLock();
                            }

                            // Only the first descriptor decides access. For example,
                            // GebruikerMagInloggen true, not system manager and AccessToAdmin 3
                            // leads to the admin's own blockade code. AccessToAdmin -1 without
                            // system-manager status leads to UserHasNoAccess.
                            if (toegangsInfo.Count == 0)
                            {
                                reply.AccessBlockageCode = AdminBlockade.AdminNotFoundOrInaccessable;
                            }
                            else if (toegangsInfo[0].GebruikerMagInloggen
                                     && (toegangsInfo[0].GebruikerIsSysteembeheer ||
                                         toegangsInfo[0].AccessToAdmin != -1))
                            {
                                // The admin's own blockade code is copied over. A value of None
                                // lets step 2 run, and any other value stops the request in the
                                // finally block.
                                reply.AccessBlockageCode = toegangsInfo[0].AdminGeblokkeerd;
                            }
                            else
                            {
                                reply.AccessBlockageCode = AdminBlockade.UserHasNoAccess; // User has not permission -> toegang geweigerd.
                            }
                        }
                        else
                        {
                            reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress; // Admin info update in progress.
                        }

                    }
                }

                // Stap 2 van 2, controleer en voer query uit.
                if (reply.AccessBlockageCode == AdminBlockade.None)
                {
                    // Step 2 runs only when step 1 left no blockade, or when step 1 was skipped
                    // for QSysteem.
                    var elapsedMsAdminReadLock = Stopwatch.StartNew();
                    var adminLocker = _administratieLocks.GetAdministrationLocker(context.DatabaseName);
                    // The per-database lock is also tried without waiting. Failing to get it gives
                    // the same StoredProcedureUpdateInProgress code as in step 1.
                    if (adminLocker.TryEnterReadLock(0))
                    {
                        elapsedMsAdminReadLock.Stop();
                        reply.Statistics.GetReadLockAdminTime = elapsedMsAdminReadLock.Elapsed;

                        try
                        {
                            var elapsedMsOpenRepo = Stopwatch.StartNew();
                            // The connection is built with Impersonate.AsUser and disposed when
                            // the using block ends. Every query in the walk, including
                            // custom-field lookups and group-id queries, runs on this one
                            // connection.
                            using (var spCallerRepo = _repositoryFactory.BuildStoredProcCaller(context.DatabaseName, _monitor, Impersonate.AsUser))
                            {
                                _repo = spCallerRepo;
                                elapsedMsOpenRepo.Stop();
                                reply.Statistics.OpenConnectionAdminTime = elapsedMsOpenRepo.Elapsed;

                                // This check runs before any SQL is built. Missing rights give
                                // ErrorCode 1 without an exception, and the lock is still released
                                // in the finally block.
                                if (SatifiesRights(command.RequiredRights, context))
                                {
                                    var elapsedMsQuery = Stopwatch.StartNew();
                                    // The whole tree walk shares one transaction. A failure at any
                                    // level rolls back everything, and Commit happens only after
                                    // the last level has been written.
                                    using (spCallerRepo.StartTransaction())
                                    {
                                        // The writer builds a JSON token in memory. Its root
                                        // object gets a single "Data" property, which holds either
                                        // an array or, for a single-scale root, one object.
                                        var json = new LoggingJsonWriter();
                                        try
                                        {
                                            try
                                            {
                                                json.WriteStartObject();
                                                json.WritePropertyName("Data");

                                                // The walk starts with an empty stack, so the root
                                                // level has zero parents. That zero is what makes
                                                // BuildSQL add the top and start-at clauses.
                                                ImmutableStack<(IQueryCallSpecs callspec, SADataReader datareader)>
                                                    dataReaderStack = ImmutableStack<(IQueryCallSpecs callspec, SADataReader datareader)>.Empty;

                                                // PrepareFieldSelector must run first. MarkSelected
                                                // does nothing while _selectedFields is null, so
                                                // FieldSelector only restricts fields once the
                                                // SelectFields parameter has been read.
                                                PrepareFieldSelector(command);
                                                FieldSelector(command);
                                                QueryWalker(dataReaderStack, command, json, spCallerRepo, context,
                                                    reply.Statistics);

                                                // Commit comes before the JSON is closed. An
                                                // exception while writing the remaining structure
                                                // therefore cannot roll back work that is already
                                                // committed.
                                                spCallerRepo.Commit();
                                                json.WriteEndObject();

                                                reply.SerialResult = (JObject)json.Token;
                                            }
                                            catch (SAException)
                                            {
                                                // Both handlers roll back and rethrow. The
                                                // translation into reply fields happens in the catch
                                                // blocks of the surrounding step-2 try.
                                                spCallerRepo.Rollback();
                                                throw;
                                            }
                                            catch (Exception)
                                            {
                                                spCallerRepo.Rollback();
                                                throw;
                                            }
                                        }
                                        finally
                                        {
                                            // EndTransaction runs after either Commit or Rollback,
                                            // and also when the rollback itself throws.
                                            spCallerRepo.EndTransaction();
                                        }
                                    }
                                    // The measured time covers SQL building, execution and JSON
                                    // writing for every level, not only the database calls.
                                    elapsedMsQuery.Stop();
                                    reply.Statistics.ExecuteSpOnAdminTime = elapsedMsQuery.Elapsed;
                                }
                                else
                                {
                                    reply.ErrorCode = 1;
                                    reply.Melding = "Onvoldoende rechten";
                                    reply.ExecutedSuccessfully = false;
                                }
                            }
                        }
                        catch (BadRequestException e)
                        {
                            // BuildSQL raises BadRequestException for an unknown custom field or a
                            // non-integer group id. Such request errors become HTTP-style code 400
                            // with the exception text as the message.
                            reply.ExecutedSuccessfully = false;
                            reply.Melding = e.Message;
                            reply.ErrorCode = 400;
                        }
                        catch (ParameterTypeMismatchException e)
                        {
                            reply.ExecutedSuccessfully = false;
                            reply.Melding = e.Message;
                            reply.ErrorCode = 400;
                        }
                        catch (SAException e)
                        {
                            // The native SQL Anywhere error code is passed on. For messages raised
                            // by a procedure, the "RAISERROR executed: " prefix and all newlines
                            // are removed, so "RAISERROR executed: Customer unknown\n" becomes
                            // "Customer unknown".
                            reply.ExecutedSuccessfully = false;
                            reply.ErrorCode = e.NativeError;
                            if (e.Message.StartsWith("RAISERROR"))
                            {
                                reply.Melding = e.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                            }
                            else
                            {
                                reply.Melding = e.Message;
                            }
                        }
                        finally
                        {
                            // Releasing here covers success, rights failure and every caught or
                            // uncaught exception from step 2.
                            adminLocker.ExitReadLock();
                        }
                    }
                    else
                    {
                        reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                    }
                }
            }
            catch (GarreraDatabaseServerInaccessableException e)
            {
                // The native code of the first inner error is used, or -1 when the exception
                // carries no errors.
                reply.AccessBlockageCode = AdminBlockade.DatabaseServerInaccessable;
                reply.ErrorCode = e.Errors?.FirstOrDefault()?.NativeError ?? -1;
                reply.Melding = e.Message;
                reply.ExecutedSuccessfully = false;
            }
            catch (GarreraDatabaseServerInvalidLoginException e)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseLoginInvalid;
                reply.ErrorCode = e.NativeError;
                reply.Melding = e.Message;
                reply.ExecutedSuccessfully = false;
            }
            finally
            {
                // A blockade always ends as a failure. The reason text from
                // AdminBlockade.GetReason is formatted with the database name as its first
                // argument. It is used only when no message was set earlier, for example by the
                // server exception handlers above.
                if (reply.AccessBlockageCode != AdminBlockade.None)
                {
                    reply.Melding ??= string.Format(AdminBlockade.GetReason(reply.AccessBlockageCode), context.DatabaseName);
                    reply.ExecutedSuccessfully = false;
                }
            }
        }

        /// <summary>
        /// Only the first SelectFields parameter counts. Its value is split on commas without
        /// trimming, so "id, name" gives the entries "id" and " name", and the second one never
        /// matches a field name. When the parameter is absent or null, _selectedFields is left
        /// unchanged.
        /// </summary>
        private void PrepareFieldSelector(CallStoredProcedureCommand command)
        {
            var selectedFieldsSpec = 
                command.Parameters.FirstOrDefault(p => p.Role == ParameterRole.SelectFields);
            if (selectedFieldsSpec != null && selectedFieldsSpec.Value != null)
            {
                _selectedFields = 
                    selectedFieldsSpec.Value.Split(',').ToImmutableHashSet();
            }
        }

        /// <summary>
        /// Changes the spec objects themselves. A published column with an API name that is not in
        /// the selection has Publish set to false, so BuildSQL, WriteFields and the detail check in
        /// ProcessRecord all skip it. For example, selection {id,name} with published id, name and
        /// city unpublishes city. Columns without an API name are left alone.
        /// </summary>
        private void MarkSelected(IQueryCallSpecs group)
        {
            if (_selectedFields == null)
            {
                return;
            }
            foreach (var column in group.Columns.Where(column => column.Publish && !string.IsNullOrEmpty(column.ApiFieldName)))
            {
                if (!_selectedFields.Contains(column.ApiFieldName))
                {
                    column.Publish = false;
                }
            }
        }

        /// <summary>
        /// Applies the same selection set at every depth by recursing through Details. The command
        /// object itself serves as the root spec.
        /// </summary>
        private void FieldSelector(IQueryCallSpecs callspec)
        {
            MarkSelected(callspec);

            foreach (var group in callspec.Details)
            {
                FieldSelector(group);
            }
        }

        /// <summary>
        /// Executes one level of the query tree and returns how many rows ProcessRecord saw.
        /// workStack holds the ancestor rows with the nearest parent on top. Reversing it puts the
        /// root row at index 0 and the direct parent last, and the lag parameter sources depend on
        /// that order. Detail levels are executed once per parent row, from inside the parent's
        /// read loop.
        /// </summary>
        private long QueryWalker(ImmutableStack<(IQueryCallSpecs callspec, SADataReader datareader)> workStack, IQueryCallSpecs callspec, LoggingJsonWriter writer, StoredProcCallingRepo repo, CallDatabaseContext context, CallStoredProcedureHandlerStatistics statistics)
        {
            var parents = workStack.Reverse().ToArray();

            // A null statement means the level has no select items. Nothing is written, not even
            // an empty array, and 0 is returned.
            var sql = BuildSQL(callspec, parents.Length);
            if (sql == null)
            {
                return 0;
            }

            // The rights and registry fill strip the ":rights" and ":garrera5Registry" suffixes from
            // names and replace the values, so a second pass over the same parameters finds
            // nothing left to change.
            FillGebruikersRechtenParams(callspec.Parameters, context);
            FillGarrera5RegistryParams(callspec.Parameters);

            // Input parameters that take their value from an ancestor row are filled just before
            // execution. The parameter name is the column name in that ancestor's result. BuildSQL
            // put that column into the ancestor's select list through
            // FindColumnsWhichAreNeededForSubLevels. A database NULL gives a null value.
            foreach (var param in callspec.Parameters.Where(p => p.Role == ParameterRole.Input))
            {
                switch (param.Source)
                {
                    case ParameterSource.RecordIdLag1:
                        // Lag1 to Lag4 index from the root: Lag1 reads the root row and Lag2 reads
                        // the second level. At depth one, Lag2 would index past the single parent
                        // and throw.
                        param.Value = MetParent0OphalenVeld(0, param.Name)?.ToString();
                        break;
                    case ParameterSource.RecordIdLag2:
                        param.Value = MetParent0OphalenVeld(1, param.Name)?.ToString();
                        break;
                    case ParameterSource.RecordIdLag3:
                        param.Value = MetParent0OphalenVeld(2, param.Name)?.ToString();
                        break;
                    case ParameterSource.RecordIdLag4:
                        param.Value = MetParent0OphalenVeld(3, param.Name)?.ToString();
                        break;
                    case ParameterSource.RecordIdLag5:
                        // Lag5 always reads the direct parent, however deep the current level is.
                        param.Value = MetParent0OphalenVeld(parents.Length - 1, param.Name)?.ToString();
                        break;
                    case ParameterSource.GebruikersRechten:
                        break; // Already filled
                    case ParameterSource.Garrera5Registry:
                        break; // Already filled
                    case ParameterSource.RecordIdCustomField:
                        break; // Is the job of the backend developer
                    case ParameterSource.ConstantDate:
                        break; // Is the job of the user/call
                    case ParameterSource.ConstantText:
                        break; // Is the job of the user/call
                }

                // Every input parameter is logged with its final value, including rights lists and
                // registry values filled above.
                _monitor.Verbose($"Parameter {param.Name} = [{param.Value}]");
            }

            try
            {
                // A single-scale level is written as one bare object (or nothing) in place of an
                // array.
                if (!callspec.ScaleSingle)
                {
                    writer.WriteStartArray();
                }

                // ProcessRecord is passed as the callback that consumes the reader and writes each
                // row. The count obtained here decides whether an empty object is needed.
                var count = repo.ExecuteQuery(sql, callspec, statistics, ProcessRecord);

                // Generation 5 and later get an empty object for a single-scale level without
                // rows. For older generations, ProcessRecord in the parent writes null after the
                // property name instead.
                if (callspec.ApiGeneration >= 5 && callspec.ScaleSingle && count == 0)
                {
                    // When scale is single and QueryWalker does not result in any data then
                    // create an empty object '{}' to be included in the calling object.
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                }

                if (!callspec.ScaleSingle)
                {
                    writer.WriteEndArray();
                }

                return count;
            }
            catch (SAException e)
            {
                // The failing SQL text is taken from the exception data and logged, then the
                // exception is passed on to ExecuteQuery.
                var statement = e.Data[SAExceptionDataKeys.SqlStatement] as string;
                _monitor.Error($"{statement} {e}");
                throw;
            }

            // Reads a column of an ancestor row by name. This works because the ancestor reader is
            // still positioned on the row whose ProcessRecord started this level. GetOrdinal
            // throws when the ancestor query did not select that column.
            object MetParent0OphalenVeld(int parentIndex, string dbName)
            {
                try
                {
                    var parent = parents[parentIndex];

                    var ord = parent.datareader.GetOrdinal(dbName);
                    if (parent.datareader.IsDBNull(ord))
                    {
                        return null;
                    }
                    else
                    {
                        return parent.datareader[ord];
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // For a single-scale level only the first row is written. When a second row exists,
            // seenRecords becomes 2 before the loop breaks, so the count returned is 2. Callers
            // here only compare it with zero.
            long ProcessRecord(SADataReader dataReader)
            {
                long seenRecords = 0;
                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        seenRecords++;
                        if (callspec.ScaleSingle && seenRecords > 1)
                        {
                            break;
                        }

                        writer.WriteStartObject();

                        WriteFields(callspec, writer, dataReader);

                        foreach (var detail in callspec.Details)
                        {
                            // A detail level is written only if at least one of its columns is
                            // still published after field selection. Its JSON property is named
                            // after detail.Name.
                            if (detail.Columns.Any(c=>c.Publish))
                            {
                                // Start sub-object
                                try
                                {
                                    writer.WritePropertyName(detail.Name);
                                }
                                catch (Exception)
                                {
                                    throw;
                                }

                                // The current row is pushed so the detail level can read it. The
                                // detail query then runs while this level's reader is still open
                                // on the same connection.
                                if (QueryWalker(workStack.Push((callspec, dataReader)), detail, writer, repo, context, statistics) == 0 && detail.ScaleSingle && detail.ApiGeneration < 5)
                                {
                                    writer.WriteNull();
                                }
                            }
                        }

                        try
                        {
                            // Custom fields are written after the detail levels, so they appear
                            // last in each row object.
                            WriteCustomFields(repo, callspec, writer, dataReader, parents);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        writer.WriteEndObject();
                    }
                }
                return seenRecords;
            }
        }

        /// <summary>
        /// Writes the custom-field values of the current row as a nested object. It needs a
        /// configured table id and record-id column, and returns without output when the record id
        /// is NULL. Group and subgroup ids come from the current row or an ancestor row. The cached
        /// metadata is filtered to that table, group and subgroup, and one extra query per row
        /// reads the matching tabVr table.
        /// </summary>
        private void WriteCustomFields(StoredProcCallingRepo repo, IQueryCallSpecs callspec, JsonWriter writer, SADataReader datareader, (IQueryCallSpecs callspec, SADataReader datareader)[] parents)
        {
            if (String.IsNullOrWhiteSpace(callspec.VrijeRubriekenTableId) ||
                String.IsNullOrWhiteSpace(callspec.VrijeRubriekenRecordId))
            {
                return;
            }

            // GetOrdinal throws when the record-id column is not in this level's select list. That
            // exception reaches ProcessRecord and then ExecuteQuery.
            var recordIdOrdinal = datareader.GetOrdinal(callspec.VrijeRubriekenRecordId);
            if (datareader.IsDBNull(recordIdOrdinal))
            {
                return;
            }
            var recordId = datareader[callspec.VrijeRubriekenRecordId];

            var vrset = _vrijeRubriekenCacheService.GetMeta(repo, _databaseName);

            int VrijeRubriekenGroepIdValue;
            // Without a configured group-id column the group id is 0.
            if (!String.IsNullOrWhiteSpace(callspec.VrijeRubriekenGroupId))
            {
                VrijeRubriekenGroepIdValue = ValueFrom(callspec.VrijeRubriekenGroupIdSource, callspec.VrijeRubriekenGroupId);
            }
            else
            {
                VrijeRubriekenGroepIdValue = 0;
            }

            int VrijeRubriekenSubGroepIdValue;
            // When the subgroup column name equals the group column name, including both being
            // empty, the subgroup simply reuses the group value without a second read.
            if (callspec.VrijeRubriekenGroupId != callspec.VrijeRubriekenSubGroupId)
            {
                if (!String.IsNullOrWhiteSpace(callspec.VrijeRubriekenSubGroupId))
                {
                    VrijeRubriekenSubGroepIdValue = ValueFrom(callspec.VrijeRubriekenSubGroupIdSource, callspec.VrijeRubriekenSubGroupId);
                }
                else
                {
                    VrijeRubriekenSubGroepIdValue = 0;
                }
            }
            else
            {
                VrijeRubriekenSubGroepIdValue = VrijeRubriekenGroepIdValue;
            }

            // Reads an integer from an ancestor row, with parents ordered root first as in
            // QueryWalker. A NULL or non-integer value makes GetFieldValue throw, and ValueFrom
            // logs that.
            int Parent(int depth, string dbName)
            {
                var parent = parents[depth];
                var ord = parent.datareader.GetOrdinal(dbName);
                return parent.datareader.GetFieldValue<int>(ord);
            }

            // Direct leaves the switch and reads from the current row. The lag sources use the
            // same ancestor mapping as QueryWalker: Lag1 to Lag4 from the root down, and Lag5 for
            // the direct parent. On failure the whole current row is logged and the exception is
            // rethrown, which ends the query.
            int ValueFrom(VrijeRubriekGroupSource source, string dbName)
            {
                try
                {
                    switch (source)
                    {
                        case VrijeRubriekGroupSource.Direct:
                            break;
                        case VrijeRubriekGroupSource.RecordIdLag1:
                            return Parent(0, dbName);
                        case VrijeRubriekGroupSource.RecordIdLag2:
                            return Parent(1, dbName);
                        case VrijeRubriekGroupSource.RecordIdLag3:
                            return Parent(2, dbName);

                        case VrijeRubriekGroupSource.RecordIdLag4:
                            return Parent(3, dbName);
                        case VrijeRubriekGroupSource.RecordIdLag5:
                            return Parent(parents.Length - 1, dbName);
                    }

                    var ord = datareader.GetOrdinal(dbName);
                    return datareader.GetFieldValue<int>(ord);
                }
                catch (Exception e)
                {
                    _monitor.ExceptionThrown(e, "Ophalen VrijeRubrieken (Sub)GroepId " + dbName + " not found in this sql level");
                    MonitorFields(datareader);
                    throw;
                }
            }

            // Filter assigned columns
            var assignedVrset = vrset.Where(vr => vr.Bestand == callspec.VrijeRubriekenTableId && vr.GroepId == VrijeRubriekenGroepIdValue && vr.SubGroepId == VrijeRubriekenSubGroepIdValue).ToList();
            // Metadata entries count only when table id, group id and subgroup id all match. With
            // no match, no query is run and no property is written.
            if (assignedVrset.Any())
            {
                // The custom-field object is opened lazily, on the first value actually written. A
                // row whose values are all NULL or empty therefore gets no empty object.
                bool started = false;

                void Start(string label)
                {
                    if (!started)
                    {
                        writer.WritePropertyName(callspec.VrijeRubriekenApiName);
                        writer.WriteStartObject();
                        started = true;
                    }

                    writer.WritePropertyName(label);
                }

                // For each row returned, which is normally one per record id, every assigned field
                // is written under its label. A conversion error is logged and skipped per field,
                // so the remaining fields still appear.
                long ProcessAvrijeRubriekRecord(SADataReader dataReader)
                {
                    long seenrecords = 0;
                    while (dataReader.Read())
                    {
                        foreach (var vr in assignedVrset)
                        {
                            try
                            {
                                var ordinal = dataReader.GetOrdinal(vr.Veldnaam);

                                // NULL booleans are written as false. NULLs of every other type
                                // are left out entirely.
                                if (dataReader.IsDBNull(ordinal))
                                {
                                    if (vr.Type == VrijeRubriekMeta.FbBoolean)
                                    {
                                        Start(vr.Label);
                                        writer.WriteValue(false); // NULL is FALSE
                                    } 
                                    continue;
                                }

                                switch (vr.Type)
                                {
                                    // These four types produce no output at all, because they
                                    // break without calling Start.
                                    case VrijeRubriekMeta.qcVR_MailTo:
                                    case VrijeRubriekMeta.qcVR_WWW:
                                    case VrijeRubriekMeta.qcVR_Bestand:
                                    case VrijeRubriekMeta.qcVR_Telefoon:
                                        break;

                                    case VrijeRubriekMeta.fbString:
                                    case VrijeRubriekMeta.fbMemo:
                                        {
                                            // Empty strings are omitted, just like NULL.
                                            var value = dataReader.GetFieldValue<string>(ordinal);
                                            if (String.IsNullOrEmpty(value))
                                            {
                                                continue;
                                            }
                                            Start(vr.Label);
                                            writer.WriteValue(value);
                                            break;
                                        }

                                    case VrijeRubriekMeta.fbFloat:
                                        {
                                            // The integer part uses '#' placeholders and the
                                            // fraction gets exactly Decimalen zeros, with the
                                            // current culture's decimal separator. With two
                                            // decimals, 12.5 becomes "12.50" and 0.5 becomes
                                            // ".50", because '#' drops a leading zero.
                                            var formatString = "#################";
                                            if (vr.Decimalen > 0)
                                            {
                                                formatString += "." + new string('0', vr.Decimalen);
                                            }
                                            var value = dataReader.GetFieldValue<decimal>(ordinal);
                                            Start(vr.Label);
                                            writer.WriteValue(value.ToString(formatString));
                                            break;
                                        }

                                    case VrijeRubriekMeta.fbDatum:
                                        Start(vr.Label);
                                        var dateValue = dataReader.GetFieldValue<DateTime>(ordinal);
                                        // Dates are written without a time part, for example
                                        // "2020-01-31" style year-month-day text.
                                        writer.WriteValue(dateValue.ToString("yyyy-MM-dd"));
                                        break;

                                    case VrijeRubriekMeta.fbTijd:
                                        Start(vr.Label);
                                        var timeValue = dataReader.GetFieldValue<TimeSpan>(ordinal);
                                        // Only hours and minutes are written. A value of 9 hours 5
                                        // minutes 30 seconds becomes "09:05", and any days
                                        // component is dropped.
                                        writer.WriteValue(timeValue.ToString("hh\\:mm"));
                                        break;

                                    case VrijeRubriekMeta.FbBoolean:
                                        // Booleans are stored as a small integer, and any non-zero
                                        // value counts as true.
                                        var booleanIntValue = dataReader.GetFieldValue<short>(ordinal);
                                        Start(vr.Label);
                                        writer.WriteValue(booleanIntValue != 0);
                                        break;

                                    default:
                                        Start(vr.Label);
                                        // An unknown type is written as a marker text naming the
                                        // type, so the gap shows in the output instead of failing.
                                        writer.WriteValue($"UNHANDLED VALUE TYPE {vr.Type}");
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                _monitor.ExceptionThrown(e, "Conversie vrije rubriek mislukt");
                            }
                        }

                        seenrecords++;
                    } // read

                    return seenrecords;
                }

                // Table and key names are made from the table id plus group and subgroup padded to
                // three digits. Table id "12" with group 4 and subgroup 0 gives table
                // tabVr12004000 and key column vr12004000RecordId. The record id is appended to
                // the statement as text.
                repo.ExecuteQuery($"select {string.Join(", ", assignedVrset.Select(vr=>vr.Veldnaam))} from tabVr{callspec.VrijeRubriekenTableId}{VrijeRubriekenGroepIdValue:D3}{VrijeRubriekenSubGroepIdValue:D3}" +
                                                     $" where vr{callspec.VrijeRubriekenTableId}{VrijeRubriekenGroepIdValue:D3}{VrijeRubriekenSubGroepIdValue:D3}RecordId = " + recordId?.ToString(),
                    "Vrije rubrieken velden", ProcessAvrijeRubriekRecord);

                // The object is closed only if Start opened it.
                if (started)
                {
                    writer.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Diagnostic dump of the current row: name, field type, value and NULL flag of every
        /// column, logged at verbose level.
        /// </summary>
        private void MonitorFields(SADataReader dataReader)
        {
            var count = dataReader.FieldCount;
            for (var i = 0; i < count; i++)
            {
                var name = dataReader.GetName(i);
                var type = dataReader.GetFieldType(i);
                var isNull = dataReader.IsDBNull(i);
                var value = dataReader.GetValue(i);

                _monitor.Verbose($"{name}, {type}: [{value}] [{isNull}]");
            }
        }

        /// <summary>
        /// Walks the reader's columns in select order and matches each to a spec column by its
        /// alias. Published columns are written, subject to their condition column. A column with
        /// no spec entry is written only when it matches the version-2 custom-field metadata that
        /// BuildSQL cached for this spec. Other columns, such as "_cond" helpers and the record id,
        /// are not written.
        /// </summary>
        private void WriteFields(IQueryCallSpecs callspec, JsonWriter writer, SADataReader datareader)
        {
            List<VrijeRubriekMetaV2> vrijeRubriekDescriptors = null;
            // BuildSQL stored this list for the same spec object. Levels without custom fields
            // find nothing and leave the list null.
            vrijeRubriekenMetaCacheHash?.TryGetValue(callspec, out vrijeRubriekDescriptors);

            for (var col = 0; col < datareader.FieldCount; col++)
            {
                var columnName = datareader.GetName(col);
                var column = callspec.Columns.FirstOrDefault(c => c.ColumnName == columnName);

                if (column != null)
                {
                    var publish = column.Publish && !String.IsNullOrWhiteSpace(column.ApiFieldName);
                    if (publish)
                    {
                        // Verifieer condition column, indien aanwezig.
                        if (!String.IsNullOrWhiteSpace(column.When))
                        {
                            try
                            {
                                // The condition is computed in SQL as 1 or 0 in the column named
                                // alias plus "_cond". NULL hides the field and 1 shows it. When
                                // reading the condition fails, the error is logged and publish
                                // stays true.
                                var columnConditioOrdinal = datareader.GetOrdinal(columnName + ColumnConditionExtension);
                                if (datareader.IsDBNull(columnConditioOrdinal))
                                {
                                    // If the condition is missing then the field is not published
                                    publish = false;
                                }
                                else
                                {
                                    var conditionValue = datareader.GetFieldValue<short>(columnConditioOrdinal);
                                    publish = conditionValue == 1;
                                }
                            }
                            catch (Exception e)
                            {
                                _monitor.ExceptionThrown(e, "Conversie conditie " + column.When + " faalt in " + (column.ApiFieldName ?? column.ColumnName));
                            }
                        }
                    }

                    if (publish)
                    {
                        try
                        {
                            // Als kolom (Expression) het resultaat is van een boolean expression (d.w.z. Db2 kent geen boolean) dan geven we altijd netjes een true/false terug.
                            if (column.IsBooleanType)
                            {
                                writer.WritePropertyName(column.ApiFieldName);
                                if (datareader.IsDBNull(col))
                                {
                                    writer.WriteValue(false);
                                }
                                else
                                {
                                    var booleanIntValue = datareader.GetFieldValue<short>(col);
                                    writer.WriteValue(booleanIntValue == 1);
                                }
                            }
                            else
                            {
                                var value = datareader.GetValue(col);
                                // Convert may replace the value with another type or with a
                                // JToken. A token is written as nested JSON, not as a string.
                                Convert(column, ref value, callspec);
                                writer.WritePropertyName(column.ApiFieldName);
                                if (value is JToken token)
                                {
                                    token.WriteTo(writer);
                                }
                                else
                                {
                                    writer.WriteValue(value);
                                }

                                // When this flag is set, an extra property "<field>_type" carries
                                // the CLR type name of the column, next to the value.
                                if (_publish_types)
                                {
                                    // Sommige klanten gebruiken exchange db en soms komt velden e.d. niet overeen, deze info geeft extra info
                                    var vt = datareader.GetFieldType(col);
                                    writer.WritePropertyName(column.ApiFieldName + "_type");
                                    writer.WriteValue(vt.Name);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Conversion and write errors, including those rethrown by Convert,
                            // are caught here. They are logged with the whole row and this
                            // column's details, and the remaining columns and rows are still
                            // processed.
                            MonitorFields(datareader);
                            var dtName = datareader.GetName(col);
                            var dtType = datareader.GetFieldType(col);
                            var dtNul = datareader.IsDBNull(col);
                            var dtVal = datareader.GetValue(col);
                            _monitor.ExceptionThrown(e,
                                $"Veld '{column.ApiFieldName}' data ophalen faalt in {column.BooleanExpression ?? column.ColumnExpression} as {column.ColumnName} -> Name:[{dtName}], Type:[{dtType}:] Value:[{dtVal}] Null:[{dtNul}]");
                        }
                    }
                }
                else if (vrijeRubriekDescriptors != null)
                {
                    // Custom-field columns are matched by FieldId ignoring case and written raw
                    // under their API name.
                    var vrMetaData = vrijeRubriekDescriptors.FirstOrDefault(c => c.FieldId.Equals(columnName, StringComparison.InvariantCultureIgnoreCase));
                    if (vrMetaData != null)
                    {
                        var finalValue = datareader.GetValue(col);
                        writer.WritePropertyName(vrMetaData.ApiName);
                        writer.WriteValue(finalValue);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a raw column value into its JSON form. The column Option "content" or an Option
        /// starting with "image" takes precedence over the column Type. Values of types not listed,
        /// including String, pass through unchanged. File errors are rethrown after logging, and
        /// WriteFields catches them.
        /// </summary>
        private void Convert(QueryColumn colspec, ref object value, IQueryCallSpecs callSpec)
        {
            if (colspec.Option?.Equals("content", StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                ConvertAttachmentFileNameToBase64(ref value);
                return;
            }

            if (colspec.Option?.StartsWith("image", StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                ConvertPrefixedFilePathWithSizesToResizedImageBase64(ref value);
                return;
            }

            switch (colspec.Type)
            {
                case ColumnType.String:
                    break;

                case ColumnType.Boolean:
                    // Integers and shorts are true when non-zero. A string is true when its first
                    // character is one of "YyOoTtJj1", so "Ja" is true, "nee" is false and "" is
                    // false. Any other type becomes null after an info log.
                    if (value is int intvalue) { value = intvalue != 0; break; }
                    if (value is short shortvalue) { value = shortvalue != 0; break; }
                    if (value is int intEscapedToBit) { value = intEscapedToBit != 0; break; }
                    if (value is string s) { value = s.Length > 0 && "YyOoTtJj1".IndexOf(s[0]) != -1; break; }
                    _monitor.Info($"Convertor {ColumnType.Boolean} could not convert '{value}' type {value.GetType().Name}"); value = null; break;

                case ColumnType.NumberAsText999:
                    // An int is padded to three digits, so 7 becomes "007" and 1234 stays "1234".
                    // Any other type becomes null.
                    if (value is int numericvalue) { value = $"{numericvalue:000}"; break; } 
                    _monitor.Info($"Convertor {ColumnType.NumberAsText999} could not convert '{value}'"); value = null; break;

                // A non-string value passes through unchanged. A string is joined to the
                // configured picture folder. If it resolves outside that folder or the file is
                // missing, the value becomes null. Otherwise the file is read, optionally resized
                // using the <field>_WIDTH and <field>_HEIGHT parameters, and returned as base64.
                case ColumnType.ArticlePictureFromDiskResized:
                    // Note: the file is relative to the VastegegevensCacheService.ArtikelPlaatjesFolder
                    if (value is string fileName)
                    {
                        // Haal vastegegevens/hier de map op
                        var plaatjesFolder = _vastegegevensCacheService.GetMeta(_repo, _databaseName).ArtikelPlaatjesFolder;
                        var path = Path.Combine(plaatjesFolder, fileName);
                        // Path.Combine returns the second path unchanged when it is absolute, so
                        // the IsInsideFolder check is what keeps a stored absolute path from being
                        // read.
                        if (IsInsideFolder(plaatjesFolder, path) && File.Exists(path))
                        {
                            byte[] bytes = null;
                            try
                            {
                                bytes = File.ReadAllBytes(path);
                            }
                            catch (Exception e)
                            {
                                _monitor.ExceptionThrown(e, "Error occured while reading file " + path + " from disk");
                                throw;
                            }

                            // SingleOrDefault throws when two ColumnWidth parameters share the
                            // same name. A value that is not a number logs a warning and leaves
                            // the width at 0, because TryParse writes 0 on failure.
                            var widthParameter = callSpec.Parameters
                                               .SingleOrDefault(x => x.Role == ParameterRole.ColumnWidth &&
                                                                     x.Name.Equals(colspec.ApiFieldName + "_WIDTH"));
                            var resizeWidth = 0;
                            if (widthParameter != null && !string.IsNullOrEmpty(widthParameter.Value) && !int.TryParse(widthParameter.Value, out resizeWidth))
                            {
                                _monitor.Warning(
                                    $"Could not use value '{widthParameter.Value ?? "null"}' as a width in ArticlePictureFromDiskResized for column '{colspec.ApiFieldName}'.");
                            }

                            var heightParameter = callSpec.Parameters
                                                .SingleOrDefault(x => x.Role == ParameterRole.ColumnHeight &&
                                                                      x.Name.Equals(colspec.ApiFieldName + "_HEIGHT"));
                            var resizeHeigth = 0;
                            if (heightParameter != null && !string.IsNullOrEmpty(heightParameter.Value) && !int.TryParse(heightParameter.Value, out resizeHeigth))
                            {
                                _monitor.Warning(
                                    $"Could not use value '{heightParameter.Value ?? "null"}' as a height in ArticlePictureFromDiskResized for column '{colspec.ApiFieldName}'.");
                            }


                            // Resizing happens when at least one dimension is 1 or more. The other
                            // dimension is passed to the resizer as 0.
                            if (resizeWidth< 1 && resizeHeigth< 1)
                            {
                                _monitor.Warning("Image not resized since both width and height are zero or not filled in.");
                            }
                            else
                            {
                                bytes = _imageResizer.ResizeImage(bytes, path, resizeWidth, resizeHeigth);
                            }

                            value = System.Convert.ToBase64String(bytes);
                            break;
                        }
                        _monitor.Info($"Convertor {colspec.Type} could not load '{path}'");
                        value = null; 
                    }
                    break;
                // Wraps a file in a JSON message. Files up to MaxFileSizeBase64InKilobytes*1024
                // bytes are inlined as base64. Larger files up to the blob limit get a download id
                // and a two-day expiry, and are uploaded in the background. Anything bigger gets
                // only a status. With limits of 256 and 10240, a 1048576-byte file is above 262144
                // and not above 10485760, so it is uploaded.
                case ColumnType.FilePathToBase64JsonMessage:
                {
                    var response = new FileContentResponse();

                    if (value is string filepath)
                    {
                        if (File.Exists(filepath))
                        {
                            byte[] fileBytes = null;
                            try
                            {
                                fileBytes = File.ReadAllBytes(filepath);

                                if (fileBytes.Length > _dataChannelToPuerto.FileContentOptions.Value.MaxFileSizeBase64InKilobytes * 1024)
                                {
                                    if (fileBytes.Length > _dataChannelToPuerto.FileContentOptions.Value.MaxFileSizeAzureBlobStoreInKilobytes * 1024)
                                    {
                                        response.Status = $"File '{filepath}' is too large ({fileBytes.Length} bytes) to be processed as download.";
                                        _monitor.Warning(response.Status);
                                    }
                                    else
                                    {
                                        // The expiry uses the round-trip "o" format in UTC. The
                                        // response goes out before the upload finishes, so the
                                        // client needs the download id to fetch the file later.
                                        response.DownloadId = Guid.NewGuid().ToString();
                                        response.ExpiresOn = DateTime.UtcNow.AddDays(2).ToString("o");
                                        response.SizeInBytes = fileBytes.Length;

                                        _monitor.Info($"File '{filepath}' ({fileBytes.Length} bytes) uploading to Blobstore.");

                                        // Start het uploaden naar de Azure BlobStore op de achtergrond
                                        UploadToAzureBlobStoreInBackground(fileBytes, filepath, response.DownloadId, response.ExpiresOn);
                                    }
                                }
                                else
                                {
                                    _monitor.Info($"File '{filepath}' ({fileBytes.Length} bytes) returned as Base64.");
                                    response.Base64 = System.Convert.ToBase64String(fileBytes);
                                    response.SizeInBytes = fileBytes.Length;
                                }
                            }
                            catch (Exception e)
                            {
                                response.Status = "Error occured while reading file " + filepath + " from disk: " + e.Message;
                                _monitor.ExceptionThrown(e, response.Status);
                                throw;
                            }
                        }
                        else
                        {
                            response.Status = "File '" + filepath + "' does not exist";
                            _monitor.Error(response.Status);
                        }
                    }
                    else
                    {
                        response.Status = $"Value '{value}' is not a string representing a file path";
                        _monitor.Error($"Convertor {ColumnType.FilePathToBase64JsonMessage} could not convert '{value}' type {value.GetType().Name}");
                    }

                    // Ignoring nulls keeps only the properties that one path actually set: Base64
                    // and size, download id, expiry and size, or Status.
                    var ser = new JsonSerializer
                    {
                        NullValueHandling = NullValueHandling.Ignore // Alleen de NULL waarden worden weggelaten. Lege string '' en zero 0 blijven ongemoeid.
                    };
                    value = JToken.FromObject(response, ser);
                    break;
                }
                // Raw blob columns follow the same pattern as files, but with a fixed threshold of
                // 512*1024 = 524288 bytes instead of the configured limits. Blobs larger than that
                // are always uploaded, with no upper limit. The upload file name is the API field
                // name plus ".bin".
                case ColumnType.BlobToJsonMessage:
                {
                    var response = new FileContentResponse();

                    // Determine filename (use ApiFieldName + default extension)
                    var filename = colspec.ApiFieldName + ".bin"; // base default

                    if (value is byte[] blobData)
                    {
                        try
                        {
                            if (blobData.Length > 512 * 1024) // 512KB chunk size threshold
                            {
                                response.DownloadId = Guid.NewGuid().ToString();
                                response.ExpiresOn = DateTime.UtcNow.AddDays(2).ToString("o");
                                response.SizeInBytes = blobData.Length;

                                _monitor.Info($"Blob '{filename}' ({blobData.Length} bytes) uploading to Blobstore.");
                                UploadToAzureBlobStoreInBackground(blobData, filename, response.DownloadId, response.ExpiresOn);
                            }
                            else
                            {
                                _monitor.Info($"Blob '{filename}' ({blobData.Length} bytes) returned as Base64.");
                                response.Base64 = System.Convert.ToBase64String(blobData);
                                response.SizeInBytes = blobData.Length;
                            }
                        }
                        catch (Exception e)
                        {
                            response.Status = "Error processing blob data: " + e.Message;
                            _monitor.ExceptionThrown(e, response.Status);
                            throw;
                        }
                    }
                    else
                    {
                        response.Status = $"Value '{value}' is not blob data";
                        _monitor.Error($"Convertor {ColumnType.BlobToJsonMessage} could not convert '{value}' type {value.GetType().Name}");
                        value = null;
                    }

                    var ser = new JsonSerializer
                    {
                        NullValueHandling = NullValueHandling.Ignore // Alleen de NULL waarden worden weggelaten. Lege string '' en zero 0 blijven ongemoeid.
                    };
                    value = JToken.FromObject(response, ser);
                    break;
                }
                default:
                    break;
            }

            // Reads a file path as stored in the column, with no folder check, and returns its
            // contents as base64. A missing file or a non-string value gives null.
            void ConvertAttachmentFileNameToBase64(ref object fileValue)
            {
                if (fileValue is string attachmentPath)
                {
                    if (File.Exists(attachmentPath))
                    {
                        byte[] attachmentBytes = null;
                        try
                        {
                            attachmentBytes = File.ReadAllBytes(attachmentPath);
                        }
                        catch (Exception e)
                        {
                            _monitor.ExceptionThrown(e, "Error occured while reading file " + attachmentPath + " from disk");
                            throw;
                        }

                        fileValue = System.Convert.ToBase64String(attachmentBytes);
                        return;
                    }
                    _monitor.Warning("File " + attachmentPath + " niet gevonden");
                }
                fileValue = null;
            }

            // The Option is split on single spaces, and "image 200 100" gives width 200 and height
            // 100. With fewer than three parts both stay 0, and the resizer is still called. Paths
            // in ordinary columns are resolved inside the picture folder and checked. Paths in
            // custom-field columns are used as stored.
            void ConvertPrefixedFilePathWithSizesToResizedImageBase64(ref object imageValue)
            {
                if (imageValue is string imagePath)
                {
                    var optionParts = colspec.Option.Split(" ");
                    var width = 0;
                    var height = 0;
                    if (optionParts.Length > 2)
                    {
                        int.TryParse(optionParts[1], out width);
                        int.TryParse(optionParts[2], out height);
                    }

                    if (!colspec.VrijeRubriek)
                    {
                        var plaatjesFolder = _vastegegevensCacheService.GetMeta(_repo, _databaseName).ArtikelPlaatjesFolder;
                        imagePath = Path.Combine(plaatjesFolder, imagePath);
                        if (!IsInsideFolder(plaatjesFolder, imagePath))
                        {
                            _monitor.Warning("File " + imagePath + " niet gevonden");
                            imageValue = null;
                            return;
                        }
                    }

                    if (File.Exists(imagePath))
                    {
                        byte[] imageBytes = null;
                        try
                        {
                            imageBytes = File.ReadAllBytes(imagePath);
                        }
                        catch (Exception e)
                        {
                            _monitor.ExceptionThrown(e, "Error occured while reading file " + imagePath + " from disk");
                            throw;
                        }

                        imageBytes = _imageResizer.ResizeImage(imageBytes, imagePath, width, height);
                        imageValue = System.Convert.ToBase64String(imageBytes);
                        return;
                    }
                    _monitor.Warning("File " + imagePath + " niet gevonden");
                }
                imageValue = null;
            }
        }

        /// <summary>
        /// Both paths are expanded to full paths, and an empty base means the current directory. A
        /// trailing separator is ensured so that "C:\pics" does not match "C:\pics2\a.jpg". For
        /// example, "C:\pics\..\x.jpg" expands to "C:\x.jpg", which does not start with "C:\pics\",
        /// so the result is false. The comparison ignores case, and any path error yields false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                if (!Path.EndsInDirectorySeparator(fullBase))
                {
                    fullBase += Path.DirectorySeparatorChar;
                }
                var fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the upload on a thread-pool task that nobody awaits, so the query reply does not
        /// wait for it. A signed upload URL is requested with the license number, file id and
        /// expiry. Only the part before '?' is logged, so the query string with its signature stays
        /// out of the log. Failures are only logged.
        /// </summary>
        public void UploadToAzureBlobStoreInBackground(byte[] fileBytes, string filename, string fileId, string expiresOn)
        {
            Task.Run(async () =>
            {
                try
                {
                    var licenseNr = _context.Connector.Identification.LicentieNummer.ToString();
                    var sasUploadUrl = await _dataChannelToPuerto.GetFileUploadSasUrlAsync(licenseNr, fileId, expiresOn);
                    _monitor.Warning("GetFileUploadSasUrlAsync returned " + sasUploadUrl?.Split('?')[0]);
                    await UploadToAzureBlobStoreAsync(fileBytes, filename, fileId, licenseNr, expiresOn, sasUploadUrl);
                }
                catch (Exception e)
                {
                    _monitor.ExceptionThrown(e, "UploadToAzureBlobStoreAsync failed for file " + filename);
                }
            });
        }

        /// <summary>
        /// Uploads with uploadStatus "incomplete", then sets the metadata again with "complete", so
        /// a reader can tell a finished blob from one still being written. All four keys are
        /// repeated because setting metadata replaces the whole set. Errors are logged here and not
        /// rethrown.
        /// </summary>
        private async Task UploadToAzureBlobStoreAsync(byte[] fileBytes, string filename, string fileId, string licenseNr, string expiresOn, string sasUploadUrl)
        {
            try
            {
                var blobClient = new BlobClient(new Uri(sasUploadUrl));

                using var ms = new MemoryStream(fileBytes);
                var httpHeaders = new BlobHttpHeaders
                {
                    ContentType = "application/octet-stream"
                };
                var stagingMetadata = new Dictionary<string, string>
                {
                    { "expiresOn", expiresOn },
                    { "fileName", Path.GetFileName(filename) },
                    { "license", licenseNr },
                    { "uploadStatus", "incomplete" }
                };
                await blobClient.UploadAsync(ms, new BlobUploadOptions 
                { 
                    HttpHeaders = httpHeaders,
                    Metadata = stagingMetadata
                }).ConfigureAwait(false);

                // Update metadata to mark staging uploading complete.
                var metadata = new Dictionary<string, string>
                {
                    { "expiresOn", expiresOn },
                    { "fileName", Path.GetFileName(filename) },
                    { "license", licenseNr },
                    { "uploadStatus", "complete" }
                };
                await blobClient.SetMetadataAsync(metadata).ConfigureAwait(false);

                _monitor.Info($"Uploaded blob to {blobClient.Uri.GetLeftPart(UriPartial.Path)}, number of bytes {fileBytes.LongLength}");
            }
            catch (Exception ex)
            {
                _monitor.ExceptionThrown(ex, "Uploading failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Produces CL1, CL2 and so on, skipping names the level already uses. The counter belongs
        /// to the instance and is not reset in this class, so numbering continues across levels and
        /// across calls.
        /// </summary>
        private string GenerateColumnAlias(IQueryCallSpecs group)
        {
            string newAlias;
            do
            {
                newAlias = $"CL{_columnNameAliasIndex++}";
            } while (group.Columns.Any(c => c.ColumnName == newAlias));
            return newAlias;
        }

        /// <summary>
        /// Same scheme for filter constant parameters, named PN1, PN2 and so on, skipping names
        /// already present in the level's parameters.
        /// </summary>
        private string GenerateNewParameterName(IQueryCallSpecs group)
        {
            string newName;
            do
            {
                newName = $"PN{_constParameterNameIndex++}";
            } while (group.Parameters.Any(c => c.Name == newName));
            return newName;
        }
        /// <summary>
        /// Suffix shared by BuildSQL, which creates the condition column, and WriteFields, which
        /// reads it back.
        /// </summary>
        private const string ColumnConditionExtension = "_cond";

        private int _columnNameAliasIndex = 1;
        private int _constParameterNameIndex = 1;
        private bool _publish_types = false;
        private bool separateLines;
        private string itemSeparator;
        private string linebreak;
        /// <summary>
        /// Null means no field selection, so every column keeps its own Publish flag.
        /// </summary>
        private ImmutableHashSet<string> _selectedFields;
        /// <summary>
        /// Filled by BuildSQL for levels with custom fields, and read by WriteFields to name
        /// columns that have no spec entry.
        /// </summary>
        private Dictionary<IQueryCallSpecs, List<VrijeRubriekMetaV2>> vrijeRubriekenMetaCacheHash =
            new Dictionary<IQueryCallSpecs, List<VrijeRubriekMetaV2>>();

        /// <summary>
        /// Collects the names of parameters in deeper levels that read from the current level, so
        /// the current query selects those columns. The search covers all descendants for the lag
        /// source of this level. It also covers Lag5, meaning the direct parent, only for direct
        /// children, because the recursion passes false. For example, at the root (Lag1) a
        /// grandchild's Lag1 parameter is found.
        /// </summary>
        private List<string> FindColumnsWhichAreNeededForSubLevels(List<NestedCallGroup> details, ParameterSource searchForParameterNeededInLevel, bool alsoSearchForParentParameterSource)
        {
            List<string> extraColumnsNeededInQuery=new List<string>();

            foreach (var detail in details)
            {
                extraColumnsNeededInQuery.AddRange(
                    detail.Parameters.Where(x => x.Source == searchForParameterNeededInLevel).Select(x => x.Name));

                if (alsoSearchForParentParameterSource)
                {
                    extraColumnsNeededInQuery.AddRange(
                        detail.Parameters.Where(x => x.Source == ParameterSource.RecordIdLag5).Select(x => x.Name));
                }

                if (detail.Details != null)
                {
                    var subNeeded=
                        FindColumnsWhichAreNeededForSubLevels(detail.Details, searchForParameterNeededInLevel, false);
                    extraColumnsNeededInQuery.AddRange(subNeeded);
                }
            }

            return extraColumnsNeededInQuery;
        }

        /// <summary>
        /// Maps depth to the lag source that reads that depth: 0 to Lag1 up to 3 to Lag4. BuildSQL
        /// calls this for every level, so a level with four or more parents throws
        /// NotSupportedException.
        /// </summary>
        private ParameterSource ConvertCurrentLevelToParameterSource(int currentLevel)
        {
            switch (currentLevel)
            {
                case 0:
                    return ParameterSource.RecordIdLag1;
                case 1:
                    return ParameterSource.RecordIdLag2;
                case 2:
                    return ParameterSource.RecordIdLag3;
                case 3:
                    return ParameterSource.RecordIdLag4;
                default:
                    throw new NotSupportedException("Levels more than 3 is not supported");
            }
        }

        /// <summary>
        /// Returns the value of the input parameter named by CustomFields.GroupId.Param, matched
        /// ignoring case, or null when no Param is configured. A configured name with no matching
        /// parameter throws BadFormedApiDefinitionException.
        /// </summary>
        static string ValueFromCustomFieldsGroupIdParam(IQueryCallSpecs group)
        {
            if(!string.IsNullOrEmpty(group.CustomFields.GroupId.Param))
            {
                var groupIdparam = 
                    group.Parameters.FirstOrDefault(
                        p => p.Role == ParameterRole.Input && p.Name.Equals(group.CustomFields.GroupId.Param, StringComparison.OrdinalIgnoreCase));
                if (groupIdparam == null)
                {
                    throw new BadFormedApiDefinitionException(
                        "CustomFields.GroupId.Param '" + group.CustomFields.GroupId.Param + "' not found in Api call parameters");
                }

                return groupIdparam.Value;
            }

            return null;
        }

        /// <summary>
        /// Builds one level's select statement or returns null when nothing is selected. Sort and
        /// filter are parsed first because they assign aliases, set Express and add parameters.
        /// Then come the custom-field join, the where clause, missing aliases, columns needed by
        /// sublevels, the select list and condition columns. For the root level only, top and
        /// start-at are added, followed by from, join, where and order by.
        /// </summary>
        private string BuildSQL(IQueryCallSpecs group, int parentcount)
        {
            // Sort and filter must run before the select list is built, because the columns they
            // reference are pulled in through Express.
            var sqlOrderby = BuildSQlOrderby(group);
            var filter = BuildSQlFilter(group);

            // Is exchange database and has (vrije) custom fields
            string join = "";
            string recordId = null;
            // The custom-field join is built only when a table id is configured and at least one
            // column is flagged as a custom field.
            var hasVrijeRubriekFields = group.CustomFields?.TableId != null && group.Columns.Any(c => c.VrijeRubriek);
            if (hasVrijeRubriekFields)
            {
                recordId = group.CustomFields.RecordId;

                int groupId = 0;
                // Group id rules: no GroupId config gives 0. A Query runs through ExecuteSql, with
                // the parameter value as argument when there is one. Otherwise the parameter value
                // is parsed: "7" gives 7, absent gives 0, and "x" throws BadRequestException,
                // which becomes error 400.
                if(group.CustomFields.GroupId == null)
                {
                    groupId = 0;
                }
                else if (!string.IsNullOrEmpty(group.CustomFields.GroupId.Query))
                {
                    var fieldValue = ValueFromCustomFieldsGroupIdParam(group);
                    if (fieldValue != null)
                    {
                        groupId = _repo.ExecuteSql(group.CustomFields.GroupId.Query, fieldValue);
                    }
                    else
                    {
                        groupId = _repo.ExecuteSql(group.CustomFields.GroupId.Query);
                    }
                }
                else
                {
                    var value = ValueFromCustomFieldsGroupIdParam(group);
                    if (value != null)
                    {
                        if (!int.TryParse(value, out groupId))
                        {
                            throw new BadRequestException("Vrije rubrieken parameter is geen integer");
                        }
                    }
                    else
                    {
                        groupId = 0;
                    }
                }

                // The subgroup is always set equal to the group id here, both for the metadata key
                // and in the join.
                var subgroup = groupId;
                var vrMetaData = _vrijeRubriekenCacheService2.GetMeta(_repo, new VrijeRubriekMetaKey(_databaseName, group.CustomFields.TableId, groupId, subgroup));
                // Cached so WriteFields can match the returned custom-field columns to their API
                // names.
                vrijeRubriekenMetaCacheHash[group] = vrMetaData;

                var vrCol = new StringBuilder(); // tabVr<nr>000000 RecordId,veld zonder panelen. veld1, veld2, (LET OP GEEN PANEELNAAM, WELL TAB PREFIX, DUS OOK GEEN12 PREFIX)
                var vrType = new StringBuilder();
                var isFirst = true;

                foreach (var column in group.Columns
                    // Deze nadeel van onderstaande methode is dat je eerst een query moet uitvoeren alvorens de datasets kan ophalen en verwerken.
                    // Pas dan kan je in de PublishFields het veld kiezen om te PUBLISHEN.
                    .Where(c => c.VrijeRubriek))
                {
                    // Each custom-field column is matched to metadata by API name, ignoring case.
                    // Its expression becomes the field id, which the join exposes. An unknown API
                    // name throws BadRequestException.
                    var rubriek = vrMetaData.FirstOrDefault(vr => vr.ApiName.Equals(column.ApiFieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (rubriek != null)
                    {
                        column.ColumnExpression = rubriek.FieldId;

                        if (isFirst)
                        {
                            isFirst = false;
                            // For fields F1 and F2 of table T with group and subgroup g, the join
                            // reads: left outer join VrApiGetContent('T', g, g, 'F1, F2') with
                            // (VrRecordId integer, F1 type1, F2 type2) tabVr on VrRecordId =
                            // <record id>.
                            vrCol.Append($"left outer join VrApiGetContent('{group.CustomFields.TableId}', {groupId}, {subgroup}, '");
                            vrCol.Append(rubriek.FieldId);
                            vrType.Append("') with (VrRecordId integer, ");
                            vrType.Append(rubriek.FieldId);
                            vrType.Append(" ");
                            vrType.Append(rubriek.DbType);
                        }
                        else
                        {
                            vrCol.Append(", ");
                            vrCol.Append(rubriek.FieldId);

                            vrType.Append(", ");
                            vrType.Append(rubriek.FieldId);
                            vrType.Append(" ");
                            vrType.Append(rubriek.DbType);
                        }
                    }
                    else
                    {
                        throw new BadRequestException("Unknown field: " + column.ApiFieldName);
                    }
                }

                join = $"{vrCol}{vrType}) tabVr on VrRecordId = {recordId}";
            }

            string where = "";
            // The configured where clause is used as written and never gets a "where" keyword
            // added. A filter is appended to it with "and", or starts its own "where" when no
            // clause is configured.
            if (!string.IsNullOrEmpty(filter))
            {
                if (!string.IsNullOrEmpty(group.SQLQueryWhereClause))
                {
                    where = $"{group.SQLQueryWhereClause} {linebreak}and {linebreak}" + filter;
                }
                else
                {
                    where = $" {linebreak}where {linebreak}" + filter;
                }
            }
            else if (!string.IsNullOrEmpty(group.SQLQueryWhereClause))
            {
                where = group.SQLQueryWhereClause + " " + linebreak;
            }
            else
            {
                where = " " + linebreak;
            }

            // Extra controle, indien resultset naar puerto wordt Publish false gezet (staat vaak al zo) echter deze kolom wordt wel gebruikt om te sorteren
            // Dit zorgt vaak er voor dat in de extensie de gesorteerde dataset in de verkeerde volgorde verschijnt.
            foreach (var columnSort in group.Columns.Where(c => string.IsNullOrWhiteSpace(c.ColumnName) && (c.Publish || group.OrderBy.Any(x=>x.ApiFieldName.Equals(c.ApiFieldName)))))
            {
                // Columns without a name get a generated alias when they are published or sorted
                // on, so that select list and order by can refer to them.
                columnSort.ColumnName = GenerateColumnAlias(group);
            }

            // In het geval een kolom is toegewezen als ParameterRole.RecordIdLag1 dan moet de kolom ook zijn aangemeld 
            var extraNeededColumnsInQuery =
                FindColumnsWhichAreNeededForSubLevels(group.Details,
                    ConvertCurrentLevelToParameterSource(parentcount), true);
            // Logged so that columns that appear only for sublevels can be explained.
            if (extraNeededColumnsInQuery.Any())
            {
                _monitor.Verbose("Detected columns '" + string.Join(",", extraNeededColumnsInQuery) +
                                 "' are needed in sublevels details. These column are included in the SQL");
            }

            List<string> columns = new List<string>();

            // Selected: published columns, columns used by the API sort or filter (Express),
            // columns named in the call's OrderBy, and columns needed by sublevels. They are
            // ordered by their Order value.
            var publishedColumns = group.Columns
                .Where(column => column.Publish || column.Express || group.OrderBy.Any(x => x.ApiFieldName.Equals(column.ApiFieldName)) || extraNeededColumnsInQuery.Contains(column.ColumnName))
                .OrderBy(column => column.Order)
                .ToList();


            foreach (var column in publishedColumns)
            {

                // The first non-empty expression wins, in the order Column, Boolean, Integer,
                // Switch, MultiSwitch. A column with none of them adds nothing to the select list.
                if (!string.IsNullOrEmpty(column.ColumnExpression))
                {
                    columns.Add(column.ColumnExpression + " as " + column.ColumnName);
                }
                else if (!string.IsNullOrEmpty(column.BooleanExpression))
                {
                    // The condition is turned into 1 or 0 because the database has no boolean
                    // result type for select items.
                    columns.Add("if " + column.BooleanExpression + " then 1 else 0 end if as " + column.ColumnName);
                }
                else if (!string.IsNullOrEmpty(column.IntegerExpression))
                {
                    columns.Add(column.IntegerExpression + " as " + column.ColumnName);
                }
                else if (!string.IsNullOrEmpty(column.SwitchExpression))
                {
                    if (column.Map != null)
                    {
                        var resultbuilder = new StringBuilder();
                        // With Map {1:"A", 2:"B"} on a string column this yields "case (expr) when
                        // 1 then 'A' when 2 then 'B' end as CL3". Boolean columns map the code
                        // "true" to 1 and everything else to 0. Integer columns use the code
                        // unquoted.
                        resultbuilder.AppendLine($"case ({column.SwitchExpression})");
                        foreach (var item in column.Map)
                        {
                            if (column.IsIntegerType)
                            { // I_V etc.
                                resultbuilder.AppendLine($"when {item.Key} then {item.Value.Code}");
                            }
                            else if (column.IsBooleanType)
                            { // B_ etc
                                resultbuilder.AppendLine($"when {item.Key} then {(item.Value.Code == "true" ? 1 : 0)}");
                            }
                            else
                            { // Strings as default
                                resultbuilder.AppendLine($"when {item.Key} then '{item.Value.Code}'");
                            }
                        }
                        resultbuilder.Append($"end as {column.ColumnName}");
                        columns.Add(resultbuilder.ToString());
                    }
                    else
                    {
                        columns.Add(column.SwitchExpression + " as " + column.ColumnName);
                    }
                }
                else if (!string.IsNullOrEmpty(column.MultiSwitchExpression))
                {
                    if (column.Map != null)
                    {
                        var concatenateResultFields = new List<string>();
                        foreach (var item in column.Map)
                        {
                            // Each map key that occurs anywhere in the expression's text adds its
                            // code followed by ", ". With map A:"Red", B:"Blue", an expression
                            // yielding "AB" gives "Red, Blue, ".
                            concatenateResultFields.Add($"if ({column.MultiSwitchExpression}) like '%{item.Key}%' then '{item.Value.Code}, ' endif");
                        }

                        columns.Add(string.Join(" || " + Environment.NewLine,concatenateResultFields) + " as " + column.ColumnName);
                    }
                    else
                    {
                        columns.Add(column.MultiSwitchExpression + " as " + column.ColumnName);
                    }
                }

            }

            // The custom-field record id expression is selected as well, next to the joined
            // fields.
            if (hasVrijeRubriekFields && !string.IsNullOrEmpty(recordId))
            {
                columns.Add(recordId);
            }

            // Each published column with a When condition gets an extra 1/0 column named alias
            // plus "_cond", which WriteFields reads.
            List<string> conditionColumns = 
                group.Columns
                .Where(column => column.Publish && !string.IsNullOrWhiteSpace(column.When))
                .Select(column => $"if {column.When} then 1 else 0 end if as {column.ColumnName}{ColumnConditionExtension}")
                .ToList();

            columns.AddRange(conditionColumns);

            var selectList = string.Join(itemSeparator, columns);

            if (!String.IsNullOrWhiteSpace(selectList))
            {
                string top = "";
                // Only the root gets a row limit. The limit is the smaller of a positive
                // MaximumCount parameter and Limits.TakeLimit, which defaults to 1000.
                // MaximumCount "50" with TakeLimit 200 gives top 50. "0" or "abc" gives 200.
                // StartAt is zero-based, so "20" gives start at 21.
                if (parentcount == 0)
                {
                    // Controle of MaximumCount is ingevuld m.b.v. Role==MaximumCount
                    var maximumCountSpecification = group.Parameters.FirstOrDefault(p => p.Role == ParameterRole.MaximumCount);
                    var startAtSpecification = group.Parameters.FirstOrDefault(p => p.Role == ParameterRole.StartAt);

                    ulong limit;
                    ulong limitFromApiCall = group?.Limits?.TakeLimit ?? 1000UL;
                    ulong limitFromQueryHandler;
                    if (maximumCountSpecification != null  && ulong.TryParse(maximumCountSpecification.Value,out limitFromQueryHandler) && limitFromQueryHandler>0)
                    {
                        limit = Math.Min(limitFromQueryHandler, limitFromApiCall);
                    }
                    else
                    {
                        limit = limitFromApiCall;
                    }
                    top = $"top {limit} ";

                    if (startAtSpecification != null && ulong.TryParse(startAtSpecification.Value, out var startAtFirstRecordNumber))
                    {
                        top += $" start at {startAtFirstRecordNumber + 1} ";
                    }
                }
                // The from clause is inserted as configured, with any join following it.
                var sql = "select " + top + " " + linebreak + selectList + " " + linebreak + $"from {group.SQLQueryFromClause}";

                if (!string.IsNullOrEmpty(join))
                {
                    sql += $"{linebreak} {join} {linebreak}";
                }

                sql += where;

                // Without an OrderBy in the call, the parsed ApiOrderExpression comes first and
                // Limits.OrderByDbColumn is added as a tiebreaker, or used alone. An OrderBy in
                // the call replaces both. Its clauses are sorted by Number and mapped to column
                // aliases, so [2: name desc, 1: id asc] gives "order by CL1 ASC,CL2 DESC".
                if (!group.OrderBy.Any())
                {
                    // Specification not supplied on API call, use query coded sorting
                    if (!string.IsNullOrWhiteSpace(sqlOrderby))
                    {
                        var queryOrder = group?.Limits?.OrderByDbColumn;
                        if (queryOrder != null)
                        {
                            sql += $" {linebreak}order by {sqlOrderby}, {queryOrder}";
                        }
                        else
                        {
                            sql += " " + linebreak + "order by " + sqlOrderby;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(group?.Limits?.OrderByDbColumn))
                    {
                        sql += " " + linebreak + "order by " + group?.Limits?.OrderByDbColumn;
                    }
                }
                else
                {
                    // Specification supplied on API call
                    var orderbyStrings = new List<string>();
                    foreach (var orderByClause in group.OrderBy.OrderBy(x => x.Number))
                    {
                        // Unpublished columns are selected for the sort as well; unmatched fields
                        // are dropped silently.
                        var column = group.Columns.FirstOrDefault(c => orderByClause.ApiFieldName.Equals(c.ApiFieldName));
                        if (column != null)
                        {
                            orderbyStrings.Add(column.ColumnName + " " + (orderByClause.Direction == OrderByClauseDirection.Asc ? "ASC" : "DESC"));
                        }
                    }

                    var orderBySql = string.Join(",", orderbyStrings);
                    if (orderbyStrings.Any())
                    {
                        sql = sql + " " + linebreak + "order by " + orderBySql;
                    }
                }

                // The complete statement is logged per level name before it is returned.
                _monitor.Verbose($"SQL {group.Name}{Environment.NewLine}{sql}");
                return sql;
            }

            return null;
        }

        /// <summary>
        /// Parses ApiOrderExpression into a comma list of column aliases, with " desc" where
        /// requested. Each field is lowercased and compared exactly with the API names, so only
        /// lowercase API names can match. Matched columns get an alias when missing and are marked
        /// Express. Dotted or unknown fields and parse errors are logged and thrown as
        /// NotSupportedException.
        /// </summary>
        private string BuildSQlOrderby(IQueryCallSpecs group)
        {
            void ComplainAboutUnknownField(StringBuilder failure, OrderFragment x)
            {
                if (failure.Length == 0)
                {
                    failure.Append("Unknown fields in sort: ");
                }

                failure.Append($"{x.Field} ");
            }

            string sqlOrderby = "";
            if (!String.IsNullOrWhiteSpace(group.ApiOrderExpression))
            {
                StringBuilder failure = new StringBuilder();
                if (OrderParser.TryParse(group.ApiOrderExpression,
                    out OrderFragment[] orders,
                    out var errorMessage))
                {
                    foreach (var order in orders)
                    {
                        if (order.Field.Contains('.'))
                        {
                            ComplainAboutUnknownField(failure, order);
                        }

                        var column =
                            group.Columns.FirstOrDefault(c => c.ApiFieldName == order.Field.ToLowerInvariant());
                        if (column != null)
                        {
                            if (String.IsNullOrWhiteSpace(column.ColumnName))
                            {
                                column.ColumnName = GenerateColumnAlias(group);
                            }

                            column.Express = true;

                            if (!(sqlOrderby == ""))
                            {
                                sqlOrderby += ", ";
                            }

                            sqlOrderby += column.ColumnName;
                            if (order.Desc)
                            {
                                sqlOrderby += " desc";
                            }
                        }
                        else
                        {
                            if (failure.Length == 0)
                            {
                                failure.Append("Unknown field(s) in filter: ");
                            }

                            failure.Append($"{order.Field} ");
                        }
                    }
                }
                else
                {
                    failure.Append(errorMessage);
                }

                if (failure.Length > 0)
                {
                    string error = failure.ToString();
                    _monitor.Error(error);
                    throw new NotSupportedException("Sorting error " + error);
                }
            }

            return sqlOrderby;
        }

        /// <summary>
        /// Parses ApiFilterExpression and lets the parser produce the SQL fragment through two
        /// callbacks. Identifiers are mapped to column aliases, which are created when missing, and
        /// the columns are marked Express so they are selected. Unknown identifiers collect an
        /// error and get a placeholder. Each text constant becomes a new NChar parameter such as
        /// PN1 holding that text, so the constant is passed as a parameter value. Any error ends in
        /// NotSupportedException.
        /// </summary>
        private string BuildSQlFilter(IQueryCallSpecs group)
        {
            string filter = "";
            if (!String.IsNullOrWhiteSpace(group.ApiFilterExpression))
            {
                StringBuilder failure = new StringBuilder();

                if (FilterParser.TryParse(group.ApiFilterExpression, out IExpression expr, out var errorMessage))
                {
                    var validationContext = 
                        new ValidationContext(
                            lookupFieldSqlEquivalent: (identifier) =>
                            {
                                string lowercasedIdentifier = identifier.ToLowerInvariant();
                                var column = group.Columns.FirstOrDefault(c => c.ApiFieldName == lowercasedIdentifier);
                                if (column != null)
                                {
                                    if (String.IsNullOrWhiteSpace(column.ColumnName))
                                    {
                                        column.ColumnName = GenerateColumnAlias(group);
                                    }

                                    column.Express = true;

                                    return column.ColumnName;
                                }
                                else
                                {
                                    if (failure.Length == 0)
                                    {
                                        failure.Append("Unknown field(s) in filter: ");
                                    }

                                    failure.Append($"{identifier} ");
                                    return "<UNKNOWN " + identifier + ">";

                                }
                            },
                            obtainSqlParameterForConstantText: (constantTextParameter) =>
                            {
                                var newParameter = new ProxyStoredProcParam();
                                newParameter.Name = GenerateNewParameterName(group);
                                newParameter.Value = constantTextParameter;
                                newParameter.SADbTypeAsText = nameof(SADbType.NChar);
                                group.Parameters.Add(newParameter);
                                return newParameter.Name;
                            }
                        );

                    expr.Validate(validationContext);
                    filter = expr.SqlFragment;
                }
                else
                {
                    failure.Append(errorMessage);
                }

                if (failure.Length > 0)
                {
                    string error = failure.ToString();
                    _monitor.Error(error);
                    throw new NotSupportedException("Filter error " + error);
                }
            }

            return filter;
        }

        /// <summary>
        /// Parameters flagged as registry parameters lose their ":garrera5Registry" suffix. Their
        /// value is used as a key into the registry keys, and a null result becomes an empty
        /// string. Because the suffix is removed, a second call finds nothing left to change.
        /// </summary>
        private void FillGarrera5RegistryParams(List<ProxyStoredProcParam> parameters)
        {
            var registryParameters = parameters.Where(p => p.IsGarrera5Registry()).ToList();
            if (registryParameters.Any())
            {
                foreach (var param in registryParameters)
                {
                    param.Name = param.Name.Replace(":garrera5Registry", "");
                    param.Value = _context.GarreraErp.AllGarreraErpRegistryKeys[param.Value] ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Each rights input parameter holds the required rights as a comma list. The value is
        /// replaced by the rights the user actually has, wrapped in commas. With "A,B,C" and a user
        /// holding B and C, the value becomes ",B,C,". With none of them it becomes ",". QSysteem
        /// databases are skipped, so their values and names stay as they are.
        /// </summary>
        private void FillGebruikersRechtenParams(List<ProxyStoredProcParam> parameters, CallDatabaseContext context)
        {
            // Fill gebruikersrechten filtered by what the user has (rechten doorsnede). 
            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var ghrparameters =
                    parameters.Where(x => x.Source == ParameterSource.GebruikersRechten && x.Role == ParameterRole.Input)
                        .ToList();
                if (ghrparameters.Any())
                {
                    var gebruikersrechten = _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);

                    foreach (var gebruikersrechtParameter in ghrparameters)
                    {
                        gebruikersrechtParameter.Name = gebruikersrechtParameter.Name.Replace(":rights", "");
                        var benodigdeGebruikersrechten = gebruikersrechtParameter.Value;

                        StringBuilder sb = new StringBuilder(",");

                        foreach (var benodigdeGebruikersrecht in benodigdeGebruikersrechten.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(benodigdeGebruikersrecht) &&
                                gebruikersrechten.Contains(benodigdeGebruikersrecht))
                            {
                                sb.Append(benodigdeGebruikersrecht);
                                sb.Append(",");
                            }
                        }

                        gebruikersrechtParameter.Value = sb.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Empty requirements pass. QSysteem databases pass without any check. Otherwise every
        /// non-blank entry must be among the user's rights. Entries are not trimmed, so with "A,,B"
        /// a user holding only A fails on B, and " B" is looked up with its space.
        /// </summary>
        private bool SatifiesRights(string benodigdeRechten, CallDatabaseContext context)
        {
            if (String.IsNullOrWhiteSpace(benodigdeRechten))
            {
                return true;
            }

            // Controleer benodigde gebruikersrechten
            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var gebruikersrechten =
                    _userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);

                foreach (var benodigdeGebruikersrecht in benodigdeRechten.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(benodigdeGebruikersrecht) &&
                        !gebruikersrechten.Contains(benodigdeGebruikersrecht))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
