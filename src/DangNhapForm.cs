namespace PelviDex;

/// <summary>
/// Hộp thoại đăng nhập Firebase (email + mật khẩu). Khi hiện, thử dùng lại phiên đã ghi nhớ trước.
/// Đóng bằng OK kèm <see cref="Phien"/> thì Program mở cửa sổ chính; đóng cách khác là thoát.
/// </summary>
public sealed class DangNhapForm : FormKhongVien
{
    private readonly CauHinh _ch;
    /// <summary>Đóng hộp thoại thì huỷ lời gọi Firebase đang chạy.</summary>
    private readonly CancellationTokenSource _huy = new();

    public PhienDangNhap? Phien { get; private set; }

    private readonly FlowLayoutPanel _than = new();
    private readonly TextBox _txtEmail = new();
    private readonly TextBox _txtMatKhau = new();
    private readonly CheckBox _chkGhiNho = new();
    private readonly Label _lblLoi = new();

    public DangNhapForm(CauHinh ch, bool gioiThieu)
    {
        _ch = ch;
        Text = Program.TenApp + " — Đăng nhập";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        Font = GiaoDien.ChuThuong;
        BackColor = Color.White;
        ClientSize = new Size(420, gioiThieu ? 500 : 420);

        _than.Dock = DockStyle.Fill;
        _than.FlowDirection = FlowDirection.TopDown;
        _than.WrapContents = false;
        _than.Padding = new Padding(30, 16, 30, 8);

        if (gioiThieu)
            _than.Controls.Add(new Label
            {
                Text = "Danh sách máy điều khiển từ xa dùng chung cho cả nhóm, lưu trên Firebase: " +
                       "xem máy nào đang online và mở RustDesk để điều khiển hoặc truyền file chỉ với một cú bấm.",
                ForeColor = GiaoDien.ChuMo, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 12),
            });

        foreach (var o in new[] { _txtEmail, _txtMatKhau }) { o.Width = 360; o.Margin = new Padding(0, 2, 0, 10); }
        _txtEmail.Text = LuuPhien.EmailGanNhat;
        _txtMatKhau.UseSystemPasswordChar = true;
        _chkGhiNho.Text = "Ghi nhớ đăng nhập";
        _chkGhiNho.AutoSize = true;
        _chkGhiNho.Margin = new Padding(0, 0, 0, 12);

        var btnDangNhap = GiaoDien.Nut("Đăng nhập", true, 360);
        btnDangNhap.Margin = new Padding(0, 0, 0, 10);
        btnDangNhap.Click += async (_, _) => await DangNhapAsync();
        var lnkQuen = new LinkLabel { Text = "Quên mật khẩu?", AutoSize = true, LinkColor = GiaoDien.Chinh };
        lnkQuen.LinkClicked += async (_, _) => await QuenMatKhauAsync();
        _lblLoi.Size = new Size(360, 60);
        _lblLoi.Margin = new Padding(0, 8, 0, 0);

        _than.Controls.AddRange(new Control[]
        {
            Nhan("Email"), _txtEmail, Nhan("Mật khẩu"), _txtMatKhau, _chkGhiNho, btnDangNhap, lnkQuen, _lblLoi,
        });
        AcceptButton = btnDangNhap;

        // Thanh tiêu đề thêm sau cùng để nằm trên cùng (dock).
        Controls.Add(_than);
        Controls.Add(new ThanhTieuDe(this, Program.TenApp, "Đăng nhập danh sách máy chung", true, true, false));

        FormClosing += (_, _) => _huy.Cancel();
        Shown += async (_, _) =>
        {
            (_txtEmail.TextLength > 0 ? _txtMatKhau : _txtEmail).Focus();
            PhienDangNhap? phien = null;
            if (await ChayAsync(async ct => phien = await PhienDangNhap.KhoiPhucAsync(_ch.FirebaseApiKey, ct)) && phien != null)
                Xong(phien);
        };
    }

    private static Label Nhan(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = GiaoDien.ChuMo, Font = GiaoDien.ChuDam, Margin = new Padding(0, 4, 0, 0),
    };

    private async Task DangNhapAsync()
    {
        PhienDangNhap? phien = null;
        if (!await ChayAsync(async ct =>
                phien = await PhienDangNhap.DangNhapAsync(_ch.FirebaseApiKey, _txtEmail.Text.Trim(), _txtMatKhau.Text, ct)))
            return;
        LuuPhien.EmailGanNhat = phien!.Email;
        if (_chkGhiNho.Checked) phien.GhiNho();
        Xong(phien);
    }

    private async Task QuenMatKhauAsync()
    {
        string email = _txtEmail.Text.Trim();
        if (await ChayAsync(ct => PhienDangNhap.GuiEmailDatLaiMatKhauAsync(_ch.FirebaseApiKey, email, ct)))
            BaoTin($"Đã gửi email đặt lại mật khẩu tới {email}.", GiaoDien.Luc);
    }

    private void Xong(PhienDangNhap phien)
    {
        Phien = phien;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Chạy một lời gọi Firebase, khoá các ô trong lúc chờ. Lỗi hiện ở nhãn đỏ; trả true khi thành công.
    /// Hộp thoại đã đóng (huỷ) thì trả false và không đụng tới giao diện.
    /// </summary>
    private async Task<bool> ChayAsync(Func<CancellationToken, Task> viec)
    {
        _than.Enabled = false;
        UseWaitCursor = true;
        BaoTin("", GiaoDien.Do);
        try
        {
            await viec(_huy.Token);
            return !_huy.IsCancellationRequested;
        }
        catch (Exception e)
        {
            if (!_huy.IsCancellationRequested) BaoTin(e.Message, GiaoDien.Do);
            return false;
        }
        finally
        {
            if (!IsDisposed) { _than.Enabled = true; UseWaitCursor = false; }
        }
    }

    private void BaoTin(string text, Color mau)
    {
        _lblLoi.Text = text;
        _lblLoi.ForeColor = mau;
    }
}
