/*
 * Holds one admin record and decides whether the gateway may use it. Callers fill the properties
 * and record build numbers through the two setters. They then call IsAdminUsableInGateway with the
 * expected main build number. That method checks the build number, the Geblokkeerd value, the
 * opt-out flag and the info-call outcome, stores the combined verdict in AdminUsableInGateway, and
 * returns it with one reason per failed check.
 */
using System;
using System.Collections.Generic;

namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    [Serializable]
    public class AdminDescriptor
    {
        public string Code { get; set; }
        public string Omschrijving { get; set; }
        public int Geblokkeerd { get; set; }
        public int Gid { get; set; }

		public string DbBuildNr { get; set; }

        public string GarreraMainBuildNr { get; set; }

        public bool? GarreraInfoCallSucceeded { get; set; }

        public bool IsAdminOptedOut { get; set; }

		public SybaseException GarreraInfoCallException { get; set; }

        public void SetDbBuildNr(string dbBuildNr)
        {
            this.DbBuildNr = dbBuildNr;
            
        }
        public void SetGarreraMainBuildNr(string garreraMainBuildNr)
        {
            this.GarreraMainBuildNr = garreraMainBuildNr;
        }

        /// <summary>
        /// IsAdminUsableInGateway overwrites this on every call, so it holds the last verdict;
        /// before any call it is false unless a caller set it.
        /// </summary>
        public bool AdminUsableInGateway { get; set; }
        /// <summary>
        /// Compares the stored build number with the expected one, ignoring case under the
        /// invariant culture. A null or empty stored value gives Unknown. A stored "5.2" against
        /// "5.2" gives AdminIsUpToDate, and against "5.3" or null gives AdminNeedsUpdating.
        /// </summary>
        private AdminUpdateStatus IsAdminUpToDate(string garreraMainBuildNr)
        {
            if (String.IsNullOrEmpty(this.GarreraMainBuildNr))
                return AdminUpdateStatus.Unknown;

            if (this.GarreraMainBuildNr.Equals(garreraMainBuildNr, StringComparison.InvariantCultureIgnoreCase))
                return AdminUpdateStatus.AdminIsUpToDate;
            return AdminUpdateStatus.AdminNeedsUpdating;
        }

        /// <summary>
        /// Each failed check adds exactly one reason, so the returned flag is true exactly when the
        /// returned reason list is empty.
        /// </summary>
        public (bool,IEnumerable<AdminNotUsableReasons>) IsAdminUsableInGateway(string garreraMainBuildNr)
        {
            var notUsableReasons = new List<AdminNotUsableReasons>();

            bool usableByVersion = false;
            var adminUpdateStatus = IsAdminUpToDate(garreraMainBuildNr);
            switch (adminUpdateStatus)
            {
                case AdminUpdateStatus.AdminIsUpToDate:
                // An unknown build number does not block use.
                case AdminUpdateStatus.Unknown:
                    usableByVersion = true;
                    break;
                case AdminUpdateStatus.AdminNeedsUpdating:
                    notUsableReasons.Add(AdminNotUsableReasons.AdminNeedsUpdating);
                    break;
            }
            
            bool usableByBlocked = false;
            if(Geblokkeerd == 0)
            {
                usableByBlocked = true;
            }
            else
            {
                notUsableReasons.Add(AdminNotUsableReasons.AdminIsBlocked);
            }
            if(IsAdminOptedOut)
            {
                notUsableReasons.Add(AdminNotUsableReasons.AdminsIsOptedOut);
            }
            bool usableByGarreraInfoCall = true;
            // Null means no outcome was recorded and counts as usable; only an explicit false
            // blocks the admin.
            if (GarreraInfoCallSucceeded != null)
            {
                if (!(bool)GarreraInfoCallSucceeded)
                {
                    usableByGarreraInfoCall = false;
                    notUsableReasons.Add(AdminNotUsableReasons.GarreraInfoCouldNotBeRetrieved);
                }
            }

            AdminUsableInGateway = usableByVersion && usableByBlocked && usableByGarreraInfoCall && !IsAdminOptedOut;

            return (AdminUsableInGateway, notUsableReasons);
        }
    }

    public enum AdminNotUsableReasons
    {
        AdminNeedsUpdating,
        AdminIsBlocked,
        GarreraInfoCouldNotBeRetrieved,
        AdminsIsOptedOut
    }

    public enum AdminUpdateStatus
    {
        Unknown,
        AdminIsUpToDate,
        AdminNeedsUpdating
    }
}
