/// <summary>
/// Checks Cli.Parse against whole command lines. Every malformed line in the theory must come back
/// null. The full connect line must give its values whatever the case of the command, and a
/// PeerPort of 0 when --peer has no port. Its Redacted copy must keep the user's spelling but show
/// the code as *** and the order as seq.
/// </summary>
public class CliTests
{
    [Theory]
    [InlineData("check --bogus")]
    [InlineData("check --port 70000")]
    [InlineData("connect")]
    [InlineData("connect --peer example.com")]
    [InlineData("connect --peer 127.0.0.1:70000")]
    [InlineData("connect --peer 127.0.0.1 --ports 9000-8000")]
    [InlineData("connect --peer 127.0.0.1 --order sideways")]
    [InlineData("connect --peer 127.0.0.1 --rate 0.5")]
    [InlineData("connect --peer 127.0.0.1 --fan 2000")]
    [InlineData("connect --peer 127.0.0.1 --step 0")]
    public void BadCommandLinesAreRefused(string line) => Assert.Null(Cli.Parse(line.Split(' ')));

    [Fact]
    public void ConnectOptionsAreReadAndTheCodeIsMasked()
    {
        var c = Cli.Parse("CONNECT --peer 127.0.0.1:4000 --code SECRET --ports 5000-5000 --order sequential --rate 2.5 --log-text".Split(' '))!;
        Assert.Equal(("connect", 4000, "SECRET", 5000, 5000, true, 2.5), (c.Command, c.PeerPort, c.Code, c.PortLow, c.PortHigh, c.Sequential, c.Rate));
        Assert.Equal("CONNECT --peer 127.0.0.1:4000 --code *** --ports 5000-5000 --order seq --rate 2.5 --log-text", c.Redacted);
        Assert.Equal(0, Cli.Parse(["connect", "--peer", "127.0.0.1"])!.PeerPort);
    }
}
