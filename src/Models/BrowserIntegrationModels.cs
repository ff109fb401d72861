using System.Collections.Generic;

namespace Alvavan.UI.Models;

public sealed record BrowserRegistrationStatus
{
    public required string Browser { get; init; }
    /// <summary>
    /// Per-user (HKCU) and machine-wide (HKLM) registration are tracked separately, so either, both
    /// or neither may be present.
    /// </summary>
    public bool HkcuPresent { get; init; }
    public bool HklmPresent { get; init; }
    public bool ManifestValid { get; init; }
    public bool ExeExists { get; init; }
    public required string Detail { get; init; }
}

public sealed record BrowserIntegrationReport
{
    public required IReadOnlyList<BrowserRegistrationStatus> Browsers { get; init; }
    public required BrowserIntegrationSignals Signals { get; init; }
    public required BrowserIntegrationResult Result { get; init; }
    public string? ExtensionId { get; init; }
}

public sealed record BrowserIntegrationResult
{
    public required BrowserIntegrationHealth Health { get; init; }
    public required RecommendedFix Fix { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Computed rather than stored, so it always agrees with Fix: only the machine-wide
    /// registration fix asks for admin rights.
    /// </summary>
    public bool RequiresAdmin => Fix == RecommendedFix.RegisterMachineWide;
    public required bool RestartBrowser { get; init; }
}

/// <summary>What the browser integration check found, from the most to the least specific cause.</summary>
public enum BrowserIntegrationHealth
{
    Healthy,
    DaemonIssue,
    RegistrationMissing,
    HkcuBlocked,
    Forbidden,
    HostExited,
    FramingCommunication,
    ProtocolDaemon,
}

/// <summary>The one fix the check recommends.</summary>
public enum RecommendedFix
{
    None,
    RegisterForUser,
    RegisterMachineWide,
}

/// <summary>The raw observations the health verdict is drawn from; nothing is observed until a
/// check says so.</summary>
public sealed record BrowserIntegrationSignals(
    bool HkcuPresent = false,
    bool HklmPresent = false,
    bool ManifestValid = false,
    bool ExeExists = false,
    bool SelfTestPassed = false,
    bool DaemonConnected = false);
