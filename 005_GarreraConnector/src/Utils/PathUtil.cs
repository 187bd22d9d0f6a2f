using System;
using System.IO;

namespace Garrera.Connector.Utils;

internal static class PathUtil
{
    internal static string PathVariable => "Path";

    internal static string PrependPath(string path, string currentPath)
    {
        // An empty or unset Path becomes just the new folder, with no trailing separator.
        if (string.IsNullOrEmpty(currentPath))
        {
            return path;
        }

        // The separator is part of the match, so "C:\a" is not taken as present when Path starts
        // with "C:\ab;".
        if (currentPath.StartsWith(path + Path.PathSeparator, IOUtil.FilePathStringComparison))
        {
            // Since the prepended path already exists; no need to prepend again.
            return currentPath;
        }

        return path + Path.PathSeparator + currentPath;
    }

    /// <summary>
    /// Changes only this process's environment. Child processes started afterwards inherit it.
    /// </summary>
    internal static void PrependPath(string directory)
    {
        // Prepend the tools component path to the current path.
        string newPath = PathUtil.PrependPath(directory, currentPath: Environment.GetEnvironmentVariable(PathVariable));

        // Update the current process.
        Environment.SetEnvironmentVariable(PathVariable, newPath);
    }
}
