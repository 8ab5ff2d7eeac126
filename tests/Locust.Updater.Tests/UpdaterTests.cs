using Locust.ClientUpdates;
using Locust.Updater;

namespace Locust.Updater.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp root, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("locust-updater-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Parse_RequiresExistingPackageDirectory()
    {
        Assert.Throws<ArgumentException>(() => UpdateArgs.Parse(["--package", Path.Combine(_root, "missing")]));
    }

    [Fact]
    public void Parse_DefaultsInstallRootAndServiceName()
    {
        // A whitespace-only service name falls back to the default.
        var args = UpdateArgs.Parse(["--package", _root, "--service-name", "  ", "--wait-pid", "42"]);

        Assert.Equal(Path.GetFullPath(_root), args.PackageDir);
        Assert.Equal("LOCUST VPN", Path.GetFileName(args.InstallRoot));
        Assert.True(Path.IsPathFullyQualified(args.InstallRoot));
        Assert.Equal(Program.DefaultServiceName, args.ServiceName);
        Assert.Equal(42, args.WaitPid);
    }

    [Fact]
    public void Parse_RejectsBadServiceNames()
    {
        // Quotes, both slashes and pipe are rejected, as is a 257-character name.
        foreach (var name in new[] { "App\"Tunnel", "App/Tunnel", "App\\Tunnel", "App|Tunnel", new string('s', 257) })
            Assert.Throws<ArgumentException>(() => UpdateArgs.Parse(["--package", _root, "--service-name", name]));
    }

    [Fact]
    public void ReplaceThenRestore_BringsBackOldFiles()
    {
        var install = Path.Combine(_root, "App");
        var package = Path.Combine(_root, "package", "App");
        var backup = Path.Combine(_root, "backup", "App");
        Write(Path.Combine(install, "AppTunnel.App.exe"), "old");
        Write(Path.Combine(install, "lang", "ru.json"), "old-ru");
        Write(Path.Combine(package, "AppTunnel.App.exe"), "new");
        Write(Path.Combine(package, "added.dll"), "new");

        // The backup must exist before ReplaceDirectory, or restore has nothing to bring back.
        UpdateInstallLayout.BackupIfExists(install, backup);
        UpdateInstallLayout.ReplaceDirectory(package, install);

        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "AppTunnel.App.exe")));
        // Replace swaps the whole directory rather than merging, so old-only folders disappear.
        Assert.False(Directory.Exists(Path.Combine(install, "lang")));

        UpdateInstallLayout.RestoreDirectory(backup, install);

        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "AppTunnel.App.exe")));
        Assert.Equal("old-ru", File.ReadAllText(Path.Combine(install, "lang", "ru.json")));
        // Restore also removes files that only the package added.
        Assert.False(File.Exists(Path.Combine(install, "added.dll")));

        UpdateInstallLayout.DeleteDirectoryIfExists(Path.Combine(_root, "package"));
        Assert.False(Directory.Exists(Path.Combine(_root, "package")));
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
