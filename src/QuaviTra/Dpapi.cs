/*
 * Encrypts and decrypts strings with Windows DPAPI under the current user, calling crypt32 through
 * P/Invoke, and carries ciphertext as base64. Protect copies the UTF-8 bytes into an unmanaged
 * buffer, calls CryptProtectData and base64-encodes the copied result; Unprotect runs the same
 * steps in reverse. Both return "" on empty input or any failure, so an empty result can mean
 * either.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace QuaviTra;

// Windows DPAPI（当前用户级）：密码/token 落盘前加密，换电脑换账号后无法解密（拖走文件也看不到明文）。
// 用 crypt32 直接调 CryptProtectData。
public static class Dpapi
{
    /// <summary>
    /// Tells DPAPI never to show UI; where a prompt would be needed, the call fails instead.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Mirrors the native blob as a byte count followed by a pointer, and sequential layout keeps
    /// that field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// Frees the output blobs that crypt32 allocates. Input buffers came from AllocHGlobal and are
    /// released with FreeHGlobal instead.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    // 明文 → DPAPI 加密 → base64。失败返回空串。
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(plain);
            var inBlob = new DATA_BLOB { cbData = bytes.Length, pbData = Marshal.AllocHGlobal(bytes.Length) };
            try
            {
                Marshal.Copy(bytes, 0, inBlob.pbData, bytes.Length);
                // No extra entropy is passed, so decryption needs only the same Windows user. The
                // description string is stored inside the blob.
                if (!CryptProtectData(ref inBlob, "QuaviTra", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, out var outBlob))
                    return "";
                try
                {
                    // The output is copied into a managed array before the finally block hands the
                    // native buffer to LocalFree.
                    var outBytes = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, outBytes, 0, outBlob.cbData);
                    return Convert.ToBase64String(outBytes);
                }
                finally { LocalFree(outBlob.pbData); }
            }
            finally { Marshal.FreeHGlobal(inBlob.pbData); }
        }
        catch (Exception ex) { Logger.Warn("密码加密失败: " + ex.Message); return ""; }
    }

    // base64 → DPAPI 解密 → 明文。失败返回空串（换电脑/换用户必然失败）。
    public static string Unprotect(string cipherBase64)
    {
        if (string.IsNullOrWhiteSpace(cipherBase64)) return "";
        try
        {
            // Invalid base64 throws here, and the catch below logs it and returns "".
            var cipher = Convert.FromBase64String(cipherBase64);
            var inBlob = new DATA_BLOB { cbData = cipher.Length, pbData = Marshal.AllocHGlobal(cipher.Length) };
            try
            {
                Marshal.Copy(cipher, 0, inBlob.pbData, cipher.Length);
                // Passing zero for the description pointer means the stored description is not
                // returned.
                if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, out var outBlob))
                    return "";
                try
                {
                    var outBytes = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, outBytes, 0, outBlob.cbData);
                    return Encoding.UTF8.GetString(outBytes);
                }
                finally { LocalFree(outBlob.pbData); }
            }
            finally { Marshal.FreeHGlobal(inBlob.pbData); }
        }
        catch (Exception ex) { Logger.Warn("密码解密失败（可能是换了电脑/用户）: " + ex.Message); return ""; }
    }
}
