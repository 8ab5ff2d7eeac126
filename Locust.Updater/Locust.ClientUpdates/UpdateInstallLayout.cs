namespace Locust.ClientUpdates;

/// <summary>
/// Folder copy/replace/restore used by the updater for an install and its rollback.
/// </summary>
public static class UpdateInstallLayout
{
    /// <summary>Copies <paramref name="source"/> to <paramref name="backup"/>; does nothing when the source folder is missing.</summary>
    public static void BackupIfExists(string source, string backup)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(backup);
        if (!Directory.Exists(source))
            return;

        CopyDirectory(source, backup);
    }

    /// <summary>Makes <paramref name="destination"/> an exact copy of <paramref name="packageDir"/>.</summary>
    public static void ReplaceDirectory(string packageDir, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        if (!Directory.Exists(packageDir))
            throw new DirectoryNotFoundException("Update package folder not found.");

        if (Directory.Exists(destination))
            Directory.Delete(destination, recursive: true);
        CopyDirectory(packageDir, destination);
    }

    /// <summary>Puts the backup back in place of <paramref name="destination"/>; does nothing when no backup was taken.</summary>
    public static void RestoreDirectory(string backup, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backup);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        if (!Directory.Exists(backup))
            return;

        ReplaceDirectory(backup, destination);
    }

    /// <summary>Deletes a folder tree when it exists; IO and access errors reach the caller.</summary>
    public static void DeleteDirectoryIfExists(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
    }
}
