using System.Text.Json.Serialization;

namespace Alvavan.UI.Services;

/// <summary>
/// Minimum component versions involved in an update round. Missing fields
/// default to an empty string.
/// </summary>
public sealed record UpdateCompat(
    [property: JsonPropertyName("ui")] string Ui = "",
    [property: JsonPropertyName("daemon")] string Daemon = "",
    [property: JsonPropertyName("cli")] string Cli = "",
    [property: JsonPropertyName("native_host")] string NativeHost = "",
    [property: JsonPropertyName("extension_protocol")] string ExtensionProtocol = "");
