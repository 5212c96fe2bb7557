using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuareFen.GA4Analytics;

/// <summary>
/// Represents a user property value. GA4 MP requires the wrapper object format:
/// {"value": "..."}.
/// </summary>
public sealed class UserPropertyValue
{
	/// <summary>
	/// Serialized as {"value": "..."}. Being required, it must be given in every object
	/// initializer.
	/// </summary>
	[JsonPropertyName("value")]
	public required string Value { get; init; }
}

/// <summary>
/// GA4 debug endpoint response.
/// </summary>
internal sealed class DebugResponse
{
	/// <summary>
	/// Names are camelCase, unlike the snake_case request fields. Null when the response has no
	/// messages array.
	/// </summary>
	[JsonPropertyName("validationMessages")]
	public List<ValidationMessage>? ValidationMessages { get; set; }
}

/// <summary>
/// A single validation message from the GA4 debug endpoint.
/// </summary>
internal sealed class ValidationMessage
{
	[JsonPropertyName("fieldPath")]
	public string? FieldPath { get; set; }

	[JsonPropertyName("description")]
	public string? Description { get; set; }

	[JsonPropertyName("validationCode")]
	public string? ValidationCode { get; set; }
}
