namespace Evravio.Sdk;


/// <summary>Why a batch request failed outright (distinct from a 200 carrying model-failure items, which is still a valid response).</summary>
internal enum BatchFailure
{
    None,
    /// <summary>
    /// Only this kind increments the failure count and sets a cooldown.
    /// </summary>
    Transient,           // timeout/abort/network/5xx/429 minute/DAILY_QUOTA_RESERVED — retry with backoff next cycle
    LanguageNotEnabled,  // 400 TARGET_LANGUAGE_NOT_ENABLED — trigger LanguageManager.HandleLanguageNotEnabled
    Fatal,               // 401 invalid key, or any other terminal 4xx — silent shutdown of that integration
    QuotaExhausted,      // 429 QUOTA_EXCEEDED — integration quiet until tomorrow
    /// <summary>
    /// Request body rejected as too large; the engine treats it as a no-op failure.
    /// </summary>
    PayloadTooLarge,     // 413
}
