/*
 * A contravariant async validator returning a FluentValidation ValidationResult for a model of
 * type T.
 */
using FluentValidation.Results;

namespace GSTCompliance.Application.Validation;

public interface IValidator<in T>
{
    Task<ValidationResult> ValidateAsync(T model);
}
