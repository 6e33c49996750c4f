/// <summary>
/// Parses the arguments, opens the log, writes a header line carrying the masked options, then runs
/// the check or the connect sweep. It returns exit code 2 when parsing fails or the command is
/// unknown, and 1 when the command throws. Otherwise it returns 0 after a check, or the sweep's own
/// result.
/// </summary>
internal class Program
{
    private static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        var cli = Cli.Parse(args);
        if (cli == null)
        {
            Cli.Usage();
            return 2;
        }
        using var log = new Log(cli.LogText);
        log.Line($"nattest 1.0 | {Environment.MachineName} | {Environment.OSVersion} | .NET {Environment.Version} | args: {cli.Redacted}");
        try
        {
            switch (cli.Command)
            {
                case "check":
                    await NatCheck.Run(cli, log);
                    return 0;
                case "connect":
                    return await Sweep.Run(cli, log);
                default:
                    Cli.Usage();
                    return 2;
            }
        }
        catch (Exception e)
        {
            log.Line("ERROR " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }
}
