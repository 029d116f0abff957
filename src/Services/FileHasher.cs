/*
 * Streams a file through SHA-256 and returns the digest as 64 lowercase hex characters.
 */
using System.IO;
using System.Security.Cryptography;

namespace BrireTo.UploadUtility.Services;

public static class FileHasher
{
    public static string Sha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
