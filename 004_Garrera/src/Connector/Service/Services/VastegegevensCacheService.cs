/*
 * Caches the article image folder read from the database, one entry per admin code, and refreshes
 * each entry after 60 seconds. GetMeta takes an existing entry or runs Fetch to create one, and it
 * replaces any entry whose expiry time has passed. Fetch runs the query through the supplied repo
 * and stamps each new entry with its expiry.
 */
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Proxy.Service.Repos;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Concurrent;
using System.Data.Common;

namespace Garrera.Connector.Service.Services
{
    public class Vastegegevens
    {
        public string ArtikelPlaatjesFolder { get; set; }
    }
    public class VastegegevensCache
    {
        public DateTime ExpiryTime { get; set; }
        public Vastegegevens Vastegegevens { get; set; }
    }
    internal class VastegegevensCacheService : IVastegegevensCacheService
    {
        private readonly IProxyMonitor _monitor;
        /// <summary>
        /// Keyed by admin code; the code shown replaces entries but never removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, VastegegevensCache> _vastegegevensPerAdmin;

        public VastegegevensCacheService(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _vastegegevensPerAdmin = new ConcurrentDictionary<string, VastegegevensCache>();
        }
        public Vastegegevens GetMeta(StoredProcCallingRepo repo, string adminCode)
        {
            if (string.IsNullOrWhiteSpace(adminCode))
            {
                throw new ArgumentException("Admincode is required");
            }

            // ConcurrentDictionary.GetOrAdd may run the Fetch factory more than once when threads
            // race on a new key, but only one result is stored.
            VastegegevensCache adminMetaSet =
                    _vastegegevensPerAdmin.GetOrAdd(adminCode, _ => Fetch(repo));

            // If we have a cache item that is expired
            if (adminMetaSet.ExpiryTime < DateTime.Now)
            {
                // overwrite it with a new item
                adminMetaSet = Fetch(repo);
                // Example: an entry fetched at time t expires at t+60s; the first call after that
                // fetches again and overwrites the key, which starts a new 60-second window.
                _vastegegevensPerAdmin[adminCode] = adminMetaSet;
            }

            // This is null when the query returned no row, because Fetch then never creates
            // Vastegegevens.
            return adminMetaSet.Vastegegevens;
        }

        private VastegegevensCache Fetch(StoredProcCallingRepo repo)
        {
            string query = @"select ArtVastPadnaamPlaatjes from tabArtikelVasteGegevens where ArtVastSoort= 2";

            var adminMetaSet = new VastegegevensCache();
            // The expiry is set before the query runs, so the 60 seconds count from the start of
            // the fetch.
            adminMetaSet.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));

            try
            {
                repo.ExecuteQuery(query, "Artikelafbeeldingen locatie cache", dataReader =>
                {
                    // Only the first row is read; any further rows are ignored.
                    if (dataReader.Read())
                    {
                        adminMetaSet.Vastegegevens = new Vastegegevens();
                        int ordinal = dataReader.GetOrdinal("ArtVastPadnaamPlaatjes");
                        adminMetaSet.Vastegegevens.ArtikelPlaatjesFolder = dataReader.GetFieldValue<string>(ordinal);
                    }

                    return 1;
                });
            }
            catch (Exception ex)
            {
                // Any failure, including a missing column, is wrapped in ProxyException with the
                // original as the inner exception.
                throw new ProxyException("Failed to retrieve the Garrera Custom Fields from database", ex);
            }

            return adminMetaSet;
        }
    }
}
