/*
 * Success and failure wrappers built only through static factories. Result<T> carries a value or
 * an error, plus optional per-field validation errors; Result carries just the flag and the
 * message.
 */
namespace GSTCompliance.Application.Common.Models;

public class Result<T>
{
    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public T? Value { get; }
    public string? Error { get; }
    public IReadOnlyDictionary<string, string[]>? ValidationErrors { get; }

    private Result(bool isSuccess, T? value, string? error, IReadOnlyDictionary<string, string[]>? validationErrors = null)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        ValidationErrors = validationErrors;
    }

    public static Result<T> Success(T value) => new(true, value, null);
    /// <summary>
    /// A failure leaves Value at its default, so read Value only when IsSuccess is true.
    /// </summary>
    public static Result<T> Failure(string error) => new(false, default, error);

    public static Result<T> ValidationFailure(IDictionary<string, string[]> validationErrors)
        => new(false, default, "Validation failed.", new Dictionary<string, string[]>(validationErrors));
}

public class Result
{
    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public string? Error { get; }

    private Result(bool isSuccess, string? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public static Result Success() => new(true, null);
    public static Result Failure(string error) => new(false, error);
}
