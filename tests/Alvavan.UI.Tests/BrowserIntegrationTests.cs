/*
 * Runs native-messaging integration against a scratch installed layout and a temporary HOME. The
 * repair service writes host manifests, the checker reads them back, and the maintenance-mode
 * entry points unregister them and run repair again. Every environment change goes through SetEnv,
 * which keeps the earlier value so Dispose can restore it before deleting the scratch root. The
 * Linux-only tests return at once on other systems. The remaining tests drive the first-run
 * wizard's verify and repair commands through injected delegates, map signal combinations to a
 * verdict, and check how DistributionDetector picks a distribution kind.
 */
using System.Text.Json;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>These tests point HOME and TMPDIR at a scratch folder, so nothing runs beside them.</summary>
[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public class ProcessEnvironment { }

/// <summary>
/// Joins the collection that runs without parallelism, because these tests change process-wide
/// variables such as HOME and TMPDIR that any test running beside them would read.
/// </summary>
[Collection(nameof(ProcessEnvironment))]
public class BrowserIntegrationTests : IDisposable
{
    /// <summary>
    /// A unique scratch folder for each test instance. Nothing exists on disk until Touch or a test
    /// writes under it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "alvavan-bi-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the value each changed variable had before the test, keyed by name. A null value means
    /// the variable was unset, and Dispose unsets it again.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new();

    private void SetEnv(string name, string? value)
    {
        // Only the first change of a name records a value, so a later SetEnv in the same test
        // cannot replace the value Dispose must put back.
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        // Variables are restored before the folder they pointed into is deleted.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private static void Touch(string path)
    {
        // File.WriteAllText does not create missing folders, so the parent chain is created first.
        // The files themselves are written empty.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
    }

    /// <summary>An installed layout (the host beside pdmd, the UI in ui/) and a scratch HOME with
    /// Chrome in it; returns the UI's folder.</summary>
    private string InstalledLayout()
    {
        // For a root of /tmp/alvavan-bi-X, the host and pdmd go in /tmp/alvavan-bi-X/app, and the
        // method returns /tmp/alvavan-bi-X/app/ui/.
        var app = Path.Combine(_root, "app");
        var home = Path.Combine(_root, "home");
        Touch(Path.Combine(app, "alvavan-native-host"));
        Touch(Path.Combine(app, "pdmd"));
        Touch(Path.Combine(app, "ui", "alvavan-ui"));
        // The Local State file under HOME is what puts Chrome in the scratch home.
        Touch(Path.Combine(home, ".config", "google-chrome", "Local State"));
        SetEnv("HOME", home);
        // Clears XDG_CONFIG_HOME and SNAP so that no config-folder override or snap context from
        // the test runner reaches the code under test.
        SetEnv("XDG_CONFIG_HOME", null);
        SetEnv("SNAP", null);
        // Returned with a trailing slash, in the form the repair, checker and wizard calls below
        // receive the UI folder.
        return Path.Combine(app, "ui") + "/";
    }

    [Fact]
    public void Repair_writes_the_manifests_in_home_the_check_reads_them_and_unregister_removes_them()
    {
        // The manifest paths checked here are Linux user paths, so on any other system the test
        // ends without asserting anything.
        if (!OperatingSystem.IsLinux()) return;
        var ui = InstalledLayout();
        var (app, home) = (Path.Combine(_root, "app"), Path.Combine(_root, "home"));
        // profiles.ini puts Firefox in the home as well, so the later asserts expect manifests for
        // both browsers.
        Touch(Path.Combine(home, ".mozilla", "firefox", "profiles.ini"));
        // The layout then lies outside the temp root.
        SetEnv("TMPDIR", Path.Combine(_root, "tmp"));
        // The per-user manifest paths for Chrome and Firefox, both named after the host
        // com.alvavan.native_host.
        var chrome = Path.Combine(home, ".config/google-chrome/NativeMessagingHosts/com.alvavan.native_host.json");
        var firefox = Path.Combine(home, ".mozilla/native-messaging-hosts/com.alvavan.native_host.json");

        // A release build refuses while the extension ids are placeholders.
        Assert.Equal(RepairOutcome.Failed,
            NativeHostRepairService.Repair(DistributionKind.Direct, ui, null, null, null).Outcome);
        // The refused Direct repair must leave no Chrome manifest behind.
        Assert.False(File.Exists(chrome));

        // The Test kind is accepted. The Firefox manifest it writes points at the host in app, one
        // folder above the ui folder it was given.
        var report = NativeHostRepairService.Repair(DistributionKind.Test, ui, null, null, null);
        Assert.Equal(RepairOutcome.Succeeded, report.Outcome);
        using (var doc = JsonDocument.Parse(File.ReadAllText(firefox)))
        {
            Assert.Equal(Path.Combine(app, "alvavan-native-host"), doc.RootElement.GetProperty("path").GetString());
            // Firefox's manifest lists extensions under allowed_extensions, which is the key
            // checked here.
            Assert.True(doc.RootElement.TryGetProperty("allowed_extensions", out _));
        }

        // The check sees both manifests; Chrome's lets no extension in while its ids are placeholders.
        var rows = BrowserIntegrationChecker.ReadRegistration(ui).Browsers.ToDictionary(r => r.Browser);
        // HkcuPresent is the per-user registration flag. Here it is set by the manifest found
        // under HOME.
        Assert.True(rows["Chrome"].HkcuPresent);
        Assert.Equal("manifest_problem:no_allowed_extension", rows["Chrome"].Detail);
        // Firefox's manifest passes the check, unlike Chrome's.
        Assert.Equal("ok", rows["Firefox"].Detail);

        // TryRunMaintenanceMode returns true for an argument it handles and puts the exit code in
        // code. Unregistering deletes both manifests.
        Assert.True(Program.TryRunMaintenanceMode(["--unregister-browser-integration"], out var code));
        Assert.Equal(0, code);
        Assert.False(File.Exists(chrome));
        Assert.False(File.Exists(firefox));

        // From the test's own folder no host program is found: the failure exit code, nothing written.
        Assert.True(Program.TryRunMaintenanceMode(["--repair-browser-integration"], out code));
        // Exit code 1 is the failure result, and the next assert shows that nothing was written.
        Assert.Equal(1, code);
        Assert.False(File.Exists(chrome));
        // --demo is not a maintenance argument, so the method returns false.
        Assert.False(Program.TryRunMaintenanceMode(["--demo"], out _));
    }

    [Fact]
    public async Task Registering_refuses_an_empty_extension_id_and_writes_nothing()
    {
        // Like the repair test, this one only runs on Linux.
        if (!OperatingSystem.IsLinux()) return;
        // Chrome in a scratch home; the host beside the test's own program for this test only.
        var home = Path.Combine(_root, "home");
        Touch(Path.Combine(home, ".config", "google-chrome", "Local State"));
        SetEnv("HOME", home);
        SetEnv("XDG_CONFIG_HOME", null);
        SetEnv("SNAP", null);
        SetEnv("TMPDIR", Path.Combine(_root, "tmp"));
        var chrome = Path.Combine(home, ".config/google-chrome/NativeMessagingHosts/com.alvavan.native_host.json");
        // RegisterForUserAsync looks for the host beside the running program. The finally deletes
        // this file so the test's own folder is again without a host, which the repair test's
        // failure case expects.
        var host = Path.Combine(AppContext.BaseDirectory, "alvavan-native-host");
        Touch(host);
        try
        {
            // An empty extension id fails and writes no manifest.
            Assert.False((await new BrowserRegistrar().RegisterForUserAsync("")).Success);
            Assert.False(File.Exists(chrome));

            var id = new string('a', 32);
            Assert.True((await new BrowserRegistrar().RegisterForUserAsync(id)).Success);
            Assert.Contains($"chrome-extension://{id}/", File.ReadAllText(chrome));
        }
        finally
        {
            File.Delete(host);
        }
    }

    [Fact]
    public async Task Wizard_verify_finds_no_registration_and_after_repair_finds_it_with_the_engine_running()
    {
        if (!OperatingSystem.IsLinux()) return;
        // Starts an engine for the wizard's self-test and daemon checks to query. The using
        // statement disposes it when the test ends.
        using var daemon = new StandInDaemon();
        var ui = InstalledLayout();

        // The checks App.OpenFirstRunWizard gives the wizard, on this layout and the test's engine.
        // TMPDIR stays: the process's pipes are found under it. The repair is told another temp root.
        async Task<BrowserIntegrationSignals> Check() =>
            (await new BrowserIntegrationChecker(daemon.Client()).CheckAsync(new BrowserIntegrationSignals())).Signals;
        // The delegates are, in order: inspection of the installed layout, the self-test check,
        // the engine-connected check, and repair. Each check creates a new checker against the
        // test's engine.
        var vm = new FirstRunViewModel(BrowserDetector.Detect(),
            () => Task.Run(() => NativeHostRepairService.InspectLinux(DistributionKind.Test, ui)),
            async () => (await Check()).SelfTestPassed,
            async () => (await Check()).DaemonConnected,
            () => Task.Run(() => NativeHostRepairService.Repair(DistributionKind.Test, ui, null, null, Path.Combine(_root, "tmp")).Outcome
                == RepairOutcome.Succeeded),
            isPersian: false);
        // Joins the marks of the verify rows in order and polls every 20 ms for up to 15 seconds.
        // On timeout, the assert message shows the marks reached so far.
        async Task UntilMarks(string marks)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (string.Concat(vm.VerifyRows.Select(r => r.Mark)) != marks)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out: " + string.Concat(vm.VerifyRows.Select(r => r.Mark)));
                await Task.Delay(20);
            }
        }

        // Chrome is detected from the Local State file InstalledLayout wrote.
        Assert.True(vm.Browsers.Chrome);
        // Rows: registration, connector (the engine has not heard from it), engine.
        vm.VerifyCommand.Execute(null);
        await UntilMarks("✗✗✓");
        // A failed registration row is what makes the wizard offer repair.
        Assert.True(vm.ShowRepair);

        vm.RepairCommand.Execute(null);
        // After repair only the registration row changes to ✓. No host has talked to the engine
        // yet, so the connector row stays ✗ and IsConnected stays false.
        await UntilMarks("✓✗✓");
        Assert.False(vm.IsConnected);
        vm.Detach();
    }

    [AvaloniaFact]
    public async Task Wizard_repair_checks_again_on_the_ui_thread_and_stays_busy_until_the_check_ends()
    {
        // The repair and the check end on a worker thread, as App's Task.Run does, when the test
        // lets them; their awaits then go on on that thread.
        var repaired = new TaskCompletionSource<bool>();
        // Both tasks stay pending until the test completes them, each from a worker thread.
        var inspected = new TaskCompletionSource<RegistrationInspection>();
        // Collects the names of properties raised off the UI thread. The lock guards against adds
        // coming from several workers.
        var offUiThread = new List<string?>();
        var vm = new FirstRunViewModel(new DetectedBrowsers(true, false, false), () => inspected.Task,
            () => Task.FromResult(true), () => Task.FromResult(true), () => repaired.Task,
            dispatch: a => Dispatcher.UIThread.Post(a), isPersian: false);
        vm.PropertyChanged += (_, e) => { if (!Dispatcher.UIThread.CheckAccess()) lock (offUiThread) offUiThread.Add(e.PropertyName); };

        vm.RepairCommand.Execute(null);
        // Completing the repair on a worker means its continuation resumes there, so any UI update
        // must go through the dispatch delegate.
        await Task.Run(() => repaired.SetResult(true));
        // RunJobs runs the work posted so far. The check that follows repair has then started and
        // is waiting on inspected.
        Dispatcher.UIThread.RunJobs();
        // While that check waits, the wizard stays busy and Verify cannot be started a second
        // time.
        Assert.True(vm.VerifyRunning);
        Assert.False(vm.VerifyCommand.CanExecute(null));

        await Task.Run(() => inspected.SetResult(RegistrationInspection.Connected));
        // After the Connected inspection ends and its posted work runs, the busy state clears.
        Dispatcher.UIThread.RunJobs();
        Assert.False(vm.VerifyRunning);
        Assert.True(vm.IsConnected);
        // Every property change happened on the UI thread.
        Assert.Empty(offUiThread);
        vm.Detach();
    }

    /// <summary>
    /// Each row lists hkcu, hklm, manifest, exe, selfTest and daemon, then the expected health and
    /// recommended action. Rows six and seven differ only in hklm. Without it the verdict is
    /// HkcuBlocked with RegisterMachineWide; with it the verdict is FramingCommunication with None.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, true, true, BrowserIntegrationHealth.Healthy, RecommendedFix.None)]
    [InlineData(true, false, true, true, false, false, BrowserIntegrationHealth.DaemonIssue, RecommendedFix.None)]
    [InlineData(false, false, false, true, false, true, BrowserIntegrationHealth.RegistrationMissing, RecommendedFix.RegisterForUser)]
    [InlineData(true, false, true, false, false, true, BrowserIntegrationHealth.HostExited, RecommendedFix.RegisterForUser)]
    [InlineData(true, false, false, true, false, true, BrowserIntegrationHealth.Forbidden, RecommendedFix.RegisterForUser)]
    [InlineData(true, false, true, true, false, true, BrowserIntegrationHealth.HkcuBlocked, RecommendedFix.RegisterMachineWide)]
    [InlineData(true, true, true, true, false, true, BrowserIntegrationHealth.FramingCommunication, RecommendedFix.None)]
    public void Check_verdict_follows_the_signals(bool hkcu, bool hklm, bool manifest, bool exe, bool selfTest,
        bool daemon, BrowserIntegrationHealth health, RecommendedFix fix)
    {
        var result = BrowserIntegrationChecker.Diagnose(new BrowserIntegrationSignals(hkcu, hklm, manifest, exe, selfTest, daemon));
        Assert.Equal(health, result.Health);
        Assert.Equal(fix, result.Fix);
    }

    [Fact]
    public void Check_reads_the_host_as_answering_once_the_daemon_has_seen_it()
    {
        // A single Chrome row that is registered with a valid manifest, as a disk read would
        // report it.
        var rows = new[] { new BrowserRegistrationStatus { Browser = "Chrome", HkcuPresent = true, ManifestValid = true, Detail = "ok" } };
        var disk = new RegistrationSnapshot(rows, true, null);
        // A last_seen_ms value counts as Connected even though host_connected is false, while a
        // null value means NeverSeen.
        var seen = ExtensionPresenceReport.FromNativeHostStatus(JsonDocument.Parse("""{"host_connected":false,"last_seen_ms":1700000000000}""").RootElement);
        var never = ExtensionPresenceReport.FromNativeHostStatus(JsonDocument.Parse("""{"host_connected":false,"last_seen_ms":null}""").RootElement);
        Assert.Equal(ExtensionPresenceState.Connected, seen.State);
        Assert.Equal(ExtensionPresenceState.NeverSeen, never.State);

        // The signals start out empty. The report takes HkcuPresent, ManifestValid and ExeExists
        // from the disk snapshot, and with both flags true the verdict is Healthy.
        var report = BrowserIntegrationChecker.BuildReport(new BrowserIntegrationSignals(), disk, true,
            seen.State == ExtensionPresenceState.Connected);
        Assert.Equal(BrowserIntegrationHealth.Healthy, report.Result.Health);
        Assert.True(report.Signals.HkcuPresent && report.Signals.ManifestValid && report.Signals.ExeExists);
    }

    [Fact]
    public void Distribution_comes_from_the_build_marker_then_the_environment()
    {
        // plain finds no environment variable at all. snap answers from snapEnv, which the last
        // case edits.
        Func<string, string?> plain = _ => null;
        var snapEnv = new Dictionary<string, string?>
        {
            ["SNAP"] = "/snap/alvavan/12", ["SNAP_REAL_HOME"] = "/home/u", ["SNAP_NAME"] = "alvavan",
        };
        Func<string, string?> snap = k => snapEnv.GetValueOrDefault(k);

        // Without a marker or a snap environment, an /opt install is Direct.
        Assert.Equal(DistributionKind.Direct, DistributionDetector.Detect(plain, "/opt/alvavan/ui/", null));
        Assert.Equal(DistributionKind.Snap, DistributionDetector.Detect(snap, "/snap/alvavan/12/ui/", null));
        // A Windows path under WindowsApps gives the Store kind.
        Assert.Equal(DistributionKind.Store,
            DistributionDetector.Detect(plain, @"C:\Program Files\WindowsApps\Alvavan_3.5_x64\ui\", null));
        // A marker naming a kind takes precedence over the snap environment. Surrounding spaces
        // and lower case still match Test.
        Assert.Equal(DistributionKind.Test, DistributionDetector.Detect(snap, "/snap/alvavan/12/ui/", " test "));
        // Only a kind's name is a marker: numbers and unknown names are ignored.
        Assert.Equal(DistributionKind.Direct, DistributionDetector.Detect(plain, "/opt/alvavan/ui/", "3"));
        Assert.Equal(DistributionKind.Direct, DistributionDetector.Detect(plain, "/opt/alvavan/ui/", "beta"));
        // A snap context needs a valid instance name.
        snapEnv["SNAP_NAME"] = "Bad_Name!";
        // After SNAP_NAME becomes invalid, the same snap variables give Direct.
        Assert.Equal(DistributionKind.Direct, DistributionDetector.Detect(snap, "/snap/x/ui/", null));
    }
}
