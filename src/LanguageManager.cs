using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evravio.Sdk;

/// <summary>
/// Owns the SDK's current UI language (spec §6.2). Resolution order on first load:
/// persisted choice -> DefaultLanguage -> the OS culture -> the project's source
/// language. A persisted choice that later fails is treated as unset, never as a
/// hard error.
/// </summary>
internal sealed class LanguageManager
{
    private readonly object _gate = new();
    private readonly EvravioOptions _options;
    private readonly SettingsStore _settings;
    private readonly Action<string, string> _log;
    private readonly Action<string> _onLanguageChanged;
    private readonly Action _onLanguagesChanged;

    private string? _sourceLanguage;
    private IReadOnlyList<LanguageInfo> _available = Array.Empty<LanguageInfo>();
    private string? _current;
    /// <summary>
    /// While false, any code is accepted as a pick, because there is no list yet to check it
    /// against.
    /// </summary>
    private bool _listKnown; // true once the /languages response has been applied

    public LanguageManager(
        EvravioOptions options,
        SettingsStore settings,
        Action<string, string> log,
        Action<string> onLanguageChanged,
        Action onLanguagesChanged)
    {
        _options = options;
        _settings = settings;
        _log = log;
        _onLanguageChanged = onLanguageChanged;
        _onLanguagesChanged = onLanguagesChanged;

        // Pre-init fallback so CurrentLanguage is meaningful even before
        // the /languages response arrives (spec §6.2 resolution order, minus the network tier).
        var persisted = _options.PersistLanguageChoice ? _settings.PersistedLanguage : null;
        // The OS culture is not consulted here. That tier needs the server list, so it only runs
        // in ResolveLocked.
        _current = !string.IsNullOrWhiteSpace(persisted)
            ? persisted
            : (!string.IsNullOrWhiteSpace(_options.DefaultLanguage) ? _options.DefaultLanguage : null);
    }

    public string? SourceLanguage
    {
        get { lock (_gate) return _sourceLanguage; }
    }

    public string CurrentLanguage
    {
        // Before the first response this can be the empty string, when nothing is persisted or
        // configured.
        get { lock (_gate) return _current ?? _sourceLanguage ?? string.Empty; }
    }

    /// <summary>The language to translate into, or null when no language is picked or the pick is the source language.</summary>
    public string? TargetLanguage
    {
        get
        {
            lock (_gate)
            {
                if (_current == null)
                {
                    return null;
                }
                if (_sourceLanguage != null && _current.Equals(_sourceLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return _current;
            }
        }
    }

    public IReadOnlyList<LanguageInfo> AvailableLanguages
    {
        get { lock (_gate) return _available; }
    }

    /// <summary>
    /// Applies the /languages response (spec §6.2). Re-resolves the current pick and
    /// fires OnLanguageChanged (outside the lock) when it differs.
    /// When the client narrows the server-enabled set to configured Languages
    /// (spec §6.6), the intersection also feeds LanguagesChanged.
    /// </summary>
    public void ApplyServerLanguages(LanguagesResponse response)
    {
        string? firedLanguage = null;
        bool fireLanguagesChanged;
        lock (_gate)
        {
            var source = string.IsNullOrWhiteSpace(response.SourceLanguage)
                ? null
                : response.SourceLanguage!.Trim();

            var languages = response.Languages ?? new List<LanguageInfo>();
            var configured = _options.Languages;
            if (configured != null && configured.Length > 0)
            {
                var wanted = new HashSet<string>(configured, StringComparer.OrdinalIgnoreCase);
                // The source language is always kept, even when it is not among the configured
                // Languages, so switching back to it stays possible.
                languages = languages.Where(l => wanted.Contains(l.Code) ||
                    (source != null && l.Code.Equals(source, StringComparison.OrdinalIgnoreCase))).ToList();
            }

            // Codes are compared in order, so the same set in a different order still fires
            // LanguagesChanged. The first response always fires it.
            fireLanguagesChanged = !_listKnown || !SameCodes(_available, languages);

            _sourceLanguage = source;
            _available = languages;
            _listKnown = true;

            var resolved = ResolveLocked();
            // A change only in letter case does not fire, and _current still takes the resolved
            // (listed) spelling.
            if (!string.Equals(resolved, _current, StringComparison.OrdinalIgnoreCase))
            {
                _current = resolved;
                // When the pick resolves to null, the event reports the source language, or an
                // empty string.
                firedLanguage = _current ?? _sourceLanguage ?? string.Empty;
            }
            else
            {
                _current = resolved;
            }
        }

        // Both events fire after the lock is released, so handlers can read properties or call
        // SetLanguage without deadlocking on _gate.
        if (fireLanguagesChanged)
        {
            FireLanguagesChanged();
        }

        if (firedLanguage != null)
        {
            FireChanged(firedLanguage);
        }
    }

    /// <summary>
    /// Switches to a language listed for the project, or to the source language.
    /// Before the list is known, any code is passed through as-is. A listed but
    /// unavailable code is ignored with a warning. Fires OnLanguageChanged
    /// (outside the lock) only when the language actually changes.
    /// </summary>
    public void SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        string? firedLanguage = null;
        lock (_gate)
        {
            var requested = code.Trim();
            var isSource = _sourceLanguage != null &&
                           requested.Equals(_sourceLanguage, StringComparison.OrdinalIgnoreCase);
            if (_listKnown && !isSource && FindListed(requested) == null)
            {
                _log("warn", $"SetLanguage('{requested}') ignored: language is not available for this project");
                return;
            }

            // Stores the listed spelling, so for example "PT-BR" is persisted as the server's
            // "pt-br".
            var newLanguage = FindListed(requested) ?? requested;
            if (_options.PersistLanguageChoice)
            {
                // The choice is persisted even when it equals the current language, so a pick that
                // came from a default becomes a saved choice.
                _settings.SetPersistedLanguage(newLanguage);
            }

            if (string.Equals(_current, newLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _current = newLanguage;
            firedLanguage = newLanguage;
        }

        if (firedLanguage != null)
        {
            FireChanged(firedLanguage);
        }
    }

    /// <summary>
    /// A translation response reported that the current language is not enabled (spec §6.2,
    /// unknown_language): the language was removed server-side after init. Fallback is
    /// the source language, and that language is dropped from the available list.
    /// </summary>
    public void HandleLanguageNotEnabled()
    {
        string? firedLanguage = null;
        bool fireLanguagesChanged = false;
        lock (_gate)
        {
            var bad = _current;
            if (bad == null)
            {
                return;
            }

            // Returns with no event when the current language is already the source language.
            // There is nothing to fall back to.
            if (_sourceLanguage != null && bad.Equals(_sourceLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return; // nothing to fall back to
            }

            _log("warn", $"language '{bad}' is not enabled for this project; falling back to the source language");

            var remaining = _available.Where(l => !l.Code.Equals(bad, StringComparison.OrdinalIgnoreCase)).ToList();
            fireLanguagesChanged = remaining.Count != _available.Count;
            _available = remaining;
            // _current becomes the source language, or null if the server gave none. Either way
            // TargetLanguage then returns null.
            _current = _sourceLanguage;
            firedLanguage = _sourceLanguage ?? string.Empty;
        }

        if (fireLanguagesChanged)
        {
            FireLanguagesChanged();
        }

        // Always fires, even when the language was not in the available list.
        FireChanged(firedLanguage);
    }

    /// <summary>Caller holds _gate. Falls back to the source language, which may be null.</summary>
    private string? ResolveLocked()
    {
        var persisted = _options.PersistLanguageChoice ? _settings.PersistedLanguage : null;
        if (IsUsable(persisted))
        {
            // Before the list is known, the persisted code is returned as-is. Afterwards it is
            // returned in its listed spelling, or as-is if it is the source language.
            return FindListed(persisted) ?? persisted;
        }

        if (IsUsable(_options.DefaultLanguage))
        {
            return FindListed(_options.DefaultLanguage) ?? _options.DefaultLanguage;
        }

        // OS culture (best effort)
        try
        {
            var culture = CultureInfo.CurrentUICulture;
            // Tries the full culture name first, for example "pt-BR", then the two-letter name
            // "pt". That way a regional entry wins over the base language.
            var byName = FindListed(culture.Name);
            if (byName != null)
            {
                return byName;
            }

            var byTwo = FindListed(culture.TwoLetterISOLanguageName);
            if (byTwo != null)
            {
                return byTwo;
            }
        }
        catch
        {
            // safe mode: culture detection is non-fatal
        }

        return _sourceLanguage;
    }

    /// <summary>
    /// True if the code is usable as a pick: present in the available list when the list is
    /// known, else (before the first response) any non-empty code is accepted.
    /// </summary>
    private bool IsUsable(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        if (!_listKnown)
        {
            return true;
        }
        if (FindListed(code) != null)
        {
            return true;
        }
        // the source language is always usable, so a deliberate switch to it is not undone
        return _sourceLanguage != null && code!.Trim().Equals(_sourceLanguage, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Case-insensitive lookup in the available list; returns the listed (canonical) code.</summary>
    private string? FindListed(string code)
    {
        var trimmed = code.Trim();
        foreach (var language in _available)
        {
            if (language.Code.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return language.Code;
            }
        }
        return null;
    }

    private static bool SameCodes(IReadOnlyList<LanguageInfo> a, IReadOnlyList<LanguageInfo> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            // Only Code is compared. Changes to Name, NativeName or Flag alone do not count as a
            // list change.
            if (!a[i].Code.Equals(b[i].Code, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private void FireChanged(string newLanguage)
    {
        try
        {
            _onLanguageChanged(newLanguage);
        }
        catch (Exception ex)
        {
            _log("warn", "language change notification failed: " + ex.Message);
        }
    }

    private void FireLanguagesChanged()
    {
        try
        {
            _onLanguagesChanged();
        }
        catch (Exception ex)
        {
            _log("warn", "languages-changed notification failed: " + ex.Message);
        }
    }
}
