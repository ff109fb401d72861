using System.Collections.Generic;

namespace Alvavan.UI.Services;

/// <summary>One row of the per-browser registration table: browser name and kind, HKCU key root,
/// policy key, manifest file name and allowed values.</summary>
public readonly record struct BrowserRegistration(
    string BrowserName,
    BrowserKind Kind,
    string HkcuKeyRoot,
    string PolicyKey,
    string ManifestFileName,
    IReadOnlyList<string> AllowedValues);

/// <summary>Which manifest family a browser reads.</summary>
public enum BrowserKind
{
    Chromium,
    Firefox,
}
