/*
 * Exception type for application-service failures, with the standard empty, message, and
 * message-plus-inner-exception constructors.
 */
namespace GSTCompliance.Application.Common.Exceptions;

public class ApplicationServiceException : Exception
{
    public ApplicationServiceException()
    {
    }

    public ApplicationServiceException(string message) : base(message)
    {
    }

    public ApplicationServiceException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
