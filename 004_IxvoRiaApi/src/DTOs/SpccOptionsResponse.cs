/*
 * Reports an availability flag alongside four lists of selectable option names.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record SpccOptionsResponse(
    bool Available,
    List<string> Sensors,
    List<string> Filters,
    List<string> Lpfs,
    List<string> WhiteRefs);
