// Stand-in for the translation API server that Evravio.Sdk's EvravioClient calls; not the real service.
// It serves GET /languages, POST /batch and POST /discover under /api/v1/translate from project.json,
// and translates word by word from that file's small glossary.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

var project = JsonSerializer.Deserialize<Project>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "project.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
// Characters translated so far per key, in memory only.
var used = new ConcurrentDictionary<string, long>();

var builder = WebApplication.CreateBuilder(args);
// Per-request framework logs are muted so the discover feed stays readable.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var api = app.MapGroup("/api/v1/translate");

IResult Error(int status, string error, int? limit = null) =>
    Results.Json(limit == null ? new { error } : new { error, limit }, statusCode: status);

bool KnownKey(string? key) => key != null && project.Keys.ContainsKey(key);

api.MapGet("/languages", (string? apiKey) => KnownKey(apiKey)
    ? Results.Ok(new { sourceLanguage = project.SourceLanguage, languages = project.Languages })
    : Error(401, "invalid_api_key"));

api.MapPost("/batch", (BatchRequest request) =>
{
    if (!KnownKey(request.ApiKey)) return Error(401, "invalid_api_key");
    var language = project.Languages.FirstOrDefault(l => string.Equals(l.Code, request.TargetLanguage, StringComparison.OrdinalIgnoreCase));
    if (language == null) return Error(403, "language_not_enabled");
    var texts = request.Texts ?? new List<string?>();
    var chars = texts.Sum(t => (long)(t?.Length ?? 0));
    if (chars > project.RequestLimit) return Error(413, "payload_too_large", project.RequestLimit);
    if (used.GetOrAdd(request.ApiKey!, 0) >= project.Keys[request.ApiKey!]) return Error(429, "quota_exceeded");
    used.AddOrUpdate(request.ApiKey!, chars, (_, total) => total + chars);

    var glossary = project.Glossary.GetValueOrDefault(language.Code) ?? new Dictionary<string, string>();
    return Results.Ok(new
    {
        translations = texts.Select(t => new { sourceText = t, translatedText = Translate(t ?? string.Empty, glossary), served = "served" })
    });
});

api.MapPost("/discover", (DiscoverRequest request) =>
{
    if (!KnownKey(request.ApiKey)) return Error(401, "invalid_api_key");
    foreach (var text in request.Texts ?? new List<string?>())
    {
        Console.WriteLine($"discover [{request.PageUrl}] {text}");
    }
    return Results.Ok(new { received = request.Texts?.Count ?? 0 });
});

app.Run();

// Replaces each word found in the glossary, keeping the case of its first letter; the
// punctuation and spaces between words are left as they are.
static string Translate(string text, Dictionary<string, string> glossary) =>
    Regex.Replace(text, @"\p{L}+", match =>
    {
        if (!glossary.TryGetValue(match.Value.ToLowerInvariant(), out var word) || word.Length == 0) return match.Value;
        return char.IsUpper(match.Value[0]) ? char.ToUpperInvariant(word[0]) + word.Substring(1) : word;
    });

record Language(string Code, string Name, string NativeName, string? Flag);

record Project(
    string SourceLanguage,
    List<Language> Languages,
    Dictionary<string, long> Keys,
    int RequestLimit,
    Dictionary<string, Dictionary<string, string>> Glossary);

record BatchRequest(string? ApiKey, List<string?>? Texts, string? TargetLanguage, string? PageUrl);

record DiscoverRequest(string? ApiKey, List<string?>? Texts, string? PageUrl);
