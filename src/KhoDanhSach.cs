using System.Text.Json;

namespace PelviDex;

/// <summary>
/// Quy tắc ID RustDesk, và đọc file danh sách cũ (mảng JSON các máy) trước khi có Firebase.
/// </summary>
public sealed class KhoDanhSach
{
    private readonly string _duongDan;

    public KhoDanhSach(string duongDan) => _duongDan = duongDan;

    /// <summary>ID như lưu trong kho: bỏ mọi khoảng trắng, nên "38 476 402" dán từ RustDesk thành "38476402".</summary>
    public static string ChuanHoaId(string id) => string.Concat((id ?? "").Where(c => !char.IsWhiteSpace(c)));

    /// <summary>ID không rỗng, chỉ gồm chữ, số và - _ . @</summary>
    public static bool IdHopLe(string id) =>
        id.Length > 0 && id.All(c => char.IsLetterOrDigit(c) || "-_.@".IndexOf(c) >= 0);

    /// <summary>ID toàn số chia nhóm 3 từ phải như RustDesk hiện ("38476402" → "38 476 402"); ID khác giữ nguyên.</summary>
    public static string DinhDangId(string id)
    {
        if (id.Length == 0 || !id.All(char.IsDigit)) return id;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && (id.Length - i) % 3 == 0) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }

    /// <summary>Đọc file cũ; ID được chuẩn hoá, máy không có ID hợp lệ bị bỏ.</summary>
    public List<MayKhach> Doc()
    {
        var ds = JsonSerializer.Deserialize<List<MayKhach>>(File.ReadAllText(_duongDan),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        foreach (var m in ds) m.Id = ChuanHoaId(m.Id);
        return ds.Where(m => IdHopLe(m.Id)).ToList();
    }
}
