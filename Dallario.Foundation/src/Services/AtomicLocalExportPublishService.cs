/*
 * Publishes a file or a directory by having a callback write it under a uniquely named sibling
 * staging path, then moving the finished result onto the target path in one step. If the callback
 * throws or the move fails, the staging path is deleted and the exception is rethrown, so a
 * partial write is not left under the target name. A file publish may replace an existing target;
 * a directory publish may not.
 */
using System;
using System.IO;

namespace Dallario.Services;

internal static class AtomicLocalExportPublishService
{
    public static void WriteFile(string targetPath, Action<string> writeTemporaryFile)
    {
        ArgumentNullException.ThrowIfNull(writeTemporaryFile);

        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new ArgumentException("A target file path is required.", nameof(targetPath));
        }

        var parentDirectory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new InvalidOperationException("Atomic file publication requires a parent directory.");
        }

        Directory.CreateDirectory(parentDirectory);

        // The staging file sits in the target's own directory, named for example
        // report.png.partial- followed by 32 hex digits, so the final move stays within one
        // directory.
        var stagingPath = CreateSiblingStagingPath(targetPath, ".partial-");
        try
        {
            writeTemporaryFile(stagingPath);
            // Catches a callback that returns without writing anything to the path it was given.
            if (!File.Exists(stagingPath))
            {
                throw new InvalidOperationException("Atomic file publication did not produce the staged file.");
            }

            File.Move(stagingPath, targetPath, overwrite: true);
        }
        catch
        {
            // Runs for any failure, including the check above and the move itself, before
            // rethrowing the original exception.
            DeleteFileIfPresent(stagingPath);
            throw;
        }
    }

    public static void PublishDirectory(string targetDirectoryPath, Action<string> populateTemporaryDirectory)
    {
        ArgumentNullException.ThrowIfNull(populateTemporaryDirectory);

        if (string.IsNullOrWhiteSpace(targetDirectoryPath))
        {
            throw new ArgumentException("A target directory path is required.", nameof(targetDirectoryPath));
        }

        var normalizedTargetPath = Path.GetFullPath(targetDirectoryPath);
        // Trailing separators are trimmed first, because GetDirectoryName on a path that ends in a
        // separator returns that same directory rather than its parent.
        var parentDirectory = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(normalizedTargetPath));
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new InvalidOperationException("Atomic directory publication requires a parent directory.");
        }

        Directory.CreateDirectory(parentDirectory);

        // An existing file or directory at the target aborts before any staging starts; unlike
        // WriteFile, nothing is replaced.
        if (Directory.Exists(normalizedTargetPath) || File.Exists(normalizedTargetPath))
        {
            throw new IOException($"The target directory already exists: {normalizedTargetPath}");
        }

        var stagingPath = CreateSiblingStagingPath(normalizedTargetPath, ".staging-");
        Directory.CreateDirectory(stagingPath);

        try
        {
            populateTemporaryDirectory(stagingPath);
            Directory.Move(stagingPath, normalizedTargetPath);
        }
        catch
        {
            DeleteDirectoryIfPresent(stagingPath);
            throw;
        }
    }

    private static string CreateSiblingStagingPath(string targetPath, string infix)
    {
        var parentDirectory = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(targetPath));
        var targetName = Path.GetFileName(Path.TrimEndingDirectorySeparator(targetPath));
        return Path.Combine(parentDirectory!, $"{targetName}{infix}{Guid.NewGuid():N}");
    }

    private static void DeleteFileIfPresent(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void DeleteDirectoryIfPresent(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }
}
