namespace Evravio.Sdk;

using System;

/// <summary>Which translation strategy the widget integration uses by default.</summary>
public enum EvravioMode
{
    /// <summary>On language change, translate every registered text node automatically.</summary>
    Magic,

    /// <summary>Translate only nodes/keys explicitly registered or observed.</summary>
    Manual,

    /// <summary>Magic by default, individual nodes can opt out via the <c>notranslate</c> convention.</summary>
    SemiAuto,

    /// <summary>Framework convention only: hosts bridge their WebView DOM to this SDK themselves.</summary>
    WebView,

    /// <summary>Client shell only: translations consumed manually, nothing touches a UI tree.</summary>
    ApiOnly,
}

/// <summary>
/// Plain settings bag read by the cache and engine; values such as DebounceMs are clamped where
/// used, not here.
/// </summary>
public sealed class EvravioOptions
{
    /// <summary>Project API key (public key is fine too). Required.</summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Endpoint the batch requests go to unless the host overrides it.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://translate-api.example/api/v1/translate";

    /// <summary>Fallback source language when the host doesn't declare one.</summary>
    public string DefaultLanguage { get; set; }

    /// <summary>Language shown by the UI switcher; "default" (original English) is always added by the switcher and is not API-translatable.</summary>
    public string[] Languages { get; set; }

    /// <summary>
    /// Magic is the default strategy; ApiOnly leaves every UI tree untouched.
    /// </summary>
    public EvravioMode Mode { get; set; } = EvravioMode.Magic;

    /// <summary>Apply the SafeModeFilter guards before translating. Default true.</summary>
    public bool SafeMode { get; set; } = true;

    /// <summary>null = in-memory cache only; a writable path enables JSONL disk persistence.</summary>
    public string CacheDirectory { get; set; }

    /// <summary>Remember the chosen language via IKeyValueStore (SharedPreferences/UserDefaults). Default true.</summary>
    public bool PersistLanguageChoice { get; set; } = true;

    /// <summary>Debounce before flushing queued misses to the API via a background task. Clamped to 10..10000.</summary>
    public int DebounceMs { get; set; } = 250;

    /// <summary>Diagnostics hook; receives (level, message) where level in debug/info/warn/error. No values/keys.</summary>
    public Action<string, string> Logger { get; set; }

    /// <summary>
    /// Optional host application name; nothing in this cache or engine reads it.
    /// </summary>
    public string AppName { get; set; }
}
