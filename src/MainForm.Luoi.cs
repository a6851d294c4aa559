namespace PelviDex;

public sealed partial class MainForm
{
    /// <summary>
    /// Đổ _ds vào lưới theo ô tìm (tên, ID như lưu hoặc như hiện, nhóm, ghi chú; không phân biệt
    /// hoa thường), giữ dòng đang chọn nếu máy đó vẫn còn hiện.
    /// </summary>
    private void DoLuoi()
    {
        string tim = _txtTim.Text.Trim();
        string? idChon = _luoi.CurrentRow?.Tag as string;

        _luoi.Rows.Clear();
        foreach (var m in _ds)
        {
            string idHien = KhoDanhSach.DinhDangId(m.Id);
            if (tim.Length > 0 && !new[] { m.Ten, m.Id, idHien, m.Nhom, m.GhiChu }
                    .Any(s => s.IndexOf(tim, StringComparison.CurrentCultureIgnoreCase) >= 0))
                continue;
            var row = _luoi.Rows[_luoi.Rows.Add(null, m.Ten, idHien, m.Nhom, DongDau(m.GhiChu))];
            row.Tag = m.Id;
            row.Cells[CotGhiChu].ToolTipText = m.GhiChu;
            ToTrangThai(row);
        }
        if (idChon != null) ChonDong(idChon);

        _lblTrong.Visible = _ds.Count == 0;
        _luoi.Visible = !_lblTrong.Visible;
        CapNhatThanhTrangThai(_luoi.Rows.Count);
    }
}
