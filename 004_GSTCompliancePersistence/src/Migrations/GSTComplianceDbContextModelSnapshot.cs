using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;


#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    [DbContext(typeof(GSTComplianceDbContext))]
    partial class GSTComplianceDbContextModelSnapshot : ModelSnapshot
    {
    }
}
