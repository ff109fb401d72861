/*
 * Describes one file category as a record serialized through snake_case JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// Folder and Extensions each pair with a flag telling whether that value is custom.
/// </summary>
public sealed record CategoryInfoDto(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("folder_is_custom")] bool FolderIsCustom,
    [property: JsonPropertyName("extensions")] List<string> Extensions,
    [property: JsonPropertyName("extensions_are_custom")]
    bool ExtensionsAreCustom);
