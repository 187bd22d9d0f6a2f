/*
 * Caches the custom-field definitions read from tabVrijeRubrieken, keeping one list per
 * administration code and reloading a list once it is older than 60 seconds. GetMeta looks up the
 * admin code in a concurrent dictionary, fetching on a miss and again when the stored entry has
 * expired. Fetch maps every row into a VrijeRubriekMeta. VrijeRubriekMeta also defines the numeric
 * field-type codes, with the fb names as aliases of the first six.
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
    public class VrijeRubriekMeta
    {
        // Kolomnamen
        // vrBestandOms
        // vrGroepId
        // vrSubGroepId
        // vrType
        // vrVeldnaam
        // vrLabel

        // VrTypes
        public const int qcVR_Tekst = 0;
        public const int qcVR_Getal = 1;
        public const int qcVR_Datum = 2;
        public const int qcVR_Tijd = 3;
        public const int qcVR_Checkbox = 4;
        public const int qcVR_Selectie = 5;
        public const int qcVR_MailTo = 6;
        public const int qcVR_WWW = 7;
        public const int qcVR_Bestand = 8;
        public const int qcVR_Telefoon = 9;

        /// <summary>
        /// Each fb constant equals a qcVR constant, so fbMemo and qcVR_Selectie are both 5.
        /// </summary>
        public const int fbString = qcVR_Tekst;
        public const int fbFloat = qcVR_Getal;
        public const int fbDatum = qcVR_Datum;
        public const int fbTijd = qcVR_Tijd;
        public const int FbBoolean = qcVR_Checkbox;
        public const int fbMemo = qcVR_Selectie;

        public string Bestand { get; set; }
        public int GroepId { get; set; }
        public int SubGroepId { get; set; }
        public int Type { get; set; }
        public string Veldnaam { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Filled from VrDecimalen, which is read as a short and widened to int.
        /// </summary>
        public int Decimalen { get; internal set; }

        public override string ToString()
        {
            // A field labelled "Kleur" with field name "vr3" gives "Kleur_vr3".
            return this.Label + "_" + this.Veldnaam;
        }
    }

    public class VrijeRubriekenMetaCache
    {
        /// <summary>
        /// Compared against local DateTime.Now; Fetch sets it to 60 seconds after the load.
        /// </summary>
        public DateTime ExpiryTime { get; set; }
        public List<VrijeRubriekMeta> VrijeRubrieken { get; set; } = new List<VrijeRubriekMeta>();
    }

    internal class VrijeRubriekenCacheService : IVrijeRubriekenCacheService
    {
        private readonly IProxyMonitor _monitor;
        private readonly ConcurrentDictionary<string, VrijeRubriekenMetaCache> _vrijeRubriekenPerTablePerAdmin;

        public VrijeRubriekenCacheService(IProxyMonitor monitor)
        {
            _monitor = monitor;
            _vrijeRubriekenPerTablePerAdmin = new ConcurrentDictionary<string, VrijeRubriekenMetaCache>();
        }

        /// <summary>
        /// Empty or whitespace admin codes are rejected. Fetch runs the same query whatever the
        /// admin code, so the rows cached for a code come from whichever repo was passed on its
        /// first or refreshing call. Under concurrent first calls GetOrAdd may run Fetch more than
        /// once, but only one result is stored.
        /// </summary>
        public List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode)
        {
            if (string.IsNullOrWhiteSpace(adminCode))
            {
                throw new ArgumentException("Admincode is required");
            }

            var adminMetaSet = _vrijeRubriekenPerTablePerAdmin.GetOrAdd(adminCode, _ =>
            {
                return this.Fetch(repo);
            });

            // An entry is reused while ExpiryTime is still ahead. One loaded at 12:00:00 serves
            // calls until 12:01:00, and the first call after that replaces it with a fresh load.
            if(adminMetaSet.ExpiryTime < DateTime.Now)
            {
                adminMetaSet = this.Fetch(repo);
                _vrijeRubriekenPerTablePerAdmin[adminCode] = adminMetaSet;
            }

            return adminMetaSet.VrijeRubrieken;
        }

        /// <summary>
        /// Any exception from the query or the row mapping is rethrown as ProxyException, so a
        /// failed load is neither returned nor cached.
        /// </summary>
        private VrijeRubriekenMetaCache Fetch(StoredProcCallingRepo repo)
        {
            string query = @"SELECT VrBestandOms, VrGroepId, VrSubGroepId, VrType, VrVeldnaam, VrLabel, VrDecimalen
            FROM tabVrijeRubrieken";

            VrijeRubriekenMetaCache adminMetaSet = new VrijeRubriekenMetaCache();
            adminMetaSet.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));

            try
            {
                repo.ExecuteQuery(
                query, "Vasterubrieken meta data", dataReader =>
                {
                    long count = 0;
                    while (dataReader.Read())
                    {
                        var metaData = new VrijeRubriekMeta();

                        var ordinal = dataReader.GetOrdinal("VrBestandOms");
                        metaData.Bestand = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrGroepId");
                        metaData.GroepId = dataReader.GetFieldValue<int>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrSubGroepId");
                        metaData.SubGroepId = dataReader.GetFieldValue<int>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrType");
                        metaData.Type = dataReader.GetFieldValue<int>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrVeldnaam");
                        metaData.Veldnaam = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrLabel");
                        metaData.Label = dataReader.GetFieldValue<string>(ordinal);

                        ordinal = dataReader.GetOrdinal("VrDecimalen");
                        metaData.Decimalen = dataReader.GetFieldValue<short>(ordinal);
                        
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
