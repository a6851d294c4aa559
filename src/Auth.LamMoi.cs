namespace PelviDex;

/// <summary>
/// Đã đăng nhập nhưng Realtime Database không cấp quyền cho tài khoản này (401 lần hai, hoặc 403).
/// </summary>
public sealed class ChuaDuocCapQuyenException : Exception
{
    public string Uid { get; }

    public ChuaDuocCapQuyenException(string uid, string email)
        : base($"Tài khoản {email} chưa được cấp quyền dùng danh sách máy.\n\n" +
               $"Gửi UID sau cho người quản lý Firebase để được cấp quyền:\n{uid}") => Uid = uid;
}

public sealed partial class PhienDangNhap
{
    /// <summary>
    /// Đổi Refresh Token lấy id-token mới. Token bị Firebase từ chối → PhienHetHanException;
    /// lỗi mạng (NETWORK, TIMEOUT) đi qua nguyên vẹn.
    /// </summary>
    private async Task LamMoiAsync(CancellationToken ct)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _refreshToken,
        });
        System.Text.Json.Nodes.JsonNode? kq;
        try { kq = await GuiAsync($"{TokenBase}/token?key={Uri.EscapeDataString(_apiKey)}", form, ct); }
        catch (FirebaseLoiException ex) when (ex.Ma is "TOKEN_EXPIRED" or "INVALID_REFRESH_TOKEN" or "USER_DISABLED" or "USER_NOT_FOUND")
        {
            throw new PhienHetHanException(ex.Ma);
        }

        string refreshMoi = Chuoi(kq, "refresh_token");
        _idToken = Chuoi(kq, "id_token");
        _hetHanUtc = DateTime.UtcNow.AddSeconds(SoGiay(kq, "expires_in"));
        if (Chuoi(kq, "user_id") is { Length: > 0 } uid) Uid = uid;
        if (refreshMoi.Length > 0 && refreshMoi != _refreshToken)
        {
            _refreshToken = refreshMoi;
            if (_ghiNho) LuuPhien.Ghi(Email, _refreshToken);
        }
    }
}
