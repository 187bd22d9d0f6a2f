/*
 * Looks up one record of the digital archive table by its id and returns its id and file location,
 * or null when no row matches.
 */
using System;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Repos
{
    /// <summary>
    /// Reads archived-document records from the GarreraSystem digital archive table.
    /// </summary>
    class DigitaalArchiefRepo : GarreraBaseRepo, IDigitaalArchiefRepo, IDisposable
    {
        public DigitaalArchiefRepo(WatchedConnection watchedConnection, Garrera.Gateway.CloudIntegration.IProxyMonitor monitor) : base(watchedConnection, monitor){
            
        }

       /// <summary>
       /// The id is bound to the positional "?" marker. The second column is aliased
       /// BestandsLocatie in SQL but stored as Bestandsnaam. If several rows match, the loop keeps
       /// the last one.
       /// </summary>
       public DigitaalArchief  GetDigitaalArchief(int digitaalArchiefId)
        {
            DigitaalArchief result = null;

            using (var command = new SACommand(@"SELECT DarGid as Id, DarBestandsnaam as BestandsLocatie
                        FROM ""GarreraSystem"".""tabDigitaalArchief""
                        WHERE DarGid = ?", Connection))
            {
                command.Parameters.Add(new SAParameter
                {
                    ParameterName = "pDarGid",
                    SADbType = SADbType.Integer,
                    Value = digitaalArchiefId
                });

                using (SADataReader reader = ExecuteCommand(command, nameof(GetDigitaalArchief), true))
                {
                    if (reader.HasRows)
                    {
                        
                        while (reader.Read())
                        {
                            result = new DigitaalArchief(reader.GetInt32(0), reader.GetString(1)); 
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Immutable holder that GetDigitaalArchief fills from one row.
    /// </summary>
    class DigitaalArchief
    {
        public int Id { get; }
        public string Bestandsnaam { get;  }

        public DigitaalArchief(int id, string bestandsnaam)
        {
            Id = id;
            Bestandsnaam = bestandsnaam;
        }
    }
}
