namespace Evravio.Sdk;

/// <summary>A language the project has enabled.</summary>
public sealed class LanguageInfo
{
    /// <summary>The language code, e.g. "en" or "pt-br".</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>English display name, e.g. "Portuguese (Brazil)".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The language's own name for itself, e.g. "Português (Brasil)"; may equal Name.</summary>
    public string NativeName { get; set; } = string.Empty;

    /// <summary>Flag emoji, or null when there is none.</summary>
    public string? Flag { get; set; }
}
