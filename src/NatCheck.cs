/*
 * Classifies the NAT after resolving STUN servers. One socket queried against every server shows
 * whether the outside port depends on the destination. Eight fresh sockets, each queried against
 * the first server, show how the router hands out outside ports. The first answer's address and
 * port, compared with this machine's interface addresses, then pick the label, which is logged
 * with advice and returned. The check stops early with an "unknown" result when fewer than two
 * servers resolve or answer.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

record NatResult(string Label, IPAddress? Public, int MappedPort, bool PortKept, bool Independent, string Allocation);

/// <summary>How restrictive is the path: Open / Moderate / Strict / CG-Moderate / CG-Strict.</summary>
internal static class NatCheck
{
    /// <summary>100.64.0.0/10: shared address space (RFC 6598).</summary>
    private static bool IsShared(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
    }

    /// <summary>192.0.0.0/29: IPv4 service continuity prefix (DS-Lite, 464XLAT).</summary>
    private static bool IsXlat(IPAddress a)
    {
        var b = a.GetAddressBytes();
        // Last byte 0 to 7 covers the eight addresses of the /29.
        return b[0] == 192 && b[1] == 0 && b[2] == 0 && b[3] < 8;
    }

    /// <summary>IPv4 unicast address of every network interface that is up, loopback left out.</summary>
    public static List<IPAddress> LocalV4()
    {
        var l = new List<IPAddress>();
        foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
            if (i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                foreach (var u in i.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) l.Add(u.Address);
        return l;
    }

    /// <summary>Asks the STUN servers and reports how the path changes a UDP packet's source address and port.</summary>
    public static async Task<NatResult> Run(Cli cli, Log log, Socket? main = null)
    {
        var locals = LocalV4();
        log.Line("local IPv4: " + (locals.Count == 0 ? "(none)" : string.Join(", ", locals)));

        var servers = await Stun.Resolve(log);
        if (servers.Count < 2)
        {
            log.Line("need two STUN servers with different addresses; got " + servers.Count + " (is UDP to the internet blocked?)");
            return new NatResult("unknown", null, 0, false, false, "?");
        }

        // Same socket (same port) to each server: does the mapping depend on the destination?
        var own = main == null;
        // Only a socket created here is disposed afterwards; a socket passed in by the caller is
        // left open.
        var s = main ?? Sweep.Bind(cli.Port);
        var localPort = ((IPEndPoint)s.LocalEndPoint!).Port;
        var seen = new List<IPEndPoint>();
        foreach (var srv in servers)
        {
            var m = await Stun.Query(s, srv, 1500, 3);
            log.Line($"mapping: socket port {localPort} -> {srv} saw {m?.ToString() ?? "no answer"}");
            if (m != null) seen.Add(m);
        }
        if (own) s.Dispose();
        if (seen.Count < 2)
        {
            log.Line("fewer than two servers answered: can't tell how the router maps ports.");
            return new NatResult("unknown", seen.FirstOrDefault()?.Address, seen.FirstOrDefault()?.Port ?? 0, false, false, "?");
        }

        // Every server saw the same outside port. For example, 5000 and 5000 gives independent,
        // while 5000 and 5012 gives dependent, and that decides Moderate versus Strict.
        var independent = seen.All(e => e.Port == seen[0].Port);
        // Different outside addresses across servers count as carrier-grade on their own, whatever
        // the local addresses are.
        var splitAddress = seen.Any(e => !e.Address.Equals(seen[0].Address));
        var portKept = seen.All(e => e.Port == localPort);
        var pub = seen[0].Address;

        // Separate sockets, mapping for the first server: how does the router assign ports at all?
        var pairs = new List<(int sock, int mapped)>();
        for (var i = 0; i < 8; i++)
        {
            // Each probe binds port 0 and disposes its socket before the next, so every query
            // leaves from a newly chosen inside port.
            using var t = Sweep.Bind(0);
            var m = await Stun.Query(t, servers[0], 1000, 2);
            if (m != null) pairs.Add((((IPEndPoint)t.LocalEndPoint!).Port, m.Port));
        }
        // Differences are taken between consecutive answered probes only; probes that got no
        // answer are skipped, not counted as gaps.
        var deltas = pairs.Zip(pairs.Skip(1), (a, b) => b.mapped - a.mapped).ToList();
        // Fewer than three answers gives "unknown". Mapped ports 40000, 40002, 40003 give deltas 2
        // and 1, so "sequential". A single drop or a jump above 16 gives "random".
        string allocation = pairs.Count < 3 ? "unknown"
            : pairs.All(p => p.sock == p.mapped) ? "keeps the inside port"
            : deltas.All(d => d > 0 && d <= 16) ? "sequential (predictable)"
            : "random";
        log.Line($"allocation: {allocation} ({string.Join(" ", pairs.Select(p => p.sock + "->" + p.mapped))})");

        // Open only when the public address seen by the first server is one of this machine's own
        // interface addresses.
        var openInternet = locals.Any(a => a.Equals(pub));
        var carrierGrade = (locals.Count == 0 || locals.All(a => IsShared(a) || IsXlat(a))) || splitAddress;
        var label = openInternet ? "Open"
            : (carrierGrade ? "CG-" : "") + (independent ? "Moderate" : "Strict");

        log.Line($"RESULT: {label} | outside {pub}:{seen[0].Port} | mapping {(independent ? "endpoint-independent (same outside port for everyone)" : "endpoint-dependent (a new outside port for every destination)")} | port kept {(portKept ? "yes" : "no")} | allocation {allocation}" +
            (splitAddress ? " | the servers saw DIFFERENT outside addresses (carrier pool)" : ""));
        // CG-Moderate shares the Moderate advice. Strict and CG-Strict fall to the default text,
        // which gains the carrier-grade sentence only for the CG label.
        log.Line(label switch
        {
            "Open" => "Open: this machine has the public address itself. Others reach it directly (a firewall may still filter).",
            "Moderate" or "CG-Moderate" =>
                $"Moderate: your outside port stays {seen[0].Port} for everyone. Give the other side --peer {pub}:{seen[0].Port} (same --port {localPort} here, or the port may change).",
            _ => "Strict: every destination gets a new random outside port. Connecting needs the sweep (both sides without a port if both are Strict)."
                 + (label.StartsWith("CG") ? " Carrier-grade: the carrier's NAT is shared by many customers; a sweep through it is unlikely to work and may be noticed." : "")
        });
        if (carrierGrade && !splitAddress && locals.Count > 0)
            log.Line("note: carrier-grade detected from this machine's own address (100.64.0.0/10 or 192.0.0.x).");
        if (!carrierGrade)
            log.Line("note: a home router behind a carrier NAT with one stable outside address can't be told apart from a single router here.");
        return new NatResult(label, pub, seen[0].Port, portKept, independent, allocation);
    }
}
