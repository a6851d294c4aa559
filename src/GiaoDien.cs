/*
 * Holds the shared colour palette, three ready-made fonts and a factory for flat buttons. All
 * fields are static readonly and are built once when the class is first used. The fonts come from
 * Tao, so they use the same fallback. Nut reads both the palette and the fonts, which gives
 * primary and secondary buttons the same look wherever they are created.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelviDex;

/// <summary>Bảng màu + nút dùng chung.</summary>
internal static class GiaoDien
{
    // Tím thương hiệu PelviDex.
    public static readonly Color Chinh = Color.FromArgb(0x7C, 0x3A, 0xED);
    public static readonly Color ChinhDam = Color.FromArgb(0x5B, 0x21, 0xB6);
    public static readonly Color ChinhNhat = Color.FromArgb(0xF0, 0xEA, 0xFE);
    public static readonly Color ChuTrenTim = Color.FromArgb(0xE4, 0xD8, 0xFD);
    public static readonly Color Luc = Color.FromArgb(0x26, 0xA6, 0x5B);
    public static readonly Color Cam = Color.FromArgb(0xD6, 0x8A, 0x1E);
    public static readonly Color Do = Color.FromArgb(0xD6, 0x45, 0x41);
    public static readonly Color Nen = Color.FromArgb(0xF5, 0xF7, 0xFA);
    public static readonly Color NenXen = Color.FromArgb(0xFA, 0xFB, 0xFC);
    public static readonly Color Vien = Color.FromArgb(0xE0, 0xE4, 0xEA);
    public static readonly Color VienDam = Color.FromArgb(0xC8, 0xCE, 0xD8);
    public static readonly Color Chu = Color.FromArgb(0x26, 0x2D, 0x3A);
    public static readonly Color ChuMo = Color.FromArgb(0x7A, 0x84, 0x94);

    /// <summary>
    /// These initializers run in declaration order, which is after the colours, so ChuDam and
    /// ChuThuong are ready before any Nut call.
    /// </summary>
    public static readonly Font ChuThuong = Tao(9.75f);
    public static readonly Font ChuDam = Tao(9.75f, FontStyle.Bold);
    public static readonly Font ChuNho = Tao(9f);

    /// <summary>Phông Windows 10/11 hỗ trợ tiếng Việt đủ dấu.</summary>
    public static Font Tao(float co, FontStyle kieu = FontStyle.Regular)
    {
        // If constructing the Segoe UI font throws, the bare catch falls back to the generic
        // sans-serif family with the same size and style.
        try { return new Font("Segoe UI", co, kieu); }
        catch { return new Font(FontFamily.GenericSansSerif, co, kieu); }
    }

    /// <summary>Nút phẳng viền mảnh bo góc; nút chính nền tím thương hiệu, chữ trắng.</summary>
    public static Button Nut(string text, bool chinh = false, int rong = 0)
    {
        // AutoSize is on only when rong is 0. MinimumSize keeps the height at 32 while
        // GrowAndShrink fits the width to the text.
        var n = new Button
        {
            Text = text,
            AutoSize = rong == 0,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 32),
            Height = 32,
            Padding = new Padding(10, 0, 10, 0),
            FlatStyle = FlatStyle.Flat,
            Font = chinh ? ChuDam : ChuThuong,
            BackColor = chinh ? Chinh : Color.White,
            ForeColor = chinh ? Color.White : Chu,
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        // A positive rong sets a fixed width. A negative rong still turns AutoSize off but leaves
        // the button at its default width.
        if (rong > 0) n.Width = rong;
        n.FlatAppearance.BorderColor = chinh ? Chinh : VienDam;
        // On hover and press, a primary button darkens to ChinhDam and a secondary one takes the
        // pale ChinhNhat tint.
        n.FlatAppearance.MouseOverBackColor = chinh ? ChinhDam : ChinhNhat;
        n.FlatAppearance.MouseDownBackColor = chinh ? ChinhDam : ChinhNhat;
        return n;
    }
}
