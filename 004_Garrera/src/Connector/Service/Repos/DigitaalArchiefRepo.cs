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
            using (var instance = new SACommand(@"SELECT DarGid as Id, DarBestandsnaam as BestandsLocatie
                        FROM ""GarreraSystem"".""tabDigitaalArchief""
                        WHERE DarGid = ?", Connection))
            {
                instance.Parameters.Add(new SAParameter()
                {
                    ParameterName = "pDarGid",
                    SADbType = SADbType.Integer,
                    Value = digitaalArchiefId
                });
                using (var scan = ExecuteCommand(instance, "GetDigitaalArchief", true))
                {
                    if (scan.HasRows)
                    {
                        while (scan.Read())
                        {
                            digitaalArchief = new DigitaalArchief(
                                scan.GetInt32(0),
                                scan.GetString(1)
                                );

                        }

                    }

                }

            }
            return digitaalArchief;
        }
    }
}
