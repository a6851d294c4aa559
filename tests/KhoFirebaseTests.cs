/*
 * Exercises KhoFirebase against the database that ChoThu starts: add, edit, rename, delete, batch
 * import, taking in client registrations, and refusing an account without access. All tests share
 * one database through the "stubs" collection, so each one first clears it through KhoTrongAsync.
 */
using System.Text.Json.Nodes;

namespace PelviDex.Tests;

[Collection("stubs")]
public class KhoFirebaseTests(ChoThu cho)
{
    /// <summary>
    /// Signs in with the default account and deletes the whole "dieukhien" node, so the test starts
    /// from an empty list.
    /// </summary>
    private async Task<(KhoFirebase kho, PhienDangNhap phien)> KhoTrongAsync()
    {
        var phien = await cho.DangNhapAsync();
        await cho.GoiDbAsync(phien, HttpMethod.Delete, "dieukhien");
        return (new KhoFirebase(cho.CauHinh.FirebaseDatabaseUrl, phien), phien);
    }

    private static MayKhach May(string id, string ten) => new() { Id = id, Ten = ten, Nhom = "Quận 1" };

    [Fact]
    public async Task Add_edit_rename_and_delete_a_machine()
    {
        var (kho, _) = await KhoTrongAsync();
        await kho.ThemAsync(May("38476402", "Quán A"));
        await kho.ThemAsync(May("ABC.1", "Quán B"));
        // The duplicate message shows the ID in the spaced display form, "38 476 402".
        var trung = await Assert.ThrowsAsync<InvalidOperationException>(() => kho.ThemAsync(May("38476402", "Khác")));
        Assert.Contains("38 476 402", trung.Message);

        await kho.SuaAsync("38476402", May("38476402", "Quán A mới"));
        var ds = await kho.DocAsync();
        Assert.Equal(["Quán A mới", "Quán B"], ds.Select(m => m.Ten).OrderBy(t => t));
        Assert.All(ds, m => Assert.Equal(ChoThu.QuanLy, m.SuaBoi));

        // Editing under the old key with a new, spaced ID moves the machine to "99000111".
        await kho.SuaAsync("38476402", May("99 000 111", "Quán A"));
        Assert.Equal(["99000111", "ABC.1"], (await kho.DocAsync()).Select(m => m.Id).OrderBy(i => i));
        // The stored "ABC.1" blocks "abc.1", so the duplicate check ignores case.
        // XoaAsync("abc.1") below likewise removes "ABC.1".
        await Assert.ThrowsAsync<InvalidOperationException>(() => kho.SuaAsync("99000111", May("abc.1", "Trùng")));

        await kho.XoaAsync("abc.1");
        Assert.Equal(["99000111"], (await kho.DocAsync()).Select(m => m.Id));
    }

    [Fact]
    public async Task ThemNhieu_skips_ids_already_there_and_repeated_in_the_batch()
    {
        var (kho, _) = await KhoTrongAsync();
        await kho.ThemAsync(May("111", "Có sẵn"));
        // "111" is already stored and the second "222" repeats one in the batch, so 2 are added
        // and 2 skipped.
        var (them, boQua) = await kho.ThemNhieuAsync([May("111", "x"), May("222", "Mới"), May("222", "Lặp"), May("333", "Mới 2")]);
        Assert.Equal((2, 2), (them, boQua));
        Assert.Equal(["Có sẵn", "Mới", "Mới 2"], (await kho.DocAsync()).Select(m => m.Ten).OrderBy(t => t));
        Assert.Equal((0, 1), await kho.ThemNhieuAsync([May("111", "x")]));
    }

    [Fact]
    public async Task Registrations_join_the_list_and_are_cleared()
    {
        var (kho, phien) = await KhoTrongAsync();
        await kho.ThemAsync(May("111", "Do người dùng sửa"));
        // Entry a is new, b reuses an ID that a user has edited, c has an invalid ID and d is not
        // an object, so only a is taken.
        await cho.GoiDbAsync(phien, HttpMethod.Put, "dieukhien/dangky", """
            { "a": { "id": "222 333", "ten": "Quán mới", "ghiChu": "tầng 2" }, "b": { "id": "111", "ten": "Khách đổi" },
              "c": { "id": "sai#id" }, "d": "hỏng" }
            """);
        var (ds, vuaThem, doiTen) = await kho.DocVaNhanDangKyAsync();
        var moi = Assert.Single(vuaThem);
        Assert.Equal(("222333", "Quán mới", KhoFirebase.NhomKhachMoi, KhoFirebase.NguonClient), (moi.Id, moi.Ten, moi.Nhom, moi.SuaBoi));
        Assert.Empty(doiTen);
        Assert.Equal("Do người dùng sửa", ds.Single(m => m.Id == "111").Ten);
        // The registrations node is emptied after reading, and a GET on an empty path returns
        // "null".
        Assert.Equal("null", await cho.GoiDbAsync(phien, HttpMethod.Get, "dieukhien/dangky"));

        // A machine still written by the client takes the new name.
        await cho.GoiDbAsync(phien, HttpMethod.Put, "dieukhien/dangky/e", """{ "id": "222333", "ten": "Tên khách đặt" }""");
        (ds, vuaThem, doiTen) = await kho.DocVaNhanDangKyAsync();
        // Machine 222333 was last written by the client, so its name follows the new registration
        // and no machine is added.
        Assert.Equal("Tên khách đặt", Assert.Single(doiTen).Ten);
        Assert.Equal(2, (await kho.DocAsync()).Count);
    }

    [Fact]
    public async Task An_account_without_access_gets_its_uid()
    {
        var phien = await cho.DangNhapAsync(ChoThu.Khach);
        // This account signs in but has no database access, so reading throws with its UID and
        // email.
        var loi = await Assert.ThrowsAsync<ChuaDuocCapQuyenException>(() => new KhoFirebase(cho.CauHinh.FirebaseDatabaseUrl, phien).DocAsync());
        Assert.Equal("uid-chua-cap-quyen", loi.Uid);
        Assert.Contains(ChoThu.Khach, loi.Message);
    }
}
