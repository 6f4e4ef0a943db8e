/*
 * Round-trips three on-disk stores (the per-language translation cache, the key registry and the
 * settings store). Each test writes with one instance and asserts only through a new one over the
 * same temporary directory, so it passes only if the data reached disk.
 */
using System.Globalization;
using System.IO;
using Xunit;

namespace Evravio.Sdk.Tests;

public sealed class DiskStateTests
{
    [Fact]
    public void TranslationCache_IsReadBackPerLanguageSkippingCorruptLines()
    {
        var directory = FakeApi.TempDirectory();
        var cache = new TranslationCache(directory, FakeApi.NoLog);
        cache.Put("FR", "hash1", "Bonjour");
        // A broken line sits between two good ones, and the reload must skip it and keep both. Put
        // with FR must also write to the same fr.jsonl as fr.
        File.AppendAllText(Path.Combine(directory, "fr.jsonl"), "{not json\n");
        cache.Put("fr", "hash2", "Salut");

        var reloaded = new TranslationCache(directory, FakeApi.NoLog);
        reloaded.EnsureLoaded("fr");

        Assert.True(reloaded.TryGet("fr", "hash1", out var first));
        Assert.True(reloaded.TryGet("fr", "hash2", out var second));
        Assert.Equal(("Bonjour", "Salut"), (first, second));
        Assert.False(reloaded.TryGet("de", "hash1", out _));
    }

    [Fact]
    public void KeyRegistry_IsReadBackAndAChangedSourceHashIsAMiss()
    {
        var directory = FakeApi.TempDirectory();
        new KeyRegistry(directory, FakeApi.NoLog).Record("fr", "Menu.Open", "hash1", "Ouvrir");

        var reloaded = new KeyRegistry(directory, FakeApi.NoLog);
        reloaded.EnsureLoaded();

        Assert.True(reloaded.TryResolve("fr", "Menu.Open", "hash1", out var translated));
        Assert.Equal("Ouvrir", translated);
        Assert.False(reloaded.TryResolve("fr", "Menu.Open", "hash2", out _));
        // The hash2 miss is expected to drop the entry, so even hash1 no longer resolves.
        Assert.False(reloaded.TryResolve("fr", "Menu.Open", "hash1", out _));
    }

    [Fact]
    public void SettingsStore_IsReadBack()
    {
        var directory = FakeApi.TempDirectory();
        var settings = new SettingsStore(directory, FakeApi.NoLog);
        settings.SetPersistedLanguage("de");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // th-TH uses the Thai Buddhist calendar, so the blocked day is written under a
            // non-Gregorian year and read back under the invariant culture; it must still count as
            // today.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            settings.SetQuotaBlockedToday();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            var reloaded = new SettingsStore(directory, FakeApi.NoLog);

            Assert.Equal("de", reloaded.PersistedLanguage);
            Assert.True(reloaded.IsQuotaBlockedToday);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
