/*
 * Ways to connect to Tally; XML over HTTP is the only member.
 */
namespace GSTCompliance.Domain.Enums;

public enum TallyConnectionProtocol
{
    XmlHttp = 0
}
