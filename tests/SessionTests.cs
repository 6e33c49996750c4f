/*
 * Drives a Session directly over loopback UDP. Listen starts the session's receive loop on one
 * socket and returns a second socket that plays the peer, sending packets sealed with the shared
 * test key. The tests then poll the session's counters and flags to see which packets it acts on.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

public class SessionTests
{
    static readonly Log Log = new(false);
    static readonly AesGcm Aes = new(Wire.Key("ABCDE-FGHJK"), 16);
    /// <summary>
    /// The all-zero and all-0xFF 16-byte ids fix which side counts as lower in each test.
    /// </summary>
    static readonly byte[] Low = new byte[16], High = Enumerable.Repeat((byte)0xFF, 16).ToArray();

    static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times at 20 ms each, about two seconds, then asserts once more.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    // A session listening on a loopback socket, the peer's socket, and the address to send to.
    static (Session, Socket, IPEndPoint, CancellationTokenSource) Listen(byte[] me)
    {
        var state = new Session(Log, Aes, me);
        var s = Sweep.Bind(0);
        var stop = new CancellationTokenSource();
        _ = state.Receive(s, IPAddress.Loopback, stop.Token);
        return (state, Sweep.Bind(0), new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)s.LocalEndPoint!).Port), stop);
    }

    [Fact]
    public async Task OnlyTheLowerSessionLocksOnAnAnswer()
    {
        var (low, peer, to, stop) = Listen(Low);
        peer.SendTo(Wire.Seal(Aes, Wire.ProbeAck, High, 1, Low), to);
        await Until(() => low.Connected);

        var (high, peer2, to2, stop2) = Listen(High);
        peer2.SendTo(Wire.Seal(Aes, Wire.ProbeAck, Low, 1, High), to2);
        peer2.SendTo(Wire.Seal(Aes, Wire.Confirm, Low, 2, Low), to2);
        // A Confirm whose body is Low rather than the listener's own id counts as valid but does
        // not lock the higher session.
        await Until(() => high.Valid == 2);
        Assert.False(high.Connected);
        peer2.SendTo(Wire.Seal(Aes, Wire.Confirm, Low, 3, High), to2);
        await Until(() => high.Connected && high.PeerConfirmed);
        stop.Cancel(); stop2.Cancel();
    }

    [Fact]
    public async Task AfterTheLockReplaysAndOtherSourcesAreDropped()
    {
        var (state, peer, to, stop) = Listen(Low);
        using var stranger = Sweep.Bind(0);
        peer.SendTo(Wire.Seal(Aes, Wire.ProbeAck, High, 5, Low), to);
        await Until(() => state.Connected);
        // Counter 5 arriving again after the locking answer counts as a replay. The stranger's
        // counter 6 from another port counts as foreign, and the peer's own counter 6 is still
        // taken.
        peer.SendTo(Wire.Seal(Aes, Wire.Text, High, 5, "again"u8), to);
        stranger.SendTo(Wire.Seal(Aes, Wire.Text, High, 6, "other"u8), to);
        peer.SendTo(Wire.Seal(Aes, Wire.Text, High, 6, "fresh"u8), to);
        await Until(() => state.TextsReceived == 1);
        Assert.Equal((1, 1), (state.Replays, state.Foreign));
        stop.Cancel();
    }
}
