using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace PelviDex;

/// <summary>
/// Kho Firebase.
///
/// Đọc/ghi nhánh <c>dieukhien/may</c> bằng Firebase REST API (thuần HTTP, không
/// cần SDK). Mọi lần truy cập đi kèm <c>?auth=&lt;ID token&gt;</c>.
///
/// Khoá của node (mã thiết bị) viết thường + đổi <c>.</c> thành <c>,</c>:
/// Firebase không chấp nhận <c>.</c> trong khoá, mà ID thiết bị luôn có ít nhất
/// một dấu chấm (vd <c>1.2.3.4.1900</c>). Trường <c>id</c> bên trong vẫn giữ nguyên ID gốc.
/// </summary>
public sealed class KhoFirebase
{
    private const string Goc = "dieukhien/may";

    public const string NhomKhachMoi = "Khách mới";
    public const string NguonClient = "obriTec Client";

    private readonly string _dbUrl;           // không có dấu "/" cuối
    private readonly PhienDangNhap _phien;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public KhoFirebase(string dbUrl, PhienDangNhap phien)
    {
        // Trailing slashes are stripped because every request path is built as
        // "{_dbUrl}/{path}.json"; keeping one would produce a double slash.
        _dbUrl = dbUrl.Trim().TrimEnd('/');
        _phien = phien;
    }

    public string MoTa => new Uri(_dbUrl).Host;

    /// <summary>
    /// The node key is lower-case with '.' swapped for ','. For example, " 1.2.3.4.1900 " becomes
    /// "1,2,3,4,1900". All lookups, writes and duplicate checks must go through this so that IDs
    /// differing only by case or surrounding spaces map to one node.
    /// </summary>
    public static string Khoa(string id) => id.Trim().ToLowerInvariant().Replace('.', ',');

    /// <summary>Tải toàn bộ danh sách máy.</summary>
    public async Task<List<MayKhach>> DocAsync(CancellationToken ct = default)
    {
        var goc = await GoiAsync(HttpMethod.Get, Goc, null, ct);
        return DocDanhSach(goc);
    }

    /// <summary>
    /// Tải danh sách và đồng thời nhận các bản đăng ký trong <c>dieukhien/dangky</c>
    /// đưa vào <c>dieukhien/may</c>.
    ///
    /// Đọc cả nhánh <c>may</c> và <c>dangky</c> ở một lần tải, rồi ghi trở lại
    /// kiểu nhiều đường dẫn (multi-path PATCH):
    /// <c>dangky/&lt;khoá&gt; = null</c>, và <c>may/&lt;khoá&gt;</c> (máy mới hoặc máy
    /// do client tạo vừa đổi tên/ghi chú).
    ///
    /// Trả <c>(danh sách, máy vừa thêm, máy vừa đổi tên)</c>.
    /// </summary>
    public async Task<(List<MayKhach> ds, List<MayKhach> vuaThem, List<MayKhach> doiTen)>
        DocVaNhanDangKyAsync(CancellationToken ct = default)
    {
        // Reading the parent node gets both "may" and "dangky" in a single request, so imported
        // registrations are matched against the same snapshot of the list.
        var goc = await GoiAsync(HttpMethod.Get, "dieukhien", null, ct) as JsonObject;
        var ds = DocDanhSach(goc?["may"]);
        var vuaThem = new List<MayKhach>();
        var doiTen = new List<MayKhach>();

        if (goc?["dangky"] is not JsonObject hop || hop.Count == 0)
            return (ds, vuaThem, doiTen);

        var theoKhoa = new Dictionary<string, int>();
        for (int i = 0; i < ds.Count; i++) theoKhoa[Khoa(ds[i].Id)] = i;

        var patch = new JsonObject();
        foreach (var (khoaHop, giaTri) in hop)
        {
            // Every registration entry is cleared, including ones skipped below as malformed or
            // unchanged, so bad entries do not pile up and get re-read on each load.
            patch["dangky/" + khoaHop] = null;           // dọn bản đăng ký đã nhận

            if (giaTri is not JsonObject o) continue;
            var id = KhoDanhSach.ChuanHoaId(ChuoiTrong(o, "id"));
            if (!KhoDanhSach.IdHopLe(id)) continue;
            var khoa = Khoa(id);
            var ten = ChuoiTrong(o, "ten").Trim();
            if (ten.Length == 0) ten = id;               // chưa đặt tên → lấy ID
            var ghiChu = ChuoiTrong(o, "ghiChu").Trim();

            if (theoKhoa.TryGetValue(khoa, out int viTri))
            {
                // Máy đã có → chỉ nhận tên/ghi chú mới khi bản ghi vẫn do client tạo
                // và có thay đổi.
                var cu = ds[viTri];
                // An existing machine is only overwritten while its record was last written by the
                // client. Once a signed-in user has edited it, client-supplied name and note are
                // ignored.
                if (cu.SuaBoi != NguonClient || (cu.Ten == ten && cu.GhiChu == ghiChu))
                    continue;
                var moi = cu.BanSao();
                moi.Ten = ten;
                moi.GhiChu = ghiChu;
                moi.SuaBoi = NguonClient;
                moi.SuaLuc = DateTime.Now;
                patch["may/" + khoa] = BanGhi(moi, suaBoi: NguonClient);
                ds[viTri] = moi;
                if (cu.Ten != ten) doiTen.Add(moi);
                continue;
            }

            var m = new MayKhach
            {
                Id = id,
                Ten = ten,
                Nhom = NhomKhachMoi,
                GhiChu = ghiChu,
                SuaBoi = NguonClient,
                SuaLuc = DateTime.Now,
            };
            patch["may/" + khoa] = BanGhi(m, suaBoi: NguonClient);
            // The new key is recorded so a second registration for the same device in this batch
            // goes down the update path instead of adding a duplicate row.
            theoKhoa[khoa] = ds.Count;
            ds.Add(m);
            vuaThem.Add(m);
        }

        // A single multi-path PATCH applies all deletions and additions together. If it throws,
        // the in-memory lists built above are discarded and the registrations stay in place for
        // the next read.
        await GoiAsync(HttpMethod.Patch, "dieukhien", patch, ct);
        return (ds, vuaThem, doiTen);
    }

    private static string ChuoiTrong(JsonObject o, string ten)
    {
        // Non-string JSON values, such as a numeric "id", make GetValue<string> throw. Their JSON
        // text is used instead.
        try { return o[ten]?.GetValue<string>() ?? ""; }
        catch (InvalidOperationException) { return o[ten]?.ToString() ?? ""; }
    }

    private static List<MayKhach> DocDanhSach(JsonNode? goc)
    {
        var ds = new List<MayKhach>();
        if (goc is not JsonObject may) return ds;

        foreach (var (khoa, nut) in may)
        {
            if (nut is not JsonObject) continue;
            MayKhach? m;
            try { m = JsonSerializer.Deserialize<MayKhach>(nut, Json); }
            catch (JsonException) { continue; }     // bản ghi lỗi thì bỏ, không làm hỏng cả danh sách
            if (m is null) continue;
            // Records lacking an "id" field get one rebuilt from the key by turning ',' back into
            // '.'. Case lost by Khoa cannot be recovered.
            if (string.IsNullOrWhiteSpace(m.Id)) m.Id = khoa.Replace(',', '.');
            ds.Add(m);
        }
        return ds;
    }

    /// <summary>Thêm mới – báo lỗi nếu ID đã có.</summary>
    public async Task ThemAsync(MayKhach m, CancellationToken ct = default)
    {
        var khoa = Khoa(m.Id);
        // The existence check and the PUT are separate requests, so a concurrent add between them
        // is not detected.
        if (await GoiAsync(HttpMethod.Get, "dieukhien/may/" + khoa, null, ct) is JsonObject cu)
            throw new InvalidOperationException($"ID {KhoDanhSach.DinhDangId(m.Id)} đã có trong danh sách: {cu["ten"]?.GetValue<string>()}");
        await GoiAsync(HttpMethod.Put, "dieukhien/may/" + khoa, BanGhi(m), ct);
    }

    /// <summary>
    /// Sửa trong node cha:
    /// - cùng ID → PUT thẳng lên nút máy.
    /// - đổi ID  → multi-path PATCH: xoá nút cũ + tạo nút mới trong cùng một lần ghi.
    /// </summary>
    public async Task SuaAsync(string idGoc, MayKhach m, CancellationToken ct = default)
    {
        var khoaGoc = Khoa(idGoc);
        var khoaMoi = Khoa(m.Id);
        if (khoaGoc == khoaMoi)
        {
            await GoiAsync(HttpMethod.Put, "dieukhien/may/" + khoaMoi, BanGhi(m), ct);
            return;
        }
        if (await GoiAsync(HttpMethod.Get, "dieukhien/may/" + khoaMoi, null, ct) is JsonObject)
            throw new InvalidOperationException($"ID {KhoDanhSach.DinhDangId(m.Id)} đã có trong danh sách.");

        // Setting the old key to null inside the same PATCH deletes it, so the rename never leaves
        // both nodes or neither.
        var patch = new JsonObject { [khoaGoc] = null, [khoaMoi] = BanGhi(m) };
        await GoiAsync(HttpMethod.Patch, Goc, patch, ct);
    }

    /// <summary>Xoá máy theo ID.</summary>
    public Task XoaAsync(string id, CancellationToken ct = default)
        => GoiAsync(HttpMethod.Delete, "dieukhien/may/" + Khoa(id), null, ct);

    /// <summary>Nhập hàng loạt <paramref name="ds"/>, bỏ qua khoá đã có (gồm cả trùng trong chính danh sách vừa nhập) – tránh ghi đè.</summary>
    public async Task<(int them, int boQua)> ThemNhieuAsync(IEnumerable<MayKhach> ds, CancellationToken ct = default)
    {
        var daCo = (await DocAsync(ct)).Select(m => Khoa(m.Id)).ToHashSet();
        var patch = new JsonObject();
        int them = 0, boQua = 0;
        foreach (var m in ds)
        {
            var khoa = Khoa(m.Id);
            // Keys already in this batch count as duplicates too. The first occurrence in the
            // input wins.
            if (daCo.Contains(khoa) || patch.ContainsKey(khoa)) { boQua++; continue; }
            patch[khoa] = BanGhi(m);
            them++;
        }
        // The PATCH is skipped when nothing is new, so an empty import does no write.
        if (them > 0) await GoiAsync(HttpMethod.Patch, Goc, patch, ct);
        return (them, boQua);
    }

    private JsonNode? BanGhi(MayKhach m, string? suaBoi = null)
    {
        // The caller's object is left untouched. Only the copy is normalised and stamped with the
        // time and editor.
        var ban = m.BanSao();
        ban.Id = KhoDanhSach.ChuanHoaId(ban.Id);
        ban.SuaLuc = DateTime.Now;
        ban.SuaBoi = suaBoi ?? _phien.Email;
        return JsonSerializer.SerializeToNode(ban, Json);
    }

    private async Task<JsonNode?> GoiAsync(HttpMethod phuongThuc, string duongDan, JsonNode? than, CancellationToken ct)
    {
        for (int lan = 0; ; lan++)
        {
            // The first attempt may use a cached token. The retry forces a fresh one.
            var token = await _phien.LayTokenAsync(lan > 0, ct);
            using var yc = new HttpRequestMessage(phuongThuc, $"{_dbUrl}/{duongDan}.json?auth={Uri.EscapeDataString(token)}");
            if (than is not null)
                yc.Content = new StringContent(than.ToJsonString(Json), Encoding.UTF8, "application/json");

            HttpResponseMessage phanHoi;
            try { phanHoi = await Http.SendAsync(yc, ct); }
            catch (HttpRequestException ex)
            { throw new HttpRequestException("Không kết nối được Firebase. Kiểm tra mạng Internet.\n" + ex.Message, ex); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { throw new HttpRequestException("Firebase không trả lời. Kiểm tra mạng Internet."); }

            using (phanHoi)
            {
                var noiDung = await phanHoi.Content.ReadAsStringAsync(ct);
                if (phanHoi.IsSuccessStatusCode)
                    return string.IsNullOrWhiteSpace(noiDung) ? null : JsonNode.Parse(noiDung);

                // Only one retry on 401 is allowed. A second 401, or any 403, means the account
                // lacks database rights rather than an expired token.
                if (phanHoi.StatusCode == HttpStatusCode.Unauthorized && lan == 0)
                    continue;   // Token quá hạn/đã hủy → lấy Token mới rồi gửi lại đúng yêu cầu này.

                if (phanHoi.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    throw new ChuaDuocCapQuyenException(_phien.Uid, _phien.Email);
                if (phanHoi.StatusCode == HttpStatusCode.NotFound)
                    throw new HttpRequestException("Không tìm thấy Realtime Database. Kiểm tra FirebaseDatabaseUrl trong appsettings.json.");

                string loi;
                try { loi = JsonNode.Parse(noiDung)?["error"]?.ToString() ?? noiDung; }
                catch (JsonException) { loi = noiDung; }
                throw new HttpRequestException($"Firebase báo lỗi {(int)phanHoi.StatusCode}: {loi}");
            }
        }
    }
}
