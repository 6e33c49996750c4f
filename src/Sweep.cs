/*
 * Runs one side of the connection. It gets or makes the code, binds the main UDP socket and runs
 * NatCheck on it. It then either sprays probes from that socket across the peer's port range or
 * fans them out from extra sockets to a single peer port. One receive task per socket feeds the
 * shared Session, whose Connected flag ends the send loop. Sending is paced by elapsed time times
 * rate, and STUN checks every 30 s lower or restore that rate. After connecting it keeps only the
 * winning socket, confirms the path, then runs keepalive and console tasks until Ctrl+C or the
 * peer leaves.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// Sends paced probes toward one address, either across many of its ports or from many
// local sockets to one port, until a packet from the other side gets through.
internal static class Sweep
{
    /// <summary>
    /// Returns 1 when Ctrl+C stops the sweep before any connection, and 0 after a session has
    /// ended.
    /// </summary>
    public static async Task<int> Run(Cli cli, Log log)
    {
        var code = cli.Code;
        if (string.IsNullOrEmpty(code))
        {
            code = Wire.NewCode();
            Console.WriteLine();
            Console.WriteLine("  Give the other side this code (it is NOT written to the log):");
            Console.WriteLine("    --code " + code);
            Console.WriteLine();
            log.FileOnly("a new code was made and shown on screen (not logged)");
        }
        log.Line("deriving the key from the code...");
        // The tag size of 16 matches the 16-byte tag that Wire.Seal writes and Wire.Open reads.
        using var aes = new AesGcm(Wire.Key(code), 16);
        // A random session id, sealed into every packet this side sends.
        var mySession = RandomNumberGenerator.GetBytes(16);
        var main = Bind(cli.Port);
        // With port 0 the OS picks the port, so the actual port is read back from the socket.
        var mainPort = ((IPEndPoint)main.LocalEndPoint!).Port;
        log.Line($"listening on UDP {mainPort}");
        var nat = await NatCheck.Run(cli, log, main);
        var peer = cli.Peer;
        var fan = cli.PeerPort > 0;
        log.Line($"mode {(fan ? $"FAN: {cli.FanSockets} sockets send to {peer}:{cli.PeerPort} (the other side should run WITHOUT a port and spray)" : $"SPRAY: {(cli.Sequential ? $"ports in order (step {cli.Step})" : "random ports")} {cli.PortLow}-{cli.PortHigh} on {peer} from UDP {mainPort}")}, {cli.Rate}/s");
        log.Line($"tell the other side: --peer {nat.Public}{(nat.Label is "Open" or "Moderate" or "CG-Moderate" ? $":{nat.MappedPort}  (your router keeps this port; keep --port {mainPort})" : "  (no port: your router changes ports)")}");
        // For example, 10/s spread over 1000 sockets gives each socket 0.6 sends a minute.
        if (fan && cli.Rate * 60.0 / cli.FanSockets < 1)
            log.Line("note: low rate for that many fan sockets; each sends at least once a minute.");
        var sockets = new List<Socket> { main };
        // In fan mode the extra sockets sit at indexes 1 and up; the main socket at index 0 only
        // receives.
        for (var i = fan ? cli.FanSockets : 0; i > 0; i--) sockets.Add(Bind(0));
        var state = new Session(log, aes, mySession);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        // Every socket, the main one included, gets its own receive loop over the shared Session.
        var readTasks = sockets.Select(s => Task.Run(() => state.Receive(s, peer, stop.Token))).ToList();
        var started = Stopwatch.StartNew();
        var rate = cli.Rate;
        long sent = 0, next = 0;
        var lastStats = Stopwatch.StartNew();
        var lastStunCheck = Stopwatch.StartNew();
        int stunFailures = 0;
        var backoffSince = Stopwatch.StartNew();
        var fanIndex = 0;
        var span = cli.PortHigh - cli.PortLow + 1;
        // seqPos starts somewhere in 0 to span-1 and only grows; the modulo below wraps it into
        // the range.
        long seqPos = RandomNumberGenerator.GetInt32(span);  // random start, stepping forward
        var tick = Stopwatch.StartNew();
        while (!state.Connected && !stop.IsCancellationRequested)
        {
            // Sends needed so far = elapsed seconds times rate; at 100/s after 2.5 s that is 250,
            // and the inner loop catches up in a burst after any late wakeup.
            long shouldHave = (long)(tick.Elapsed.TotalSeconds * rate);
            while (next < shouldHave && !state.Connected)
            {
                Socket socket;
                IPEndPoint target;
                if (fan)
                {
                    socket = sockets[1 + fanIndex++ % cli.FanSockets];
                    target = new IPEndPoint(peer, cli.PeerPort);
                }
                else if (cli.Sequential)
                {
                    socket = main;
                    // Example: ports 1000-1999 give span 1000, so seqPos 1500 targets port 1500 on
                    // pass 2.
                    target = new IPEndPoint(peer, cli.PortLow + (int)(seqPos % span));
                    seqPos += cli.Step;
                }
                else
                {
                    socket = main;
                    // The upper bound of GetInt32 is exclusive, so the +1 keeps PortHigh
                    // reachable.
                    target = new IPEndPoint(peer, RandomNumberGenerator.GetInt32(cli.PortLow, cli.PortHigh + 1));
                }
                // A probe has an empty body, and each one takes a fresh counter.
                try { socket.SendTo(Wire.Seal(aes, Wire.Probe, mySession, state.NextCounter(), ReadOnlySpan<byte>.Empty), target); sent++; }
                catch (SocketException e) { state.SendErrors++; if (state.SendErrors <= 5) log.Line("send error: " + e.SocketErrorCode); }
                next++;
            }
            if (lastStats.Elapsed.TotalSeconds >= 60)
            {
                lastStats.Restart();
                log.Line($"sweeping {started.Elapsed:hh\\:mm\\:ss}: sent {sent}{(fan || !cli.Sequential ? "" : $" (next port {cli.PortLow + (int)(seqPos % span)}, pass {seqPos / span + 1})")}, rate {rate:0}/s (~{rate * 60:0} router slots), received: {state.Valid} valid / {state.Invalid} not ours, send errors {state.SendErrors}");
            }
            // When the router table fills up, a fresh STUN check gets no answer.
            // Halve the rate on every miss, down to 5/s.
            if (lastStunCheck.Elapsed.TotalSeconds >= 30)
            {
                lastStunCheck.Restart();
                if (!await StunStillWorks())
                {
                    stunFailures++;
                    // Repeated misses go 400, 200, 100, ... and never drop below 5/s.
                    var slower = Math.Max(5.0, rate / 2);
                    log.Line($"BACK-OFF: a fresh STUN check got no answer ({stunFailures} in a row); " +
                        $"the router table may be full. Rate {rate:0}/s -> {slower:0}/s");
                    rate = slower;
                    next = 0;  // start the pacing clock again at the new rate
                    tick.Restart();
                    backoffSince.Restart();
                }
                else
                {
                    stunFailures = 0;
                    // A false alarm (a flaky STUN reply, or several impatient peers) shouldn't
                    // stay: climb back up after 5 minutes with no more misses, capped at --rate.
                    if (rate < cli.Rate && backoffSince.Elapsed.TotalMinutes >= 5)
                    {
                        // The rate climbs by half each time, for example 50, 75, 112.5, until it
                        // reaches --rate.
                        rate = Math.Min(cli.Rate, rate * 1.5);
                        log.Line($"STUN fine for 5 minutes: rate back up to {rate:0}/s");
                        next = 0;
                        tick.Restart();
                        backoffSince.Restart();
                    }
                }
            }
            // Cancellation is swallowed here so that the loop condition sees it and ends the
            // sweep.
            try { await Task.Delay(20, stop.Token); } catch (OperationCanceledException) { }
        }
        // The loop only ends without a connection when Ctrl+C cancelled it.
        if (!state.Connected)
        {
            log.Line($"stopped by Ctrl+C after {started.Elapsed:hh\\:mm\\:ss} without a connection; sent {sent} probes, received {state.Valid} valid, {state.Invalid} not ours.");
            foreach (var s in sockets) s.Dispose();
            return 1;
        }
        log.Line($"CONNECTED after {started.Elapsed:hh\\:mm\\:ss} and {sent} probes: this side UDP {((IPEndPoint)state.Socket.LocalEndPoint!).Port} <-> {state.Remote} (packets are encrypted). Type a line and Enter to send; Ctrl+C to end.");
        // only the socket that connected is kept
        foreach (var s in sockets.Where(s => s != state.Socket)) s.Dispose();
        // confirm the path once a second, for up to 30 s, until the other side answers
        for (var i = 0; i < 30 && !state.PeerConfirmed && !stop.IsCancellationRequested; i++)
        {
            state.SendConfirm();
            try { await Task.Delay(1000, stop.Token); } catch (OperationCanceledException) { }
        }
        log.Line(state.PeerConfirmed ? "the other side is on the same path." : "WARNING: no word from the other side on this path after 30 s; keeping it open anyway.");
        // Keepalive task: every 15 s it sends a ping whose body is an 8-byte Stopwatch
        // timestamp. A silent peer is logged once per silent stretch.
        _ = Task.Run(async () =>
        {
            bool silentNoted = false;
            while (!stop.IsCancellationRequested && !state.PeerLeft)
            {
                try { await Task.Delay(15000, stop.Token); } catch (OperationCanceledException) { break; }
                var b = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(b, Stopwatch.GetTimestamp());
                state.Send(Wire.Ping, b);
                var since = state.SinceHeard;
                if (since.TotalSeconds > 60 && !silentNoted) { log.Line($"peer silent for {since.TotalSeconds:0} s (keepalives still going)"); silentNoted = true; }
                // Hearing from the peer within 20 s re-arms the silence note.
                if (since.TotalSeconds < 20) silentNoted = false;
            }
        });
        // Console task: a null from ReadLine does not end it; it sleeps 200 ms and tries again.
        _ = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested && !state.PeerLeft)
            {
                var line = Console.ReadLine();
                if (line is null) { Thread.Sleep(200); continue; }
                var data = Encoding.UTF8.GetBytes(line);
                // The 1000-byte cap keeps a text packet within the 1065-byte maximum that
                // Wire.Open accepts.
                if (data.Length > 1000) { Console.WriteLine($"(too long: {data.Length} bytes, max 1000)"); continue; }
                state.Send(Wire.Text, data);
                // Unless log.Text is set, the file gets only the size of the text, not its words.
                log.FileOnly(log.Text ? "me: " + line : $"me: text of {data.Length} bytes");
            }
        });
        // The main flow just polls every 200 ms until Ctrl+C or a leave message from the peer.
        while (!stop.IsCancellationRequested && !state.PeerLeft)
        {
            try { await Task.Delay(200, stop.Token); } catch (OperationCanceledException) { }
        }
        // unless the other side left first, tell it we are leaving (twice, in case one is lost)
        if (!state.PeerLeft) { state.Send(Wire.Bye, ReadOnlySpan<byte>.Empty); state.Send(Wire.Bye, ReadOnlySpan<byte>.Empty); }
        log.Line($"session ended after {started.Elapsed:hh\\:mm\\:ss}: sent {state.TextsSent} texts, got {state.TextsReceived}; pings {state.PingsSent}, pongs {state.PongsReceived}, round trip median {state.RttMedian()} ms; " +
            $"dropped {state.Invalid} packets that weren't ours, {state.Replays} replays, {state.Foreign} from other addresses.");
        // Cancelling here also stops the keepalive task and the receive loops that share the
        // token.
        stop.Cancel();
        state.Socket.Dispose();
        return 0;
    }

    // A STUN query to STUN server 2 from a fresh socket, not the main sweep socket:
    // no answer means the outside path is broken. Startup already proved the path works,
    // so a failure to bind or resolve counts as "fine".
    static async Task<bool> StunStillWorks()
    {
        try
        {
            using var s = Bind(0);
            // Uses the first IPv4 address only; if there is none, the check counts as passed.
            var ip = (await Dns.GetHostAddressesAsync(Stun.Servers[1].Item1)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            // Only a null reply from Stun.Query counts as a miss.
            return ip is null || await Stun.Query(s, new IPEndPoint(ip, Stun.Servers[1].Item2), 2000, 2) is not null;
        }
        catch { return true; }
    }

    public static Socket Bind(int port)
    {
        // IPv4 only, matching the InterNetwork filter used on STUN addresses.
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // keep ICMP "port unreachable" replies from failing the next receive (a Windows-only
        // control; elsewhere such replies don't reach an unconnected socket's receive)
        const uint SIO_UDP_CONNRESET = 0x9800000C;
        if (OperatingSystem.IsWindows()) s.IOControl(unchecked((int)SIO_UDP_CONNRESET), new byte[4], null);
        // Binds on all local interfaces.
        s.Bind(new IPEndPoint(IPAddress.Any, port));
        return s;
    }
}
