/*
 * Reads the mandatory integrity label from the current process token and reduces it to the label
 * SID's last sub-authority, the integrity RID. GetRid opens the token for query and asks once for
 * the required size. It then fills a buffer of that size and reads the SID from it, freeing the
 * buffer and closing the token on every exit. IsLowOrUntrusted compares that RID with two fixed
 * values.
 */
using System.Runtime.InteropServices;

namespace MacAltTab;

/// <summary>Detects when the process runs at "Low" or "Untrusted" mandatory integrity level.</summary>
internal static class IntegrityLevel
{
    private const uint TokenQuery = 0x0008;
    private const int TokenIntegrityLevel = 25; // TokenInformationClass.TokenIntegrityLevel

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, int index);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    /// <summary>Returns the integrity RID, or -1 when it could not be determined.</summary>
    public static int GetRid()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return -1;
        try
        {
            // This sizing call, with no buffer, is expected to fail; its result is ignored and
            // only needed is used.
            GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out var needed);
            // A size of zero or less means the label cannot be read.
            if (needed <= 0) return -1;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, needed, out needed))
                    return -1;
                // The SID pointer points into the same buffer, so it must be read before the
                // buffer is freed below.
                var sidAndAttrs = Marshal.ReadIntPtr(buffer); // TOKEN_MANDATORY_LABEL.Label.Sid
                // The count is one byte, and the integrity value is the last sub-authority. For
                // example, a SID with one sub-authority is read at index 0.
                var subAuthorityCount = Marshal.ReadByte(GetSidSubAuthorityCount(sidAndAttrs), 0);
                return Marshal.ReadInt32(GetSidSubAuthority(sidAndAttrs, subAuthorityCount - 1), 0);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>True when the shell would refuse to register a tray icon for this process.</summary>
    public static bool IsLowOrUntrusted
    {
        get
        {
            var rid = GetRid();
            // A failed lookup returns -1, which matches neither value, so the process is then not
            // treated as low.
            return rid == 0x0000 || rid == 0x1000; // untrusted / low
        }
    }
}
