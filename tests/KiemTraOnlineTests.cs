/*
 * Tests the online query against the hbbs server that ChoThu starts, the rejection of a reply from
 * a server that is not hbbs, and the length-prefixed frames written by DongKhung and read by
 * DocKhungAsync.
 */
using System.Net;
using System.Net.Sockets;

namespace PelviDex.Tests;

[Collection("stubs")]
public class KiemTraOnlineTests(ChoThu cho)
{
    [Fact]
    public async Task HoiAsync_reads_which_peers_are_online()
    {
        // The server was started with 38476402 and ABC-1 online. All 11 IDs get an entry, offline
        // ones false, and "abc-1" comes back online under the spelling that was asked.
        var ids = Enumerable.Range(1, 9).Select(i => "may" + i).Concat(["38476402", "abc-1"]).ToList();
        var kq = await KiemTraOnline.HoiAsync("127.0.0.1", cho.CongHbbs, ids);
        Assert.Equal(["38476402", "abc-1"], kq.Where(p => p.Value).Select(p => p.Key));
        Assert.Equal(11, kq.Count);
    }

    [Fact]
    public async Task A_server_that_is_not_hbbs_gives_InvalidDataException()
    {
        var nghe = new TcpListener(IPAddress.Loopback, 0);
        nghe.Start();
        // A one-shot listener reads the request frame and answers with a frame that HoiAsync must
        // reject.
        var phucVu = Task.Run(async () =>
        {
            using var tcp = await nghe.AcceptTcpClientAsync();
            var s = tcp.GetStream();
            await KiemTraOnline.DocKhungAsync(s, CancellationToken.None);
            var traLoi = KiemTraOnline.DongKhung([0x0A, 0x01, 0x41]);   // field 1 only
            await s.WriteAsync(traLoi, 0, traLoi.Length);
        });
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                KiemTraOnline.HoiAsync("127.0.0.1", ((IPEndPoint)nghe.LocalEndpoint).Port, ["1"]));
            await phucVu;
        }
        finally { nghe.Stop(); }
    }

    [Fact]
    public async Task Frames_round_trip_at_each_header_size_boundary()
    {
        // Each pair is a payload length and its expected header size, taken at the edges
        // 0x3F/0x40, 0x3FFF/0x4000 and 0x3FFFFF/0x400000. The low two bits of the first byte hold
        // the header size minus one.
        foreach (var (n, dau) in new[] { (0, 1), (0x3F, 1), (0x40, 2), (0x3FFF, 2), (0x4000, 3), (0x3FFFFF, 3), (0x400000, 4) })
        {
            var data = Enumerable.Range(0, n).Select(i => (byte)i).ToArray();
            var khung = KiemTraOnline.DongKhung(data);
            Assert.Equal(dau, khung.Length - n);
            Assert.Equal(dau - 1, khung[0] & 3);
            // Only the 0x400000 payload exceeds this bound, so reading that frame must throw.
            if (n > 1_000_000)
                await Assert.ThrowsAsync<InvalidDataException>(() => KiemTraOnline.DocKhungAsync(new MemoryStream(khung), CancellationToken.None));
            else
                Assert.Equal(data, await KiemTraOnline.DocKhungAsync(new MemoryStream(khung), CancellationToken.None));
        }
        // The 3-byte payload makes a 4-byte frame, and cutting the stream to 3 bytes ends it in
        // the middle of the payload.
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            KiemTraOnline.DocKhungAsync(new MemoryStream(KiemTraOnline.DongKhung([1, 2, 3]), 0, 3), CancellationToken.None));
    }
}
