// Stand-in for the FastEnum library (FastEnumUtility.FastEnum), which no package registry here serves.
// Only the members the Connector calls are present; each hands the work on to System.Enum.
//   RunCommandLineOptionsValidator: FastEnum.GetNames<StartupType>()
//   ConnectorContext:               FastEnum.Parse<StartupType>(text, ignoreCase: true)

using System;
using System.Collections.Generic;

namespace FastEnumUtility
{
    public static class FastEnum
    {
        /// <summary>The names of the members of <typeparamref name="T"/>, in value order.</summary>
        public static IReadOnlyList<string> GetNames<T>() where T : struct, Enum
            => Enum.GetNames<T>();

        /// <summary>
        /// The member of <typeparamref name="T"/> named by <paramref name="value"/>.
        /// Throws ArgumentNullException for null and ArgumentException for text that names no member.
        /// </summary>
        public static T Parse<T>(string value, bool ignoreCase) where T : struct, Enum
            => Enum.Parse<T>(value, ignoreCase);
    }
}
