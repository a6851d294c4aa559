/*
 * Opens one TCP connection to a server and asks which of a list of peer ids are online. It builds
 * a protobuf request nested as field 23 and wraps it in a length-prefixed frame. It then reads one
 * framed reply and takes the bitmask from field 1 inside field 24. It maps bit i of that mask to
 * ids[i]. Everything is static and stateless: the hand-written varint and field helpers do both
 * the encoding and the decoding, and one linked token bounds the whole exchange to eight seconds.
 */
using static System.Buffer;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PelviDex;

/// <summary>
/// Hỏi máy chủ <c>hbbs</c> những peer nào đang bật qua
/// RendezVousMessage -> OnlineRequest/OnlineResponse.
///
/// Rendezvous framing: độ dài prefix-varint `little endian`; 2 bit thấp chứa số byte phần đầu trừ 1,
/// phần còn lại là độ dài byte sequence, rồi mới tới `RendezVousMessage` (protobuf).
/// </summary>
public static class KiemTraOnline
{
    /// <summary>
    /// Field numbers inside the outer message: the request is written as field 23 and the reply is
    /// looked up as field 24.
    /// </summary>
    private const int TruongOnlineRequest = 23;
    private const int TruongOnlineResponse = 24;
    /// <summary>
    /// Sent as field 1 of the request, ahead of the peer ids.
    /// </summary>
    private const string IdNguoiHoi = "obritec";

    public static async Task<Dictionary<string, bool>> HoiAsync(string mayChu, int cong, IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        // The result dictionary ignores case in ids, so two ids that differ only by case share one
        // entry and the later bit wins.
        var kq = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // An empty list returns at once, without checking the server address or opening a
        // connection.
        if (ids.Count == 0) return kq;
        if (string.IsNullOrWhiteSpace(mayChu)) throw new InvalidOperationException("Chưa khai địa chỉ máy chủ.");

        // The linked source fires on caller cancellation or on the eight-second limit set below,
        // whichever comes first.
        using var han = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            han.CancelAfter(TimeSpan.FromSeconds(8));
            // ConnectAsync is called without a token, so closing the client on cancellation is
            // what makes a pending connect or read fail and end the await.
            using var huyKetNoi = han.Token.Register(() => { try { tcp.Close(); } catch { } });
            try
            {
                await tcp.ConnectAsync(mayChu, cong).ConfigureAwait(false);
                var luong = tcp.GetStream();
                byte[] goi = DongKhung(TaoYeuCau(IdNguoiHoi, ids));
                await luong.WriteAsync(goi, 0, goi.Length, han.Token).ConfigureAwait(false);
                byte[] traLoi = await DocKhungAsync(luong, han.Token).ConfigureAwait(false);
                byte[] trangThai = DocTrangThai(traLoi);
                for (int i = 0; i < ids.Count; i++)
                    kq[ids[i]] = i / 8 < trangThai.Length && (trangThai[i / 8] & (0x80 >> i % 8)) != 0;
                return kq;
            }
            catch (Exception) when (han.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only the internal timeout becomes a TimeoutException. When the caller cancels,
                // the original exception propagates unchanged.
                throw new TimeoutException("Máy chủ không trả lời.");
            }
        }
        finally { tcp?.Dispose(); }
    }

    /// <summary>
    /// Writes the asker id as field 1, then each peer as a repeated field 2 in enumeration order.
    /// That order fixes which bit answers which id. The result is wrapped as length-delimited field
    /// 23.
    /// </summary>
    internal static byte[] TaoYeuCau(string idNguoiHoi, IEnumerable<string> peers)
    {
        using var con = new MemoryStream();
        using var goi = new MemoryStream();
        GhiChuoi(con, 1, idNguoiHoi);
        foreach (string peer in peers) GhiChuoi(con, 2, peer);
        GhiBytes(goi, TruongOnlineRequest, con.ToArray());
        return goi.ToArray();
    }

    /// <summary>
    /// Throws if field 24 is absent. If field 24 has no field 1, the empty array makes every id
    /// read as offline.
    /// </summary>
    internal static byte[] DocTrangThai(byte[] rendezvousMessage)
    {
        byte[] phanHoi = TimTruong(rendezvousMessage, TruongOnlineResponse)
            ?? throw new InvalidDataException("Máy chủ không trả về danh sách online (không phải hbbs, hoặc sai cổng).");
        return TimTruong(phanHoi, 1) ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Writes 7 bits per byte, low bits first, and sets the high bit while more follow. For
    /// example, 300 becomes 0xAC 0x02.
    /// </summary>
    private static void GhiVarint(Stream s, ulong v)
    {
        while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
        s.WriteByte((byte)v);
    }
    private static void GhiBytes(Stream s, int truong, byte[] b)
    {
        // The tag is the field number shifted left 3, ORed with wire type 2. Field 23 gives 186,
        // encoded as 0xBA 0x01.
        GhiVarint(s, (uint)truong << 3 | 2);
        GhiVarint(s, (uint)b.Length);
        s.Write(b, 0, b.Length);
    }
    private static void GhiChuoi(Stream s, int truong, string v) => GhiBytes(s, truong, Encoding.UTF8.GetBytes(v));

    /// <summary>
    /// Accepts at most ten bytes (shifts 0 to 63). It throws on truncated input or when no
    /// terminating byte appears.
    /// </summary>
    private static ulong DocVarint(byte[] b, ref int i)
    {
        ulong v = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (i >= b.Length) throw new InvalidDataException("Gói protobuf bị cụt.");
            byte x = b[i++];
            v |= (ulong)(x & 0x7F) << shift;
            if ((x & 0x80) == 0) return v;
        }
        throw new InvalidDataException("Varint quá dài.");
    }

    /// <summary>
    /// Scans only top-level fields. It skips varint, 64-bit and 32-bit values and returns a copy of
    /// the first length-delimited field with the wanted number. It returns null when none matches,
    /// and any other wire type throws.
    /// </summary>
    internal static byte[] TimTruong(byte[] b, int truongCan)
    {
        int i = 0;
        while (i < b.Length)
        {
            ulong tag = DocVarint(b, ref i);
            int truong = (int)(tag >> 3);
            switch ((int)(tag & 7))
            {
                case 0: DocVarint(b, ref i); break;
                case 1: i += 8; break;
                case 5: i += 4; break;
                case 2:
                    // The checked cast throws OverflowException when a length does not fit in an
                    // int.
                    int dai = checked((int)DocVarint(b, ref i));
                    if (dai < 0 || i + dai > b.Length) throw new InvalidDataException("Gói protobuf bị cụt.");
                    if (truong == truongCan)
                    {
                        var ketQua = new byte[dai];
                        BlockCopy(b, i, ketQua, 0, dai);
                        return ketQua;
                    }
                    i += dai;
                    break;
                default: throw new InvalidDataException("Kiểu trường protobuf không hỗ trợ.");
            }
        }
        return null;
    }

    /// <summary>
    /// The header is 1 to 4 bytes, little endian: the length is shifted left 2 and the low two bits
    /// hold header size minus 1. For example, n = 100 exceeds 0x3F, so v = 401 = 0x191, giving
    /// bytes 0x91 0x01.
    /// </summary>
    internal static byte[] DongKhung(byte[] data)
    {
        int n = data.Length;
        byte[] dau;
        if (n <= 0x3F) dau = new[] { (byte)(n << 2) };
        else if (n <= 0x3FFF) { int v = n << 2 | 1; dau = new[] { (byte)v, (byte)(v >> 8) }; }
        else if (n <= 0x3FFFFF) { int v = n << 2 | 2; dau = new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16) }; }
        else if (n <= 0x3FFFFFFF) { uint v = (uint)(n << 2 | 3); dau = new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) }; }
        else throw new ArgumentException("Gói quá lớn.");
        var ketQua = new byte[dau.Length + n];
        BlockCopy(dau, 0, ketQua, 0, dau.Length);
        BlockCopy(data, 0, ketQua, dau.Length, n);
        return ketQua;
    }

    internal static async Task<byte[]> DocKhungAsync(Stream s, CancellationToken ct)
    {
        // The header buffer starts zeroed, so header bytes that are not read add nothing when the
        // four bytes are combined below.
        var dau = new byte[4];
        await DocDuAsync(s, dau, 0, 1, ct).ConfigureAwait(false);
        int doDaiDau = (dau[0] & 3) + 1;
        if (doDaiDau > 1) await DocDuAsync(s, dau, 1, doDaiDau - 1, ct).ConfigureAwait(false);
        uint v = (uint)(dau[0] | dau[1] << 8 | dau[2] << 16 | dau[3] << 24);
        int n = (int)(v >> 2);
        // A claimed length above 1,000,000 is refused before the buffer is allocated.
        if (n > 1_000_000) throw new InvalidDataException("Máy chủ trả gói quá lớn.");
        var data = new byte[n];
        await DocDuAsync(s, data, 0, n, ct).ConfigureAwait(false);
        return data;
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked. A return of 0 means the peer
    /// closed, and that is reported as EndOfStreamException.
    /// </summary>
    private static async Task DocDuAsync(Stream s, byte[] bo, int tu, int soByte, CancellationToken ct)
    {
        while (soByte > 0)
        {
            int doc = await s.ReadAsync(bo, tu, soByte, ct).ConfigureAwait(false);
            if (doc <= 0) throw new EndOfStreamException("Máy chủ đóng kết nối giữa chừng.");
            tu += doc;
            soByte -= doc;
        }
    }
}
