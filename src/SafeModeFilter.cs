/*
 * Decides whether a piece of text is worth sending for translation. It rejects text that is blank,
 * shorter than two characters after trimming, or has no letter. It then rejects text matching
 * machine-like patterns: email addresses, URLs, Windows and Unix paths, GUIDs, version strings,
 * timestamp-led log lines, code identifiers and long tokens. The text returns true only if it
 * passes every check. The regexes are built once as static compiled instances and reached through
 * accessor methods.
 */
using System.Text.RegularExpressions;

namespace Evravio.Sdk;

/// <summary>
/// Deterministic client mode default (spec §5.1 step 4): filters text that should
/// not be translated. Returns true when the text is worth sending to the server.
/// </summary>
internal static class SafeModeFilter
{
    public static bool ShouldTranslate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        // Length is measured after trimming, so " a " is rejected even though the raw string has
        // three characters.
        if (t.Length < 2)
        {
            return false;
        }

        // must contain at least one letter
        bool hasLetter = false;
        foreach (var c in t)
        {
            if (char.IsLetter(c))
            {
                hasLetter = true;
                break;
            }
        }
        if (!hasLetter)
        {
            return false;
        }

        // Email is the only unanchored pattern, so an address anywhere in a sentence rejects the
        // whole text; the other patterns must match at the start or span the whole string.
        if (EmailRegex().IsMatch(t)) return false;
        if (UrlRegex().IsMatch(t)) return false;
        if (WindowsPathRegex().IsMatch(t)) return false;
        if (UnixPathRegex().IsMatch(t)) return false;
        if (GuidRegex().IsMatch(t)) return false;
        if (VersionRegex().IsMatch(t)) return false;
        if (LogLineRegex().IsMatch(t)) return false;
        if (IsIdentifierLike(t)) return false;
        if (IsTokenLike(t)) return false;

        return true;
    }

    /// <summary>keyObject, PLAYER_SESSION_TOKEN, fooBarBaz</summary>
    private static bool IsIdentifierLike(string t)
    {
        foreach (var c in t)
        {
            if (!char.IsLetterOrDigit(c) && c != '_')
            {
                return false;
            }
        }

        // Any underscore in a string of only letters, digits and underscores marks it as an
        // identifier, such as PLAYER_SESSION_TOKEN, with no case check.
        if (t.Contains('_'))
        {
            return true;
        }

        // camelCase / PascalCase : a lowercase/digit followed by an uppercase (>= 2 segments in total)
        int transitions = 0;
        bool previousLowerOrDigit = false;
        bool first = true;
        bool hasLower = false;
        foreach (var c in t)
        {
            if (char.IsLower(c))
            {
                hasLower = true;
            }
            if (first)
            {
                transitions = 1; // the first character counts as the first segment
                first = false;
            }
            else if (char.IsUpper(c) && previousLowerOrDigit)
            {
                // Trace for fooBarBaz: f starts segment 1, B after o makes 2, B after r makes 3,
                // so it is rejected; Hello stays at 1 and is kept.
                transitions++;
            }
            previousLowerOrDigit = char.IsLower(c) || char.IsDigit(c);
        }

        // hasLower keeps codes like A1B from counting as identifiers: the digit before B gives two
        // segments, but there is no lowercase letter.
        return transitions >= 2 && hasLower;
    }

    /// <summary>High-entropy alphanumeric tokens (denied by safe mode).</summary>
    private static bool IsTokenLike(string t)
    {
        if (t.Length < 24)
        {
            return false;
        }
        bool hasDigit = false;
        foreach (var c in t)
        {
            // These are ASCII-only checks, unlike the Unicode char checks above, so any accented
            // letter or space means the text is not a token.
            bool allowed =
                AsciiChar.IsLetterOrDigit(c) ||
                c is '/' or '+' or '=' or '_' or '-';
            if (!allowed)
            {
                return false;
            }
            if (AsciiChar.IsDigit(c))
            {
                hasDigit = true;
            }
        }
        return hasDigit; // long mixed alnum; we accept that longer everyday words unlikely hit this path
    }

    // Accessors over the shared compiled instances below.
    private static Regex EmailRegex() => EmailRegexCompiled;
    private static Regex UrlRegex() => UrlRegexCompiled;
    private static Regex WindowsPathRegex() => WindowsPathRegexCompiled;
    private static Regex UnixPathRegex() => UnixPathRegexCompiled;
    private static Regex GuidRegex() => GuidRegexCompiled;
    private static Regex VersionRegex() => VersionRegexCompiled;
    private static Regex LogLineRegex() => LogLineRegexCompiled;

    private static readonly Regex EmailRegexCompiled = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)*\.[A-Za-z]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlRegexCompiled = new Regex(@"^([a-z][a-z0-9+.\-]*://|www\.)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex WindowsPathRegexCompiled = new Regex(@"^([A-Za-z]:[\\/]|\\\\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole string must be a slash-rooted path of word, dot or hyphen segments, so "/help me"
    /// with a space is kept.
    /// </summary>
    private static readonly Regex UnixPathRegexCompiled = new Regex(@"^/(?:[\w.\-]+/)*[\w.\-]+/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex GuidRegexCompiled = new Regex(@"^\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "1.2", "v2.0.1" or "1.0-beta"; at least one dot-separated part is required.
    /// </summary>
    private static readonly Regex VersionRegexCompiled = new Regex(@"^v?\d+(\.\d+)+(-[\w.]+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex LogLineRegexCompiled = new Regex(@"^\[?\d{4}-\d{2}-\d{2}[T ]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
