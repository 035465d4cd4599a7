/*
 * Immutable record holding the outcome of verifying a backup: whether it is valid, a message, an
 * optional creation time and the database size in bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GSTCompliance.Application.Common.Exceptions;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Interfaces;
using FluentValidation;
using Serilog;

namespace GSTCompliance.Application.Services
{
    public sealed record BackupVerificationResult(
        bool IsValid,
        string Message,
        DateTime? CreatedOn,
        long DatabaseBytes);
}
