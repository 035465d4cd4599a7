// Stands in for Windows DPAPI's System.Security.Cryptography.ProtectedData on this Linux host.
// Data is sealed with AES-256-GCM under a random key kept in the user's profile
// (LocalApplicationData/GSTCompliance-dpapi/, file mode 0600). The optional entropy is bound as
// associated data, so Unprotect with different or missing entropy fails as DPAPI does.
// Output format: version (1 byte) + nonce (12) + tag (16) + ciphertext.

namespace System.Security.Cryptography;

/// <summary>
/// Scope of the key used by <see cref="ProtectedData"/>.
/// </summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

/// <summary>
/// Protects and unprotects data with a key that only the current account can read.
/// </summary>
public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = 1 + NonceSize + TagSize;
    private static readonly object KeyLock = new();
    private static readonly Dictionary<DataProtectionScope, byte[]> Keys = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);

        var output = new byte[HeaderSize + userData.Length];
        output[0] = FormatVersion;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(GetKey(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(HeaderSize), output.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < HeaderSize || encryptedData[0] != FormatVersion)
        {
            throw new CryptographicException("The data is not in the protected-data format.");
        }

        var plain = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) on tampered data,
        // wrong entropy or a different key.
        aes.Decrypt(
            encryptedData.AsSpan(1, NonceSize),
            encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    /// <summary>
    /// Loads the scope's key, creating it on first use. Both scopes live in the user's profile;
    /// LocalMachine simply uses a separate key file.
    /// </summary>
    private static byte[] GetKey(DataProtectionScope scope)
    {
        lock (KeyLock)
        {
            if (Keys.TryGetValue(scope, out var cached))
            {
                return cached;
            }

            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GSTCompliance-dpapi");
            var keyPath = Path.Combine(directory, scope == DataProtectionScope.LocalMachine ? "localmachine.key" : "currentuser.key");
            if (!File.Exists(keyPath))
            {
                CreateKeyFile(directory, keyPath);
            }

            var key = File.ReadAllBytes(keyPath);
            if (key.Length != KeySize)
            {
                throw new CryptographicException($"Protected-data key file '{keyPath}' is invalid.");
            }

            Keys[scope] = key;
            return key;
        }
    }

    /// <summary>
    /// Writes a new random key to a temporary file and moves it into place, so a second process
    /// creating the key at the same time keeps whichever key landed first.
    /// </summary>
    private static void CreateKeyFile(string directory, string keyPath)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var tempPath = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(tempPath, options))
        {
            stream.Write(RandomNumberGenerator.GetBytes(KeySize));
        }

        try
        {
            File.Move(tempPath, keyPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(keyPath))
        {
            File.Delete(tempPath);
        }
    }
}
