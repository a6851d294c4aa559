/*
 * Checks that CauHinh.Doc reads the appsettings.json that ChoThu wrote beside the test assembly
 * and fills in defaults. It also checks that Doc points PhienDangNhap's static auth addresses at
 * the emulator host, and that LoiFirebase names each bad key.
 */
namespace PelviDex.Tests;

[Collection("stubs")]
public class CauHinhTests(ChoThu cho)
{
    [Fact]
    public void Doc_reads_the_file_beside_the_exe_and_redirects_authentication()
    {
        var ch = cho.CauHinh;
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"), ch.DuongDanCauHinh);
        Assert.Equal(cho.CongHbbs, ch.CongKiemTraOnline);
        // 30 is the property default, because the JSON that ChoThu writes has no DongBoGiay key.
        Assert.Equal(30, ch.DongBoGiay);
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "danhsach.json"), ch.FileDanhSach);
        Assert.Equal($"http://127.0.0.1:{cho.CongFirebase}/identitytoolkit.googleapis.com/v1", PhienDangNhap.AuthBase);
        Assert.Equal($"http://127.0.0.1:{cho.CongFirebase}/securetoken.googleapis.com/v1", PhienDangNhap.TokenBase);
        Assert.Null(ch.LoiFirebase());
    }

    [Fact]
    public void LoiFirebase_names_the_missing_or_wrong_key_and_Doc_refuses_a_file_that_is_not_json()
    {
        // These configs have no emulator host, so Doc leaves AuthBase and TokenBase as ChoThu set
        // them. The finally rewrites the file from the copy in src, so later reads of
        // appsettings.json still parse.
        try
        {
            Assert.Contains("FirebaseApiKey", ChoThu.GhiCauHinh("""{ "FirebaseDatabaseUrl": "https://x.firebaseio.com" }""").LoiFirebase());
            Assert.Contains("FirebaseDatabaseUrl", ChoThu.GhiCauHinh("""{ "FirebaseApiKey": "k" }""").LoiFirebase());
            Assert.Contains("FirebaseDatabaseUrl", ChoThu.GhiCauHinh("""{ "FirebaseApiKey": "k", "FirebaseDatabaseUrl": "ftp://x" }""").LoiFirebase());
            Assert.ThrowsAny<Exception>(() => ChoThu.GhiCauHinh("khong phai json"));
        }
        finally { ChoThu.GhiCauHinh(File.ReadAllText(Path.Combine(ChoThu.Goc, "src", "appsettings.json"))); }
    }
}
