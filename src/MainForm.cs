/*
 * Shows a shared list of MayKhach entries read through KhoFirebase in a grid, filters it with the
 * search box, and starts remote sessions through RustDeskLenh. When the window is first shown, it
 * loads the list, offers a one-time upload of an old local file if the store is empty, checks
 * which ids are online, and then starts two repeating timers. Every add, edit or delete goes
 * through GhiAsync, which blocks overlapping writes and reloads the list afterwards. The flags
 * _dangNap, _dangKiemTra and _dangLuu stop loads, checks and writes from overlapping. Session
 * errors go through XuLyLoiPhien, which sets DaDangXuat and closes the form.
 */
using System.Windows.Forms;
using System.Drawing;

namespace PelviDex;

/// <summary>
/// Cửa sổ chính — danh sách máy lấy từ Firebase, có thể chỉnh trực tiếp, dùng chung mọi máy.
///
/// Kiểm tra online bằng cách hỏi máy chủ rendezvous → chấm xanh/xám.
/// </summary>
public sealed partial class MainForm : FormKhongVien
{
    /// <summary>
    /// These indexes must match the order in which CaiLuoi adds columns: status 0, name 1, ID 2,
    /// group 3, note 4, control button 5, file button 6. Reordering the Columns.Add calls without
    /// updating them breaks click routing and status painting.
    /// </summary>
    private const int CotTrangThai = 0;
    private const int CotTen = 1;
    private const int CotGhiChu = 4;
    private const int CotDieuKhien = 5;
    private const int CotFile = 6;

    private readonly CauHinh _ch;
    private readonly PhienDangNhap _phien;
    /// <summary>
    /// The store is built from the configured database URL and this session, so every read and
    /// write runs under the signed-in session.
    /// </summary>
    private readonly KhoFirebase _kho;

    // true = đã đăng xuất (người dùng bấm Đăng xuất, hoặc phiên hết hạn / chưa được cấp quyền).
    // (Đóng cửa sổ này KHÔNG có nghĩa là đã đăng xuất.)
    public bool DaDangXuat { get; private set; }

    /// <summary>
    /// Holds the full list from the last successful load and is replaced whole each time. Grid rows
    /// keep only the id in Tag and look the entry up here.
    /// </summary>
    private List<MayKhach> _ds = [];
    /// <summary>
    /// Maps id to online flag, ignoring case. Each check replaces the whole map, and a failed check
    /// empties it.
    /// </summary>
    private Dictionary<string, bool> _online = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// While _lanKiemTra is null, no check has succeeded, so ToTrangThai shows a dash instead of
    /// Offline. While _lanDongBo is null, no load has succeeded yet.
    /// </summary>
    private DateTime? _lanKiemTra, _lanDongBo;
    private string _loiOnline = "", _loiDongBo = "";
    private string _thongBaoMoi = "";        // thiết bị vừa đăng ký tên qua 9View Client
    /// <summary>
    /// Time the banner text was set. A later load clears the banner only if it brings nothing new
    /// and this time is over 10 minutes old.
    /// </summary>
    private DateTime _lucThongBaoMoi;
    /// <summary>
    /// Timers, buttons and keys can all fire while an await is pending, so these flags make a
    /// second call return early instead of overlapping. _daHoiChuyenFileCu limits the old-file
    /// offer to once per window.
    /// </summary>
    private bool _dangKiemTra, _dangNap, _dangLuu, _daHoiChuyenFileCu;

    private readonly TextBox _txtTim = new();
    private readonly DataGridView _luoi = new();
    private readonly Label _lblTrong = new();
    private readonly ToolStripStatusLabel _lblDem = new(), _lblOnline = new(), _lblDongBo = new();
    private readonly ToolStripDropDownButton _btnTaiKhoan = new();
    // hai bộ hẹn giờ riêng: kiểm tra online và đồng bộ danh sách
    private readonly System.Windows.Forms.Timer _henOnline = new(), _henDongBo = new();
    private readonly ToolTip _tip = new();

    public MainForm(CauHinh ch, PhienDangNhap phien)
    {
        _ch = ch;
        _phien = phien;
        _kho = new KhoFirebase(ch.FirebaseDatabaseUrl, phien);

        Text = "9View — Điều khiển từ xa";
        StartPosition = FormStartPosition.CenterScreen;
        ChoKeoGian = true;
        Size = new Size(1120, 680);
        MinimumSize = new Size(820, 460);
        AutoScaleMode = AutoScaleMode.Font;
        Font = GiaoDien.ChuThuong;
        BackColor = GiaoDien.Nen;
        // Lets OnKeyDown see shortcuts before the focused control handles them.
        KeyPreview = true;
        // If the icon cannot be extracted, the error is ignored and the window opens with the
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        BuildUi();

        KeyDown += OnKeyDown;
        // Skipped while minimized or while a write is in progress, because GhiAsync reloads the
        // list itself when the write ends.
        _henDongBo.Tick += async (_, _) => { if (WindowState != FormWindowState.Minimized && !_dangLuu) await NapDanhSachAsync(baoLoi: false); };
        _henOnline.Tick += async (_, _) => { if (WindowState != FormWindowState.Minimized) await KiemTraOnlineAsync(); };
        // The load must come first: HoiChuyenFileCuAsync needs to know whether the store is empty
        // or the load failed, and the online check needs ids. The timers start only afterwards, so
        // no tick overlaps the first load. Each step rechecks DaDangXuat because a session error
        // during the load closes the form.
        Shown += async (_, _) =>
        {
            await NapDanhSachAsync(baoLoi: true);
            if (!DaDangXuat && !IsDisposed) await HoiChuyenFileCuAsync();
            if (!DaDangXuat && !IsDisposed) await KiemTraOnlineAsync();
            // A value of zero or less leaves the timer off. Seconds become milliseconds, e.g. 30
            // gives an interval of 30000.
            if (_ch.DongBoGiay > 0) { _henDongBo.Interval = _ch.DongBoGiay * 1000; _henDongBo.Start(); }
            if (_ch.KiemTraOnlineGiay > 0) { _henOnline.Interval = _ch.KiemTraOnlineGiay * 1000; _henOnline.Start(); }
        };
    }

    // ---------------- giao diện ----------------

    private void BuildUi()
    {
        // ── thanh trên ──
        var tren = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White,
                               Padding = new Padding(16, 16, 16, 0) };
        // Draws a one-pixel bottom border in the Vien colour across the toolbar.
        tren.Paint += (_, e) => { using var pen = new Pen(GiaoDien.Vien); e.Graphics.DrawLine(pen, 0, tren.Height - 1, tren.Width, tren.Height - 1); };

        var ketHang = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White };

        _txtTim.Width = 320; _txtTim.Font = GiaoDien.ChuThuong;
        _txtTim.PlaceholderText = "Tìm tên, ID, nhóm, ghi chú…  (Ctrl+F)";
        _txtTim.Margin = new Padding(0, 4, 16, 0);
        _txtTim.TextChanged += (_, _) => DoLuoi();
        _txtTim.KeyDown += (_, e) =>
        {
            // Escape clears the text, which fires TextChanged and refilters. Down moves focus into
            // the grid. Enter connects to the current row in control mode, but only when at least
            // one row is shown.
            if (e.KeyCode == Keys.Escape) { _txtTim.Clear(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down) { _luoi.Focus(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Enter && _luoi.Rows.Count > 0) { KetNoi(CheDoKetNoi.DieuKhien); e.SuppressKeyPress = true; }
        };

        var btnThem = GiaoDien.Nut("+  Thêm máy", true);
        btnThem.Click += async (_, _) => await ThemAsync();
        var btnSua = GiaoDien.Nut("Sửa");
        btnSua.Click += async (_, _) => await SuaAsync();
        var btnXoa = GiaoDien.Nut("Xoá");
        btnXoa.Click += async (_, _) => await XoaAsync();
        var btnNhap = GiaoDien.Nut("Nhập từ RustDesk");
        btnNhap.Click += async (_, _) => await NhapTuRustDeskAsync();
        var btnLam = GiaoDien.Nut("⟳  Làm mới");
        btnLam.Click += async (_, _) => await LamMoiAsync();
        _tip.SetToolTip(btnNhap, "Lấy các máy đã từng kết nối trong RustDesk của máy này đưa lên danh sách chung");
        // The server name is interpolated once, when the toolbar is built.
        _tip.SetToolTip(btnLam, $"Nạp lại danh sách từ Firebase và hỏi máy chủ {_ch.MayChu} máy nào đang online (F5)");

        // The order of this array is the left-to-right order in the flow panel.
        ketHang.Controls.AddRange(new Control[] { _txtTim, btnThem, btnSua, btnXoa, btnNhap, btnLam });
        tren.Controls.Add(ketHang);

        // ── bảng danh sách ──
        CaiLuoi();

        // ── lời nhắc khi danh sách trống ──
        _lblTrong.Dock = DockStyle.Fill; _lblTrong.TextAlign = ContentAlignment.MiddleCenter;
        _lblTrong.BackColor = Color.White; _lblTrong.ForeColor = GiaoDien.ChuMo; _lblTrong.Font = GiaoDien.ChuThuong;
        _lblTrong.Text = "Chưa có máy nào.\n\nBấm  + Thêm máy,  hoặc  Nhập từ RustDesk  để lấy các máy đã từng kết nối.";
        _lblTrong.Visible = false;

        // khung lưới có viền xung quanh
        var khungLuoi = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12), BackColor = GiaoDien.Nen };
        var duong = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = GiaoDien.Vien };
        duong.Controls.Add(_luoi);
        // The grid and the empty-list label both fill the same panel. Its one-pixel padding over
        // the Vien background shows as a border around them.
        duong.Controls.Add(_lblTrong);
        khungLuoi.Controls.Add(duong);

        // ── thanh dưới ──
        var thanhDuoi = new StatusStrip { BackColor = Color.White, SizingGrip = false };
        foreach (var lbl in new[] { _lblDem, _lblOnline, _lblDongBo })
        { lbl.Font = GiaoDien.ChuNho; lbl.ForeColor = GiaoDien.ChuMo; lbl.Margin = new Padding(8, 3, 8, 2); }
        // Spring makes the sync label take the leftover width, which pushes the account button to
        // the right edge.
        _lblDongBo.Spring = true;
        _lblDongBo.TextAlign = ContentAlignment.MiddleRight;
        _btnTaiKhoan.Text = "👤  " + _phien.Email;
        _btnTaiKhoan.Font = GiaoDien.ChuNho; _btnTaiKhoan.ForeColor = GiaoDien.Chu;
        _btnTaiKhoan.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _btnTaiKhoan.DropDownItems.Add("Đăng xuất", null, (_, _) => DangXuat(hoi: true));
        thanhDuoi.Items.AddRange(new ToolStripItem[] { _lblDem, _lblOnline, _lblDongBo, _btnTaiKhoan });

        // ── thanh tiêu đề tự vẽ ──
        var tieuDe = new ThanhTieuDe(this, "9View", "Điều khiển từ xa", false, true, true);

        // Docking is laid out starting from the last-added control. So the title bar takes the top
        // edge first, the toolbar sits below it, the status strip takes the bottom, and the Fill
        // panel gets the remaining space. The Fill panel must stay the first one added.
        Controls.Add(khungLuoi);
        Controls.Add(thanhDuoi);
        Controls.Add(tren);
        Controls.Add(tieuDe);
    }

    private void CaiLuoi()
    {
        _luoi.Dock = DockStyle.Fill;
        // Cells are never edited in place; all changes go through MayForm dialogs and GhiAsync.
        _luoi.ReadOnly = true;
        _luoi.AllowUserToAddRows = false;
        _luoi.AllowUserToDeleteRows = false;
        _luoi.AllowUserToResizeRows = false;
        _luoi.MultiSelect = false;
        _luoi.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _luoi.RowHeadersVisible = false;
        _luoi.BorderStyle = BorderStyle.None;
        _luoi.BackgroundColor = Color.White;
        _luoi.GridColor = GiaoDien.Vien;
        _luoi.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _luoi.EnableHeadersVisualStyles = false;
        _luoi.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _luoi.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _luoi.ColumnHeadersHeight = 38;
        _luoi.RowTemplate.Height = 38;
        // Makes Tab move focus out of the grid instead of stepping between cells.
        _luoi.StandardTab = true;

        _luoi.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = GiaoDien.NenXen, ForeColor = GiaoDien.ChuMo,
            SelectionBackColor = GiaoDien.NenXen, SelectionForeColor = GiaoDien.ChuMo,
            Font = GiaoDien.ChuDam, Padding = new Padding(8, 0, 0, 0),
        };
        _luoi.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = GiaoDien.Chu,
            SelectionBackColor = GiaoDien.ChinhNhat, SelectionForeColor = GiaoDien.Chu,
            Font = GiaoDien.ChuThuong, Padding = new Padding(8, 0, 8, 0),
        };

        // Fixed columns use the given width. The two fill columns share the leftover width in a
        // 40:30 ratio.
        _luoi.Columns.Add(CotChu("Trạng thái", 110));
        _luoi.Columns.Add(CotChu("Tên quán / máy", 0, fill: 40));
        var cotId = CotChu("ID", 130);
        // Only the font is set here; the other style values come from the grid's DefaultCellStyle.
        cotId.DefaultCellStyle = new DataGridViewCellStyle { Font = GiaoDien.ChuDam };  // ID đậm dễ đọc
        _luoi.Columns.Add(cotId);
        _luoi.Columns.Add(CotChu("Nhóm", 150));
        _luoi.Columns.Add(CotChu("Ghi chú", 0, fill: 30));
        _luoi.Columns.Add(CotNut("Điều khiển", GiaoDien.Chinh, GiaoDien.ChinhDam, Color.White));
        _luoi.Columns.Add(CotNut("Truyền file", Color.White, GiaoDien.ChinhNhat, GiaoDien.Chinh));

        // Header clicks have RowIndex -1 and are ignored. The clicked row is resolved through
        // MayTaiDong, so a button acts on its own row even when another row is selected.
        _luoi.CellContentClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex == CotDieuKhien) KetNoi(CheDoKetNoi.DieuKhien, MayTaiDong(e.RowIndex));
            else if (e.ColumnIndex == CotFile) KetNoi(CheDoKetNoi.TruyenFile, MayTaiDong(e.RowIndex));
        };
        // Button cells are excluded, so a double-click on a button is handled only by the
        // content-click handler above.
        _luoi.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0 && e.ColumnIndex is not (CotDieuKhien or CotFile)) KetNoi(CheDoKetNoi.DieuKhien, MayTaiDong(e.RowIndex)); };
        // Right-clicking moves the current cell to that row, so the context menu items, which act
        // on MayDangChon, target the row under the mouse.
        _luoi.CellMouseDown += (_, e) =>
        { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) _luoi.CurrentCell = _luoi.Rows[e.RowIndex].Cells[CotTen]; };
        _luoi.KeyDown += async (_, e) =>
        {
            // Suppressing Enter stops the grid from moving to the next row before the connection
            // uses the current one. Delete still asks for confirmation inside XoaAsync.
            if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; KetNoi(CheDoKetNoi.DieuKhien); }
            else if (e.KeyCode == Keys.Delete) { e.Handled = true; await XoaAsync(); }
        };

        var menuPhai = new ContextMenuStrip { Font = GiaoDien.ChuThuong };
        var kDieu = menuPhai.Items.Add("Điều khiển", null, (_, _) => KetNoi(CheDoKetNoi.DieuKhien));
        kDieu.Font = GiaoDien.ChuDam;
        menuPhai.Items.Add("Truyền file", null, (_, _) => KetNoi(CheDoKetNoi.TruyenFile));
        menuPhai.Items.Add(new ToolStripSeparator());
        menuPhai.Items.Add("Sao chép ID", null, (_, _) => SaoChepId());
        menuPhai.Items.Add("Sửa…", null, async (_, _) => await SuaAsync());
        menuPhai.Items.Add("Xoá", null, async (_, _) => await XoaAsync());
        _luoi.ContextMenuStrip = menuPhai;
    }

    /// <summary>
    /// When fill &gt; 0, the width argument is ignored and the column gets a 140-pixel minimum.
    /// Programmatic sort mode means clicking a header does not sort on its own.
    /// </summary>
    private static DataGridViewTextBoxColumn CotChu(string ten, int rong, float fill = 0)
    {
        var c = new DataGridViewTextBoxColumn { HeaderText = ten, SortMode = DataGridViewColumnSortMode.Programmatic };
        if (fill > 0) { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; c.FillWeight = fill; c.MinimumWidth = 140; }
        else c.Width = rong;
        return c;
    }

    /// <summary>
    /// UseColumnTextForButtonValue shows the same caption on every row, so the button cells need no
    /// values.
    /// </summary>
    private static DataGridViewButtonColumn CotNut(string chu, Color nen, Color nenChon, Color mauChu) => new()
    {
        HeaderText = "", Text = chu, UseColumnTextForButtonValue = true, Width = 116,
        FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = nen, ForeColor = mauChu,
            SelectionBackColor = nenChon, SelectionForeColor = mauChu,
            Font = GiaoDien.ChuDam, Alignment = DataGridViewContentAlignment.MiddleCenter,
            Padding = new Padding(8, 5, 8, 5),
        },
    };

    // ---------------- lấy/đẩy dữ liệu ----------------

    private async Task NapDanhSachAsync(bool baoLoi)
    {
        // A second call during a load returns at once without waiting. A caller that needs data
        // read after its own write must wait for the running load to finish, as GhiAsync does.
        if (_dangNap) return;
        _dangNap = true;
        // These start empty so that on failure the banner logic below finds nothing to report,
        // while _ds keeps the last good list.
        var vuaThem = new List<MayKhach>();
        var doiTen = new List<MayKhach>();
        try
        {
            (_ds, vuaThem, doiTen) = await _kho.DocVaNhanDangKyAsync();
            _lanDongBo = DateTime.Now; _loiDongBo = "";
        }
        catch (Exception e)
        {
            // For a session error, XuLyLoiPhien has already shown a message and closed the form,
            // so the method stops here. The finally block still clears _dangNap.
            if (XuLyLoiPhien(e)) return;
            _loiDongBo = e.Message;
            // Startup and manual refresh pass true. Timer ticks pass false, so repeated background
            // failures appear only in the status bar.
            if (baoLoi && !IsDisposed)
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _dangNap = false; }

        // The form may have closed during the await.
        if (IsDisposed) return;

        // máy mới vừa đăng ký tên qua 9View Client → báo ở thanh dưới
        if (vuaThem.Count + doiTen.Count > 0)
        {
            // Additions take precedence over renames. One addition names the machine and its
            // formatted id; two or more additions give only a count, even when renames also
            // arrived; renames are reported only when nothing was added.
            _thongBaoMoi = vuaThem.Count == 1 ? $"Vừa thêm máy mới: {vuaThem[0].Ten} ({KhoDanhSach.DinhDangId(vuaThem[0].Id)})"
                : vuaThem.Count > 1 ? $"Vừa thêm {vuaThem.Count} máy mới từ 9View Client"
                : doiTen.Count == 1 ? $"Khách đặt tên máy {KhoDanhSach.DinhDangId(doiTen[0].Id)}: {doiTen[0].Ten}"
                : $"{doiTen.Count} máy vừa được khách đặt tên";
            _lucThongBaoMoi = DateTime.Now;
        }
        else if (_thongBaoMoi.Length > 0 && DateTime.Now - _lucThongBaoMoi > TimeSpan.FromMinutes(10))
            _thongBaoMoi = "";

        DoLuoi();
        // Not awaited. If a check is already running, this call returns immediately.
        if (vuaThem.Count > 0) _ = KiemTraOnlineAsync();      // máy mới thì kiểm tra online luôn
    }

    /// <summary>
    /// Mọi thao tác ghi (thêm/sửa/xoá) đi qua đây:
    ///  - khoá trong khi đang gửi → không bấm được 2 lần thành 2 bản ghi (chống tạo trùng)
    ///  - đổi con trỏ thành đồng hồ cát
    ///  - hễ lỗi là hiện ngay hộp thoại, KHÔNG nuốt im lặng
    ///  - xong thì nạp lại danh sách
    /// </summary>
    private async Task<bool> GhiAsync(string viec, Func<Task> lam)
    {
        // Returns false without running lam while another write is pending, and shows no message
        // in that case. Callers treat false as nothing saved.
        if (_dangLuu) return false;       // đợi lần lưu trước xong
        _dangLuu = true;
        UseWaitCursor = true;
        // This text is temporary; CapNhatThanhTrangThai overwrites it after the reload.
        _lblDongBo.Text = viec + "…";
        try
        {
            await lam();
            return true;
        }
        catch (Exception e)
        {
            // Session errors have already been shown and logged out by XuLyLoiPhien.
            if (XuLyLoiPhien(e))
                return false;
            if (!IsDisposed)
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            // Cleared before the reload so timer-driven syncs can run again.
            _dangLuu = false;
            // A load already running may have read the list before this write, so the reload waits
            // for it to end instead of being skipped by its guard.
            while (_dangNap) await Task.Delay(50);
            if (!IsDisposed && !DaDangXuat)
            {
                UseWaitCursor = false;
                // This runs in finally, so the caller gets true or false only after the reload.
                // That lets ChonDong in ThemAsync and SuaAsync find the refreshed rows.
                await NapDanhSachAsync(baoLoi: false);   // luôn nạp lại, kể cả khi lỗi (để thấy thật trên server)
            }
        }
    }

    /// <summary>
    /// Phiên sign-in hết hạn hoặc UID chưa được duyệt: thoát ra cửa sổ đăng nhập,
    /// không để ứng dụng tiếp tục chạy với quyền đọc/ghi đã mất.
    /// </summary>
    private bool XuLyLoiPhien(Exception e)
    {
        // Once logged out or closed, the error counts as handled, so callers stop without showing
        // another dialog.
        if (DaDangXuat || IsDisposed) return true;
        if (e is PhienHetHanException)
        {
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DangXuat(hoi: false);
            return true;
        }
        if (e is ChuaDuocCapQuyenException qe)
        {
            // Tries the clipboard 3 times, 100 ms apart. A clipboard failure is ignored so the
            // logout below still happens.
            try { Clipboard.SetDataObject(qe.Uid, true, 3, 100); } catch { }
            MessageBox.Show(this, e.Message + "\n\n(UID đã được sao chép.)",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DangXuat(hoi: false);
            return true;
        }
        // Any other error is left to the caller to report.
        return false;
    }

    private void ToTrangThai(DataGridViewRow row)
    {
        // Tag holds the raw id. A row without a Tag uses "", which matches nothing in _online.
        string id = row.Tag as string ?? "";
        string chu; Color mau;
        // There are three cases. With no successful check, the cell shows a dash. If the reply
        // marks the id true, it shows Online in green. Otherwise it shows Offline, including ids
        // missing from the reply.
        if (!_lanKiemTra.HasValue)                { chu = "—";           mau = GiaoDien.ChuMo; }
        else if (_online.TryGetValue(id, out bool o) && o) { chu = "●  Online";  mau = GiaoDien.Luc; }
        else                                      { chu = "○  Offline"; mau = GiaoDien.ChuMo; }
        var ct = row.Cells[CotTrangThai];
        // The selection colour is set too, so the text keeps its colour when the row is selected.
        ct.Value = chu; ct.Style.ForeColor = mau; ct.Style.SelectionForeColor = mau;
    }

    private void CapNhatThanhTrangThai(int soHien)
    {
        // Example: with 12 machines and a filter showing 5, the label reads "5 / 12 máy"; when all
        // 12 are shown, it reads "12 máy".
        _lblDem.Text = soHien == _ds.Count ? $"{_ds.Count} máy" : $"{soHien} / {_ds.Count} máy";

        // Order of precedence: a check in progress, then a check error, then never checked, and
        // otherwise the online count.
        if (_dangKiemTra) { _lblOnline.Text = "Đang kiểm tra online…"; _lblOnline.ForeColor = GiaoDien.ChuMo; }
        else if (_loiOnline.Length > 0) { _lblOnline.Text = "Không kiểm tra được online: " + _loiOnline; _lblOnline.ForeColor = GiaoDien.Do; }
        else if (_lanKiemTra == null) { _lblOnline.Text = "Chưa kiểm tra online"; _lblOnline.ForeColor = GiaoDien.ChuMo; }
        else
        {
            // Counts over _ds, not the visible rows, so the search filter does not change the
            // online number.
            int coMat = _ds.Count(m => _online.TryGetValue(m.Id, out bool o) && o);
            _lblOnline.Text = $"{coMat} online  ·  lúc {_lanKiemTra:HH:mm:ss}";
            _lblOnline.ForeColor = coMat > 0 ? GiaoDien.Luc : GiaoDien.ChuMo;
        }

        if (_loiDongBo.Length > 0)
        {
            // Only the first line of the error goes in the label; the full text goes in the
            // tooltip.
            _lblDongBo.Text = "⚠ " + _loiDongBo.Split('\n')[0];
            _lblDongBo.ForeColor = GiaoDien.Do;
            _lblDongBo.ToolTipText = _loiDongBo;
        }
        else
        {
            // Until the first successful load, the label shows the loading text.
            _lblDongBo.Text = _lanDongBo == null ? "Đang tải danh sách…"
                : _thongBaoMoi.Length > 0
                    ? $"★ {_thongBaoMoi} lúc {_lucThongBaoMoi:HH:mm}  ·  đồng bộ {_lanDongBo:HH:mm:ss}"
                    : $"Đồng bộ Firebase lúc {_lanDongBo:HH:mm:ss}";
            _lblDongBo.ForeColor = _thongBaoMoi.Length > 0 ? GiaoDien.Chinh : GiaoDien.ChuMo;
            _lblDongBo.ToolTipText = _kho.MoTa;
        }
    }

    // ---------------- online ----------------

    private async Task KiemTraOnlineAsync()
    {
        if (_dangKiemTra) return;
        // Ids are de-duplicated ignoring case, matching the comparer of _online. An empty list
        // skips the check and leaves the previous state as it was.
        var ids = _ds.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0) return;

        _dangKiemTra = true;
        // Shows the in-progress text before the network wait begins.
        CapNhatThanhTrangThai(_luoi.Rows.Count);
        try
        {
            _online = await KiemTraOnline.HoiAsync(_ch.MayChu, _ch.CongKiemTraOnline, ids);
            _lanKiemTra = DateTime.Now; _loiOnline = "";
        }
        catch (Exception e)
        {
            // On failure the results are wiped and _lanKiemTra is set to null, so every row shows
            // a dash rather than a stale Online.
            _online = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _lanKiemTra = null;
            // A cancellation is reported as the server not answering.
            _loiOnline = e is OperationCanceledException ? "máy chủ không trả lời" : e.Message;
        }
        finally { _dangKiemTra = false; }

        if (IsDisposed) return;
        // Repaints the status cell of each row currently in the grid.
        foreach (DataGridViewRow row in _luoi.Rows) ToTrangThai(row);
        CapNhatThanhTrangThai(_luoi.Rows.Count);
    }

    private async Task LamMoiAsync()
    {
        await NapDanhSachAsync(baoLoi: true);
        // Skipped when the load ended in a logout or the form closed.
        if (!DaDangXuat && !IsDisposed) await KiemTraOnlineAsync();
    }

    // ---------------- hành động ----------------

    private void KetNoi(CheDoKetNoi cheDo, MayKhach? m = null)
    {
        // A row passed from a button click takes priority; otherwise the current row is used.
        m ??= MayDangChon();
        if (m == null) return;

        string? exe = RustDeskLenh.TimExe(_ch.RustDeskExe);
        if (exe == null)
        {
            MessageBox.Show(this,
                "Không tìm thấy rustdesk.exe trên máy này.\n\n" +
                $"Cài RustDesk, hoặc sửa RustDeskExe trong:\n{_ch.DuongDanCauHinh}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // An empty per-machine password falls back to the configured default.
        string matKhau = string.IsNullOrEmpty(m.MatKhau) ? _ch.MatKhauMacDinh : m.MatKhau;
        // If starting the session fails, an error dialog is shown and nothing is retried.
        try { RustDeskLenh.MoKetNoi(exe, cheDo, m.Id, matKhau); }
        catch (Exception e)
        {
            MessageBox.Show(this, "Không mở được RustDesk: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ThemAsync()
    {
        using var f = new MayForm(null, CacNhom());
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var moi = f.KetQua!;
        // The new row is selected only if the write succeeded. By then the reload has finished.
        if (await GhiAsync("Đang lưu", () => _kho.ThemAsync(moi))) ChonDong(moi.Id);
    }

    private async Task SuaAsync()
    {
        var m = MayDangChon();
        if (m == null) return;
        using var f = new MayForm(m.BanSao(), CacNhom());
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var sua = f.KetQua!;
        // The edit is keyed by the old id, m.Id, and the row is reselected by sua.Id. So if the
        // dialog changed the id, the edited row is still selected.
        if (await GhiAsync("Đang lưu", () => _kho.SuaAsync(m.Id, sua))) ChonDong(sua.Id);
    }

    private async Task XoaAsync()
    {
        var m = MayDangChon();
        if (m == null) return;
        // No is the default button, so pressing Enter on the prompt does not delete.
        if (MessageBox.Show(this, $"Xoá \"{m.Ten}\" ({KhoDanhSach.DinhDangId(m.Id)}) khỏi danh sách chung?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        await GhiAsync("Đang xoá", () => _kho.XoaAsync(m.Id));
    }

    private async Task NhapTuRustDeskAsync()
    {
        List<MayKhach> tim;
        // If the list cannot be read, an error is shown and the import stops.
        try { tim = RustDeskLenh.DocTuRustDesk(); }
        catch (Exception e) { MessageBox.Show(this, "Không đọc được danh sách của RustDesk: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        if (tim.Count == 0)
        {
            // Shows the folder path so the user can see where the app looked.
            MessageBox.Show(this, "Không thấy máy nào trong RustDesk của máy này.\n\n" + RustDeskLenh.ThuMucPeers,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await NhapNhieuAsync(tim,
            "\n\nTên lấy theo tên gợi nhớ đặt trong RustDesk. Mật khẩu đã lưu trong RustDesk không mang theo được — " +
            "các máy này dùng mật khẩu mặc định; máy nào khác thì bấm Sửa để nhập.");
    }

    /// <summary>Đưa một loạt máy lên Firebase, có báo cáo kết quả.</summary>
    private async Task NhapNhieuAsync(List<MayKhach> ds, string ghiChuThem)
    {
        // These are set inside the lambda, and only when ThemNhieuAsync completes.
        int them = 0, boQua = 0;
        // On a false result GhiAsync has already shown any error, or another write was pending, so
        // no report is shown.
        if (!await GhiAsync("Đang đưa lên Firebase", async () => (them, boQua) = await _kho.ThemNhieuAsync(ds))) return;
        // Example: with 8 added and 2 skipped, the report reads "Đã thêm 8 máy, bỏ qua 2 máy đã
        // có." followed by the extra note.
        MessageBox.Show(this, $"Đã thêm {them} máy" + (boQua > 0 ? $", bỏ qua {boQua} máy đã có." : ".") + ghiChuThem,
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Runs after GhiAsync's reload, so the newly added ids are included in the check.
        await KiemTraOnlineAsync();
    }

    /// <summary>
    /// Lần đầu lên Firebase mà trên đó trống → danh sách đã gõ tay ở file cũ còn nằm đó,
    /// hỏi người dùng rồi chuyển lên. File cũ chỉ được ĐỌC, không xoá gì.
    /// </summary>
    private async Task HoiChuyenFileCuAsync()
    {
        // Offered only when the first load succeeded and came back empty. A failed load also
        // leaves _ds empty, but that says nothing about the store, so it must not trigger the
        // offer.
        if (_daHoiChuyenFileCu || _ds.Count > 0 || _loiDongBo.Length > 0) return;
        // Set before reading, so a failed read still prevents asking again.
        _daHoiChuyenFileCu = true;

        List<MayKhach> cu;
        try
        {
            // A missing file counts as empty. A read error returns silently without a prompt.
            cu = File.Exists(_ch.FileDanhSach) ? new KhoDanhSach(_ch.FileDanhSach).Doc() : [];
        }
        catch { return; }
        if (cu.Count == 0) return;

        var tl = MessageBox.Show(this,
            $"Danh sách trên Firebase đang trống.\n\n" +
            $"Đưa {cu.Count} máy từ file cũ lên?\n{_ch.FileDanhSach}",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (tl == DialogResult.Yes)
            await NhapNhieuAsync(cu, "");
    }

    private void SaoChepId()
    {
        var m = MayDangChon();
        if (m == null) return;
        // Retries 5 times, 100 ms apart, in case another process is holding the clipboard.
        try { Clipboard.SetDataObject(m.Id, true, 5, 100); }
        catch (Exception e) { MessageBox.Show(this, "Không sao chép được: " + e.Message, Text); }
    }

    private void DangXuat(bool hoi)
    {
        // hoi is false for session errors, which skips the confirmation prompt.
        if (hoi && MessageBox.Show(this, "Đăng xuất khỏi " + _phien.Email + "?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        PhienDangNhap.QuenPhien();
        // Set before Close, so whoever opened this form can read it after the window closes and
        // tell a logout apart from a plain close.
        DaDangXuat = true;
        Close();
    }

    /// <summary>
    /// Window-wide shortcuts are Ctrl+F, Ctrl+N, F2 and F5. Enter and Delete are handled by the
    /// grid and the search box.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.F) { _txtTim.Focus(); _txtTim.SelectAll(); e.SuppressKeyPress = true; }
        else if (e.Control && e.KeyCode == Keys.N) { e.SuppressKeyPress = true; await ThemAsync(); }
        else if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; await SuaAsync(); }
        else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; await LamMoiAsync(); }
    }

    // ---------------- chọn dòng ----------------

    /// <summary>
    /// Lấy máy từ Tag (ID gốc), KHÔNG phải từ chữ đang hiện ở ô ID.
    /// Chữ đang hiện ở ô ID là ID đã định dạng, có thể khác ID thật trong kho — dùng chữ đó để
    /// kiếm máy thì không ra gì. Tag luôn giữ nguyên ID gốc nên là nguồn tin cậy.
    /// </summary>
    private MayKhach? MayTaiDong(int r)
    {
        // An out-of-range or untagged row gives null, so callers just return.
        if (r < 0 || r >= _luoi.Rows.Count) return null;
        if (_luoi.Rows[r].Tag is not string id) return null;
        // Ids match ignoring case; if there are duplicates, the first match wins.
        return _ds.FirstOrDefault(m => CungId(m.Id, id));
    }
    private MayKhach? MayDangChon() => _luoi.CurrentRow == null ? null : MayTaiDong(_luoi.CurrentRow.Index);

    /// <summary>
    /// Returns false if the id is not among the current rows, for example when the search filter
    /// hides it.
    /// </summary>
    private bool ChonDong(string id)
    {
        foreach (DataGridViewRow r in _luoi.Rows)
            if (r.Tag is string t && CungId(t, id)) { _luoi.CurrentCell = r.Cells[CotTen]; return true; }
        return false;
    }

    // ---------------- tiện ích ----------------

    private IEnumerable<string> CacNhom() =>
        _ds.Select(m => m.Nhom).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);

    private static bool CungId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Cuts at the first line break and adds " …", e.g. "a\nb" becomes "a …"; text without a break
    /// is returned unchanged.
    /// </summary>
    private static string DongDau(string s) { int i = s.IndexOfAny(['\r', '\n']); return i < 0 ? s : s[..i] + " …"; }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timers are stopped before they are disposed, so no tick starts a load or check while
        // the form is being torn down.
        _henOnline.Stop();
        _henDongBo.Stop();
        _henOnline.Dispose();
        _henDongBo.Dispose();
        _tip.Dispose();
        base.OnFormClosed(e);
    }
}
