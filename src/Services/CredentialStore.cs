/*
 * Keeps the device secret in the Windows Credential Manager as a generic credential named from the
 * installation id, with the device id as the user name and the secret stored as UTF-8 bytes. Save
 * writes or overwrites the credential, Read returns only the secret or null, and Delete removes it
 * without reporting failure. Native structures cross the boundary through NativeCredential and
 * through unmanaged buffers that are freed in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.UploadUtility.Services;

public static class CredentialStore
{
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public static string TargetName(string installationId) => $"BrireToUpload/{installationId}";

    public static void Save(string installationId, string deviceId, string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // The secret lives in an unmanaged buffer only while CredWrite copies it, and the finally
        // block frees that buffer on success and failure alike. An empty secret stores a zero-size
        // blob, which Read then reports as null.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = TargetName(installationId),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = deviceId,
                Comment = "BrireTo Upload Utility device credential",
            };
            if (!CredWrite(ref cred, 0))
            {
                var err = Marshal.GetLastWin32Error();
                // On failure the Win32 error number is kept in the message for diagnosis.
                throw new InvalidOperationException($"Could not store device credential (Win32 {err}).");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    public static string? Read(string installationId)
    {
        // A missing credential and any other read error both give null.
        if (!CredRead(TargetName(installationId), CredTypeGeneric, 0, out var ptr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<NativeCredential>(ptr);
            if (cred.CredentialBlob == nint.Zero || cred.CredentialBlobSize == 0)
            {
                return null;
            }

            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // The buffer is allocated by the system and must be released through CredFree, not
            // through Marshal.
            CredFree(ptr);
        }
    }

    public static void Delete(string installationId)
    {
        // The result is ignored, so deleting an absent credential does nothing and raises no
        // error.
        CredDelete(TargetName(installationId), CredTypeGeneric, 0);
    }

    /// <summary>
    /// Field order and types mirror the native credential record; reordering or retyping any field
    /// breaks marshalling in both directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }
}
