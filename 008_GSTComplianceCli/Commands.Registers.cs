namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Jobs 8-11: purchase and sales registers, manual returns, payment evidence
    private static IEnumerable<Command> Registers() => [];
}
