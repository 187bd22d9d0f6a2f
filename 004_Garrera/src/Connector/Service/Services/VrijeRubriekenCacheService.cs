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
        /// Despite the field name, the key is only the administration code.
        /// </summary>
        private readonly ConcurrentDictionary<string, VrijeRubriekenMetaCache> _vrijeRubriekenPerTablePerAdmin;

        public VrijeRubriekenCacheService(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _vrijeRubriekenPerTablePerAdmin = new ConcurrentDictionary<string, VrijeRubriekenMetaCache>();
        }

        public List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode)
        {
            if (string.IsNullOrWhiteSpace(adminCode))
            {
                throw new ArgumentException("Admincode is required");
            }

            // Concurrent first calls may run Fetch more than once, and one result is kept.
            VrijeRubriekenMetaCache adminMetaSet =
                    _vrijeRubriekenPerTablePerAdmin.GetOrAdd(adminCode, _ => Fetch(repo));

            // If we have a cache item that is expired
            if (adminMetaSet.ExpiryTime < System.DateTime.Now)
            {
                // overwrite it with a new item
                adminMetaSet = Fetch(repo);
                _vrijeRubriekenPerTablePerAdmin[adminCode] = adminMetaSet;
            }

            return adminMetaSet.VrijeRubrieken;
        }

        private VrijeRubriekenMetaCache Fetch(StoredProcCallingRepo repo)
        {
            string query = @"SELECT VrBestandOms, VrGroepId, VrSubGroepId, VrType, VrVeldnaam, VrLabel, VrDecimalen
            FROM tabVrijeRubrieken";

            var adminMetaSet = new VrijeRubriekenMetaCache();
            adminMetaSet.ExpiryTime = System.DateTime.Now.Add(TimeSpan.FromSeconds(60));

            try
            {
                repo.ExecuteQuery(query, "Vasterubrieken meta data", cmdo =>
                {
                    // The row count is returned to ExecuteQuery, and the rows themselves go into
                    // the cache's list.
                    long i = 0;
                    while (cmdo.Read())
                    {
                        var rubriek = new VrijeRubriekMeta();

                        // Each typed GetFieldValue throws when a column is NULL or does not match
                        // the database type. One bad row fails the whole fetch, and nothing is
                        // cached for it.
                        int ordinal = cmdo.GetOrdinal("VrBestandOms");
                        rubriek.Bestand = cmdo.GetFieldValue<string>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrGroepId");
                        rubriek.GroepId = cmdo.GetFieldValue<int>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrSubGroepId");
                        rubriek.SubGroepId = cmdo.GetFieldValue<int>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrType");
                        rubriek.Type = cmdo.GetFieldValue<int>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrVeldnaam");
                        rubriek.Veldnaam = cmdo.GetFieldValue<string>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrLabel");
                        rubriek.Label = cmdo.GetFieldValue<string>(ordinal);
                        ordinal = cmdo.GetOrdinal("VrDecimalen");
                        rubriek.Decimalen = cmdo.GetFieldValue<short>(ordinal);

                        adminMetaSet.VrijeRubrieken.Add(rubriek);
                        i++;
                    }
                    return i;
                });
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so the cause stays
                // visible.
                throw new ProxyException("Failed to retrieve the Garrera Custom Fields from database", ex);
            }

            return adminMetaSet;
        }
    }
}
