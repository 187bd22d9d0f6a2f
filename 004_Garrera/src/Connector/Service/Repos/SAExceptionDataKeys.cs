/*
 * Shares one key constant so every user writes the SQL statement key the same way.
 */
namespace Garrera.Connector.Service.Repos
{
    public static class SAExceptionDataKeys 
    {
        public const string SqlStatement = "sqlstatement";
    }
}
