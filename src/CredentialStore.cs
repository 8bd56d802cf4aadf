/*
 * Stores, reads and removes secret strings by target name. On Windows it uses generic credentials
 * in the Credential Manager; on other systems, or whenever TestFile is set, it uses one JSON file.
 * Load, Save and Delete each pick a backend first. On the file side, each one reads, changes and
 * writes the whole dictionary under Gate. On Windows the secret is kept as a UTF-16 byte blob. A
 * target that is not stored reads back as "", and deleting it is not an error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Secrets (service keys, the login session) live in the Windows Credential Manager as generic
/// credentials under their target name, never in settings, projects or works.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// These are the Win32 values CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE. Local-machine
    /// persistence keeps the credential across logon sessions on this computer.
    /// </summary>
    private const uint GenericType = 1, PersistLocalMachine = 2;
    /// <summary>
    /// This is the Win32 ERROR_NOT_FOUND code, which the credential calls report for a missing
    /// target.
    /// </summary>
    private const int NotFound = 1168;
    /// <summary>
    /// Gate serialises the file read-modify-write within this process only, so two Saves cannot
    /// drop each other's keys.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>When set, the credentials are kept in this file instead of the Credential Manager or the default file.</summary>
    internal static string? TestFile { get; set; }

    // Other systems have no Credential Manager: there the secrets go to one small user-only JSON file in local application data.
    private static string FallbackFile => TestFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "credentials.json");
    /// <summary>
    /// A set TestFile forces the file backend even on Windows, so the Credential Manager is never
    /// touched.
    /// </summary>
    private static bool Windows => TestFile is null && OperatingSystem.IsWindows();

    /// <summary>Returns "" when nothing is stored under the target.</summary>
    internal static string Load(string target)
    {
        // A missing file or a missing key both give "".
        if (!Windows) lock (Gate) return ReadFile().GetValueOrDefault(target, "");
        if (!CredRead(target, GenericType, 0, out IntPtr handle))
        {
            int code = Marshal.GetLastWin32Error();
            // A missing credential matches the file backend's "". Any other failure becomes an
            // IOException carrying the system message.
            if (code == NotFound) return "";
            throw new IOException("无法读取 Windows 凭据：" + new Win32Exception(code).Message);
        }
        try
        {
            // The system owns the returned buffer, so the string is copied out before CredFree
            // runs in the finally block.
            var credential = Marshal.PtrToStructure<Credential>(handle);
            if (credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero) return "";
            // The size is in bytes of UTF-16, so halving it gives the character count. For
            // example, "abc" is stored as 6 bytes and read back as 3 characters.
            return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally { CredFree(handle); }
    }

    internal static void Save(string secret, string target)
    {
        ArgumentNullException.ThrowIfNull(secret);
        if (!Windows)
        {
            lock (Gate)
            {
                var values = ReadFile();
                values[target] = secret;
                WriteFile(values);
            }
            return;
        }
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        // An empty secret still allocates one byte so that buffer is a real pointer.
        // CredentialBlobSize stays 0, and Load then returns "".
        IntPtr buffer = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential { Type = GenericType, TargetName = target, CredentialBlobSize = (uint)blob.Length, CredentialBlob = buffer, Persist = PersistLocalMachine, UserName = Environment.UserName };
            if (!CredWrite(ref credential, 0)) throw new IOException("无法保存到 Windows 凭据：" + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        finally
        {
            // The copy of the secret is cleared before the memory is returned.
            Marshal.Copy(new byte[blob.Length], 0, buffer, blob.Length);
            Marshal.FreeHGlobal(buffer);
            // This also zeroes the managed byte copy of the secret.
            Array.Clear(blob);
        }
    }

    /// <summary>Removing a target that is not stored is not an error.</summary>
    internal static void Delete(string target)
    {
        if (!Windows)
        {
            lock (Gate)
            {
                var values = ReadFile();
                // The file is rewritten only when a key was actually removed. Deleting a missing
                // target therefore neither changes nor creates the file.
                if (values.Remove(target)) WriteFile(values);
            }
            return;
        }
        if (!CredDelete(target, GenericType, 0))
        {
            int code = Marshal.GetLastWin32Error();
            if (code != NotFound) throw new IOException("无法删除 Windows 凭据：" + new Win32Exception(code).Message);
        }
    }

    private static SortedDictionary<string, string> ReadFile()
    {
        // Keys are compared ordinally, so target names are case-sensitive.
        if (!File.Exists(FallbackFile)) return new(StringComparer.Ordinal);
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FallbackFile), JsonStore.Options);
        // A file holding JSON null deserialises to null and is treated as empty.
        return new(values ?? new(), StringComparer.Ordinal);
    }

    private static void WriteFile(SortedDictionary<string, string> values)
    {
        string path = FallbackFile;
        // GetFullPath gives a relative TestFile a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random suffix gives each write its own temporary file, and CreateNew refuses to
        // reuse an existing one.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // On Unix the file is created readable and writable by the owning user only.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(values, JsonStore.Options));
                // The data is flushed to disk before the move, so the replacing file is complete.
                stream.Flush(true);
            }
            // The overwriting move swaps in the new content in place of the old file.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The field order and Unicode layout must match the Win32 CREDENTIALW structure, because
    /// marshalling copies the fields in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// This releases the buffer that CredRead allocated.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
