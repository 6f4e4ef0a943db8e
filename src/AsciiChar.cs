namespace Evravio.Sdk;

/// <summary>
/// Ordinal, culture-invariant ASCII classification, for the machine generated
/// strings classified in hot validity loops.
/// </summary>
internal static class AsciiChar
{
    public static bool IsLetterOrDigit(char c)
    {
        // Unlike char.IsLetterOrDigit, this accepts only ASCII, so accented letters make a string
        // not token-like.
        return IsDigit(c) || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
    }

    public static bool IsDigit(char c)
    {
        return c >= '0' && c <= '9';
    }
}
