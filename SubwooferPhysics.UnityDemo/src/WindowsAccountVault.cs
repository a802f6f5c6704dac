/*
 * Save, Load and Clear each turn a service name into the same target string and call CredWriteW,
 * CredReadW or CredDeleteW on it. The email travels as the credential's user name and the password
 * as a UTF-16 byte blob.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SubwooferPhysics.UnityDemo {

/// <summary>
/// Stores mailbox account credentials in the current Windows user's Credential Manager.
/// Password bytes are scrubbed after CredWriteW copies them into protected storage.
/// </summary>
internal static class WindowsAccountVault {
    /// <summary>
    /// Sequential layout mirrors the native credential record field by field, so order and sizes
    /// must match, with LastWritten standing in for the 8-byte timestamp.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential {
        public uint Flags, Type;
        public string TargetName, Comment;
        public long LastWritten;
        public uint BlobSize;
        public IntPtr Blob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        public string Alias, UserName;
    }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredWriteW(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredDeleteW(string target, uint type, uint flags);
    [DllImport("advapi32.dll")] private static extern void CredFree(IntPtr credential);

    /// <summary>
    /// All three operations build the target with this one prefix, so an entry saved for a service
    /// can only be read or cleared under that same service name.
    /// </summary>
    private static string Target(string service) => "ZennoRo/account/" + service;
    public static bool Save(string service, string email, string password) {
        byte[] bytes = Encoding.Unicode.GetBytes(password);
        IntPtr blob = Marshal.AllocHGlobal(bytes.Length);
        try {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential { Type = 1, TargetName = Target(service), UserName = email, BlobSize = (uint)bytes.Length, Blob = blob, Persist = 2 };
            return CredWriteW(ref credential, 0);
        } finally { for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(blob, i, 0); Array.Clear(bytes, 0, bytes.Length); Marshal.FreeHGlobal(blob); }
    }
    public static bool Load(string service, out string email, out string password) {
        email = password = null;
        if (!CredReadW(Target(service), 1, 0, out IntPtr pointer)) return false;
        // CredFree in the finally block releases the native buffer only after PtrToStructure and
        // PtrToStringUni have copied the strings out.
        try {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // Empty blobs and blobs over 4096 bytes are rejected; UTF-16 uses two bytes per
            // character, so a 6-byte blob yields 3 characters.
            if (credential.BlobSize == 0 || credential.BlobSize > 4096) return false;
            email = credential.UserName;
            password = Marshal.PtrToStringUni(credential.Blob, (int)credential.BlobSize / 2);
            // Success is reported only when a non-empty user name was stored.
            return !string.IsNullOrEmpty(email);
        } finally { CredFree(pointer); }
    }
    /// <summary>
    /// A null service is ignored, and the delete result is discarded, so clearing an absent entry
    /// is not an error.
    /// </summary>
    public static void Clear(string service) { if (service != null) CredDeleteW(Target(service), 1, 0); }
}
}
