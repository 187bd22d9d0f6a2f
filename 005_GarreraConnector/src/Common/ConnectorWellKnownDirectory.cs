/*
 * Maps each well-known Connector folder to an absolute path, derived from the executable's base
 * directory, and to a folder name. GetDirectory and GetDirectoryName call each other. GetDirectory
 * uses the names to build paths under the root, bin or data. GetDirectoryName asks GetDirectory
 * for the root path to read the root folder's own name for the two members that map to it.
 */
using System;
using System.IO;

namespace Garrera.Connector.Common.FileSytem
{
    /// <summary>
    /// The folders of a Connector installation. The executable runs from {root}\bin\Connector, so
    /// the root is two levels above the base directory; updates land beside bin as bin.{version}.
    /// The folders under data exist once asked for.
    /// </summary>
    internal enum ConnectorWellKnownDirectory
    {
        Bin,
        Cache,
        Connector,
        ConnectorDataRootPath,
        ConnectorRootPath,
        External,
        LocalData,
        Log,
        OfflineData,
        Temp,
        Version,
        WindowsService
    }

    internal static class ConnectorWellKnownDirectoryExtensions
    {
        public static string GetDirectory(this ConnectorWellKnownDirectory directory)
        {
            // The root is recomputed on every call. Example: base directory
            // C:\Garrera\bin\Connector\ gives root C:\Garrera.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
            // Bin and External sit directly under the root, and Connector and WindowsService under
            // bin. Cache, LocalData, Log, OfflineData and Temp fall to the last arm and are
            // created, together with data, under data, e.g. C:\Garrera\data\Log.
            return directory switch
            {
                ConnectorWellKnownDirectory.ConnectorRootPath or ConnectorWellKnownDirectory.Version => root,
                ConnectorWellKnownDirectory.Bin or ConnectorWellKnownDirectory.External => Path.Combine(root, directory.GetDirectoryName()),
                ConnectorWellKnownDirectory.Connector or ConnectorWellKnownDirectory.WindowsService =>
                    Path.Combine(ConnectorWellKnownDirectory.Bin.GetDirectory(), directory.GetDirectoryName()),
                ConnectorWellKnownDirectory.ConnectorDataRootPath => Path.Combine(root, directory.GetDirectoryName()),
                _ => Directory.CreateDirectory(Path.Combine(ConnectorWellKnownDirectory.ConnectorDataRootPath.GetDirectory(), directory.GetDirectoryName())).FullName
            };
        }

        public static string GetDirectoryName(this ConnectorWellKnownDirectory directory)
        {
            // Members without their own arm use their enum name, so Log gives "Log".
            // ConnectorRootPath and Version give the root's own folder name, e.g. "Garrera".
            return directory switch
            {
                ConnectorWellKnownDirectory.Bin => "bin",
                ConnectorWellKnownDirectory.External => "externals",
                ConnectorWellKnownDirectory.ConnectorDataRootPath => "data",
                ConnectorWellKnownDirectory.ConnectorRootPath or ConnectorWellKnownDirectory.Version =>
                    new DirectoryInfo(directory.GetDirectory()).Name,
                _ => directory.ToString()
            };
        }
    }
}
