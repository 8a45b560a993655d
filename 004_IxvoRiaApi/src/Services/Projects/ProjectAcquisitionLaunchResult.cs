/*
 * Carries the outcome of an acquisition launch: the execution id, whether it started, and failure
 * details otherwise.
 */
using System.Net.Http.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectAcquisitionLaunchResult(
	Guid ExecutionId,
	bool Started,
	Guid? SequenceInstanceId,
	string? FailureCode,
	string? Message);
