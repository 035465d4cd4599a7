namespace GSTCompliance.Domain.Enums;

/// <summary>
/// Handling mode for duplicate records during import
/// </summary>
public enum DuplicateHandlingMode
{
    /// <summary>
    /// AskUser leaves the decision to the user, unlike the three automatic modes.
    /// </summary>
    Skip = 1,
    Overwrite = 2,
    CreateNewVersion = 3,
    AskUser = 4
}
