/*
 * Reads system information through a connection supplied by the repository factory. Info turns the
 * rows of the table function Garrera_Info() into a key/value dictionary. WhoAmI passes a challenge
 * string to the stored procedure GarreraSystem.WhoAmI and returns the binary first column of its
 * first row. Both run through the base class's ExecuteCommand, so each call is timed and reported
 * to the monitor.
 */
using Garrera.Gateway.CloudContracts.Exceptions;
using Garrera.Gateway.CloudIntegration;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;

namespace Garrera.Connector.Repos
{
    internal class GarreraInfoRepo : GarreraBaseRepo, IGarreraInfoRepo
    {
        public GarreraInfoRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {}

        /// <summary>
        /// Returns null rather than an empty dictionary when there are no rows. Column 0 is the
        /// key; column 1 may be NULL and maps to a null value. A duplicate key makes Dictionary.Add
        /// throw, which ends the read.
        /// </summary>
        public Dictionary<string, string> Info()
        {
            using (SACommand command = new SACommand("select * from Garrera_Info()", Connection))
            {
                using (SADataReader dr = ExecuteCommand(command, "Info"))
                {
                    if (dr.HasRows)
                    {
                        Dictionary<string, string> info = new Dictionary<string, string>();
                        while (dr.Read())
                        {
                            var key = dr.GetString(0);
                            var value = StringNullable(dr, 1);
                            info.Add(key, value);
                        }
                        return info;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns at most 2048 bytes: GetBytes copies up to the buffer size from offset 0, and the
        /// buffer is then cut to the count read, e.g. 300 bytes read gives a 300-byte array. A NULL
        /// value throws GarreraLicenseNotAvailableException, while no rows or zero bytes read
        /// return null.
        /// </summary>
        public byte[] WhoAmI(string challenge)
        {
            using (SACommand command = new SACommand("GarreraSystem.WhoAmI", Connection))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SAParameter { SADbType = SADbType.VarChar, Value = challenge, ParameterName = "entry" });

                try
                {
                    using (SADataReader reader = ExecuteCommand(command, "WhoAmI"))
                    {
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                var buffer = new byte[2048];
                                if (reader.IsDBNull(0))
                                {
                                    throw new GarreraLicenseNotAvailableException();
                                }
                                long bytesRead = reader.GetBytes(0, 0, buffer, 0, 2048);

                                if (bytesRead > 0)
                                {
                                    Array.Resize(ref buffer, Convert.ToInt32(bytesRead));
                                    return buffer;
                                }
                            }
                        }
                    }
                }
                catch (SAException)
                {
                    throw;
                }
            }
            return null;
        }
   }
}
