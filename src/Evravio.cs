/*
 * Static entry point of a translation SDK. Init builds the settings store, translation cache, key
 * registry, client, language manager and translation engine once, then loads the stored and server
 * language lists in the background and starts a registered UI adapter. T returns a translation
 * already cached for the target language, looked up first by caller key and then by normalized
 * text hash; otherwise it queues the text with the engine and returns the source text.
 * TranslateBatchAsync instead awaits the server for uncached strings and fills the cache.
 * Component callbacks return through the private handlers, which forward them to the adapter and
 * the public events, and public methods and properties catch their own exceptions so failures
 * degrade to source text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evravio.Sdk
{
    public static class Evravio
    {
        /// <summary>
        /// Serializes InitCore so that two concurrent Init calls cannot both build components.
        /// </summary>
        private static readonly object InitGate = new object();
        /// <summary>
        /// Written last inside InitGate, after every component field is assigned, so a reader that
        /// checks this flag first finds the fields already set.
        /// </summary>
        private static volatile bool _initialized;

        private static EvravioOptions _options;
        private static string _appName;
        private static string _cacheDirectory;
        private static SettingsStore _settings;
        private static TranslationCache _cache;
        private static KeyRegistry _keys;
        private static EvravioClient _client;
        private static LanguageManager _languages;
        private static TranslationEngine _engine;
        private static IUiTreeAdapter _adapter;

        /// <summary>
        /// 0 until TryStartAdapter wins the Interlocked.Exchange, then 1 for the life of the
        /// process.
        /// </summary>
        private static int _adapterStarted;
        /// <summary>
        /// Kept as an int so HandleClientState can swap it with Interlocked.Exchange; ClientState
        /// casts it back to the enum.
        /// </summary>
        private static int _clientState = 0;
        /// <summary>
        /// Defaults to a no-op so SafeLog is harmless before Init; as a result, warnings raised
        /// before any Init call are discarded.
        /// </summary>
        private static Action<string, string> _log = static (_, _) => { };

        public static event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        public static event Action LanguagesChanged;

        public static event Action TranslationsUpdated;

        internal static event Action<EvravioClientState> ClientStateChanged;

        internal static EvravioClientState ClientState => (EvravioClientState)_clientState;

        public static string CurrentLanguage
        {
            get
            {
                // Before Init _languages is null, so this yields an empty string rather than null.
                try { return _languages?.CurrentLanguage ?? string.Empty; }
                catch { return string.Empty; }
            }
        }

        public static string SourceLanguage
        {
            get
            {
                // Unlike CurrentLanguage, this returns null before Init or when the manager has no
                // source language.
                try { return _languages?.SourceLanguage; }
                catch { return null; }
            }
        }

        public static IReadOnlyList<LanguageInfo> AvailableLanguages
        {
            get
            {
                try { return _languages?.AvailableLanguages ?? Array.Empty<LanguageInfo>(); }
                catch { return Array.Empty<LanguageInfo>(); }
            }
        }

        public static void Init(string apiKey, EvravioOptions options = null)
        {
            try
            {
                InitCore(apiKey, options);
            }
            catch (Exception ex)
            {
                SafeLog("error", "[Evravio] Init failed; SDK disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Translates visible text into the current language.
        ///
        /// <paramref name="key"/> is the stable identity of the string for
        /// string-table apps:
        ///
        /// <code>Evravio.T("ItemsSheet.Title", () => L["Title"]);</code>
        ///
        /// When <paramref name="key"/> is null or equals the text, the text
        /// itself identifies the string.
        /// </summary>
        public static string T(string key, string fallback)
        {
            try
            {
                // A null fallback returns an empty string, and an empty one returns itself, so
                // callers never receive null.
                if (string.IsNullOrEmpty(fallback))
                {
                    return fallback ?? string.Empty;
                }

                string resolved;
                if (TryResolve(key, fallback, out resolved))
                {
                    return resolved;
                }

                // Nothing is cached yet, so the text is handed to the engine without the safe-mode
                // bypass, along with its key when the key differs from the text; this call still
                // returns the source text.
                _engine?.Enqueue(fallback, false, EffectiveKey(key, fallback));
                return fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Same as <see cref="T(string, string)"/>, with the fallback text produced by
        /// <paramref name="fallback"/>, as in the string-table usage above.
        /// </summary>
        public static string T(string key, Func<string> fallback)
        {
            string text;
            try
            {
                text = fallback?.Invoke();
            }
            catch
            {
                // A throwing lambda counts as a null fallback, so this call never throws either.
                text = null;
            }

            return T(key, text);
        }

        /// <summary>
        /// Returns the translation for <paramref name="fallback"/> when one
        /// is already cached for the current language. <paramref name="key"/>
        /// selects a per-key translation before falling back to the shared
        /// text translation.
        /// </summary>
        internal static bool TryResolve(string key, string fallback, out string translated)
        {
            // Set before any check so that every false return still leaves usable source text in
            // the out parameter.
            translated = fallback ?? string.Empty;
            try
            {
                // Before Init completes there is no cache to consult, so the caller falls back to
                // source text.
                if (string.IsNullOrEmpty(fallback) || !_initialized)
                {
                    return false;
                }

                var languages = _languages;
                var cache = _cache;
                if (languages == null || cache == null)
                {
                    return false;
                }

                // TargetLanguage rather than CurrentLanguage is used here; a null value means
                // there is nothing to translate into.
                var language = languages.TargetLanguage;
                if (language == null)
                {
                    return false;
                }

                var normalized = TextNormalizer.Normalize(fallback);
                // Text that normalizes to nothing has no hash worth looking up.
                if (normalized.Length == 0)
                {
                    return false;
                }

                var hash = TextNormalizer.Hash(normalized);

                // A key with its own recorded translation must not depend on
                // the shared text cache: two keys can share a fallback and
                // still deserve different translations.
                var lookupKey = EffectiveKey(key, fallback);
                var keys = _keys;
                if (lookupKey != null && keys != null && keys.TryResolve(language, lookupKey, hash, out var keyedTranslation))
                {
                    translated = keyedTranslation;
                    return true;
                }

                if (cache.TryGet(language, hash, out var cached))
                {
                    if (lookupKey != null)
                    {
                        // Copies the shared text translation under the key, so later calls with
                        // this key resolve in the step above.
                        keys?.Record(language, lookupKey, hash, cached);
                    }

                    translated = cached;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The key used for identity bookkeeping: only a key that differs
        /// from the fallback identifies anything. When the stable key equals
        /// the text, per-key tracking adds nothing over the text hash.
        /// </summary>
        private static string EffectiveKey(string key, string fallback)
        {
            // Examples: ("ItemsSheet.Title", "Title") gives "ItemsSheet.Title"; ("Title", "Title")
            // gives null; a blank or whitespace key gives null.
            return !string.IsNullOrWhiteSpace(key) && !string.Equals(key, fallback, StringComparison.Ordinal)
                ? key
                : null;
        }

        public static void SetLanguage(string code)
        {
            try
            {
                // Before any Init call _log is still the no-op default, so this warning is only
                // visible once Init has installed a logger.
                if (!_initialized || _languages == null)
                {
                    SafeLog("warn", "[Evravio] SetLanguage called before Init; ignored");
                    return;
                }

                _languages.SetLanguage(code);
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] SetLanguage failed: " + ex.Message);
            }
        }

        public static async Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> texts, string language = null)
        {
            string[] result;
            try
            {
                if (texts == null || texts.Count == 0)
                {
                    return Array.Empty<string>();
                }

                // The result is a copy whose length matches the input, with null entries turned
                // into empty strings. Entries that cannot be translated keep their source text, so
                // a failure part way through still returns a complete array.
                result = new string[texts.Count];
                for (int i = 0; i < texts.Count; i++)
                {
                    result[i] = texts[i] ?? string.Empty;
                }
            }
            catch
            {
                // Only reached if reading the caller's list throws; a partial copy is never
                // returned.
                return Array.Empty<string>();
            }

            try
            {
                // Fills result in place; any exception after the copy leaves the untouched entries
                // as source text.
                await TranslateBatchIntoAsync(result, language).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] TranslateBatchAsync degraded to source text: " + ex.Message);
            }

            return result;
        }

        public static void RegisterAdapter(IUiTreeAdapter adapter)
        {
            try
            {
                if (adapter == null)
                {
                    return;
                }

                // The adapter is stored even before Init; InitCore calls TryStartAdapter itself,
                // so registering either before or after Init works. Once _adapterStarted is set, a
                // later registration replaces the field but TryStartAdapter does not start the new
                // adapter.
                _adapter = adapter;

                if (_initialized)
                {
                    TryStartAdapter();
                }
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] RegisterAdapter failed: " + ex.Message);
            }
        }

        internal static EvravioOptions CurrentOptions => _options;

        internal static string AppName => _appName;

        internal static void EnqueueText(string text)
        {
            EnqueueText(text, false, null, null);
        }

        internal static void EnqueueText(string text, bool bypassSafeMode, string key = null, string pageUrl = null)
        {
            try
            {
                _engine?.Enqueue(text, bypassSafeMode, key, pageUrl);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Initialization
        // ---------------------------------------------------------------

        private static void InitCore(string apiKey, EvravioOptions options)
        {
            lock (InitGate)
            {
                // A call that returned early because the API key was missing never sets this flag,
                // so a later Init with a key is accepted.
                if (_initialized)
                {
                    SafeLog("warn", "[Evravio] Init called more than once; subsequent calls are ignored");
                    return;
                }

                if (options == null)
                {
                    options = new EvravioOptions();
                }

                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    // A non-blank apiKey argument overrides, in trimmed form, any key already set
                    // on the options object; the caller's instance is modified.
                    options.ApiKey = apiKey.Trim();
                }

                // Installed before the key check so that the missing-key error below reaches the
                // caller's logger.
                _log = WrapLogger(options.Logger);

                if (string.IsNullOrWhiteSpace(options.ApiKey))
                {
                    _log("error", "[Evravio] Init: API key is missing. SDK stays disabled; UI remains in the source language.");
                    return;
                }

                if (options.Mode == EvravioMode.WebView)
                {
                    _log("warn", "[Evravio] WebView mode is not supported yet; only the manual/API surface will be active.");
                }

                _options = options;

                // With no configured AppName the entry assembly name is used; SanitizeAppName
                // turns a null result into "app".
                var rawAppName = options.AppName ?? Assembly.GetEntryAssembly()?.GetName().Name;
                _appName = SanitizeAppName(rawAppName);

                // A null directory means no disk folder was available; the components then receive
                // null.
                _cacheDirectory = ResolveCacheDirectory(options);

                _settings = new SettingsStore(_cacheDirectory, _log);
                _cache = new TranslationCache(_cacheDirectory, _log);
                _keys = new KeyRegistry(_cacheDirectory, _log);
                // Client state changes from both the client and the engine pass through
                // HandleClientState, which drops repeats.
                _client = new EvravioClient(options, _settings, _log) { StateChanged = HandleClientState };
                _languages = new LanguageManager(options, _settings, _log, HandleLanguageChanged, RaiseLanguagesChanged);
                // Constructed after _appName is set, because PageUrl reads it and would return
                // null earlier.
                _engine = new TranslationEngine(
                    options,
                    _client,
                    _cache,
                    _keys,
                    _languages,
                    _log,
                    RaiseTranslationsUpdated,
                    HandleClientState,
                    PageUrl("manual"));

                // Seeds the stored state directly so that the first real change reported to
                // HandleClientState is compared against the client's starting state.
                _clientState = (int)_client.State;
                _initialized = true;
            }

            // Disk and network loading run outside InitGate and off the caller's thread, so Init
            // returns without waiting on either.
            _ = Task.Run(InitBackgroundAsync);
            // Runs after the lock is released, so an adapter's Start never executes while InitGate
            // is held.
            TryStartAdapter();
        }

        private static async Task InitBackgroundAsync()
        {
            // Fields are copied into locals once, so the checks below and the later uses refer to
            // the same instances.
            var cache = _cache;
            var languages = _languages;
            var client = _client;
            var cacheDirectory = _cacheDirectory;
            if (cache == null || languages == null || client == null)
            {
                return;
            }

            try
            {
                _keys?.EnsureLoaded();

                // Language list persisted from the last successful server call, used so a target
                // language is available before the network answers.
                var languagesPath = cacheDirectory == null ? null : Path.Combine(cacheDirectory, "languages.json");
                if (languagesPath != null && File.Exists(languagesPath))
                {
                    try
                    {
                        // A missing, unreadable or malformed file is ignored; the server response
                        // below still applies.
                        var diskLanguages = JsonSerializer.Deserialize<LanguagesResponse>(File.ReadAllText(languagesPath), EvravioJsonContext.Default.LanguagesResponse);
                        if (diskLanguages != null)
                        {
                            languages.ApplyServerLanguages(diskLanguages);
                        }
                    }
                    catch
                    {
                    }
                }

                var diskTarget = languages.TargetLanguage;
                if (diskTarget != null)
                {
                    // Loads the stored translations for the target from disk and tells listeners,
                    // so UI can refresh before the server replies.
                    cache.EnsureLoaded(diskTarget);
                    RaiseTranslationsUpdated();
                }

                var serverLanguages = await client.GetLanguagesAsync(CancellationToken.None).ConfigureAwait(false);
                if (serverLanguages != null)
                {
                    languages.ApplyServerLanguages(serverLanguages);

                    if (languagesPath != null)
                    {
                        try
                        {
                            // Overwrites the persisted list for the next start; a write failure
                            // only loses that head start.
                            File.WriteAllText(languagesPath, JsonSerializer.Serialize(serverLanguages, EvravioJsonContext.Default.LanguagesResponse));
                        }
                        catch
                        {
                        }
                    }

                    var target = languages.TargetLanguage;
                    // Loads and announces again only when the server list changes the target; the
                    // comparison ignores case, so "de" and "DE" count as the same target.
                    if (target != null && !string.Equals(target, diskTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        cache.EnsureLoaded(target);
                        RaiseTranslationsUpdated();
                    }
                }
            }
            catch (Exception ex)
            {
                _log("warn", "background initialization failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Translation private helpers
        // ---------------------------------------------------------------

        private static async Task TranslateBatchIntoAsync(string[] result, string language)
        {
            var languages = _languages;
            var cache = _cache;
            var client = _client;
            var options = _options;
            if (!_initialized || languages == null || cache == null || client == null || options == null)
            {
                return;
            }

            string lang;
            if (!string.IsNullOrWhiteSpace(language))
            {
                // An explicit language is only trimmed; without one the manager's target is used,
                // and no target means nothing happens.
                lang = language.Trim();
            }
            else
            {
                lang = languages.TargetLanguage;
            }

            if (string.IsNullOrEmpty(lang))
            {
                return;
            }

            var sourceLanguage = languages.SourceLanguage;
            // Requesting the source language is a no-op, and the comparison ignores case.
            if (sourceLanguage != null && lang.Equals(sourceLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Loads any stored translations for lang so that entries already known are served
            // without a server call.
            cache.EnsureLoaded(lang);

            var missing = new List<string>();
            var indicesByText = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            for (int i = 0; i < result.Length; i++)
            {
                var original = result[i];
                if (original.Length == 0)
                {
                    continue;
                }

                // In safe mode, texts that SafeModeFilter.ShouldTranslate rejects keep their
                // source text and are never sent.
                if (options.SafeMode && !SafeModeFilter.ShouldTranslate(original))
                {
                    continue;
                }

                var normalized = TextNormalizer.Normalize(original);
                if (normalized.Length == 0)
                {
                    continue;
                }

                var hash = TextNormalizer.Hash(normalized);
                if (cache.TryGet(lang, hash, out var cached))
                {
                    result[i] = cached;
                    continue;
                }

                // Marked earlier as translating to itself, so the text is kept and not requested
                // again.
                if (cache.IsIdentity(lang, hash))
                {
                    continue;
                }

                // Duplicates are collapsed by normalized text, so each distinct string is sent
                // once. Example: ["Save", "Open", "Save"] with nothing cached sends ["Save",
                // "Open"] and records Save at indices 0 and 2 and Open at index 1.
                if (!indicesByText.TryGetValue(normalized, out var indices))
                {
                    indices = new List<int>();
                    indicesByText[normalized] = indices;
                    missing.Add(normalized);
                }

                indices.Add(i);
            }

            if (missing.Count == 0)
            {
                return;
            }

            // The server is asked for the normalized strings in the order they were first seen;
            // the reply is matched to them by position.
            var call = await client.TranslateBatchAsync(missing, lang, PageUrl("api"), CancellationToken.None).ConfigureAwait(false);

            var translations = call.Translations;
            if (translations != null)
            {
                // A shorter reply leaves the remaining strings as source text. Continuing the
                // example, ["Guardar", "Abrir"] fills the result as ["Guardar", "Abrir",
                // "Guardar"].
                var count = Math.Min(missing.Count, translations.Count);
                for (int i = 0; i < count; i++)
                {
                    var normalized = missing[i];
                    var translated = translations[i]?.TranslatedText;
                    // An empty or missing entry is neither cached nor marked, so the string is
                    // requested again next time.
                    if (translated == null || translated.Length == 0)
                    {
                        continue;
                    }

                    var hash = TextNormalizer.Hash(normalized);

                    // A reply equal to its source after normalization is recorded as identity, so
                    // later batches skip it and the result keeps the original text.
                    if (TextNormalizer.Normalize(translated) == normalized)
                    {
                        cache.MarkIdentity(lang, hash);
                        continue;
                    }

                    cache.Put(lang, hash, translated);

                    foreach (var index in indicesByText[normalized])
                    {
                        result[index] = translated;
                    }
                }
            }

            // Only when the language came from the manager is it told the target is not enabled;
            // an explicit language from the caller leaves the language setting untouched.
            if (call.Failure == BatchFailure.LanguageNotEnabled && string.IsNullOrWhiteSpace(language))
            {
                languages.HandleLanguageNotEnabled();
            }
        }

        // ---------------------------------------------------------------
        // Event wiring
        // ---------------------------------------------------------------

        private static void HandleLanguageChanged(string newLanguage)
        {
            try
            {
                // The adapter is told before public subscribers; each notification has its own try
                // so a throwing handler does not block the ones after it.
                _adapter?.OnLanguageChanged(newLanguage);
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] adapter OnLanguageChanged failed: " + ex.Message);
            }

            try
            {
                LanguageChanged?.Invoke(null, new LanguageChangedEventArgs(newLanguage));
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] LanguageChanged handler threw: " + ex.Message);
            }

            // Loading the cache may touch disk, so it runs off the thread that changed the
            // language. TranslationsUpdated is raised only after the load, and the engine is
            // notified last.
            _ = Task.Run(() =>
            {
                try
                {
                    _cache?.EnsureLoaded(newLanguage);
                    RaiseTranslationsUpdated();
                    _engine?.OnLanguageChanged();
                }
                catch (Exception ex)
                {
                    SafeLog("warn", "[Evravio] cache preload for '" + newLanguage + "' failed: " + ex.Message);
                }
            });
        }

        private static void RaiseTranslationsUpdated()
        {
            try
            {
                TranslationsUpdated?.Invoke();
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] TranslationsUpdated handler threw: " + ex.Message);
            }
        }

        private static void RaiseLanguagesChanged()
        {
            try
            {
                LanguagesChanged?.Invoke();
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] LanguagesChanged handler threw: " + ex.Message);
            }
        }

        private static void HandleClientState(EvravioClientState state)
        {
            try
            {
                // The swap is atomic, so concurrent reports from the client and the engine cannot
                // both see a stale previous value; an unchanged state raises no event.
                var previous = Interlocked.Exchange(ref _clientState, (int)state);
                if (previous == (int)state)
                {
                    return;
                }

                ClientStateChanged?.Invoke(state);
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] ClientStateChanged handler threw: " + ex.Message);
            }
        }

        private static void TryStartAdapter()
        {
            var adapter = _adapter;
            var options = _options;
            if (!_initialized || adapter == null || options == null)
            {
                return;
            }

            // Magic, Manual and SemiAuto start the adapter. In WebView and ApiOnly the adapter stays
            // registered but is never started.
            if (options.Mode == EvravioMode.WebView || options.Mode == EvravioMode.ApiOnly)
            {
                return;
            }

            // The flag is set before Start runs, so a Start that throws is not retried, and racing
            // calls from Init and RegisterAdapter start the adapter at most once.
            if (Interlocked.Exchange(ref _adapterStarted, 1) == 1)
            {
                return;
            }

            try
            {
                adapter.Start();
            }
            catch (Exception ex)
            {
                SafeLog("warn", "[Evravio] UI adapter failed to start: " + ex.Message);
            }
        }

        private static string PageUrl(string windowName)
        {
            return _appName == null ? null : "app://" + _appName + "/" + windowName;
        }

        // ---------------------------------------------------------------
        // Local folders and app names
        // ---------------------------------------------------------------

        private static string ResolveCacheDirectory(EvravioOptions options)
        {
            try
            {
                string directory;
                if (!string.IsNullOrWhiteSpace(options.CacheDirectory))
                {
                    directory = options.CacheDirectory;
                }
                else
                {
                    // The folder name takes at most the first 16 characters of the API key, with
                    // anything other than letters, digits, '-' and '_' replaced by '_', so each
                    // key gets its own cache folder; for example "ab.cd" becomes "ab_cd".
                    var hash = new string((options.ApiKey ?? string.Empty).Take(16)
                        .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

                    if (hash.Length == 0)
                    {
                        hash = "default";
                    }

                    var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    directory = Path.Combine(root, "Evravio", "cache", "v1", hash);
                }

                // Also creates an explicitly configured directory; any failure here falls back to
                // a null directory, and the stores then work in memory only.
                Directory.CreateDirectory(directory);
                return directory;
            }
            catch (Exception ex)
            {
                _log("warn", "cache directory unavailable (" + ex.Message + "); running with in-memory cache only");
                return null;
            }
        }

        private static string SanitizeAppName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "app";
            }

            // Example: " My App! " is trimmed and lowercased to "my app!", characters
            // AsciiChar.IsLetterOrDigit rejects become '-', giving "my-app-", and trimming '-'
            // leaves "my-app".
            var chars = name.Trim().ToLowerInvariant().Select(c => AsciiChar.IsLetterOrDigit(c) ? c : '-');
            var result = new string(chars.ToArray()).Trim('-');
            // A name made only of rejected characters, such as "!!!", trims to nothing and becomes
            // "app".
            return result.Length == 0 ? "app" : result;
        }

        private static Action<string, string> WrapLogger(Action<string, string> logger)
        {
            if (logger == null)
            {
                // Without a logger the result is a no-op, so _log is never null after Init.
                return static (_, _) => { };
            }

            // A throwing user logger is silenced here, so logging can never break an SDK call.
            return (level, message) =>
            {
                try
                {
                    logger(level, message);
                }
                catch
                {
                }
            };
        }

        private static void SafeLog(string level, string message)
        {
            try
            {
                _log(level, message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Outcome of one batch request: the translations are matched to the sent strings by position,
    /// and Failure is checked by TranslateBatchIntoAsync for the language-not-enabled case.
    /// </summary>
    internal sealed class BatchCallResult
    {
        /// <summary>
        /// Null when nothing usable came back; TranslateBatchIntoAsync then changes no entries.
        /// </summary>
        public List<BatchTranslationDto> Translations { get; init; }

        public BatchFailure Failure { get; init; }
    }
}
