using System;
using System.IO;

namespace Garrera.Connector.Tasks
{
    internal static class LocalPathResolver
    {
        /// <summary>
        /// Expands environment variables such as %TEMP% and makes the path absolute.
        /// </summary>
        public static string ResolvePath(string path)
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        }
    }
}
