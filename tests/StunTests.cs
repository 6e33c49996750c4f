/*
 * Plays the STUN server in Query's place with plain loopback sockets, so the tests can read the
 * exact request Query sends and feed it chosen answers. One test checks which answers Query
 * ignores. The other checks that Query sends one request per try and then gives up.
 */
using System.Net;
using System.Net.Sockets;

public class StunTests
{
    // A Binding answer to `request` carrying `mapped` as a plain MAPPED-ADDRESS, the form older servers send.
    static byte[] Answer(byte[] request, IPEndPoint mapped)
    {
        var a = new byte[32];
        request.AsSpan(0, 20).CopyTo(a);
        // Type 0x0101 marks a Binding success. Body length 12 is one 4-byte attribute header plus
        // its 8-byte value.
        a[0] = 0x01; a[1] = 0x01; a[3] = 12;
        // Attribute type 0x0001 is MAPPED-ADDRESS, with length 8 and family 1 for IPv4.
        a[21] = 0x01; a[23] = 8; a[25] = 1;
        a[26] = (byte)(mapped.Port >> 8); a[27] = (byte)mapped.Port;
        mapped.Address.GetAddressBytes().CopyTo(a, 28);
        return a;
    }

    static IPEndPoint At(Socket s) => new(IPAddress.Loopback, ((IPEndPoint)s.LocalEndPoint!).Port);

    [Fact]
    public async Task QueryTakesOnlyTheServersAnswerToItsOwnRequest()
    {
        using Socket client = Sweep.Bind(0), server = Sweep.Bind(0), stranger = Sweep.Bind(0);
        var query = Stun.Query(client, At(server), 3000, 1);
        var request = new byte[64];
        var got = await server.ReceiveFromAsync(request, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
        Assert.Equal((20, 0x00, 0x01), (got.ReceivedBytes, request[0], request[1]));
        var otherId = (byte[])request.Clone();
        otherId[19] ^= 1;
        // Query must take neither the stranger's answer, which comes from the wrong port, nor the
        // server's answer to the id with one flipped bit.
        stranger.SendTo(Answer(request, new IPEndPoint(IPAddress.Parse("127.0.0.9"), 1)), At(client));
        server.SendTo(Answer(otherId, new IPEndPoint(IPAddress.Parse("127.0.0.9"), 2)), At(client));
        server.SendTo(Answer(request, new IPEndPoint(IPAddress.Parse("127.0.0.7"), 40000)), At(client));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.7"), 40000), await query);
    }

    [Fact]
    public async Task QueryGivesUpAfterItsTries()
    {
        using Socket client = Sweep.Bind(0), server = Sweep.Bind(0);
        Assert.Null(await Stun.Query(client, At(server), 200, 3));
        var requests = 0;
        for (var buf = new byte[64]; server.Poll(0, SelectMode.SelectRead); requests++) server.Receive(buf);
        Assert.Equal(3, requests);
    }
}
