/*
 * Draws a custom title bar as a panel docked to the top of a FormKhongVien. It shows a title, a
 * subtitle, an optional icon and close, maximize and minimize buttons aligned to the right. The
 * buttons call back into the form: Close, DoiPhongTo, or setting WindowState to Minimized. A left
 * mouse press on the bar or its labels drags the window through KeoCuaSo, and a double-click
 * toggles maximize. Glyphs come from Segoe MDL2 Assets when that font really exists and fall back
 * to plain text characters otherwise. Layout is recomputed whenever the panel or the title label
 * resizes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelviDex;

/// <summary>
/// Thanh tiêu đề có nút đóng/phóng to/thu nhỏ.
/// </summary>
public sealed class ThanhTieuDe : Panel
{
    private readonly FormKhongVien _form;
    /// <summary>
    /// Chooses between the large 96-pixel layout, with the subtitle under the title, and the
    /// compact 44-pixel layout, with an icon and the subtitle beside the title.
    /// </summary>
    private readonly bool _lon;
    private readonly Label _tieuDe;
    private readonly Label _phu;
    private readonly PictureBox _icon;
    private readonly Button _btnDong;
    private readonly Button _btnPhongTo;
    private readonly Button _btnThuNho;
    /// <summary>Có phông "Segoe MDL2 Assets" thật sự trên máy hay không.</summary>
    private readonly bool _coKyHieuMdl2;

    // Codepoint Segoe MDL2 Assets.
    private const string KhThuNho = "\uE921"; // ChromeMinimize
    private const string KhPhongTo = "\uE922"; // ChromeMaximize
    private const string KhTroLai = "\uE923";  // ChromeRestore
    private const string KhDong = "\uE8BB"; // ChromeClose

    public ThanhTieuDe(FormKhongVien form, string tieuDe, string phu, bool lon, bool coThuNho, bool coPhongTo)
    {
        _form = form;
        _lon = lon;
        Dock = DockStyle.Top;
        Height = lon ? 96 : 44;
        BackColor = GiaoDien.Chinh;

        _tieuDe = new Label
        {
            Text = tieuDe, AutoSize = true, ForeColor = Color.White,
            BackColor = Color.Transparent, Font = lon ? GiaoDien.Tao(18, FontStyle.Bold) : GiaoDien.Tao(11, FontStyle.Bold),
        };
        _phu = new Label
        {
            Text = phu, AutoSize = true, ForeColor = GiaoDien.ChuTrenTim,
            BackColor = Color.Transparent, Font = lon ? GiaoDien.ChuThuong : GiaoDien.ChuNho,
        };

        if (lon)
        {
            _tieuDe.Location = new Point(27, 16);
            _phu.Location = new Point(30, 58);
        }
        else
        {
            // The icon appears only in the compact layout, and only when the form has one.
            if (form.Icon != null)
            {
                // Lấy bản 32px của icon rồi để PictureBox thu nhỏ về 20px.
                _icon = new PictureBox
                {
                    Size = new Size(20, 20),
                    Location = new Point(14, 12),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Image = new Icon(form.Icon, 32, 32).ToBitmap(),
                };
                Controls.Add(_icon);
            }
            // A title x of 42 clears the 20-pixel icon placed at x 14, leaving an 8-pixel gap.
            _tieuDe.Location = new Point(_icon != null ? 42 : 16, 11);
        }
        Controls.Add(_tieuDe);
        Controls.Add(_phu);

        Font fontKh = FontKyHieu();
        // Remembered so CapNhatNutPhongTo later picks glyphs from the same set the buttons were
        // created with.
        _coKyHieuMdl2 = fontKh != null;
        // The close button is always created. The maximize and minimize buttons depend on the
        // flags.
        _btnDong = NutHeThong(KhDong, "✕", fontKh, laNutDong: true);
        _btnDong.Click += (_, _) => _form.Close();
        Controls.Add(_btnDong);
        if (coPhongTo)
        {
            _btnPhongTo = NutHeThong(KhPhongTo, "□", fontKh, laNutDong: false);
            _btnPhongTo.Click += (_, _) => _form.DoiPhongTo();
            Controls.Add(_btnPhongTo);
            // Tracking the form's Resize updates the glyph however the window was maximized or
            // restored, not only through this button.
            _form.Resize += (_, _) => CapNhatNutPhongTo();
        }
        if (coThuNho)
        {
            _btnThuNho = NutHeThong(KhThuNho, "—", fontKh, laNutDong: false);
            _btnThuNho.Click += (_, _) => _form.WindowState = FormWindowState.Minimized;
            Controls.Add(_btnThuNho);
        }

        // The panel and each child route presses to one handler, so the window can be dragged from
        // the labels and icon as well.
        MouseDown += KhiNhanChuot;
        _tieuDe.MouseDown += KhiNhanChuot;
        _phu.MouseDown += KhiNhanChuot;
        if (_icon != null) _icon.MouseDown += KhiNhanChuot;

        Resize += (_, _) => SapXep();
        _tieuDe.SizeChanged += (_, _) => SapXep();
        SapXep();
    }

    /// <summary>Đổi dòng phụ (ví dụ số thiết bị đang hiện).</summary>
    public void DatPhu(string text) => _phu.Text = text;

    private void SapXep()
    {
        // Places buttons from the right edge leftwards in the order close, maximize, minimize,
        // skipping missing ones. With width 800, close lands at 754, maximize at 708 and minimize
        // at 662.
        int x = Width;
        foreach (Button nut in new[] { _btnDong, _btnPhongTo, _btnThuNho })
        {
            if (nut == null) continue;
            x -= nut.Width;
            nut.Location = new Point(x, 0);
        }
        // In the compact layout the subtitle follows the title's right edge, so the SizeChanged
        // hook reruns this method when the title text changes width.
        if (!_lon) _phu.Location = new Point(_tieuDe.Right + 8, 14);
    }

    private void KhiNhanChuot(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // The first press of a double-click has Clicks equal to 1, so it has already gone to
        // KeoCuaSo before the toggle runs. Without a maximize button, double presses also drag.
        if (e.Clicks == 2 && _btnPhongTo != null) _form.DoiPhongTo();
        else _form.KeoCuaSo();
    }

    private void CapNhatNutPhongTo()
    {
        if (_btnPhongTo == null) return;
        bool phongToHet = _form.WindowState == FormWindowState.Maximized;
        // The maximize button shows the restore glyph while the form is maximized and the maximize
        // glyph otherwise, in whichever glyph set is available.
        _btnPhongTo.Text = _coKyHieuMdl2
            ? (phongToHet ? KhTroLai : KhPhongTo)
            : (phongToHet ? "❐" : "□");
    }

    private Button NutHeThong(string kyHieu, string duPhong, Font fontKh, bool laNutDong)
    {
        var nut = new Button
        {
            Text = fontKh != null ? kyHieu : duPhong,
            Font = fontKh ?? GiaoDien.Tao(10f),
            Size = new Size(46, _lon ? 32 : 44),
            FlatStyle = FlatStyle.Flat,
            BackColor = GiaoDien.Chinh,
            ForeColor = Color.White,
            TabStop = false,
            UseVisualStyleBackColor = false,
        };
        nut.FlatAppearance.BorderSize = 0;
        // The close button turns red on hover and press, and the other buttons turn to the darker
        // purple.
        Color hover = laNutDong ? Color.FromArgb(232, 17, 35) : GiaoDien.ChinhDam;
        nut.FlatAppearance.MouseOverBackColor = hover;
        nut.FlatAppearance.MouseDownBackColor = hover;
        return nut;
    }

    /// <summary>Segoe MDL2 Assets là phông hệ thống Win10/11. Thiếu thì trả null.</summary>
    private static Font FontKyHieu()
    {
        try
        {
            var f = new Font("Segoe MDL2 Assets", 8f);
            if (f.Name == "Segoe MDL2 Assets") return f; // GDI+ tự thay font khi không có, so tên để xác nhận
            // A substituted font is disposed here. A matching one is returned and shared by every
            // button of this bar.
            f.Dispose();
        }
        catch { }
        // A null result makes NutHeThong use the fallback characters with a 10-point GiaoDien
        // font.
        return null;
    }
}
