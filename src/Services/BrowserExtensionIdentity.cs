namespace Alvavan.UI.Services;

/// <summary>Which browser-extension id this build talks to outside the stores.</summary>
public static class BrowserExtensionIdentity
{
    /// <summary>
    /// The development extension id this build is configured with: the first well-formed one in
    /// <see cref="NativeMessagingConfig.DevelopmentExtensionIds"/>, or "" while only the
    /// placeholder is there (the field then waits for the user, or for a check to report one).
    /// </summary>
    public static string ResolveDevelopmentId()
        => NativeMessagingConfig.Default.DevelopmentExtensionIds
               .FirstOrDefault(NativeMessagingConfig.IsValidExtensionId) ?? "";
}
