/*
 * Turns a portal worksheet name into a section code, movement type and import mode. It first
 * strips the name to upper-case letters and digits, then tests keyword fragments. GSTR-3B names go
 * through an ordered chain where the first hit wins, GSTR-1 names through an ordered list of
 * section codes, and any other import type gets no section code.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>Maps filed GST portal worksheet names to the internal ITC/liability ledger sections.</summary>
public static class ReturnSectionClassifier
{
    public static ReturnSectionClassification Classify(ImportType importType, string worksheetName)
    {
        var normalized = Normalize(worksheetName);
        return importType switch
        {
            ImportType.Gstr3B => ClassifyGstr3b(normalized),
            ImportType.Gstr1 => ClassifyGstr1(normalized),
            _ => new(null, ReturnMovementType.NotApplicable, ReturnImportMode.Authoritative),
        };
    }

    private static ReturnSectionClassification ClassifyGstr3b(string name)
    {
        // Order matters here. Blocked credit reversal normalises to BLOCKEDCREDITREVERSAL and hits
        // BLOCKED in the 4B(1) test before the generic REVERSAL test for 4B(2) is reached.
        if (ContainsAny(name, "4D1", "RECLAIM", "PREVIOUSMONTHITC", "EARLIERPERIODITC")) return new("4A(5)/4D(1)", ReturnMovementType.Reclaim, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4D2", "INELIGIBLE")) return new("4D(2)", ReturnMovementType.Reversal, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4B1", "PERMANENTREVERSAL", "RULE38", "RULE42", "RULE43", "SECTION175", "BLOCKED")) return new("4B(1)", ReturnMovementType.PermanentReversal, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4B2", "TEMPORARYREVERSAL", "MISSINGINBOOKS", "REVERSAL")) return new("4B(2)", ReturnMovementType.Reversal, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4A1", "IMPORTGOODS")) return new("4A(1)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4A2", "IMPORTSERVICES")) return new("4A(2)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4A3", "RCM")) return new("4A(3)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4A4", "ISD")) return new("4A(4)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "4A5", "CURRENTCLAIM", "FRESHCLAIM", "ALL OTHER ITC")) return new("4A(5)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
        // The short fragment 31 is tested only after all table 4 checks, so names carrying 4A or
        // 4B codes are classified before it can match.
        if (ContainsAny(name, "31", "OUTWARD", "LIABILITY")) return new("3.1", ReturnMovementType.Liability, ReturnImportMode.NetOnly);
        if (ContainsAny(name, "SUMMARY", "FILED")) return new("FiledSummary", ReturnMovementType.NotApplicable, ReturnImportMode.FiledReturn);
        // A name that matches nothing is treated as a fresh 4A(5) claim.
        return new("4A(5)", ReturnMovementType.FreshClaim, ReturnImportMode.NetOnly);
    }

    private static ReturnSectionClassification ClassifyGstr1(string name)
    {
        // Amended codes precede their base codes, for example B2BA before B2B and ATA before AT.
        // The base code is a substring of the amended one, and the first match is taken.
        var section = new[] { "B2BA", "B2B", "B2CLA", "B2CL", "B2CSA", "B2CS", "CDNRA", "CDNR", "EXPA", "EXP", "HSN", "NIL", "ATA", "AT", "TXPA", "TXP", "DOCS" }.FirstOrDefault(name.Contains) ?? "Other";
        // Any section ending in A, and both CDNR codes, count as amendments. Other and the
        // remaining codes are liabilities.
        var movement = section.EndsWith('A') || section.StartsWith("CDNR", StringComparison.Ordinal) ? ReturnMovementType.Amendment : ReturnMovementType.Liability;
        return new(section, movement, ReturnImportMode.NetOnly);
    }

    private static bool ContainsAny(string source, params string[] values) => values.Any(source.Contains);
    private static string Normalize(string value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

public sealed record ReturnSectionClassification(string SectionCode, ReturnMovementType MovementType, ReturnImportMode ImportMode);
