namespace Alvavan.UI.Services;

/// <summary>
/// One place that answers "what can this platform do?", so platform-conditional UI (Settings tabs, About
/// footer) and security decisions don't scatter bare OperatingSystem.* checks. UI capabilities are hidden;
/// security capabilities must still be fail-closed where they gate behavior.
/// </summary>
public static class PlatformCapabilities
{
    /// <summary>Windows Defender (AMSI) scanning is available — Windows only.</summary>
    public static bool SystemVirusScan => OperatingSystem.IsWindows();
}
