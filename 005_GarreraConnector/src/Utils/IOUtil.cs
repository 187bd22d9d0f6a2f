/*
 * Small file-system helpers: a recursive directory copy that can be cancelled, a delete that also
 * removes read-only files, directory creation, and a check that a directory can be written, read
 * back and cleaned up.
 */
using System;
using System.IO;
using System.Threading;

namespace Garrera.Connector.Utils;

internal static class IOUtil
{
    /// <summary>
    /// Windows paths compare without case.
    /// </summary>
    internal static StringComparison FilePathStringComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    internal static void CopyDirectory(string source, string target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            // Checked before each file, so a cancelled copy leaves the files copied so far in
            // place. Files in target that source lacks are kept, and same-named ones are
            // overwritten.
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), cancellationToken);
        }
    }

    internal static void DeleteFile(string path)
    {
        var fileInfo = new FileInfo(path);
        if (fileInfo.Exists)
        {
            // Attributes are cleared first because a read-only file cannot be deleted. A missing
            // file is ignored.
            fileInfo.Attributes = FileAttributes.Normal;
            fileInfo.Delete();
        }
    }

    internal static void EnsureExists(string directory)
    {
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// True when a file can be written, read back and deleted in the directory.
    /// </summary>
    internal static bool ValidateReadAndWritePermissionsOnDirectory(string directory)
    {
        // A dot-prefixed random name keeps the probe from clashing with an existing file.
        var probe = Path.Combine(directory, "." + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(probe, "probe");
            File.ReadAllText(probe);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
        {
            // A missing directory also ends here, since DirectoryNotFoundException is an
            // IOException; other exceptions propagate.
            return false;
        }
    }
}
