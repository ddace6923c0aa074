using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Countdown.Native
{
    /// <summary>
    /// Source-generated context backing the serialisation of the persisted
    /// window, relay, end-text, version feed and update plan files.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true)]
    [JsonSerializable(typeof(WindowFile))]
    [JsonSerializable(typeof(RelayFile))]
    [JsonSerializable(typeof(EndTextFile))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(VersionFeed))]
    [JsonSerializable(typeof(UpdatePlanFile))]
    internal partial class NativeJsonContext : JsonSerializerContext
    {
    }
}
