/*
 * Test helpers: coturn, the real STUN server that stands in for the internet's, started on
 * 127.0.0.1 and 127.0.0.2 for the tests that run nattest, and the built nattest program started
 * as a user starts it, each run in a folder of its own.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

public sealed class Coturn : IDisposable
{
    public const string Setting = "127.0.0.1:3478,127.0.0.2:3478";
    readonly Process _p = Process.Start(new ProcessStartInfo("turnserver",
        "-n --stun-only --no-cli --no-tls --no-dtls -L 127.0.0.1 -L 127.0.0.2 -p 3478") { RedirectStandardOutput = true, RedirectStandardError = true })!;

    public Coturn()
    {
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
        using var s = Sweep.Bind(0);
        Assert.NotNull(Stun.Query(s, new IPEndPoint(IPAddress.Loopback, 3478), 250, 20).Result);
    }

    public void Dispose() { _p.Kill(); _p.WaitForExit(); }

    public static int FreePort()
    {
        using var s = Sweep.Bind(0);
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }
}

[CollectionDefinition("coturn")]
public class CoturnCollection : ICollectionFixture<Coturn> { }

public sealed class Nattest : IDisposable
{
    public readonly Process P;
    public readonly string Dir = Directory.CreateTempSubdirectory("nattest-").FullName;
    readonly StringBuilder _out = new();

    public Nattest(string args, string stun = Coturn.Setting)
    {
        // env gives Ctrl+C (SIGINT) back its default, as in a terminal, should the runner ignore it.
        var start = new ProcessStartInfo("env", $"--default-signal=INT {Path.Combine(AppContext.BaseDirectory, "nattest")} {args}")
        { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["NATTEST_STUN"] = stun;
        P = Process.Start(start)!;
        P.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        P.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        P.BeginOutputReadLine();
        P.BeginErrorReadLine();
    }

    public string Out { get { lock (_out) return _out.ToString(); } }

    public string Log => File.ReadAllText(Directory.GetFiles(Dir, "nattest-*.log").Single());

    public void WaitFor(string text)
    {
        for (var i = 0; i < 200 && !Out.Contains(text); i++) Thread.Sleep(100);
        Assert.True(Out.Contains(text), $"no \"{text}\" in:\n{Out}");
    }

    public int Exit()
    {
        Assert.True(P.WaitForExit(20_000), "still running:\n" + Out);
        P.WaitForExit();
        return P.ExitCode;
    }

    public void Dispose()
    {
        if (!P.HasExited) { P.Kill(); P.WaitForExit(); }
        Directory.Delete(Dir, true);
    }
}
