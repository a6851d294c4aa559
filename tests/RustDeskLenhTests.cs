/*
 * Tests building RustDesk arguments, starting the program, importing peers from RustDesk's .toml
 * files and reading quoted TOML values.
 */
namespace PelviDex.Tests;

[Collection("stubs")]
public class RustDeskLenhTests(ChoThu cho)
{
    [Fact]
    public void TaoThamSo_puts_the_mode_then_the_id_then_the_optional_password()
    {
        // A password containing a space stays one argument, and an empty password leaves out
        // --password.
        Assert.Equal(["--connect", "123", "--password", "mk 1"], RustDeskLenh.TaoThamSo(CheDoKetNoi.DieuKhien, "123", "mk 1"));
        Assert.Equal(["--file-transfer", "123"], RustDeskLenh.TaoThamSo(CheDoKetNoi.TruyenFile, "123", ""));
    }

    [Fact]
    public async Task MoKetNoi_starts_rustdesk_with_each_argument_whole()
    {
        // The program copied from stubs is started from the temp folder. The test then polls up to
        // 100 times, 50 ms apart, for rustdesk.log to appear there.
        var exe = Path.Combine(cho.ThuMuc, "rustdesk");
        File.Copy(Path.Combine(ChoThu.Goc, "stubs", "rustdesk"), exe, true);
        RustDeskLenh.MoKetNoi(RustDeskLenh.TimExe(exe)!, CheDoKetNoi.DieuKhien, "38476402", "mat khau");
        var log = Path.Combine(cho.ThuMuc, "rustdesk.log");
        for (int i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50);
        Assert.Equal("--connect 38476402 --password mat khau", File.ReadAllText(log).Trim());
        Assert.Null(RustDeskLenh.TimExe(Path.Combine(cho.ThuMuc, "khong-co.exe")));
    }

    [Fact]
    public void DocTuRustDesk_reads_each_peer_file()
    {
        var thuMuc = Directory.CreateDirectory(Path.Combine(cho.ThuMuc, "peers")).FullName;
        // With no alias, the hostname becomes the name and the note is username@hostname. An alias
        // wins, a note without a username is just the hostname, and an empty file falls back to
        // the ID.
        File.WriteAllText(Path.Combine(thuMuc, "111222333.toml"), "password = []\n[info]\nusername = 'an'\nhostname = 'MAY-AN'\n");
        File.WriteAllText(Path.Combine(thuMuc, "444.toml"), "alias = \"Quán Bình\"\n[info]\nhostname = \"PC\"\n");
        File.WriteAllText(Path.Combine(thuMuc, "555.toml"), "");
        // Files with an invalid ID, or without the .toml extension, are skipped.
        File.WriteAllText(Path.Combine(thuMuc, "sai#id.toml"), "alias = 'x'");
        File.WriteAllText(Path.Combine(thuMuc, "666.txt"), "alias = 'x'");

        var ds = RustDeskLenh.DocTuRustDesk(thuMuc).OrderBy(m => m.Id).Select(m => (m.Id, m.Ten, m.GhiChu));
        Assert.Equal([("111222333", "MAY-AN", "an@MAY-AN"), ("444", "Quán Bình", "PC"), ("555", "555", "")], ds);
        Assert.Empty(RustDeskLenh.DocTuRustDesk(Path.Combine(thuMuc, "khong-co")));
    }

    [Fact]
    public void DocKhoa_reads_quoted_values_and_their_escapes()
    {
        // Single-quoted values are raw, while double-quoted ones decode \", \\ and \n.
        Assert.Equal(@"C:\raw\n", RustDeskLenh.DocKhoa(@"alias = 'C:\raw\n'", "alias"));
        Assert.Equal("a \"b\"\\c\nd", RustDeskLenh.DocKhoa(@"alias = ""a \""b\""\\c\nd""", "alias"));
        // Only a line that starts with the key counts, and the first match wins.
        Assert.Equal("dau", RustDeskLenh.DocKhoa("x = 'alias = 1'\nalias = 'dau'\nalias = 'sau'", "alias"));
        // A section header, a longer key and an unquoted value each give "".
        Assert.Equal("", RustDeskLenh.DocKhoa("[alias]\nmyalias = 'x'\nalias = 3", "alias"));
    }
}
