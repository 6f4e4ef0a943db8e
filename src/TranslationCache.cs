namespace Evravio.Sdk;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

/// <summary>
/// Two-level translation cache: an in-memory dictionary (hash -> translated) per language, plus an optional disk
/// backing (<c>{safeLang}.jsonl</c> under a writable directory) so a relaunch can display
/// translations before any API call.
/// </summary>
/// <remarks>
/// Keyed by the normalized-text hash only — the target language is the cache's "file"/map, never part of the key
/// itself.
/// Memory bound: the disk file for a language is capped at 10 MB total. Once a
/// language's file reaches the cap, new translations for it stay in memory only (still served this session) and are
/// never written to disk beyond that point; a one-time warning is logged per language. Never truncates an existing
/// file.
/// Corrupt/unreadable lines are skipped, never throw.
/// </remarks>
internal sealed class TranslationCache
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes per language file; the check runs before an append, so a
    /// file can end slightly above it.
    /// </summary>
    private const long MaxBytesPerLanguage = 10 * 1024 * 1024;

    private readonly string _directory; // null = memory only
    private readonly Action<string, string> _log;
    /// <summary>
    /// Outer maps ignore case on the language, while inner hash maps are created with ordinal
    /// comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _memory =
        new(StringComparer.OrdinalIgnoreCase);
    // language -> hashes whose API translation was identical to the source text (target language already uses
    // the same script as English). Remembered so we don't re-request the same English text forever.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _identity =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Running byte total per language, seeded from the file length on load and grown by each
    /// appended line's UTF-8 size.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _diskBytes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures the cap warning is logged once per language rather than on every later Put.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _capWarned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks a language as loaded before reading it, so a failed or missing file is never retried
    /// this session.
    /// </summary>
    private readonly HashSet<string> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _loadGate = new();
    private readonly object _writeGate = new();

    public TranslationCache(string directory, Action<string, string> log)
    {
        _directory = directory;
        _log = log;
    }

    /// <summary>Loads <c>{language}.jsonl</c> once per language, skipping malformed lines.</summary>
    public void EnsureLoaded(string language)
    {
        if (_directory == null) return; // memory-only: nothing to load
        lock (_loadGate)
        {
            // Add returns false for a language already attempted, so concurrent callers read the
            // file at most once.
            if (!_loaded.Add(language)) return;
        }

        try
        {
            var path = FilePath(language);
            if (path == null || !File.Exists(path)) return;

            // Seeding the byte count from the existing file keeps the cap enforced across
            // relaunches.
            _diskBytes[language] = new FileInfo(path).Length;
            var languageMap = _memory.GetOrAdd(language, _ => new ConcurrentDictionary<string, string>(StringComparer.Ordinal));
            var loaded = 0;
            foreach (var rawLine in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                try
                {
                    var line = System.Text.Json.JsonSerializer.Deserialize(rawLine, EvravioJsonContext.Default.CacheLine);
                    // Lines lacking a hash or translation are skipped; later lines for the same
                    // hash overwrite earlier ones.
                    if (line?.Source is not { Length: > 0 } hash || line.Translated is not { Length: > 0 } translated) continue;
                    languageMap[hash] = translated;
                    loaded++;
                }
                catch
                {
                    // skip corrupt lines, never throw
                }
            }
            _log("debug", $"cache: loaded {loaded} entries for '{language}'");
        }
        catch (Exception ex)
        {
            _log("warn", $"cache: failed to load '{language}': {ex.Message}");
        }
    }

    public bool TryGet(string language, string hash, out string translated)
    {
        if (_memory.TryGetValue(language, out var map) && map.TryGetValue(hash, out translated)) return true;
        translated = string.Empty;
        return false;
    }

    /// <summary>
    /// Stores a translation (memory + disk append). Always updates the in-memory map so the value is served to live
    /// nodes this session, but disk writing stops once a language's file reaches the 10 MB cap (see class docs).
    /// </summary>
    public void Put(string language, string hash, string translated)
    {
        if (string.IsNullOrEmpty(translated)) return; // never cache empty translations
        var languageMap = _memory.GetOrAdd(language, _ => new ConcurrentDictionary<string, string>(StringComparer.Ordinal));
        // Only a new or changed value is appended, so repeated identical Puts do not grow the
        // file.
        var isNew = !languageMap.TryGetValue(hash, out var existing) || !string.Equals(existing, translated, StringComparison.Ordinal);
        languageMap[hash] = translated;

        if (isNew) AppendToDisk(language, hash, translated);
    }

    /// <summary>Marks a hash as already-target-language (API returned the same text) so it's never re-requested.</summary>
    public void MarkIdentity(string language, string hash)
    {
        _identity.GetOrAdd(language, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal)).TryAdd(hash, 0);
    }

    public bool IsIdentity(string language, string hash) =>
        _identity.TryGetValue(language, out var set) && set.ContainsKey(hash);

    private void AppendToDisk(string language, string hash, string translated)
    {
        if (_directory == null) return;
        try
        {
            var path = FilePath(language);
            if (path == null) return;

            // Once at the cap, disk writes stop for good; nothing is truncated, and memory still
            // serves the value.
            if (_diskBytes.GetOrAdd(language, 0L) >= MaxBytesPerLanguage)
            {
                if (_capWarned.TryAdd(language, true))
                    _log("warn", $"cache: {MaxBytesPerLanguage / 1024 / 1024} MB disk cap reached for '{language}'; new translations stay in memory only");
                return;
            }

            var line = System.Text.Json.JsonSerializer.Serialize(new CacheLine { Source = hash, Translated = translated }, EvravioJsonContext.Default.CacheLine) + "\n";
            // The write lock serializes appends from concurrent flushes so lines are not
            // interleaved.
            lock (_writeGate) File.AppendAllText(path, line);
            var lineBytes = Encoding.UTF8.GetByteCount(line);
            _diskBytes.AddOrUpdate(language, lineBytes, (_, v) => v + lineBytes);
        }
        catch (Exception ex)
        {
            _log("warn", $"cache: disk append failed: {ex.Message}");
        }
    }

    private string FilePath(string language)
    {
        if (_directory == null) return null;
        // Language codes are short ISO-ish strings; sanitize defensively so "EN" and "en" map to the same file.
        var sb = new StringBuilder(language.Length);
        foreach (var ch in language)
        {
            // Letters, digits and '-' are kept and lowercased, so "EN" and "en" share a file;
            // "pt_BR" becomes "ptbr.jsonl".
            if (char.IsLetterOrDigit(ch) || ch == '-') sb.Append(ch);
        }
        // A code with no usable characters gets no file; appends and loads for it are skipped.
        if (sb.Length == 0) return null;
        return Path.Combine(_directory, sb.ToString().ToLowerInvariant() + ".jsonl");
    }
}
