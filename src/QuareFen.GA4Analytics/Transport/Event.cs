using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuareFen.GA4Analytics.Constants;

namespace QuareFen.GA4Analytics;

/// <summary>
/// Represents a single GA4 event with a name and optional parameters.
/// </summary>
public sealed class Event
{
	/// <summary>
	/// At most 25 distinct keys are kept. Further new keys are dropped without an error, but an
	/// existing key can still be overwritten.
	/// </summary>
	private const int MaxParameters = 25;

	/// <summary>
	/// Used by the JSON deserializer, which then fills the init-only properties.
	/// </summary>
	[JsonConstructor]
	internal Event()
	{
	}

	private Event(string name, JsonObject? parameters, long timestampMicros)
	{
		Name = name;
		Params = parameters;
		TimestampMicros = timestampMicros;
	}

	[JsonPropertyName("name")]
	public string Name { get; init; } = string.Empty;

	[JsonPropertyName("params")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public JsonObject? Params { get; init; }

	[JsonPropertyName("timestamp_micros")]
	public long TimestampMicros { get; init; }

	/// <summary>
	/// Returns a new event with <c>session_id</c> and <c>engagement_time_msec</c>
	/// injected into its parameters. This is used internally by the library to stamp
	/// freeze metadata on events at send time.
	/// </summary>
	internal Event WithSessionParams(long sessionId, long engagementTimeMsec)
	{
		// This works on a deep copy, so the original event's parameters are never changed. A
		// JsonNode can belong to only one parent, so reusing the nodes would throw.
		var updated = CloneParams();
		updated[EventParameter.SessionId] = sessionId;
		updated[EventParameter.EngagementTimeMsec] = engagementTimeMsec;

		return new Event(Name, updated, TimestampMicros);
	}

	private JsonObject CloneParams()
	{
		// With no parameters, a fresh object still lets the two session keys be added.
		if (Params is null)
		{
			return new JsonObject();
		}

		var clone = new JsonObject();
		foreach (var kvp in Params)
		{
			// Parameters holding a JSON null are dropped from the copy.
			if (kvp.Value is not null)
			{
				clone[kvp.Key] = kvp.Value.DeepClone();
			}
		}

		return clone;
	}

	/// <summary>
	/// Builder for constructing <see cref="Event"/> instances with parameters.
	/// </summary>
	public sealed class Builder
	{
		private readonly string name;
		private readonly TimeProvider timeProvider;
		private Dictionary<string, object>? parameters;

		public Builder(string name, TimeProvider? timeProvider = null)
		{
			this.name = name ?? throw new ArgumentNullException(nameof(name));
			this.timeProvider = timeProvider ?? TimeProvider.System;
		}

		/// <summary>
		/// Adds a string parameter. Null values are skipped.
		/// </summary>
		public Builder SetParameter(string name, string? value)
		{
			if (value is null)
			{
				return this;
			}

			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Adds an integer parameter.
		/// </summary>
		public Builder SetParameter(string name, int value)
		{
			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Adds a long parameter. Values are serialized as unquoted numbers in JSON.
		/// </summary>
		public Builder SetParameter(string name, long value)
		{
			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Adds a double parameter.
		/// </summary>
		public Builder SetParameter(string name, double value)
		{
			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Adds a boolean parameter.
		/// </summary>
		public Builder SetParameter(string name, bool value)
		{
			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Adds a parameter with automatic type-based serialization.
		/// Supports string, int, long, double, and bool.
		/// Unsupported types are converted to string via <see cref="object.ToString"/>.
		/// </summary>
		public Builder SetParameter(string name, object? value)
		{
			if (value is null)
			{
				return this;
			}

			return SetParameterInternal(name, value);
		}

		/// <summary>
		/// Builds the event with the current timestamp from the configured <see cref="TimeProvider"/>.
		/// </summary>
		public Event Build()
		{
			// Precision is milliseconds, so the last three digits are always zero. For example,
			// 1_700_000_000_123 ms becomes 1_700_000_000_123_000 µs.
			var timestampMicros = timeProvider.GetUtcNow().ToUnixTimeMilliseconds() * 1000;
			return Build(timestampMicros);
		}

		/// <summary>
		/// Builds the event with an explicit timestamp value. Useful for testing.
		/// </summary>
		public Event Build(long timestampMicros)
		{
			// The constructor accepts an empty name; only Build rejects it.
			if (string.IsNullOrEmpty(name))
			{
				throw new InvalidOperationException("Event name must not be empty.");
			}

			var jsonParams = ToJsonObject();
			return new Event(name, jsonParams, timestampMicros);
		}

		private Builder SetParameterInternal(string name, object value)
		{
			// The string and object overloads return before this check when the value is null, so
			// a null name is only rejected when a value is given.
			ArgumentNullException.ThrowIfNull(name, nameof(name));

			parameters ??= [];

			// Overwriting an existing key does not count toward the parameter limit.
			if (!parameters.ContainsKey(name) && parameters.Count >= MaxParameters)
			{
				// Silently ignored: the builder stays usable and the parameter is lost.
				return this;
			}

			parameters[name] = value;
			return this;
		}

		private JsonObject? ToJsonObject()
		{
			// Null instead of an empty object, so "params" is left out of the JSON by
			// WhenWritingNull.
			if (parameters is null || parameters.Count == 0)
			{
				return null;
			}

			var obj = new JsonObject();
			foreach (var kv in parameters)
			{
				obj[kv.Key] = kv.Value switch
				{
					string s => JsonValue.Create(s),
					int i => JsonValue.Create(i),
					long l => JsonValue.Create(l),
					double d => JsonValue.Create(d),
					bool b => JsonValue.Create(b),
					_ => JsonValue.Create(kv.Value.ToString()),
				};
			}

			return obj;
		}
	}
}
