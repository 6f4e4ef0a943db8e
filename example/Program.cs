// The library's short example: what an app using Evravio.Sdk does, through its public calls only.
// Usage: dotnet run --project example -- <apiBaseUrl> <apiKey> <language> <text>...
using System;
using System.Linq;
using System.Threading;
using Evravio.Sdk;
using Sdk = Evravio.Sdk.Evravio;

if (args.Length < 4)
{
    Console.WriteLine("usage: <apiBaseUrl> <apiKey> <language> <text>...");
    return 1;
}

var texts = args.Skip(3).ToArray();
var languagesArrived = new ManualResetEventSlim();
var translationsUpdated = new ManualResetEventSlim();

Sdk.LanguagesChanged += () =>
{
    Console.WriteLine("event LanguagesChanged");
    languagesArrived.Set();
};
Sdk.LanguageChanged += (_, e) => Console.WriteLine("event LanguageChanged: " + e.NewLanguage);
Sdk.TranslationsUpdated += () =>
{
    Console.WriteLine("event TranslationsUpdated");
    translationsUpdated.Set();
};

Sdk.RegisterAdapter(new ConsoleAdapter());
Sdk.Init(args[1], new EvravioOptions
{
    ApiBaseUrl = args[0],
    Logger = (level, message) => Console.WriteLine($"log {level}: {message}")
});

languagesArrived.Wait(TimeSpan.FromSeconds(5));
Console.WriteLine("SourceLanguage: " + Sdk.SourceLanguage);
Console.WriteLine("AvailableLanguages: " + string.Join(", ", Sdk.AvailableLanguages.Select(l => l.Code)));
Console.WriteLine("CurrentLanguage: " + Sdk.CurrentLanguage);

Sdk.SetLanguage(args[2]);

string[] Translated() => texts.Select((text, i) => Sdk.T("Example." + (i + 1), text)).ToArray();

void Print(string[] shown)
{
    for (var i = 0; i < shown.Length; i++)
    {
        Console.WriteLine($"T(Example.{i + 1}): {shown[i]}");
    }
}

Print(Translated());
// Loading the new language's cache raises TranslationsUpdated too, so wait for one after which T
// translates the texts, within five seconds.
var deadline = DateTime.UtcNow.AddSeconds(5);
while (Translated().SequenceEqual(texts) &&
       translationsUpdated.Wait(TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds))))
{
    translationsUpdated.Reset();
}
Print(Translated());

var batch = await Sdk.TranslateBatchAsync(texts);
Console.WriteLine("TranslateBatchAsync: " + string.Join(" | ", batch));
return 0;

// The caller's part: a UI tree adapter that only reports what the SDK asks of it.
class ConsoleAdapter : IUiTreeAdapter
{
    public void Start() => Console.WriteLine("adapter Start");

    public void OnLanguageChanged(string language) => Console.WriteLine("adapter OnLanguageChanged: " + language);
}
