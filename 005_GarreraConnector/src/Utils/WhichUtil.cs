/*
 * Resolves a command name to a full file path by searching the PATH directories in order,
 * returning the first match or null. A command that already ends in a PATHEXT extension is looked
 * up by its exact name. Otherwise each PATHEXT extension is tried in list order. With require set,
 * a miss throws FileNotFoundException instead of returning null.
 */
using System;
using System.IO;
using System.Linq;

namespace Garrera.Connector.Utils
{
    internal static class WhichUtil
    {
        internal static string Which(string command, bool require = false)
        {
            string path = Environment.GetEnvironmentVariable(PathUtil.PathVariable);
            // A missing PATH becomes an empty string, which yields no segments, so the search
            // falls straight through to the not-found result.
            if (string.IsNullOrEmpty(path))
            {
                path = path ?? string.Empty;
            }

            string[] pathSegments = path.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pathSegments.Length; i++)
            {
                // Environment references inside a segment are expanded before the directory-exists
                // check.
                pathSegments[i] = Environment.ExpandEnvironmentVariables(pathSegments[i]);
            }

            foreach (string pathSegment in pathSegments)
            {
                if (!string.IsNullOrEmpty(pathSegment))
                {
                    if (!Directory.Exists(pathSegment))
                    {
                        continue;
                    }

                    string[] files = null;
                    var extensions = Environment.GetEnvironmentVariable("PATHEXT");
                    // Without PATHEXT, a built-in extension list is used; the variable is read
                    // again for every directory.
                    if (string.IsNullOrEmpty(extensions))
                    {
                        extensions = ".com;.exe;.bat;.cmd;.vbs;.vbe;.js;.jse;.wsf;.wsh";
                    }

                    string[] extensionsArray = extensions.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

                    if (extensionsArray.Any(ext => command.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        // If the user supplies an extension, we'll search for that file and only that file
                        try
                        {
                            // An unreadable directory leaves files null, so the loop moves on to
                            // the next PATH segment.
                            files = Directory.GetFiles(pathSegment, command);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Don't care
                        }

                        if (files != null && files.Length > 0)
                        {
                            // Return the first match if any
                            return files.First();
                        }
                    }
                    else
                    {
                        // Otherwise we'll search for the file times PATHEXT
                        string searchPattern = string.Format($"{command}.*");
                        try
                        {
                            files = Directory.GetFiles(pathSegment, searchPattern);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Don't care
                        }

                        if (files != null && files.Length > 0)
                        {
                            // Extensions are tried in PATHEXT order, not directory listing order.
                            // For "git" with PATHEXT ".COM;.EXE" and git.exe and git.cmd present,
                            // git.COM is not found and git.EXE matches case-insensitively. The
                            // constructed path, with PATHEXT's casing, is returned.
                            for (int i = 0; i < extensionsArray.Length; i++)
                            {
                                string fullPath = Path.Combine(pathSegment, command + extensionsArray[i]);
                                if (files.Any(p => p.Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    return fullPath;
                                }
                            }
                        }
                    }
                }
            }

            if (require)
            {
                throw new FileNotFoundException("Could not find command: " + command, command);
            }

            return null;
        }
    }
}
