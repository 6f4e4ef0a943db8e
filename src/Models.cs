using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evravio.Sdk;

// Request/response models for the /languages and /translate endpoints.
//
// The translate request has no per-item language: the target language lives in
// the top-level BatchRequest.TargetLanguage.

/// <summary>Response of GET /v1/projects/{key}/languages.</summary>
internal sealed class LanguagesResponse
{
    /// <summary>
    /// Blank or whitespace values are treated as no source language. Otherwise the value is trimmed
    /// before use.
    /// </summary>
    public string? SourceLanguage { get; set; }

    /// <summary>
    /// Null is read as an empty list.
    /// </summary>
    public List<LanguageInfo>? Languages { get; set; }
}

/// <summary>Request body of POST /v1/projects/{key}/translate/batch.</summary>
internal sealed class BatchRequest
{
    public string ApiKey { get; set; } = string.Empty;

    public List<string> Texts { get; set; } = new();

    /// <summary>
    /// The BCP-47 code results are wanted in. Top-level — NOT a per-item field.
    /// </summary>
    public string TargetLanguage { get; set; } = string.Empty;

    public string? Context { get; set; }

    public string? PageUrl { get; set; }
}

/// <summary>One item of a /translate batch response.</summary>
internal sealed class BatchTranslationDto
{
    public string? SourceText { get; set; }

    public string? TranslatedText { get; set; }

    /// <summary>"served" | "fallback"; nullable for forward compatibility (spec §4.1).</summary>
    public string? Served { get; set; }
}

/// <summary>Response of POST /v1/projects/{key}/translate/batch.</summary>
internal sealed class BatchResponseDto
{
    public List<BatchTranslationDto>? Translations { get; set; }
}

/// <summary>Request body of POST /v1/projects/{key}/discover.</summary>
internal sealed class DiscoverRequest
{
    public string ApiKey { get; set; } = string.Empty;

    public List<string> Texts { get; set; } = new();

    public string? PageUrl { get; set; }
}

/// <summary>An error envelope. Error is one of the spec §4.4 codes; Limit is present on payload_too_large.</summary>
internal sealed class ApiErrorResponse
{
    public string? Error { get; set; }

    /// <summary>
    /// Only a byte count or item count is sent. The server defines which one, so the client does
    /// not assume it.
    /// </summary>
    public int? Limit { get; set; }
}

/// <summary>One line of keys.jsonl.</summary>
internal sealed class KeyLine
{
    /// <summary>
    /// The one-letter property names keep each keys.jsonl line short, which stretches the 5 MiB
    /// disk cap.
    /// </summary>
    [JsonPropertyName("k")]
    public string? Key { get; set; }

    [JsonPropertyName("l")]
    public string? Language { get; set; }

    [JsonPropertyName("s")]
    public string? SourceHash { get; set; }

    [JsonPropertyName("t")]
    public string? Translated { get; set; }
}

/// <summary>One line of cache.jsonl.</summary>
internal sealed class CacheLine
{
    [JsonPropertyName("s")]
    public string? Source { get; set; }

    [JsonPropertyName("t")]
    public string? Translated { get; set; }
}

/// <summary>The persisted settings document (settings.json).</summary>
internal sealed class SdkSettings
{
    public string? Language { get; set; }

    /// <summary>
    /// Holds a UTC date as "yyyy-MM-dd". Any other date, or null, means not blocked today.
    /// </summary>
    public string? QuotaBlockedDate { get; set; }
}
