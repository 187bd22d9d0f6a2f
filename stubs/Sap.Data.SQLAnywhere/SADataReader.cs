// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. The reader holds every result set, read in full when the command ran, so several readers can
// be open on one connection; its getters convert between integer widths and other CLR types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace Sap.Data.SQLAnywhere
{
    internal sealed class ResultSet
    {
        public static readonly ResultSet Empty = new ResultSet(new string[0], new Type[0]);

        public readonly string[] Names;
        public readonly Type[] Types;
        public readonly List<object[]> Rows = new List<object[]>();

        public ResultSet(string[] names, Type[] types)
        {
            Names = names;
            Types = types;
        }

        public static ResultSet Read(MySqlDataReader reader)
        {
            int n = reader.FieldCount;
            var set = new ResultSet(new string[n], new Type[n]);
            for (int i = 0; i < n; i++)
            {
                set.Names[i] = reader.GetName(i);
                set.Types[i] = reader.GetFieldType(i);
            }
            while (reader.Read())
            {
                var row = new object[n];
                reader.GetValues(row);
                set.Rows.Add(row);
            }
            return set;
        }

        /// <summary>Exact name first, then ignoring case; -1 when absent.</summary>
        public int Ordinal(string name)
        {
            int i = Array.IndexOf(Names, name);
            return i >= 0 ? i : Array.FindIndex(Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Implements only IDisposable here, while the provider's SADataReader is a DbDataReader, so
    /// this one cannot be passed where a DbDataReader or IDataReader is expected, and it has no
    /// Close or IsClosed.
    /// </summary>
    public sealed class SADataReader : IDisposable
    {
        private readonly List<ResultSet> _sets;
        private int _set, _row = -1;

        internal SADataReader(List<ResultSet> sets) => _sets = sets ?? new List<ResultSet>();

        private ResultSet Set => _set < _sets.Count ? _sets[_set] : ResultSet.Empty;

        private object[] Row => _row >= 0 && _row < Set.Rows.Count ? Set.Rows[_row] : throw new InvalidOperationException("No current row.");

        public bool HasRows => Set.Rows.Count > 0;

        public int FieldCount => Set.Names.Length;

        public bool Read() => ++_row < Set.Rows.Count;

        public bool NextResult()
        {
            _row = -1;
            if (_set < _sets.Count) _set++;
            return _set < _sets.Count;
        }

        public string GetName(int i) => Set.Names[i];

        public Type GetFieldType(int i) => Set.Types[i];

        public int GetOrdinal(string name)
        {
            int i = Set.Ordinal(name);
            return i >= 0 ? i : throw new IndexOutOfRangeException($"Column '{name}' not found.");
        }

        public object GetValue(int i) => Row[i];

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        public bool IsDBNull(int i) => Row[i] is DBNull;

        public string GetString(int i) => GetFieldValue<string>(i);

        public int GetInt32(int i) => GetFieldValue<int>(i);

        public short GetInt16(int i) => GetFieldValue<short>(i);

        public Guid GetGuid(int i) => GetFieldValue<Guid>(i);

        public long GetBytes(int i, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            object v = Row[i];
            byte[] data = v as byte[] ?? (v is string s ? Encoding.UTF8.GetBytes(s) : throw new InvalidCastException("Not a binary value."));
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public T GetFieldValue<T>(int i)
        {
            object v = Row[i];
            if (v is T t) return t;
            if (v is DBNull)
            {
                if (default(T) == null) return default;
                throw new InvalidCastException($"Column {i} ({GetName(i)}) is NULL.");
            }
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)ConvertTo(v, target);
        }

        private static object ConvertTo(object v, Type target)
        {
            var inv = CultureInfo.InvariantCulture;
            if (target == typeof(string)) return v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, inv);
            if (target == typeof(Guid)) return v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(Convert.ToString(v, inv).Trim());
            if (target == typeof(TimeSpan)) return v is DateTime d ? d.TimeOfDay : TimeSpan.Parse(Convert.ToString(v, inv), inv);
            if (target == typeof(DateTime) && v is string ds) return DateTime.Parse(ds, inv);
            if (target == typeof(byte[]) && v is string bs) return Encoding.UTF8.GetBytes(bs);
            return Convert.ChangeType(v, target, inv);
        }

        /// <summary>
        /// The body is empty, so disposing changes nothing and Read keeps working afterwards;
        /// disposing a DbDataReader closes it.
        /// </summary>
        public void Dispose() { }
    }
}
