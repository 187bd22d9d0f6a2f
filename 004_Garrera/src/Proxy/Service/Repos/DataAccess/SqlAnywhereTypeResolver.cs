/*
 * Maps SQL Anywhere provider column types to the CLR types used to hold their values, through a
 * fixed dictionary that is built once and read by GetClrType.
 */
using System;
using System.Collections.Generic;
using Sap.Data.SQLAnywhere;

namespace Garrera.Connector.Common.DataAccess
{
    public static class SqlAnywhereTypeResolver
    {
        /// <summary>
        /// Several provider types share one CLR type. Date, DateTime, SmallDateTime and TimeStamp
        /// all map to DateTime, and VarBit and LongVarbit map to String. UniqueIdentifier maps to
        /// Guid, but UniqueIdentifierStr maps to String. Float maps to Single, and Double maps to
        /// Double. A duplicate key in this initializer would throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<SADbType, Type> _clrTypes = new Dictionary<SADbType, Type>
        {
            { SADbType.BigInt,                typeof(Int64) },
            { SADbType.Binary,                typeof(byte[]) },
            { SADbType.Bit,                   typeof(Boolean) },
            { SADbType.Char,                  typeof(String) },
            { SADbType.Date,                  typeof(DateTime) },
            { SADbType.DateTime,              typeof(DateTime) },
            { SADbType.DateTimeOffset,        typeof(DateTimeOffset) },
            { SADbType.Decimal,               typeof(Decimal) },
            { SADbType.Double,                typeof(Double) },
            { SADbType.Float,                 typeof(Single) },
            { SADbType.Image,                 typeof(byte[]) },
            { SADbType.Integer,               typeof(Int32) },
            { SADbType.LongBinary,            typeof(byte[]) },
            { SADbType.LongNVarchar,          typeof(String) },
            { SADbType.LongVarbit,            typeof(String) },
            { SADbType.LongVarchar,           typeof(String) },
            { SADbType.Money,                 typeof(Decimal) },
            { SADbType.NChar,                 typeof(String) },
            { SADbType.NText,                 typeof(String) },
            { SADbType.Numeric,               typeof(Decimal) },
            { SADbType.NVarChar,              typeof(String) },
            { SADbType.Real,                  typeof(Single) },
            { SADbType.SmallDateTime,         typeof(DateTime) },
            { SADbType.SmallInt,              typeof(Int16) },
            { SADbType.SmallMoney,            typeof(Decimal) },
            { SADbType.SysName,               typeof(String) },
            { SADbType.Text,                  typeof(String) },
            { SADbType.Time,                  typeof(TimeSpan) },
            { SADbType.TimeStamp,             typeof(DateTime) },
            { SADbType.TimeStampWithTimeZone, typeof(DateTimeOffset) },
            { SADbType.TinyInt,               typeof(Byte) },
            { SADbType.UniqueIdentifier,      typeof(Guid) },
            { SADbType.UniqueIdentifierStr,   typeof(String) },
            { SADbType.UnsignedBigInt,        typeof(UInt64) },
            { SADbType.UnsignedInt,           typeof(UInt32) },
            { SADbType.UnsignedSmallInt,      typeof(UInt16) },
            { SADbType.VarBinary,             typeof(byte[]) },
            { SADbType.VarBit,                typeof(String) },
            { SADbType.VarChar,               typeof(String) },
            { SADbType.Xml,                   typeof(String) },
        };

        /// <summary>
        /// Any type not in the table gives typeof(Object) instead of throwing.
        /// </summary>
        public static Type GetClrType(SADbType SADbType) 
        {
            if (!_clrTypes.TryGetValue(SADbType, out Type result))
            {
                return typeof(Object);
            }
            return result;
        }
    }
}
