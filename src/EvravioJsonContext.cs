using System.Text.Json.Serialization;

namespace Evravio.Sdk;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LanguagesResponse))]
[JsonSerializable(typeof(BatchRequest))]
[JsonSerializable(typeof(BatchResponseDto))]
[JsonSerializable(typeof(DiscoverRequest))]
[JsonSerializable(typeof(ApiErrorResponse))]
[JsonSerializable(typeof(CacheLine))]
[JsonSerializable(typeof(KeyLine))]
[JsonSerializable(typeof(SdkSettings))]
internal partial class EvravioJsonContext : JsonSerializerContext
{
}
