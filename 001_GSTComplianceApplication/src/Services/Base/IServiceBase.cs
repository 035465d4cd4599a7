namespace GSTCompliance.Application.Services.Base;

/// <summary>
/// Marker for application services built on ServiceBase.
/// </summary>
public interface IServiceBase
{
}
