/*
 * Caches the custom field definitions read from tabVrijeRubrieken as one list per admin code, and
 * refreshes each list after 60 seconds. GetMeta returns the cached list, or calls Fetch when the
 * key is new or the entry's expiry has passed, and stores the replacement under the same key.
 * Fetch maps every row of the query to a VrijeRubriekMeta and wraps any database error in
 * ProxyException.
 */
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Proxy.Service.Repos;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;

namespace Garrera.Connector.Service.Services
{
    internal class VrijeRubriekenCacheService : IVrijeRubriekenCacheService
    {
        private readonly IProxyMonitor _monitor;
        /// <summary>
        /// Holds one cached metadata set per admin code; entries are overwritten on expiry and
        /// never removed here.
        /// </summary>
        private readonly ConcurrentDictionary<string, VrijeRubriekenMetaCache> _vrijeRubriekenPerTablePerAdmin;

        public VrijeRubriekenCacheService(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _vrijeRubriekenPerTablePerAdmin = new ConcurrentDictionary<string, VrijeRubriekenMetaCache>();
        }

        public List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode)
        {
            // Null, empty or whitespace-only codes are rejected before the cache is touched.
            if (string.IsNullOrWhiteSpace(adminCode))
            {
                throw new ArgumentException("Admincode is required");
            }

            VrijeRubriekenMetaCache adminMetaSet =
                    _vrijeRubriekenPerTablePerAdmin.GetOrAdd(adminCode, _ => Fetch(repo));

            // If we have a cache item that is expired
            if (adminMetaSet.ExpiryTime < System.DateTime.Now)
            {
                // overwrite it with a new item
                adminMetaSet = Fetch(repo);
                // Example: a list fetched at time t is served until t+60s; the first call after
                // that queries again and replaces the entry.
                _vrijeRubriekenPerTablePerAdmin[adminCode] = adminMetaSet;
            }

            // The returned list is the cached instance itself, so every caller shares it until the
            // entry is replaced.
            return adminMetaSet.VrijeRubrieken;
        }

        private VrijeRubriekenMetaCache Fetch(StoredProcCallingRepo repo)
        {
            string query = @"SELECT VrBestandOms, VrGroepId, VrSubGroepId, VrType, VrVeldnaam, VrLabel, VrDecimalen
            FROM tabVrijeRubrieken";

            var adminMetaSet = new VrijeRubriekenMetaCache();
            // The expiry is stamped before the query runs, so a slow query shortens the time the
            // entry stays fresh.
            adminMetaSet.ExpiryTime = System.DateTime.Now.Add(TimeSpan.FromSeconds(60));

            try
            {
                repo.ExecuteQuery(query, "Vasterubrieken meta data", dataReader =>
                {
                    // Counts the rows read; that count is the callback's return value.
                    long i = 0;
                    while (dataReader.Read())
                    {
                        var rubriek = new VrijeRubriekMeta();

                        // Ordinals are looked up by column name on every row, so the column order
                        // in the SELECT does not matter.
                        int ordinal = dataReader.GetOrdinal("VrBestandOms");
                        rubriek.Bestand = dataReader.GetFieldValue<string>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrGroepId");
                        // GetFieldValue needs the stored type to match: GroepId, SubGroepId and
                        // Type as int and Decimalen as short, so a NULL or mismatched value throws
                        // and surfaces as ProxyException.
                        rubriek.GroepId = dataReader.GetFieldValue<int>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrSubGroepId");
                        rubriek.SubGroepId = dataReader.GetFieldValue<int>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrType");
                        rubriek.Type = dataReader.GetFieldValue<int>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrVeldnaam");
                        rubriek.Veldnaam = dataReader.GetFieldValue<string>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrLabel");
                        rubriek.Label = dataReader.GetFieldValue<string>(ordinal);
                        ordinal = dataReader.GetOrdinal("VrDecimalen");
                        rubriek.Decimalen = dataReader.GetFieldValue<short>(ordinal);

                        // Each row adds one entry in query order; an empty table yields an empty
                        // list with a zero count.
                        adminMetaSet.VrijeRubrieken.Add(rubriek);
                        i++;
                    }
                    return i;
                });
            }
            catch (Exception ex)
            {
                // Every failure, whether in the connection, the query or the field mapping, is
                // rethrown as ProxyException with the original as the inner exception.
                throw new ProxyException("Failed to retrieve the Garrera Custom Fields from database", ex);
            }

            return adminMetaSet;
        }
    }
}
