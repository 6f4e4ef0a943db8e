/*
 * Tests LanguageManager on its own and wired to a TranslationEngine. A language the server refuses
 * is dropped, with a fall back to the source. The starting language is chosen from the persisted
 * one, then the configured default, then the source.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Evravio.Sdk.Tests;

public sealed class LanguageTests
{
    /// <summary>
    /// The first argument is the source language, the rest are the listed codes.
    /// </summary>
    private static LanguagesResponse List(string source, params string[] codes) =>
        new LanguagesResponse { SourceLanguage = source, Languages = codes.Select(c => new LanguageInfo { Code = c }).ToList() };

    [Fact]
    public void LanguageNotEnabledFlush_FallsBackToTheSourceAndDropsTheLanguage()
    {
        using var api = new FakeApi { Answer = (_, _) => (403, "{\"error\":\"language_not_enabled\"}", null) };
        var directory = FakeApi.TempDirectory();
        var options = new EvravioOptions { ApiKey = "test-key", ApiBaseUrl = api.BaseUrl, DebounceMs = 10 };
        var settings = new SettingsStore(directory, FakeApi.NoLog);
        string changed = null;
        var languages = new LanguageManager(options, settings, FakeApi.NoLog, l => changed = l, () => { });
        languages.ApplyServerLanguages(List("en", "en", "fr"));
        languages.SetLanguage("fr");
        var engine = new TranslationEngine(
            options, new EvravioClient(options, settings, FakeApi.NoLog), new TranslationCache(directory, FakeApi.NoLog),
            new KeyRegistry(directory, FakeApi.NoLog), languages, FakeApi.NoLog, () => { }, _ => { }, "app://test/manual");

        // The flush is answered with 403, which is expected to switch back to en through the
        // callback and remove fr from the list.
        engine.Enqueue("Good morning");

        Assert.True(SpinWait.SpinUntil(() => changed == "en", TimeSpan.FromSeconds(10)));
        Assert.Equal("en", languages.CurrentLanguage);
        Assert.Equal(new[] { "en" }, languages.AvailableLanguages.Select(l => l.Code));
    }

    [Fact]
    public void Resolution_PersistedThenDefaultLanguageThenSource()
    {
        string Resolve(string persisted, string defaultLanguage)
        {
            var settings = new SettingsStore(FakeApi.TempDirectory(), FakeApi.NoLog);
            if (persisted != null) settings.SetPersistedLanguage(persisted);
            var manager = new LanguageManager(
                new EvravioOptions { DefaultLanguage = defaultLanguage }, settings, FakeApi.NoLog, _ => { }, () => { });
            manager.ApplyServerLanguages(List("src", "src", "aa", "bb"));
            return manager.CurrentLanguage;
        }

        // Persisted BB matches the listed bb regardless of case.
        Assert.Equal("bb", Resolve("BB", "aa"));
        Assert.Equal("aa", Resolve(null, "aa"));
        // An unlisted persisted zz is passed over for the default aa; below, an unlisted default
        // zz falls back to the source src.
        Assert.Equal("aa", Resolve("zz", "aa"));
        Assert.Equal("src", Resolve(null, "zz"));
    }
}
