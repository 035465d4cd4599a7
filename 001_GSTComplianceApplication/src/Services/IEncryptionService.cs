namespace GSTCompliance.Application.Services;

/// <summary>
/// At-rest encryption boundary. Implementations must keep secrets off
/// the database and out of logs.
/// </summary>
public interface IEncryptionService
{
    /// <summary>Reversible encryption for portal credentials/tokens.</summary>
    string Encrypt(string plainText);

    /// <summary>Reverses <see cref="Encrypt"/>.</summary>
    string Decrypt(string cipherText);
}
