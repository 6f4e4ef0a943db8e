/*
 * Checks the safe-mode filter's decision on ordinary words versus machine-looking strings, and
 * that TextNormalizer folds whitespace and Unicode forms so equal texts hash alike.
 */
using Xunit;

namespace Evravio.Sdk.Tests;

public sealed class TextRulesTests
{
    [Theory]
    [InlineData("Save file", true)]
    [InlineData("Hello", true)]
    [InlineData("/ starts with a slash", true)]
    [InlineData("a", false)]
    [InlineData("12345", false)]
    [InlineData("Write to user@example.com", false)]
    [InlineData("https://example.com/page", false)]
    [InlineData(@"C:\Users\me", false)]
    [InlineData("/usr/local/bin", false)]
    [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", false)]
    [InlineData("v1.2.3-beta", false)]
    [InlineData("2020-01-01 12:00 started", false)]
    [InlineData("PLAYER_SESSION_TOKEN", false)]
    [InlineData("fooBarBaz", false)]
    [InlineData("aGVsbG8-d29ybGQ9PT0+MTIzNDU2", false)]
    public void SafeModeFilter_SkipsMachineTextAndKeepsWords(string text, bool translate)
    {
        Assert.Equal(translate, SafeModeFilter.ShouldTranslate(text));
    }

    [Fact]
    public void TextNormalizer_FoldsWhitespaceAndComposesToOneHash()
    {
        // Trims the ends, turns each run of spaces, tabs or newlines into one space, and composes
        // e plus U+0301 into é.
        Assert.Equal("Café au lait", TextNormalizer.Normalize("  Cafe\u0301 \t au\n\nlait "));
        Assert.Equal(
            TextNormalizer.Hash(TextNormalizer.Normalize("Caf\u00e9 au lait")),
            TextNormalizer.Hash(TextNormalizer.Normalize(" Cafe\u0301  au lait")));
    }
}
