/*
 * Entry point: loads the configuration and stops with a message box if it cannot be read or the
 * Firebase settings are invalid. It then loops between the sign-in dialog and the main window, and
 * ends when the user closes either one without signing out.
 */
using System.Windows.Forms;

namespace PelviDex;

internal static class Program
{
    internal const string TenApp = "9View";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        CauHinh cauHinh;
        try { cauHinh = CauHinh.Doc(); }
        catch (Exception ex)
        {
            MessageBox.Show("Không đọc được appsettings.json cạnh file exe:\n\n" + ex.Message,
                TenApp, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // LoiFirebase returns a message only when the Firebase settings are unusable.
        if (cauHinh.LoiFirebase() is { } loi)
        {
            MessageBox.Show(loi + "\n\nMở file sau, điền thông tin dự án Firebase (xem README):\n" + cauHinh.DuongDanCauHinh,
                TenApp, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Đăng xuất thì quay lại form đăng nhập, không thoát hẳn ứng dụng.
        bool gioiThieu = true;
        while (true)
        {
            PhienDangNhap phien;
            using (var form = new DangNhapForm(cauHinh, gioiThieu))
            {
                // Cancelling, or closing without a session, ends the program.
                if (form.ShowDialog() != DialogResult.OK || form.Phien == null) return;
                phien = form.Phien;
            }

            var main = new MainForm(cauHinh, phien);
            try
            {
                // This blocks until the main window closes.
                Application.Run(main);
                // Only a sign-out starts the loop again, back at the sign-in dialog.
                if (!main.DaDangXuat) return;
                gioiThieu = false; // đã đăng xuất một lần thì không chiếu lại trang giới thiệu nữa
            }
            finally { main?.Dispose(); }
        }
    }
}
