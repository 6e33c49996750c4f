/*
 * Tracks one UDP session with a peer through two phases, sharing state between the receive loops
 * and the sending threads. Receive opens each datagram with Wire.Open and hands it to Handle.
 * Before Connected is set, Handle answers probes and calls Lock on a matching answer or confirm.
 * Lock records the socket, remote endpoint and peer session, and the first call wins. After that,
 * Handle accepts only datagrams from that source whose counters keep rising, and it answers pings,
 * times pongs, prints texts and notes a goodbye. Send and SendConfirm use the socket and endpoint
 * that Lock publishes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

sealed class Session(Log log, AesGcm aes, byte[] me)
{
    readonly Log _log = log;
    readonly AesGcm _aes = aes;
    readonly byte[] _me = me;
    /// <summary>
    /// Outgoing counter shared by every packet type; it is incremented before use, so the first
    /// sealed packet carries 1.
    /// </summary>
    long _counter;
    /// <summary>
    /// Highest counter accepted from the peer; Lock seeds it with the counter of the packet that
    /// opened the path, so later packets must exceed it.
    /// </summary>
    ulong _peerCounter;
    readonly object _lock = new();

    public volatile bool Connected, PeerLeft;
    public Socket? Socket;
    public IPEndPoint? Remote;
    byte[]? _peer;

    /// <summary>
    /// Starts at construction, so SinceHeard counts from creation until Lock or the first data
    /// packet resets it.
    /// </summary>
    long _lastHeard = Stopwatch.GetTimestamp();
    readonly ConcurrentDictionary<string, long> _ackedAt = []; // endpoint, Environment.TickCount64

    public long Valid, Invalid, Replays, Foreign, SendErrors;
    public long TextsSent, TextsReceived;
    public long PingsSent, PongsReceived;
    readonly List<double> _rtts = [];
    public volatile bool PeerConfirmed;

    public ulong NextCounter() => (ulong)Interlocked.Increment(ref _counter);

    public TimeSpan SinceHeard => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastHeard));

    public string RttMedian()
    {
        lock (_rtts)
        { if (_rtts.Count == 0) return "-"; var m = _rtts.OrderBy(x => x).ToList(); return m[m.Count / 2].ToString("0"); }
    }

    public void Send(byte type, ReadOnlySpan<byte> body)
    {
        // Snapshots the fields so that a concurrent Lock cannot change them between the null check
        // and the send.
        var s = Socket; var r = Remote;
        if (s == null || r == null) return;
        try {
            s.SendTo(Wire.Seal(_aes, type, _me, NextCounter(), body), r);
            if (type == Wire.Text) Interlocked.Increment(ref TextsSent);
            if (type == Wire.Ping) Interlocked.Increment(ref PingsSent);
        }
        catch (SocketException e) { _log.Line("send error: " + e.SocketErrorCode); }
    }

    // Receive loop for one socket; peerIp is the --peer address. Valid packets from any
    // other address are still handled, but a note is logged.
    public async Task Receive(Socket s, IPAddress peerIp, CancellationToken stop)
    {
        var buf = new byte[2048];
        while (!stop.IsCancellationRequested)
        {
            SocketReceiveFromResult got;
            try { got = await s.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), stop); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            var from = (IPEndPoint)got.RemoteEndPoint;
            var m = Wire.Open(_aes, buf.AsSpan(0, got.ReceivedBytes));
            if (m is null) { Interlocked.Increment(ref Invalid); continue; }
            if (m.Session.AsSpan().SequenceEqual(_me)) { Interlocked.Increment(ref Invalid); continue; } // our own datagram reflected back
            Interlocked.Increment(ref Valid);
            if (!from.Address.Equals(peerIp)) _log.Line($"note: a valid packet came from {from}, not from the --peer address {peerIp} (the other side's outside address differs?)");
            Handle(s, from, m);
        }
    }

    void Handle(Socket s, IPEndPoint from, Wire.Msg m)
    {
        if (!Connected) // probe phase: only probes, answers and confirms are taken
        {
            // The allowed skew is 600,000 ms, ten minutes in either direction.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - m.TimeMs) > 600_000) return; // sender's clock too far off
            switch (m.Type)
            {
                case Wire.Probe:
                {
                    var key = from.ToString(); var now = Environment.TickCount64;
                    if (_ackedAt.TryGetValue(key, out var t) && now - t < 100) return; // cap answers to a flooder
                    _ackedAt[key] = now;
                    _log.Line($"probe from {from} reached UDP {((IPEndPoint)s.LocalEndPoint!).Port}: answering");
                    // The answer's body is the prober's own session, which the prober checks
                    // against its _me when the answer arrives.
                    try { s.SendTo(Wire.Seal(_aes, Wire.ProbeAck, _me, NextCounter(), m.Session), from); } catch (SocketException) { }
                    break;
                }
                case Wire.ProbeAck:
                    if (!m.Body.SequenceEqual(_me)) return; // not the answer to our probe
                    // Sessions are compared byte by byte, in lexicographic order.
                    if (_me.AsSpan().SequenceCompareTo(m.Session) > 0) return; // only the side whose session sorts lower locks on an answer; the other waits for its confirm
                    Lock(s, from, m.Session, m.Counter, "their answer to our probe came back");
                    // The confirm carries the peer's session as its body, and the other side locks
                    // when it receives it.
                    SendConfirm();
                    break;
                case Wire.Confirm:
                    if (!m.Body.SequenceEqual(_me)) return;
                    Lock(s, from, m.Session, m.Counter, "they confirmed our answer");
                    PeerConfirmed = true;
                    // The body holds local Stopwatch ticks. The pong echoes them unchanged, so the
                    // round trip is measured against this same clock.
                    var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, Stopwatch.GetTimestamp());
                    Send(Wire.Ping, b); // open the far side's path too, without waiting for our timer to elapse
                    break;
            }
            return;
        }

        // data phase: only datagrams from the locked source, with the locked session and a fresh counter
        if (s != Socket || !from.Equals(Remote) || _peer is null || !m.Session.AsSpan().SequenceEqual(_peer))
        {
            if (m.Type is Wire.Probe or Wire.ProbeAck or Wire.Confirm) return;
            Interlocked.Increment(ref Foreign);
            return;
        }
        if (m.Type is Wire.Probe or Wire.ProbeAck or Wire.Confirm) return;
        // A valid data packet from the locked peer shows that it has locked too.
        PeerConfirmed = true;
        lock (_lock)
        {
            // The counter must strictly increase. After 7, a packet numbered 7 or 5 counts as a
            // replay, and 9 is accepted even though 8 was skipped.
            if (m.Counter <= _peerCounter) { Replays++; return; }
            _peerCounter = m.Counter;
        }
        Interlocked.Exchange(ref _lastHeard, Stopwatch.GetTimestamp());
        switch (m.Type)
        {
            case Wire.Ping:
                Send(Wire.Pong, m.Body);
                break;
            case Wire.Pong when m.Body.Length == 8:
            {
                // The result is negative or huge if the echoed value was not a timestamp from this
                // process, and the range check below discards such values.
                double ms = Stopwatch.GetElapsedTime(BinaryPrimitives.ReadInt64BigEndian(m.Body)).TotalMilliseconds;
                if (ms >= 0 && ms < 60_000)
                {
                    lock (_rtts) _rtts.Add(ms);
                    Interlocked.Increment(ref PongsReceived);
                    _log.FileOnly($"keepalive round trip {ms:0} ms");
                }
                break;
            }
            case Wire.Text:
                Interlocked.Increment(ref TextsReceived);
                var line = new string(Encoding.UTF8.GetString(m.Body).Where(c => !char.IsControl(c)).ToArray()); // a control byte could clear the screen or rewrite the title
                Console.WriteLine("peer> " + line); // on stdout, not through the log
                // The Text flag decides whether the content or only its length goes to the file.
                _log.FileOnly(_log.Text ? "peer: " + line : $"peer: text of {m.Body.Length} bytes");
                break;
            case Wire.Bye:
                _log.Line("the other side ended the session.");
                PeerLeft = true;
                break;
        }
    }

    public void SendConfirm()
    {
        var s = Socket; var r = Remote; var p = _peer;
        if (s == null || r == null || p == null) return;
        try { s.SendTo(Wire.Seal(_aes, Wire.Confirm, _me, NextCounter(), p), r); } catch (SocketException) { }
    }

    void Lock(Socket s, IPEndPoint from, byte[] peerSession, ulong counter, string why)
    {
        lock (_lock)
        {
            // Only the first call takes effect; later calls return before changing anything or
            // logging.
            if (Connected) return;
            Socket = s; Remote = from; _peer = peerSession; _peerCounter = counter;
            Interlocked.Exchange(ref _lastHeard, Stopwatch.GetTimestamp());
            // Set last, after the other fields, so a thread that sees Connected as true also finds
            // Socket, Remote and _peer filled in.
            Connected = true;
        }
        _log.Line($"path open: {why} ({from} <-> local UDP {((IPEndPoint)s.LocalEndPoint!).Port})");
    }
}
