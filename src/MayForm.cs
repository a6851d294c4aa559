/*
 * A modal dialog that adds a new machine entry or edits an existing one. When an entry is passed
 * in, the fields start with its values, with the ID shown formatted. Luu checks the name and the
 * normalized ID, builds a fresh MayKhach in KetQua and closes with OK. The caller reads KetQua,
 * and compares IdGoc with the new ID to see whether the ID changed. Cancelling leaves KetQua as an
 * empty default entry.
 */
using System.Drawing;

namespace PelviDex;

public sealed class MayForm : Form
{
    private readonly MayKhach? _goc;

    /// <summary>
    /// This is only a real result after the dialog returns OK; until Luu succeeds it is an empty
    /// default instance.
    /// </summary>
    public MayKhach KetQua { get; private set; } = new();

    private readonly TextBox _txtTen = new();
    private readonly TextBox _txtId = new();
    private readonly ComboBox _cboNhom = new();
    private readonly TextBox _txtMatKhau = new();
    private readonly CheckBox _chkHien = new();
    private readonly TextBox _txtGhiChu = new();
    private readonly Label _lblLoi = new();

    public MayForm(MayKhach? goc, IEnumerable<string> cacNhom)
    {
        _goc = goc;
        Text = goc == null ? "Thêm máy" : "Sửa máy — " + goc.Ten;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = GiaoDien.ChuThuong;
        BackColor = Color.White;
        ClientSize = new Size(500, 400);

        var bang = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 18, 20, 8),
            ColumnCount = 2,
            RowCount = 7
        };
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        bang.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The first five rows size to their content, and row 5 takes the remaining height so the
        // note box grows with the dialog; the last row holds the error label.
        for (int i = 0; i < 5; i++) bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bang.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // ghi chú co giãn
        bang.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Ô nhập: bung hết chiều ngang, cách nhau đủ để mắt nghỉ.
        foreach (Control c in new Control[] { _txtTen, _txtId, _cboNhom, _txtMatKhau, _txtGhiChu })
        {
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, 4, 0, 8);
        }
        _txtId.PlaceholderText = "vd 38 476 402 — dán thẳng từ RustDesk cũng được";
        _cboNhom.DropDownStyle = ComboBoxStyle.DropDown;
        // Group names are cleaned of empty ones, made unique and sorted; DropDown style still lets
        // the user type a group that is not listed.
        _cboNhom.Items.AddRange(cacNhom.Where(n => n.Length > 0).Distinct().OrderBy(n => n).Cast<object>().ToArray());
        _cboNhom.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cboNhom.AutoCompleteSource = AutoCompleteSource.ListItems;

        _txtMatKhau.UseSystemPasswordChar = true;
        _txtMatKhau.PlaceholderText = "để trống = dùng mật khẩu mặc định";
        _chkHien.Text = "Hiện mật khẩu";
        _chkHien.AutoSize = true;
        _chkHien.Margin = new Padding(0, 0, 0, 8);
        _chkHien.CheckedChanged += (_, _) => _txtMatKhau.UseSystemPasswordChar = !_chkHien.Checked;

        _txtGhiChu.Multiline = true;
        _txtGhiChu.ScrollBars = ScrollBars.Vertical;
        _txtGhiChu.AcceptsReturn = true;

        _lblLoi.AutoSize = true;
        _lblLoi.ForeColor = GiaoDien.Do;
        _lblLoi.Margin = new Padding(0, 4, 0, 0);

        // Mật khẩu + checkbox hiện, nằm ngang.
        var hangMk = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0)
        };
        // This undoes the Fill dock set in the loop above and gives the box a fixed width, so the
        // checkbox fits beside it.
        _txtMatKhau.Dock = DockStyle.None;
        _txtMatKhau.Width = 340;
        hangMk.Controls.Add(_txtMatKhau);
        hangMk.Controls.Add(_chkHien);

        bang.Controls.Add(Nhan("Tên quán / máy"), 0, 0); bang.Controls.Add(_txtTen, 1, 0);
        bang.Controls.Add(Nhan("ID RustDesk"), 0, 1); bang.Controls.Add(_txtId, 1, 1);
        bang.Controls.Add(Nhan("Nhóm"), 0, 2); bang.Controls.Add(_cboNhom, 1, 2);
        bang.Controls.Add(Nhan("Mật khẩu"), 0, 3); bang.Controls.Add(hangMk, 1, 3);
        bang.Controls.Add(Nhan("Ghi chú"), 0, 5); bang.Controls.Add(_txtGhiChu, 1, 5);
        bang.Controls.Add(_lblLoi, 1, 6);

        var chan = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 56,
            Padding = new Padding(20, 12, 12, 12),
            BackColor = GiaoDien.Nen
        };
        // Cancel closes through its DialogResult, while Save has none, so the dialog stays open
        // while Luu reports errors.
        var btnHuy = GiaoDien.Nut("Huỷ", false, 90);
        btnHuy.DialogResult = DialogResult.Cancel;
        var btnLuu = GiaoDien.Nut("Lưu", true, 90);
        btnLuu.Click += (_, _) => Luu();
        chan.Controls.Add(btnHuy);
        chan.Controls.Add(btnLuu);

        Controls.Add(bang);
        Controls.Add(chan);
        AcceptButton = btnLuu;
        CancelButton = btnHuy;

        if (goc != null)
        {
            _txtTen.Text = goc.Ten;
            // The ID is shown formatted here, and Luu normalizes it back with ChuanHoaId before
            // saving.
            _txtId.Text = KhoDanhSach.DinhDangId(goc.Id);
            _cboNhom.Text = goc.Nhom;
            _txtMatKhau.Text = goc.MatKhau;
            _txtGhiChu.Text = goc.GhiChu;
        }

        // Enter trong ghi chú xuống dòng, không lưu.
        _txtGhiChu.Enter += (_, _) => AcceptButton = null;
        // Leaving the note box makes Enter save again.
        _txtGhiChu.Leave += (_, _) => AcceptButton = btnLuu;
        // The name gets focus for a new entry, and the ID gets it when editing.
        Shown += (_, _) => (goc == null ? _txtTen : (Control)_txtId).Focus();
    }

    private static Label Nhan(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = GiaoDien.ChuMo, Font = GiaoDien.ChuDam,
        Margin = new Padding(0, 8, 8, 0)
    };

    private void Luu()
    {
        string ten = _txtTen.Text.Trim();
        // The ID is normalized before the empty and validity checks, so input that normalizes to
        // nothing is reported as missing.
        string id = KhoDanhSach.ChuanHoaId(_txtId.Text);
        // The checks run in order: name, ID present, ID valid. The first failure shows its
        // message, focuses that box and keeps the dialog open.
        if (ten.Length == 0) { BaoLoi("Chưa nhập tên.", _txtTen); return; }
        if (id.Length == 0) { BaoLoi("Chưa nhập ID.", _txtId); return; }
        if (!KhoDanhSach.IdHopLe(id)) { BaoLoi("ID chỉ gồm chữ, số và - _ . @", _txtId); return; }
        // A new object is built each time, so the entry passed in is not changed; the password
        // keeps its spaces, while the other text fields are trimmed.
        KetQua = new MayKhach
        {
            Id = id,
            Ten = ten,
            Nhom = _cboNhom.Text.Trim(),
            MatKhau = _txtMatKhau.Text,
            GhiChu = _txtGhiChu.Text.Trim(),
            SuaLuc = DateTime.Now
        };
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The label keeps the last message until another error replaces it.
    /// </summary>
    private void BaoLoi(string loi, Control o) { _lblLoi.Text = loi; o.Focus(); }

    /// <summary>ID cũ (khi sửa) — để biết có phải đổi ID không.</summary>
    public string? IdGoc => _goc?.Id;
}
