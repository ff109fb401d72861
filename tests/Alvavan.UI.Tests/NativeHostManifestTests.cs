/*
 * Checks the JSON manifests built for the browsers' native messaging host, and which distribution
 * kinds repair or register that host. Each manifest test parses the returned text with
 * JsonDocument and inspects only the properties it cares about.
 */
using System.Text.Json;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class NativeHostManifestTests
{
    [Fact]
    public void Chromium_manifest_keeps_valid_ids_once_as_origins()
    {
        // The id list holds one 32-character id twice, a short id and another 32-character id.
        // Only one origin is expected back, so duplicates and short ids are dropped, and the
        // all-'z' id is rejected as well.
        var valid = new string('a', 32);
        var json = NativeHostRegistrar.BuildManifestJson("com.alvavan.native_host", "/opt/host",
            new[] { valid, valid, "BAD", new string('z', 32) });
        using var doc = JsonDocument.Parse(json);
        var origins = doc.RootElement.GetProperty("allowed_origins").EnumerateArray().Select(e => e.GetString()).ToArray();
        Assert.Equal(new[] { $"chrome-extension://{valid}/" }, origins);
        Assert.Equal("stdio", doc.RootElement.GetProperty("type").GetString());
    }

    [Fact]
    public void Firefox_manifest_carries_only_allowed_extensions()
    {
        // The same entries are built for Firefox. Its manifest lists extension ids under
        // allowed_extensions and carries no allowed_origins key at all.
        var json = NativeHostSelfHeal.BuildManifest("h", "/opt/host", new[] { "x@y" }, BrowserKind.Firefox);
        using var doc = JsonDocument.Parse(json);
        Assert.True(doc.RootElement.TryGetProperty("allowed_extensions", out _));
        Assert.False(doc.RootElement.TryGetProperty("allowed_origins", out _));
    }

    [Fact]
    public void Store_build_skips_self_heal_and_test_build_never_self_registers()
    {
        // Store builds skip self-heal while Direct builds run it. The Test kind is checked only
        // for self-registration, which it never does.
        Assert.False(NativeHostSelfHeal.ShouldRun(DistributionKind.Store));
        Assert.True(NativeHostSelfHeal.ShouldRun(DistributionKind.Direct));
        Assert.False(NativeHostRegistrar.ShouldSelfRegister(DistributionKind.Test));
    }
}
