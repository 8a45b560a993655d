using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Checks the sequence a custom procedure plugged into its phases, applying the same contract
/// used when a sequence is started on its own: the graph must validate and nothing may run
/// unattended without knowing what it was given. A problem with the procedure itself, such as
/// pointing at a sequence that was deleted, is reported the same way rather than being thrown.
///
/// The stored definition is expanded before it is checked, so steps brought in from other
/// sequences are checked as well.
/// </summary>
public sealed class CustomProcedureSequenceCheck(
  IxvoRiaDbContext db,
  SequenceGraphValidator validator)
{
  /// <summary>
  /// Every reason the sequence plugged into a procedure's phases cannot be started unattended,
  /// in the same words the Sequencer uses. Empty when it can be.
  /// </summary>
  public async Task<IReadOnlyList<string>> CheckAsync(
    Guid sequenceId,
    TelescopeType? controllerType,
    CancellationToken ct = default)
  {
    // Only the name and system key are read here; the full graph is loaded only after the cheap
    // checks pass.
    var reference = await db.Sequences
      .AsNoTracking()
      .Where(candidate => candidate.Id == sequenceId)
      .Select(candidate => new { candidate.Name, candidate.SystemKey })
      .SingleOrDefaultAsync(ct);

    if (reference is null)
    {
      return ["The sequence chosen for this procedure no longer exists. Choose another one."];
    }

    // Shipped sequences cannot be edited directly, so the procedure has to point at an
    // editable copy instead.
    if (reference.SystemKey is not null)
    {
      return [
        $"'{reference.Name}' ships with IxvoRia and cannot be a procedure as it is. Add it " +
        "to your Catalog to make an editable copy first, then choose the copy."
      ];
    }

    var stored = await LoadDefinitionAsync(sequenceId, ct);
    // The sequence row was seen a moment ago, but it may have been deleted since then, so a null
    // result here gets the same message as a missing one.
    if (stored == null)
    {
      return ["The sequence chosen for this procedure no longer exists. Choose another one."];
    }

    // Execution works from the expanded graph, so that is the one checked here.
    var expansion = await SequenceExpansion.ExpandAsync(stored, LoadDefinitionAsync, ct);
    // Expansion either yields a definition or errors, never a partial graph. Its errors are
    // returned alone, since validation needs the expanded graph.
    if (expansion.Definition is null)
    {
      return expansion.Errors.Select(error => error.Message).ToList();
    }

    var errors = new List<string>();

    // Start mode applies the same rules as starting the sequence by hand, so a procedure is never
    // more lenient than the Sequencer.
    var validation = await validator.ValidateAsync(
      expansion.Definition,
      controllerType,
      SequenceValidationMode.Start);
    // Validation errors and missing inputs are collected together, so the user sees every problem
    // at once instead of fixing them one by one.
    errors.AddRange(validation.Errors.Select(error => error.Message));

    // Entering the procedure begins its sequence with nothing else given, so every value has to
    // be resolvable there, exactly as if it were wired to a literal.
    var supplied = SequenceStartInputs.ReadVariableIds(expansion.Definition);
    foreach (var variable in expansion.Definition.Variables)
    {
      var missing = SequenceStartInputs.MissingValue(variable, supplied);
      if (missing is not null)
      {
        errors.Add(
          $"{missing} A procedure starts its sequence without supplying anything, so " +
          $"give '{variable.Name}' a default value in the sequence.");
      }
    }

    return errors;
  }

  private async Task<SequenceDefinitionDto?> LoadDefinitionAsync(
    Guid id,
    CancellationToken ct)
  {
    var sequence = await db.Sequences
      .Include(x => x.Items)
      .Include(x => x.Links)
      .Include(x => x.Variables)
      .AsNoTracking()
      .SingleOrDefaultAsync(x => x.Id == id, ct);
    if (sequence is null) return null;

    // Bindings are stored apart from items, so they are matched through items belonging to this
    // sequence. Bindings on other sequences' items stay out.
    var bindings = await db.SequenceItemBindings
      .AsNoTracking()
      .Where(binding => db.SequenceItems.Any(
        item => item.Id == binding.SequenceItemId && item.SequenceId == id))
      .ToListAsync(ct);

    return sequence.ToDefinitionDto(bindings);
  }
}
