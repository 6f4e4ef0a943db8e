namespace Evravio.Sdk;

/// <summary>State a <see cref="EvravioClient"/> can report via <see cref="TranslationEngine"/>'s notification.</summary>
internal enum EvravioClientState
{
    /// <summary>
    /// Normal operation, no cooldown in effect.
    /// </summary>
    Healthy,
    /// <summary>
    /// Reported while a transient-failure cooldown is pending.
    /// </summary>
    Backoff,
    QuotaPausedUntilTomorrow,
    DisabledForSession,
}
