/*
 * Where sync data comes from: the portal, a GSP, manual entry or a mock.
 */
namespace GSTCompliance.Domain.Enums;

public enum GstSyncProviderType
{
    Portal = 1,
    Gsp = 2,
    Manual = 3,
    Mock = 4
}
