/*
 * Keys for attaching the SQL statement and its parameters to an exception's Data dictionary.
 */
namespace Garrera.Connector.Repos
{
    public static class SAExceptionDataKeys
    {
        public const string SqlStatement = "sqlstatement";
        public const string SqlParameter = "parameter";
    }
}
