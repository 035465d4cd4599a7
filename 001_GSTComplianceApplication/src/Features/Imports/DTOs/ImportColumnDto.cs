/*
 * Immutable value record pairing an import column's name with its integer position.
 */
namespace GSTCompliance.Application.Features.Imports.DTOs;

public record ImportColumnDto(string Name, int Index);
