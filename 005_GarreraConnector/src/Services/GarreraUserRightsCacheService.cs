/*
 * Caches each user's rights per administration for 60 seconds so that repeated checks skip the
 * database. An entry is keyed by user and admin code and loaded through an environment repository
 * built for that admin. An expired entry is found on the next request and replaced by a fresh
 * database read. Keys are used exactly as given, so the same user name in a different letter case
 * gets its own entry.
 */
using System;
using System.Collections.Concurrent;
using Garrera.Connector.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;

namespace Garrera.Connector.Services
{
	internal class GarreraUserRightsCacheService : IGarreraUserRightsCacheService
	{
		private readonly IRepositoryFactory _repositoryFactory;
		private readonly IProxyMonitor _monitor;
		private readonly ConcurrentDictionary<string, GarreraUserRightsCache> _rightsPerUser;

		public GarreraUserRightsCacheService(IRepositoryFactory repositoryFactory, IProxyMonitor monitor)
		{
			_repositoryFactory = repositoryFactory;
			_monitor = monitor;
			_rightsPerUser = new ConcurrentDictionary<string, GarreraUserRightsCache>();
		}

		public string[] GetUserRightsForUser(string gebruiker, string adminCode)
		{
			if (string.IsNullOrWhiteSpace(gebruiker))
			{
				throw new ArgumentException("Gebruiker is required");
			}
			if (string.IsNullOrWhiteSpace(adminCode))
			{
				throw new ArgumentException("AdminCode is required");
			}

			// For user "user1" and admin "ADM1" the key is "user1_ADM1".
			var rightsCacheIdentifier = GarreraUserRightsCache.CreateCacheIdentifier(gebruiker, adminCode);

			// Under concurrent first requests GetOrAdd can run the factory more than once, but
			// only one of the results is stored.
			var garreraUserRights =_rightsPerUser.GetOrAdd(rightsCacheIdentifier, _ => CreateNewGarreraUserRightsItem(gebruiker, adminCode));

			// Expiry is checked only when the entry is read; expired entries are never removed,
			// only overwritten.
			if (garreraUserRights.ExpiryTime < DateTime.Now)
			{
				garreraUserRights = CreateNewGarreraUserRightsItem(gebruiker, adminCode);
				_rightsPerUser[rightsCacheIdentifier] = garreraUserRights;
			}

			return garreraUserRights.Rechten;
		}

		private GarreraUserRightsCache CreateNewGarreraUserRightsItem(string gebruiker, string adminCode)
		{
			var meta = new GarreraUserRightsCache();
			using (var environmentRepo = _repositoryFactory.BuildEnvironmentRepoForAdmin(adminCode, _monitor))
			{
				string[] rechten;
				try
				{ 
					rechten = environmentRepo.GetRechtenFromGebruiker(gebruiker);
				}
				catch (Exception e)
				{
					// Any database error becomes a ProxyException; errors from building the
					// repository are not wrapped and reach the caller as they are.
					throw new ProxyException("Failed to retrieve the Garrera user rights from database", e);
				}
				meta.Rechten = rechten;
				meta.Gebruiker = gebruiker;
				meta.AdminCode = adminCode;
				// The 60 seconds are counted from when the rights were read, not from when the
				// request began.
				meta.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));
			}
			return meta;
		}
	}

	public class GarreraUserRightsCache
	{
		public DateTime ExpiryTime { get; set; }
		public string[] Rechten { get; set; }
		public string AdminCode { get; set; }
		public string Gebruiker { set; get; }

		public string CacheIdentifier => CreateCacheIdentifier(Gebruiker, AdminCode);

		/// <summary>
		/// Also used by the instance property CacheIdentifier, so stored entries and lookups build
		/// their keys in the same way.
		/// </summary>
		public static string CreateCacheIdentifier(string gebruiker, string adminCode)
		{
			return gebruiker + "_" + adminCode;
		}
	}
}
