using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviDex;

/// <summary>
/// Cấu hình đọc từ <c>appsettings.json</c> cạnh file exe. Tên khoá trong file trùng tên thuộc tính.
/// </summary>
public sealed class CauHinh
{
    public string FirebaseApiKey { get; set; } = "";
    public string FirebaseDatabaseUrl { get; set; } = "";
    /// <summary>Host:cổng của Firebase Auth emulator; để trống thì dùng máy chủ thật của Google.</summary>
    public string FirebaseAuthEmulatorHost { get; set; } = "";
    /// <summary>Máy chủ rendezvous RustDesk (hbbs) để hỏi máy nào online.</summary>
    public string MayChu { get; set; } = "";
    public int CongKiemTraOnline { get; set; } = 21116;
    public int DongBoGiay { get; set; } = 30;
    public int KiemTraOnlineGiay { get; set; } = 60;
    public string RustDeskExe { get; set; } = "";
    public string MatKhauMacDinh { get; set; } = "";
    /// <summary>File danh sách cũ; đường dẫn tương đối tính từ thư mục exe.</summary>
    public string FileDanhSach { get; set; } = "danhsach.json";

    [JsonIgnore] public string DuongDanCauHinh { get; private set; } = "";

    public static CauHinh Doc()
    {
        string thuMuc = AppDomain.CurrentDomain.BaseDirectory;
        string duongDan = Path.Combine(thuMuc, "appsettings.json");
        var ch = JsonSerializer.Deserialize<CauHinh>(File.ReadAllText(duongDan))
            ?? throw new InvalidDataException("appsettings.json trống.");
        ch.DuongDanCauHinh = duongDan;
        ch.FileDanhSach = Path.Combine(thuMuc, ch.FileDanhSach);
        if (ch.FirebaseAuthEmulatorHost.Trim() is { Length: > 0 } host)
        {
            PhienDangNhap.AuthBase = $"http://{host}/identitytoolkit.googleapis.com/v1";
            PhienDangNhap.TokenBase = $"http://{host}/securetoken.googleapis.com/v1";
        }
        return ch;
    }

    /// <summary>null nếu đủ thông tin Firebase; ngược lại là câu báo thiếu/sai khoá nào.</summary>
    public string? LoiFirebase()
    {
        if (string.IsNullOrWhiteSpace(FirebaseApiKey)) return "Chưa điền FirebaseApiKey.";
        if (string.IsNullOrWhiteSpace(FirebaseDatabaseUrl)) return "Chưa điền FirebaseDatabaseUrl.";
        if (!Uri.TryCreate(FirebaseDatabaseUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return "FirebaseDatabaseUrl không phải địa chỉ http(s) hợp lệ.";
        return null;
    }
}
