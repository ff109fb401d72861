/*
 * Immutable records mirror JSON payloads from a daemon, and each positional parameter's
 * JsonPropertyName attribute lets System.Text.Json map snake_case keys such as default_save_dir
 * onto PascalCase properties. Some records nest others, as CorrectCategoryResultDto carries a
 * SiteRuleDto.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

public sealed record ListCategoriesDto(
    [property: JsonPropertyName("categories")] List<CategoryInfoDto> Categories,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("default_save_dir")] string DefaultSaveDir);

public sealed record DestinationPreviewDto(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("reason")] string Reason);

public sealed record SiteRuleDto(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("category")] string Category);

/// <summary>
/// SuggestRule has a null default, so it stays null when the payload carries no suggest_rule key.
/// </summary>
public sealed record CorrectCategoryResultDto(
    [property: JsonPropertyName("download")] DownloadSummaryDto Download,
    [property: JsonPropertyName("moved")] bool Moved,
    [property: JsonPropertyName("suggest_rule")] SiteRuleDto? SuggestRule = null);

/// <summary>
/// DownloadId is an unsigned 64-bit value, so a negative number in the JSON fails to deserialize.
/// </summary>
public sealed record SearchHitDto(
    [property: JsonPropertyName("download_id")] ulong DownloadId,
    [property: JsonPropertyName("score")] float Score,
    [property: JsonPropertyName("by_model")] bool ByModel);

public sealed record SearchDownloadsDto(
    [property: JsonPropertyName("hits")] List<SearchHitDto> Hits,
    [property: JsonPropertyName("model_available")] bool ModelAvailable);

public sealed record LearningSummaryDto(
    [property: JsonPropertyName("rules")] List<SiteRuleDto> Rules,
    [property: JsonPropertyName("corrections")] long Corrections);
