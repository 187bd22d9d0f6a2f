/*
 * Reads and writes environment data in a SQL Anywhere database: a license blob, admin and user
 * lists, access rows, a proxy identifier kept in the registry table and a user's rights. Each
 * method builds its own command on the shared connection, binds any parameters and maps reader
 * rows into descriptors, mostly through the base class's logged execution helpers. Every reader is
 * disposed inside a using block before the method returns. An empty result comes back as an empty
 * list, null, Guid.Empty or an empty array, depending on the method.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts;
using Sap.Data.SQLAnywhere;
using Garrera.Gateway.CloudIntegration;
using BocasCommands = Garrera.Gateway.CloudContracts.BocasCommands;

namespace Garrera.Connector.Repos
{
    internal class EnvironmentRepo : GarreraBaseRepo, IEnvironmentRepo
    {
        public EnvironmentRepo(WatchedConnection watchedConnection, IProxyMonitor monitor)
            : base(watchedConnection, monitor)
        {
        }

        /// <summary>
        /// Reads the first row's blob into a 2048-byte buffer and returns that buffer when at least
        /// one byte was read. It returns null when there is no row or nothing was read.
        /// </summary>
        public byte[] LicentieData()
        {
            const string sql = "select qLcData from qtabLicentie";

            using (var command = new SACommand(sql, Connection))
            {
                using (var dr = ExecuteCommand(command, "LicentieData"))
                {
                    if (dr.HasRows && dr.Read())
                    {
                        var outBytes = new byte[2048];
                        long startIndex = 0;
                        if (dr.GetBytes(0, startIndex, outBytes, 0, 2048) > 0)
                            return outBytes;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Overwrites the blob of the row whose qLcGid is 1. The two placeholders are filled in the
        /// order the parameters are added, so the data must be added before the id. If no row
        /// matches, the update changes nothing and ExecuteNonQuery's affected-row count is ignored.
        /// </summary>
        public void PutLicentieData(byte[] data)
        {
            const string sql = "update qtabLicentie set qLcData = ? where qLcGid = ?";
            using (var command = new SACommand(sql, Connection))
            {
                command.Parameters.Add(new SAParameter("@Lic", SADbType.Image) { Value = data });
                command.Parameters.Add(new SAParameter("@Id", SADbType.Integer) {Value = 1});
                ExecuteNonQuery(command, "UpdateLicentie");
            }
        }

        /// <summary>
        /// Read-only holder for one qtabToegankelijkeAdmin row (admin id, Boekjaar and user id),
        /// built by ToegankelijkeAdmins.
        /// </summary>
        internal class ToegankelijkeAdmin
        {
            public int AdminGid { get; }
            public string Boekjaar { get; }
            public int GebruikerGid { get; } 

            public ToegankelijkeAdmin(int adminGid, string boekjaar, int gebruikerGid)
            {
                AdminGid = adminGid;
                Boekjaar = boekjaar;
                GebruikerGid = gebruikerGid;
            }
        }

        /// <summary>
        /// Returns one descriptor per user row matching gebruikerscode, paired with the admin whose
        /// code is admincode. An unknown code on either side gives an empty list. The left join
        /// makes the last value -1 when the user has no access row for that admin, so callers test
        /// for -1 rather than null.
        /// </summary>
        public List<ToegangsDescriptor> AdminInfo(string admincode, string gebruikerscode)
        {
            var result = new List<ToegangsDescriptor>();

            const string sql = @"
                    select qGebInloggen, qAdmGeblokkeerd, qGebGarreraAppsConnectionID, qGebSysteembeheer, COALESCE(qTaGid, -1) AS accessToAdmin
                    from qtabAdmin 
                        inner join qtabGebruiker on (qGebCode = ?) 
                        left outer join qtabToegankelijkeAdmin on (qTaAdmGid = qAdmGid AND qTaGebId = qGebId)
                    where qAdmCode = ?
                ";


            using (var command = new SACommand(sql, Connection))
            {
                // The first placeholder in the SQL text is qGebCode in the join, so the user code
                // has to be added before the admin code.
                AddStringParam(gebruikerscode, command, "qGebCode");
                AddStringParam(admincode, command, "qAdmCode");
                using (var dr = ExecuteCommand(command, "AdminInfo"))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // Columns 0 and 3 map null to false and any nonzero value to true.
                            // Column 1 is read as a plain int, and column 4 is already coalesced
                            // to -1 by the query.
                            result.Add(new ToegangsDescriptor(BooleanFieldAsIntegerNullable(dr, 0),
                                                              dr.GetInt32(1),
                                                              BooleanFieldAsIntegerNullable(dr, 3),
                                                              dr.GetInt32(4)));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists every admin row without a filter. A null Geblokkeerd becomes 0 through
        /// IntegerNullable.
        /// </summary>
        public List<BocasCommands.AdminDescriptor> Admins()
        {
            var result = new List<BocasCommands.AdminDescriptor>();

            string sql = "select qAdmCode, qAdmOms, qAdmGeblokkeerd, qAdmGid from qtabAdmin";

            using (var command = new SACommand(sql, Connection))
            {
                using (var dr = ExecuteCommand(command, "Admins"))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            result.Add(new BocasCommands.AdminDescriptor
                            {
                                Code = dr.GetString(0),
                                Omschrijving = dr.GetString(1),
                                Geblokkeerd = IntegerNullable(dr, 2),
                                Gid = dr.GetInt32(3)
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the Guid in its 36-character string form under the registry key, with qSoortVeld
        /// set to 0. Any database error is logged and rethrown by ExecuteNonQuery.
        /// </summary>
        public void TryInsertGarreraProxyUid(Guid uid)
        {
            string sql = "INSERT INTO qtabRegistry(qRegKey,qSoortVeld, qContents) VALUES (?,0, ?);";
            using (var command = new SACommand(sql, Connection))
            {
                command.Parameters.Add("@regKey", SADbType.Char, 17).Value = "GARRERA_PROXY_UID";
                command.Parameters.Add("@regVal", SADbType.Char, 36).Value = uid.ToString();
                ExecuteNonQuery(command, "InsertGarreraProxyUid");
            }

        }

        /// <summary>
        /// The database casts the stored text back to a uniqueidentifier. The loop returns on the
        /// first row, and Guid.Empty signals that no row carries the key.
        /// </summary>
        public Guid TryReadGarreraProxyUid()
        {
            string sql = "SELECT CAST(qContents AS UNIQUEIDENTIFIER) AS 'KINGPROXYUID' FROM qtabRegistry WHERE qRegKey = ?;";
            using (var command = new SACommand(sql, Connection))
            {
                AddStringParam("GARRERA_PROXY_UID", command, "qRegKey");
                using (var dr = ExecuteCommand(command, "ReadGarreraProxyUid"))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            return dr.GetGuid(0);
                        }
                    }
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Maps every user row. A null qGebInloggen becomes false, a null last admin id becomes 0
        /// and a null connection id stays null.
        /// </summary>
        public List<BocasCommands.GebruikerDescriptor> Gebruikers()
        {
            var result = new List<BocasCommands.GebruikerDescriptor>();

            string sql = "select qGebCode, qGebInloggen, qGebLastAdmGid, qGebNaam, qGebId, qGebGarreraAppsConnectionID from qtabGebruiker";

            using (var command = new SACommand(sql, Connection))
            {
                using (var dr = ExecuteCommand(command, "Gebruikers"))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            result.Add(new BocasCommands.GebruikerDescriptor(dr.GetString(0), BooleanFieldAsSmallIntNullable(dr, 1), IntegerNullable(dr, 2), dr.GetString(3), dr.GetInt32(4), StringNullable(dr, 5)));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the stored procedure with command.ExecuteReader instead of ExecuteCommand, so no
        /// dependency record is written. When the first result set has rows, it moves to the next
        /// set, takes column 0 of its first row and splits it on commas, so "A,B" gives ["A","B"].
        /// Otherwise the result is an empty array.
        /// </summary>
        public string[] GetRechtenFromGebruiker(string gebruiker)
        {
            using (var command = new SACommand("App_GetGebruikRecht", Connection))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("pHuidigeGebruiker", gebruiker);
                using (var dr = command.ExecuteReader())
                {
                    if (dr.HasRows)
                    {
                        dr.NextResult();

                        while (dr.Read())
                        {
                            return dr.GetString(0).Split(',');
                        }
                    }
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Returns every access row unfiltered, in the order the reader yields them.
        /// </summary>
        public List<ToegankelijkeAdmin> ToegankelijkeAdmins()
        {
            var result = new List<ToegankelijkeAdmin>();

            const string sql = "select qTaAdmGid, qTaBoekjaar, qTaGebId from qtabToegankelijkeAdmin";

            using (var command = new SACommand(sql, Connection))
            {
                using (var dr = ExecuteCommand(command, "ToegankelijkeAdmins"))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            result.Add(new ToegankelijkeAdmin(
                                dr.GetInt32(0), 
                                dr.GetString(1),
                                dr.GetInt32(2)));
                        }
                    }
                }
            }
            return result;
        }
    }
}
