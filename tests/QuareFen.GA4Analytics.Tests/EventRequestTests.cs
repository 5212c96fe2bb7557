/*
 * Serializes an EventRequest with the AnalyticsJsonContext source-generated metadata and checks
 * the JSON shape: typed parameters, a parameter cap, skipped nulls, and the first value winning
 * for user properties. The second test checks that every builder refuses to build without a client
 * id or an event name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuareFen.GA4Analytics.Constants;
using Xunit;

namespace QuareFen.GA4Analytics.Tests;

public class EventRequestTests
{
    [Fact]
    public void Factory_BuildsGa4Json_WithTypedParametersAndUserProperties()
    {
        var builder = new Event.Builder(SaveEvents.Save)
            .SetParameter("text", "a")
            .SetParameter("int", 1)
            .SetParameter("long", 5_000_000_000L)
            .SetParameter("double", 1.5)
            .SetParameter("bool", true)
            .SetParameter("other", (object)new Uri("http://x/"))
            .SetParameter("skipped", (string)null)
            .SetParameter("skipped_object", (object)null);
        // Six named parameters are stored (the two nulls are skipped), so with p0 to p18 the total
        // reaches the 25 asserted, and p19 onward must be dropped.
        for (int i = 0; i < 25; i++)
            builder.SetParameter($"p{i}", i);
        // Overwriting an existing key keeps the count at 25 and replaces the value.
        builder.SetParameter("text", "overwritten");

        var factory = new EventRequest.Factory.FactoryBuilder()
            .SetClientId("client-1")
            .AddUserProperty(UserProp.Country, "de")
            .AddUserProperty(UserProp.Country, "fr")
            .AddUserProperty(UserProp.Language, " ")
            .Build();
        // The number passed to Build comes out as timestamp_micros (42).
        EventRequest request = factory.Build(builder.Build(42));

        var json = JsonNode.Parse(JsonSerializer.Serialize(request, AnalyticsJsonContext.Default.EventRequest))!;
        Assert.Equal("client-1", (string)json["client_id"]);
        Assert.Equal("de", (string)json["user_properties"]![UserProp.Country]!["value"]);
        Assert.Null(json["user_properties"]![UserProp.Language]);
        var evt = json["events"]![0]!;
        Assert.Equal("save", (string)evt["name"]);
        Assert.Equal(42, (long)evt["timestamp_micros"]);
        var parameters = evt["params"]!.AsObject();
        Assert.Equal(25, parameters.Count);
        Assert.Equal("overwritten", (string)parameters["text"]);
        Assert.Equal(JsonValueKind.Number, parameters["int"]!.GetValueKind());
        Assert.Equal(5_000_000_000L, (long)parameters["long"]);
        Assert.Equal(1.5, (double)parameters["double"]);
        Assert.True((bool)parameters["bool"]);
        Assert.Equal("http://x/", (string)parameters["other"]);
        Assert.False(parameters.ContainsKey("skipped"));
        Assert.False(parameters.ContainsKey("p19"));
    }

    [Fact]
    public void Build_Throws_WhenClientIdOrEventNameIsEmpty()
    {
        Assert.Throws<InvalidOperationException>(() => new EventRequest.Builder().Build());
        Assert.Throws<InvalidOperationException>(() => new EventRequest.Factory.FactoryBuilder().Build());
        Assert.Throws<InvalidOperationException>(() => new Event.Builder(string.Empty).Build());
    }
}
