using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelviDex.Tests;

/// <summary>
/// Starts the Firebase and hbbs stand-ins from stubs/ on free ports, writes appsettings.json beside
/// the test assembly pointing at them, and keeps LuuPhien's files in a temporary folder.
/// </summary>
public sealed class ChoThu : IDisposable
{
    public const string QuanLy = "quanly@pelvidex.test", Khach = "khach@pelvidex.test", MatKhau = "matkhau123";
    public const string OnlineIds = "38476402,ABC-1";

    public static readonly string Goc = TimGoc(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string ThuMuc = Path.Combine(Path.GetTempPath(), "dktx-" + Guid.NewGuid().ToString("N"));
    public readonly int CongFirebase, CongHbbs;
    public readonly string ApiKey;
    public CauHinh CauHinh { get; }

    private readonly List<Process> _tienTrinh = [];
    private static readonly HttpClient Http = new();

    public ChoThu()
    {
        Directory.CreateDirectory(ThuMuc);
        // Mono takes LocalApplicationData from XDG_DATA_HOME, so the stored session lands here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ThuMuc);
        ApiKey = JsonNode.Parse(File.ReadAllText(Path.Combine(Goc, "stubs", "accounts.json")))!["apiKey"]!.GetValue<string>();
        CongFirebase = Chay($"stubs/firebase.py --port 0 --accounts stubs/accounts.json --data \"{Path.Combine(ThuMuc, "data.json")}\"");
        CongHbbs = Chay($"stubs/hbbs.py --port 0 --online {OnlineIds}");
        CauHinh = GhiCauHinh($$"""
            { "FirebaseApiKey": "{{ApiKey}}", "FirebaseDatabaseUrl": "http://127.0.0.1:{{CongFirebase}}/",
              "FirebaseAuthEmulatorHost": "127.0.0.1:{{CongFirebase}}", "MayChu": "127.0.0.1", "CongKiemTraOnline": {{CongHbbs}} }
            """);
    }

    /// <summary>Writes appsettings.json beside the test assembly and reads it as the program does.</summary>
    public static CauHinh GhiCauHinh(string json)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"), json);
        return CauHinh.Doc();
    }

    public Task<PhienDangNhap> DangNhapAsync(string email = QuanLy) =>
        PhienDangNhap.DangNhapAsync(ApiKey, email, MatKhau, CancellationToken.None);

    /// <summary>A raw request to the database stand-in, as another client of the same database would send.</summary>
    public async Task<string> GoiDbAsync(PhienDangNhap phien, HttpMethod phuongThuc, string duongDan, string? json = null)
    {
        var token = await phien.LayTokenAsync(false, CancellationToken.None);
        using var yc = new HttpRequestMessage(phuongThuc, $"http://127.0.0.1:{CongFirebase}/{duongDan}.json?auth={token}");
        if (json != null) yc.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var tl = await Http.SendAsync(yc);
        return await tl.Content.ReadAsStringAsync();
    }

    public Task ThuHoiAsync(string email) =>
        Http.PostAsync($"http://127.0.0.1:{CongFirebase}/stub/revoke", new StringContent($"{{\"email\":\"{email}\"}}"));

    private int Chay(string lenh)
    {
        var p = Process.Start(new ProcessStartInfo("python3", lenh)
        { WorkingDirectory = Goc, UseShellExecute = false, RedirectStandardOutput = true })!;
        _tienTrinh.Add(p);
        return int.Parse(p.StandardOutput.ReadLine()!.Split(' ')[1]);   // "port N"
    }

    private static string TimGoc(string thuMuc) =>
        File.Exists(Path.Combine(thuMuc, "stubs", "firebase.py")) ? thuMuc : TimGoc(Path.GetDirectoryName(thuMuc.TrimEnd('/'))!);

    public void Dispose()
    {
        foreach (var p in _tienTrinh) { try { p.Kill(); } catch { } }
        try { Directory.Delete(ThuMuc, true); } catch { }
    }
}

[CollectionDefinition("stubs")]
public sealed class ChoThuCollection : ICollectionFixture<ChoThu>;
