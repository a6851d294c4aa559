namespace PelviDex;

/// <summary>Những thành viên .NET 6+ mà net48 không có, dùng trong mã của chương trình.</summary>
internal static class MoRongNet48
{
    private const string TenNhanGoiY = "PlaceholderText";

    extension(HttpMethod)
    {
        public static HttpMethod Patch => new("PATCH");
    }

    extension(TextBox hop)
    {
        /// <summary>
        /// Chữ gợi ý màu xám hiện khi ô trống: một nhãn nằm trong ô, ẩn khi ô có chữ, bấm vào thì
        /// con trỏ vào ô.
        /// </summary>
        public string PlaceholderText
        {
            get => hop.Controls[TenNhanGoiY]?.Text ?? "";
            set
            {
                if (hop.Controls[TenNhanGoiY] is not Label nhan)
                {
                    nhan = new Label
                    {
                        Name = TenNhanGoiY, AutoSize = true, Location = new Point(1, 1),
                        ForeColor = GiaoDien.ChuMo, BackColor = SystemColors.Window, Cursor = Cursors.IBeam,
                        Visible = hop.TextLength == 0,
                    };
                    nhan.Click += (_, _) => hop.Focus();
                    hop.TextChanged += (_, _) => nhan.Visible = hop.TextLength == 0;
                    hop.Controls.Add(nhan);
                }
                nhan.Text = value;
            }
        }
    }
}
