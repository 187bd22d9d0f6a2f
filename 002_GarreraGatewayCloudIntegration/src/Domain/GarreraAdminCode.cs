/*
 * Wraps an administration code string so that two codes compare equal regardless of letter case.
 */
using System;

namespace Garrera.Gateway.CloudIntegration.Domain
{
    /// <summary>
    /// The code of a Garrera administration (its database name); codes compare case-insensitively,
    /// as the database server does.
    /// </summary>
    public sealed class GarreraAdminCode : IEquatable<GarreraAdminCode>
    {
        public GarreraAdminCode(string systemvalue)
        {
            Systemvalue = systemvalue;
        }

        public string Systemvalue { get; }

        /// <summary>
        /// Compares ordinally and ignores case, so "ADM1" equals "adm1"; a null other gives false.
        /// </summary>
        public bool Equals(GarreraAdminCode other) =>
            other is not null && string.Equals(Systemvalue, other.Systemvalue, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as GarreraAdminCode);

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so equal codes hash alike; a null
        /// value hashes as an empty string.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Systemvalue ?? string.Empty);

        /// <summary>
        /// Two null references are equal; otherwise Equals on the left side decides.
        /// </summary>
        public static bool operator ==(GarreraAdminCode left, GarreraAdminCode right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(GarreraAdminCode left, GarreraAdminCode right) => !(left == right);

        public override string ToString() => Systemvalue;
    }
}
