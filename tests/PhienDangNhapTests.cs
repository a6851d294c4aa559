/*
 * Tests sign-in, the translation of refusals, restoring a remembered session, and forgetting it
 * only when the account is revoked.
 */
namespace PelviDex.Tests;

[Collection("stubs")]
public class PhienDangNhapTests(ChoThu cho)
{
    [Fact]
    public async Task The_right_password_gives_a_session_with_email_and_uid()
    {
        var phien = await cho.DangNhapAsync();
        Assert.Equal(ChoThu.QuanLy, phien.Email);
        Assert.Equal("uid-quan-ly", phien.Uid);
    }

    [Fact]
    public async Task Refusals_are_translated()
    {
        var sai = await Assert.ThrowsAsync<FirebaseLoiException>(() =>
            PhienDangNhap.DangNhapAsync(cho.ApiKey, ChoThu.QuanLy, "sai", CancellationToken.None));
        // Firebase refusal codes come back as Vietnamese messages, which the login dialog shows as
        // they are.
        Assert.Equal("Sai email hoặc mật khẩu.", sai.Message);
        var khoa = await Assert.ThrowsAsync<FirebaseLoiException>(() =>
            PhienDangNhap.DangNhapAsync("khoa-sai", ChoThu.QuanLy, ChoThu.MatKhau, CancellationToken.None));
        Assert.StartsWith("API key Firebase không đúng", khoa.Message);
        var quen = await Assert.ThrowsAsync<FirebaseLoiException>(() =>
            PhienDangNhap.GuiEmailDatLaiMatKhauAsync(cho.ApiKey, "khong-co@pelvidex.test", CancellationToken.None));
        // An unknown email on reset keeps its code in Ma but shows the same message as a wrong
        // password.
        Assert.Equal(("EMAIL_NOT_FOUND", "Sai email hoặc mật khẩu."), (quen.Ma, quen.Message));
        await PhienDangNhap.GuiEmailDatLaiMatKhauAsync(cho.ApiKey, ChoThu.QuanLy, CancellationToken.None);
    }

    [Fact]
    public async Task A_remembered_session_is_restored_and_refreshed()
    {
        var phien = await cho.DangNhapAsync();
        phien.GhiNho();
        var token = await phien.LayTokenAsync(false, CancellationToken.None);
        // Forcing a refresh yields a token that differs from the cached one.
        Assert.NotEqual(token, await phien.LayTokenAsync(true, CancellationToken.None));

        // GhiNho stored the session, so KhoiPhucAsync can rebuild it with the same email and UID.
        var khoiPhuc = await PhienDangNhap.KhoiPhucAsync(cho.ApiKey, CancellationToken.None);
        Assert.NotNull(khoiPhuc);
        Assert.Equal((ChoThu.QuanLy, "uid-quan-ly"), (khoiPhuc.Email, khoiPhuc.Uid));
        // The restored session has stored its new refresh token, so the next start restores again.
        Assert.NotNull(await PhienDangNhap.KhoiPhucAsync(cho.ApiKey, CancellationToken.None));
    }

    [Fact]
    public async Task A_revoked_session_is_forgotten_but_a_network_error_keeps_it()
    {
        (await cho.DangNhapAsync()).GhiNho();
        var tokenBase = PhienDangNhap.TokenBase;
        // Nothing listens on loopback port 1, so the error surfaces as NETWORK and the stored
        // session is kept. TokenBase is static and shared, so the finally puts it back.
        PhienDangNhap.TokenBase = "http://127.0.0.1:1/securetoken.googleapis.com/v1";
        try
        {
            var loi = await Assert.ThrowsAsync<FirebaseLoiException>(() => PhienDangNhap.KhoiPhucAsync(cho.ApiKey, CancellationToken.None));
            Assert.Equal("NETWORK", loi.Ma);
            Assert.NotNull(LuuPhien.Doc());
        }
        finally { PhienDangNhap.TokenBase = tokenBase; }

        // Once the account's tokens are revoked, restoring yields null and the stored session is
        // erased.
        await cho.ThuHoiAsync(ChoThu.QuanLy);
        Assert.Null(await PhienDangNhap.KhoiPhucAsync(cho.ApiKey, CancellationToken.None));
        Assert.Null(LuuPhien.Doc());
    }
}
