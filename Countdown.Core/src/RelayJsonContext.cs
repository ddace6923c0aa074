using System.Text.Json.Serialization;

namespace Countdown.Core;

/// <summary>
/// Source-generated JSON type info for the relay protocol types.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(RelayEnvelope))]
internal partial class RelayJsonContext : JsonSerializerContext
{
}
