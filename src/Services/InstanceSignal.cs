namespace Alvavan.UI.Services;

/// <summary>What a later launch asks of the running instance.</summary>
public enum InstanceSignalKind
{
    /// <summary>Bring the main window forward.</summary>
    Show,

    /// <summary>Open Add URL prefilled with <see cref="InstanceSignal.Url"/>.</summary>
    AddUrl,

    /// <summary>A browser capture launch; the capture itself reaches the running instance
    /// through the daemon.</summary>
    Capture,

    /// <summary>Open (or focus) the progress window of <see cref="InstanceSignal.ProgressDownloadId"/>.</summary>
    Progress,
}

/// <summary>The switches a second launch hands to the running instance over
/// <see cref="InstanceChannel"/>.</summary>
public sealed record InstanceSignal(InstanceSignalKind Kind, string? Url = null, ulong? ProgressDownloadId = null)
{
    /// <summary>
    /// One signal per launch, in the order the running instance tests them: --capture, then
    /// --progress N, then --add-url URL; any other launch only asks for the window.
    /// </summary>
    public static InstanceSignal FromOptions(StartupOptions options)
    {
        if (options.Capture) return new InstanceSignal(InstanceSignalKind.Capture);
        if (options.ProgressId is { } id) return new InstanceSignal(InstanceSignalKind.Progress, ProgressDownloadId: id);
        if (!string.IsNullOrWhiteSpace(options.AddUrl)) return new InstanceSignal(InstanceSignalKind.AddUrl, options.AddUrl);
        return new InstanceSignal(InstanceSignalKind.Show);
    }
}
