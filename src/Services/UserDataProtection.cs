using System.Security.Cryptography;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Protects data for the current user. On Windows this is DPAPI (CurrentUser scope). DPAPI does
/// not exist elsewhere, so there the data is sealed with AES-GCM (the entropy as associated data)
/// under a random key kept in a file only this user can read.
/// </summary>
internal static class UserDataProtection
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] data, byte[] entropy)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        }

        var sealedData = new byte[NonceSize + TagSize + data.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, data, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), entropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] data, byte[] entropy)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
        }

        if (data.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected data is too short.");
        }

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain, entropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFOQTPrep", "user_protection.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                using var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another thread created the key first; its key is read below.
            }
        }

        return File.ReadAllBytes(path);
    }
}
