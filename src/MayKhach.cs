namespace PelviDex;

/// <summary>Một máy trong danh sách chung.</summary>
public sealed class MayKhach
{
    public string Id { get; set; } = "";
    public string Ten { get; set; } = "";
    public string Nhom { get; set; } = "";
    public string MatKhau { get; set; } = "";
    public string GhiChu { get; set; } = "";
    /// <summary>Email người sửa gần nhất, hoặc KhoFirebase.NguonClient.</summary>
    public string SuaBoi { get; set; } = "";
    public DateTime SuaLuc { get; set; }

    /// <summary>Bản sao để sửa mà không đụng bản gốc (mọi trường đều là giá trị hoặc chuỗi).</summary>
    public MayKhach BanSao() => (MayKhach)MemberwiseClone();
}
