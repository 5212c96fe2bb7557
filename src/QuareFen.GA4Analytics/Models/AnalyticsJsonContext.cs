using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuareFen.GA4Analytics;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(EventRequest))]
[JsonSerializable(typeof(Envelope))]
[JsonSerializable(typeof(DebugResponse))]
internal partial class AnalyticsJsonContext : JsonSerializerContext
{
}
