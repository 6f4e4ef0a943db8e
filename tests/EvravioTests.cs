/*
 * Exercises the static Evravio facade end to end against one FakeApi and one cache directory
 * shared by every test in the sdk collection. The fixture records what SetLanguage and T do after
 * a blank-key Init, then waits for the language list after a keyed Init. Because the facade's
 * state lasts across tests, each test first sets the language it needs and restores any handler or
 * fake answer it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evravio.Sdk.Tests;

/// <summary>
/// Init succeeds once per process: a blank-key Init is tried first, then the SDK is initialized
/// against a <see cref="FakeApi"/> for every test of the collection.
/// </summary>
public sealed class SdkFixture : IDisposable
{
    internal readonly FakeApi Api = new FakeApi();
    public readonly string CacheDirectory = FakeApi.TempDirectory();
    public readonly string LanguageWhileDisabled;
    public readonly string TWhileDisabled;
    public readonly bool LanguagesArrived;

    public SdkFixture()
    {
        var options = new EvravioOptions
        {
            ApiBaseUrl = Api.BaseUrl,
            CacheDirectory = CacheDirectory,
            DefaultLanguage = "en",
            DebounceMs = 10
        };
        Evravio.Init("  ", options);
        Evravio.SetLanguage("fr");
        LanguageWhileDisabled = Evravio.CurrentLanguage;
        TWhileDisabled = Evravio.T(null, "Save file");

        // The handler is attached before Init so a list that arrives at once is not missed, and it
        // is removed afterwards.
        using var arrived = new ManualResetEventSlim();
        Action onLanguages = () => arrived.Set();
        Evravio.LanguagesChanged += onLanguages;
        Evravio.Init("test-key", options);
        LanguagesArrived = arrived.Wait(TimeSpan.FromSeconds(10));
        Evravio.LanguagesChanged -= onLanguages;
    }

    public void Dispose() => Api.Dispose();
}

/// <summary>
/// xUnit creates one SdkFixture for the whole collection and runs its tests one at a time, which
/// the shared static state needs.
/// </summary>
[CollectionDefinition("sdk")]
public sealed class SdkCollection : ICollectionFixture<SdkFixture>
{
}

[Collection("sdk")]
public sealed class EvravioTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly SdkFixture _sdk;

    public EvravioTests(SdkFixture sdk) => _sdk = sdk;

    [Fact]
    public void Init_BlankKeyStaysDisabled_KeyLoadsAndSavesTheLanguageList()
    {
        // While disabled, SetLanguage had no effect and T returned the given text unchanged.
        Assert.Equal(string.Empty, _sdk.LanguageWhileDisabled);
        Assert.Equal("Save file", _sdk.TWhileDisabled);

        Assert.True(_sdk.LanguagesArrived);
        Assert.Equal("en", Evravio.SourceLanguage);
        Assert.Equal(new[] { "en", "fr", "de", "es" }, Evravio.AvailableLanguages.Select(l => l.Code));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_sdk.CacheDirectory, "languages.json")), Timeout));
    }

    [Fact]
    public void T_ReturnsTheTextThenTheTranslationAfterTheFlush()
    {
        Evravio.SetLanguage("fr");
        using var translated = new ManualResetEventSlim();
        Action onUpdated = () =>
        {
            // Signals only once an update makes T return the fake's translation; an update for
            // other texts leaves it unset.
            if (Evravio.T(null, "Open the door") == "[fr] Open the door") translated.Set();
        };
        Evravio.TranslationsUpdated += onUpdated;
        try
        {
            // The first call returns the source text and queues it for translation.
            Assert.Equal("Open the door", Evravio.T(null, "Open the door"));
            Assert.Equal("Close menu", Evravio.T("Menu.Close", "Close menu"));
            Assert.True(translated.Wait(Timeout));
        }
        finally
        {
            Evravio.TranslationsUpdated -= onUpdated;
        }

        var keys = Path.Combine(_sdk.CacheDirectory, "keys.jsonl");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(keys) && File.ReadAllText(keys).Contains("Menu.Close"), Timeout));
        Assert.Equal("[fr] Close menu", Evravio.T("Menu.Close", () => "Close menu"));
        // When the text factory throws, T returns an empty string.
        Assert.Equal(string.Empty, Evravio.T("Menu.Broken", () => throw new InvalidOperationException()));

        // A batch that still fails after the client's three tries is sent again after the 30 s backoff.
        var failures = 0;
        // Only batch requests fail, and only three times; the language endpoint keeps answering.
        _sdk.Api.Answer = (path, body) => path.EndsWith("/batch") && ++failures <= 3 ? (503, "{}", null) : FakeApi.Translate(path, body);
        using var retried = new ManualResetEventSlim();
        Action onRetried = () => retried.Set();
        Evravio.TranslationsUpdated += onRetried;
        try
        {
            Assert.Equal("Close the door", Evravio.T(null, "Close the door"));
            // 45 s covers the 30 s backoff plus the failed tries and the debounce.
            Assert.True(retried.Wait(TimeSpan.FromSeconds(45)));
        }
        finally
        {
            Evravio.TranslationsUpdated -= onRetried;
            // Restored so later tests in the collection get normal answers.
            _sdk.Api.Answer = FakeApi.Translate;
        }
        Assert.Equal("[fr] Close the door", Evravio.T(null, "Close the door"));
    }

    [Fact]
    public void SetLanguage_SwitchesToAListedCodeAndIgnoresAnUnlistedOne()
    {
        // Starting from en makes the switch to de a real change, so exactly one event is expected.
        Evravio.SetLanguage("en");
        var fired = new List<string>();
        EventHandler<LanguageChangedEventArgs> onChanged = (_, e) => fired.Add(e.NewLanguage);
        Evravio.LanguageChanged += onChanged;
        try
        {
            Evravio.SetLanguage("DE");
            // it is not in the fake's list, so this call is expected to change nothing and raise
            // no event.
            Evravio.SetLanguage("it");
        }
        finally
        {
            Evravio.LanguageChanged -= onChanged;
        }

        Assert.Equal(new[] { "de" }, fired);
        Assert.Equal("de", Evravio.CurrentLanguage);
        Assert.Contains("\"de\"", File.ReadAllText(Path.Combine(_sdk.CacheDirectory, "settings.json")));
    }

    [Fact]
    public async Task TranslateBatchAsync_SendsEachTextOnceAndSkipsSafeModeTexts()
    {
        Evravio.SetLanguage("fr");
        var result = await Evravio.TranslateBatchAsync(
            new[] { "Hello world", "user@example.com", "https://example.com/a", "Hello   world" }, "es");

        Assert.Equal(new[] { "[es] Hello world", "user@example.com", "https://example.com/a", "[es] Hello world" }, result);
        // Requests accumulate across the collection, so the last es batch is taken; the texts go
        // to es although the current language is fr.
        var batch = _sdk.Api.Batches.Last(b => b.GetProperty("targetLanguage").GetString() == "es");
        // The e-mail address and the URL come back unchanged without being sent. Hello   world
        // normalizes to Hello world, so one text is sent for the two.
        Assert.Equal(new[] { "Hello world" }, batch.GetProperty("texts").EnumerateArray().Select(t => t.GetString()));
    }

    [Fact]
    public void RegisterAdapter_StartsOnceAndForwardsLanguageChanges()
    {
        var adapter = new RecordingAdapter();
        Evravio.RegisterAdapter(adapter);
        Evravio.RegisterAdapter(adapter);
        // Switching through en guarantees es is a change even if an earlier test left es current.
        Evravio.SetLanguage("en");
        Evravio.SetLanguage("es");

        Assert.Equal(1, adapter.Starts);
        Assert.Equal("es", adapter.Languages.Last());
    }

    private sealed class RecordingAdapter : IUiTreeAdapter
    {
        public int Starts;
        public readonly List<string> Languages = new();

        public void Start() => Starts++;

        public void OnLanguageChanged(string language) => Languages.Add(language);
    }
}
