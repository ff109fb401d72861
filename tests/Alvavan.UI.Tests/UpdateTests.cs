/*
 * Tests the update path piece by piece: manifest parsing and version ordering, the timing of
 * checks and retries, and where UpdateChecker finds its manifest. They also cover how
 * UpdateService turns a check into dialog states, and how a download is verified against size and
 * SHA-256 from a local HttpListener. Linux staging is tested too: each tar.gz is built on the fly,
 * and a fake OS layer reports versions and moves folders, so no staged program is ever run. Tests
 * that set the process-wide environment variable are kept in one class, and each download or
 * staging test gets its own temporary folder, which it deletes on disposal.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class UpdateManifestTests
{
    [Fact]
    public void Parse_reads_every_field_and_picks_notes_by_language()
    {
        // The leading "v" of "v3.6.1" is expected to be dropped, giving "3.6.1".
        var m = UpdateManifestParser.Parse("""
            { "version": "v3.6.1", "package_url": "https://example.com/a.tar.gz", "package_type": "tar.gz",
              "package_size": 1234, "sha256": "AB", "published_at": "2025-05-01T09:00:00Z",
              "notes": { "en": "- [new] x", "fa": "جدید" } }
            """);
        Assert.Equal(("3.6.1", "https://example.com/a.tar.gz", "tar.gz", 1234L, "AB", "2025-05-01T09:00:00Z"),
            (m.Version, m.PackageUrl, m.PackageType, m.PackageSize, m.Sha256, m.PublishedAt));
        Assert.Equal("جدید", m.NotesFor("fa"));
        // "de" has no notes entry, so the English notes are expected as the fallback.
        Assert.Equal("- [new] x", m.NotesFor("de"));

        var bare = UpdateManifestParser.Parse("""{ "version": "3.6", "package_url": "https://example.com/p" }""");
        // Only version and package_url are required; the rest default to null, 0, or an empty
        // string.
        Assert.Equal((null, 0L, "", ""), (bare.PackageType, bare.PackageSize, bare.Sha256, bare.NotesFor("en")));
    }

    /// <summary>
    /// Each row gives a manifest and a fragment its FormatException message must contain. A
    /// whitespace-only version counts as missing, and a numeric version is refused as not text. A
    /// size given as a string or as a negative number is refused.
    /// </summary>
    [Theory]
    [InlineData("{ nope", "not valid JSON")]
    [InlineData("[1]", "not a JSON object")]
    [InlineData("""{ "package_url": "https://e.com/p" }""", "has no version")]
    [InlineData("""{ "version": "3.6" }""", "has no package_url")]
    [InlineData("""{ "version": " ", "package_url": "https://e.com/p" }""", "has no version")]
    [InlineData("""{ "version": "latest", "package_url": "https://e.com/p" }""", "not a version number")]
    [InlineData("""{ "version": 3.6, "package_url": "https://e.com/p" }""", "version is not text")]
    [InlineData("""{ "version": "3.6", "package_url": "https://e.com/p", "package_size": "10" }""", "package_size")]
    [InlineData("""{ "version": "3.6", "package_url": "https://e.com/p", "package_size": -1 }""", "package_size")]
    [InlineData("""{ "version": "3.6", "package_url": "https://e.com/p", "notes": "x" }""", "notes are not an object")]
    public void Parse_refuses_malformed_manifests_with_a_readable_message(string json, string says)
        => Assert.Contains(says, Assert.Throws<FormatException>(() => UpdateManifestParser.Parse(json)).Message);

    /// <summary>
    /// Numeric parts compare as numbers (3.10 after 3.9), and missing parts count as zero (3.5.0
    /// equals 3.5). A release outranks its own prerelease. Prerelease parts compare numerically
    /// when numeric (beta.10 after beta.9), otherwise as text (rc after beta), and an extra part
    /// wins when the rest is equal. An unparseable input on either side, or five numeric parts,
    /// gives false.
    /// </summary>
    [Theory]
    [InlineData("3.6", "3.5", true)]
    [InlineData("v3.10", "3.9", true)]
    [InlineData("3.5.0", "3.5", false)]
    [InlineData("3.5", "3.5.1", false)]
    [InlineData("3.6", "3.6-beta.1", true)]
    [InlineData("3.6-beta.1", "3.6", false)]
    [InlineData("3.6-beta.10", "3.6-beta.9", true)]
    [InlineData("3.6-rc", "3.6-beta", true)]
    [InlineData("3.6-beta.1.x", "3.6-beta.1", true)]
    [InlineData("garbage", "3.5", false)]
    [InlineData("3.6", "", false)]
    [InlineData("1.2.3.4.5", "1.0", false)]
    public void IsNewer_orders_numbers_then_prerelease_labels(string candidate, string current, bool newer)
        => Assert.Equal(newer, VersionCompare.IsNewer(candidate, current));
}

public class UpdateScheduleTests
{
    /// <summary>
    /// A fixed UTC clock lets Ago build round-trip ("O") timestamps a set number of hours before
    /// it.
    /// </summary>
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private static string Ago(double hours) => Now.AddHours(-hours).ToString("O");

    [Fact]
    public void ShouldAttempt_waits_an_interval_after_a_check_and_a_growing_delay_after_failures()
    {
        // Empty timestamps mean no check has happened yet, so an attempt is due.
        Assert.True(UpdateCheckSchedule.ShouldAttempt("", "", 0, Now, 7));
        Assert.False(UpdateCheckSchedule.ShouldAttempt(Ago(1), Ago(1), 0, Now, 7));
        Assert.True(UpdateCheckSchedule.ShouldAttempt(Ago(27), Ago(27), 0, Now, 7));
        // A check time in the future (clock set back) counts as never.
        Assert.True(UpdateCheckSchedule.ShouldAttempt(Now.AddHours(5).ToString("O"), "", 0, Now, 7));
        // After failures the last attempt holds off the next one for RetryDelay (+-10%).
        Assert.False(UpdateCheckSchedule.ShouldAttempt("", Ago(0.2), 1, Now, 7));
        Assert.True(UpdateCheckSchedule.ShouldAttempt("", Ago(0.3), 1, Now, 7));
        // With four failures the delay has doubled to 120 minutes, ±10% being 108 to 132: 90
        // minutes waits, and 150 goes.
        Assert.False(UpdateCheckSchedule.ShouldAttempt("", Ago(1.5), 4, Now, 7));
        Assert.True(UpdateCheckSchedule.ShouldAttempt("", Ago(2.5), 4, Now, 7));
        // Without failures the attempt time is not a gate.
        Assert.True(UpdateCheckSchedule.ShouldAttempt("", Ago(0.1), 0, Now, 7));
    }

    [Fact]
    public void RetryDelay_doubles_up_to_its_cap_and_jitter_stays_within_ten_percent()
    {
        Assert.Equal(TimeSpan.Zero, UpdateCheckSchedule.RetryDelay(0));
        Assert.Equal(TimeSpan.FromMinutes(15), UpdateCheckSchedule.RetryDelay(1));
        Assert.Equal(TimeSpan.FromMinutes(60), UpdateCheckSchedule.RetryDelay(3));
        // A huge failure count still lands on the 12-hour cap rather than overflowing.
        Assert.Equal(TimeSpan.FromHours(12), UpdateCheckSchedule.RetryDelay(1000));
        // The extreme seeds show that jitter stays within ±10%, and that the same seed always
        // yields the same value.
        foreach (var seed in new[] { int.MinValue, -1, 0, 999, int.MaxValue })
        {
            var j = UpdateCheckSchedule.Jittered(TimeSpan.FromHours(10), seed);
            Assert.InRange(j, TimeSpan.FromHours(9), TimeSpan.FromHours(11));
            Assert.Equal(j, UpdateCheckSchedule.Jittered(TimeSpan.FromHours(10), seed));
        }
    }
}

/// <summary>The env-var source is process-wide, so every test that touches it lives here.</summary>
public class UpdateCheckTests
{
    /// <summary>
    /// Version 9.0 is newer than the "3.5" each checker below is built with.
    /// </summary>
    private const string Newer = """{ "version": "9.0", "package_url": "https://example.com/p.tar.gz" }""";

    /// <summary>
    /// The fake fetch records every URL it is asked for and returns Newer unless a fetch is
    /// supplied; `local` stands for the local manifest source. The finally block clears the
    /// variable so it cannot leak into other tests.
    /// </summary>
    private static async Task<(UpdateCheckResult Result, List<string> Fetched)> Check(string? envUrl, string? local,
        Func<string, Task<string>>? fetch = null)
    {
        var fetched = new List<string>();
        Environment.SetEnvironmentVariable("ALVAVAN_UPDATE_URL", envUrl);
        try
        {
            var checker = new UpdateChecker(url => { fetched.Add(url); return fetch?.Invoke(url) ?? Task.FromResult(Newer); },
                () => local, currentVersion: "3.5");
            return (await checker.CheckAsync(), fetched);
        }
        finally { Environment.SetEnvironmentVariable("ALVAVAN_UPDATE_URL", null); }
    }

    [Fact]
    public async Task Source_order_is_env_url_over_https_then_local_file_then_not_configured()
    {
        // An https URL wins: only it is fetched, and the local "1.0" manifest is ignored.
        var (env, fetched) = await Check("https://feed.example/m.json", """{ "version": "1.0", "package_url": "x" }""");
        Assert.Equal(["https://feed.example/m.json"], fetched);
        Assert.True(env.UpdateAvailable);

        // A plain-http URL is refused outright: nothing is fetched, and the local manifest is not
        // used as a fallback.
        var (plain, none) = await Check("http://feed.example/m.json", Newer);
        Assert.Equal("the update manifest URL must be https", plain.Status);
        Assert.Empty(none);

        // A whitespace-only variable counts as unset, so the local manifest is read.
        var (local, _) = await Check(" ", Newer);
        Assert.Equal(("9.0", true), (local.Manifest!.Version, local.UpdateAvailable));

        var (nothing, _) = await Check(null, null);
        Assert.Equal(UpdateChecker.NotConfigured, nothing.Status);

        // An UpdateFeedUnavailableException from the fetch maps to the FeedNotAvailable status
        // rather than escaping.
        var (gone, _) = await Check("https://feed.example/m.json", null, _ => throw new UpdateFeedUnavailableException());
        Assert.Equal(UpdateChecker.FeedNotAvailable, gone.Status);
        var (broken, _) = await Check(null, "{");
        Assert.Equal("the update manifest is not valid JSON", broken.Status);
    }

    [Fact]
    public async Task Service_check_maps_the_feed_to_the_dialog_states()
    {
        // The fetch is never configured here, since no URL is set, so the local manifest alone
        // decides the state.
        async Task<ProviderCheck> Run(string? local) =>
            await new UpdateService(new UpdateChecker(_ => Task.FromResult(""), () => local, currentVersion: "3.5"), Path.GetTempPath())
                .CheckAsync(CancellationToken.None);

        var offer = await Run(Newer);
        Assert.Equal((UpdateState.UpdateAvailable, "9.0"), (offer.State, offer.Manifest?.Version));
        Assert.Equal(UpdateState.UpToDate, (await Run("""{ "version": "3.5", "package_url": "x" }""")).State);
        var none = await Run(null);
        // Not being configured surfaces as Failed with the code "not_configured", while a parse
        // error gives no SafeDetail at all.
        Assert.Equal((UpdateState.Failed, "not_configured"), (none.State, none.SafeDetail));
        Assert.Null((await Run("{")).SafeDetail);
    }
}

public sealed class UpdateDownloadTests : IDisposable
{
    /// <summary>
    /// The package is 200,000 random bytes, and Hash is its lowercase hex SHA-256.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(200_000);
    private static readonly string Hash = Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant();
    /// <summary>
    /// xUnit builds a new instance for each test, so each one gets its own folder and server, both
    /// released in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alvavan-upd-").FullName;
    private readonly HttpListener _server = new();
    private readonly string _base;

    public UpdateDownloadTests()
    {
        _base = $"http://127.0.0.1:{FeedbackTests.LocalServer.FreePort()}/";
        _server.Prefixes.Add(_base);
        _server.Start();
        // The fire-and-forget loop serves the package, with its Content-Length, for any path
        // ending in pkg.tar.gz, and answers 404 otherwise; it ends once Dispose closes the
        // listener.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var ctx = await _server.GetContextAsync();
                if (ctx.Request.Url!.AbsolutePath.EndsWith("pkg.tar.gz"))
                {
                    ctx.Response.ContentLength64 = Package.Length;
                    await ctx.Response.OutputStream.WriteAsync(Package);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Builds a "3.6" manifest pointing at the local server, so a kept package is expected under
    /// _dir/3.6.
    /// </summary>
    private Task<PackageDownloadResult> Download(string file, long size, string sha, IProgress<UpdateDownloadProgress>? progress = null) =>
        new UpdateService(new UpdateChecker(), _dir).DownloadAsync(
            new UpdateManifest("3.6", _base + file, "tar.gz", size, sha), CancellationToken.None, progress);

    [Fact]
    public async Task A_package_matching_size_and_hash_is_kept()
    {
        var reports = new List<UpdateDownloadProgress>();
        var result = await Download("pkg.tar.gz", Package.Length, Hash, new SyncProgress(reports.Add));
        Assert.True(result.Ok && result.HashVerified);
        Assert.Equal(Path.Combine(_dir, "3.6", "pkg.tar.gz"), result.PackagePath);
        Assert.Equal(Package, File.ReadAllBytes(result.PackagePath));
        // SyncProgress collects reports synchronously, whereas Progress<T> posts them later. The
        // last report must show the full length and a fraction of 1.0.
        Assert.Equal((Package.Length, 1.0), (reports[^1].Downloaded, reports[^1].Fraction));
    }

    /// <summary>
    /// The rows are: right size with an all-zero hash; a declared size 1,000 bytes too big; and a
    /// path the server answers with 404.
    /// </summary>
    [Theory]
    [InlineData("pkg.tar.gz", 0, true, "hash_mismatch")]
    [InlineData("pkg.tar.gz", 1000, false, "size_mismatch")]
    [InlineData("missing.tar.gz", 0, false, "not_found")]
    public async Task A_package_of_another_hash_or_size_is_refused_and_not_written(string file, int sizeDelta, bool badHash, string code)
    {
        var result = await Download(file, Package.Length + sizeDelta, badHash ? new string('0', 64) : Hash);
        Assert.Equal((false, false, code), (result.Ok, result.HashVerified, result.SafeCode));
        // Only files are checked, so empty folders may remain, but no bytes of a refused package
        // may.
        Assert.DoesNotContain(Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories), File.Exists);
    }

    [Fact]
    public async Task Without_a_declared_size_the_hash_still_decides()
    {
        // A declared size of 0 means none, and the matching hash alone accepts the package.
        Assert.True((await Download("pkg.tar.gz", 0, Hash)).Ok);
    }

    private sealed class SyncProgress(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxUpdatePackageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alvavan-inst-").FullName;
    /// <summary>
    /// Each use builds a fresh LinuxInstall over the same root, whose versions/3.5 folder the
    /// constructor creates.
    /// </summary>
    private LinuxInstall Install => new(_root, "3.5", "3.5");

    public LinuxUpdatePackageTests() => Directory.CreateDirectory(_root + "/versions/3.5");
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A tar.gz of the given entries (name, content; null content = a symlink).</summary>
    private string Pack(params (string Name, byte[]? Data)[] entries)
    {
        var path = _root + "/pkg.tar.gz";
        // The nested usings close the tar writer, gzip stream and file before the path is
        // returned, so the archive on disk is complete; each call overwrites the previous
        // pkg.tar.gz.
        using (var file = File.Create(path))
        using (var gz = new GZipStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
        {
            foreach (var (name, data) in entries)
            {
                if (data is null)
                {
                    tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, name) { LinkName = "/bin/sh" });
                    continue;
                }
                // Files are packed readable by their owner only, so any execute bit found after
                // staging was set by the applier.
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data), Mode = UnixFileMode.UserRead });
            }
        }
        return path;
    }

    /// <summary>
    /// Only the magic, two fixed ident bytes and the machine field at offset 18 are written, in
    /// host byte order; the rest of the 64 bytes stay zero.
    /// </summary>
    private static byte[] Elf(ushort machine)
    {
        var header = new byte[64];
        "\u007fELF"u8.CopyTo(header);
        header[4] = 2;
        header[5] = 1;
        BitConverter.TryWriteBytes(header.AsSpan(18), machine);
        return header;
    }

    /// <summary>
    /// Pairs every path in RequiredExecutables with a header carrying the given machine value.
    /// </summary>
    private static (string, byte[]?)[] Programs(ushort machine) =>
        LinuxUpdateApplier.RequiredExecutables.Select(rel => (rel, (byte[]?)Elf(machine))).ToArray();

    /// <summary>
    /// Unless a test passes its own hash, the hash is computed from the package itself, so only the
    /// fault under test can make staging fail.
    /// </summary>
    private LinuxUpdateError Stage(string package, string? sha = null, ILinuxUpdateOs? os = null, string version = "3.6") =>
        new LinuxUpdateApplier(os).Stage(Install, package, sha ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))), version);

    private string[] Left() => Directory.GetDirectories(_root + "/versions").Select(Path.GetFileName).ToArray()!;

    [Fact]
    public void A_good_package_is_checked_run_and_moved_into_its_version_folder()
    {
        // Uses the host's expected machine value, or 62 when the applier reports none.
        var machine = LinuxUpdateApplier.ExpectedElfMachine() ?? 62;
        Assert.Equal(LinuxUpdateError.None, Stage(Pack(Programs(machine)), os: new SelfCheckOs("3.6")));
        Assert.Equal(machine, LinuxUpdateApplier.ElfMachine(_root + "/versions/3.6/ui/alvavan-ui"));
        Assert.True(File.GetUnixFileMode(_root + "/versions/3.6/pdmd").HasFlag(UnixFileMode.UserExecute));
        // The binaries report 3.7 while 3.8 is being staged, so the self-check must fail.
        Assert.Equal(LinuxUpdateError.SelfCheckFailed, Stage(Pack(Programs(machine)), os: new SelfCheckOs("3.7"), version: "3.8"));
    }

    [Fact]
    public void Bad_packages_are_refused_and_leave_no_staging_behind()
    {
        var machine = LinuxUpdateApplier.ExpectedElfMachine() ?? 62;
        var good = Programs(machine);
        Assert.Equal(LinuxUpdateError.HashMismatch, Stage(Pack(good), sha: new string('a', 64)));
        // Dropping the first required executable yields MissingFile.
        Assert.Equal(LinuxUpdateError.MissingFile, Stage(Pack(good[1..])));
        if (LinuxUpdateApplier.ExpectedElfMachine() is not null)
            Assert.Equal(LinuxUpdateError.WrongArchitecture, Stage(Pack(Programs(machine == 62 ? (ushort)183 : (ushort)62))));
        // An entry escaping the root, a symlink entry, or a duplicate name each yields Io.
        Assert.Equal(LinuxUpdateError.Io, Stage(Pack([.. good, ("../evil", [1])])));
        Assert.Equal(LinuxUpdateError.Io, Stage(Pack([.. good, ("lib/link", null)])));
        Assert.Equal(LinuxUpdateError.Io, Stage(Pack([.. good, (good[0].Item1, [1])])));
        Assert.Equal(LinuxUpdateError.BadVersion, Stage(Pack(good), version: "3.6/.."));
        // After every refusal only the original 3.5 folder is left, nothing was written outside
        // the root, and a non-ELF file reads as having no machine.
        Assert.Equal(["3.5"], Left());
        Assert.False(File.Exists(_root + "/evil"));
        Assert.Null(LinuxUpdateApplier.ElfMachine(_root + "/pkg.tar.gz"));
    }

    /// <summary>Runs no program: each staged binary "reports" the given version.</summary>
    private sealed class SelfCheckOs(string version) : ILinuxUpdateOs
    {
        /// <summary>
        /// The main program, whose path ends in "/alvavan", answers in a labelled format, and every
        /// other program prints the bare version. Rename really moves the folder, and every other
        /// member throws, so staging that reached them would fail the test.
        /// </summary>
        public (bool Started, int ExitCode, string StdOut) Run(string exe, IReadOnlyList<string> args, TimeSpan timeout) =>
            (true, 0, exe.EndsWith("/alvavan") ? "ALVAVAN version: " + version : version + "\n");
        public bool Rename(string from, string to) { Directory.Move(from, to); return true; }
        public int CurrentProcessId => throw new NotSupportedException();
        public void CreateSymlink(string linkPath, string target) => throw new NotSupportedException();
        public int? StartDetached(string exe, IReadOnlyList<string> args) => throw new NotSupportedException();
        public string? ProcessName(int pid) => throw new NotSupportedException();
        public string? ProcessExe(int pid) => throw new NotSupportedException();
        public void Kill(int pid) => throw new NotSupportedException();
        public bool IsRunning(int pid) => throw new NotSupportedException();
        public bool Terminate(int pid) => throw new NotSupportedException();
        public bool IsLockHeld(string path) => throw new NotSupportedException();
        public string? ReadUnlocked(string path) => throw new NotSupportedException();
        public void Sleep(TimeSpan delay) => throw new NotSupportedException();
    }
}
