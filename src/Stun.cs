/*
 * Asks STUN servers (RFC 5389) which outside address and port a UDP socket's packets leave with.
 * The servers are a few public host names, or the comma-separated host:port list in the
 * environment variable NATTEST_STUN. Resolve turns them into one IPv4 endpoint per distinct
 * address. Query sends a Binding request from the given socket and reads the mapped address from
 * the answer that carries its transaction id, skipping any other datagram that reaches the socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

internal static class Stun
{
    const uint Cookie = 0x2112A442;

    /// <summary>STUN servers as (host name, port); NATTEST_STUN=host:port,host:port replaces the built-in list.</summary>
    public static readonly List<(string, int)> Servers =
        (Environment.GetEnvironmentVariable("NATTEST_STUN") is { Length: > 0 } setting
            ? setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : ["stun.l.google.com:19302", "stun.cloudflare.com:3478", "stun.nextcloud.com:3478", "stun1.l.google.com:19302"])
        .Select(s => (s[..s.LastIndexOf(':')], int.Parse(s[(s.LastIndexOf(':') + 1)..]))).ToList();

    /// <summary>One IPv4 endpoint per distinct server address; a name that does not resolve is skipped.</summary>
    public static async Task<List<IPEndPoint>> Resolve(Log log)
    {
        var found = new List<IPEndPoint>();
        foreach (var (host, port) in Servers)
        {
            IPAddress? ip = null;
            try { ip = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
            catch (SocketException) { }
            if (ip == null) log.Line($"STUN server {host}:{port}: no IPv4 address, skipped");
            else if (found.Any(e => e.Address.Equals(ip))) log.Line($"STUN server {host}:{port}: same address {ip} as another, skipped");
            else
            {
                found.Add(new IPEndPoint(ip, port));
                log.Line($"STUN server {host}:{port} -> {ip}");
            }
        }
        return found;
    }

    /// <summary>
    /// Sends a Binding request to the server up to `tries` times, waiting up to timeoutMs for each
    /// answer; returns the outside address the server saw, or null.
    /// </summary>
    public static async Task<IPEndPoint?> Query(Socket s, IPEndPoint server, int timeoutMs, int tries)
    {
        // Header: type 1 (Binding request), body length 0, magic cookie, 12-byte transaction id.
        var req = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(req, 0x0001);
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(4), Cookie);
        RandomNumberGenerator.Fill(req.AsSpan(8, 12));
        var buf = new byte[2048];
        for (var t = 0; t < tries; t++)
        {
            using var wait = new CancellationTokenSource(timeoutMs);
            try
            {
                await s.SendToAsync(req, SocketFlags.None, server, wait.Token);
                while (true)
                {
                    var got = await s.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), wait.Token);
                    // Anything else (a peer's probe, a late answer to an earlier request) is skipped.
                    if (!server.Equals(got.RemoteEndPoint) || got.ReceivedBytes < 20
                        || BinaryPrimitives.ReadUInt16BigEndian(buf) != 0x0101 || !buf.AsSpan(4, 16).SequenceEqual(req.AsSpan(4, 16)))
                        continue;
                    if (Mapped(buf.AsSpan(0, got.ReceivedBytes)) is { } mapped) return mapped;
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
        }
        return null;
    }

    /// <summary>XOR-MAPPED-ADDRESS of a Binding answer, else its MAPPED-ADDRESS (IPv4 only).</summary>
    static IPEndPoint? Mapped(ReadOnlySpan<byte> m)
    {
        IPEndPoint? plain = null;
        for (var i = 20; i + 4 <= m.Length; )
        {
            int type = BinaryPrimitives.ReadUInt16BigEndian(m[i..]), len = BinaryPrimitives.ReadUInt16BigEndian(m[(i + 2)..]);
            var v = m.Slice(i + 4, Math.Min(len, m.Length - i - 4));
            // Value: reserved byte, family (1 = IPv4), port, address.
            if (v.Length >= 8 && v[1] == 1 && type is 0x0020 or 0x0001)
            {
                var port = BinaryPrimitives.ReadUInt16BigEndian(v[2..]);
                var ip = v.Slice(4, 4).ToArray();
                if (type == 0x0001) plain = new IPEndPoint(new IPAddress(ip), port);
                else
                {
                    // XOR-MAPPED-ADDRESS hides the port under the cookie's top half and the address under the cookie.
                    for (var k = 0; k < 4; k++) ip[k] ^= m[4 + k];
                    return new IPEndPoint(new IPAddress(ip), port ^ (int)(Cookie >> 16));
                }
            }
            // Attribute values are padded to a multiple of four bytes.
            i += 4 + (len + 3) / 4 * 4;
        }
        return plain;
    }
}
