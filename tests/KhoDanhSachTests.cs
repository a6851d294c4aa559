/*
 * Tests the ID rules of KhoDanhSach and the reading of the old list file.
 */
namespace PelviDex.Tests;

[Collection("stubs")]
public class KhoDanhSachTests(ChoThu cho)
{
    [Fact]
    public void Id_rules()
    {
        Assert.Equal("38476402", KhoDanhSach.ChuanHoaId(" 38 476 402 "));
        Assert.Equal("38 476 402", KhoDanhSach.DinhDangId("38476402"));
        // Digit groups are counted from the right, so "1234" gets a space before index 1, where
        // three digits remain.
        Assert.Equal("1 234", KhoDanhSach.DinhDangId("1234"));
        Assert.Equal("123", KhoDanhSach.DinhDangId("123"));
        Assert.Equal("a1234", KhoDanhSach.DinhDangId("a1234"));
        // The round trip holds for the empty ID too, because DinhDangId returns it unchanged.
        foreach (var id in new[] { "38476402", "1234567", "a1234", "" })
            Assert.Equal(id, KhoDanhSach.ChuanHoaId(KhoDanhSach.DinhDangId(id)));
        Assert.True(KhoDanhSach.IdHopLe("Máy-1_a.b@c"));
        Assert.False(KhoDanhSach.IdHopLe(""));
        Assert.False(KhoDanhSach.IdHopLe("abc#1"));
    }

    [Fact]
    public void Doc_reads_the_old_list_file()
    {
        var file = Path.Combine(cho.ThuMuc, "danhsach.json");
        // Mixed-case keys still bind. The "sai#id" entry and the entry without an ID are dropped
        // by IdHopLe, and missing fields stay "".
        File.WriteAllText(file, """
            [ { "ID": "38 476 402", "Ten": "Quán A", "nhom": "Q1", "matKhau": "mk" },
              { "id": "sai#id", "ten": "bỏ" }, { "ten": "không ID" }, { "id": "abc.1", "ten": "Quán B" } ]
            """);
        var ds = new KhoDanhSach(file).Doc();
        Assert.Equal([("38476402", "Quán A", "Q1", "mk"), ("abc.1", "Quán B", "", "")], ds.Select(m => (m.Id, m.Ten, m.Nhom, m.MatKhau)));
    }
}
