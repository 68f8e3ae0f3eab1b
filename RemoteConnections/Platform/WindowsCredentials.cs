/*
 * Stores, reads, deletes and lists secrets in the Windows Credential Manager through the Win32
 * Cred* functions. Read, Write and Delete all use the generic credential type. Write puts the
 * password into the blob as UTF-16 bytes, and Read turns that blob back into a string. Every
 * buffer the system returns goes back through CredFree in a finally block, and the unmanaged copy
 * of the password is zeroed before it is freed.
 */
using System.Runtime.InteropServices;

namespace RemoteConnections.Platform;

/// <summary>Windows' Credential Manager: generic credentials of the current user.</summary>
internal sealed class WindowsCredentials : ICredentialBackend
{
    private const int Generic = 1;
    private const int LocalMachine = 2;
    /// <summary>
    /// Compared with the last Win32 error after a failed read, to tell a missing credential from
    /// any other failure.
    /// </summary>
    private const int NotFound = 1168;

    public string Read(string target)
    {
        if (!CredRead(target, Generic, 0, out IntPtr found))
        {
            // A missing target reads as an empty string; any other failure throws with the last
            // Win32 error.
            if (Marshal.GetLastWin32Error() == NotFound) return "";
            throw new System.ComponentModel.Win32Exception();
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(found);
            // BlobSize counts bytes and each UTF-16 character takes two, so a 12-byte blob yields
            // 6 characters, and an empty blob gives "".
            return credential.BlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.Blob, credential.BlobSize / 2);
        }
        finally { CredFree(found); }
    }

    public void Write(string target, string user, string password)
    {
        IntPtr blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            // BlobSize below is a byte count, not a character count, so "secret" gives 12.
            var credential = new Credential
            {
                Type = Generic,
                TargetName = target,
                UserName = user,
                Blob = blob,
                BlobSize = password.Length * 2,
                Persist = LocalMachine,
            };
            if (!CredWrite(ref credential, 0))
                throw new System.ComponentModel.Win32Exception();
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    public bool Delete(string target) => CredDelete(target, Generic, 0);

    public IReadOnlyList<string> Targets(string prefix)
    {
        // The filter takes a trailing asterisk; none found is an empty list.
        if (!CredEnumerate(prefix + "*", 0, out int count, out IntPtr list))
            return [];
        try
        {
            var targets = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                // list points to an array of count pointers, one per credential, and entry i sits
                // i * IntPtr.Size bytes in.
                var credential = Marshal.PtrToStructure<Credential>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                if (credential.TargetName is { } name) targets.Add(name);
            }
            return targets;
        }
        finally { CredFree(list); }
    }

    /// <summary>
    /// The marshaller copies this struct field by field in sequence, so the field order and types
    /// have to follow the native credential structure, or every credential is misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public long LastWritten;
        public int BlobSize;
        public IntPtr Blob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
