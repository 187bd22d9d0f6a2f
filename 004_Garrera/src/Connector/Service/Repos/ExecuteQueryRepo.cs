/*
 * Runs a nested, spec-driven query against a SQL Anywhere administration database and returns the
 * rows as one JSON object whose Data property holds the result tree. ExecuteQuery first checks the
 * user's access through the QSysteem environment for any other database. It then takes a
 * non-waiting read lock on the target database, checks the required rights, and walks the query
 * spec inside one transaction. The walk builds a select statement per level from the column specs
 * and fills parameters from user rights, the registry, the request or the current rows of
 * enclosing levels. It writes rows into a JTokenWriter, recursing into detail levels per row and
 * appending vrije rubrieken read from a side table. Per-call state (database name, open
 * repository, field selection, alias counter) lives in fields that ExecuteQuery sets before the
 * helpers read them.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service.Bootstrap;
using Garrera.Proxy.Service.Handlers;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;

namespace Garrera.Connector.Service.Repos
{
    using Garrera.Connector.Service.Services;

    /// <summary>
    /// Holds its collaborators from the constructor plus fields that an ExecuteQuery call fills and
    /// the helper methods read during the walk.
    /// </summary>
    internal class ExecuteQueryRepo : IExecuteQueryRepo
    {
        private readonly IRepositoryFactory _repositoryFactory;

        /// <summary>
        /// Provides one locker per database name; this class only takes read locks, each with a
        /// zero timeout.
        /// </summary>
        private readonly IAdministratieLocks _administratieLocks;

        private readonly IGarreraUserRightsCacheService _userRightsCacheService;

        /// <summary>
        /// Source of the vrije rubrieken metadata that WriteCustomFields filters for every written
        /// row.
        /// </summary>
        private readonly IVrijeRubriekenCacheService _vrijeRubriekenCacheService;

        /// <summary>
        /// Read by Convert to find the folder that article pictures are loaded from.
        /// </summary>
        private readonly IVastegegevensCacheService _vastegegevensCacheService;

        private readonly IProxyMonitor _monitor;

        /// <summary>
        /// Set at the start of ExecuteQuery and used by WriteCustomFields and Convert as the key
        /// for their cache lookups.
        /// </summary>
        private string _databaseName;

        /// <summary>
        /// The stored-procedure caller opened for the current call; Convert needs it for the
        /// vastegegevens cache because Convert gets no repository argument. It is only usable while
        /// the using block in ExecuteQuery is open.
        /// </summary>
        private StoredProcCallingRepo _repo;

        /// <summary>
        /// Counter behind GenerateAlias; it starts at 1 and only grows, across all groups and all
        /// calls on this instance.
        /// </summary>
        private int _columnNameAliasIndex = 1;

        /// <summary>
        /// API field names requested by the Select parameter; null means every published column is
        /// delivered. PrepareFieldSelector assigns it only when the command carries a Select value.
        /// </summary>
        private ImmutableHashSet<string> _selectedFields;

        internal ExecuteQueryRepo(
            IRepositoryFactory repositoryFactory,
            IAdministratieLocks administratieLocks,
            IGarreraUserRightsCacheService userRightsCacheService,
            IVrijeRubriekenCacheService vrijeRubriekenCacheService,
            IVastegegevensCacheService vastegegevensCacheService,
            IProxyMonitor monitor)
        {
            this._repositoryFactory = repositoryFactory;
            this._administratieLocks = administratieLocks;
            this._userRightsCacheService = userRightsCacheService;
            this._vrijeRubriekenCacheService = vrijeRubriekenCacheService;
            this._vastegegevensCacheService = vastegegevensCacheService;
            this._monitor = monitor;
        }

        /// <summary>
        /// Runs one command end to end; results and the failures handled here are reported through
        /// reply, which starts as successful and is marked failed by each handled failure path.
        /// </summary>
        public void ExecuteQuery(CallDatabaseContext context, CallStoredProcedureCommand command, out CallStoredProcedureReply reply)
        {
            // Stored first because WriteCustomFields and Convert read it later, deep inside the
            // walk.
            this._databaseName = context.DatabaseName;
            reply = new CallStoredProcedureReply { ExecutedSuccessfully = true };

            try
            {
                // For a database other than QSysteem, access is first checked through the QSysteem
                // environment; a QSysteem database skips this check.
                if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
                {
                    // Each phase is timed into reply.Statistics; a timer is only recorded when its
                    // phase succeeds, so a failed lock leaves that statistic unset.
                    var openConnectionTimer = Stopwatch.StartNew();
                    using (var envrepo = this._repositoryFactory.BuildEnvironmentRepoForQSysteem(this._monitor))
                    {
                        openConnectionTimer.Stop();
                        reply.Statistics.OpenConnectionQSysteemTime = openConnectionTimer.Elapsed;

                        var readLockTimer = Stopwatch.StartNew();
                        // The zero timeout makes the attempt return at once when the lock can't be
                        // taken, so the request is answered with StoredProcedureUpdateInProgress
                        // instead of waiting.
                        var locker = this._administratieLocks.GetAdministrationLocker("QSysteem");
                        if (locker.TryEnterReadLock(0))
                        {
                            readLockTimer.Stop();
                            reply.Statistics.GetReadLockQSysteemTime = readLockTimer.Elapsed;
                            List<ToegangsDescriptor> result;
                            try
                            {
                                var adminInfoTimer = Stopwatch.StartNew();
                                // AdminInfo runs while the read lock is held; the finally releases
                                // the lock even when it throws, and only the first descriptor of
                                // the result is examined below.
                                result = envrepo.AdminInfo(context.DatabaseName, context.Garrera5User);
                                adminInfoTimer.Stop();
                                reply.Statistics.ReadAdminInfoSPTime = adminInfoTimer.Elapsed;
                            }
                            finally
                            {
                                locker.ExitReadLock();
                            }

                            // An empty list means the administration was not found. Otherwise the
                            // user must be allowed to log in and be either system administrator or
                            // have an AccessToAdmin other than -1; if so, the administration's own
                            // blockade value is passed through as the code.
                            if (result.Count == 0)
                            {
                                reply.AccessBlockageCode = AdminBlockade.AdminNotFoundOrInaccessable;
                            }
                            else if (result[0].GebruikerMagInloggen && (result[0].GebruikerIsSysteembeheer || result[0].AccessToAdmin != -1))
                            {
                                reply.AccessBlockageCode = result[0].AdminGeblokkeerd;
                            }
                            else
                            {
                                reply.AccessBlockageCode = AdminBlockade.UserHasNoAccess;
                            }
                        }
                        else
                        {
                            reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                        }
                    }
                }

                // Only reached without a blockade; the target database gets its own non-waiting
                // read lock, released in the finally below once the work inside has finished.
                if (reply.AccessBlockageCode == AdminBlockade.None)
                {
                    var adminLockTimer = Stopwatch.StartNew();
                    var locker = this._administratieLocks.GetAdministrationLocker(context.DatabaseName);
                    if (locker.TryEnterReadLock(0))
                    {
                        adminLockTimer.Stop();
                        reply.Statistics.GetReadLockAdminTime = adminLockTimer.Elapsed;
                        try
                        {
                            var openAdminConnectionTimer = Stopwatch.StartNew();
                            // The caller is opened impersonating the user and kept in _repo for
                            // Convert; it is disposed at the end of this block, so nothing after
                            // it may use _repo.
                            using (var repo = this._repositoryFactory.BuildStoredProcCaller(context.DatabaseName, this._monitor, Impersonate.AsUser))
                            {
                                this._repo = repo;
                                openAdminConnectionTimer.Stop();
                                reply.Statistics.OpenConnectionAdminTime = openAdminConnectionTimer.Elapsed;
                                // Rights are checked before any SQL of the command runs; a failure
                                // yields error code 1 without starting a transaction.
                                if (this.SatifiesRights(command.RequiredRights, context))
                                {
                                    var executeTimer = Stopwatch.StartNew();
                                    // The whole tree is read inside one transaction that is
                                    // committed only after the walk succeeded; any exception rolls
                                    // it back and is rethrown, and EndTransaction runs in every
                                    // case.
                                    using (repo.StartTransaction())
                                    {
                                        // The JSON is built as a token tree: one object with a
                                        // Data property whose value is the root level's array or,
                                        // for a single-row root, its object.
                                        var jwriter = new JTokenWriter();
                                        try
                                        {
                                            jwriter.WriteStartObject();
                                            jwriter.WritePropertyName("Data");
                                            // Empty stack because the root level has no enclosing
                                            // rows; each lower level receives this stack with its
                                            // parent's spec and reader pushed on.
                                            var parents = ImmutableStack<(IQueryCallSpecs, SADataReader)>.Empty;

                                            // Order matters: the selection must be applied to
                                            // every level's Publish flags before BuildSQL decides
                                            // which columns to select and QueryWalker decides
                                            // which details to write.
                                            this.PrepareFieldSelector(command);
                                            this.FieldSelector(command);
                                            this.QueryWalker(parents, command, jwriter, repo, context, reply.Statistics);

                                            // Commit comes before the writer is closed; if Commit
                                            // throws, the rollback path below runs and no result
                                            // is assigned.
                                            repo.Commit();
                                            jwriter.WriteEndObject();
                                            // The cast holds because the outermost token written
                                            // is the object opened above.
                                            reply.SerialResult = (JObject)jwriter.Token;
                                        }
                                        catch (SAException)
                                        {
                                            // Both handlers roll back and rethrow; an SAException
                                            // then reaches the handler below that reports it on
                                            // the reply, while any other exception leaves
                                            // ExecuteQuery.
                                            repo.Rollback();
                                            throw;
                                        }
                                        catch (Exception)
                                        {
                                            repo.Rollback();
                                            throw;
                                        }
                                        finally
                                        {
                                            repo.EndTransaction();
                                        }
                                    }
                                    executeTimer.Stop();
                                    reply.Statistics.ExecuteSpOnAdminTime = executeTimer.Elapsed;
                                }
                                else
                                {
                                    reply.ErrorCode = 1;
                                    reply.Melding = "Onvoldoende rechten";
                                    reply.ExecutedSuccessfully = false;
                                }
                            }
                        }
                        catch (SAException ex)
                        {
                            // Database errors from the rights check or the walk land here;
                            // ErrorCode takes the server's native error number.
                            reply.ExecutedSuccessfully = false;
                            reply.ErrorCode = ex.NativeError;
                            // Messages raised by RAISERROR carry a fixed prefix and line breaks,
                            // and both are stripped, e.g. "RAISERROR executed: Not allowed\n"
                            // becomes "Not allowed".
                            if (ex.Message.StartsWith("RAISERROR"))
                            {
                                reply.Melding = ex.Message.Replace("RAISERROR executed: ", "").Replace("\n", "");
                            }
                            else
                            {
                                reply.Melding = ex.Message;
                            }
                        }
                        finally
                        {
                            locker.ExitReadLock();
                        }
                    }
                    else
                    {
                        reply.AccessBlockageCode = AdminBlockade.StoredProcedureUpdateInProgress;
                    }
                }
            }
            catch (Gateway.CloudIntegration.Exceptions.GarreraDatabaseServerInaccessableException kdse)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseServerInaccessable;
                // ErrorCode comes from the first error in the exception's list, or -1 when the
                // list is empty.
                reply.ErrorCode = kdse.Errors.FirstOrDefault()?.NativeError ?? -1;
                reply.Melding = kdse.Message;
                reply.ExecutedSuccessfully = false;
            }
            catch (Gateway.CloudIntegration.Exceptions.GarreraDatabaseServerInvalidLoginException inlog)
            {
                reply.AccessBlockageCode = AdminBlockade.DatabaseLoginInvalid;
                reply.ErrorCode = inlog.NativeError;
                reply.Melding = inlog.Message;
                reply.ExecutedSuccessfully = false;
            }
            finally
            {
                // Runs on every exit: any blockade marks the reply as failed and, if no handler
                // above set a message, Melding becomes the blockade's reason text formatted with
                // the database name.
                if (reply.AccessBlockageCode != AdminBlockade.None)
                {
                    reply.Melding = reply.Melding ?? string.Format(AdminBlockade.GetReason(reply.AccessBlockageCode), context.DatabaseName);
                    reply.ExecutedSuccessfully = false;
                }
            }
        }

        /// <summary>
        /// Reads the first parameter with role Select as a comma list of API field names. The split
        /// does not trim, so "Code,Naam" selects Code and Naam but "Code, Naam" looks for " Naam".
        /// An absent parameter or null value leaves _selectedFields as it is.
        /// </summary>
        private void PrepareFieldSelector(CallStoredProcedureCommand command)
        {
            var fields = command.Parameters.FirstOrDefault(p => p.Role == ParameterRole.Select);
            if (fields != null && fields.Value != null)
            {
                this._selectedFields = fields.Value.Split(',').ToImmutableHashSet();
            }
        }

        /// <summary>
        /// Narrows one level's columns to the selection by switching Publish off; it only removes
        /// columns and never republishes one. Columns without an ApiFieldName are left as they are.
        /// </summary>
        private void MarkSelected(IQueryCallSpecs group)
        {
            if (this._selectedFields == null)
            {
                // no selection specified, so deliver all fields
                return;
            }

            // mark not selected fields as such
            var publishedColumns = group.Columns.Where(column => column.Publish && !string.IsNullOrEmpty(column.ApiFieldName));

            foreach (var col in publishedColumns)
            {
                if (!this._selectedFields.Contains(col.ApiFieldName))
                {
                    col.Publish = false;
                }
            }
        }

        /// <summary>
        /// Applies the selection to this level and, depth-first, to all its detail levels, so one
        /// field list filters every level of the tree by API field name; the specs are changed in
        /// place.
        /// </summary>
        private void FieldSelector(IQueryCallSpecs callspec)
        {
            this.MarkSelected(callspec);
            foreach (var detail in callspec.Details)
            {
                this.FieldSelector(detail);
            }
        }

        /// <summary>
        /// Writes one level of the result: builds its SQL, fills its parameters, runs it and writes
        /// each row as an object, recursing into detail levels per row. It writes an array unless
        /// ScaleSingle is set, in which case only the first row is written as a bare object. The
        /// returned count lets the caller write null for an empty single-row child.
        /// </summary>
        private long QueryWalker(ImmutableStack<(IQueryCallSpecs, SADataReader)> workStack, IQueryCallSpecs callspec, JTokenWriter writer, StoredProcCallingRepo repo, CallDatabaseContext context, CallStoredProcedureHandlerStatistics statistics)
        {
            // The stack enumerates from the most recently pushed entry, so reversing puts the root
            // level first: parents[0] is the root query's current row and the last element is the
            // immediate parent. For a level two below the root, parents is [root, child] and
            // parents.Length is 2.
            var parents = workStack.Reverse().ToArray();

            // Null means the level selects no column expressions; nothing is written for it and 0
            // is returned.
            string sql = this.BuildSQL(callspec, parents.Length, true);
            if (sql == null)
            {
                return 0;
            }

            // Reads a column by name from the current row of one enclosing level; a database null
            // yields null, so the parameter value becomes null. The name must be a column alias of
            // that level, which BuildSQL selects there when a column spec with that ColumnName
            // exists.
            object FindParentParameter(int parentIndex, string dbName)
            {
                try
                {
                    var reader = parents[parentIndex].Item2;
                    var index = reader.GetOrdinal(dbName);
                    if (reader.IsDBNull(index))
                    {
                        return null;
                    }

                    return reader[index];
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // User rights and registry parameters are filled first; both rewrite the spec's
            // parameter objects in place.
            this.FillGebruikersRechtenParams(callspec.Parameters, context);
            this.FillGarrera5RegistryParams(callspec.Parameters);
            // Parameter sources count levels from the root, matching the parents array:
            // ParentLevel reads index 0 (the root level), GrandParentLevel index 1 and so on,
            // while TopParentLevel reads the last entry, the level directly above. A source beyond
            // the current depth fails on the array index.
            foreach (var param in callspec.Parameters.Where(p => p.Role == ParameterRole.Sql))
            {
                switch (param.Source)
                {
                    case ParameterSource.ParentLevel:
                        param.Value = FindParentParameter(0, param.Name)?.ToString();
                        break;
                    case ParameterSource.GrandParentLevel:
                        param.Value = FindParentParameter(1, param.Name)?.ToString();
                        break;
                    case ParameterSource.GreatGrandParentLevel:
                        param.Value = FindParentParameter(2, param.Name)?.ToString();
                        break;
                    case ParameterSource.GreatGreatGrandParentLevel:
                        param.Value = FindParentParameter(3, param.Name)?.ToString();
                        break;
                    case ParameterSource.TopParentLevel:
                        param.Value = FindParentParameter(parents.Length - 1, param.Name)?.ToString();
                        break;
                    // Values from the request are URL-decoded, e.g. "a%20b" becomes "a b", and the
                    // decoded value replaces the stored one on the spec.
                    case ParameterSource.Query:
                        param.Value = HttpUtility.UrlDecode(param.Value);
                        break;
                    case ParameterSource.Payload:
                        param.Value = HttpUtility.UrlDecode(param.Value);
                        break;

                    case ParameterSource.EnvironmentRegistry:
                        // not supported in query yet
                        break;
                    case ParameterSource.UserRights:
                        // not supported in query yet
                        break;
                }
            }

            long rowCount = 0;
            try
            {
                if (!callspec.ScaleSingle)
                {
                    writer.WriteStartArray();
                }

                // The callback runs while the reader is open; child levels are walked inside it,
                // so this reader stays on the current row while each child's query runs and reads
                // its parameters from it.
                rowCount = repo.ExecuteQuery(
                        sql,
                        callspec,
                        statistics,
                        dataReader =>
                        {
                            // dataRows counts rows read; for a single-row level the second Read
                            // raises it to 2 and ends the loop before that row is written, so the
                            // count is 2 when more rows exist.
                            long dataRows = 0;
                            if (dataReader.HasRows)
                            {
                                while (dataReader.Read())
                                {
                                    dataRows++;
                                    if (callspec.ScaleSingle && dataRows > 1)
                                    {
                                        break;
                                    }

                                    writer.WriteStartObject();
                                    this.WriteFields(callspec, writer, dataReader);
                                    // Only detail levels that keep at least one published column
                                    // after field selection get a property, named after the
                                    // detail, whose value the recursive walk writes.
                                    foreach (var childQueryCallSpec in callspec.Details)
                                    {
                                        if (childQueryCallSpec.Columns.Any(c => c.Publish))
                                        {
                                            try
                                            {
                                                writer.WritePropertyName(childQueryCallSpec.Name);
                                            }
                                            catch (Exception)
                                            {
                                                throw;
                                            }

                                            // This level and its reader are pushed, so the child
                                            // sees this row as its nearest parent. A single-row
                                            // child with no rows writes nothing itself, so null is
                                            // written here to give its property a value.
                                            var childRowCount = this.QueryWalker(workStack.Push((callspec, dataReader)), childQueryCallSpec, writer, repo, context, statistics);

                                            if (childQueryCallSpec.ScaleSingle && childRowCount == 0)
                                            {
                                                writer.WriteNull();
                                            }
                                        }
                                    }

                                    try
                                    {
                                        // Vrije rubrieken are written after the fixed fields and
                                        // details, still inside this row's object; parents here
                                        // excludes the current level.
                                        this.WriteCustomFields(repo, callspec, writer, dataReader, parents);
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }

                                    writer.WriteEndObject();
                                }
                            }

                            return dataRows;
                        });
                if (!callspec.ScaleSingle)
                {
                    writer.WriteEndArray();
                }
            }
            catch (SAException ex)
            {
                // The failing statement is taken from the exception data under SqlStatement (null
                // if absent) and logged with the exception before it is rethrown to ExecuteQuery.
                string sqlstatement = ex.Data[SAExceptionDataKeys.SqlStatement] as string;
                this._monitor.Error(string.Format("{0} {1}", sqlstatement, ex));
                throw;
            }

            return rowCount;
        }

        /// <summary>
        /// Adds the row's vrije rubrieken as one nested object under VrijeRubriekenApiName. It
        /// needs the spec's table id and record id column, picks the metadata for the table, group
        /// and subgroup, reads those columns from a per-table side table and writes each value
        /// under its label.
        /// </summary>
        private void WriteCustomFields(StoredProcCallingRepo repo, IQueryCallSpecs callspec, JsonWriter writer, SADataReader datareader, (IQueryCallSpecs, SADataReader)[] parents)
        {
            if (string.IsNullOrWhiteSpace(callspec.VrijeRubriekenTableId) || string.IsNullOrWhiteSpace(callspec.VrijeRubriekenRecordId))
            {
                // geen definitie gevonden
                return;
            }

            var ridOrdinal = datareader.GetOrdinal(callspec.VrijeRubriekenRecordId);
            if (datareader.IsDBNull(ridOrdinal))
            {
                // record id not defined
                return;
            }

            var ridValue = datareader[callspec.VrijeRubriekenRecordId];

            var rubricList = this._vrijeRubriekenCacheService.GetMeta(repo, this._databaseName);

            // Reads an int group id column from the current row or from an enclosing level, with
            // the same root-first indexing as QueryWalker's parameters: ParentLevel is parents[0]
            // and TopLevel the last entry. A missing column, null or non-int value throws; the
            // failure and the current row's fields are logged and the exception is passed on.
            int FindVrij(VrijeRubriekGroupSource source, string dbName)
            {
                try
                {
                    switch (source)
                    {
                        case VrijeRubriekGroupSource.Current:
                            {
                                int index = datareader.GetOrdinal(dbName);
                                return datareader.GetFieldValue<int>(index);
                            }
                        case VrijeRubriekGroupSource.ParentLevel:
                            var parent = parents[0];
                            {
                                int index = parent.Item2.GetOrdinal(dbName);
                                return parent.Item2.GetFieldValue<int>(index);
                            }
                        case VrijeRubriekGroupSource.GrandParentLevel:
                            var grandparent = parents[1];
                            {
                                int index = grandparent.Item2.GetOrdinal(dbName);
                                return grandparent.Item2.GetFieldValue<int>(index);
                            }
                        case VrijeRubriekGroupSource.GreatGrandParentLevel:
                            var greatgrandparent = parents[2];
                            {
                                int index = greatgrandparent.Item2.GetOrdinal(dbName);
                                return greatgrandparent.Item2.GetFieldValue<int>(index);
                            }
                        case VrijeRubriekGroupSource.GreatGreatGrandParentLevel:
                            var greatgreatgrandparent = parents[3];
                            {
                                int index = greatgreatgrandparent.Item2.GetOrdinal(dbName);
                                return greatgreatgrandparent.Item2.GetFieldValue<int>(index);
                            }
                        case VrijeRubriekGroupSource.TopLevel:
                            var toplevel = parents[parents.Length - 1];
                            {
                                int index = toplevel.Item2.GetOrdinal(dbName);
                                return toplevel.Item2.GetFieldValue<int>(index);
                            }
                        default:
                            {
                                int index = datareader.GetOrdinal(dbName);
                                return datareader.GetFieldValue<int>(index);
                            }
                    }
                }
                catch (Exception e)
                {
                    this._monitor.ExceptionThrown(e, $"Ophalen VrijeRubrieken (Sub)GroepId {dbName} not found in this sql level");
                    this.MonitorFields(datareader);
                    throw;
                }
            }

            // Without a group id column the group is 0.
            int vrijeRubriekenGroepIdValue;
            if (!string.IsNullOrWhiteSpace(callspec.VrijeRubriekenGroupId))
            {
                vrijeRubriekenGroepIdValue = FindVrij(callspec.VrijeRubriekenGroupIdSource, callspec.VrijeRubriekenGroupId);
            }
            else
            {
                vrijeRubriekenGroepIdValue = 0;
            }

            int vrijeRubriekenSubGroepIdValue;
            // When the subgroup column equals the group column, including both being unset, the
            // subgroup takes the group value instead of a second read. E.g. both unset give group
            // 0 and subgroup 0; a group column with no subgroup column gives subgroup 0.
            if (callspec.VrijeRubriekenGroupId != callspec.VrijeRubriekenSubGroupId)
            {
                if (!string.IsNullOrWhiteSpace(callspec.VrijeRubriekenSubGroupId))
                {
                    vrijeRubriekenSubGroepIdValue = FindVrij(callspec.VrijeRubriekenSubGroupIdSource, callspec.VrijeRubriekenSubGroupId);
                }
                else
                {
                    vrijeRubriekenSubGroepIdValue = 0;
                }
            }
            else
            {
                vrijeRubriekenSubGroepIdValue = vrijeRubriekenGroepIdValue;
            }

            // werk de fields af
            var vrset = rubricList.Where(vr => vr.Bestand == callspec.VrijeRubriekenTableId && vr.GroepId == vrijeRubriekenGroepIdValue && vr.SubGroepId == vrijeRubriekenSubGroepIdValue).ToList();

            // When no metadata matches this table, group and subgroup, no query runs and nothing
            // is written.
            if (vrset.Any())
            {
                bool started = false;

                // Opens the vrije rubrieken object lazily on the first value written, so a row
                // whose fields are all skipped adds no empty object; each call then writes the
                // property name for one value.
                void StartBlock(string label)
                {
                    if (!started)
                    {
                        writer.WritePropertyName(callspec.VrijeRubriekenApiName);
                        writer.WriteStartObject();
                        started = true;
                    }

                    writer.WritePropertyName(label);
                }

                // Table and key names are built from the table id and the group and subgroup
                // padded to three digits, e.g. table id X, group 2, subgroup 15 and record id 40
                // give "select ... from tabVrX002015 where vrX002015RecordId = 40"; the record id
                // is inserted in its default string form.
                var vrijeRubriekensql = string.Format(
                    "select {0} from tabVr{1}{2:D3}{3:D3} where vr{1}{2:D3}{3:D3}RecordId = {4}",
                    string.Join(", ", vrset.Select(vr => vr.Veldnaam)),
                    callspec.VrijeRubriekenTableId,
                    vrijeRubriekenGroepIdValue,
                    vrijeRubriekenSubGroepIdValue,
                    ridValue);

                // Each row of the side table writes into the same object; the per-field try lets
                // one failing conversion be logged and skipped while the other fields are still
                // written.
                repo.ExecuteQuery(vrijeRubriekensql, "Vrije rubrieken velden", dataReader =>
                    {
                        long count = 0;
                        while (dataReader.Read())
                        {
                            foreach (var vrmeta in vrset)
                            {
                                try
                                {
                                    var fieldOrdinal = dataReader.GetOrdinal(vrmeta.Veldnaam);

                                    // A null only produces output for a Boolean field, as false;
                                    // every other null field is left out.
                                    if (dataReader.IsDBNull(fieldOrdinal))
                                    {
                                        if (vrmeta.Type == (int)VrijeRubriekType.Boolean)
                                        {
                                            StartBlock(vrmeta.Label);
                                            writer.WriteValue(false);
                                        }
                                        continue;
                                    }

                                    // In each case the value is read before StartBlock, so a
                                    // failed read leaves no property name behind without a value.
                                    switch (vrmeta.Type)
                                    {
                                        case (int)VrijeRubriekType.AlfabetischCode:
                                        case (int)VrijeRubriekType.VrijAlfabetisch:
                                            var text = dataReader.GetFieldValue<string>(fieldOrdinal);
                                            if (string.IsNullOrEmpty(text))
                                            {
                                                continue;
                                            }

                                            StartBlock(vrmeta.Label);
                                            writer.WriteValue(text);
                                            break;
                                        case (int)VrijeRubriekType.Bedrag:
                                            // The format has no zero before the decimal point, so
                                            // with Decimalen 2 an amount of 12.5 gives "12.50" and
                                            // 0.5 gives ".50", and with no decimals 0 gives an
                                            // empty string; the separator follows the current
                                            // culture.
                                            var frm = "#################";
                                            if (vrmeta.Decimalen > 0)
                                            {
                                                frm += "." + new string('0', vrmeta.Decimalen);
                                            }

                                            var amount = dataReader.GetFieldValue<decimal>(fieldOrdinal);
                                            StartBlock(vrmeta.Label);
                                            writer.WriteValue(amount.ToString(frm));
                                            break;
                                        case (int)VrijeRubriekType.Datum:
                                            var date = dataReader.GetFieldValue<DateTime>(fieldOrdinal);
                                            StartBlock(vrmeta.Label);
                                            // Dates are written as year-month-day with zero
                                            // padding, without a time part.
                                            writer.WriteValue(date.ToString("yyyy-MM-dd"));
                                            break;
                                        case (int)VrijeRubriekType.Tijd:
                                            var time = dataReader.GetFieldValue<TimeSpan>(fieldOrdinal);
                                            StartBlock(vrmeta.Label);
                                            // Times become hours and minutes, e.g. 9 hours 5
                                            // minutes gives "09:05"; seconds are dropped.
                                            writer.WriteValue(time.ToString("hh\\:mm"));
                                            break;
                                        case (int)VrijeRubriekType.Boolean:
                                            // Read as a short; any non-zero value counts as true.
                                            var on = dataReader.GetFieldValue<short>(fieldOrdinal);
                                            StartBlock(vrmeta.Label);
                                            writer.WriteValue(on != 0);
                                            break;
                                        default:
                                            // Types from qcVR_MailTo through qcVR_Telefoon are
                                            // skipped without output; any other unknown type
                                            // writes a placeholder text naming its type number.
                                            if (vrmeta.Type >= VrijeRubriekMeta.qcVR_MailTo && vrmeta.Type <= VrijeRubriekMeta.qcVR_Telefoon)
                                            {
                                                continue;
                                            }

                                            StartBlock(vrmeta.Label);
                                            writer.WriteValue($"UNHANDLED VALUE TYPE {vrmeta.Type}");
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    this._monitor.ExceptionThrown(ex, "Conversie vrije rubriek mislukt");
                                }
                            }

                            count++;
                        }

                        return count;
                    });

                // Closes the object only if StartBlock opened it.
                if (started)
                {
                    writer.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Logs every column of the reader's current row with name, type, value and null flag at
        /// verbose level, as context for a failure.
        /// </summary>
        private void MonitorFields(SADataReader dataReader)
        {
            var fieldCount = dataReader.FieldCount;
            for (int i = 0; i < fieldCount; i++)
            {
                var name = dataReader.GetName(i);
                var type = dataReader.GetFieldType(i);
                var isNull = dataReader.IsDBNull(i);
                var value = dataReader.GetValue(i);
                this._monitor.Verbose($"{name}, {type}: [{value}] [{isNull}]");
            }
        }

        /// <summary>
        /// Writes the current row's published columns as properties, matching each reader column to
        /// its spec by ColumnName. Reader columns without a spec, such as the _cond columns, are
        /// not written, and neither are unpublished columns selected only for sorting or for child
        /// levels.
        /// </summary>
        private void WriteFields(IQueryCallSpecs callspec, JsonWriter writer, SADataReader datareader)
        {
            var count = datareader.FieldCount;
            for (int i = 0; i < count; i++)
            {
                var columnName = datareader.GetName(i);

                // handle columns, which do not have a spec, because they specify a node with no columns
                var columnspec = callspec.Columns.FirstOrDefault(c => c.ColumnName == columnName);

                if (columnspec != null)
                {
                    // A column is written only if it is published and has an API name; a When
                    // condition can still hide it per row.
                    var perhapsPublish = columnspec.Publish && !string.IsNullOrWhiteSpace(columnspec.ApiFieldName);

                    if (perhapsPublish && !string.IsNullOrWhiteSpace(columnspec.When))
                    {
                        try
                        {
                            // BuildSQL selected the condition under the alias ColumnName_cond;
                            // null or any value other than 1 hides the field. If reading it
                            // throws, the error is logged and the field stays visible.
                            var condOrdinal = datareader.GetOrdinal(columnName + "_cond");
                            if (datareader.IsDBNull(condOrdinal))
                            {
                                perhapsPublish = false;
                            }
                            else
                            {
                                perhapsPublish = datareader.GetFieldValue<short>(condOrdinal) == 1;
                            }
                        }
                        catch (Exception e)
                        {
                            this._monitor.ExceptionThrown(e, $"Conversie conditie {columnspec.When} faalt in {columnspec.ApiFieldName ?? columnspec.ColumnName}");
                        }
                    }

                    if (perhapsPublish)
                    {
                        try
                        {
                            // Boolean columns write false for a null and true only for the value
                            // 1, so 2 gives false.
                            if (columnspec.IsBooleanType)
                            {
                                writer.WritePropertyName(columnspec.ApiFieldName);
                                if (datareader.IsDBNull(i))
                                {
                                    writer.WriteValue(false);
                                }
                                else
                                {
                                    var b = datareader.GetFieldValue<short>(i);
                                    writer.WriteValue(b == 1);
                                }
                            }
                            else
                            {
                                var fieldType = datareader.GetFieldType(i);
                                object value = datareader.GetValue(i);
                                // Other columns go through Convert, which may replace the value or
                                // set it to null, before being written.
                                this.Convert(columnspec, ref value);
                                writer.WritePropertyName(columnspec.ApiFieldName);
                                writer.WriteValue(value);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged with the whole row and this column's details,
                            // and the row goes on with the next column.
                            this.MonitorFields(datareader);
                            var name = datareader.GetName(i);
                            var type = datareader.GetFieldType(i);
                            var isNull = datareader.IsDBNull(i);
                            var value = datareader.GetValue(i);
                            this._monitor.ExceptionThrown(ex, $"Veld '{columnspec.ApiFieldName}' data ophalen faalt in {columnspec.BooleanExpression ?? columnspec.ColumnExpression} as {columnspec.ColumnName} -> Name:[{name}], Type:[{type}:] Value:[{value}] Null:[{isNull}]");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a raw column value to its JSON form by the column's Type; values it can't convert
        /// become null and are logged at info level. Types not listed leave the value as read.
        /// </summary>
        private void Convert(QueryColumn colspec, ref object value)
        {
            ISimpleMonitor monitor = this._monitor;
            switch (colspec.Type)
            {
                case ColumnType.Normal:
                    return;
                // An int becomes text of at least three digits, e.g. 7 gives "007" and 1234 gives
                // "1234"; a database null is not an int and becomes null.
                case ColumnType.NumberAsText999:
                    if (value is int i)
                    {
                        value = i.ToString("000");
                    }
                    else
                    {
                        monitor.Info($"Convertor {nameof(ColumnType.NumberAsText999)} could not convert '{value}'");
                        value = null;
                    }
                    break;
                // The string is a file name inside the article picture folder from the
                // vastegegevens cache, and the file's bytes are returned as Base64 text. This uses
                // _repo, so it only works while ExecuteQuery's connection is open; a non-string
                // value such as a database null is left unchanged.
                case ColumnType.ArticlePictureFromDisk:
                    if (value is string fileid)
                    {
                        var vast = this._vastegegevensCacheService.GetMeta(this._repo, this._databaseName);
                        var path = System.IO.Path.Combine(vast.ArtikelPlaatjesFolder, fileid);
                        if (System.IO.File.Exists(path))
                        {
                            var bytes = System.IO.File.ReadAllBytes(path);
                            value = System.Convert.ToBase64String(bytes);
                        }
                        else
                        {
                            monitor.Info($"Convertor {nameof(ColumnType.ArticlePictureFromDisk)} could not load '{path}'");
                            value = null;
                        }
                    }

                    break;

                // Integer types count non-zero as true; a string is true when its first character
                // appears in the listed set, and an empty string is false. Anything else,
                // including a database null, becomes null.
                case ColumnType.Boolean:
                    if (value is int v)
                    {
                        value = v != 0;
                    }
                    else if (value is short s)
                    {
                        value = s != 0;
                    }
                    else if (value is long l)
                    {
                        value = l != 0;
                    }
                    else if (value is string c)
                    {
                        value = c.Length > 0 && "YyOoTtJj1".IndexOf(c[0]) != -1;
                    }
                    else
                    {
                        monitor.Info($"Convertor {nameof(ColumnType.Boolean)} could not convert '{value}' type {value.GetType().Name}");
                        value = null;
                    }

                    break;
            }
        }

        /// <summary>
        /// Produces the next free alias CL1, CL2 and so on, skipping any name a column of the group
        /// already has. With the counter at 1 and a column already named CL1, the result is CL2 and
        /// the counter moves on to 3.
        /// </summary>
        private string GenerateAlias(IQueryCallSpecs group)
        {
            string newAlias;
            do
            {
                newAlias = $"CL{this._columnNameAliasIndex++}";
            }
            while (group.Columns.Any(c => c.ColumnName == newAlias));

            return newAlias;
        }

        /// <summary>
        /// Collects the parameter names that lower levels will read from the level being built, so
        /// BuildSQL selects those columns even when they are not published. Direct details add
        /// parameters with the requested source and those with TopParentLevel, which read their
        /// immediate parent; deeper levels add only the requested source, since their
        /// TopParentLevel points at their own parent.
        /// </summary>
        private List<string> FindColumnsWhichAreNeededForSubLevels(List<NestedCallGroup> details, ParameterSource searchForParameterNeededInLevel, bool alsoSearchForParentParameterSource)
        {
            var extras = new List<string>();

            foreach (var item in details)
            {
                extras.AddRange(item.Parameters.Where(x => x.Source == searchForParameterNeededInLevel).Select(x => x.Name));

                if (alsoSearchForParentParameterSource == true)
                {
                    extras.AddRange(item.Parameters.Where(x => x.Source == ParameterSource.TopParentLevel).Select(x => x.Name));
                }

                if (item.Details != null)
                {
                    var sub = FindColumnsWhichAreNeededForSubLevels(item.Details, searchForParameterNeededInLevel, false);
                    extras.AddRange(sub);
                }
            }

            return extras;
        }

        /// <summary>
        /// Maps the depth of the level being built to the source that lower levels use to address
        /// it: the root (0) is ParentLevel, depth 1 GrandParentLevel, up to depth 3. BuildSQL calls
        /// it for every level, so a fifth nested level throws NotSupportedException even without
        /// details.
        /// </summary>
        private ParameterSource ConvertCurrentLevelToParameterSource(int currentLevel)
        {
            switch (currentLevel)
            {
                case 0:
                    return ParameterSource.ParentLevel;

                case 1:
                    return ParameterSource.GrandParentLevel;

                case 2:
                    return ParameterSource.GreatGrandParentLevel;

                case 3:
                    return ParameterSource.GreatGreatGrandParentLevel;
            }

            throw new NotSupportedException("Levels more than 3 is not supported");
        }

        /// <summary>
        /// Builds the select statement for one level from its column specs, or returns null when no
        /// expression is selected. Columns are included when published, used in OrderBy or needed
        /// by lower levels; only the root level gets a top and start at clause.
        /// </summary>
        private string BuildSQL(IQueryCallSpecs group, int parentcount, bool separateLines = true)
        {
            // Columns that will be selected or sorted on need a ColumnName as their alias, so
            // missing names are generated first; the later steps and WriteFields all match on
            // ColumnName.
            foreach (var column in group.Columns.Where(column => (column.Publish || group.OrderBy.Any(x => x.ApiFieldName.Equals(column.ApiFieldName)))
                                && string.IsNullOrWhiteSpace(column.ColumnName)))
            {
                column.ColumnName = this.GenerateAlias(group);
            }

            var extraNeededColumnsInQuery = this.FindColumnsWhichAreNeededForSubLevels(group.Details, ConvertCurrentLevelToParameterSource(parentcount), true);

            if (extraNeededColumnsInQuery.Any())
            {
                this._monitor.Verbose("Detected columns '" + string.Join(",", extraNeededColumnsInQuery) + "' are needed in sublevels details. These column are included in the SQL");
            }

            var separator = separateLines ? "\n" : "";

            // Each included column contributes through the expressions it has: ColumnExpression
            // and IntegerExpression as "expr as name", BooleanExpression as an if ... then 1 else
            // 0 end if expression under the same alias.
            var descriptions = group.Columns.Where(
                        column => (
                                        column.Publish
                                        || group.OrderBy.Any(x => x.ApiFieldName.Equals(column.ApiFieldName))
                                        || extraNeededColumnsInQuery.Contains(column.ColumnName)
                                    )
                                && !string.IsNullOrEmpty(column.ColumnExpression))
                                .Select(column => column.ColumnExpression + " as " + column.ColumnName).ToList();

            var conditionals = group.Columns.Where(
                        column => (
                                        column.Publish
                                        || group.OrderBy.Any(x => x.ApiFieldName.Equals(column.ApiFieldName))
                                        || extraNeededColumnsInQuery.Contains(column.ColumnName)
                                    )
                                && !string.IsNullOrEmpty(column.BooleanExpression))
                                .Select(column => "if " + column.BooleanExpression + " then 1 else 0 end if as " + column.ColumnName).ToList();

            var integers = group.Columns.Where(
                        column => (
                                        column.Publish
                                        || group.OrderBy.Any(x => x.ApiFieldName.Equals(column.ApiFieldName))
                                        || extraNeededColumnsInQuery.Contains(column.ColumnName)
                                    )
                                && !string.IsNullOrEmpty(column.IntegerExpression))
                                .Select(column => column.IntegerExpression + " as " + column.ColumnName).ToList();

            // When conditions are only added for published columns, each as a 0/1 column named
            // ColumnName_cond that WriteFields reads to decide per row.
            var conditions = group.Columns.Where(
                        column => column.Publish && !string.IsNullOrWhiteSpace(column.When))
                                .Select(column => "if " + column.When + " then 1 else 0 end if as " + column.ColumnName + "_cond").ToList();

            descriptions.AddRange(conditionals);
            descriptions.AddRange(integers);
            descriptions.AddRange(conditions);

            var allThatCounts = string.Join((separateLines ? ",\n" : ", "), descriptions);

            if (!string.IsNullOrWhiteSpace(allThatCounts))
            {
                var top = "";

                // Paging only applies to the root level; detail levels return all their rows for
                // each parent row.
                if (parentcount == 0)
                {
                    var totalParameter = group.Parameters.FirstOrDefault(p => p.Role == ParameterRole.TotalParameter);
                    var indexParameter = group.Parameters.FirstOrDefault(p => p.Role == ParameterRole.IndexParameter);

                    // The take defaults to the group's TakeLimit or 1000, and a positive
                    // TotalParameter can only lower it. E.g. TakeLimit 1000, total "50" and index
                    // "100" give " top 50  start at 101 ".
                    ulong take = group?.Limits?.TakeLimit ?? 1000;

                    if (totalParameter != null)
                    {
                        if (ulong.TryParse(totalParameter.Value, out var expected) && expected > 0)
                        {
                            take = Math.Min(expected, take);
                        }
                    }

                    top = $" top {take} ";

                    if (indexParameter != null)
                    {
                        // The index counts skipped rows while start at is one-based, so index 0
                        // starts at row 1; a value that doesn't parse adds no start clause.
                        if (ulong.TryParse(indexParameter.Value, out var skip))
                        {
                            top += $" start at {skip + 1} ";
                        }
                    }
                }

                var sql = "select " + separator + " " + top + " " + separator + " " + allThatCounts + " " + separator + " from " + group.SQLQueryFromClause;

                // Without OrderBy entries the group's OrderByDbColumn is used if set; otherwise
                // the SQL has no order.
                if (!group.OrderBy.Any())
                {
                    if (!string.IsNullOrWhiteSpace(group?.Limits?.OrderByDbColumn))
                    {
                        sql += " order by " + group?.Limits?.OrderByDbColumn;
                    }

                    return sql;
                }

                var col = new List<string>();
                // OrderBy entries are applied by Number and matched to columns by ApiFieldName; an
                // entry with no matching column is dropped. Sorting is on the alias, which the
                // filters above put in the select list when the column has an expression.
                foreach (var orderByClause in group.OrderBy.OrderBy(x => x.Number))
                {
                    var column = group.Columns.FirstOrDefault(column => orderByClause.ApiFieldName.Equals(column.ApiFieldName));
                    if (column != null)
                    {
                        col.Add(column.ColumnName + " " + (orderByClause.Direction == OrderByDirection.Ascending ? "ASC" : "DESC"));
                    }
                }

                var orderby = string.Join(",", col);
                return sql + separator + " order by " + orderby;
            }

            return null;
        }

        /// <summary>
        /// Replaces each registry parameter's value with the registry entry whose key is the
        /// current value, and removes the :garrera5Registry marker from its name.
        /// </summary>
        private void FillGarrera5RegistryParams(List<ProxyStoredProcParam> parameters)
        {
            var registryparameters = parameters.Where(p => p.IsGarrera5Registry()).ToList();
            if (registryparameters.Any())
            {
                foreach (var param in registryparameters)
                {
                    param.Name = param.Name.Replace(":garrera5Registry", string.Empty);
                    param.Value = Bootstrap.Instance.Registry.GetValueFromGarreraRegistry(param.Value);
                }
            }
        }

        /// <summary>
        /// For databases other than QSysteem, narrows each Sql parameter with source UserRights to
        /// the rights the user holds and removes the :rights marker from its name. The comma list
        /// becomes one with a comma at both ends, e.g. "10,20,30" for a user holding 10 and 30
        /// gives ",10,30,", and none held gives ","; running it again on that result gives the same
        /// value.
        /// </summary>
        private void FillGebruikersRechtenParams(List<ProxyStoredProcParam> parameters, CallDatabaseContext context)
        {
            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var ridparams = parameters.Where(x => x.Source == ParameterSource.UserRights && x.Role == ParameterRole.Sql).ToList();
                if (ridparams.Any())
                {
                    var allUserRights = this._userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                    foreach (var param in ridparams)
                    {
                        param.Name = param.Name.Replace(":rights", string.Empty);
                        var rids = param.Value;
                        StringBuilder sb = new StringBuilder(",");
                        foreach (var rid in rids.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(rid) && allUserRights.Contains(rid))
                            {
                                sb.Append(rid);
                                sb.Append(",");
                            }
                        }

                        param.Value = sb.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Every right id in the comma list must be held by the user; an empty list passes, and a
        /// QSysteem database passes without a lookup. E.g. "5,7" for a user holding only 5 fails,
        /// and blank entries as in "5,,7" are ignored.
        /// </summary>
        private bool SatifiesRights(string benodigdeRechten, CallDatabaseContext context)
        {
            if (string.IsNullOrWhiteSpace(benodigdeRechten))
            {
                return true;
            }

            if (!RepositoryFactory.IsQSysteem(context.DatabaseName))
            {
                var allUserRights = this._userRightsCacheService.GetUserRightsForUser(context.Garrera5User, context.DatabaseName);
                foreach (var rid in benodigdeRechten.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(rid) && !allUserRights.Contains(rid))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
