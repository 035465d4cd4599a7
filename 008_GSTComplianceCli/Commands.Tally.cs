namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Job 13: Tally connection test, discovery, preview and sync
    private static IEnumerable<Command> Tally() => [];
}
