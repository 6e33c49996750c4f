/*
 * Turns the argument array into one settings object. The first argument is the command,
 * lowercased, and each later option is read and range-checked one at a time. Any unknown option,
 * out-of-range value, bad peer address, or a connect without --peer makes Parse return null, which
 * the caller answers with the usage text. While parsing, it also builds an echo of the accepted
 * options for the log header, with values written as parsed and the code replaced by stars.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

/// <summary>Command line of nattest. The options given are echoed at the top of the log, the code masked.</summary>
internal sealed class Cli
{
    /// <summary>
    /// Not checked against known commands here; an unrecognised command passes parsing and is
    /// rejected by the caller's switch.
    /// </summary>
    public string Command = "";
    public int Port = 0;                 // 0 = any port
    public IPAddress? Peer;              // connect only
    public int PeerPort = 0;             // 0 = not given
    public string? Code;                 // connect only
    public double Rate = 50;             // packets per second
    public int PortLow = 1024, PortHigh = 65535;
    public int FanSockets = 256;
    public bool Sequential;              // pick the peer's ports in sequence instead of at random
    public int Step = 1;                 // how many ports to jump at a time
    public bool LogText;
    /// <summary>
    /// Filled only at the end of a successful Parse, so it stays empty whenever null is returned.
    /// </summary>
    public string Redacted = "";

    /// <summary>Parses command line into `Cli`; returns `null` if it can't.</summary>
    public static Cli? Parse(string[] a)
    {
        if (a.Length == 0) return null;
        var c = new Cli { Command = a[0].ToLowerInvariant() };
        var echo = new List<string> { a[0] };
        for (var i = 1; i < a.Length; i++)
        {
            // Captures the loop index and advances it, so the for loop skips the value it
            // consumed; it throws when an option is the last argument.
            string Next()
            {
                if (i + 1 >= a.Length) throw new ArgumentException("missing value after " + a[i]);
                return a[++i];
            }
            switch (a[i])
            {
                case "--port":
                    c.Port = int.Parse(Next());
                    if (c.Port is < 0 or > 65535) return null;
                    echo.Add("--port " + c.Port);
                    break;
                case "--peer":
                    var p = Next();
                    var colon = p.LastIndexOf(':');
                    if (colon > 0 && p.IndexOf(':') == colon)
                    {
                        c.PeerPort = int.Parse(p[(colon + 1)..]);
                        p = p[..colon];
                    }
                    if (!IPAddress.TryParse(p, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                    {
                        Console.Error.WriteLine("--peer needs an IPv4 address (no host names)");
                        return null;
                    }
                    // PeerPort stays 0 when no port was given, which later code reads as not
                    // given.
                    if (c.PeerPort is < 0 or > 65535) return null;
                    c.Peer = ip;
                    echo.Add("--peer " + ip + (c.PeerPort > 0 ? ":" + c.PeerPort : ""));
                    break;
                case "--code":
                    c.Code = Next().Trim();
                    // The code itself never reaches the echo, so the log header shows only stars.
                    echo.Add("--code ***");
                    break;
                case "--rate":
                    // Invariant culture makes "2.5" parse the same on every machine locale.
                    c.Rate = double.Parse(Next(), CultureInfo.InvariantCulture);
                    if (c.Rate is < 1 or > 1000) return null;
                    echo.Add("--rate " + c.Rate);
                    break;
                case "--ports":
                    // "1024-65535" gives low 1024 and high 65535; equal bounds are allowed, which
                    // pins the range to a single port.
                    var r = Next().Split('-');
                    c.PortLow = int.Parse(r[0]);
                    c.PortHigh = int.Parse(r[1]);
                    if (c.PortLow < 1 || c.PortHigh > 65535 || c.PortLow > c.PortHigh) return null;
                    echo.Add($"--ports {c.PortLow}-{c.PortHigh}");
                    break;
                case "--fan":
                    c.FanSockets = int.Parse(Next());
                    if (c.FanSockets is < 1 or > 1024) return null;
                    echo.Add("--fan " + c.FanSockets);
                    break;
                case "--order":
                    var o = Next().ToLowerInvariant();
                    // Both spellings set sequential and are echoed as "seq"; any word other than
                    // these or "random" makes parsing fail.
                    if (o is "seq" or "sequential") c.Sequential = true;
                    else if (o != "random") return null;
                    echo.Add("--order " + (c.Sequential ? "seq" : "random"));
                    break;
                case "--step":
                    c.Step = int.Parse(Next());
                    if (c.Step is < 1 or > 65535) return null;
                    echo.Add("--step " + c.Step);
                    break;
                case "--log-text":
                    c.LogText = true;
                    echo.Add("--log-text");
                    break;
                default:
                    Console.Error.WriteLine("unknown option " + a[i]);
                    return null;
            }
        }
        // Connect options are parsed for every command, but only connect insists on a peer.
        if (c.Command == "connect" && c.Peer == null)
        {
            Console.Error.WriteLine("connect needs --peer");
            return null;
        }
        c.Redacted = string.Join(' ', echo);
        return c;
    }

    /// <summary>Prints usage to stderr.</summary>
    public static void Usage() => Console.Error.WriteLine(
        "nattest check   [--port N]\n" +
        "    How restrictive is this network's NAT? (Open / Moderate / Strict / CG-Moderate / CG-Strict)\n" +
        "nattest connect --peer IP[:PORT] [--code CODE] [--port N] [--rate 50] [--ports 1024-65535] [--order random|seq]" +
        " [--step 1] [--fan 256] [--log-text]\n" +
        "    Sweep towards another nattest until a path opens, then chat (Ctrl+C ends).\n" +
        "    Give :PORT only if the other side's check said Open or Moderate (its outside port stays the same);\n" +
        "    then this side fans out from many sockets to that port, and the other side (run WITHOUT a port)\n" +
        "    sprays random ports. If both sides are Strict, run both without a port.\n" +
        "    The first side to start without --code prints a code; give it to the other side with --code.\n" +
        "    --rate: packets per second (default 50; each one holds a slot in your router for about a minute).\n" +
        "    --order: how the spray picks the other side's ports: random (default) or seq (in order from a random\n" +
        "    starting point, wrapping around; --step N jumps N ports at a time).");
}
