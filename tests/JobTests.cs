/*
 * Runs the built nattest program end to end against the shared coturn fixture, and checks exit
 * codes, what it prints and what its log file holds. The two-side test starts one run and lifts
 * the code that run prints. It then starts a second run with that code, passes one line of text
 * each way and interrupts the first run.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

[Collection("coturn")]
public class JobTests
{
    [Fact]
    public void CheckLabelsTheLoopbackPath()
    {
        // FreePort binds port 0 and returns the port the system picked; nattest binds that port
        // again after the helper's socket closes.
        using var n = new Nattest("check --port " + Coturn.FreePort());
        Assert.Equal(0, n.Exit());
        foreach (var line in new[] { "args: check --port", "mapping: socket port", "allocation: keeps the inside port (", "RESULT: Moderate | outside 127.0.0.1:" })
        {
            Assert.Contains(line, n.Out);
            Assert.Contains(line, n.Log);
        }
    }

    [Fact]
    public void CheckWithOneServerCannotTell()
    {
        // Only one server address goes into NATTEST_STUN, so the check has no second mapping to
        // compare.
        using var n = new Nattest("check", "127.0.0.1:3478");
        Assert.Equal(0, n.Exit());
        Assert.Contains("need two STUN servers with different addresses; got 1", n.Out);
        Assert.DoesNotContain("RESULT", n.Out);
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        using var n = new Nattest("frob");
        Assert.Equal(2, n.Exit());
        Assert.Contains("nattest connect --peer IP[:PORT]", n.Out);
    }

    [Fact]
    public void TwoSidesConnectChatAndLeave()
    {
        int pa = Coturn.FreePort(), pb = Coturn.FreePort();
        // Each side's --ports range is the other side's port plus one on either side, for example
        // pb-1 to pb+1, so the range holds that port.
        using var a = new Nattest($"connect --port {pa} --peer 127.0.0.1 --ports {pb - 1}-{pb + 1}");
        a.WaitFor("--code ");
        var code = Regex.Match(a.Out, "--code (\\S+)").Groups[1].Value;
        using var b = new Nattest($"connect --port {pb} --peer 127.0.0.1 --ports {pa - 1}-{pa + 1} --code {code}");
        a.WaitFor("the other side is on the same path.");
        b.WaitFor("the other side is on the same path.");
        a.P.StandardInput.WriteLine("hello from a");
        b.WaitFor("peer> hello from a");
        b.P.StandardInput.WriteLine("hello from b");
        a.WaitFor("peer> hello from b");
        Process.Start("kill", $"-INT {a.P.Id}").WaitForExit();
        Assert.Equal(0, a.Exit());
        Assert.Equal(0, b.Exit());
        Assert.Contains("the other side ended the session.", b.Out);
        Assert.Contains("sent 1 texts, got 1", a.Out);
        // The code was given on the command line, yet the log must not contain it.
        Assert.DoesNotContain(code, a.Log);
    }
}
