/*
 * Caches each administration's fixed article settings, here the folder that holds article
 * pictures, for 60 seconds. GetMeta uses the admin code only as the cache key; the query itself
 * runs on the repository the caller passes in, so that repository must belong to the same
 * administration. An expired entry is reloaded when it is next requested. When the query returns
 * no row, the cached Vastegegevens is null, and GetMeta then returns null until the entry expires.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using Garrera.Connector.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Services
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

			// As in the user-rights cache, concurrent first calls may each run Fetch, and only one
			// result is kept.
			var vastegegevens = _vastegegevensPerAdmin.GetOrAdd(adminCode, _ => Fetch(repo));

			if (vastegegevens.ExpiryTime < DateTime.Now)
			{
				vastegegevens = Fetch(repo);
				_vastegegevensPerAdmin[adminCode] = vastegegevens;
			}

			return vastegegevens.Vastegegevens;
		}

		private VastegegevensCache Fetch(StoredProcCallingRepo repo)
		{
			var sql = "select ArtVastPadnaamPlaatjes from tabArtikelVasteGegevens where ArtVastSoort= 2";
			
			var vastegegevensMeta = new VastegegevensCache();
			// The expiry is set before the query runs, so the 60 seconds are counted from the
			// start of the fetch.
			vastegegevensMeta.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));

			try
			{
				repo.ExecuteQuery(sql, "Artikelafbeeldingen locatie cache", dataReader =>
				{
					// Only the first row is read, and only rows whose ArtVastSoort equals 2 are
					// selected; without a row, Vastegegevens stays null.
					if (dataReader.Read())
					{
						vastegegevensMeta.Vastegegevens = new Vastegegevens();
						var ordinal = dataReader.GetOrdinal("ArtVastPadnaamPlaatjes");
						vastegegevensMeta.Vastegegevens.ArtikelPlaatjesFolder = dataReader.GetFieldValue<string>(ordinal);
					}
					return 1;
				});
			}
			catch (Exception e)
			{
				// Every failure in the query or the read, including a null column value that
				// cannot be read as a string, is rethrown as ProxyException.
				throw new ProxyException("Failed to retrieve the Garrera Custom Fields from database", e);
			}
			return vastegegevensMeta;
		}
	}
}
