using System.Text.Json;
using System.Text.Json.Serialization;

namespace Countdown.Audio;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    WriteIndented = true)]
[JsonSerializable(typeof(SoundProfile))]
internal partial class SoundJsonContext : JsonSerializerContext
{
}
