/*
 * Encrypts and decrypts byte arrays with Windows DPAPI, bound to the local machine rather than to
 * one user account. Protect and Unprotect both call Run, which copies the input into unmanaged
 * memory, calls crypt32 with UI prompts forbidden, and copies the result back into a managed
 * array. Both native buffers are released on every path, and a failed call surfaces as a
 * Win32Exception.
 */
using System.Runtime.InteropServices;

namespace WinTools.Core;

/// <summary>
/// Шифрование через DPAPI с привязкой к машине (CRYPTPROTECT_LOCAL_MACHINE).
/// </summary>
public static class Dpapi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DataBlob { public int cbData; public nint pbData; }

    const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref DataBlob dataIn, string description,
        nint entropy, nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description,
        nint entropy, nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint mem);

    public static byte[] Protect(byte[] data) => Run(data, true);
    public static byte[] Unprotect(byte[] data) => Run(data, false);

    static byte[] Run(byte[] data, bool protect)
    {
        // Math.Max keeps the allocation at least one byte, so an empty array still gets a real
        // pointer while cbData stays 0.
        var input = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(data.Length, 1)) };
        var output = new DataBlob();
        try
        {
            Marshal.Copy(data, 0, input.pbData, data.Length);
            // FORBIDDEN: чтобы под службой в фоне не встало окно «выберите компонент»
            int flags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
            // With the local-machine flag, any process on this computer can decrypt the blob, but
            // it cannot be decrypted on another machine.
            bool ok = protect
                ? CryptProtectData(ref input, "wintools", nint.Zero, nint.Zero, nint.Zero, flags, ref output)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, flags, ref output);
            // SetLastError on both imports is what makes GetLastWin32Error meaningful here.
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var res = new byte[output.cbData];
            Marshal.Copy(output.pbData, res, 0, output.cbData);
            return res;
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
            // The output buffer is allocated by crypt32 and released with LocalFree; the zero
            // check skips the case where no buffer was produced.
            if (output.pbData != nint.Zero) LocalFree(output.pbData);
        }
    }
}
