/*
 * Sends lists of texts to a remote translation service and returns one translation slot per input
 * text; it also feeds the same texts to a discovery endpoint in the background.
 * TranslateBatchAsync groups texts into chunks by count and character budget. FlushChunkAsync
 * sends each chunk through SendBatchChunkAsync, and after a 413 it hands the chunk to
 * ResendRechunkedAsync to split it under the reduced budget. Every HTTP call goes through
 * SendPacedAsync, which allows two requests in flight and spaces request starts at least 500 ms
 * apart. ClassifyAsync turns failed responses into retry decisions and may set shared state: a
 * cooldown deadline, a session-wide disable flag, or a daily quota block held in the settings
 * store. IsDisabled reads all three of these before requests are made.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evravio.Sdk;

/// <summary>
/// Low-level HTTP client for the translation API
/// (<c>POST /batch</c>, <c>POST /discover</c>, <c>GET /languages</c>).
/// HTTP connections use a shared <see cref="HttpClient"/>; requests are paced and a
/// shared cooldown window suspends remote calls after rate limiting.
/// </summary>
internal sealed class EvravioClient
{
    /// <summary>Maximum number of texts per batch request.</summary>
    private const int MaxTextsPerBatch = 500;

    /// <summary>Initial character budget per batch request.</summary>
    private const int DefaultMaxCharsPerBatch = 8000;

    /// <summary>Lower bound when shrinking the chunk size after a 413.</summary>
    private const int MinCharsPerBatch = 200;

    /// <summary>Max texts per discover request.</summary>
    private const int MaxTextsPerDiscover = 200;

    /// <summary>Minimum gap between the starts of two requests.</summary>
    private const int MinRequestSpacingMs = 500;

    /// <summary>Total attempts for one request on transient failures (first try + 2 backoff retries).</summary>
    private const int MaxAttempts = 3;

    private readonly EvravioOptions _options;
    private readonly SettingsStore _settings;
    /// <summary>
    /// Receives a level string ("debug", "warn" or "error") and then the message text.
    /// </summary>
    private readonly Action<string, string> _log;
    private readonly string _baseUrl;

    // Shared cooldown window (monotonic ms).
    private long _cooldownUntil;

    // Session-disable flag for invalid-key / plan-limit style failures.
    private volatile bool _fatalDisabled;

    // One-shot warning flags.
    private int _fatalWarned;
    /// <summary>
    /// Each flag starts at 0 and is flipped to 1 by WarnOnce, so its message is logged at most once
    /// per client instance, even from concurrent calls.
    /// </summary>
    private int _quotaWarned;
    private int _captchaWarned;
    private int _oversizedWarned;

    // Transport throttling: at most 2 in-flight requests, min 500ms spacing.
    private readonly SemaphoreSlim _concurrency = new SemaphoreSlim(2, 2);
    /// <summary>
    /// Guards only the spacing check and the start-time stamp, not the send itself, so two requests
    /// can overlap while their starts stay at least 500 ms apart.
    /// </summary>
    private readonly SemaphoreSlim _pacing = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Starting at long.MinValue / 2 makes the first elapsed value clock + 2^62, which is huge and
    /// positive, so the first request never waits. Using long.MinValue itself would overflow in the
    /// subtraction and produce a negative elapsed value.
    /// </summary>
    private long _lastRequestStart = long.MinValue / 2;

    // Effective per-batch character budget (shrinks on 413 responses).
    private volatile int _maxCharsPerRequest = DefaultMaxCharsPerBatch;

    public EvravioClient(EvravioOptions options, SettingsStore settings, Action<string, string> log)
    {
        _options = options;
        _settings = settings;
        _log = log;
        // Trailing slashes are trimmed so that appending "/batch", "/discover" or "/languages"
        // yields exactly one slash. A null ApiBaseUrl falls back to the built-in base.
        _baseUrl = (options.ApiBaseUrl ?? "https://translate-api.example/api/v1/translate").TrimEnd('/');
    }

    /// <summary>True if the client currently refuses to perform remote requests.</summary>
    public bool IsDisabled =>
        _fatalDisabled || _settings.IsQuotaBlockedToday || MonotonicClock.Milliseconds < Volatile.Read(ref _cooldownUntil);

    /// <summary>
    /// Checks run in priority order: a session disable outranks the daily quota block, which
    /// outranks a running cooldown. A client disabled by a 401 therefore reports DisabledForSession
    /// even while a cooldown is also active.
    /// </summary>
    public EvravioClientState State
    {
        get
        {
            if (_fatalDisabled) return EvravioClientState.DisabledForSession;
            if (_settings.IsQuotaBlockedToday) return EvravioClientState.QuotaPausedUntilTomorrow;
            if (MonotonicClock.Milliseconds < Volatile.Read(ref _cooldownUntil))
                return EvravioClientState.Backoff;
            return EvravioClientState.Healthy;
        }
    }

    /// <summary>Raised whenever the runtime state may have changed.</summary>
    public Action<EvravioClientState>? StateChanged { get; set; }

    /// <summary>
    /// <c>GET /languages</c>. Returns <c>null</c> when the client is disabled or the
    /// request failed. Shares the batch cooldown policy.
    /// </summary>
    public async Task<LanguagesResponse?> GetLanguagesAsync(CancellationToken ct = default)
    {
        // When disabled, no URL is built and no request is made, so pacing and concurrency slots
        // are untouched.
        if (IsDisabled) return null;

        // The key travels in the query string and is escaped; a null key is sent as an empty
        // value.
        var url = _baseUrl + "/languages?apiKey=" + Uri.EscapeDataString(_options.ApiKey ?? string.Empty);

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            try
            {
                using var response = await SendPacedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var body = await HttpContentPolyfills.ReadAsStringAsync(response.Content, ct).ConfigureAwait(false);
                    NotifyState(EvravioClientState.Healthy);
                    return JsonSerializer.Deserialize(body, EvravioJsonContext.Default.LanguagesResponse);
                }

                // Only the retry decision is used here. ClassifyAsync may still set a cooldown,
                // the quota block or the session disable as a side effect.
                var (failure, shouldRetry, delayMs) = await ClassifyAsync(response, attempt, ct).ConfigureAwait(false);
                if (!shouldRetry) return null;
                if (delayMs > 0) await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter separates caller cancellation from an HttpClient timeout. A timeout
                // falls through to the general catch below and counts as a retryable attempt.
                return null;
            }
            catch (Exception ex)
            {
                _log("debug", "languages request failed: " + ex.Message);
                if (attempt >= MaxAttempts - 1) return null;
                // The backoff doubles per attempt: attempt 0 waits 1000 ms and attempt 1 waits
                // 2000 ms. Attempt 2 returns null through the check above instead.
                await Task.Delay((1 << attempt) * 1000, ct).ConfigureAwait(false);
            }
        }

        // The final attempt always returns inside the loop, because ClassifyAsync never requests a
        // retry once attempt equals MaxAttempts - 1.
        return null;
    }

    /// <summary>
    /// Translates <paramref name="texts"/> in one or more batch requests (chunked by the
    /// 500-item / character limits, split further after a 413). Each input index gets a
    /// slot in the result, so failed items simply remain empty.
    /// </summary>
    public async Task<BatchCallResult> TranslateBatchAsync(
        IReadOnlyList<string> texts,
        string targetLanguage,
        string? pageUrl,
        CancellationToken ct = default)
    {
        // Empty input succeeds with an empty list, without checking IsDisabled and without sending
        // anything.
        if (texts.Count == 0)
            return new BatchCallResult {Translations = new List<BatchTranslationDto>(), Failure = BatchFailure.None};

        // Translations stays null here. DisabledFailure reports why the client is disabled.
        if (IsDisabled)
            return new BatchCallResult {Failure = DisabledFailure()};

        // Slots are appended chunk by chunk in input order, so all[i] ends up belonging to
        // texts[i].
        var all = new List<BatchTranslationDto?>(texts.Count);
        var chunk = new List<string>();
        var chunkChars = 0;

        for (var i = 0; i < texts.Count; i++)
        {
            var text = texts[i] ?? string.Empty;
            // The budget is read again for each text because a 413 during an earlier flush may
            // have shrunk it. For example, after a 413 reporting a 3000-character limit, later
            // chunks close at 3000 characters instead of 8000.
            var charLimit = _maxCharsPerRequest;
            // The chunk.Count > 0 guard lets a text longer than the budget still go out alone
            // rather than trigger an empty flush. With a budget of 8000 and texts of 5000 and 4000
            // characters, 9000 > 8000, so the first text is flushed by itself.
            if (chunk.Count > 0 && (chunk.Count >= MaxTextsPerBatch || chunkChars + text.Length > charLimit))
            {
                var early = await FlushChunkAsync(all, chunk, targetLanguage, pageUrl, ct).ConfigureAwait(false);
                // A terminal failure stops the loop, and the remaining texts get no slots at all.
                if (early != null) return early;
                // A new list is allocated instead of clearing the old one, because
                // DiscoverFireAndForget handed the old list to a background task that may still be
                // reading it.
                chunk = new List<string>();
                chunkChars = 0;
            }

            chunk.Add(text);
            // Length counts UTF-16 code units, not encoded bytes, so the budget is only an
            // approximation of the request size.
            chunkChars += text.Length;
        }

        if (chunk.Count > 0)
        {
            var early = await FlushChunkAsync(all, chunk, targetLanguage, pageUrl, ct).ConfigureAwait(false);
            if (early != null) return early;
        }

        return new BatchCallResult {Translations = all, Failure = BatchFailure.None};
    }

    /// <summary>
    /// Sends one chunk (with a single 413-triggered re-chunk at the smaller size), appends
    /// its slots, and fires discover for the chunk's texts. Returns a failure result if
    /// the chunk failed terminally (ending the loop), otherwise <c>null</c>.
    /// </summary>
    private async Task<BatchCallResult?> FlushChunkAsync(
        List<BatchTranslationDto?> all,
        List<string> chunk,
        string targetLanguage,
        string? pageUrl,
        CancellationToken ct)
    {
        var result = await SendBatchChunkAsync(chunk, targetLanguage, pageUrl, ct).ConfigureAwait(false);
        if (result.Failure == BatchFailure.PayloadTooLarge)
        {
            // SendBatchChunkAsync has already shrunk the shared budget while handling the 413, so
            // this single re-chunk splits at the new, smaller size.
            result = await ResendRechunkedAsync(chunk, targetLanguage, pageUrl, ct).ConfigureAwait(false);
        }

        // On failure, all holds only the earlier chunks, so its count is smaller than the input
        // count. It is null when no chunk succeeded.
        if (result.Failure != BatchFailure.None)
        {
            // Results from earlier (already-sent) chunks remain valid; this chunk is lost as a whole.
            return new BatchCallResult
                {Translations = all.Count > 0 ? all : null, Failure = result.Failure};
        }

        var chunkResult = result.Translations;
        for (var c = 0; c < chunk.Count; c++)
        {
            // Slots are matched by position. A missing server item becomes null, and server items
            // beyond chunk.Count are ignored.
            all.Add(chunkResult != null && c < chunkResult.Count ? chunkResult[c] : null);
        }

        // Discovery runs only for chunks that succeeded. The chunk passed here includes texts that
        // the re-chunk path dropped.
        DiscoverFireAndForget(chunk, pageUrl);
        return null;
    }

    /// <summary>
    /// Splits a chunk that drew a 413 into sub-batches within the reduced budget. It returns a list
    /// aligned with the chunk, where dropped or rejected texts stay null.
    /// </summary>
    private async Task<BatchCallResult> ResendRechunkedAsync(
        List<string> texts,
        string targetLanguage,
        string? pageUrl,
        CancellationToken ct)
    {
        // The floor keeps the sub-batch budget at or above 200 characters.
        var limit = Math.Max(MinCharsPerBatch, _maxCharsPerRequest);
        var results = new List<BatchTranslationDto?>(texts.Count);
        // Pre-filling with nulls keeps every index position even when texts are skipped, so the
        // result always has texts.Count entries.
        for (var i = 0; i < texts.Count; i++) results.Add(null);

        var sub = new List<string>();
        var subIndices = new List<int>();
        var subChars = 0;

        // This local function shares the sub, subIndices, subChars and results state with the loop
        // below.
        async Task<BatchFailure> FlushSubAsync()
        {
            if (sub.Count == 0) return BatchFailure.None;
            var r = await SendBatchChunkAsync(sub, targetLanguage, pageUrl, ct).ConfigureAwait(false);
            // A second 413 does not abort the run: that sub-batch's slots stay null and later
            // sub-batches are still sent. The fixed limit used here is not lowered again even
            // though the shared budget may shrink.
            if (r.Failure == BatchFailure.PayloadTooLarge)
            {
                WarnOnce(ref _oversizedWarned, "warn",
                    "[Evravio] Server rejected a re-chunked request (413); dropping the oversized text(s).");
            }
            else if (r.Failure != BatchFailure.None)
            {
                // Any other failure returns before the state is cleared, and the caller reports it
                // together with the partial results.
                return r.Failure;
            }
            else
            {
                var list = r.Translations;
                if (list != null)
                {
                    for (var i = 0; i < subIndices.Count && i < list.Count; i++)
                        results[subIndices[i]] = list[i];
                }
            }

            // The same list instances are reused. Clearing is possible only here because the send
            // they were part of has already completed.
            sub.Clear();
            subIndices.Clear();
            subChars = 0;
            return BatchFailure.None;
        }

        for (var i = 0; i < texts.Count; i++)
        {
            var text = texts[i] ?? string.Empty;
            // With a limit of 3000, a 3500-character text is skipped and its slot stays null.
            if (text.Length > limit)
            {
                // A single text that still exceeds the server limit can never be translated.
                WarnOnce(ref _oversizedWarned, "warn",
                    $"[Evravio] Dropping text(s) longer than the server's {limit}-character request limit.");
                continue;
            }

            if (sub.Count > 0 && (subChars + text.Length > limit || sub.Count >= MaxTextsPerBatch))
            {
                var early = await FlushSubAsync().ConfigureAwait(false);
                if (early != BatchFailure.None)
                    return new BatchCallResult {Translations = results, Failure = early};
            }

            sub.Add(text);
            subIndices.Add(i);
            subChars += text.Length;
        }

        // Sends whatever remains after the loop. If nothing remains, FlushSubAsync returns None at
        // once.
        var terminal = await FlushSubAsync().ConfigureAwait(false);
        if (terminal != BatchFailure.None)
            return new BatchCallResult {Translations = results, Failure = terminal};

        return new BatchCallResult {Translations = results, Failure = BatchFailure.None};
    }

    /// <summary>
    /// Fire-and-forget feed (never awaited): sends the texts to the discover endpoint.
    /// Uses the same concurrency and pacing limits as the translation requests.
    /// </summary>
    private void DiscoverFireAndForget(List<string> texts, string? pageUrl)
    {
        try
        {
            // Checks happen before scheduling, and DiscoverAsync checks IsDisabled again before
            // each slice.
            if (texts.Count == 0 || IsDisabled) return;
            // The task is discarded rather than awaited. DiscoverAsync swallows its own
            // exceptions, so nothing surfaces to callers.
            _ = Task.Run(() => DiscoverAsync(texts, pageUrl));
        }
        catch
        {
            // Discover feed never throws to callers.
        }
    }

    private async Task DiscoverAsync(List<string> texts, string? pageUrl)
    {
        try
        {
            // Slices hold up to 200 texts each, so 450 texts become three requests of 200, 200 and
            // 50.
            for (var offset = 0; offset < texts.Count; offset += MaxTextsPerDiscover)
            {
                if (IsDisabled) return;
                // GetRange copies the slice, so the request payload does not depend on the source
                // list afterwards.
                var slice = texts.GetRange(offset, Math.Min(MaxTextsPerDiscover, texts.Count - offset));
                using var response = await SendPacedAsync(
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/discover");
                        var payload = new DiscoverRequest
                        {
                            ApiKey = _options.ApiKey ?? string.Empty,
                            PageUrl = pageUrl,
                            Texts = slice
                        };
                        request.Content = new StringContent(
                            JsonSerializer.Serialize(payload, EvravioJsonContext.Default.DiscoverRequest),
                            Encoding.UTF8,
                            "application/json");
                        return request;
                    },
                    CancellationToken.None).ConfigureAwait(false);
                // Content is ignored; failure has no effect on the translation path.
            }
        }
        catch
        {
            // Swallowed: discover feed is best-effort only.
        }
    }

    /// <summary>
    /// Sends one batch request and returns its result, or a failure marker. Honors 429
    /// (quota vs CAPTCHA vs rate limit), auth failures, 413, 400/404, and bounded retries
    /// with capped exponential backoff on other transient failures.
    /// </summary>
    private async Task<BatchCallResult> SendBatchChunkAsync(
        List<string> texts,
        string targetLanguage,
        string? pageUrl,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Checking on every attempt stops retries once a concurrent call sets a cooldown or a
            // disable.
            if (IsDisabled)
                return new BatchCallResult {Failure = DisabledFailure()};

            try
            {
                using var response = await SendPacedAsync(
                    () =>
                    {
                        // The factory builds a fresh message on every attempt, since an
                        // HttpRequestMessage cannot be sent twice.
                        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/batch");
                        var payload = new BatchRequest
                        {
                            ApiKey = _options.ApiKey ?? string.Empty,
                            Texts = texts,
                            TargetLanguage = targetLanguage,
                            PageUrl = pageUrl
                        };
                        request.Content = new StringContent(
                            JsonSerializer.Serialize(payload, EvravioJsonContext.Default.BatchRequest),
                            Encoding.UTF8,
                            "application/json");
                        return request;
                    },
                    ct).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var body = await HttpContentPolyfills.ReadAsStringAsync(response.Content, ct).ConfigureAwait(false);
                    var parsed = JsonSerializer.Deserialize(body, EvravioJsonContext.Default.BatchResponseDto);
                    // A missing or null translations array yields an empty list. FlushChunkAsync
                    // then pads every slot with null.
                    var list = new List<BatchTranslationDto?>(parsed?.Translations?.Count ?? 0);
                    if (parsed?.Translations != null)
                    {
                        foreach (var t in parsed.Translations) list.Add(t);
                    }

                    NotifyState(EvravioClientState.Healthy);
                    return new BatchCallResult {Translations = list, Failure = BatchFailure.None};
                }

                // A 413 is never retried here. The caller re-chunks under the budget that
                // ShrinkCharLimit has just lowered.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    var body = await SafeReadBodyAsync(response, ct).ConfigureAwait(false);
                    // ParseLimit returns 0 when the body reports no limit, which makes
                    // ShrinkCharLimit halve the budget instead.
                    ShrinkCharLimit(ParseLimit(body));
                    return new BatchCallResult {Failure = BatchFailure.PayloadTooLarge};
                }

                var (failure, shouldRetry, delayMs) = await ClassifyAsync(response, attempt, ct).ConfigureAwait(false);
                if (!shouldRetry) return new BatchCallResult {Failure = failure};
                if (delayMs > 0) await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation is reported as a Transient failure rather than thrown.
                return new BatchCallResult {Failure = BatchFailure.Transient};
            }
            catch (Exception ex)
            {
                _log("debug", "batch request failed: " + ex.Message);
                if (attempt >= MaxAttempts - 1) return new BatchCallResult {Failure = BatchFailure.Transient};
                await Task.Delay((1 << attempt) * 1000, ct).ConfigureAwait(false);
            }
        }

        return new BatchCallResult {Failure = BatchFailure.Transient};
    }

    /// <summary>
    /// Runs <paramref name="requestFactory"/> under the shared concurrency limit and the
    /// minimum request spacing, using the shared static <see cref="HttpClient"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendPacedAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct)
    {
        // The concurrency slot is taken first and held through the whole send. Pacing sits inside
        // it, so at most two requests are waiting out their spacing or in flight at once.
        await _concurrency.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _pacing.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Example: the last start was at 1000 ms and the clock reads 1200 ms, so elapsed
                // is 200 and the wait is 300 ms.
                var elapsed = MonotonicClock.Milliseconds - Volatile.Read(ref _lastRequestStart);
                var wait = MinRequestSpacingMs - elapsed;
                if (wait > 0) await Task.Delay((int)wait, ct).ConfigureAwait(false);
                // The start time is stamped after the delay while _pacing is still held, so the
                // next request measures its spacing from this request's actual start.
                Volatile.Write(ref _lastRequestStart, MonotonicClock.Milliseconds);
            }
            finally
            {
                _pacing.Release();
            }

            using var request = requestFactory();
            // ResponseContentRead buffers the body before returning, so callers can read it after
            // the request message has been disposed.
            return await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        }
        finally
        {
            _concurrency.Release();
        }
    }

    /// <summary>Converts a non-success response into a failure outcome and retry decision.</summary>
    private async Task<(BatchFailure Failure, bool ShouldRetry, int DelayMs)> ClassifyAsync(
        HttpResponseMessage response,
        int attempt,
        CancellationToken ct)
    {
        var status = (int)response.StatusCode;

        if (status == 429)
        {
            var body = await SafeReadBodyAsync(response, ct).ConfigureAwait(false);
            // The quota block is stored in the settings store, so it lasts for the rest of the day
            // and is not limited to this instance.
            if (body.Contains("quota", StringComparison.OrdinalIgnoreCase))
            {
                _settings.SetQuotaBlockedToday();
                WarnOnce(ref _quotaWarned, "warn",
                    "[Evravio] Monthly AI translation quota exhausted (429). Translation paused until the next calendar day; UI stays in the source language.");
                NotifyState(EvravioClientState.QuotaPausedUntilTomorrow);
                return (BatchFailure.QuotaExhausted, false, 0);
            }

            if (body.Contains("captcha", StringComparison.OrdinalIgnoreCase))
            {
                // A CAPTCHA request is never retried in place. The 15-minute cooldown blocks all
                // callers of this client.
                SetCooldown(TimeSpan.FromMinutes(15));
                WarnOnce(ref _captchaWarned, "warn",
                    "[Evravio] Server requested CAPTCHA verification; translation paused for 15 minutes.");
                NotifyState(EvravioClientState.Backoff);
                return (BatchFailure.Transient, false, 0);
            }

            // Plain rate-limit 429: honor Retry-After, default 60s cooldown.
            var retryAfter = GetRetryAfterSeconds(response) ?? 60;
            // Short waits are retried in place while attempts remain. Retry-After: 5 on attempt 0
            // waits 5000 ms and tries again, while 30 seconds, or a missing header treated as 60,
            // becomes a shared cooldown.
            if (retryAfter <= 10 && attempt < MaxAttempts - 1)
            {
                return (BatchFailure.Transient, true, retryAfter * 1000);
            }

            SetCooldown(TimeSpan.FromSeconds(retryAfter));
            _log("debug", $"rate limited (429); pausing requests for {retryAfter}s");
            NotifyState(EvravioClientState.Backoff);
            return (BatchFailure.Transient, false, 0);
        }

        if (status is 401 or 402 or 403)
        {
            var body = await SafeReadBodyAsync(response, ct).ConfigureAwait(false);

            // 403 with language_not_enabled is per-language, not a project failure.
            if (status == 403 && body.Contains("language_not_enabled", StringComparison.OrdinalIgnoreCase))
                return (BatchFailure.LanguageNotEnabled, false, 0);

            // No code in this class clears the flag, so the client stays disabled for its whole
            // lifetime.
            _fatalDisabled = true;
            WarnOnce(ref _fatalWarned, "error",
                $"[Evravio] API rejected the request ({status}): {Truncate(body)}. Translation disabled for this session. Check your key and project at translate-api.example/dashboard.");
            NotifyState(EvravioClientState.DisabledForSession);
            return (BatchFailure.Fatal, false, 0);
        }

        if (status is 400 or 404)
        {
            // 400 and 404 are not retried. They count as Transient, so only this batch is lost.
            _log("warn", $"request rejected with HTTP {status}; dropping this batch");
            return (BatchFailure.Transient, false, 0);
        }

        // 5xx / other transient failure: bounded retries with capped backoff (1s, 2s).
        if (attempt < MaxAttempts - 1)
        {
            // Attempt 0 waits 1000 ms and attempt 1 waits 2000 ms. Attempt 2 falls through to the
            // line below without retrying.
            return (BatchFailure.Transient, true, (1 << attempt) * 1000);
        }

        return (BatchFailure.Transient, false, 0);
    }

    /// <summary>Maps the disabled state to a batch failure.</summary>
    private BatchFailure DisabledFailure()
    {
        // Unlike State, the quota block is checked before the session disable here. An active
        // cooldown maps to Transient.
        if (_settings.IsQuotaBlockedToday) return BatchFailure.QuotaExhausted;
        if (_fatalDisabled) return BatchFailure.Fatal;
        return BatchFailure.Transient;
    }

    private void SetCooldown(TimeSpan duration)
    {
        // Each call overwrites the deadline, so the most recent cooldown wins, whether it is
        // longer or shorter than the previous one.
        Volatile.Write(ref _cooldownUntil, MonotonicClock.Milliseconds + (long)duration.TotalMilliseconds);
    }

    /// <summary>Shrinks the effective per-batch character budget after a 413 response.</summary>
    private void ShrinkCharLimit(int serverLimit)
    {
        var current = _maxCharsPerRequest;
        // With current 8000 and a server limit of 3000, the target is 3000; with no reported limit
        // it is 4000. At 200 the halving gives max(200, 100) = 200, so nothing changes, and a
        // server limit above current leaves the budget alone.
        var target = serverLimit > 0
            ? Math.Min(current, Math.Max(MinCharsPerBatch, serverLimit))
            : Math.Max(MinCharsPerBatch, current / 2);
        if (target < current)
        {
            _maxCharsPerRequest = target;
            _log("debug", $"server request limit reached (413); re-chunking to ≤{target} characters per batch");
        }
    }

    /// <summary>Best-effort reading of the server's reported limit from the error body.</summary>
    private static int ParseLimit(string body)
    {
        try
        {
            // A body that is empty, not JSON, or lacks a limit yields 0.
            return JsonSerializer.Deserialize(body, EvravioJsonContext.Default.ApiErrorResponse)?.Limit ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    private void NotifyState(EvravioClientState state)
    {
        try
        {
            // Successes notify Healthy every time, so subscribers may receive the same state
            // repeatedly.
            StateChanged?.Invoke(state);
        }
        catch
        {
            // State callbacks must never break the engine.
        }
    }

    private void WarnOnce(ref int flag, string level, string message)
    {
        // Exchange returns the old value atomically, so only the first caller sees 0 and logs the
        // message.
        if (Interlocked.Exchange(ref flag, 1) == 0)
        {
            _log(level, message);
        }
    }

    private static async Task<string> SafeReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty string on any read error lets the substring checks in ClassifyAsync run
            // without null checks.
            return await HttpContentPolyfills.ReadAsStringAsync(response.Content, ct).ConfigureAwait(false) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int? GetRetryAfterSeconds(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header == null) return null;
        if (header.Delta is {} delta)
            return Math.Max(0, (int)Math.Ceiling(delta.TotalSeconds));
        if (header.Date is {} date)
        {
            var seconds = (date - DateTimeOffset.UtcNow).TotalSeconds;
            return seconds > 0 ? (int)Math.Ceiling(seconds) : 0;
        }

        return null;
    }

    private static string Truncate(string body)
    {
        var single = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The body is flattened to one line and cut at 200 characters, with an ellipsis appended
        // when it was cut.
        return single.Length <= 200 ? single : single.Substring(0, 200) + "…";
    }

    private static HttpClient CreateHttpClient()
    {
        // Requests that exceed the 10-second timeout throw, and the send loops treat that as a
        // retryable failure.
        var client = new HttpClient {Timeout = TimeSpan.FromSeconds(10)};
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Evravio-Sdk/0.1.0");
        return client;
    }

    /// <summary>
    /// One HttpClient is shared by all instances, but the semaphores and spacing state are per
    /// instance, so the concurrency and spacing limits apply only within one client.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
}
