namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Jobs 14-18: reconciliation with GSTR-2B, GSTR-1, e-invoices and GSTR-3B; ITC ledger and claims
    private static IEnumerable<Command> Reconciliation() => [];
}
