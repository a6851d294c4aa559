using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelviDex;

/// <summary>
/// Ghi nhớ phiên đăng nhập ở <c>%LOCALAPPDATA%\9View\phien.dat</c>: email + Refresh Token,
/// mã hoá DPAPI ở phạm vi người dùng Windows hiện tại (không tự giải mã được trên
/// máy khác/tài khoản Windows khác).
/// </summary>
internal static class LuuPhien
{
    /// <summary>
    /// Extra entropy for DPAPI. Decryption must pass the same bytes, so changing this string makes
    /// existing session files unreadable, and Doc then returns null.
    /// </summary>
    private static readonly byte[] Muoi = Encoding.UTF8.GetBytes("obriTec-phien");

    private static string ThuMuc => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obriTec");
    private static string FilePhien => Path.Combine(ThuMuc, "phien.dat");
    private static string FileEmail => Path.Combine(ThuMuc, "email.txt");

    public static void Ghi(string email, string refreshToken)
    {
        Directory.CreateDirectory(ThuMuc);
        var noiDung = JsonSerializer.SerializeToUtf8Bytes(new DuLieu(email, refreshToken));
        // CurrentUser scope ties the file to this Windows account; copying it elsewhere will not
        // decrypt.
        var daMa = ProtectedData.Protect(noiDung, Muoi, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePhien, daMa);
    }

    /// <summary>Trả null nếu chưa có phiên đã lưu hợp lệ.</summary>
    public static (string Email, string RefreshToken)? Doc()
    {
        try
        {
            if (!File.Exists(FilePhien)) return null;
            var daMa = File.ReadAllBytes(FilePhien);
            var noiDung = ProtectedData.Unprotect(daMa, Muoi, DataProtectionScope.CurrentUser);
            var du = JsonSerializer.Deserialize<DuLieu>(noiDung);
            // A record with an empty refresh token is treated as no session.
            return du is { RefreshToken.Length: > 0 } ? (du.Email, du.RefreshToken) : null;
        }
        catch { return null; }
    }

    public static void Xoa()
    {
        try { if (File.Exists(FilePhien)) File.Delete(FilePhien); } catch { }
    }

    public static string EmailGanNhat
    {
        // The last email is kept in plain text, separate from the encrypted session, so it
        // survives Xoa. Read errors give an empty string.
        get { try { return File.Exists(FileEmail) ? File.ReadAllText(FileEmail).Trim() : ""; } catch { return ""; } }
        set { try { Directory.CreateDirectory(ThuMuc); File.WriteAllText(FileEmail, value ?? ""); } catch { } }
    }

    private sealed record DuLieu(string Email, string RefreshToken);
}
