/*
 * Caches custom-field API metadata per administration, table description, group and subgroup,
 * reloading an entry once it is more than 60 seconds old. VrijeRubriekMetaKey turns the four parts
 * into one string id. GetMeta validates the key, looks the id up in a concurrent dictionary and
 * calls Fetch on a miss or after expiry. Fetch calls the VrApiGetFields table function with the
 * key's description, group and subgroup, and maps each row into a VrijeRubriekMetaV2.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Garrera.Connector.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Services
{
    internal record VrijeRubriekMetaKey(string Admin, string BestandOms, int GroepId, int SubGroupId)
    {
        internal string Id
        {
            get
            {
                // Both numbers are zero-padded to at least three digits and joined with no
                // separator, so admin "01", table "Klant", group 5 and subgroup 12 give
                // "01Klant005012". A number above 999 keeps all its digits.
                return Admin + BestandOms + GroepId.ToString("D3") + SubGroupId.ToString("D3");
            }
        }

    }

    public class VrijeRubriekMetaV2
    {
        public string? UserFriendlyName { get; set; }
        public string? ApiName { get; set; }
        public string? FieldId { get; set; }
        public string? DbType { get; set; }

        public override string ToString()
        {
            return $"{this.UserFriendlyName}_{this.ApiName}_{this.FieldId}_{this.DbType}";
        }
    }

    public class VrijeRubriekenMetaCacheV2
    {
        public DateTime ExpiryTime { get; set; }
        public List<VrijeRubriekMetaV2> VrijeRubrieken { get; set; } = new List<VrijeRubriekMetaV2>();
    }

    internal class VrijeRubriekenCacheServiceV2 : IVrijeRubriekenCacheServiceV2
    {
        private readonly IProxyMonitor _monitor;
        private readonly ConcurrentDictionary<string, VrijeRubriekenMetaCacheV2> _vrijeRubriekenPerTablePerAdmin;

        public VrijeRubriekenCacheServiceV2(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _vrijeRubriekenPerTablePerAdmin = new ConcurrentDictionary<string, VrijeRubriekenMetaCacheV2>();
        }

        /// <summary>
        /// Empty or whitespace Admin and BestandOms throw; group and subgroup are not checked.
        /// Admin only affects the cache id, because Fetch does not pass it to the query, so the
        /// rows depend on the repo given.
        /// </summary>
        public List<VrijeRubriekMetaV2> GetMeta(StoredProcCallingRepo repo, VrijeRubriekMetaKey key)
        {
            if (string.IsNullOrWhiteSpace(key.Admin))
            {
                throw new ArgumentException("Admincode is required");
            }

            if (string.IsNullOrWhiteSpace(key.BestandOms))
            {
                throw new ArgumentException("vrBestandOms is required");
            }

            var adminMetaSet = _vrijeRubriekenPerTablePerAdmin.GetOrAdd(key.Id, _ =>
            {
                return this.Fetch(repo, key);
            });

            // An entry just created by GetOrAdd is not yet expired. An older one is replaced by a
            // new Fetch, and callers that already hold its list keep that list.
            if (adminMetaSet.ExpiryTime < DateTime.Now)
            {
                adminMetaSet = this.Fetch(repo, key);
                _vrijeRubriekenPerTablePerAdmin[key.Id] = adminMetaSet;
            }
            
            return adminMetaSet.VrijeRubrieken;
        }

        private VrijeRubriekenMetaCacheV2 Fetch(StoredProcCallingRepo repo, VrijeRubriekMetaKey key)
        {
            // Single quotes are doubled so the description stays one SQL string literal, turning
            // Klant's into Klant''s; the two ints are written as plain numerals.
            var bestandOms = key.BestandOms.Replace("'", "''");
            var query =
                @$"select UserFriendlyName, ApiName, FieldId, DbType from VrApiGetFields('{bestandOms}', {key.GroepId}, {key.SubGroupId})";

            VrijeRubriekenMetaCacheV2 adminMetaSet = new VrijeRubriekenMetaCacheV2();
            adminMetaSet.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));

            // Failures are rethrown as ProxyException, so a failed load is neither returned nor
            // cached.
            try
            {
                repo.ExecuteQuery(
                query, "Vasterubrieken meta data V2", dataReader =>
                {
                    var userFriendlyOrdinal = dataReader.GetOrdinal("UserFriendlyName");
                    var apiNameOrdinal = dataReader.GetOrdinal("ApiName");
                    var fieldIdOrdinal = dataReader.GetOrdinal("FieldId");
                    var dbTypeOrdinal = dataReader.GetOrdinal("DbType");

                    long count = 0;
                    while (dataReader.Read())
                    {
                        var metaData = new VrijeRubriekMetaV2();

                        var ordinal = dataReader.GetOrdinal("UserFriendlyName");
                        metaData.UserFriendlyName = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("ApiName");
                        metaData.ApiName = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("FieldId");
                        metaData.FieldId = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("DbType");
                        metaData.DbType = dataReader.GetFieldValue<string>(ordinal);

                        adminMetaSet.VrijeRubrieken.Add(metaData);
                        count++;
                    }

                    return count;
                });
            }
            catch (Exception ex)
            {
                throw new ProxyException("Failed to retrieve the Garrera Custom Fields from database", ex);
            }

            return adminMetaSet;
        }
    }

}
