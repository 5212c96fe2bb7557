using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuareFen.GA4Analytics;

/// <summary>
/// Top-level envelope for a GA4 Measurement Protocol request.
/// Contains transport-level fields (measurement_id, api_secret) and the inner event request payload.
/// </summary>
internal sealed class Envelope
{
	[JsonConstructor]
	internal Envelope()
	{
		// Initialized so an envelope deserialized without a "request" field still has a non-null
		// Request, which WithStampedEvents reads.
		Request = new EventRequest();
	}

	internal Envelope(TransportConfig config, EventRequest request)
	{
		MeasurementId = config.MeasurementId;
		ApiSecret = config.ApiSecret;
		Debug = config.Debug;
		Request = request;
	}

	[JsonPropertyName("measurement_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string MeasurementId { get; init; } = string.Empty;

	[JsonPropertyName("api_secret")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string ApiSecret { get; init; } = string.Empty;

	/// <summary>
	/// False is the default, so the field is omitted unless debug is on.
	/// </summary>
	[JsonPropertyName("debug")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool Debug { get; init; }

	[JsonPropertyName("request")]
	public EventRequest Request { get; init; }

	/// <summary>
	/// Returns a new envelope whose inner event request has <c>session_id</c> and
	/// <c>engagement_time_msec</c> stamped on each event. Called at send time so that
	/// events captured as raw lists carry the correct freeze metadata.
	/// </summary>
	internal Envelope WithStampedEvents(long sessionId, long engagementTimeMsec)
	{
		// A new list is built, so this envelope's request keeps its own event list.
		var stamped = new List<Event>(Request.Events.Count);
		foreach (var evt in Request.Events)
		{
			stamped.Add(evt.WithSessionParams(sessionId, engagementTimeMsec));
		}

		// Transport fields are carried over as they are; only the event list changes.
		return new Envelope
		{
			MeasurementId = MeasurementId,
			ApiSecret = ApiSecret,
			Debug = Debug,
			Request = Request.WithEvents(stamped),
		};
	}
}
