using System.Net;

namespace Alvavan.UI.Services;

/// <summary>Where the update dialog stands; <see cref="None"/> before anything has run.</summary>
public enum UpdateState
{
    None,
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    Verifying,
    ReadyToInstall,
    Failed,
}

/// <summary>
/// The outcome of one check. A failed check carries no manifest; its <paramref name="SafeDetail"/>
/// is <see cref="UpdateChecker.NotConfigured"/> or <see cref="UpdateChecker.FeedNotAvailable"/>
/// when the failure is one of those, and null otherwise (its reason may quote the feed's text).
/// </summary>
public sealed record ProviderCheck(UpdateState State, UpdateManifest? Manifest, bool Mandatory, string? SafeDetail);

/// <summary>Bytes received so far and the size expected (0 when unknown, and then no fraction).</summary>
public sealed record UpdateDownloadProgress(long Downloaded, long Total, double? Fraction);

/// <summary>
/// The outcome of a package download. <paramref name="SafeCode"/> names the failures the dialog
/// tells apart: <c>not_found</c>, <c>hash_mismatch</c>, <c>size_mismatch</c>, <c>too_large</c>;
/// "" for any other outcome.
/// </summary>
public sealed record PackageDownloadResult(bool Ok, string Error, string PackagePath, bool HashVerified, string SafeCode);

/// <summary>
/// The update provider the main window talks to: checks the feed through
/// <see cref="UpdateChecker"/> and downloads the package it names into the staging folder,
/// keeping it only when its size and SHA-256 match the manifest.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateChecker _checker;
    private readonly string _stagingDir;
    private readonly IPackageVerifier _verifier = new Sha256PackageVerifier();

    /// <param name="checker">The feed reader.</param>
    /// <param name="stagingDir">Downloaded packages go to a folder per version under this one.</param>
    public UpdateService(UpdateChecker checker, string stagingDir)
    {
        _checker = checker;
        _stagingDir = stagingDir;
    }

    /// <summary>
    /// The service for <paramref name="channel"/>, reading the feed through
    /// <paramref name="checker"/> (null: the default checker, whose source is
    /// <c>ALVAVAN_UPDATE_URL</c> or the <c>update-manifest.json</c> beside the executable). That
    /// source serves one channel, so the channel does not change where the check looks.
    /// </summary>
    public static UpdateService Create(string channel, UpdateChecker? checker = null) =>
        new(checker ?? new UpdateChecker(), UpdateStagingMaintenance.Folder);

    /// <summary>
    /// Checks the feed. Cancelling abandons the wait and throws
    /// <see cref="OperationCanceledException"/>. The feed has no mandatory flag, so no offer is
    /// mandatory.
    /// </summary>
    public async Task<ProviderCheck> CheckAsync(CancellationToken ct)
    {
        var result = await _checker.CheckAsync().WaitAsync(ct).ConfigureAwait(false);
        if (result.Status.Length > 0)
        {
            var safe = result.Status is UpdateChecker.NotConfigured or UpdateChecker.FeedNotAvailable ? result.Status : null;
            return new ProviderCheck(UpdateState.Failed, null, false, safe);
        }
        return new ProviderCheck(result.UpdateAvailable ? UpdateState.UpdateAvailable : UpdateState.UpToDate,
            result.Manifest, false, null);
    }

    /// <summary>
    /// Downloads the manifest's package through the update channel's package client (its
    /// proxy), reporting progress. The body may not run past the manifest's size (or, with no
    /// size given, <see cref="LinuxUpdateApplier.MaxTotalBytes"/>); its length must then equal
    /// the size, and its SHA-256 the manifest's. Only a package that passes is written, to
    /// <c>{staging}/{version}/{file name}</c>. Cancelling throws
    /// <see cref="OperationCanceledException"/> and writes nothing.
    /// </summary>
    public async Task<PackageDownloadResult> DownloadAsync(UpdateManifest manifest, CancellationToken ct,
        IProgress<UpdateDownloadProgress>? progress = null)
    {
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return Failed("the update package URL is not valid", "");

        using var response = await UpdateHttpClients.Package()
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return Failed("the update package was not found", "not_found");
        if (!response.IsSuccessStatusCode)
            return Failed($"the update server answered {(int)response.StatusCode}", "");

        var declared = manifest.PackageSize;
        var limit = declared > 0 ? declared : LinuxUpdateApplier.MaxTotalBytes;
        var length = response.Content.Headers.ContentLength;
        if (declared > 0 && length is { } l && l != declared)
            return Failed("the update package is not the size the manifest gives", "size_mismatch");
        if (length > limit)
            return Failed("the update package is too large", "too_large");
        var total = declared > 0 ? declared : length ?? 0;

        using var body = new MemoryStream(total > 0 ? (int)Math.Min(total, int.MaxValue) : 0);
        await using (var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                if (body.Length + read > limit)
                    return Failed("the update package is larger than the manifest says", "too_large");
                body.Write(buffer, 0, read);
                progress?.Report(new UpdateDownloadProgress(body.Length, total, total > 0 ? (double)body.Length / total : null));
            }
        }
        if (declared > 0 && body.Length != declared)
            return Failed("the update package is not the size the manifest gives", "size_mismatch");

        var bytes = body.ToArray();
        if (!_verifier.VerifyChecksum(manifest, bytes))
            return Failed("the update package does not match the manifest's SHA-256", "hash_mismatch");

        var name = Path.GetFileName(uri.AbsolutePath);
        var dir = Path.Combine(_stagingDir, manifest.Version);
        var path = Path.Combine(dir, name.Length > 0 ? name : "update-package");
        Directory.CreateDirectory(dir);
        // Written beside and renamed, so a package file that exists is always a whole one.
        await File.WriteAllBytesAsync(path + ".part", bytes, ct).ConfigureAwait(false);
        File.Move(path + ".part", path, overwrite: true);
        return new PackageDownloadResult(true, "", path, true, "");
    }

    private static PackageDownloadResult Failed(string error, string safeCode) => new(false, error, "", false, safeCode);
}

/// <summary>The request conventions of the update channel's HTTP clients.</summary>
public static class SafeUpdateHttp
{
    /// <summary>Names this program and its version in every request of <paramref name="client"/>.</summary>
    public static HttpClient WithUpdateUserAgent(HttpClient client)
    {
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"ALVAVAN/{AppVersion.Canonical} (update)");
        return client;
    }
}
