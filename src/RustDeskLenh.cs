using System.Diagnostics;

namespace PelviDex;

/// <summary>
/// Mở RustDesk bằng tham số dòng lệnh: rustdesk --connect|--file-transfer &lt;id&gt; [--password &lt;mk&gt;].
/// </summary>
public static class RustDeskLenh
{
    /// <summary>Mảng ĐÚNG THỨ TỰ các tham số gửi cho rustdesk (--connect|--file-transfer, ID, [--password, mk]).</summary>
    public static IReadOnlyList<string> TaoThamSo(CheDoKetNoi cheDo, string id, string matKhau)
    {
        // Order matters: mode flag, then ID, then the optional password pair. An empty password
        // adds no --password at all.
        var thamSo = new List<string> { cheDo == CheDoKetNoi.TruyenFile ? "--file-transfer" : "--connect", id };
        if (!string.IsNullOrEmpty(matKhau)) { thamSo.Add("--password"); thamSo.Add(matKhau); }
        return thamSo;
    }

    /// <summary>
    /// The configured path comes first, then the standard install folders. Returns null if none
    /// exists.
    /// </summary>
    public static string? TimExe(string? theoCauHinh) =>
        new[]
        {
            theoCauHinh ?? "",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "RustDesk", "rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "rustdesk", "rustdesk.exe")
        }.FirstOrDefault(p => p.Length > 0 && File.Exists(p));

    public static void MoKetNoi(string exe, CheDoKetNoi cheDo, string id, string matKhau)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
        };
        foreach (string arg in TaoThamSo(cheDo, id, matKhau)) psi.ArgumentList.Add(arg);
        // The process handle is only disposed. The session keeps running and is not waited for.
        using var _ = Process.Start(psi);
    }

    // ===== Danh sách máy RustDesk có sẵn trong máy khách =====
    // RustDesk lưu mỗi ID đã từng kết nối thành 1 file .toml trong AppData\Roaming\RustDesk\config\peers\.

    /// <summary>
    /// Thư mục chứa các ID RustDesk mà máy này từng kết nối tới. Luôn trả về, dù thư mục chưa tồn tại —
    /// gọi DocTuRustDesk trên thư mục không tồn tại cho danh sách rỗng, không lỗi.
    /// </summary>
    public static string ThuMucPeers =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RustDesk", "config", "peers");

    /// <summary>Đọc mọi máy trong thư mục peers của RustDesk; hàm này trả hết, không lọc trùng.</summary>
    public static List<MayKhach> DocTuRustDesk(string? thuMuc = null)
    {
        thuMuc ??= ThuMucPeers;
        var ds = new List<MayKhach>();
        if (!Directory.Exists(thuMuc)) return ds;

        foreach (var f in Directory.EnumerateFiles(thuMuc, "*.toml"))
        {
            // The file name is the peer ID. Files whose name is not a valid ID are skipped.
            string id = KhoDanhSach.ChuanHoaId(Path.GetFileNameWithoutExtension(f));
            if (!KhoDanhSach.IdHopLe(id)) continue;

            string toml;
            try { toml = File.ReadAllText(f, System.Text.Encoding.UTF8); }
            catch (IOException) { continue; }

            string alias = DocKhoa(toml, "alias");
            string host = DocKhoa(toml, "hostname");
            string user = DocKhoa(toml, "username");
            ds.Add(new MayKhach
            {
                Id = id,
                Ten = alias.Length > 0 ? alias : host.Length > 0 ? host : id,
                GhiChu = host.Length > 0 ? (user.Length > 0 ? user + "@" + host : host) : "",
                SuaLuc = File.GetLastWriteTime(f)
            });
        }
        return ds;
    }

    /// <summary>
    /// Tìm giá trị <paramref name="khoa"/> = "chuỗi" | 'chuỗi' trong TOML.
    /// Chuỗi trong nháy kép được bỏ escape ("\\" "\"" "\n").
    /// </summary>
    internal static string DocKhoa(string toml, string khoa)
    {
        // Matches a whole line, so a key inside another value or a table header does not match. If
        // the key appears several times, only the first is read.
        var m = System.Text.RegularExpressions.Regex.Match(toml,
            @"^\s*" + System.Text.RegularExpressions.Regex.Escape(khoa) + @"\s*=\s*(?:'([^']*)'|""((?:[^""\\]|\\.)*)"")\s*$",
            System.Text.RegularExpressions.RegexOptions.Multiline);
        if (!m.Success) return "";
        if (m.Groups[1].Success) return m.Groups[1].Value.Trim(); // chuỗi nguyên bản, không escape
        string tho = m.Groups[2].Value;
        try { return System.Text.RegularExpressions.Regex.Unescape(tho).Trim(); }
        catch (ArgumentException) { return tho.Trim(); } // escape lạ .NET không hiểu
    }
}
