namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Job 12: GST portal credentials, test, downloads and auto-import
    private static IEnumerable<Command> Portal() => [];
}
