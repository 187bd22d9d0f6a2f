/*
 * Caches each user's rights per administration for sixty seconds, reading them from that
 * administration's environment repository on a miss or after expiry. GetUserRightsForUser
 * validates both inputs, looks up the entry by its user_admin key, and replaces a stale entry with
 * a fresh read. CreateNewGarreraUserRightsItem opens and disposes a repository for each read and
 * wraps any failure in a ProxyException. Nothing in this class removes entries; they are only
 * overwritten.
 */
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Proxy.Service.Repos;
using System;
using System.Collections.Concurrent;

namespace Garrera.Proxy.Service.Services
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

            // The key is a plain concatenation, so user "a_b" with admin "c" and user "a" with
            // admin "b_c" both map to "a_b_c" and share one entry.
            var cacheIdentifier = GarreraUserRightsCache.CreateCacheIdentifier(gebruiker, adminCode);
            var userRightsItem = _rightsPerUser.GetOrAdd(cacheIdentifier, _ =>
            {
                return CreateNewGarreraUserRightsItem(gebruiker, adminCode);
            });

            // Expiry uses local DateTime.Now, so an entry read at time t is reused until t plus 60
            // seconds. Two threads passing this check together may both read the repository, and
            // the last write wins.
            if(userRightsItem.ExpiryTime < DateTime.Now)
            {
                userRightsItem = CreateNewGarreraUserRightsItem(gebruiker, adminCode);
                _rightsPerUser[cacheIdentifier] = userRightsItem;
            }

            return userRightsItem.Rechten;
        }

        private GarreraUserRightsCache CreateNewGarreraUserRightsItem(string gebruiker, string adminCode)
        {
            GarreraUserRightsCache cacheItem = new GarreraUserRightsCache();
            using (var administration = _repositoryFactory.BuildEnvironmentRepoForAdmin(adminCode, _monitor))
            {
                try
                {
                    var rights = administration.GetRechtenFromGebruiker(gebruiker);
                    cacheItem.Rechten = rights;
                    cacheItem.Gebruiker = gebruiker;
                    cacheItem.AdminCode = adminCode;
                    cacheItem.ExpiryTime = DateTime.Now.Add(TimeSpan.FromSeconds(60));
                }
                catch (Exception ex)
                {
                    // The repository error stays attached as the inner exception. GetOrAdd stores
                    // nothing when its factory throws, so the next call reads again.
                    throw new ProxyException("Failed to retrieve the Garrera user rights from database", ex);
                }
            }

            return cacheItem;
        }
    }

    public class GarreraUserRightsCache
    {
        public DateTime ExpiryTime { get; set; }
        public string[] Rechten { get; set; }
        public string AdminCode { get; set; }
        public string Gebruiker { get; set; }
        public string CacheIdentifier => CreateCacheIdentifier(Gebruiker, AdminCode);

        public static string CreateCacheIdentifier(string gebruiker, string adminCode)
        {
            return gebruiker + "_" + adminCode;
        }
    }
}
