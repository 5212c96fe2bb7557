using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuareFen.GA4Analytics;

/// <summary>
/// Inner request payload for the GA4 Measurement Protocol. Contains the client identity,
/// user properties, and the events to send.
/// </summary>
public sealed class EventRequest
{
	/// <summary>
	/// Used by the JSON deserializer. SetsRequiredMembers lets it satisfy the required ClientId,
	/// which stays empty until the payload fills it.
	/// </summary>
	[JsonConstructor]
	[SetsRequiredMembers]
	internal EventRequest()
	{
		ClientId = string.Empty;
		Events = Array.Empty<Event>();
	}

	/// <summary>
	/// Does not check ClientId; only Builder.Build rejects an empty one.
	/// </summary>
	[SetsRequiredMembers]
	private EventRequest(
		string clientId,
		string? userId,
		Dictionary<string, UserPropertyValue>? userProperties,
		bool nonPersonalizedAds,
		IReadOnlyList<Event> events)
	{
		ClientId = clientId;
		UserId = userId;
		UserProperties = userProperties;
		NonPersonalizedAds = nonPersonalizedAds;
		Events = events;
	}

	/// <summary>
	/// Passes the same user property dictionary, so the copy and this request share it.
	/// </summary>
	internal EventRequest WithEvents(IReadOnlyList<Event> events)
	{
		return new EventRequest(ClientId, UserId, UserProperties, NonPersonalizedAds, events);
	}

	[JsonPropertyName("client_id")]
	public required string ClientId { get; init; }

	[JsonPropertyName("user_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? UserId { get; init; }

	[JsonPropertyName("user_properties")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Dictionary<string, UserPropertyValue>? UserProperties { get; init; }

	/// <summary>
	/// Always written, including false.
	/// </summary>
	[JsonPropertyName("non_personalized_ads")]
	public bool NonPersonalizedAds { get; init; }

	[JsonPropertyName("events")]
	public IReadOnlyList<Event> Events { get; init; } = Array.Empty<Event>();

	/// <summary>
	/// Factory that produces <see cref="EventRequest"/> instances sharing a common
	/// client ID, user ID, and user properties, each with a different event payload.
	/// Created from a fully configured <see cref="FactoryBuilder"/>.
	/// </summary>
	public sealed class Factory
	{
		private readonly string clientId;
		private readonly string? userId;
		private readonly bool nonPersonalizedAds;
		private readonly Dictionary<string, UserPropertyValue>? userProperties;

		private Factory(
			string clientId,
			string? userId,
			bool nonPersonalizedAds,
			Dictionary<string, UserPropertyValue>? userProperties)
		{
			this.clientId = clientId;
			this.userId = userId;
			this.nonPersonalizedAds = nonPersonalizedAds;
			this.userProperties = userProperties;
		}

		/// <summary>
		/// Builds an <see cref="EventRequest"/> containing a single event.
		/// </summary>
		public EventRequest Build(Event evt)
		{
			// Each call uses a fresh builder, so requests never share an event list or user
			// property dictionary.
			return new Builder()
				.SetClientId(clientId)
				.SetUserId(userId)
				.SetNonPersonalizedAds(nonPersonalizedAds)
				.CopyUserProperties(userProperties)
				.AddEvent(evt)
				.Build();
		}

		/// <summary>
		/// Builds an <see cref="EventRequest"/> containing the given events.
		/// </summary>
		public EventRequest Build(IReadOnlyList<Event> events)
		{
			var builder = new Builder()
				.SetClientId(clientId)
				.SetUserId(userId)
				.SetNonPersonalizedAds(nonPersonalizedAds)
				.CopyUserProperties(userProperties);

			// Event order is kept. An empty list gives a request with an empty events array.
			foreach (var evt in events)
			{
				builder.AddEvent(evt);
			}

			return builder.Build();
		}

		/// <summary>
		/// Fluent builder for <see cref="Factory"/> that uses setter methods
		/// instead of an object initializer.
		/// </summary>
		public sealed class FactoryBuilder
		{
			private string clientId = string.Empty;
			private string? userId;
			private bool nonPersonalizedAds;
			private Dictionary<string, UserPropertyValue>? userProperties;

			/// <summary>
			/// Sets the client ID. Required.
			/// </summary>
			public FactoryBuilder SetClientId(string value)
			{
				// Null throws here; an empty string is accepted until Build rejects it.
				clientId = value ?? throw new ArgumentNullException(nameof(value));
				return this;
			}

			/// <summary>
			/// Sets the optional user identifier.
			/// </summary>
			public FactoryBuilder SetUserId(string? value)
			{
				// Empty becomes null so user_id is left out of the JSON.
				userId = string.IsNullOrEmpty(value) ? null : value;
				return this;
			}

			/// <summary>
			/// Sets whether ads are personalized for this user.
			/// </summary>
			public FactoryBuilder SetNonPersonalizedAds(bool value)
			{
				nonPersonalizedAds = value;
				return this;
			}

			/// <summary>
			/// Adds a user property name/value pair.
			/// Names are defined by the SDK consumer. Null, empty or whitespace values are skipped.
			/// </summary>
			public FactoryBuilder AddUserProperty(string name, string? value)
			{
				// A blank value adds nothing; the name is not reserved for a later call.
				if (string.IsNullOrWhiteSpace(value))
				{
					return this;
				}

				// Created only when a value is added, so with no properties the field stays null
				// and user_properties is omitted.
				userProperties ??= [];
				// First value wins; later values for the same name are ignored without error.
				if (!userProperties.ContainsKey(name))
				{
					userProperties[name] = new UserPropertyValue { Value = value };
				}

				return this;
			}

			/// <summary>
			/// Builds the <see cref="Factory"/>.
			/// </summary>
			public Factory Build()
			{
				// Checked here rather than in the setters, so setters can be called in any order.
				if (string.IsNullOrEmpty(clientId))
				{
					throw new InvalidOperationException("ClientId must be set.");
				}

				return new Factory(
					clientId,
					userId,
					nonPersonalizedAds,
					userProperties);
			}
		}
	}

	/// <summary>
	/// Fluent builder for <see cref="EventRequest"/> that uses setter methods
	/// instead of an object initializer.
	/// </summary>
	public sealed class Builder
	{
		private string clientId = string.Empty;
		private string? userId;
		private bool nonPersonalizedAds;
		private Dictionary<string, UserPropertyValue>? userProperties;
		private List<Event>? events;

		/// <summary>
		/// Sets the client ID. Required.
		/// </summary>
		public Builder SetClientId(string value)
		{
			clientId = value ?? throw new ArgumentNullException(nameof(value));
			return this;
		}

		/// <summary>
		/// Sets the optional user identifier.
		/// </summary>
		public Builder SetUserId(string? value)
		{
			userId = string.IsNullOrEmpty(value) ? null : value;
			return this;
		}

		/// <summary>
		/// Sets whether ads are personalized for this user.
		/// </summary>
		public Builder SetNonPersonalizedAds(bool value)
		{
			nonPersonalizedAds = value;
			return this;
		}

		/// <summary>
		/// Adds a user property name/value pair.
		/// Names are defined by the SDK consumer. Null, empty or whitespace values are skipped.
		/// </summary>
		public Builder AddUserProperty(string name, string? value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return this;
			}

			userProperties ??= [];
			if (!userProperties.ContainsKey(name))
			{
				userProperties[name] = new UserPropertyValue { Value = value };
			}

			return this;
		}

		/// <summary>
		/// Copies user properties from an existing dictionary, skipping duplicates.
		/// If the builder already contains the same key, the existing value is kept.
		/// </summary>
		public Builder CopyUserProperties(Dictionary<string, UserPropertyValue>? source)
		{
			// Null or empty input leaves the dictionary unset, so user_properties is still
			// omitted.
			if (source is null || source.Count == 0)
			{
				return this;
			}

			userProperties ??= [];
			foreach (var kvp in source)
			{
				// Keys already on the builder take priority over the copied ones.
				if (!userProperties.ContainsKey(kvp.Key))
				{
					userProperties[kvp.Key] = kvp.Value;
				}
			}

			return this;
		}

		/// <summary>
		/// Adds an event to the request.
		/// </summary>
		public Builder AddEvent(Event evt)
		{
			events ??= [];
			events.Add(evt);
			return this;
		}

		/// <summary>
		/// Builds the <see cref="EventRequest"/>.
		/// </summary>
		public EventRequest Build()
		{
			if (string.IsNullOrEmpty(clientId))
			{
				throw new InvalidOperationException("ClientId must be set.");
			}

			// AsReadOnly wraps the builder's list without copying it, so events added to this
			// builder after Build also appear in the returned request. With no events, an empty
			// array is used.
			return new EventRequest(
				clientId,
				userId,
				userProperties,
				nonPersonalizedAds,
				events?.AsReadOnly() ?? (IReadOnlyList<Event>)Array.Empty<Event>());
		}
	}
}
