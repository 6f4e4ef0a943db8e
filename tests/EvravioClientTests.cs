/*
 * Drives EvravioClient against a FakeApi whose answer is fixed per test. It checks how each HTTP
 * failure maps to a BatchFailure and a client state, and how many requests that costs, counted
 * from the fake's request log.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Evravio.Sdk.Tests;

public sealed class EvravioClientTests
{
    /// <summary>
    /// Each call builds a new client whose SettingsStore reads the given directory, so two clients
    /// on one directory share persisted state.
    /// </summary>
    private static EvravioClient Client(FakeApi api, string directory) =>
        new EvravioClient(
            new EvravioOptions { ApiKey = "test-key", ApiBaseUrl = api.BaseUrl },
            new SettingsStore(directory, FakeApi.NoLog),
            FakeApi.NoLog);

    [Fact]
    public async Task Unauthorized_DisablesTheClientForTheSession()
    {
        using var api = new FakeApi { Answer = (_, _) => (401, "{\"error\":\"invalid_api_key\"}", null) };
        var client = Client(api, FakeApi.TempDirectory());

        Assert.Equal(BatchFailure.Fatal, (await client.TranslateBatchAsync(new[] { "Save" }, "fr", null)).Failure);
        Assert.Equal(BatchFailure.Fatal, (await client.TranslateBatchAsync(new[] { "Open" }, "fr", null)).Failure);
        Assert.Null(await client.GetLanguagesAsync());
        Assert.Equal(EvravioClientState.DisabledForSession, client.State);
        // Only one request in total: after the first 401, neither the second batch nor the
        // language list reaches the server.
        Assert.Single(api.Requests);
    }

    [Fact]
    public async Task LanguageNotEnabled_IsAPerLanguageFailure()
    {
        using var api = new FakeApi { Answer = (_, _) => (403, "{\"error\":\"language_not_enabled\"}", null) };
        var client = Client(api, FakeApi.TempDirectory());

        Assert.Equal(BatchFailure.LanguageNotEnabled, (await client.TranslateBatchAsync(new[] { "Save" }, "it", null)).Failure);
        Assert.False(client.IsDisabled);
    }

    [Fact]
    public async Task QuotaExceeded_BlocksTheRestOfTheDayOnDisk()
    {
        using var api = new FakeApi { Answer = (_, _) => (429, "{\"error\":\"quota_exceeded\"}", null) };
        var directory = FakeApi.TempDirectory();

        Assert.Equal(BatchFailure.QuotaExhausted, (await Client(api, directory).TranslateBatchAsync(new[] { "Save" }, "fr", null)).Failure);
        // A second client on the same directory starts paused, so the quota block was stored
        // through the settings store and not only kept in memory.
        Assert.Equal(EvravioClientState.QuotaPausedUntilTomorrow, Client(api, directory).State);
    }

    [Fact]
    public async Task RateLimit_LongRetryAfterSetsTheCooldown()
    {
        using var api = new FakeApi { Answer = (_, _) => (429, "{}", 30) };
        var client = Client(api, FakeApi.TempDirectory());

        Assert.Equal(BatchFailure.Transient, (await client.TranslateBatchAsync(new[] { "Save" }, "fr", null)).Failure);
        Assert.Equal(EvravioClientState.Backoff, client.State);
        // With a Retry-After of 30 seconds the client makes no retry within the call and reports
        // Backoff.
        Assert.Single(api.Requests);
    }

    [Fact]
    public async Task ServerError_IsRetried()
    {
        var calls = 0;
        using var api = new FakeApi();
        // Only the first request gets a 503; the retry is answered normally, hence two batch
        // requests.
        api.Answer = (path, body) => ++calls == 1 ? (503, "{}", null) : FakeApi.Translate(path, body);
        var client = Client(api, FakeApi.TempDirectory());

        var result = await client.TranslateBatchAsync(new[] { "Save" }, "fr", null);

        Assert.Equal(BatchFailure.None, result.Failure);
        Assert.Equal("[fr] Save", result.Translations.Single().TranslatedText);
        Assert.Equal(2, api.Batches.Count);
    }

    [Fact]
    public async Task PayloadTooLarge_RechunksToTheServerLimitAndDropsLongerTexts()
    {
        using var api = new FakeApi();
        // Rejects any batch whose texts total more than 300 characters, reporting 300 as the
        // limit.
        api.Answer = (path, body) => path.EndsWith("/batch") &&
                                     JsonDocument.Parse(body).RootElement.GetProperty("texts").EnumerateArray().Sum(t => t.GetString().Length) > 300
            ? (413, "{\"error\":\"payload_too_large\",\"limit\":300}", null)
            : FakeApi.Translate(path, body);
        var client = Client(api, FakeApi.TempDirectory());
        var texts = new[] { new string('a', 250), new string('b', 250), new string('c', 400) };

        var result = await client.TranslateBatchAsync(texts, "fr", null);

        Assert.Equal(BatchFailure.None, result.Failure);
        Assert.Equal("[fr] " + texts[0], result.Translations[0].TranslatedText);
        Assert.Equal("[fr] " + texts[1], result.Translations[1].TranslatedText);
        Assert.Null(result.Translations[2]);
        // Trace: all three texts (900 characters) are sent first and refused. The two
        // 250-character texts then go in separate batches, since together they exceed 300. The
        // 400-character text is over the limit alone, so it is never sent again and comes back
        // null.
        Assert.Equal(new[] { 3, 1, 1 }, api.Batches.Select(b => b.GetProperty("texts").GetArrayLength()));
    }
}
