using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Evravio.Sdk;

/// <summary>
/// The on-disk key->translation cache (spec §8). Persisted resolutions survive app restarts and
/// are found with no network round-trip. A hash mismatch on lookup drops the entry so it
/// re-translates and is overwritten — the source text changed, so the old translation
/// is no longer good. All failures degrade silently to an empty in-memory map.
/// </summary>
internal sealed class KeyRegistry
{
    /// <summary>
    /// The cap is 5 MiB, 5,242,880 bytes, of keys.jsonl on disk. It is checked before each append,
    /// so the file can end up one line past the cap.
    /// </summary>
    private const long MaxDiskBytes = 5L * 1024 * 1024;

    private readonly string? _path; // null when no cache directory could be established
    private readonly Action<string, string> _log;
    private long _diskBytes;
    private int _capWarned;
    /// <summary>
    /// Set to 1 by the first EnsureLoaded call even when that load fails or finds no file, so the
    /// load is never retried.
    /// </summary>
    private int _loadedFlag;

    /// <summary>
    /// Language codes match case-insensitively here, while keys inside each language map match
    /// ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> _byLanguage =
        new(StringComparer.OrdinalIgnoreCase);

    // serialises the disk appends
    private readonly object _writeGate = new();

    public KeyRegistry(string? directory, Action<string, string> log)
    {
        // A null directory turns off disk persistence. Lookups and records still work in memory.
        _path = directory == null ? null : Path.Combine(directory, "keys.jsonl");
        _log = log;
    }

    /// <summary>Lazy, one-time load of keys.jsonl (called on the first key-bearing request).</summary>
    public void EnsureLoaded()
    {
        if (Interlocked.Exchange(ref _loadedFlag, 1) == 1)
        {
            return;
        }
        if (_path == null)
        {
            return;
        }
        try
        {
            if (!File.Exists(_path))
            {
                return; // fresh install; no file yet
            }
            // Seeds the cap budget from the existing file size, so a file already over the cap
            // gets no further appends after a restart.
            Interlocked.Exchange(ref _diskBytes, new FileInfo(_path).Length);

            // parse off-lock into a snapshot, then fill the language maps with single
            // ConcurrentDictionary ops - the concurrent path never sees a half-built nested
            // map, and no manual locking is needed alongside TryAdd/TryRemove.
            // a line that fails to parse is skipped
            var parsed = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(_path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    // A line that parses but lacks any of the four fields is dropped the same way
                    // a malformed line is.
                    var rec = JsonSerializer.Deserialize(line, EvravioJsonContext.Default.KeyLine);
                    if (rec is { Key: { Length: > 0 } key, Language: { Length: > 0 } lang,
                                 SourceHash: { Length: > 0 } hash, Translated: { Length: > 0 } tr })
                    {
                        if (!parsed.TryGetValue(lang, out var map))
                        {
                            map = new Dictionary<string, Entry>(StringComparer.Ordinal);
                            parsed[lang] = map;
                        }
                        // The file is append-only, so a key can appear on several lines. The later
                        // line replaces the earlier one, which keeps the newest translation.
                        map[key] = new Entry(hash, tr); // last write wins
                    }
                }
                catch
                {
                    // malformed line; skip
                }
            }
            int total = 0;
            foreach (var (lang, map) in parsed)
            {
                var dict = Map(lang);
                foreach (var (key, entry) in map)
                {
                    // TryAdd rather than assignment keeps any entry recorded in memory while the
                    // file was being parsed. A value newer than the file wins.
                    if (dict.TryAdd(key, entry))
                    {
                        total++;
                    }
                }
            }
            _log("debug", $"key registry: loaded {total} entries");
        }
        catch (Exception ex)
        {
            _log("warn", "key registry: failed to load keys.jsonl: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the stored translation for a key, or false if unknown or stale. On a
    /// hash mismatch the entry is dropped — a cached key whose text changed should read
    /// as a miss (spec §8), so it re-translates on the next pass instead of lingering
    /// until some other tier rewrites it.
    /// </summary>
    public bool TryResolve(string language, string key, string sourceHash, out string translated)
    {
        translated = string.Empty;
        try
        {
            if (_byLanguage.TryGetValue(language, out var map) && map.TryGetValue(key, out var entry))
            {
                // An ordinal hash comparison means any change to the normalized source text makes
                // the entry stale.
                if (string.Equals(entry.SourceHash, sourceHash, StringComparison.Ordinal))
                {
                    translated = entry.Translated;
                    return true;
                }
                // stale: remove so it counts as a miss, and the next translation
                // repopulates it with the current hash
                map.TryRemove(key, out _);
            }
        }
        catch
        {
            // safe mode: lookup failures are non-fatal
        }
        return false;
    }

    /// <summary>Records a resolution in memory and appends it to disk (capped, best-effort).</summary>
    public void Record(string language, string key, string sourceHash, string translated)
    {
        try
        {
            if (string.IsNullOrEmpty(language) ||
                string.IsNullOrEmpty(key) ||
                string.IsNullOrEmpty(sourceHash) ||
                string.IsNullOrEmpty(translated))
            {
                return;
            }

            // Record does not call EnsureLoaded. An entry recorded before the load runs stays in
            // memory, and the load will not replace it.
            var map = Map(language);
            if (map.TryGetValue(key, out var existing) &&
                string.Equals(existing.SourceHash, sourceHash, StringComparison.Ordinal) &&
                string.Equals(existing.Translated, translated, StringComparison.Ordinal))
            {
                // Skipping identical records keeps repeated resolutions from growing the file and
                // using up the cap.
                return; // identical; nothing to store or append
            }

            // Memory is updated even when the disk append is later skipped by the cap or fails, so
            // the value lasts only for this session.
            map[key] = new Entry(sourceHash, translated);
            AppendToDisk(language, key, sourceHash, translated);
        }
        catch (Exception ex)
        {
            _log("warn", "key registry: record failed: " + ex.Message);
        }
    }

    private ConcurrentDictionary<string, Entry> Map(string language)
    {
        return _byLanguage.GetOrAdd(language, _ => new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal));
    }

    private void AppendToDisk(string language, string key, string sourceHash, string translated)
    {
        if (_path == null)
        {
            return;
        }
        try
        {
            if (Interlocked.Read(ref _diskBytes) >= MaxDiskBytes)
            {
                // Only the first call that finds the cap reached logs the warning. Later calls
                // return silently.
                if (Interlocked.Exchange(ref _capWarned, 1) == 0)
                {
                    _log("warn", "key registry: disk cap reached for keys.jsonl; new key entries stay in memory only");
                }
                return;
            }
            var line = JsonSerializer.Serialize(
                new KeyLine { Key = key, Language = language, SourceHash = sourceHash, Translated = translated },
                EvravioJsonContext.Default.KeyLine) + "\n";
            // The lock covers only the write. The cap check above runs outside it, so concurrent
            // appends can each pass the check near the limit.
            lock (_writeGate)
            {
                File.AppendAllText(_path, line);
            }
            // count only what actually reached the file - a failed write must not be
            // counted as cap budget
            Interlocked.Add(ref _diskBytes, Encoding.UTF8.GetByteCount(line));
        }
        catch (Exception ex)
        {
            _log("warn", "key registry: disk append failed: " + ex.Message);
        }
    }

    private sealed class Entry
    {
        public Entry(string sourceHash, string translated)
        {
            SourceHash = sourceHash;
            Translated = translated;
        }

        public string SourceHash { get; }

        public string Translated { get; }
    }
}
