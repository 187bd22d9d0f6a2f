// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. Commands: text is translated (SqlTranslator), stored procedures become CALL with the
// arguments in declared order, and every result set is read at once so several readers can be open.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace Sap.Data.SQLAnywhere
{
    public sealed class SACommand : IDisposable
    {
        public SACommand(string commandText, SAConnection connection) : this(commandText, connection, null) { }

        /// <summary>The transaction may be null; on MariaDB everything on the session is in its transaction.</summary>
        public SACommand(string commandText, SAConnection connection, SATransaction transaction)
        {
            CommandText = commandText;
            // The transaction argument is not kept. The real SACommand keeps it as the command's
            // Transaction property.
            Connection = connection;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public SAParameterCollection Parameters { get; } = new SAParameterCollection();

        internal SAConnection Connection { get; }

        public SADataReader ExecuteReader() => new SADataReader(Run(true, out _));

        public int ExecuteNonQuery()
        {
            Run(false, out int affected);
            return affected;
        }

        /// <summary>
        /// Dispose does nothing here because each MySqlCommand is created and disposed inside
        /// Execute. The real SACommand releases its provider resources.
        /// </summary>
        public void Dispose() { }

        private List<ResultSet> Run(bool query, out int affected)
        {
            affected = 0;
            try
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    var values = new Translation();
                    return Execute(Connection, CallText(values), values.Values, query, out affected);
                }
                var tr = SqlTranslator.Translate(CommandText, Parameters);
                if (tr.Whole != null)
                {
                    var sets = Execute(Connection, "CALL " + SqlTranslator.Q(tr.Whole.Name) + "(" + tr.Whole.Args + ")", tr.Values, true, out _);
                    return new List<ResultSet> { Project(sets.FirstOrDefault() ?? ResultSet.Empty, tr.Whole.Projection) };
                }
                string sql = tr.Sql;
                foreach (var p in tr.Procs) sql = sql.Replace(p.Placeholder, "(" + DerivedTable(p, tr) + ")");
                return Execute(Connection, sql, tr.Values, query, out affected);
            }
            catch (MySqlException e)
            {
                throw SAException.From(e);
            }
        }

        internal static List<ResultSet> Execute(SAConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> values, bool query, out int affected)
        {
            using var cmd = new MySqlCommand(sql, connection.Inner);
            foreach (var kv in values ?? Enumerable.Empty<KeyValuePair<string, object>>())
                cmd.Parameters.AddWithValue(kv.Key, kv.Value);
            if (!query)
            {
                affected = cmd.ExecuteNonQuery();
                return null;
            }
            var sets = new List<ResultSet>();
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) sets.Add(ResultSet.Read(reader));
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
            return sets;
        }

        /// <summary>"GarreraSystem.WhoAmI", "\"owner\".\"name\"" -> the bare procedure name (the owner would be a database).</summary>
        internal static string ProcName(string text)
        {
            string last = (text ?? "").Trim().Split('.').Last().Trim();
            return SqlTranslator.Unquote(last).Trim('[', ']');
        }

        internal sealed class ProcParam
        {
            public string Name, Mode, DataType, Dtd;
            public long? Precision, Scale, MaxLength;
        }

        /// <summary>Declared parameters in order, or null when the procedure is not in the current database.</summary>
        internal static List<ProcParam> ProcParams(SAConnection connection, string name)
        {
            const string sql =
                "SELECT p.PARAMETER_NAME, p.PARAMETER_MODE, p.DATA_TYPE, p.DTD_IDENTIFIER, p.NUMERIC_PRECISION, p.NUMERIC_SCALE, " +
                "p.CHARACTER_MAXIMUM_LENGTH FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p " +
                "ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.SPECIFIC_NAME AND p.ROUTINE_TYPE = 'PROCEDURE' " +
                "AND p.ORDINAL_POSITION > 0 WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @n " +
                "AND r.ROUTINE_TYPE = 'PROCEDURE' ORDER BY p.ORDINAL_POSITION";
            var rows = Execute(connection, sql, new[] { new KeyValuePair<string, object>("@n", name) }, true, out _)[0].Rows;
            if (rows.Count == 0) return null;
            static long? L(object o) => o is DBNull ? null : Convert.ToInt64(o);
            return rows.Where(r => !(r[0] is DBNull)).Select(r => new ProcParam
            {
                Name = (string)r[0], Mode = r[1] as string ?? "IN", DataType = r[2] as string, Dtd = r[3] as string,
                Precision = L(r[4]), Scale = L(r[5]), MaxLength = L(r[6])
            }).ToList();
        }

        /// <summary>CALL name(args in declared order); parameters matched by name (an unnamed one by position),
        /// missing ones are NULL since MariaDB procedures have no defaults. OUT/INOUT go through user variables.</summary>
        private string CallText(Translation values)
        {
            string name = ProcName(CommandText);
            var declared = ProcParams(Connection, name);
            var args = new List<string>();
            var pre = new StringBuilder();
            if (declared == null)
            {
                foreach (SAParameter p in Parameters) args.Add(values.Bind(p.Value));
            }
            else
            {
                for (int k = 0; k < declared.Count; k++)
                {
                    var p = Parameters.Find(declared[k].Name)
                            ?? (k < Parameters.Count && SAParameterCollection.Bare(Parameters[k].ParameterName).Length == 0 ? Parameters[k] : null);
                    string v = values.Bind(p?.Value);
                    if (declared[k].Mode.Equals("IN", StringComparison.OrdinalIgnoreCase)) { args.Add(v); continue; }
                    pre.Append("SET @__sao").Append(k).Append(" = ").Append(v).Append("; ");
                    args.Add("@__sao" + k);
                }
            }
            return pre + "CALL " + SqlTranslator.Q(name) + "(" + string.Join(", ", args) + ")";
        }

        private static ResultSet Project(ResultSet set, List<(string Source, string Output)> projection)
        {
            if (projection == null) return set;
            var idx = projection.Select(c =>
            {
                int i = set.Ordinal(c.Source);
                return i >= 0 ? i : throw new SAException($"Column '{c.Source}' not found", -143, "52003");
            }).ToArray();
            var result = new ResultSet(projection.Select(c => c.Output).ToArray(), idx.Select(i => set.Types[i]).ToArray());
            foreach (var row in set.Rows) result.Rows.Add(idx.Select(i => row[i]).ToArray());
            return result;
        }

        /// <summary>CALL the procedure and turn its first result set into SELECT CAST(..) AS col .. UNION ALL ..
        /// (columns from WITH, matched by name else by position; without WITH, typed from the result). A derived
        /// table needs no privilege beyond EXECUTE, unlike a temporary table.</summary>
        private string DerivedTable(ProcRef p, Translation tr)
        {
            var src = Execute(Connection, "CALL " + SqlTranslator.Q(p.Name) + "(" + p.Args + ")", tr.Values, true, out _).FirstOrDefault() ?? ResultSet.Empty;
            var cols = p.Columns ?? src.Names.Select((n, k) => (n, CastType(src, k))).ToList();
            if (cols.Count == 0) cols.Add(("__sa_none", "SIGNED"));
            var map = cols.Select(c => src.Ordinal(c.Name)).ToArray();
            if (map.Any(i => i < 0)) map = cols.Select((c, k) => k < src.Names.Length ? k : -1).ToArray();
            string Row(object[] r) => "SELECT " + string.Join(", ", cols.Select((c, k) =>
                $"CAST({tr.Bind(r == null || map[k] < 0 ? null : r[map[k]])} AS {c.Type}) AS {SqlTranslator.Q(c.Name)}"));
            return src.Rows.Count == 0 ? Row(null) + " FROM DUAL WHERE FALSE" : string.Join(" UNION ALL ", src.Rows.Select(Row));
        }

        private static string CastType(ResultSet set, int column)
        {
            Type t = set.Types[column];
            if (t == typeof(decimal))
            {
                int scale = set.Rows.Select(r => r[column] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                return $"DECIMAL(65,{Math.Min(scale, 30)})";
            }
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(sbyte) || t == typeof(bool) ? "SIGNED"
                : t == typeof(byte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong) ? "UNSIGNED"
                : t == typeof(double) || t == typeof(float) ? "DOUBLE" : t == typeof(DateTime) ? "DATETIME(6)"
                : t == typeof(TimeSpan) ? "TIME(6)" : t == typeof(byte[]) ? "BINARY" : "CHAR";
        }
    }

    public static class SACommandBuilder
    {
        /// <summary>Fills command.Parameters (IN and INOUT, in declared order) from information_schema.PARAMETERS,
        /// with SADbType, Precision, Scale and Size. An unknown procedure gives SAException -265.</summary>
        public static void DeriveParameters(SACommand command)
        {
            string name = SACommand.ProcName(command.CommandText);
            List<SACommand.ProcParam> declared;
            try
            {
                declared = SACommand.ProcParams(command.Connection, name);
            }
            catch (MySqlException e)
            {
                throw SAException.From(e);
            }
            if (declared == null) throw new SAException($"Procedure '{name}' not found", -265, "52W09");
            command.Parameters.Clear();
            foreach (var d in declared.Where(d => !d.Mode.Equals("OUT", StringComparison.OrdinalIgnoreCase)))
                command.Parameters.Add(SAParameter.FromMaria(d.Name, d.DataType, d.Dtd, d.Precision, d.Scale, d.MaxLength));
        }
    }
}
