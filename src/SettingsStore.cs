using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Evravio.Sdk;

/// <summary>
/// Durable SDK settings (spec §8): the user's chosen UI language and the
/// quota-block flag. Small JSON file, read at startup, rewritten on change.
/// Values that fail to parse are treated as unset; nothing here can
/// stall startup or throw back into game code.
/// </summary>
internal sealed class SettingsStore
{
    private readonly string? _path; // null when no cache directory could be established
    private readonly Action<string, string> _log;
    private readonly object _gate = new();
    private SdkSettings _settings = new SdkSettings();

    public SettingsStore(string? directory, Action<string, string> log)
    {
        _log = log;
        _path = directory == null ? null : Path.Combine(directory, "settings.json");
        // Loading in the constructor means a read failure leaves default settings, with no
        // language and no quota block.
        Load();
    }

    /// <summary>The language code persisted by SetLanguage, or null.</summary>
    public string? PersistedLanguage
    {
        get { lock (_gate) return _settings.Language; }
    }

    /// <summary>Persists the user's UI language choice (spec §6.2). Best-effort: write failures are logged, never thrown.</summary>
    public void SetPersistedLanguage(string code)
    {
        lock (_gate)
        {
            if (string.Equals(_settings.Language, code, StringComparison.Ordinal))
            {
                return;
            }
            _settings.Language = code;
            // Saving under the lock keeps concurrent writers from interleaving partial files.
            Save();
        }
    }

    /// <summary>True when a quota_exceeded block is recorded for the current UTC date (spec §8).</summary>
    public bool IsQuotaBlockedToday
    {
        get
        {
            lock (_gate)
            {
                return string.Equals(_settings.QuotaBlockedDate, UtcToday(), StringComparison.Ordinal);
            }
        }
    }

    /// <summary>Records a quota_exceeded block for the current UTC date (spec §8). Best-effort.</summary>
    public void SetQuotaBlockedToday()
    {
        lock (_gate)
        {
            _settings.QuotaBlockedDate = UtcToday();
            Save();
        }
    }

    /// <summary>
    /// Uses the invariant format for ISO dates. The separator is a literal '-', so the value is the
    /// same in every culture.
    /// </summary>
    private static string UtcToday() => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Load()
    {
        if (_path == null)
        {
            return;
        }
        try
        {
            if (File.Exists(_path))
            {
                _settings =
                    JsonSerializer.Deserialize(File.ReadAllText(_path), EvravioJsonContext.Default.SdkSettings) ??
                    new SdkSettings();
            }
        }
        catch (Exception ex)
        {
            _log("warn", "settings: failed to read settings.json: " + ex.Message);
        }
    }

    private void Save()
    {
        if (_path == null)
        {
            return;
        }
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_settings, EvravioJsonContext.Default.SdkSettings));
        }
        catch (Exception ex)
        {
            _log("warn", "settings: failed to write settings.json: " + ex.Message);
        }
    }
}
