namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Jobs 19-22: GSTR-3B working paper and filing centre, period locks, GSTR-1 filing centre
    private static IEnumerable<Command> Gstr3b() => [];
}
