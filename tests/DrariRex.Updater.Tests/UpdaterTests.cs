using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace DrariRex.Updater.Tests;

/// <summary>
/// Runs the built updater.exe as its users do, against a temporary app folder laid out like an
/// installed DrariRex with a staged update.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private const string Version = "1.0.1";
    /// <summary>
    /// A fresh GUID-named root for each instance; xUnit builds a new instance per test, so tests
    /// never share folders, and Dispose removes the root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "drarirex-updater-" + Guid.NewGuid().ToString("N"));
    private readonly string _appDir;
    private readonly string _appExe;
    private readonly string _startedMarker;
    /// <summary>
    /// Entries collect here and are written as the manifest only when RunUpdater starts.
    /// </summary>
    private readonly List<object> _manifest = new();

    public UpdaterTests()
    {
        _appDir = Path.Combine(_root, "app");
        Directory.CreateDirectory(Path.Combine(_appDir, "updater", Version));
        _appExe = Path.Combine(_appDir, "DrariRex.exe");
        _startedMarker = Path.Combine(_appDir, "started.txt");
        // Stand-in for the app: records that it was started.
        File.WriteAllText(_appExe, $"#!/bin/sh\necho started > \"{_startedMarker}\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(_appExe, File.GetUnixFileMode(_appExe) | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        // Only IOException is swallowed during cleanup; any other error surfaces.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Lowercase hex, the form the update service's IsSameFile compares against.
    /// </summary>
    private static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private void Installed(string path, string content)
    {
        string full = Path.Combine(_appDir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>Adds a manifest entry for content; staged puts the file under updater/VERSION/.</summary>
    private void Entry(string path, string content, bool staged = true, string? stagedContent = null)
    {
        // Size and hash always describe content, so a different stagedContent yields a staged file
        // that fails verification; "new version" and "NEW VERSION" are both 11 bytes, so only the
        // hash catches it.
        _manifest.Add(new { path, size = Encoding.UTF8.GetByteCount(content), sha256 = Sha256(content) });
        // Without a staged copy the updater must either find the installed file already matching
        // or skip the entry.
        if (!staged) return;
        string full = Path.Combine(_appDir, "updater", Version, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, stagedContent ?? content);
    }

    private (int exitCode, string output) RunUpdater(params string[] args)
    {
        File.WriteAllText(Path.Combine(_appDir, "updater", Version + ".json"),
            JsonConvert.SerializeObject(new { DiffUpdater_Data = new { updater = _manifest } }));

        // The updater path comes from the UpdaterExe assembly metadata entry; Single throws unless
        // exactly one such entry exists.
        string updaterExe = Path.GetFullPath(typeof(UpdaterTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "UpdaterExe").Value!);
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? updaterExe : "mono")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        if (!OperatingSystem.IsWindows()) info.ArgumentList.Add(updaterExe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Output is read to the end before waiting, so a full output pipe can't stall the updater
        // while the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "updater did not finish");
        return (process.ExitCode, output);
    }

    private (int exitCode, string output) RunUpdate() => RunUpdater(Version, _appExe);

    private string Read(string path) => File.ReadAllText(Path.Combine(_appDir, path));

    /// <summary>
    /// Expects exactly one file in logs/, so each run must write a single log.
    /// </summary>
    private string Log() => File.ReadAllText(Directory.GetFiles(Path.Combine(_appDir, "logs")).Single());

    private bool AppStarted()
    {
        // The app is started asynchronously; give it a moment to leave its mark.
        for (int i = 0; i < 50 && !File.Exists(_startedMarker); i++)
            Thread.Sleep(100);
        return File.Exists(_startedMarker);
    }

    [Fact]
    public void GoodUpdate_ReplacesBacksUpAddsSkipsAndStartsApp()
    {
        Installed("changed.txt", "old");
        Installed("same.txt", "same");
        Installed("updater/helper.dll", "installed helper");
        Entry("changed.txt", "new version");
        Entry("same.txt", "same", staged: false);
        Entry("sub/added.txt", "added");
        Entry("updater/helper.dll", "newer helper", staged: false);

        var (exitCode, _) = RunUpdate();

        Assert.Equal(0, exitCode);
        Assert.Equal("new version", Read("changed.txt"));
        Assert.Equal("same", Read("same.txt"));
        Assert.Equal("added", Read("sub/added.txt"));
        Assert.Equal("installed helper", Read("updater/helper.dll"));
        string backup = Directory.GetDirectories(Path.Combine(_appDir, "backup")).Single();
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "changed.txt")));
        Assert.False(File.Exists(Path.Combine(backup, "same.txt")));
        Assert.True(AppStarted());
    }

    [Fact]
    public void StagedFileWithWrongHash_FailsWithoutTouchingInstalledFiles()
    {
        Installed("changed.txt", "old");
        Entry("changed.txt", "new version", stagedContent: "NEW VERSION");

        var (exitCode, _) = RunUpdate();

        Assert.Equal(3, exitCode);
        Assert.Equal("old", Read("changed.txt"));
        Assert.False(Directory.Exists(Path.Combine(_appDir, "backup")));
        Assert.Contains("changed.txt", Log());
        Assert.True(AppStarted());
    }

    [Fact]
    public void NoArguments_PrintsUsage()
    {
        var (exitCode, output) = RunUpdater();

        Assert.Equal(1, exitCode);
        Assert.Contains("Usage: updater.exe [version] [DrariRex.exe path]", output);
    }

    [Fact]
    public void ManifestPathOutsideAppFolder_IsRefused()
    {
        Entry("../outside.txt", "escaped");

        var (exitCode, _) = RunUpdate();

        Assert.Equal(3, exitCode);
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        Assert.Contains("outside.txt", Log());
    }

    [Fact]
    public void FailureAfterBackup_RestoresTheReplacedFile()
    {
        Installed("changed.txt", "old");
        // A file takes the name of the folder the new file needs.
        Installed("blocked", "a file, not a folder");
        Entry("changed.txt", "new version");
        Entry("blocked/added.txt", "added");

        var (exitCode, _) = RunUpdate();

        Assert.Equal(3, exitCode);
        Assert.Equal("old", Read("changed.txt"));
        Assert.Equal("a file, not a folder", Read("blocked"));
        Assert.True(AppStarted());
    }

    [Fact]
    public void BackupFromAnEarlierRunInTheSameSecond_LeavesTheUpdateWhole()
    {
        Installed("a.txt", "old a");
        Installed("b.txt", "old b");
        Entry("a.txt", "new a");
        Entry("b.txt", "new b");
        // An earlier run's backup of b.txt, under each second-named folder this run could take.
        DateTime now = DateTime.Now;
        // Backup folders are named by second; prefilling 61 of them, from one second before to 59
        // after, covers any second this run could start in, each already holding a b.txt.
        for (int s = -1; s < 60; s++)
        {
            string earlier = Path.Combine(_appDir, "backup", now.AddSeconds(s).ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(earlier);
            File.WriteAllText(Path.Combine(earlier, "b.txt"), "earlier b");
        }

        var (exitCode, _) = RunUpdate();

        Assert.Equal(0, exitCode);
        Assert.Equal("new a", Read("a.txt"));
        Assert.Equal("new b", Read("b.txt"));
        Assert.True(AppStarted());
    }

    [Fact]
    public void AppThatCannotStart_ExitsWith5()
    {
        File.Delete(_appExe);

        var (exitCode, _) = RunUpdate();

        Assert.Equal(5, exitCode);
        Assert.Contains("Kod zakończenia: 5", Log());
    }
}
