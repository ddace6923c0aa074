/*
 * Checks the self-update pipeline in the order it runs. A decision is made from feed JSON, then
 * the package is downloaded and hashed, extracted into staging, and staged and committed as file
 * swaps. Finally UpdateApply.Execute ties the swap to waiting on the old process and relaunching.
 * Each test works in its own temp directory, which Dispose deletes. FakeIo replaces the process,
 * mutex and launch calls so Execute runs without touching real processes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Countdown.Native;

namespace Countdown.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string Sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
    private static readonly Uri Feed = new("https://example.test/update/version.json");
    private static readonly Version Win10 = new(10, 0, 19045);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory and tests
    /// never share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("update-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The double dollar keeps single braces as literal JSON, while double braces mark the
    /// interpolated values.
    /// </summary>
    private static string FeedJson(string version, string package = "pkg.zip", string sha = Sha, string minOs = "10.0") =>
        $$"""{"version":"{{version}}","package":"{{package}}","sha256":"{{sha}}","notes":"n","minOs":"{{minOs}}"}""";

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // Feed decisions

    [Fact]
    public void NewerFeedIsAvailableWithPackageResolvedAgainstFeed()
    {
        // A relative package name resolves against the feed URL's folder, so pkg.zip lands beside
        // version.json.
        var decision = UpdateFeed.Decide(FeedJson("1.2.0"), Feed, "1.1.9", Win10);
        Assert.Equal(UpdateKind.Available, decision.Kind);
        Assert.Equal("https://example.test/update/pkg.zip", decision.Package);
        Assert.Equal(Sha, decision.Sha256);
    }

    [Theory]
    [InlineData("1.2.0", "1.2.0")]
    [InlineData("1.2", "1.2.0.0")]
    [InlineData("1.1.0", "1.2.0")]
    public void SameOrOlderFeedIsCurrent(string feed, string installed)
    {
        Assert.Equal(UpdateKind.Current, UpdateFeed.Decide(FeedJson(feed), Feed, installed, Win10).Kind);
    }

    [Fact]
    public void NewerFeedNeedingNewerOsIsUnsupported()
    {
        // minOs 10.0.22000 is above the 10.0.19045 passed as the running OS, so the newer version
        // gets a message but no package.
        var decision = UpdateFeed.Decide(FeedJson("2.0.0", minOs: "10.0.22000"), Feed, "1.0.0", Win10);
        Assert.Equal(UpdateKind.Unsupported, decision.Kind);
        Assert.Null(decision.Package);
        Assert.False(string.IsNullOrWhiteSpace(decision.Message));
    }

    /// <summary>
    /// Rows cover non-JSON, a feed without a version, and a feed with a three-character sha256 and
    /// no notes or minOs. All throw UpdateException rather than returning a decision.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"package":"pkg.zip"}""")]
    [InlineData("""{"version":"2.0.0","package":"pkg.zip","sha256":"abc"}""")]
    public void MalformedFeedThrows(string json)
    {
        Assert.Throws<UpdateException>(() => UpdateFeed.Decide(json, Feed, "1.0.0", Win10));
    }

    // Hash mismatch

    [Fact]
    public async Task HashMismatchLeavesNoPackageOrStaging()
    {
        // The probe finds a free port and is stopped first, so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request with a fixed body, whatever path is asked for.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = "abcd"u8.ToArray();
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var feed = new Uri($"http://127.0.0.1:{port}/version.json");
        var decision = UpdateFeed.Decide(FeedJson("9.0.0"), feed, "1.0.0", Win10);
        using var client = new UpdateClient();

        await Assert.ThrowsAsync<UpdateException>(() =>
            UpdateCoordinator.DownloadAsync(client, feed, decision, _dir, null, CancellationToken.None));
        await serve;
        // An empty temp directory shows the failed download left neither a package file nor a
        // staging folder behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
    }

    // Unsafe zip entry

    [Theory]
    [InlineData("../evil.dll")]
    [InlineData("sub/../../evil.dll")]
    [InlineData("..\\evil.dll")]
    public void ZipEntryLeavingStagingIsRejected(string entry)
    {
        // Each archive holds a normal exe entry plus one whose path climbs out of staging, using
        // slash or backslash.
        var zip = Path.Combine(_dir, "package.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("Countdown.Native.exe").Open())) writer.Write("exe");
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("evil");
        }

        Assert.Throws<UpdateException>(() => UpdateZip.Extract(zip, Path.Combine(_dir, "updates", "staging")));
        // Checking both parent folders shows nothing was written outside staging before the throw.
        Assert.False(File.Exists(Path.Combine(_dir, "evil.dll")));
        Assert.False(File.Exists(Path.Combine(_dir, "updates", "evil.dll")));
    }

    // Stage, commit and rollback

    [Fact]
    public void StageThenCommitReplacesFilesAndKeepsBackups()
    {
        // The target is named differently from the staged Countdown.Native.exe, yet it receives
        // the new exe, so staging maps that file onto the target path.
        var target = Write("app/倒计时.exe", "old exe");
        Write("staging/Countdown.Native.exe", "new exe");
        Write("staging/lib/extra.dll", "new dll");
        var staging = Path.Combine(_dir, "staging");
        var app = Path.Combine(_dir, "app");

        var staged = UpdateSwap.Stage(staging, app, target, UpdateZip.FromDirectory(staging));
        // Stage alone leaves the live files untouched; only Commit swaps them.
        Assert.Equal("old exe", File.ReadAllText(target));
        UpdateSwap.Commit(staged);

        Assert.Equal("new exe", File.ReadAllText(target));
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(app, "lib", "extra.dll")));
        // The old target is kept with the .4018bak suffix, and no .new.4018bak temporaries remain
        // after a successful commit.
        Assert.Equal("old exe", File.ReadAllText(target + ".4018bak"));
        Assert.Empty(Directory.GetFiles(app, "*.new.4018bak", SearchOption.AllDirectories));
    }

    [Fact]
    public void FailedCommitRollsBackEveryFile()
    {
        var target = Write("app/Countdown.Native.exe", "old exe");
        Write("app/a.dll", "old a");
        Write("staging/Countdown.Native.exe", "new exe");
        Write("staging/a.dll", "new a");
        Write("staging/b.dll", "new b");
        var staging = Path.Combine(_dir, "staging");
        var app = Path.Combine(_dir, "app");
        var staged = UpdateSwap.Stage(staging, app, target, UpdateZip.FromDirectory(staging));
        // Removing the last staged file makes Commit fail partway, after earlier files may already
        // be swapped. That shows every file is restored.
        File.Delete(staged[^1].Staged);

        var error = Assert.Throws<UpdateException>(() => UpdateSwap.Commit(staged));

        Assert.Contains("当前版本未改动", error.Message);
        Assert.Equal("old exe", File.ReadAllText(target));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(app, "a.dll")));
        // Two files means b.dll, which had no old copy, was removed, and no backups remain in app.
        Assert.Equal(2, Directory.GetFiles(app).Length);
    }

    // UpdateApply.Execute

    private sealed class FakeIo : IUpdateApplyIo
    {
        /// <summary>
        /// Exited controls what WaitForProcessExit reports; Mutex and Relaunched record what
        /// Execute passed in.
        /// </summary>
        public bool Exited = true;
        public string? Mutex;
        public string? Relaunched;
        public bool WaitForProcessExit(int pid, TimeSpan timeout) => Exited;
        public bool WaitForMutex(string name, TimeSpan timeout) { Mutex = name; return true; }
        public void Relaunch(string exe) => Relaunched = exe;
    }

    private UpdatePlanFile Plan()
    {
        var target = Write("app/Countdown.Native.exe", "old exe");
        Write("staging/Countdown.Native.exe", "new exe");
        return new UpdatePlanFile { PlanVersion = 1, Pid = 4242, TargetExe = target, PayloadDir = Path.Combine(_dir, "staging") };
    }

    [Fact]
    public void ExecuteWaitsForTheAppMutexSwapsAndRelaunches()
    {
        var plan = Plan();
        var io = new FakeIo();

        var outcome = UpdateApply.Execute(plan, io);

        Assert.True(outcome.Ok);
        // Execute must wait on a fixed Local mutex name and relaunch the target exe once the swap
        // is done.
        Assert.Equal("Local\\LORDAVIO-melratix-COUNTDOWN-001", io.Mutex);
        Assert.Equal(plan.TargetExe, io.Relaunched);
        Assert.Equal("new exe", File.ReadAllText(plan.TargetExe));
    }

    [Fact]
    public void ExecuteLeavesCurrentVersionWhenOldProcessStaysAlive()
    {
        var plan = Plan();
        var io = new FakeIo { Exited = false };

        var outcome = UpdateApply.Execute(plan, io);

        // When the old process won't exit, Execute fails with Intact true and relaunches nothing.
        // Only the original exe is left in the app folder.
        Assert.False(outcome.Ok);
        Assert.True(outcome.Intact);
        Assert.Null(io.Relaunched);
        Assert.Equal("old exe", File.ReadAllText(plan.TargetExe));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(plan.TargetExe)!));
    }
}
