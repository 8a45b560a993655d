/*
 * Defines the records that carry a constraint evaluation's target, per-constraint results and
 * combined verdict, plus JSON helpers for constraint configuration. TryParseObject accepts
 * configuration only when it parses to a JSON object. The TryGet helpers then read typed numeric
 * properties from that object, reporting false instead of throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed record ProjectConstraintEvaluationContext(
	string TargetName,
	ObjectCoordinates Target,
	Guid TelescopeId,
	string TelescopeName,
	SiteLocation Site);

public sealed record ProjectConstraintEvaluationResult(
	Guid? ConstraintId,
	string TypeId,
	ProjectConstraintVerdict Verdict,
	JsonElement Facts,
	string Summary,
	DateTimeOffset? NextSatisfiedAt,
	DateTimeOffset? NextUnsatisfiedAt,
	string? IssueCode);

public sealed record ProjectConstraintDefinition(
	Guid Id,
	string TypeId,
	string ConfigJson,
	bool IsEnabled = true,
	int SortOrder = 0);

public sealed record ProjectConstraintSetEvaluation(
	ProjectConstraintVerdict Verdict,
	IReadOnlyList<ProjectConstraintEvaluationResult> Results,
	DateTimeOffset? NextEvaluationAt)
{
	/// <summary>
	/// Only a Satisfied overall verdict makes the set eligible; every other verdict yields false.
	/// </summary>
	public bool IsEligible => Verdict == ProjectConstraintVerdict.Satisfied;
}

public static class ProjectConstraintJson
{
	private static readonly JsonElement EmptyObject = JsonSerializer.SerializeToElement(
		new { },
		SequenceValueTypeRegistry.JsonOptions);

	/// <summary>
	/// Each access returns a fresh clone of the cached empty object.
	/// </summary>
	public static JsonElement EmptyFacts => EmptyObject.Clone();

	/// <summary>
	/// Blank input, a non-object root such as "[1]" and malformed JSON all return false with a
	/// ConstraintConfigInvalid issue on "config".
	/// </summary>
	public static bool TryParseObject(
		string? json,
		out JsonElement value,
		[NotNullWhen(false)] out ProjectConstraintDesignIssue? issue)
	{
		value = default;
		issue = null;
		if (string.IsNullOrWhiteSpace(json))
		{
			issue = new ProjectConstraintDesignIssue(
				"ConstraintConfigInvalid",
				"Constraint configuration must be a JSON object.",
				"config");
			return false;
		}

		try
		{
			using var document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind != JsonValueKind.Object)
			{
				issue = new ProjectConstraintDesignIssue(
					"ConstraintConfigInvalid",
					"Constraint configuration must be a JSON object.",
					"config");
				return false;
			}

			// The document is disposed when the using scope ends, so the root must be cloned to
			// stay readable afterwards.
			value = document.RootElement.Clone();
			return true;
		}
		catch (JsonException)
		{
			issue = new ProjectConstraintDesignIssue(
				"ConstraintConfigInvalid",
				"Constraint configuration is not valid JSON.",
				"config");
			return false;
		}
	}

	/// <summary>
	/// A non-integral number such as 3.5, or one beyond Int32 range, fails and leaves value at 0.
	/// </summary>
	public static bool TryGetInt32(JsonElement root, string name, out int value)
	{
		value = 0;
		return root.ValueKind == JsonValueKind.Object
			&& root.TryGetProperty(name, out var property)
			&& property.ValueKind == JsonValueKind.Number
			&& property.TryGetInt32(out value);
	}

	/// <summary>
	/// Values that are not finite are rejected, so callers get only finite doubles.
	/// </summary>
	public static bool TryGetFiniteDouble(JsonElement root, string name, out double value)
	{
		value = 0;
		return root.ValueKind == JsonValueKind.Object
			&& root.TryGetProperty(name, out var property)
			&& property.ValueKind == JsonValueKind.Number
			&& property.TryGetDouble(out value)
			&& double.IsFinite(value);
	}
}
