using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// One release as the update feed describes it: the version, where its package lives, what kind
/// of package it is (<c>tar.gz</c>, <c>msi</c>, ...), its size in bytes (0 when not given), its
/// SHA-256 in hex, when it was published, and its release notes per UI language.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string PackageUrl,
    string? PackageType,
    long PackageSize,
    string Sha256,
    string? PublishedAt = null,
    IReadOnlyDictionary<string, string>? Notes = null)
{
    /// <summary>
    /// The notes in <paramref name="lang"/>, else the English ones, else the first language
    /// given, else "".
    /// </summary>
    public string NotesFor(string lang)
    {
        if (Notes is null || Notes.Count == 0) return "";
        if (Notes.TryGetValue(lang, out var notes) || Notes.TryGetValue("en", out notes)) return notes;
        return Notes.First().Value;
    }
}

/// <summary>
/// Reads the feed's manifest JSON:
/// <code>
/// { "version": "3.6", "package_url": "https://…/alvavan-linux-x64-3.6.tar.gz",
///   "package_type": "tar.gz", "package_size": 48213337, "sha256": "…",
///   "published_at": "2025-05-01T09:00:00Z", "notes": { "en": "…", "fa": "…" } }
/// </code>
/// <c>version</c> and <c>package_url</c> are required; the rest may be left out.
/// </summary>
public static class UpdateManifestParser
{
    /// <summary>
    /// Parses a manifest. Anything malformed (bad JSON, a missing required field, a field of the
    /// wrong type, a version that is not one) throws <see cref="FormatException"/> whose message
    /// says what is wrong.
    /// </summary>
    public static UpdateManifest Parse(string json)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json ?? ""); }
        catch (JsonException) { throw new FormatException("the update manifest is not valid JSON"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("the update manifest is not a JSON object");

            var version = Text(root, "version", required: true)!.Trim();
            if (!VersionCompare.IsValid(version))
                throw new FormatException($"the update manifest's version \"{version}\" is not a version number");
            var url = Text(root, "package_url", required: true)!.Trim();

            long size = 0;
            if (Field(root, "package_size") is { } s && (s.ValueKind != JsonValueKind.Number || !s.TryGetInt64(out size) || size < 0))
                throw new FormatException("the update manifest's package_size is not a byte count");

            Dictionary<string, string>? notes = null;
            if (Field(root, "notes") is { } n)
            {
                if (n.ValueKind != JsonValueKind.Object)
                    throw new FormatException("the update manifest's notes are not an object of languages");
                notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var lang in n.EnumerateObject())
                {
                    if (lang.Value.ValueKind != JsonValueKind.String)
                        throw new FormatException($"the update manifest's notes for \"{lang.Name}\" are not text");
                    notes[lang.Name] = lang.Value.GetString()!;
                }
            }

            return new UpdateManifest(
                version.TrimStart('v', 'V'),
                url,
                Text(root, "package_type", required: false)?.Trim(),
                size,
                Text(root, "sha256", required: false)?.Trim() ?? "",
                Text(root, "published_at", required: false),
                notes);
        }
    }

    /// <summary>The property, or null when it is absent or JSON null.</summary>
    private static JsonElement? Field(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    private static string? Text(JsonElement root, string name, bool required)
    {
        var value = Field(root, name);
        if (value is null)
            return required ? throw new FormatException($"the update manifest has no {name}") : null;
        if (value.Value.ValueKind != JsonValueKind.String)
            throw new FormatException($"the update manifest's {name} is not text");
        var text = value.Value.GetString()!;
        if (required && string.IsNullOrWhiteSpace(text))
            throw new FormatException($"the update manifest has no {name}");
        return text;
    }
}

/// <summary>
/// What <see cref="UpdateChecker.CheckAsync"/> found. <paramref name="Status"/> is "" after a
/// good check; otherwise it is <see cref="UpdateChecker.NotConfigured"/>,
/// <see cref="UpdateChecker.FeedNotAvailable"/> or a readable reason, and there is no manifest.
/// </summary>
public sealed record UpdateCheckResult(bool UpdateAvailable, string CurrentVersion, UpdateManifest? Manifest, string Status)
{
    /// <summary>A check that found nothing to offer, for <paramref name="reason"/>.</summary>
    public static UpdateCheckResult Failed(string reason, string currentVersion) =>
        new(false, currentVersion, null, reason);
}

/// <summary>
/// The feed's server answered, but the manifest isn't there (yet): reported as
/// <see cref="UpdateChecker.FeedNotAvailable"/> rather than as a network failure.
/// </summary>
public sealed class UpdateFeedUnavailableException : Exception
{
    public UpdateFeedUnavailableException() : base("the update feed is not available") { }
}
