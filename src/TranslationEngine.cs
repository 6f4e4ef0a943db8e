namespace Evravio.Sdk;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Shared cache-or-queue + debounced/coalesced flush logic used by every integration strategy (Magic, Manual,
/// SemiAuto, WebView, ApiOnly). Every public entry point here (<see cref="Enqueue"/>) swallows
/// its own failures — never surfaced to the host app.
/// </summary>
internal sealed class TranslationEngine
{
    /// <summary>
    /// Hard cap on queued misses; beyond it new texts are dropped until a flush drains the queue.
    /// </summary>
    private const int MaxPendingTexts = 5000;
    /// <summary>
    /// Upper bound on texts sent in one request; the remainder waits for the next loop pass.
    /// </summary>
    private const int MaxTextsPerFlush = 500;

    private readonly EvravioOptions _options;
    private readonly EvravioClient _client;
    private readonly TranslationCache _cache;
    private readonly KeyRegistry _keys;
    private readonly LanguageManager _languages;
    private readonly Action<string, string> _log;
    private readonly Action _onTranslationsUpdated;
    private readonly Action<EvravioClientState> _notifyState;
    private readonly string _defaultPageUrl;

    private readonly ConcurrentDictionary<string, PendingEntry> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Acts as the single-runner flag; only one flush loop runs at a time.
    /// </summary>
    private int _flushRunning; // 0/1, guarded via Interlocked
    private long _cooldownUntil;
    private int _consecutiveFailures;
    private volatile bool _disabled;

    public TranslationEngine(
        EvravioOptions options,
        EvravioClient client,
        TranslationCache cache,
        KeyRegistry keys,
        LanguageManager languages,
        Action<string, string> log,
        Action onTranslationsUpdated,
        Action<EvravioClientState> notifyState,
        string defaultPageUrl)
    {
        _options = options;
        _client = client;
        _cache = cache;
        _keys = keys;
        _languages = languages;
        _log = log;
        _onTranslationsUpdated = onTranslationsUpdated;
        _notifyState = notifyState;
        _defaultPageUrl = defaultPageUrl;
    }

    /// <summary>
    /// Queues a translation miss for the next coalesced flush. Never throws; silently dropped when disabled,
    /// already known, or excluded by <see cref="SafeModeFilter"/>. <paramref name="pageUrl"/> is the logical page the
    /// text was observed on.
    /// </summary>
    public void Enqueue(string text, bool bypassSafeMode = false, string key = null, string pageUrl = null)
    {
        try
        {
            if (_disabled || _client.IsDisabled) return;
            var language = _languages.TargetLanguage;
            if (language == null) return; // default/original English: never queued

            if (!bypassSafeMode && _options.SafeMode && !SafeModeFilter.ShouldTranslate(text)) return;

            var normalized = TextNormalizer.Normalize(text);
            if (normalized.Length == 0) return;
            var hash = TextNormalizer.Hash(normalized);

            // Known translations and texts the API returned unchanged are never queued again.
            if (_cache.TryGet(language, hash, out _) || _cache.IsIdentity(language, hash)) return;
            if (_pending.Count >= MaxPendingTexts) return; // drop-off terminator when connectivity never comes back

            // The queue is keyed by normalized text, so duplicates coalesce into one request.
            if (_pending.TryAdd(normalized, new PendingEntry { Key = key, PageUrl = pageUrl }))
            {
                ScheduleFlush();
            }
            else if (key != null && _pending.TryGetValue(normalized, out var existing) && existing.Key == null)
            {
                existing.Key = key; // same raw text may be registered under multiple keys; any key is valid for locking
            }
        }
        catch (Exception ex)
        {
            _log("warn", $"enqueue failed: {ex.Message}");
        }
    }

    public void OnLanguageChanged()
    {
        // Nudge the flush so a language change with queued misses from the previous language flushes promptly
        // under the new target.
        if (!_pending.IsEmpty) ScheduleFlush();
    }

    private void ScheduleFlush()
    {
        // Only the caller that flips 0 to 1 starts a loop; others rely on the running loop picking
        // up their entry.
        if (Interlocked.CompareExchange(ref _flushRunning, 1, 0) != 0) return; // already running; loop re-checks queue
        _ = Task.Run(FlushLoopAsync);
    }

    private async Task FlushLoopAsync()
    {
        try
        {
            await Task.Delay(Math.Clamp(_options.DebounceMs, 10, 10_000)).ConfigureAwait(false);

            while (!_pending.IsEmpty)
            {
                if (_disabled || _client.IsDisabled) return; // permanent session shutdown — stop the loop entirely

                // Honor cooldown before flushing so repeated silent retries during an outage don't spin hot.
                var waitMs = Volatile.Read(ref _cooldownUntil) - MonotonicClock.Milliseconds;
                // The wait is capped at 300,000 ms (5 minutes), matching the backoff ceiling.
                if (waitMs > 0) await Task.Delay((int)Math.Min(waitMs, 300_000)).ConfigureAwait(false);

                var target = _languages.TargetLanguage;
                if (target == null)
                {
                    // Queued texts are dropped rather than sent when the target is the original
                    // language.
                    _pending.Clear(); // user switched back to original English while we were debouncing
                    return;
                }

                var (batch, keys, pageUrl) = TakeBatch();
                // An empty batch ends the loop, avoiding a spin if entries vanished concurrently.
                if (batch.Count == 0) break;

                var result = await _client.TranslateBatchAsync(batch, target, pageUrl ?? _defaultPageUrl).ConfigureAwait(false);
                // Partial translations are cached even when the request also reports a failure.
                var applied = Apply(batch, keys, target, result.Translations);
                // A transient failure queues the batch's untranslated texts again for the pass after
                // the backoff; under a client cooldown they are dropped, and the next Enqueue after it
                // queues them again.
                if (result.Failure == BatchFailure.Transient && !_client.IsDisabled)
                {
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var hash = TextNormalizer.Hash(batch[i]);
                        if (!_cache.TryGet(target, hash, out _) && !_cache.IsIdentity(target, hash))
                            _pending.TryAdd(batch[i], new PendingEntry { Key = keys[i], PageUrl = pageUrl });
                    }
                }

                if (result.Failure == BatchFailure.None)
                    _consecutiveFailures = 0;
                else
                    HandleFailure(result.Failure);

                if (applied > 0) NotifyUpdated();
            }
        }
        catch (Exception ex)
        {
            _log("warn", $"background translation failed: {ex.Message}");
        }
        finally
        {
            // The flag is released before the re-check, so an Enqueue in this window can still
            // start a fresh loop.
            Interlocked.Exchange(ref _flushRunning, 0);
            // Close the race where Enqueue added new work just as we were exiting the loop.
            if (!_pending.IsEmpty && !_disabled && !_client.IsDisabled) ScheduleFlush();
        }
    }

    /// <summary>Takes up to MaxTextsPerFlush queued entries under one page/origin; the rest stay queued for the next pass.</summary>
    private (List<string> texts, List<string> keys, string pageUrl) TakeBatch()
    {
        var texts = new List<string>(Math.Min(_pending.Count, MaxTextsPerFlush));
        var keys = new List<string>(texts.Capacity);
        string chosenPage = null;
        var pageChosen = false;
        // The batch takes only entries sharing the first entry's page URL; other pages stay queued
        // for later passes.
        foreach (var entry in _pending)
        {
            if (!pageChosen) { chosenPage = entry.Value.PageUrl; pageChosen = true; }
            else if (!string.Equals(entry.Value.PageUrl, chosenPage, StringComparison.Ordinal)) continue;

            if (texts.Count >= MaxTextsPerFlush) break;
            if (_pending.TryRemove(entry.Key, out var pending)) { texts.Add(entry.Key); keys.Add(pending.Key); }
        }
        return (texts, keys, chosenPage);
    }

    /// <summary>Caches whatever the backend did return (complete batch or partial chunk).</summary>
    private int Apply(List<string> requested, List<string> keys, string language, List<BatchTranslationDto> translations)
    {
        if (translations == null || translations.Count == 0) return 0;

        var applied = 0;
        // When counts match, results map to requests by position; otherwise each result is matched
        // by its own normalized source text.
        var positionAligned = translations.Count == requested.Count;
        var count = Math.Min(requested.Count, translations.Count);
        for (var i = 0; i < count; i++)
        {
            var t = translations[i];
            if (t?.TranslatedText is not { Length: > 0 } translatedText) continue;

            var sourceNormalized = positionAligned ? requested[i] : TextNormalizer.Normalize(t.SourceText ?? string.Empty);
            if (sourceNormalized.Length == 0) continue;
            var hash = TextNormalizer.Hash(sourceNormalized);

            var normalizedTranslated = TextNormalizer.Normalize(translatedText);
            // An unchanged translation is recorded as identity instead of cached, so it is neither
            // stored nor re-requested.
            if (normalizedTranslated == sourceNormalized)
            {
                _cache.MarkIdentity(language, hash); // already the target language's script — remember, don't re-cache/re-apply
                continue;
            }

            _cache.Put(language, hash, translatedText);

            // In the unaligned case IndexOf returns -1 for an unknown source, which skips key
            // recording.
            var keyIndex = positionAligned ? i : requested.IndexOf(sourceNormalized);
            if (keyIndex >= 0 && keyIndex < keys.Count && keys[keyIndex] is { Length: > 0 } key)
                _keys?.Record(language, key, hash, translatedText);

            applied++;
        }
        return applied;
    }

    private void HandleFailure(BatchFailure failure)
    {
        // Permanent failures drop the queue; transient ones back off before the next pass.
        switch (failure)
        {
            // Unlisted failures (None, PayloadTooLarge) leave the queue and cooldown unchanged.
            default:
                return;

            case BatchFailure.Fatal:
                _disabled = true;
                _pending.Clear();
                return;

            case BatchFailure.QuotaExhausted:
                _pending.Clear();
                return;

            case BatchFailure.LanguageNotEnabled:
                _pending.Clear();
                _languages.HandleLanguageNotEnabled();
                return;

            case BatchFailure.Transient:
                _consecutiveFailures++;
                // Backoff doubles from 30 s: 30, 60, 120, 240, then 480 is capped to 300 s from
                // the fifth failure on.
                var backoffMs = Math.Min(30_000L << Math.Min(_consecutiveFailures - 1, 4), 300_000L);
                Volatile.Write(ref _cooldownUntil, MonotonicClock.Milliseconds + backoffMs);
                _log("debug", $"transient failure #{_consecutiveFailures}; backing off {backoffMs / 1000}s");
                NotifyState(EvravioClientState.Backoff);
                return;
        }
    }

    private void NotifyState(EvravioClientState state)
    {
        // Observer exceptions are swallowed so a host callback cannot stop the flush loop.
        try { _notifyState?.Invoke(state); } catch { /* observer callback must never break the engine */ }
    }

    private void NotifyUpdated()
    {
        try { _onTranslationsUpdated(); }
        catch (Exception ex) { _log("warn", $"TranslationsUpdated notification failed: {ex.Message}"); }
    }

    /// <summary>
    /// Mutable holder so a later Enqueue can attach a key to an already queued text.
    /// </summary>
    private sealed class PendingEntry
    {
        public string Key;
        public string PageUrl;
    }
}
