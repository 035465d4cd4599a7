namespace GSTCompliance.Domain.Enums;

/// <summary>
/// GST registration type
/// </summary>
public enum GSTRegistrationType
{
    /// <summary>
    /// Explicit values from 0. Keep them stable if they are stored.
    /// </summary>
    Regular = 0,
    Composition = 1,
    SEZ_Developer = 2,
    SEZ_Unit = 3,
    InputServiceDistributor = 4,
    NonResidentTaxable = 5
}
