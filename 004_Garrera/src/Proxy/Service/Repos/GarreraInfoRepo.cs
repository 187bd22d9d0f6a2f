/*
 * Reads server information and answers a WhoAmI challenge through the base class's logged
 * execution. Info turns a two-column table function into a dictionary, and WhoAmI calls a stored
 * procedure and returns its binary first column.
 */
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Exceptions;
using Garrera.Gateway.CloudIntegration;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data;

namespace Garrera.Proxy.Service.Repos
{
    internal class GarreraInfoRepo : GarreraBaseRepo, IGarreraInfoRepo
    {
        public GarreraInfoRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {
        }

        /// <summary>
        /// Get information from Garrera
        /// </summary>
        public Dictionary<string, string> Info()
        {
            // Returns null, not an empty dictionary, when the function yields no rows. A duplicate
            // key in column 0 makes Dictionary.Add throw ArgumentException, and a null value is
            // stored as null.
            using(var cmd = new SACommand("select * from Garrera_Info()", Connection))
            {
                using(var dr = ExecuteCommand(cmd, "Info"))
                {
                    if(dr.HasRows)
                    {
                        var result = new Dictionary<string, string>();
                        while(dr.Read())
                        {
                            var key = dr.GetString(0);
                            var value = StringNullable(dr, 1);
                            result.Add(key, value);
                        }
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// WhoAmI
        /// </summary>
        public byte[] WhoAmI(string challenge)
        {
            // Sends the challenge as the VarChar parameter "entry" and reads at most 2048 bytes
            // from the first row's first column. A null there throws
            // GarreraLicenseNotAvailableException, while no row or zero bytes read returns null.
            using(var cmd = new SACommand("GarreraSystem.WhoAmI", Connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SAParameter() { SADbType = SADbType.VarChar, Value = challenge, ParameterName = "entry" });

                try
                {
                    using(var dr = ExecuteCommand(cmd, "WhoAmI"))
                    {
                        if(dr.HasRows && dr.Read())
                        {
                            var outBytes = new byte[2048];
                            if (dr.IsDBNull(0))
                            {
                                throw new GarreraLicenseNotAvailableException();
                            }

                            long lengthLicenseBlob = dr.GetBytes(0, 0, outBytes, 0, 2048);
                            if (lengthLicenseBlob > 0)
                            {
                                // Shrinks the buffer to the bytes actually read, so a 300-byte
                                // value returns a 300-element array instead of 2048 bytes padded
                                // with zeros.
                                Array.Resize(ref outBytes, Convert.ToInt32(lengthLicenseBlob));

                                return outBytes;
                            }
                        }
                    }
                }
                catch (SAException sae)
                {
                    var err = sae.Message;
                    var nativeErr = sae.NativeError;
                    throw;
                }
            }
            return null;
        }
    }
}
