/*
 * Packages validation failures as a read-only map from field name to messages, filled by each
 * constructor: empty, copied from the caller, or holding one field's single message.
 */
using System;
using System.Collections.Generic;

namespace GSTCompliance.Domain.Exceptions
{
    /// <summary>
    /// Exception explicitly thrown when invariant domain/business validation rules fail.
    /// </summary>
    public class DomainValidationException : DomainException
    {
        public IReadOnlyDictionary<string, string[]> Errors { get; }

        public DomainValidationException() : base("One or more validation failures have occurred.")
        {
            Errors = new Dictionary<string, string[]>();
        }

        public DomainValidationException(IDictionary<string, string[]> errors) : base("One or more validation failures have occurred.")
        {
            // Copies the caller's entries into a new dictionary, so adding or removing keys in the
            // passed dictionary later does not change Errors.
            Errors = new Dictionary<string, string[]>(errors);
        }

        /// <summary>
        /// The message serves both as the exception text and as the only entry listed under
        /// fieldName.
        /// </summary>
        public DomainValidationException(string fieldName, string errorMessage) : base(errorMessage)
        {
            Errors = new Dictionary<string, string[]>
            {
                { fieldName, new[] { errorMessage } }
            };
        }
    }
}
