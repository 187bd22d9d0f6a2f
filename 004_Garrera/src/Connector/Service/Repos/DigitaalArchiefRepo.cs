/*
 * Looks up a single digital archive record by its id in the GarreraSystem archive table, using the
 * connection and command execution supplied by the base repository, and returns it as an immutable
 * DigitaalArchief or null when no row matches.
 */
using System.Data;
using System.Text;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service.Repos;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Service.Repos
{
    internal class DigitaalArchiefRepo : GarreraBaseRepo, IDigitaalArchiefRepo
    {
        public DigitaalArchiefRepo(WatchedConnection watchedConnection, IProxyMonitor monitor) : base(watchedConnection, monitor)
        {
        }

        public DigitaalArchief GetDigitaalArchief(int digitaalArchiefId)
        {

            DigitaalArchief digitaalArchief = null;
            // The single positional ? marker is bound from the one parameter added below; the
            // second column is read as the Bestandsnaam.
            using (var command = new SACommand(@"SELECT DarGid as Id, DarBestandsnaam as BestandsLocatie
                        FROM ""GarreraSystem"".""tabDigitaalArchief""
                        WHERE DarGid = ?", Connection))
            {
                command.Parameters.Add(new SAParameter()
                {
                    ParameterName = "pDarGid",
                    SADbType = SADbType.Integer,
                    Value = digitaalArchiefId
                });
                using (var reader = ExecuteCommand(command, "GetDigitaalArchief", true))
                {
                    if (reader.HasRows)
                    {
                        // Each matching row overwrites the previous one, so with several matches
                        // the last row read is returned.
                        while (reader.Read())
                        {
                            digitaalArchief = new DigitaalArchief(
                                reader.GetInt32(0),
                                reader.GetString(1)
                                );

                        }

                    }

                }

            }
            // Stays null when the query returns no rows.
            return digitaalArchief;
        }
    }
}
