/*
 * Signs a user in to Firebase Auth over REST with email and password, keeps the id token and
 * refresh token, and hands out a valid id token on demand. DangNhapAsync builds a session from a
 * fresh sign-in, and KhoiPhucAsync rebuilds one from the email and refresh token that LuuPhien
 * saved, then calls LamMoiAsync to get an id token. Every request goes through GuiAsync, which
 * turns network failures, timeouts and error responses into FirebaseLoiException with a short code
 * and a Vietnamese message from DichLoi. LayTokenAsync lets only one caller at a time check or
 * refresh the token.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelviDex;

/// <summary>Lỗi trả về từ Firebase Auth, đã có mã lỗi để tra bảng dịch.</summary>
public class FirebaseLoiException : Exception
{
    /// <summary>
    /// Holds the server's error code, such as INVALID_PASSWORD, or a code made here: NETWORK,
    /// TIMEOUT or NO_TOKEN.
    /// </summary>
    public string Ma { get; }
    public FirebaseLoiException(string ma, string thongBao) : base(thongBao) => Ma = ma;
}

/// <summary>Không lấy được id-token — phiên đã hỏng, cần đăng nhập lại.</summary>
public sealed class PhienHetHanException : FirebaseLoiException
{
    /// <summary>
    /// KhoiPhucAsync catches this type specifically, to throw away a saved session that can no
    /// longer be refreshed.
    /// </summary>
    public PhienHetHanException(string ma) : base(ma, "Phiên đăng nhập đã hết hạn, vui lòng đăng nhập lại.") { }
}

/// <summary>Phiên đăng nhập Firebase Auth (Email/Password) qua REST.</summary>
public sealed partial class PhienDangNhap
{
    /// <summary>
    /// These are not readonly, so code in the assembly can point requests elsewhere; each URL is
    /// built from them at call time.
    /// </summary>
    internal static string AuthBase = "https://identitytoolkit.googleapis.com/v1";
    internal static string TokenBase = "https://securetoken.googleapis.com/v1";

    /// <summary>
    /// One client is shared by all sessions; when its 20-second timeout fires, GuiAsync reports it
    /// as TIMEOUT.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _apiKey;
    /// <summary>
    /// A count of 1 lets only one LayTokenAsync call check and refresh the token at a time.
    /// </summary>
    private readonly SemaphoreSlim _khoa = new(1, 1);

    /// <summary>Phiên đã được ghi nhớ vào ổ đĩa.</summary>
    private bool _ghiNho;

    public string Email { get; private set; } = "";
    public string Uid { get; private set; } = "";

    private string _idToken = "";
    private string _refreshToken = "";
    private DateTime _hetHanUtc;

    private PhienDangNhap(string apiKey) => _apiKey = apiKey;

    /// <summary>
    /// The email in the response wins over the typed one if present, and expiry is now plus
    /// expiresIn seconds, with 3600 as the fallback from SoGiay.
    /// </summary>
    public static async Task<PhienDangNhap> DangNhapAsync(string apiKey, string email, string matKhau, CancellationToken ct)
    {
        var kq = await GuiAsync($"{AuthBase}/accounts:signInWithPassword?key={Uri.EscapeDataString(apiKey)}",
            NoiDungJson(new { email, password = matKhau, returnSecureToken = true }), ct);
        var phien = new PhienDangNhap(apiKey)
        {
            Email = Chuoi(kq, "email") is { Length: > 0 } e ? e : email,
            Uid = Chuoi(kq, "localId"),
            _idToken = Chuoi(kq, "idToken"),
            _refreshToken = Chuoi(kq, "refreshToken"),
            _hetHanUtc = DateTime.UtcNow.AddSeconds(SoGiay(kq, "expiresIn"))
        };
        // A success response without both tokens is treated as a failure, because later refreshes
        // and LayTokenAsync need them.
        if (phien._idToken.Length == 0 || phien._refreshToken.Length == 0)
            throw new FirebaseLoiException("NO_TOKEN", "Firebase không trả token đăng nhập.");
        return phien;
    }

    /// <summary>Dùng lại phiên đã lưu, nếu còn.</summary>
    public static async Task<PhienDangNhap?> KhoiPhucAsync(string apiKey, CancellationToken ct)
    {
        var luu = LuuPhien.Doc();
        if (!luu.HasValue) return null;
        var (email, refresh) = luu.Value;
        // The id token stays empty until LamMoiAsync fills it.
        var phien = new PhienDangNhap(apiKey) { Email = email, _refreshToken = refresh, _ghiNho = true };
        try
        {
            // Refreshing at once checks the saved token; errors other than PhienHetHanException,
            // such as NETWORK, propagate and leave the saved session on disk.
            await phien.LamMoiAsync(ct);
            return phien;
        }
        catch (PhienHetHanException)
        {
            LuuPhien.Xoa();
            return null;
        }
    }

    public static Task GuiEmailDatLaiMatKhauAsync(string apiKey, string email, CancellationToken ct)
        => GuiAsync($"{AuthBase}/accounts:sendOobCode?key={Uri.EscapeDataString(apiKey)}",
            NoiDungJson(new { requestType = "PASSWORD_RESET", email }), ct);

    public void GhiNho()
    {
        _ghiNho = true;
        LuuPhien.Ghi(Email, _refreshToken);
    }

    public static void QuenPhien() => LuuPhien.Xoa();

    /// <summary>
    /// id-token còn hạn (Firebase cho 1 giờ). <paramref name="batBuocLamMoi"/> = true
    /// khi vừa nhận lỗi 401 vì token hết hạn.
    /// </summary>
    public async Task<string> LayTokenAsync(bool batBuocLamMoi, CancellationToken ct)
    {
        await _khoa.WaitAsync(ct);
        try
        {
            // Refreshes when forced, when there is no id token yet, or in the last 5 minutes
            // before expiry: with expiry at 10:00 UTC, a call at 09:56 refreshes.
            if (batBuocLamMoi || _idToken.Length == 0 || DateTime.UtcNow > _hetHanUtc.AddMinutes(-5))
                await LamMoiAsync(ct);
            return _idToken;
        }
        finally { _khoa.Release(); }
    }

    // ---- HTTP ----

    private static async Task<JsonNode?> GuiAsync(string url, HttpContent noiDung, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsync(url, noiDung, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new FirebaseLoiException("NETWORK", "Không kết nối được Firebase. Kiểm tra mạng Internet.\n" + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only HttpClient's own timeout lands here; a cancellation asked for through ct
            // propagates unchanged.
            throw new FirebaseLoiException("TIMEOUT", "Firebase không trả lời. Kiểm tra mạng Internet.");
        }

        using (resp)
        {
            string text = await resp.Content.ReadAsStringAsync(ct);
            JsonNode? json = null;
            // An empty body, or one that is not JSON, leaves json null, so the error path falls
            // back to "HTTP <status>".
            try { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { /* trả HTML lạ — bỏ qua, dùng thông báo mặc định */ }

            if (resp.IsSuccessStatusCode) return json;

            string thongDiep = json?["error"]?["message"]?.GetValue<string>() ?? $"HTTP {(int)resp.StatusCode}";
            // The code is the text before the first space or colon, so "HTTP 503" gives "HTTP" and
            // "API key not valid..." gives "API", which DichLoi checks.
            string ma = thongDiep.Split([' ', ':'], 2)[0].Trim(); // "INVALID_PASSWORD : ..." / "WEAK_PASSWORD: ..."
            throw new FirebaseLoiException(ma, DichLoi(ma, thongDiep));
        }
    }

    private static StringContent NoiDungJson(object o) =>
        new(JsonSerializer.Serialize(o), System.Text.Encoding.UTF8, "application/json");

    // ---- helpers on JsonNode ----
    private static string Chuoi(JsonNode? n, string ten)
    {
        // GetValue<string> throws when the value is not a JSON string; ToString then returns its
        // JSON text, so the number 3600 becomes "3600".
        try { return n?[ten]?.GetValue<string>() ?? ""; }
        catch (InvalidOperationException) { return n?[ten]?.ToString() ?? ""; }
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative value falls back to 3600 seconds.
    /// </summary>
    private static int SoGiay(JsonNode? n, string ten) =>
        int.TryParse(Chuoi(n, ten), out int s) && s > 0 ? s : 3600;

    /// <summary>
    /// When a code has no entry, the message is the server's original text with a prefix; the "API"
    /// case applies only when that text mentions an API key.
    /// </summary>
    internal static string DichLoi(string ma, string goc) => ma switch
    {
        "INVALID_LOGIN_CREDENTIALS" or "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" => "Sai email hoặc mật khẩu.",
        "INVALID_EMAIL" => "Email không hợp lệ.",
        "MISSING_PASSWORD" => "Chưa nhập mật khẩu.",
        "MISSING_EMAIL" => "Chưa nhập email.",
        "USER_DISABLED" => "Tài khoản này đã bị khoá.",
        "TOO_MANY_ATTEMPTS_TRY_LATER" => "Thử sai quá nhiều lần. Vui lòng chờ vài phút rồi thử lại.",
        "OPERATION_NOT_ALLOWED" => "Dự án Firebase chưa bật đăng nhập bằng Email/Password (Authentication → Sign-in method).",
        "API" when goc.Contains("API key", StringComparison.OrdinalIgnoreCase) =>
            "API key Firebase không đúng — kiểm tra FirebaseApiKey trong appsettings.json.",
        "CONFIGURATION_NOT_FOUND" => "Dự án Firebase chưa bật Authentication.",
        _ => "Firebase báo lỗi: " + goc
    };
}
