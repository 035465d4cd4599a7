using System.Text.Json;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Exceptions;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Interfaces;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace GSTCompliance.Application.Services;

public partial class ItcTrackingService : IItcTrackingService
{
}
