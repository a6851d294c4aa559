using System.Drawing;
using System.Runtime.InteropServices;

namespace PelviDex;

/// <summary>
/// Form không viền hệ thống: tự vẽ viền 1px. Nếu bật ChoKeoGian thì một message filter cho phép kéo giãn
/// từ mép form — bởi các điều khiển bên trong bắt chuột trước khi form nhận được.
/// </summary>
public class FormKhongVien : Form, IMessageFilter
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int HTCAPTION = 2;
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
                HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    private const int MepKeo = 6;

    /// <summary>Cho phép kéo giãn từ mép form. Đặt trước khi hiển thị.</summary>
    protected bool ChoKeoGian { get; set; }

    public Color MauVien { get; set; } = GiaoDien.VienDam;

    public FormKhongVien()
    {
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(1);
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    // Giữ lại bóng đổ và hành vi cửa sổ của hệ thống dù đang không viền.
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000;   // CS_DROPSHADOW
            // 0x000A0000 = WS_SYSMENU (0x00080000) | WS_MINIMIZEBOX (0x00020000).
            cp.Style |= 0x000A0000;   // WS_MINIMIZEBOX | WS_SYSMENU — thu nhỏ được từ taskbar
            return cp;
        }
    }

    public void KeoCuaSo()
    {
        if (WindowState == FormWindowState.Maximized) return;   // đang phóng to thì không kéo
        // Capture must be released before faking a title-bar click, or Windows will not start the
        // move.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    public void DoiPhongTo()
    {
        if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; return; }
        DatVungPhongTo();
        WindowState = FormWindowState.Maximized;
    }

    private void DatVungPhongTo()
    {
        var man = Screen.FromHandle(Handle);
        var vung = man.WorkingArea; // trừ thanh tác vụ, tọa độ tuyệt đối
        // MaximizedBounds is relative to the monitor, so the work area is shifted by the screen
        // origin. With the taskbar on top of a monitor at (1920,0) and work area (1920,40), this
        // gives (0,40).
        MaximizedBounds = new Rectangle(vung.X - man.Bounds.X, vung.Y - man.Bounds.Y, vung.Width, vung.Height);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        // Recomputed on every move so maximize fits whichever monitor the form is on now.
        if (IsHandleCreated && WindowState == FormWindowState.Normal) DatVungPhongTo();
    }

    // Phóng to thì bỏ khoảng viền 1px.
    protected override void OnResize(EventArgs e)
    {
        Padding p = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(1);
        if (Padding != p) Padding = p;
        base.OnResize(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (WindowState == FormWindowState.Maximized) return;   // phóng to = phủ màn hình — không viền.
        using var pen = new Pen(MauVien);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The filter is registered only if ChoKeoGian was set before the handle existed. Setting
        // it later has no effect.
        if (ChoKeoGian) Application.AddMessageFilter(this);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Removed unconditionally. Removing a filter that was never added is harmless.
        Application.RemoveMessageFilter(this);
        base.OnHandleDestroyed(e);
    }

    bool IMessageFilter.PreFilterMessage(ref Message m)
    {
        if (m.Msg != WM_MOUSEMOVE && m.Msg != WM_LBUTTONDOWN) return false;
        if (!ChoKeoGian || WindowState != FormWindowState.Normal || !Visible) return false;

        Control? dong = Control.FromChildHandle(m.HWnd);
        // Ignore messages for other windows, so resizing only triggers on this form and its
        // children.
        if (dong == null || (dong != this && dong.FindForm() != this)) return false;

        int dau = VungKeo(PointToClient(Cursor.Position));
        if (dau == 0) return false;

        if (m.Msg == WM_MOUSEMOVE)
        {
            // Hiện đúng con trỏ chỉ phương để người dùng biết sắp kéo theo hướng nào.
            Cursor.Current = dau is HTLEFT or HTRIGHT ? Cursors.SizeWE
                   : dau is HTTOP or HTBOTTOM ? Cursors.SizeNS
                   : dau is HTTOPLEFT or HTBOTTOMRIGHT ? Cursors.SizeNWSE
                   : Cursors.SizeNESW;
            return false;
        }

        // Returning true swallows the click so the child control under the edge does not also
        // react to it.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, dau, IntPtr.Zero);
        return true; // đã gửi WM_NCLBUTTONDOWN cho form — không cho điều khiển bên dưới xử lý nữa
    }

    /// <summary>Mã hit-test theo vị trí chuột trong dải MepKeo px quanh mép form; 0 nếu không ở mép.</summary>
    private int VungKeo(Point p)
    {
        // Points outside the client area never count. Corners win over edges, so a 6×6 px square
        // at each corner resizes diagonally.
        if (p.X < 0 || p.Y < 0 || p.X >= ClientSize.Width || p.Y >= ClientSize.Height) return 0;
        bool trai = p.X < MepKeo, phai = p.X >= ClientSize.Width - MepKeo,
             tren = p.Y < MepKeo, duoi = p.Y >= ClientSize.Height - MepKeo;
        if (tren && trai) return HTTOPLEFT;
        if (tren && phai) return HTTOPRIGHT;
        if (duoi && trai) return HTBOTTOMLEFT;
        if (duoi && phai) return HTBOTTOMRIGHT;
        if (trai) return HTLEFT;
        if (phai) return HTRIGHT;
        if (tren) return HTTOP;
        if (duoi) return HTBOTTOM;
        return 0;
    }
}
