/*
 * Input for creating a telescope: Name is required, and both strings are capped at 200 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record CreateTelescopeRequest(
    [Required, MaxLength(200)] string Name,
    [MaxLength(200)] string Alias);
