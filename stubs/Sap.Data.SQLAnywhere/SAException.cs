// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. MariaDB errors become SAException with the SQLCODEs the Connector acts on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace Sap.Data.SQLAnywhere
{
    public sealed class SAException : DbException
    {
        internal SAException(string message, int nativeError, string sqlState, Exception inner = null) : base(message, inner)
        {
            NativeError = nativeError;
            Errors = new SAErrorCollection(new SAError(message, nativeError, sqlState));
        }

        public int NativeError { get; }

        public SAErrorCollection Errors { get; }

        /// <summary>
        /// 1045, 1130 -> -103 (invalid logon); 1044, 1049 -> -83 (database not found); 1040, 1203 -> -102 (too many
        /// connections); cannot connect -> -100 (server not running); SIGNAL SQLSTATE '45xxx' from a procedure ->
        /// "RAISERROR executed: text" with its MYSQL_ERRNO; anything else -> minus the MariaDB error number.
        /// </summary>
        internal static SAException From(MySqlException e)
        {
            int n = e.Number;
            string state = e.SqlState ?? "";
            if (state.StartsWith("45", StringComparison.Ordinal))
                return new SAException("RAISERROR executed: " + e.Message, n, state, e);
            int native = n switch
            {
                1045 or 1130 => -103,
                1044 or 1049 => -83,
                1040 or 1203 => -102,
                1042 or 2002 or 2003 or 2005 => -100,
                _ => -n
            };
            return new SAException(e.Message, native, state, e);
        }
    }

    public sealed class SAError
    {
        internal SAError(string message, int nativeError, string sqlState)
        {
            Message = message;
            NativeError = nativeError;
            SqlState = sqlState;
        }

        public string Message { get; }

        public int NativeError { get; }

        public string SqlState { get; }

        public string Source => "SQL Anywhere stand-in (MariaDB)";
    }

    public sealed class SAErrorCollection : IEnumerable
    {
        private readonly List<SAError> _errors;

        internal SAErrorCollection(params SAError[] errors) => _errors = new List<SAError>(errors);

        public IEnumerator GetEnumerator() => _errors.GetEnumerator();
    }
}
