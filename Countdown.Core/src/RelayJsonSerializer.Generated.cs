namespace Countdown.Core
{
    /// <summary>
    /// Source-generated JSON type info for the relay protocol types.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Countdown.Core.RelayEnvelope))]
    internal partial class RelayJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
