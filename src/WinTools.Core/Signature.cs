/*
 * Checks a file's Authenticode signature through WinVerifyTrust, with no UI, no revocation check
 * and cache-only URL retrieval. The signer name is read separately from the embedded certificate,
 * so it can be filled in even when the signature is invalid. Known HRESULTs map to readable
 * messages, and Valid is true only when the verify call returns 0.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace WinTools.Core;

/// <summary>
/// Проверка подписи исполняемого файла штатным механизмом Windows (WinVerifyTrust).
/// Самодельную проверку не делаем: подписать можно кучу слоёв, цепочка и отзыв — дело ОС.
/// </summary>
public static class Signature
{
    public record Info(bool Valid, string Signer, string Error);

    /// <summary>
    /// WinTrustData only points to this struct, so it is marshalled into its own unmanaged block;
    /// the Unicode CharSet sends the path as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Field order must match the native WINTRUST_DATA layout, and cbStruct tells the API which
    /// size it received.
    /// </summary>
    struct WinTrustData
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    const int WTD_UI_NONE = 2;
    const int WTD_REVOKE_NONE = 0;
    const int WTD_CHOICE_FILE = 1;
    const int WTD_STATEACTION_VERIFY = 1;
    const int WTD_STATEACTION_CLOSE = 2;
    const int WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    public static Info Check(string path)
    {
        var fi = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        nint fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        // StructureToPtr makes a native copy of the path string, which DestroyStructure frees
        // before the block itself is freed.
        Marshal.StructureToPtr(fi, fiPtr, false);

        var data = new WinTrustData
        {
            cbStruct = Marshal.SizeOf<WinTrustData>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = fiPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,  // без похода в сеть: проверка не должна виснуть офлайн
        };

        int rc;
        try
        {
            // Only the verify result is kept. The close call reuses the same struct because verify
            // stored its state handle in hWVTStateData, and its own result is ignored.
            rc = WinVerifyTrust(nint.Zero, GenericVerifyV2, ref data);
            data.dwStateAction = WTD_STATEACTION_CLOSE;   // обязательно закрыть, иначе утечка
            WinVerifyTrust(nint.Zero, GenericVerifyV2, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fiPtr);
            Marshal.FreeHGlobal(fiPtr);
        }

        string signer = "";
        try
        {
            // This throws for an unsigned file; the empty catch leaves signer as "".
            var subject = X509Certificate.CreateFromSignedFile(path).Subject;
            // Takes CN up to a quote or comma: "CN=Example Signer, O=Example" gives "Example
            // Signer"; if no CN is found, the whole subject is used.
            signer = Regex.Match(subject, @"CN=""?([^"",]+)").Groups[1].Value is { Length: > 0 } cn ? cn : subject;
        }
        catch { }

        // Unlisted codes are shown as eight hex digits.
        string err = rc switch
        {
            0 => "",
            unchecked((int)0x800b0100) => "файл не подписан",
            unchecked((int)0x80096010) => "подпись повреждена (файл изменён)",
            unchecked((int)0x800B0109) => "подпись выдана недоверенным центром",
            unchecked((int)0x800B0101) => "срок сертификата подписи истёк",
            _ => $"подпись не прошла проверку (0x{rc:X8})"
        };
        return new Info(rc == 0, signer, err);
    }
}
