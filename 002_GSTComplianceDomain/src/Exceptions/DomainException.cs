using System;

namespace GSTCompliance.Domain.Exceptions
{
    /// <summary>
    /// Base exception for domain rule failures.
    /// </summary>
    public class DomainException : Exception
    {
        public DomainException(string message) : base(message)
        {
        }
    }
}
