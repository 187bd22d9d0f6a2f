// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. Parameters, their collection, SADbType (SAP's 40 member names) and the type mappings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Sap.Data.SQLAnywhere
{
    public enum SADbType
    {
        BigInt, Binary, Bit, Char, Date, DateTime, DateTimeOffset, Decimal, Double, Float, Image, Integer,
        LongBinary, LongNVarchar, LongVarbit, LongVarchar, Money, NChar, NText, Numeric, NVarChar, Real,
        SmallDateTime, SmallInt, SmallMoney, SysName, Text, Time, TimeStamp, TimeStampWithTimeZone, TinyInt,
        UniqueIdentifier, UniqueIdentifierStr, UnsignedBigInt, UnsignedInt, UnsignedSmallInt, VarBinary, VarBit,
        VarChar, Xml
    }

    /// <summary>
    /// A plain class here, while the provider's SAParameter is a DbParameter, so this one has no
    /// Direction, IsNullable or SourceColumn property.
    /// </summary>
    public sealed class SAParameter
    {
        private SADbType? _type;

        public SAParameter() { }

        public SAParameter(string parameterName, SADbType dbType)
        {
            ParameterName = parameterName;
            _type = dbType;
        }

        public string ParameterName { get; set; } = "";

        public object Value { get; set; }

        /// <summary>When never set, inferred from the CLR type of Value.</summary>
        public SADbType SADbType
        {
            get => _type ?? Infer(Value);
            set => _type = value;
        }

        /// <summary>
        /// This property only has a getter, derived from SADbType, whereas DbParameter.DbType can
        /// also be set.
        /// </summary>
        public DbType DbType => ToDbType(SADbType);

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public int Size { get; set; }

        private static SADbType Infer(object v) => v switch
        {
            int => SADbType.Integer,
            long => SADbType.BigInt,
            short => SADbType.SmallInt,
            byte => SADbType.TinyInt,
            decimal => SADbType.Numeric,
            double => SADbType.Double,
            float => SADbType.Real,
            bool => SADbType.Bit,
            DateTime => SADbType.DateTime,
            TimeSpan => SADbType.Time,
            Guid => SADbType.UniqueIdentifier,
            byte[] => SADbType.LongBinary,
            _ => SADbType.VarChar
        };

        private static DbType ToDbType(SADbType t) => t switch
        {
            SADbType.BigInt => DbType.Int64,
            SADbType.Integer => DbType.Int32,
            SADbType.SmallInt => DbType.Int16,
            SADbType.TinyInt => DbType.Byte,
            SADbType.UnsignedBigInt => DbType.UInt64,
            SADbType.UnsignedInt => DbType.UInt32,
            SADbType.UnsignedSmallInt => DbType.UInt16,
            SADbType.Bit => DbType.Boolean,
            SADbType.Decimal or SADbType.Numeric => DbType.Decimal,
            SADbType.Money or SADbType.SmallMoney => DbType.Currency,
            SADbType.Double => DbType.Double,
            SADbType.Float or SADbType.Real => DbType.Single,
            SADbType.Date => DbType.Date,
            SADbType.DateTime or SADbType.SmallDateTime or SADbType.TimeStamp => DbType.DateTime,
            SADbType.DateTimeOffset or SADbType.TimeStampWithTimeZone => DbType.DateTimeOffset,
            SADbType.Time => DbType.Time,
            SADbType.UniqueIdentifier => DbType.Guid,
            SADbType.Binary or SADbType.VarBinary or SADbType.LongBinary or SADbType.Image => DbType.Binary,
            SADbType.Char => DbType.AnsiStringFixedLength,
            SADbType.NChar => DbType.StringFixedLength,
            SADbType.VarChar or SADbType.LongVarchar or SADbType.Text => DbType.AnsiString,
            SADbType.Xml => DbType.Xml,
            _ => DbType.String
        };

        /// <summary>A derived parameter from an information_schema.PARAMETERS row.</summary>
        internal static SAParameter FromMaria(string name, string dataType, string dtd, long? precision, long? scale, long? maxLength)
        {
            bool unsigned = (dtd ?? "").Contains("unsigned", StringComparison.OrdinalIgnoreCase);
            SADbType t = (dataType ?? "").ToLowerInvariant() switch
            {
                "int" or "mediumint" => unsigned ? SADbType.UnsignedInt : SADbType.Integer,
                "smallint" => unsigned ? SADbType.UnsignedSmallInt : SADbType.SmallInt,
                "tinyint" => SADbType.TinyInt,
                "bigint" => unsigned ? SADbType.UnsignedBigInt : SADbType.BigInt,
                "decimal" or "numeric" => SADbType.Numeric,
                "float" => SADbType.Float,
                "double" or "real" => SADbType.Double,
                "bit" => SADbType.Bit,
                "char" => SADbType.Char,
                "varchar" => SADbType.VarChar,
                "tinytext" or "text" or "mediumtext" or "longtext" or "json" => SADbType.LongVarchar,
                "date" => SADbType.Date,
                "datetime" => SADbType.DateTime,
                "timestamp" => SADbType.TimeStamp,
                "time" => SADbType.Time,
                "binary" => SADbType.Binary,
                "varbinary" => SADbType.VarBinary,
                "tinyblob" or "blob" or "mediumblob" or "longblob" => SADbType.LongBinary,
                "uuid" => SADbType.UniqueIdentifierStr,
                _ => SADbType.VarChar
            };
            bool numeric = t == SADbType.Numeric;
            return new SAParameter(name, t)
            {
                // SqlDecimal (used on Numeric values by the caller) accepts precision 1..38 only.
                Precision = (byte)Math.Min(precision ?? 0, numeric ? 38 : 255),
                Scale = (byte)Math.Min(scale ?? 0, numeric ? 38 : 255),
                Size = (int)Math.Min(maxLength ?? 0, int.MaxValue)
            };
        }
    }

    /// <summary>
    /// Offers only Add, Count, an int indexer and enumeration, with Find and Clear internal. The
    /// provider's collection is a DbParameterCollection, which also has a string indexer, Remove,
    /// Contains and IndexOf.
    /// </summary>
    public sealed class SAParameterCollection : IEnumerable
    {
        private readonly List<SAParameter> _items = new List<SAParameter>();

        public int Count => _items.Count;

        public SAParameter this[int index] => _items[index];

        public SAParameter Add(SAParameter value)
        {
            _items.Add(value);
            return value;
        }

        public SAParameter Add(string parameterName, object value) => Add(new SAParameter { ParameterName = parameterName, Value = value });

        public SAParameter Add(string parameterName, SADbType dbType, int size) => Add(new SAParameter(parameterName, dbType) { Size = size });

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        internal void Clear() => _items.Clear();

        /// <summary>By name, ignoring case and a leading @ or : on either side.</summary>
        internal SAParameter Find(string name)
        {
            string n = Bare(name);
            return n.Length == 0 ? null : _items.Find(p => Bare(p.ParameterName).Equals(n, StringComparison.OrdinalIgnoreCase));
        }

        internal static string Bare(string name) => (name ?? "").Trim().TrimStart('@', ':');
    }
}
