using System;
using System.Security.Cryptography;
using System.Text;

namespace Evravio.Sdk;

/// <summary>
/// Normalization and hashing per spec §3.2 + §3.4.
/// These algorithms are normative; only the .cs formatting is allowed to differ.
/// </summary>
internal static class TextNormalizer
{
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string formC;
        try
        {
            // Normalizing to NFC makes composed and decomposed forms of the same text hash alike.
            formC = text!.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Invalid UTF-16 surrogate sequences make normalization throw.
            // Fall back to the raw text rather than crash on a game string (safe mode).
            formC = text!;
        }

        var sb = new StringBuilder(formC.Length);
        bool inWhitespaceRun = false;

        foreach (var ch in formC)
        {
            if (char.IsWhiteSpace(ch))
            {
                inWhitespaceRun = true;
                continue;
            }

            // Non-whitespace char. If we were in a whitespace run and the accumulator is non-empty, emit one space.
            if (inWhitespaceRun && sb.Length > 0)
            {
                sb.Append(' ');
            }
            inWhitespaceRun = false;
            sb.Append(ch);
        }

        return sb.ToString();
    }

    public static string Hash(string normalizedText)
    {
        // The hash runs over the UTF-8 bytes and returns 64 lowercase hex characters. This is the
        // SourceHash that KeyRegistry compares.
        var bytes = Encoding.UTF8.GetBytes(normalizedText);
        using (var sha = SHA256.Create())
        {
            var digest = sha.ComputeHash(bytes);
            var sb = new StringBuilder(digest.Length * 2);
            foreach (var b in digest)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
